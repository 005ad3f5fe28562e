/*
 * Tests the library's connection, command sender and record parser against an InstrumentLink.
 * ConnectionTests.Connect builds a connection through the repository with fixed settings, and
 * other test classes reuse it. CommandSenderTests opens a connection in its constructor and closes
 * it in Dispose. Its tests send xbhead, xbdata and background commands and compare the parsed
 * records with the instrument's state. DataRecordParserTests uses hand-built byte arrays from
 * RecordBuilder and needs no connection. Classes that touch the static L200XConfigurationSettings
 * share one xUnit collection, so they run one at a time and cannot overwrite each other's
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using L200XLibrary;
using L200XLibrary.Implementations;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using Stubs.InstrumentStandIn;
using Xunit;

namespace L200X.Tests
{
    [Collection("L200XConfigurationSettings")]
    public class ConnectionTests
    {
        /// <summary>
        /// Makes the connection as the program does and initializes it on the link's port, with
        /// auto search off.
        /// </summary>
        internal static IInstrumentConnection Connect(InstrumentLink link, out string lastComPort, List<ConnectionStatus> seen = null)
        {
            IConnectionRepository repository = new ConnectionRepository();
            repository.Add();
            IInstrumentConnection connection = repository.Get();
            // Captures Status at each StatusChanged event. With seen null, the ?. turns the
            // handler into a no-op, so callers that don't track statuses can leave the list out.
            connection.StatusChanged += (s, e) => seen?.Add(connection.Status);
            // The settings are static and set before Initialize runs. LastComPort is cleared
            // first, so a non-empty value afterwards can only come from Initialize recording the
            // port it opened.
            L200XConfigurationSettings.AutoSearch = false;
            L200XConfigurationSettings.UserSetCom = link.PortName;
            L200XConfigurationSettings.LastComPort = "";
            connection.Initialize();
            // Read right after Initialize. An empty value means no port was recorded, as in the
            // empty-link case below.
            lastComPort = L200XConfigurationSettings.LastComPort;
            return connection;
        }

        [Fact]
        public void InitializeOpensTheInstrumentOnTheSetPortAndAnEmptyPortStaysClosed()
        {
            using (var link = new InstrumentLink())
            {
                var seen = new List<ConnectionStatus>();
                IInstrumentConnection connection = Connect(link, out string lastComPort, seen);

                // Exactly two changes are expected, in this order. Any extra transition, such as a
                // Closed before Open, makes the sequence comparison fail.
                Assert.Equal(new[] { ConnectionStatus.Initializing, ConnectionStatus.Open }, seen);
                Assert.Equal(Instrument.Prompt, connection.CommandPrompt);
                Assert.Equal(link.PortName, connection.GetName());
                Assert.Equal(link.PortName, lastComPort);
                connection.Close();
            }

            // With no instrument behind the port, Initialize finds no prompt. The connection stays
            // Closed, its name stays empty and LastComPort is not written.
            using (var empty = new InstrumentLink(withInstrument: false))
            {
                IInstrumentConnection connection = Connect(empty, out string lastComPort);

                Assert.Equal(ConnectionStatus.Closed, connection.Status);
                Assert.Equal("", connection.GetName());
                Assert.Equal("", lastComPort);
            }
        }
    }

    [Collection("L200XConfigurationSettings")]
    public class CommandSenderTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own link and
        /// connection. Dispose closes the connection before disposing the link it runs over.
        /// </summary>
        private readonly InstrumentLink link = new InstrumentLink();
        private readonly IInstrumentConnection connection;
        private readonly DataRecordParser parser = new DataRecordParser();
        private readonly CommandSender sender;

        public CommandSenderTests()
        {
            connection = ConnectionTests.Connect(link, out _);
            sender = new CommandSender(parser);
        }

        public void Dispose()
        {
            connection.Close();
            link.Dispose();
        }

        /// <summary>
        /// Tests change this state before sending a command, and the instrument's replies are built
        /// from it.
        /// </summary>
        private InstrumentState State => link.Instrument.State;

        [Fact]
        public void HeaderParsesIntoTheInstrumentsRecords()
        {
            // Each value is distinct, so a field read from the wrong offset in the parsed
            // configuration would show up.
            State.MeasurementsPerAverage = 77;
            State.SampleInterval = 12;
            State.EffectivePathlength = 1250;

            L200XConfigModel config;
            L200XCoeffModel coefficients;
            L200XBackgroundScatterModel user, factory;
            double[] dcal, ta, tv;
            // One xbhead response holds every header record. Each Get call searches the stream for
            // its own record, so the stream is rewound to 0 before each one.
            using (var stream = new MemoryStream(sender.SendBinaryResponseCommand(connection, "xbhead")))
            {
                config = parser.GetConfigurationRecord(stream);
                stream.Seek(0, SeekOrigin.Begin);
                coefficients = parser.GetCoefficientRecord(stream);
                stream.Seek(0, SeekOrigin.Begin);
                user = parser.GetUserBackgroundRecord(stream);
                stream.Seek(0, SeekOrigin.Begin);
                factory = parser.GetFactoryBackgroundRecord(stream);
                stream.Seek(0, SeekOrigin.Begin);
                dcal = parser.GetDCALRecord(stream);
                stream.Seek(0, SeekOrigin.Begin);
                ta = parser.GetTARecord(stream);
                stream.Seek(0, SeekOrigin.Begin);
                tv = parser.GetTVRecord(stream);
            }

            Assert.Equal(LISSTInstrumentType.L200X, config.InstrumentType);
            Assert.Equal(State.SerialNumber, config.SerialNumber);
            // The firmware version is an integer in thousandths, so a state value of 1234 would
            // parse as 1.234.
            Assert.Equal(State.FirmwareVersion / 1000.0, config.FirmwareVersionDouble);
            Assert.Equal(77, config.MeasurementsPerAverage);
            Assert.Equal(12, config.SampleInterval);
            // The state's 1250 must read as 12.5 mm, so the pathlength word counts hundredths of a
            // millimetre: 1250 / 100 = 12.5.
            Assert.Equal(12.5, config.EffectivePathlength_mm);
            Assert.Equal(State.FullPathlength, config.FullPathlength);
            Assert.Equal((StopConditionType)State.StopCondition, config.StopCondition);
            // Both sides are compared as float, so a single-precision value widened to double
            // cannot fail on digits the literal never had.
            Assert.Equal(1.1e-3f, (float)coefficients.ThermistorA);
            Assert.Equal(1f, (float)coefficients.LaserTransmissionScale);
            Assert.Equal(RecordBuilder.Scatter(25).Select(x => (double)x), user.DetectorCounts);
            Assert.Equal(RecordBuilder.Scatter(20).Select(x => (double)x), factory.DetectorCounts);
            Assert.Equal(new DateTime(2024, 1, 15, 9, 0, 0), user.ToDateTime());
            Assert.Equal(3000, factory.TransmittedPower);
            // DCAL words are thousandths: ring i holds 1000 + 10*i, so ring 0 reads 1.0 and ring
            // 35 reads 1.35.
            Assert.Equal(Enumerable.Range(0, 36).Select(i => (1000 + 10 * i) / 1000.0), dcal);
            Assert.Equal(Enumerable.Range(1, 36).Select(i => (double)(1e-3f * i)), ta);
            Assert.Equal(Enumerable.Range(1, 36).Select(i => (double)(2e-3f * i)), tv);
        }

        [Fact]
        public void DataCommandParsesIntoADataRecord()
        {
            // ParseDataRecord takes the raw response bytes directly, unlike the header readers,
            // which search a stream.
            L200XRawDataModel record = parser.ParseDataRecord(sender.SendBinaryResponseCommand(connection, "xbdata 32"));

            Assert.Equal(State.Depth, record.Depth);
            // Supply voltage is held in hundredths of a volt.
            Assert.Equal(State.SupplyVoltage / 100.0, record.SupplyVoltage_volts);
            // The record's clock must fall within the five seconds before the instrument's current
            // time.
            Assert.InRange(record.ToDateTime(), State.Now.AddSeconds(-5), State.Now);
        }

        [Theory]
        [InlineData(20)]
        [InlineData(3)]
        [InlineData(25)]
        public void BackgroundCommandDeliversEachRecordAndTheClosingLines(int count)
        {
            var records = new List<L200XBackgroundScatterModel>();
            List<string> closing = null;

            // The first callback receives each background record as it arrives. The second
            // receives the closing lines and answers Y with a carriage return, which makes the
            // instrument keep the averaged background checked below.
            sender.SendBackgroundCommand(connection, count, records.Add, lines =>
            {
                closing = lines;
                connection.Write("Y\r");
            });

            Assert.Equal(count, records.Count);
            Assert.All(records, r => Assert.Equal(State.EffectivePathlength, r.EffectivePathlength));
            // Ring 0 of every record must lie within ±3 counts of the optics scatter, which allows
            // for noise between readings.
            Assert.All(records, r => Assert.InRange(r.DetectorCounts[0], State.OpticsScatter[0] - 3, State.OpticsScatter[0] + 3));
            Assert.Contains(closing, line => line.StartsWith("C2"));

            // The saved background is the mean of the records, and xbhead sends it from now on.
            L200XBackgroundScatterModel user = parser.GetUserBackgroundRecord(
                new MemoryStream(sender.SendBinaryResponseCommand(connection, "xbhead")));
            // Ring i of the saved background is the rounded mean of ring i over the records. For
            // example, counts 10, 11 and 11 average 10.67 and round to 11.
            Assert.Equal(Enumerable.Range(0, 36).Select(i => Math.Round(records.Average(r => r.DetectorCounts[i]))), user.DetectorCounts);
        }

        [Fact]
        public async Task CancelStopsAWaitingBinaryRead()
        {
            var watch = Stopwatch.StartNew();
            // The 60 s timeout would keep the read waiting far longer than the test. Task.Run
            // keeps it off the test thread, so cancel can be called while it blocks.
            Task<byte[]> read = Task.Run(() => sender.SendBinaryResponseCommand(connection, "xbdata 1000", 60000));
            // The pause gives the command time to be sent and the read time to start waiting
            // before it is cancelled.
            Thread.Sleep(1500);

            sender.CancelBinaryResponseCommand();

            // The read must end with TaskCanceledException in under 15 s, not the 60 s timeout.
            // The later prompt check shows the connection still answers after the cancel.
            await Assert.ThrowsAsync<TaskCanceledException>(() => read);
            Assert.True(watch.Elapsed.TotalSeconds < 15);
            Assert.True(sender.GetPrompt(connection));
        }
    }

    public class DataRecordParserTests
    {
        private readonly DataRecordParser parser = new DataRecordParser();

        /// <summary>
        /// Every one of the 36 rings is set to firstCount; the remaining words are fixed values.
        /// </summary>
        private static byte[] DataRecord(int firstCount, int transmittedPower) =>
            RecordBuilder.ScatterRecord(RecordBuilder.DATA, Enumerable.Repeat(firstCount, 36).ToArray(), transmittedPower, 3000,
                new DateTime(2024, 5, 6, 7, 8, 9), 65535, 2000, 1200, 40);

        [Fact]
        public void MissingRecordsGiveNullOrAnEmptyModel()
        {
            // The buffer holds a DATA record followed only by a TA1 record.
            var stream = new MemoryStream(DataRecord(5, 3000).Concat(new RecordBuilder(RecordBuilder.TA1).ToArray()).ToArray());

            // With no configuration record the reader returns null. The coefficient reader still
            // returns a model when its record is missing.
            Assert.Null(parser.GetConfigurationRecord(stream));
            stream.Seek(0, SeekOrigin.Begin);
            Assert.NotNull(parser.GetCoefficientRecord(stream));
            stream.Seek(0, SeekOrigin.Begin);
            // Only the first half of TA is there.
            Assert.Null(parser.GetTARecord(stream));
        }

        [Fact]
        public void RecordsAreFoundPastFalseIdsAndTruncatedOnesAreRefused()
        {
            // Junk holding the DATA ID, not followed by a record ID, before the real record.
            byte[] junk = { 0x01, 0xDA, 0xDA, 0x02, 0x03 };
            byte[] record = DataRecord(7, 3000);
            // 120 filler bytes separate the junk from the real record, so the search has to move
            // well past the false ID.
            var stream = new MemoryStream(junk.Concat(Enumerable.Repeat((byte)9, 120)).Concat(record).ToArray());

            Assert.Equal(record, parser.FindRecordBytes(stream, RecordBuilder.DATA));
            // A false match one byte before the real record, from a repeated ID byte.
            var repeated = new MemoryStream(new byte[] { 0xDA }.Concat(record).Concat(DataRecord(8, 3000)).ToArray());
            Assert.Equal(record, parser.FindRecordBytes(repeated, RecordBuilder.DATA));

            // A record cut to 119 bytes is not returned by the search. Parsing short buffers
            // directly throws instead.
            Assert.Null(parser.FindRecordBytes(new MemoryStream(record.Take(119).ToArray()), RecordBuilder.DATA));
            Assert.Throws<Exception>(() => parser.ParseDataRecord(record.Take(100).ToArray()));
            Assert.Throws<Exception>(() => parser.ParseConfigRecord(new byte[119]));
        }

        [Fact]
        public void SemiSignedWordsAboveTheLimitAreNegative()
        {
            // 0x9FF7 is above the limit and reads as 40951 - 65536 = -24585, and 0xFFFF reads as
            // -1. 0x9FF6 below stays positive, so the limit lies between those two values.
            L200XRawDataModel record = parser.ParseDataRecord(DataRecord(0xFFFF, 0x9FF7));
            Assert.Equal(-1, record.DetectorCounts[0]);
            Assert.Equal(0x9FF7 - 65536, record.TransmittedPower);
            // Unsigned fields stay as they are.
            Assert.Equal(65535, record.Depth);

            Assert.Equal(0x9FF6, parser.ParseDataRecord(DataRecord(0x9FF6, 0)).DetectorCounts[0]);
        }
    }
}
