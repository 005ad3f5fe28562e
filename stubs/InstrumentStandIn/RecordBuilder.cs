// Stand-in for the instrument: writes its records in the byte format DataRecordParser reads.
// Each record is 120 bytes: a 2-byte big-endian record ID, then 118 bytes of big-endian words,
// long words and floats (semi-signed words for values that may be negative).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Stubs.InstrumentStandIn
{
    public class RecordBuilder
    {
        public const int RecordLength = 120;
        public const int NumberOfRings = 36;

        public const ushort DCAL = 0xAEEA, TV1 = 0xC0EF, TV2 = 0xC0F2, TA1 = 0xAC0F, TA2 = 0xACF2,
            ZSCAT = 0xBACC, FZSCAT = 0xFBAC, CONFIG = 0x4C49, HOUSEK = 0xCEC0, DATA = 0xDADA;

        private readonly byte[] record = new byte[RecordLength];
        private int position;

        public RecordBuilder(ushort recordId)
        {
            Word(recordId);
        }

        /// <summary>
        /// A 16-bit word; a negative value is stored semi-signed (plus 65536).
        /// </summary>
        public RecordBuilder Word(int value)
        {
            if (value < 0)
                value += 65536;
            return Bytes(new[] { (byte)(value >> 8), (byte)value });
        }

        public RecordBuilder Long(long value)
        {
            return Bytes(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        public RecordBuilder Float(float value)
        {
            return Long(BitConverter.SingleToInt32Bits(value));
        }

        public RecordBuilder Bool(bool value)
        {
            return Bytes(new[] { (byte)(value ? 1 : 0) });
        }

        /// <summary>
        /// ASCII text in a field of length bytes, padded with zeros.
        /// </summary>
        public RecordBuilder Text(string text, int length)
        {
            byte[] field = new byte[length];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, length), field, 0);
            return Bytes(field);
        }

        public RecordBuilder Bytes(byte[] bytes)
        {
            bytes.CopyTo(record, position);
            position += bytes.Length;
            return this;
        }

        public byte[] ToArray() => (byte[])record.Clone();

        /// <summary>
        /// A DATA record, or a background record (ZSCAT, FZSCAT) when the word after the mean
        /// diameter holds the effective pathlength instead of the concentration.
        /// </summary>
        public static byte[] ScatterRecord(ushort recordId, int[] counts, int transmittedPower, int referencePower, DateTime time,
            int depth, int temperature, int supplyVoltage, int concentrationOrPathlength)
        {
            var builder = new RecordBuilder(recordId);
            foreach (int count in counts)
                builder.Word(count);
            builder.Word(transmittedPower).Word(supplyVoltage).Word(0).Word(referencePower).Word(depth).Word(temperature)
                .Word(time.Year).Word(time.Month).Word(time.Day).Word(time.Hour).Word(time.Minute).Word(time.Second)
                .Word(0).Word(0).Word(concentrationOrPathlength);
            return builder.ToArray();
        }

        /// <summary>
        /// The nine header records a data file starts with: configuration, coefficients, drive
        /// calibration, TA and TV in two halves each, factory and user background.
        /// </summary>
        public static List<byte[]> HeaderRecords(InstrumentState state)
        {
            var records = new List<byte[]>();
            // The ID bytes "LI" are the start of the 20-character instrument type.
            records.Add(new RecordBuilder(CONFIG).Text("SST-200X", 18).Word(state.SerialNumber).Word(state.FirmwareVersion)
                .Long(1000000).Word(state.FullPathlength).Word(state.EffectivePathlength).Bool(state.BioBlock).Bool(false).Word(100)
                .Word(state.EndcapConfiguration).Word(state.StartCondition).Text(state.StartConditionData, 20).Word(state.StopCondition)
                .Text(state.StopConditionData, 20).Word(state.MeasurementsPerAverage).Word(state.SampleInterval).Word(state.SampleMode)
                .Word(state.SamplesPerBurst).Word(state.BurstInterval).Word(state.TransmitData)
                .Long(0).Long(0).Word(0).Word(0).ToArray());

            var coefficients = new RecordBuilder(HOUSEK);
            foreach (float value in new[] { 1f, 0f, 1f, 0f, 1f, 0f, 1.1e-3f, 2.3e-4f, 8.7e-8f, 1f, 0f, 1f, 0f, 1f, 1f, 1f, 1f })
                coefficients.Float(value);
            records.Add(coefficients.ToArray());

            var dcal = new RecordBuilder(DCAL).Word(1000);
            for (int ring = 0; ring < NumberOfRings; ring++)
                dcal.Word(1000 + 10 * ring);
            records.Add(dcal.ToArray());

            foreach (var (first, second, scale) in new[] { (TA1, TA2, 1e-3f), (TV1, TV2, 2e-3f) })
            {
                var firstHalf = new RecordBuilder(first);
                var secondHalf = new RecordBuilder(second);
                for (int ring = 0; ring < NumberOfRings; ring++)
                    (ring < 29 ? firstHalf : secondHalf).Float(scale * (ring + 1));
                records.Add(firstHalf.ToArray());
                records.Add(secondHalf.ToArray());
            }

            DateTime made = new DateTime(2024, 1, 15, 9, 0, 0);
            records.Add(ScatterRecord(FZSCAT, Scatter(20), 3000, 3100, made, 0, 2000, 1200, 2500));
            records.Add(ScatterRecord(ZSCAT, Scatter(25), 2950, 3050, made, 0, 2000, 1200, 2500));
            return records;
        }

        /// <summary>
        /// Counts per ring falling off with angle, from the given count on the innermost ring.
        /// </summary>
        public static int[] Scatter(int innermost)
        {
            return Enumerable.Range(0, NumberOfRings).Select(ring => innermost * 36 / (ring + 1)).ToArray();
        }
    }
}
