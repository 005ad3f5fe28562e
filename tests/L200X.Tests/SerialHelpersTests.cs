/*
 * Tests the SQComms serial helpers and the YModem and FirmwareLoader transfers over a SerialPort
 * opened to an InstrumentLink. SQCommsTests.Connect searches only the link's port at 9600 baud,
 * with the prompt and sleeping strings from the shared arrays. YModemTests calls the same Connect
 * in its constructor. Tests set SQComms static callbacks or instrument hooks, such as sleeping,
 * cut blocks and lost ACKs. They then check the returned results and the files and state the
 * instrument holds afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using AlvaLix;
using Xunit;

namespace L200X.Tests
{
    public class SQCommsTests : IDisposable
    {
        // What SerialPortConnection passes from L200XConfigurationSettings.
        internal static readonly string[] Prompts = { "L200x:>", "LDeep:>" };
        internal static readonly string[] SleepingStrings = { "zzz...Press Stop or <Ctrl>C to wake up." };

        private readonly InstrumentLink link = new InstrumentLink();
        private SerialPort port;

        public void Dispose()
        {
            port?.Dispose();
            link.Dispose();
        }

        /// <summary>
        /// Connects as SerialPortConnection.Initialize does with auto search off.
        /// </summary>
        internal static SerialPort Connect(InstrumentLink link)
        {
            string portName = link.PortName;
            // Only 9600 baud is tried on the link's own port. The search must succeed for any
            // later call to work.
            Assert.True(SQComms.SearchForInstrument(out SerialPort port, new[] { 9600 }, ref portName, false, Prompts, SleepingStrings));
            // The 4 s read timeout is also the value the closed-port download test expects to find
            // restored.
            port.ReadTimeout = 4000;
            return port;
        }

        [Fact]
        public void SearchGivesFalseForASleepingInstrumentAndLeavesItAsleep()
        {
            // A sleeping instrument must make the search fail with a null port, without waking it.
            link.Instrument.Asleep = true;
            string portName = link.PortName;
            Assert.False(SQComms.SearchForInstrument(out port, new[] { 9600 }, ref portName, false, Prompts, SleepingStrings));
            Assert.Null(port);
            Assert.True(link.Instrument.Asleep);
        }

        [Fact]
        public void ListingGivesTheFilesWithSizesDatesAndCount()
        {
            port = Connect(link);
            int counted = -1;
            // counted stays -1 unless getFileNames reports a count through this static callback.
            // The instrument holds three files.
            SQComms.numFiles = n => counted = n;

            Assert.True(SQComms.getFileNames(port, out List<SQComms.FileStats> files, ""));

            var stored = link.Instrument.State.Files.OrderBy(f => f.Key).ToList();
            Assert.Equal(stored.Select(f => f.Key), files.Select(f => f.Name));
            // Parsed as FileOffloadViewModel parses them.
            Assert.Equal(stored.Select(f => f.Value.Bytes.Length), files.Select(f => int.Parse(f.Size, NumberStyles.AllowThousands, CultureInfo.InvariantCulture)));
            Assert.Equal(stored.Select(f => f.Value.Date.ToString("yyyy-MM-dd HH:mm:ss")),
                files.Select(f => DateTime.ParseExact(f.Date, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss")));
            Assert.Equal(3, counted);
        }

        [Fact]
        public void DeletingByWildcardAndByNameRemovesTheFilesWithProgress()
        {
            port = Connect(link);
            var progress = new List<int>();
            SQComms.numFilesDeleted = n => progress.Add(n);

            // The wildcard matches two of the three files, and the callback reports 2 in a single
            // call.
            SQComms.DeleteFilesWithWildcard(port, "L0001*.RBN");
            Assert.Equal(new[] { 2 }, progress);
            Assert.Equal(new[] { "L0002001.RBN" }, link.Instrument.State.Files.Keys);

            progress.Clear();
            SQComms.deleteFiles(port, new[] { "L0002001.RBN" });
            Assert.Equal(new[] { 1 }, progress);
            Assert.True(SQComms.getFileNames(port, out List<SQComms.FileStats> files, ""));
            Assert.Empty(files);
        }
    }

    public class YModemTests : IDisposable
    {
        private readonly InstrumentLink link = new InstrumentLink();
        private readonly SerialPort port;
        private readonly string dir = Directory.CreateTempSubdirectory("ymodem").FullName;

        public YModemTests()
        {
            port = SQCommsTests.Connect(link);
        }

        public void Dispose()
        {
            port.Dispose();
            link.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void GetFileDownloadsFilesOneAfterAnotherByteForByteWithTheirCreationDate()
        {
            var created = new DateTime(2024, 3, 1, 12, 30, 0);
            var ymodem = new YModem(port);
            string[] names = { "L0001001.RBN", "L0002001.RBN" };

            // As the offload screen does: one YModem, the next file as soon as the last one ends.
            foreach (string name in names)
                Assert.True(ymodem.GetFile(name, dir, 4, created));

            foreach (string name in names)
            {
                string path = Path.Combine(dir, name);
                Assert.Equal(link.Instrument.State.Files[name].Bytes, File.ReadAllBytes(path));
                Assert.Equal(created, File.GetCreationTime(path));
            }
        }

        [Fact]
        public void CancelledDownloadReturnsFalseAndLeavesNoPartialFile()
        {
            var ymodem = new YModem(port);
            // The offload is cancelled once file bytes have been received, which puts the cancel
            // in the middle of the transfer.
            ymodem.BytesTransfered += (s, e) =>
            {
                if (ymodem.filePosition > 0)
                    ymodem.CancelOffload();
            };

            Assert.False(ymodem.GetFile("L0001002.RBN", dir, 4, null));

            // No partial file remains after the cancel.
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void GetFileAsksAgainForACutBlockAndWritesARepeatedBlockOnce()
        {
            // Block 1 is lost after its start byte; the ACK of block 2 is lost, so block 2 comes twice.
            link.Instrument.CutBlock = 1;
            link.Instrument.LoseAckOfBlock = 2;

            // The download still succeeds byte for byte. The cut block is asked for again, and the
            // repeated block 2 is written only once.
            Assert.True(new YModem(port).GetFile("L0001002.RBN", dir, 4, null));

            Assert.Equal(link.Instrument.State.Files["L0001002.RBN"].Bytes, File.ReadAllBytes(Path.Combine(dir, "L0001002.RBN")));
        }

        [Fact]
        public void DownloadOnAPortThatClosesLeavesNoFileAndRestoresRateAndTimeout()
        {
            var ymodem = new YModem(port);
            // The port goes, as when the cable is pulled, once the first block is in.
            ymodem.BytesTransfered += (s, e) =>
            {
                if (ymodem.filePosition > 0)
                    port.Close();
            };

            // Closing the port mid-transfer surfaces as InvalidOperationException. The partial
            // file is still removed, and the baud rate and timeout are set back to 9600 and 4000.
            Assert.Throws<InvalidOperationException>(() => ymodem.GetFile("L0001002.RBN", dir, 4, null));

            Assert.Empty(Directory.GetFiles(dir));
            Assert.Equal(9600, port.BaudRate);
            Assert.Equal(4000, port.ReadTimeout);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UploadFirmwareDeliversTheImageAndTheInstrumentStartsAgain(bool useFwloadCommand)
        {
            string path = Path.Combine(dir, "L200X.HEX");
            // 2100 bytes in a repeating pattern, with i*13 taken modulo 256.
            byte[] bytes = Enumerable.Range(0, 2100).Select(i => (byte)(i * 13)).ToArray();
            File.WriteAllBytes(path, bytes);

            // Both upload routes run, with and without the fwload command, and each must leave the
            // full image in the instrument.
            Assert.True(new FirmwareLoader(port).UploadFirmware(path, useFwloadCommand));

            Assert.Equal(bytes, link.Instrument.State.Firmware);
            // After the upload, the instrument answers with a prompt again.
            Assert.True(SQComms.checkForPrompt(port, SQCommsTests.Prompts, new string[1]));
        }
    }
}
