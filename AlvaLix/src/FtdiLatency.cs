using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace AlvaLix
{
    /// <summary>
    /// The latency timer of an FTDI USB serial port, as its driver keeps it in the registry, and
    /// setting it through FtdiLatencyTool.exe, which needs administrator rights.
    /// </summary>
    public static class FtdiLatency
    {
        private const string FTDIBUS_KEY = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS";
        private const string ToolName = "FtdiLatencyTool.exe";

        /// <summary>
        /// The port's latency timer in ms, or -1 when the port is not an FTDI port (no entry, or
        /// no registry to read).
        /// </summary>
        public static int GetLatencyTimer(string portName)
        {
            try
            {
                using (RegistryKey ftdibus = Registry.LocalMachine.OpenSubKey(FTDIBUS_KEY))
                {
                    if (ftdibus == null)
                        return -1;

                    foreach (string deviceFamily in ftdibus.GetSubKeyNames())
                    {
                        using (RegistryKey paramKey = ftdibus.OpenSubKey($@"{deviceFamily}\0000\Device Parameters"))
                        {
                            string port = paramKey?.GetValue("PortName") as string;
                            if (port != null && port.Equals(portName, StringComparison.OrdinalIgnoreCase))
                                return Convert.ToInt32(paramKey.GetValue("LatencyTimer", -1));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return -1;
        }

        /// <summary>
        /// True for an FTDI port whose latency timer is longer than latency_ms.
        /// </summary>
        public static bool ShouldPrompt(string portName, int latency_ms)
        {
            return GetLatencyTimer(portName) > latency_ms;
        }

        /// <summary>
        /// Asks the user, then runs FtdiLatencyTool.exe (beside the program) elevated and waits
        /// for it. When the user asked for the change (userRequested), the question is not asked
        /// again.
        /// </summary>
        public static void PromptAndSetLatencyTimer(string portName, int latency_ms, bool userRequested)
        {
            if (!userRequested)
            {
                string question = $"The USB serial port {portName} has a latency timer of {GetLatencyTimer(portName)} ms. " +
                    $"The instrument needs {latency_ms} ms. Set it now? (This needs administrator rights.)";
                if (MessageBox.Show(question, "Serial Port Latency", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ToolName), $"{portName} {latency_ms}")
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            try
            {
                using (Process tool = Process.Start(start))
                {
                    tool.WaitForExit();
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // The user declined the elevation.
            }
        }
    }
}
