using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using L200XLibrary.Implementations;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using Stubs.InstrumentStandIn;
using Xunit;

namespace L200X.Tests
{
    public class BackgroundCollectionTests
    {
        [Fact]
        public async Task ProcessingCorrectsWithTheBGTChosenInTheSelectBackgroundDialog()
        {
            // The folder is deleted in the finally block, so it is removed even when an assertion
            // fails.
            string folder = Directory.CreateTempSubdirectory("select").FullName;
            try
            {
                var reader = new RawBinaryFileReader(new DataRecordParser());
                var scatter = new ScatterProcessor();
                string file = Path.Combine(folder, "cast.RBN");
                // The records are joined byte for byte, so the file is the header records of a
                // default InstrumentState followed by a single DATA record.
                File.WriteAllBytes(file, RecordBuilder.HeaderRecords(new InstrumentState()).Append(
                    RecordBuilder.ScatterRecord(RecordBuilder.DATA, RecordBuilder.Scatter(200), 2800, 3050, DateTime.Now, 100, 2100, 1210, 40)).SelectMany(r => r).ToArray());
                // A BGT of cleaner optics than the file's own background, read as the dialog's
                // Load BGT button reads it.
                L200XBackgroundScatterModel own = reader.GetUserBackground(file);
                // The file's own ZSCAT record carries a transmitted power of 2950; with 3200 the
                // two backgrounds give different transmissions, so the second assertion can tell
                // them apart.
                own.TransmittedPower = 3200;
                new TextFileWriter().WriteBGTFile(Path.Combine(folder, "clean.bgt"), own);
                // The chosen background is the one read back from the text file, so the BGT write
                // and read sit on the path under test.
                L200XBackgroundScatterModel chosen = new TextFileReader().ReadBGTFile(Path.Combine(folder, "clean.bgt"));

                await new RawFileProcessor(reader, new TextFileWriter(), scatter, new DataRecordProcessor()).ProcessFile(new FileProcConfig
                {
                    SourceFilePath = file, OutputFilePathAndBaseName = Path.Combine(folder, "out"), SphericalInversion = true, StartingIndex = 0,
                    EndingIndex = -1, DataRecordBufferLength = 20, PercentageComplete = new Progress<double>(), AlternateBackground = chosen
                });

                L200XRawDataModel record = (await reader.GetRawDataRecords(file, 0, 1))[0];
                double transmission = new TextFileReader().ReadProcessedDataRecords(Path.Combine(folder, "out.csv"), 0, 1)[0].OpticalTransmission;
                // The expected value is rounded to three places before it is compared exactly with
                // the value read from out.csv.
                Assert.Equal(Math.Round(scatter.ComputeOpticalTransmission(record, chosen), 3), transmission);
                Assert.NotEqual(Math.Round(scatter.ComputeOpticalTransmission(record, reader.GetUserBackground(file)), 3), transmission);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
