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
        public void BackgroundAnsweredNoIsDiscardedAndTheInstrumentTakesCommandsAgain()
        {
            using (var link = new InstrumentLink())
            {
                IInstrumentConnection connection = ConnectionTests.Connect(link, out _);
                var parser = new DataRecordParser();
                var sender = new CommandSender(parser);
                // Optics dirtier than the stored background, so a saved one would show.
                link.Instrument.State.OpticsScatter = RecordBuilder.Scatter(40);

                // As the collect-background screen answers when the user discards or declines.
                sender.SendBackgroundCommand(connection, 20, record => { }, lines => connection.Write("N\r"));

                string line;
                do
                    line = connection.ReadLine();
                while (!line.Contains("Background "));
                Assert.Equal("Background discarded.", line.Trim());
                L200XBackgroundScatterModel user = parser.GetUserBackgroundRecord(
                    new MemoryStream(sender.SendBinaryResponseCommand(connection, "xbhead")));
                Assert.Equal(RecordBuilder.Scatter(25).Select(x => (double)x), user.DetectorCounts);
                connection.Close();
            }
        }

        [Fact]
        public async Task ProcessingCorrectsWithTheBGTChosenInTheSelectBackgroundDialog()
        {
            string folder = Directory.CreateTempSubdirectory("select").FullName;
            try
            {
                var reader = new RawBinaryFileReader(new DataRecordParser());
                var scatter = new ScatterProcessor();
                string file = Path.Combine(folder, "cast.RBN");
                File.WriteAllBytes(file, RecordBuilder.HeaderRecords(new InstrumentState()).Append(
                    RecordBuilder.ScatterRecord(RecordBuilder.DATA, RecordBuilder.Scatter(200), 2800, 3050, DateTime.Now, 100, 2100, 1210, 40)).SelectMany(r => r).ToArray());
                // A BGT of cleaner optics than the file's own background, read as the dialog's
                // Load BGT button reads it.
                L200XBackgroundScatterModel own = reader.GetUserBackground(file);
                own.TransmittedPower = 3200;
                new TextFileWriter().WriteBGTFile(Path.Combine(folder, "clean.bgt"), own);
                L200XBackgroundScatterModel chosen = new TextFileReader().ReadBGTFile(Path.Combine(folder, "clean.bgt"));

                await new RawFileProcessor(reader, new TextFileWriter(), scatter, new DataRecordProcessor()).ProcessFile(new FileProcConfig
                {
                    SourceFilePath = file, OutputFilePathAndBaseName = Path.Combine(folder, "out"), SphericalInversion = true, StartingIndex = 0,
                    EndingIndex = -1, DataRecordBufferLength = 20, PercentageComplete = new Progress<double>(), AlternateBackground = chosen
                });

                L200XRawDataModel record = (await reader.GetRawDataRecords(file, 0, 1))[0];
                double transmission = new TextFileReader().ReadProcessedDataRecords(Path.Combine(folder, "out.csv"), 0, 1)[0].OpticalTransmission;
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
