/*
 * Runs FtdiLatencyTool under mono as a separate process, with MONO_REGISTRY_PATH pointed at a
 * temporary folder. The tool's registry reads and writes therefore land in a tree that
 * FtdiDriverRegistry seeds and reads back. The tests check that the latency is written only for
 * the device on the named port, that bad arguments and missing devices give exit code 1, and the
 * first line of output in each case.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Stubs;
using Xunit;

namespace L200X.Tests
{
    public class FtdiLatencyToolTests : System.IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test starts with its own empty
        /// registry, which Dispose deletes.
        /// </summary>
        private readonly string registryRoot = Directory.CreateTempSubdirectory("monoreg").FullName;

        public void Dispose() => Directory.Delete(registryRoot, true);

        private (int exitCode, string output) RunTool(params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            start.ArgumentList.Add(TestPaths.FtdiLatencyToolExe);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["MONO_REGISTRY_PATH"] = registryRoot;
            using var process = Process.Start(start);
            // Standard output is read to the end before waiting, so a full pipe cannot block the
            // tool from exiting.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // The output is trimmed so it can be compared with a message that has no trailing
            // newline.
            return (process.ExitCode, output.Trim());
        }

        /// <summary>
        /// Single throws unless the device's values.xml holds exactly one LatencyTimer value.
        /// </summary>
        private string ReadLatency(string device) =>
            XDocument.Load(Path.Combine(FtdiDriverRegistry.DeviceParametersFolder(registryRoot, device), "values.xml"))
                .Root.Elements("value").Single(v => (string)v.Attribute("name") == "LatencyTimer").Value.Trim();

        [Fact]
        public void SetsLatencyOfTheDeviceOnThatPortMatchingCaseInsensitively()
        {
            FtdiDriverRegistry.WriteDevice(registryRoot, "VID_0403+PID_6001+A1", "COM3", 16);
            FtdiDriverRegistry.WriteDevice(registryRoot, "VID_0403+PID_6001+B2", "COM14", 16);

            // The lowercase port name must still match COM14.
            var (exitCode, output) = RunTool("com14", "1");

            Assert.Equal(0, exitCode);
            Assert.Equal("FTDI latency timer set to 1ms on com14", output);
            Assert.Equal("1", ReadLatency("VID_0403+PID_6001+B2"));
            // The device on COM3 keeps the latency it was seeded with.
            Assert.Equal("16", ReadLatency("VID_0403+PID_6001+A1"));
        }

        [Theory]
        [InlineData(new string[0], "Usage: FtdiLatencyTool <COM port> <latency ms>")]
        [InlineData(new[] { "COM14", "256" }, "Latency must be between 1 and 255")]
        public void RefusesBadArguments(string[] args, string firstLine)
        {
            var (exitCode, output) = RunTool(args);

            Assert.Equal(1, exitCode);
            Assert.StartsWith(firstLine, output);
        }

        [Fact]
        public void ReportsMissingFtdiBusAndMissingDevice()
        {
            // With nothing written, the registry holds no FTDI devices at all.
            Assert.Equal((1, "No FTDI devices found"), RunTool("COM14", "1"));

            FtdiDriverRegistry.WriteDevice(registryRoot, "VID_0403+PID_6001+A1", "COM3", 16);
            // A device on another port does not satisfy a request for COM14.
            Assert.Equal((1, "No FTDI device found on COM14"), RunTool("COM14", "1"));
        }
    }
}
