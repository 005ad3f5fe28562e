// Stand-in for what the FTDI USB serial driver writes into the Windows registry: one device entry
// under HKLM\SYSTEM\CurrentControlSet\Enum\FTDIBUS. Here it is written in the file layout of Mono's
// registry (under MONO_REGISTRY_PATH), which is where the tool looks when it runs under Mono.
using System.IO;

namespace Stubs
{
    public static class FtdiDriverRegistry
    {
        public const string FtdiBusPath = "LocalMachine/system/currentcontrolset/enum/ftdibus";

        public static string DeviceParametersFolder(string registryRoot, string device) =>
            Path.Combine(registryRoot, FtdiBusPath, device.ToLowerInvariant(), "0000", "device parameters");

        public static void WriteDevice(string registryRoot, string device, string portName, int latencyTimer)
        {
            string folder = DeviceParametersFolder(registryRoot, device);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "values.xml"),
                "<values>" +
                $"<value name=\"PortName\" type=\"string\">{portName}</value>" +
                $"<value name=\"LatencyTimer\" type=\"int\">{latencyTimer}</value>" +
                "</values>");
        }

        public static void WriteEmptyFtdiBus(string registryRoot) =>
            Directory.CreateDirectory(Path.Combine(registryRoot, FtdiBusPath));
    }
}
