/*
 * Tests reading RBN files and turning them into CSV outputs. WriteLoggedFile builds a file as the
 * logger writes one: header records from a default InstrumentState after one byte 10, then raw
 * records with predictable depths and counts. The reader test counts records and fetches a slice
 * at an offset. The processing test runs RawFileProcessor over a range, then checks the row counts
 * and one row against ScatterProcessor calls made by hand. It then reruns with an ending index
 * past the end and with a cancelled token.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using L200XLibrary.Implementations;
using L200XLibrary.Models;
using Stubs.InstrumentStandIn;
using Xunit;

namespace L200X.Tests
{
    public class ProcessingTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("processing").FullName;
        private readonly RawBinaryFileReader reader = new RawBinaryFileReader(new DataRecordParser());
        private readonly ScatterProcessor scatterProcessor = new ScatterProcessor();

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Keeps only the latest progress report, so a test can check that a run finished at 100.
        /// </summary>
        private class LastPercent : IProgress<double>
        {
            public double Value;
            public void Report(double value) => Value = value;
        }

        /// <summary>
        /// A file as the live-data screen logs it: the xbhead bytes (the stand-in's header, after
        /// a stray line feed) through WriteBytes, then one WriteRawDataRecord per record.
        /// </summary>
        private string WriteLoggedFile(int numRecords)
        {
            string file = Path.Combine(folder, "logged.RBN");
            var writer = new RawBinaryFileWriter();
            writer.WriteBytes(file, new byte[] { 10 }.Concat(RecordBuilder.HeaderRecords(new InstrumentState()).SelectMany(r => r)).ToArray());
            for (int i = 0; i < numRecords; i++)
            {
                // Record i has depth 100 + i and transmitted power 2600 - 100*i. The depth
                // identifies a record after it is read back.
                var record = new L200XRawDataModel { TransmittedPower = 2600 - 100 * i, ReferencePower = 3000 + i, Depth = (ushort)(100 + i), Second = (ushort)i };
                // Counts fall with the ring number and rise by 150 per record. Ring 14 gets +400
                // instead of -3, so record 2, ring 14 is 2000/15 = 133 (integer division) + 300 +
                // 400 = 833.
                for (int ring = 0; ring < 36; ring++) record.DetectorCounts[ring] = 2000 / (ring + 1) + 150 * i + (ring == 14 ? 400 : -3);
                writer.WriteRawDataRecord(file, record);
            }
            return file;
        }

        [Fact]
        public async Task ReaderGivesTheRecordCountAndRecordsAtAnOffset()
        {
            string logged = WriteLoggedFile(5);
            string served = Path.Combine(folder, "served.RBN");
            // Header and one DATA record are written in a single block without the logging writer,
            // to check that such a file also reads.
            File.WriteAllBytes(served, RecordBuilder.HeaderRecords(new InstrumentState()).Append(
                RecordBuilder.ScatterRecord(RecordBuilder.DATA, RecordBuilder.Scatter(200), 2800, 3050, DateTime.Now, 100, 2100, 1210, 40)).SelectMany(r => r).ToArray());
            var percent = new LastPercent();

            // Offset 2, count 2 gives records 2 and 3, which have depths 102 and 103.
            var records = await reader.GetRawDataRecords(logged, 2, 2, percent);

            Assert.Equal(5, reader.GetNumberOfDataRecords(logged));
            Assert.Equal(new[] { 102, 103 }, records.Select(r => (int)r.Depth));
            Assert.Equal(2000 / 15 + 300 + 400, records[0].DetectorCounts[14]);
            Assert.Equal(100, percent.Value);
            // Offset 4 with count 3 on a five-record file yields only the one remaining record.
            Assert.Single(await reader.GetRawDataRecords(logged, 4, 3));
            Assert.Equal(1, reader.GetNumberOfDataRecords(served));
            Assert.Equal(2800, (await reader.GetRawDataRecords(served, 0, 1))[0].TransmittedPower);
        }

        [Fact]
        public async Task ProcessFileWritesOneRowPerRecordInRangeWithComputedValues()
        {
            string file = WriteLoggedFile(6);
            string output = Path.Combine(folder, "out");
            var percent = new LastPercent();
            var processor = new RawFileProcessor(reader, new TextFileWriter(), scatterProcessor, new DataRecordProcessor());
            // StartingIndex 1 with EndingIndex -1 covers record 1 to the end, which is 5 of the 6
            // records. The buffer length of 2 is smaller than that count.
            var options = new FileProcConfig
            {
                SourceFilePath = file, OutputFilePathAndBaseName = output, SphericalInversion = true, IrregularShapeInversion = true,
                ComputeVSF = true, StartingIndex = 1, EndingIndex = -1, DataRecordBufferLength = 2, PercentageComplete = percent
            };

            await processor.ProcessFile(options);

            var textReader = new TextFileReader();
            // Each of the three outputs gets one row per processed record.
            foreach (string name in new[] { "out.csv", "out_rs.csv", "out.rtx" })
                Assert.Equal(5, textReader.GetNumberOfRecordsInFile(Path.Combine(folder, name)));
            Assert.Equal(100, percent.Value);

            // Record 1 is the first one processed, so it matches row 0 of _rs.csv. That row is
            // compared with an IrregularShape inversion run for 150 iterations.
            var record = (await reader.GetRawDataRecords(file, 1, 1))[0];
            var userBackground = reader.GetUserBackground(file);
            double[] psd = scatterProcessor.InvertRawToPSD(record, userBackground, reader.GetFactoryBackground(file), reader.GetDCALRecord(file),
                reader.GetConfigurationRecord(file).VCC, ParticleInversionType.IrregularShape, 150);
            var row = textReader.ReadProcessedDataRecords(output + "_rs.csv", 0, 1)[0];
            Assert.Equal(psd.Select(v => Math.Round(v, 4)), row.ParticleSizeDistribution);
            Assert.Equal(Math.Round(scatterProcessor.ComputeMeanSize(psd), 2), row.MeanDiameter);
            Assert.Equal(Math.Round(scatterProcessor.ComputeOpticalTransmission(record, userBackground), 3), row.OpticalTransmission);
            Assert.NotNull(row.VSF);

            // An ending index past the last record stops at the end of the file.
            options.EndingIndex = 9;
            // The 10 s limit makes a run that fails to stop at the end of the file fail the test
            // instead of hanging it.
            Task run = Task.Run(() => processor.ProcessFile(options));
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
            Assert.Equal(5, textReader.GetNumberOfRecordsInFile(output + ".rtx"));

            // A token that is already cancelled makes ProcessFile throw OperationCanceledException
            // or a subclass of it.
            options.CancelToken = new CancellationToken(true);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => processor.ProcessFile(options));
        }
    }
}
