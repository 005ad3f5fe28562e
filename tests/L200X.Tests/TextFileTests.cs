/*
 * Round-trip tests that write models with TextFileWriter, read them back with TextFileReader, and
 * compare the two field by field. Each test works in its own temporary folder, which is removed
 * after the test. One test checks that a failed write does not affect a later CSV write by the
 * same writer instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using L200XLibrary.Implementations;
using L200XLibrary.Models;
using Xunit;

namespace L200X.Tests
{
    public class TextFileTests : System.IDisposable
    {
        /// <summary>
        /// xUnit constructs a new instance for each test, so every test gets its own fresh
        /// subdirectory, and Dispose deletes it recursively.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("textfiles").FullName;
        private readonly TextFileWriter writer = new TextFileWriter();
        private readonly TextFileReader reader = new TextFileReader();

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void SamplingConfigurationRoundTripsThroughLOP()
        {
            var config = new L200XSamplingConfigurationModel
            {
                EffectivePathlength = 2250, BioBlock = true, SettlingColumn = false, StartCondition = StartConditionType.Depth,
                StartConditionData = "10.5", StopCondition = StopConditionType.SampleNumber, StopConditionData = "200",
                MeasurementsPerAverage = 16, SampleInterval = 5, SampleMode = SamplingModeType.Burst, SamplesPerBurst = 12,
                BurstInterval = 600, TransmitData = TransmittedDataType.PSD, AutoStart = true, ExternalSensorPowerEnabled = true,
                ExternalSensorWarmup = 30, SavePSDFiles = true, PSDModel = ParticleInversionType.IrregularShape
            };
            string file = Path.Combine(folder, "a.lop");

            writer.WriteLOPFile(file, config);
            var read = reader.ReadLOPFile(file);

            // Compares every public property by reflection except InstrumentType and the
            // FullPathlength ones, so a property added to the model is checked automatically
            // unless it is excluded here.
            foreach (var property in typeof(L200XSamplingConfigurationModel).GetProperties().Where(p => p.Name != "InstrumentType" && !p.Name.StartsWith("FullPathlength")))
            {
                Assert.Equal(property.GetValue(config), property.GetValue(read));
            }
        }

        [Fact]
        public void BackgroundRoundTripsThroughBGT()
        {
            var background = new L200XBackgroundScatterModel
            {
                TransmittedPower = 812, ReferencePower = 1034, SupplyVoltage = 1210, Depth = 77, Year = 2026, Month = 12, Day = 14,
                Hour = 9, Minute = 8, Second = 7, EffectivePathlength = 2500, AmbientLight = 3, AnalogInput3 = 4000
            };
            // Gives the 36 channels distinct values, from 1000 down to 1000 - 17*35 = 405, so a
            // shifted or swapped channel fails the comparison.
            for (int i = 0; i < 36; i++) background.DetectorCounts[i] = 1000 - 17 * i;
            string file = Path.Combine(folder, "a.bgt");

            writer.WriteBGTFile(file, background);
            var read = reader.ReadBGTFile(file);

            // The counts are compared as a sequence here and excluded from the reflective loop
            // below.
            Assert.Equal(background.DetectorCounts, read.DetectorCounts);
            foreach (var property in typeof(L200XBackgroundScatterModel).GetProperties().Where(p => p.Name != "DetectorCounts"))
            {
                Assert.Equal(property.GetValue(background), property.GetValue(read));
            }
        }

        [Fact]
        public void AFailedBGTOrLOPWriteLeavesTheCSVSeparator()
        {
            string locked = Path.Combine(folder, "locked"), file = Path.Combine(folder, "a.rtx");
            // FileShare.None keeps this handle exclusive, so both writes to the same path below
            // must fail with an IOException.
            using (File.Open(locked, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.ThrowsAny<IOException>(() => writer.WriteBGTFile(locked, new L200XBackgroundScatterModel()));
                Assert.ThrowsAny<IOException>(() => writer.WriteLOPFile(locked, new L200XSamplingConfigurationModel()));
            }

            // The same writer instance is reused after the failed writes, so any state they left
            // in it would show up in this output.
            writer.WriteRawRecordCSV(file, new List<L200XRawDataModel> { new L200XRawDataModel() });

            // One record must produce exactly one line.
            Assert.Single(File.ReadAllLines(file));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ProcessedRecordsRoundTripThroughCSV(bool withVSF)
        {
            // Every value is a fraction with a power-of-two denominator (0.5, 8.125, n + i/8,
            // 0.25*(i+1)), so each prints and parses back exactly and can be compared with exact
            // equality.
            var records = Enumerable.Range(1, 3).Select(n => new L200XProcessedDataModel
            {
                TransmittedPower = 0.5 * n, Depth = 12.25, Temperature = 8.125, Year = 2026, Month = 1, Second = (ushort)n,
                MeanDiameter = 42.5, TotalConcentration = 3.25, OpticalTransmission = 0.875, BeamAttenuation = 5.125,
                ParticleSizeDistribution = Enumerable.Range(0, 36).Select(i => n + i / 8.0).ToArray(),
                VSF = withVSF ? Enumerable.Range(0, 36).Select(i => 0.25 * (i + 1)).ToArray() : null
            }).ToList();
            string file = Path.Combine(folder, "a.csv");

            writer.WriteProcessedRecordCSV(file, records);
            // With a start of 1 and a count of 5, only records 1 and 2 (zero-based) remain, so the
            // reader returns two records and does not fail.
            var read = reader.ReadProcessedDataRecords(file, 1, 5);

            Assert.Equal(3, reader.GetNumberOfRecordsInFile(file));
            Assert.Equal(2, read.Count);
            for (int i = 0; i < 2; i++)
            {
                // The offset of one matches the starting index passed to the reader.
                var expected = records[i + 1];
                Assert.Equal(expected.ParticleSizeDistribution, read[i].ParticleSizeDistribution);
                Assert.Equal(expected.VSF, read[i].VSF);
                // Tuples let several scalar fields be checked in one assert while still reporting
                // which values differ.
                Assert.Equal((expected.TransmittedPower, expected.Depth, expected.Temperature, expected.Year, expected.Second, expected.MeanDiameter),
                    (read[i].TransmittedPower, read[i].Depth, read[i].Temperature, read[i].Year, read[i].Second, read[i].MeanDiameter));
                Assert.Equal((expected.TotalConcentration, expected.OpticalTransmission, expected.BeamAttenuation),
                    (read[i].TotalConcentration, read[i].OpticalTransmission, read[i].BeamAttenuation));
            }
        }
    }
}
