using System.IO;
using System.Linq;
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
    }
}
