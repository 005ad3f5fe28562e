/*
 * Each public setter turns its argument into the text the instrument expects and passes it to
 * SendSetting, which sends "command value" through the command sender and reports success when an
 * answer line matches that exact text. Enum settings go as their integer value, booleans as "1" or
 * "0", and dates in L200XConfigurationSettings.TimeFormat with the invariant culture.
 * RunSampleProgram and SetZeroDepth send their commands directly and check the answer in their own
 * way. The command words are public constants, so InstrumentStatusReader can send the same words
 * without a value to read settings back. The only state is the command sender given to the
 * constructor.
 */
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace L200XLibrary.Implementations
{
    /// <summary>
    /// Programs the settings of an L-200X, one command per setting. A setting is sent as the
    /// command word followed by the new value, and the instrument answers with the value it now
    /// holds, so a setting is accepted when that answer is the value sent. The same word without a
    /// value shows the current value.
    /// </summary>
    public class InstrumentProgrammer : IInstrumentProgrammer
    {
        #region Command names
        public const string RunProgramCommand = "run";
        public const string ClockCommand = "clock";
        public const string ZeroDepthCommand = "zdepth";
        public const string SamplingModeCommand = "smode";
        public const string SampleAverageCommand = "ma";
        public const string SampleIntervalCommand = "sint";
        public const string SamplesPerBurstCommand = "spb";
        public const string BurstIntervalCommand = "bint";
        public const string StartConditionCommand = "startc";
        public const string StartConditionDataCommand = "startd";
        public const string StopConditionCommand = "stopc";
        public const string StopConditionDataCommand = "stopd";
        public const string AutoStartCommand = "autostart";
        public const string PathlengthCommand = "xbpl";
        public const string BioBlockCommand = "bioblock";
        public const string TransmittedDataCommand = "TDT";
        public const string PSDFileSaveCommand = "savepsd";
        public const string PSDModelCommand = "psdmodel";
        public const string ExternalSensorPowerCommand = "extpwr";
        public const string EndcapConfigurationCommand = "endcap";
        public const string FreeMemoryCommand = "free";
        public const string SupplyVoltageCommand = "vsup";
        public const string HeaderCommand = "xbhead";
        #endregion

        private ICommandSender _commandSender;

        public InstrumentProgrammer(ICommandSender commandSender)
        {
            _commandSender = commandSender;
        }

        /// <summary>
        /// Starts the sampling program. The instrument answers by going to sleep and saying so,
        /// so only that one line is read.
        /// </summary>
        public bool RunSampleProgram(IInstrumentConnection connection)
        {
            var response = _commandSender.Send(connection, RunProgramCommand, 1);
            // A line only has to contain the sleeping text, not equal it, so other text on the
            // same line still counts as started.
            bool started = response.Any(x => x.Contains(L200XConfigurationSettings.SleepingString));

            if (started)
            {
                // The connection is marked as running only on that answer; any other reply leaves
                // its state unchanged and returns false.
                connection.SampleProgramIsRunning(true);
            }

            return started;
        }

        public bool SetClock(IInstrumentConnection connection, DateTime date)
        {
            return SendSetting(connection, ClockCommand, FormatDate(date));
        }

        /// <summary>
        /// The instrument answers with the depth it reads after zeroing.
        /// </summary>
        public bool SetZeroDepth(IInstrumentConnection connection)
        {
            // Success needs a trimmed answer line of exactly "0", so a reading written as "0.0"
            // returns false.
            return IsAnswer(_commandSender.Send(connection, ZeroDepthCommand), "0");
        }

        public bool SetSamplingMode(IInstrumentConnection connection, SamplingModeType samplingMode)
        {
            // The enum's numeric value is sent, so a member with value 2 sends "smode 2" and is
            // accepted only on the answer "2".
            return SendSetting(connection, SamplingModeCommand, ((int)samplingMode).ToString());
        }

        public bool SetSampleAverage(IInstrumentConnection connection, int sampleAverage)
        {
            return SendSetting(connection, SampleAverageCommand, sampleAverage.ToString());
        }

        public bool SetSampleInterval(IInstrumentConnection connection, int sampleInterval)
        {
            return SendSetting(connection, SampleIntervalCommand, sampleInterval.ToString());
        }

        public bool SetSamplesPerBurst(IInstrumentConnection connection, int samplesPerBurst)
        {
            return SendSetting(connection, SamplesPerBurstCommand, samplesPerBurst.ToString());
        }

        public bool SetBurstInterval(IInstrumentConnection connection, int burstInterval)
        {
            return SendSetting(connection, BurstIntervalCommand, burstInterval.ToString());
        }

        public bool SetStartCondition(IInstrumentConnection connection, StartConditionType startCondition)
        {
            return SendSetting(connection, StartConditionCommand, ((int)startCondition).ToString());
        }

        public bool SetStartConditionData(IInstrumentConnection connection, int startConditionData)
        {
            return SendSetting(connection, StartConditionDataCommand, startConditionData.ToString());
        }

        /// <summary>
        /// A null date is sent as the default date, as the configure screen writes it.
        /// </summary>
        public bool SetStartConditionDate(IInstrumentConnection connection, DateTime? startConditionDate)
        {
            // A null date becomes DateTime.MinValue (0001-01-01 00:00:00) formatted with
            // TimeFormat. The date goes through the same command word as SetStartConditionData;
            // only the value's format differs.
            return SendSetting(connection, StartConditionDataCommand, FormatDate(startConditionDate ?? new DateTime()));
        }

        public bool SetStopCondition(IInstrumentConnection connection, StopConditionType stopCondition)
        {
            return SendSetting(connection, StopConditionCommand, ((int)stopCondition).ToString());
        }

        public bool SetStopConditionData(IInstrumentConnection connection, int stopConditionData)
        {
            return SendSetting(connection, StopConditionDataCommand, stopConditionData.ToString());
        }

        public bool SetStopConditionDate(IInstrumentConnection connection, DateTime? stopConditionDate)
        {
            // Same handling as the start date: null becomes DateTime.MinValue, sent through the
            // command word used by SetStopConditionData.
            return SendSetting(connection, StopConditionDataCommand, FormatDate(stopConditionDate ?? new DateTime()));
        }

        public bool SetAutoStart(IInstrumentConnection connection, bool autostart)
        {
            // The value goes out as "1" or "0" (FormatBool), the same text InstrumentStatusReader
            // compares against when it reads the setting back.
            return SendSetting(connection, AutoStartCommand, FormatBool(autostart));
        }

        /// <summary>
        /// The pathlength is given in millimetres; xbpl takes and shows it times
        /// PathlengthMultiplier.
        /// </summary>
        public bool SetPathlength(IInstrumentConnection connection, int pathlength)
        {
            // The scaled value is formatted with the invariant culture, so the text sent and the
            // text compared against the answer are the same on every machine.
            return SendSetting(connection, PathlengthCommand, (pathlength * L200XFirmwareConstants.PathlengthMultiplier).ToString(CultureInfo.InvariantCulture));
        }

        public bool SetBioBlock(IInstrumentConnection connection, bool bioblock)
        {
            return SendSetting(connection, BioBlockCommand, FormatBool(bioblock));
        }

        public bool SetTransmittedData(IInstrumentConnection connection, TransmittedDataType dataType)
        {
            return SendSetting(connection, TransmittedDataCommand, ((int)dataType).ToString());
        }

        public bool SetPSDFileSave(IInstrumentConnection connection, bool savePSDFiles)
        {
            return SendSetting(connection, PSDFileSaveCommand, FormatBool(savePSDFiles));
        }

        public bool SetPSDModel(IInstrumentConnection connection, ParticleInversionType model)
        {
            return SendSetting(connection, PSDModelCommand, ((int)model).ToString());
        }

        public bool SetExternalSensorPower(IInstrumentConnection connection, bool powerON)
        {
            return SendSetting(connection, ExternalSensorPowerCommand, FormatBool(powerON));
        }

        public bool SetEndcapConfiguration(IInstrumentConnection connection, EndcapConfigurationType endcapConfig)
        {
            return SendSetting(connection, EndcapConfigurationCommand, ((int)endcapConfig).ToString());
        }

        private bool SendSetting(IInstrumentConnection connection, string command, string value)
        {
            // The formatted value is also the expected answer. For example, SetSampleAverage(4)
            // sends "ma 4" and is accepted on an answer line "4" or " 4\r", but not on "04" or
            // "4.0".
            return IsAnswer(_commandSender.Send(connection, $"{command} {value}"), value);
        }

        private bool IsAnswer(List<string> response, string value)
        {
            // Lines are trimmed before comparing, so surrounding whitespace and line endings do
            // not matter. A line that echoes the command ("ma 4") does not match, and an empty
            // response gives false.
            return response.Any(x => x.Trim() == value);
        }

        private string FormatDate(DateTime date)
        {
            // InstrumentStatusReader.GetTime parses the clock with the same format and culture, so
            // a time written here reads back unchanged.
            return date.ToString(L200XConfigurationSettings.TimeFormat, CultureInfo.InvariantCulture);
        }

        private string FormatBool(bool value)
        {
            return value ? "1" : "0";
        }
    }
}
