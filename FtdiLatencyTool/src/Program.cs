/*
 * Sets the latency timer of the FTDI device that owns a given COM port by writing a registry
 * value. Main checks the arguments, walks each subkey under the FTDI bus key, reads the port name
 * from its parameters, and writes the timer to the first match. Exit code 0 means a value was
 * written, and every other path returns 1.
 */
using System;
using Microsoft.Win32;

namespace FtdiLatencyTool
{
    class Program
    {
        private const string FTDIBUS_KEY = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS";

        // Usage: FtdiLatencyTool.exe <COM port> <latency ms>
        // Example: FtdiLatencyTool.exe COM14 1
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: FtdiLatencyTool <COM port> <latency ms>");
                Console.WriteLine("Example: FtdiLatencyTool COM14 1");
                return 1;
            }

            string targetPort = args[0];
            // TryParse rejects non-numbers, and the range check runs only after a successful
            // parse, so "abc", "0" or "300" all end here.
            if (!int.TryParse(args[1], out int latency) || latency < 1 || latency > 255)
            {
                Console.WriteLine("Latency must be between 1 and 255");
                return 1;
            }

            try
            {
                using (RegistryKey ftdibus = Registry.LocalMachine.OpenSubKey(FTDIBUS_KEY))
                {
                    if (ftdibus == null)
                    {
                        Console.WriteLine("No FTDI devices found");
                        return 1;
                    }

                    foreach (string deviceFamily in ftdibus.GetSubKeyNames())
                    {
                        // Only the 0000 instance below each subkey is checked, so a device listed
                        // under another instance number is never matched.
                        string subKeyPath = $@"{deviceFamily}\0000\Device Parameters";
                        // The key is opened writable so SetValue can succeed; without write
                        // access, the failure lands in the catch below.
                        using (RegistryKey paramKey = ftdibus.OpenSubKey(subKeyPath, writable: true))
                        {
                            if (paramKey == null) continue;

                            string port = paramKey.GetValue("PortName") as string;
                            // The match ignores case, so "com14" finds COM14.
                            if (port != null && port.Equals(targetPort, StringComparison.OrdinalIgnoreCase))
                            {
                                // The return stops the scan at the first matching device.
                                paramKey.SetValue("LatencyTimer", latency, RegistryValueKind.DWord);
                                Console.WriteLine($"FTDI latency timer set to {latency}ms on {targetPort}");
                                return 0;
                            }
                        }
                    }
                }
                Console.WriteLine($"No FTDI device found on {targetPort}");
                return 1;
            }
            catch (Exception ex)
            {
                // Any failure prints only its message.
                Console.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }
    }
}
