using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace L200XLibrary.Implementations
{
    /// <summary>
    /// Sends commands to the L-200X
    /// </summary>
    public class CommandSender : ICommandSender
    {
        private IDataRecordParser _dataRecordParser;
        private volatile bool _cancelBinaryResponseCommand;
        private string _lineEnding = "\r";
        private int _searchForPromptMaxLines = 4;

        public CommandSender(IDataRecordParser dataRecordParser)
        {
            _dataRecordParser = dataRecordParser;
        }


        /// <summary>
        /// Send a command to an L-200X instrument
        /// </summary>
        /// <param name="connection">Active SerialPortConnection for communication</param>
        /// <param name="command">The command to be sent. Do not include the carriage return</param>
        /// <param name="limitResponseLines">Maximum number of lines in a response. If exceeded, a hard stop is performed on data reads.</param>
        /// <returns>A list of the lines in the response.</returns>
        public List<string> Send(IInstrumentConnection connection, string command, int limitResponseLines = Int32.MaxValue)
        {
            List<string> response;

            // Locking on the connection serialises every exchange that any sender makes on the
            // same connection.
            lock (connection)
            {
                if (!GetPrompt(connection))
                {
                    throw new Exception("Command Prompt was not found.");
                }

                // Two line endings are sent. The echoed command is taken as the first line and
                // discarded, and the response is everything up to the next prompt.
                connection.Write($"{command}{_lineEnding}{_lineEnding}");
                connection.ReadLine(); //Read the command we just sent, should get echoed back in response
                response = ReadStringsUntilToken(connection, connection.CommandPrompt, limitResponseLines);
            }

            return response;
        }

        /// <summary>
        /// Send a command to an L-200X instrument that returns binary data instead of ASCII data. 
        /// This call is blocking and synchronous.
        /// </summary>
        /// <param name="connection">Active SerialPortConnection for communication</param>
        /// <param name="command">The command to be sent. Do not include the carriage return</param>
        /// <param name="timeout_ms">The amount of time that will pass before the command times out. </param>
        /// <returns>The raw bytes from the response stream</returns>
        public byte[] SendBinaryResponseCommand(IInstrumentConnection connection, string command, int timeout_ms = 4000)
        {
            byte[] results;
            // Any cancel requested before this command began is cleared here; one requested
            // while its echo is awaited stops the read that follows.
            _cancelBinaryResponseCommand = false;

            lock (connection)
            {
                //we read lines until we see the command we sent. - Pretty sure the command is echoed back
                string line = "";

                int tryCount = 0;
                // The command is resent, up to 3 times, until its echo comes back exactly. After 3
                // failures the loop carries on anyway and reads the stream.
                while (!line.Equals(command) && tryCount < 3)
                {
                    if (!GetPrompt(connection))
                    {
                        throw new Exception("Command Prompt was not found.");
                    }

                    connection.Write($"{command}{_lineEnding}{_lineEnding}");

                    line = connection.ReadLine().Trim();
                    tryCount++;
                }

                List<byte> endStreamSequence = Encoding.ASCII.GetBytes("[END").ToList();
                // Binary data is collected until the "[END" marker, which is removed from the
                // result.
                results = ReadBytesUntilToken(connection, endStreamSequence, Int32.MaxValue, timeout_ms);
            }

            return results;
        }

        public List<string> SendBackgroundCommand(IInstrumentConnection connection, int numMeasurements, Action<L200XBackgroundScatterModel> executeOnNewRecord, Action<List<string>> executeOnComplete)
        {
            L200XBackgroundScatterModel record;
            string result = "";
            _cancelBinaryResponseCommand = false;

            lock (connection)
            {
                if (!GetPrompt(connection))
                {
                    throw new Exception("Command Prompt was not found.");
                }

                connection.Write($"zs {numMeasurements}{_lineEnding}");
                connection.ReadLine(); //Read the command we just sent, should get echoed back in response

                // The zs exchange reads the numMeasurements records it asked for.
                for (int i = 0; i < numMeasurements; i++)
                {
                    //First string ends in "Ring Values:{\r" which is annoying, read it until done
                    ReadStringsUntilToken(connection, "{", Int32.MaxValue);

                    // The lines between "{" and "}" are joined with no separator. The background
                    // text parser splits on '\r', so it relies on the lines still containing
                    // carriage returns.
                    record = _dataRecordParser.ParseBackgroundRecord(string.Join("", ReadStringsUntilToken(connection, "}", Int32.MaxValue).ToArray()));
                    executeOnNewRecord.Invoke(record);
                }

                var endToken = Encoding.ASCII.GetBytes("Save this background").ToList();
                byte[] responseBytes = ReadBytesUntilToken(connection, endToken, Int32.MaxValue, timeout_ms: connection.GetReadTimeout_ms());
                result = Encoding.ASCII.GetString(responseBytes);
                executeOnComplete.Invoke(result.Split(new[] { "\r\n" }, StringSplitOptions.None).ToList());
            }

            return result.Split(new[] { "\r\n" }, StringSplitOptions.None).ToList();
        }

        /// <summary>
        /// Sends enough carriage returns to the instrument to get its attention and look for the command prompt.
        /// </summary>
        /// <param name="connection">Active L-200X connection</param>
        /// <returns> Boolean indicating whether the prompt was found.</returns>
        public bool GetPrompt(IInstrumentConnection connection)
        {
            connection.Write(_lineEnding + _lineEnding); //Send enough carriage returns to go idle
            List<string> response;
            try
            {
                // Stopping on the prompt before maxLines means fewer lines were collected.
                // Reaching the limit means no prompt was seen.
                response = ReadStringsUntilToken(connection, connection.CommandPrompt, _searchForPromptMaxLines);
            }
            catch (TimeoutException)
            {
                // On a timeout the wake-up is sent once more. A second timeout propagates to the
                // caller.
                connection.Write(_lineEnding + _lineEnding);
                response = ReadStringsUntilToken(connection, connection.CommandPrompt, _searchForPromptMaxLines);
            }

            Thread.Sleep(50);

            if (response.Count < _searchForPromptMaxLines)
            {
                //Prompt found
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads lines from stream until it hits the token provided or the max line hard-stop
        /// </summary>
        /// <param name="connection">Established connection to an L-200X</param>
        /// <param name="token">String that signifies a stopping point</param>
        /// <param name="maxLines">Maximum number of lines to read before the hard stop</param>
        /// <returns></returns>
        private List<string> ReadStringsUntilToken(IInstrumentConnection connection, string token, int maxLines)
        {
            var lines = new List<string>();
            string currentLine;
            int i = 0;

            // The matching prompt line is neither counted nor added, so Count below maxLines means
            // the token was found.
            while (i < maxLines)
            {
                currentLine = connection.ReadLine();

                if (currentLine.Contains(token))
                {
                    break;
                }

                lines.Add(currentLine);

                i++;
            }
            return lines;
        }

        /// <summary>
        /// Disables the current command response waiting loop
        /// </summary>
        public void CancelBinaryResponseCommand()
        {
            // The flag is checked only while ReadBytesUntilToken is waiting for data, so a cancel
            // has no effect while bytes keep arriving.
            _cancelBinaryResponseCommand = true;
        }

        private byte[] ReadBytesUntilToken(IInstrumentConnection connection, List<byte> endSequence, int maxBytes, int timeout_ms)
        {
            List<byte> bytesRead = new List<byte>();
            byte[] currentByte = new byte[1];
            int i = 0;
            var waitTimer = Stopwatch.StartNew();

            while (i < maxBytes)
            {
                // Both the timeout and the cancel are checked only while idle. The timer runs from
                // the start of the whole read, not from the last byte received.
                while (connection.GetBytesAvailableToRead() < 1)
                {
                    if (waitTimer.Elapsed.TotalMilliseconds >= timeout_ms)
                    {
                        _cancelBinaryResponseCommand = false;
                        throw new TimeoutException();
                    }

                    if (_cancelBinaryResponseCommand)
                    {
                        //Cancel the current operation on the instrument
                        //Send Ctrl-C repeatedly until get prompt
                        Thread.Sleep(500);
                        // Ctrl-C (0x03) is used to stop the running instrument command before the
                        // prompt is looked for again.
                        connection.Write("\x03");
                        Thread.Sleep(500);

                        int tryCount = 0;
                        while (tryCount < 3)
                        {
                            try
                            {
                                if (GetPrompt(connection)) 
                                {
                                    break;
                                }
                            }
                            catch (TimeoutException)
                            {

                            }

                            connection.Write("\x03");
                            tryCount++;
                        }

                        // If the prompt never comes back after 3 tries, a TimeoutException is
                        // thrown instead of a cancellation.
                        if (tryCount >= 3)
                        {
                            throw new TimeoutException();
                        }

                        //Now clean up
                        _cancelBinaryResponseCommand = false;
                        throw new TaskCanceledException(); //The operation is cancled
                    }

                    Thread.Sleep(100);
                }

                connection.Read(currentByte, 0, 1);
                bytesRead.Add(currentByte[0]);
                i++;

                //Check if we are at the end of the sequence
                if (bytesRead.Count >= endSequence.Count)
                {
                    if (bytesRead.Skip(bytesRead.Count - endSequence.Count).ToArray().SequenceEqual(endSequence))
                    {
                        break;
                    }
                }
            }

            _cancelBinaryResponseCommand = false;
            // The last endSequence.Count stored bytes, the end marker, are removed. Nothing after
            // the marker is read.
            return bytesRead.Take(bytesRead.Count - endSequence.Count).ToArray(); //Dont include the end token
        }
    }
}
