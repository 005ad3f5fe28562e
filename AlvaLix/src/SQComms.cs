using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Media;

namespace AlvaLix
{
    /// <summary>
    /// Serial helpers: finding the instrument on a port, and listing and deleting its files.
    /// </summary>
    public static class SQComms
    {
        /// <summary>
        /// The instrument's commands: the listing takes an optional DOS wildcard and answers one
        /// line per file (name, size, date and time); the delete takes a name or a DOS wildcard and
        /// answers one DeletedReply line per file removed.
        /// </summary>
        public const string ListFilesCommand = "dir";
        public const string DeleteFilesCommand = "del";
        public const string DeletedReply = "Deleted ";

        public static Action<int> numFiles;
        public static Action<int> numFilesDeleted;

        public static string LastPromptFound { get; private set; } = "";

        public class FileStats
        {
            public string Name { get; set; }
            public string Size { get; set; }
            public string Date { get; set; }
            public string Type { get; set; }
            public ImageSource icon { get; set; }
        }

        /// <summary>
        /// Tries lastPortName, then (with autoSearch) every other port, at each baud rate. On
        /// success the port is left open. A sleeping instrument ends the search with false and its
        /// port closed, so the user can wake it with the Wake dialog, which opens the port itself.
        /// </summary>
        public static bool SearchForInstrument(out SerialPort port, int[] baudRates, ref string lastPortName, bool autoSearch, string[] commandPrompts, string[] sleepingStrings)
        {
            string first = lastPortName;
            var portNames = new List<string>();
            if (!string.IsNullOrEmpty(first))
                portNames.Add(first);
            if (autoSearch)
                portNames.AddRange(SerialPort.GetPortNames().Where(name => name != first));

            port = null;
            foreach (string portName in portNames)
            {
                foreach (int baudRate in baudRates)
                {
                    var candidate = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                    string[] responseLines = new string[] { "" };
                    bool sleeping = false;
                    try
                    {
                        candidate.ReadTimeout = 500;
                        candidate.Open();
                        // A second try, since the first carriage return may only end a line the
                        // instrument was part way through.
                        for (int attempt = 0; attempt < 2 && !sleeping; attempt++)
                        {
                            if (checkForPrompt(candidate, commandPrompts, responseLines))
                            {
                                port = candidate;
                                lastPortName = portName;
                                return true;
                            }
                            sleeping = sleepingStrings.Any(s => responseLines[0].Contains(s));
                        }
                    }
                    catch (Exception)
                    {
                    }

                    candidate.Dispose();
                    if (sleeping)
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends a carriage return and listens, for the port's read timeout, for one of the
        /// prompts. What was heard is left in responseLines[0].
        /// </summary>
        public static bool checkForPrompt(SerialPort port, string[] prompts, string[] responseLines)
        {
            port.DiscardInBuffer();
            port.Write("\r");
            int timeout_ms = port.ReadTimeout > 0 ? port.ReadTimeout : 1000;
            string heard = "";
            string found = null;
            var watch = Stopwatch.StartNew();
            while (found == null && watch.ElapsedMilliseconds < timeout_ms)
            {
                Thread.Sleep(10);
                heard += port.ReadExisting();
                found = prompts.FirstOrDefault(p => heard.Contains(p));
            }

            if (responseLines.Length > 0)
                responseLines[0] = heard;
            if (found == null)
                return false;

            LastPromptFound = found;
            return true;
        }

        /// <summary>
        /// Lists the instrument's files matching filter (all when empty). False when the
        /// instrument does not answer.
        /// </summary>
        public static bool getFileNames(SerialPort port, out List<FileStats> files, string filter)
        {
            files = new List<FileStats>();
            List<string> lines;
            try
            {
                lines = SendCommand(port, (ListFilesCommand + " " + filter).Trim());
            }
            catch (TimeoutException)
            {
                return false;
            }

            foreach (string line in lines)
            {
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3 && int.TryParse(parts[1], NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _))
                    files.Add(new FileStats() { Name = parts[0], Size = parts[1], Date = string.Join(" ", parts.Skip(2)) });
            }

            numFiles?.Invoke(files.Count);
            return true;
        }

        public static void deleteFiles(SerialPort port, string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                SendCommand(port, DeleteFilesCommand + " " + names[i]);
                numFilesDeleted?.Invoke(i + 1);
            }
        }

        public static void DeleteFilesWithWildcard(SerialPort port, string wildcard)
        {
            List<string> lines = SendCommand(port, DeleteFilesCommand + " " + wildcard);
            numFilesDeleted?.Invoke(lines.Count(line => line.StartsWith(DeletedReply)));
        }

        /// <summary>
        /// Sends one command and returns the reply's lines up to the prompt, without the echoed
        /// command. Reading up to the echo first passes over a prompt left from before.
        /// </summary>
        private static List<string> SendCommand(SerialPort port, string command)
        {
            port.DiscardInBuffer();
            port.Write(command + "\r");
            port.ReadTo(command);
            string reply = port.ReadTo(LastPromptFound);
            return reply.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
