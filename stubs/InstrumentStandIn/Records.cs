// Stand-in for the instrument: its record commands. xbhead sends the header records, xbdata <MA>
// one DATA record averaged over MA measurements, and zs <n> takes n background records, shows
// them as text, sums them up and asks whether to keep them as the user background. What it
// measures comes from its state: the scatter of its optics, the particles in the water, the
// laser, the pathlength, its clock, depth and supply voltage.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs.InstrumentStandIn
{
    public partial class InstrumentState
    {
        /// <summary>
        /// Counts per ring that the optics scatter in clean water (dirty windows raise them).
        /// </summary>
        public int[] OpticsScatter { get; set; } = RecordBuilder.Scatter(25);

        /// <summary>
        /// Beam attenuation (per metre) of the particles in the water; 0 is clean water.
        /// </summary>
        public double Turbidity { get; set; }

        public int LaserReference { get; set; } = 3050;
        public int Temperature { get; set; } = 2000;

        /// <summary>
        /// The user background record zs last saved; null while the one it came with stands.
        /// </summary>
        public byte[] UserBackground { get; set; }
    }

    public partial class Instrument
    {
        private readonly Random noise = new Random();

        partial void RegisterRecordCommands()
        {
            commands["xbhead"] = args =>
            {
                foreach (byte[] record in HeaderRecords())
                    Write(record);
                WriteLine("[END");
            };
            commands["xbdata"] = args =>
            {
                // Firmware without the average argument ignores it and uses its own setting.
                bool takesAverage = (State.FirmwareVersion >= 1471 && State.FirmwareVersion < 2000) || State.FirmwareVersion >= 2103;
                int average = args.Length > 0 && takesAverage ? ushort.Parse(args[0]) : State.MeasurementsPerAverage;
                if (average < 1)
                {
                    WriteLine("Out of range: " + args[0]);
                    return;
                }
                // 20.1 ms per measurement and 0.36 s besides; Ctrl-C stops it.
                if (!Measuring(average * 0.0201 + 0.36))
                    return;
                Write(ScatterRecord(RecordBuilder.DATA, Measure(average), (int)Math.Round(State.Turbidity * 100)));
                WriteLine("[END");
            };
            commands["zs"] = args => CollectBackground(int.Parse(args[0]));
        }

        /// <summary>
        /// The header records, with the user background zs last saved in place of the one the
        /// instrument came with.
        /// </summary>
        private List<byte[]> HeaderRecords()
        {
            var records = RecordBuilder.HeaderRecords(State);
            if (State.UserBackground != null)
                records[records.FindIndex(r => Word(r, -1) == RecordBuilder.ZSCAT)] = State.UserBackground;
            return records;
        }

        private void CollectBackground(int count)
        {
            var readings = new List<int[]>();
            for (int i = 1; i <= count; i++)
            {
                int[] reading = Measure(State.MeasurementsPerAverage);
                readings.Add(reading);
                WriteLine($"Background {i} of {count}, Ring Values:{{");
                byte[] record = ScatterRecord(RecordBuilder.ZSCAT, reading, State.EffectivePathlength);
                for (int word = 0; word < 59; word++)
                    WriteLine(Word(record, word).ToString());
                WriteLine("}");
            }

            int[] mean = Enumerable.Range(0, readings[0].Length).Select(i => (int)Math.Round(readings.Average(r => r[i]))).ToArray();
            byte[] factory = RecordBuilder.HeaderRecords(State).First(r => Word(r, -1) == RecordBuilder.FZSCAT);
            int[] high = Enumerable.Range(0, RecordBuilder.NumberOfRings).Where(i => mean[i] > 2 * Word(factory, i)).Select(i => i + 1).ToArray();
            int transmitted = mean[RecordBuilder.NumberOfRings], reference = mean[RecordBuilder.NumberOfRings + 1];
            WriteLine($"Transmitted power: {transmitted}");
            WriteLine($"Reference power: {reference}");
            WriteLine($"C2 (transmitted/reference): {(double)transmitted / reference:0.000}");
            WriteLine(high.Length == 0 ? "All rings within twice the factory background."
                : "Rings above twice the factory background: " + string.Join(",", high) + ". Clean the windows.");
            Write("Save this background (Y/N)? ");

            string answer = ReadLine(60000);
            if (answer != null && answer.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase))
            {
                State.UserBackground = ScatterRecord(RecordBuilder.ZSCAT, mean, State.EffectivePathlength);
                WriteLine("\r\nBackground saved.");
            }
            else
            {
                WriteLine("\r\nBackground discarded.");
            }
        }

        /// <summary>
        /// One reading averaged over the given number of measurements: the counts per ring, then
        /// transmitted and reference power.
        /// </summary>
        private int[] Measure(int average)
        {
            double pathlength_m = State.EffectivePathlength / 100000.0;
            double[] sum = new double[RecordBuilder.NumberOfRings + 2];
            for (int m = 0; m < average; m++)
            {
                for (int ring = 0; ring < RecordBuilder.NumberOfRings; ring++)
                    sum[ring] += State.OpticsScatter[ring] + State.Turbidity * pathlength_m * 20000 / (ring + 1) + noise.Next(-3, 4);
                sum[RecordBuilder.NumberOfRings] += State.LaserReference * 0.967 * Math.Exp(-State.Turbidity * pathlength_m) + noise.Next(-3, 4);
                sum[RecordBuilder.NumberOfRings + 1] += State.LaserReference + noise.Next(-3, 4);
            }
            return sum.Select(x => (int)Math.Round(x / average)).ToArray();
        }

        private byte[] ScatterRecord(ushort recordId, int[] reading, int concentrationOrPathlength)
        {
            return RecordBuilder.ScatterRecord(recordId, reading.Take(RecordBuilder.NumberOfRings).ToArray(), reading[RecordBuilder.NumberOfRings],
                reading[RecordBuilder.NumberOfRings + 1], State.Now, State.Depth, State.Temperature, State.SupplyVoltage, concentrationOrPathlength);
        }

        /// <summary>
        /// Waits while it measures; false when Ctrl-C stops it.
        /// </summary>
        private bool Measuring(double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (ReadByte(Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds)) == CtrlC)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The data word at index (-1 is the record ID).
        /// </summary>
        private static int Word(byte[] record, int index) => record[2 + 2 * index] << 8 | record[3 + 2 * index];
    }
}
