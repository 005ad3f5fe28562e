// Stand-in for the instrument: its programming commands (clock, zero depth, the sampling settings,
// start and stop conditions, auto start, bio block, pathlength, transmitted data, PSD saving and
// model, external sensor power, endcap, running the program, supply voltage, free memory), with
// the settings they keep. A setting command followed by a value sets it and shows the value it now
// holds, or refuses a value out of range; without a value it shows the value.
using System;
using System.Globalization;
using System.Linq;

namespace Stubs.InstrumentStandIn
{
    public partial class InstrumentState
    {
        public int SampleMode { get; set; }
        public int MeasurementsPerAverage { get; set; } = 50;
        public int SampleInterval { get; set; } = 1;
        public int SamplesPerBurst { get; set; } = 10;
        public int BurstInterval { get; set; } = 60;
        public int StartCondition { get; set; } = 2;
        public string StartConditionData { get; set; } = "";
        public int StopCondition { get; set; } = 7;
        public string StopConditionData { get; set; } = "";
        public bool AutoStart { get; set; }
        public bool BioBlock { get; set; }
        public int TransmitData { get; set; }
        public bool SavePSDFiles { get; set; }
        public int PSDModel { get; set; }
        public bool ExternalSensorPower { get; set; }
        public int EndcapConfiguration { get; set; } = 5;

        /// <summary>
        /// Hundredths of a millimetre.
        /// </summary>
        public int FullPathlength { get; set; } = 2500;
        public int EffectivePathlength { get; set; } = 2500;

        /// <summary>
        /// Hundredths of a volt.
        /// </summary>
        public int SupplyVoltage { get; set; } = 1250;

        /// <summary>
        /// The depth the pressure sensor reads, less the offset that zeroing takes.
        /// </summary>
        public int PressureDepth { get; set; } = 37;
        public int DepthOffset { get; set; }
        public int Depth => PressureDepth - DepthOffset;

        public long MemorySize { get; set; } = 2000000000;
        public long FreeMemory => MemorySize - Files.Values.Sum(x => (long)x.Bytes.Length);
    }

    public partial class Instrument
    {
        public const string TimeFormat = "yyyy/MM/dd HH:mm:ss";

        partial void RegisterProgrammingCommands()
        {
            Setting("clock", () => State.Now.ToString(TimeFormat, CultureInfo.InvariantCulture),
                text => { State.ClockOffset = ParseDate(text) - DateTime.Now; return true; });
            commands["zdepth"] = args => { State.DepthOffset = State.PressureDepth; WriteLine(State.Depth.ToString()); };
            Number("smode", 0, () => 1, () => State.SampleMode, x => State.SampleMode = x);
            // Firmware that takes no measurement-average argument with xbdata holds at most 1000.
            Number("ma", 1, () => (State.FirmwareVersion >= 1471 && State.FirmwareVersion < 2000) || State.FirmwareVersion >= 2103 ? 65535 : 1000,
                () => State.MeasurementsPerAverage, x => State.MeasurementsPerAverage = x);
            Number("sint", 1, () => 65535, () => State.SampleInterval, x => State.SampleInterval = x);
            Number("spb", 1, () => 65535, () => State.SamplesPerBurst, x => State.SamplesPerBurst = x);
            Number("bint", 1, () => 65535, () => State.BurstInterval, x => State.BurstInterval = x);
            Number("startc", 1, () => 5, () => State.StartCondition, x => State.StartCondition = x);
            Setting("startd", () => State.StartConditionData, text => ConditionData(State.StartCondition, text, x => State.StartConditionData = x));
            Number("stopc", 1, () => 7, () => State.StopCondition, x => State.StopCondition = x);
            Setting("stopd", () => State.StopConditionData, text => ConditionData(State.StopCondition, text, x => State.StopConditionData = x));
            Number("autostart", 0, () => 1, () => State.AutoStart ? 1 : 0, x => State.AutoStart = x == 1);
            Number("bioblock", 0, () => 1, () => State.BioBlock ? 1 : 0, x => State.BioBlock = x == 1);
            Number("xbpl", 1, () => State.FullPathlength, () => State.EffectivePathlength, x => State.EffectivePathlength = x);
            Number("TDT", 0, () => 4, () => State.TransmitData, x => State.TransmitData = x);
            Number("savepsd", 0, () => 1, () => State.SavePSDFiles ? 1 : 0, x => State.SavePSDFiles = x == 1);
            Number("psdmodel", 0, () => 1, () => State.PSDModel, x => State.PSDModel = x);
            Number("extpwr", 0, () => 1, () => State.ExternalSensorPower ? 1 : 0, x => State.ExternalSensorPower = x == 1);
            // Only an endcap with software-configurable I/O (5, 6 and 9) can be switched, and only
            // to another such configuration.
            Setting("endcap", () => State.EndcapConfiguration.ToString(), text =>
            {
                int[] configurable = { 5, 6, 9 };
                int endcap = int.Parse(text, CultureInfo.InvariantCulture);
                if (!configurable.Contains(State.EndcapConfiguration) || !configurable.Contains(endcap))
                    return false;
                State.EndcapConfiguration = endcap;
                return true;
            });
            commands["vsup"] = args => WriteLine(State.SupplyVoltage.ToString());
            commands["free"] = args => WriteLine(State.FreeMemory.ToString());
            commands["run"] = args => { Asleep = true; WriteLine(SleepingString); };
        }

        /// <summary>
        /// A setting: with a value, set returns whether it took it; then the value is shown.
        /// </summary>
        private void Setting(string command, Func<string> show, Func<string, bool> set)
        {
            commands[command] = args =>
            {
                string text = string.Join(" ", args);
                if (args.Length > 0 && !set(text))
                {
                    WriteLine("Out of range: " + text);
                    return;
                }
                WriteLine(show());
            };
        }

        private void Number(string command, int min, Func<int> max, Func<int> get, Action<int> set)
        {
            Setting(command, () => get().ToString(), text =>
            {
                int value = int.Parse(text, CultureInfo.InvariantCulture);
                if (value < min || value > max())
                    return false;
                set(value);
                return true;
            });
        }

        /// <summary>
        /// The data of a start or stop condition, as the configuration record holds it (20
        /// characters at most): a date for the time condition (2), a count for depth and for the
        /// delay or number of samples (1 and 5).
        /// </summary>
        private static bool ConditionData(int condition, string text, Action<string> set)
        {
            bool valid = text.Length <= 20;
            if (condition == 2)
                ParseDate(text);
            else if (condition == 1 || condition == 5)
                valid = int.Parse(text, CultureInfo.InvariantCulture) >= 0;
            if (valid)
                set(text);
            return valid;
        }

        private static DateTime ParseDate(string text)
        {
            return DateTime.ParseExact(text, TimeFormat, CultureInfo.InvariantCulture);
        }
    }
}
