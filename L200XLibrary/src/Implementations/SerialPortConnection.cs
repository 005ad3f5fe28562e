/*
 * Wraps a System.IO.Ports serial port as an instrument connection. Initialize closes any earlier
 * port, has SQComms search for an instrument at the configured baud rate, records the prompt it
 * answered with, may adjust the FTDI latency, sets the read timeout and remembers the port name.
 * Every assignment to Status raises StatusChanged. The read, write and timeout methods pass
 * straight to Port, so they need a prior successful Initialize.
 */
using L200XLibrary.Interfaces;
using AlvaLix;
using System;
using System.IO.Ports;

namespace L200XLibrary.Implementations
{
    public class SerialPortConnection : IInstrumentConnection
    {
        /// <summary>
        /// Written only through Status, so every change raises StatusChanged.
        /// </summary>
        private ConnectionStatus _status;

        public SerialPort Port;
        public event EventHandler StatusChanged;

        public ConnectionStatus Status
        {
            get
            {
                return this._status;
            }
            private set
            {
                this._status = value;
                // Fires on every assignment, even when the value is unchanged.
                this.StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string CommandPrompt { get; set; }

        public void Initialize()
        {
            // Serialises concurrent Initialize calls; Close and the I/O methods do not take this
            // lock.
            lock (this)
            {
                this.Status = ConnectionStatus.Initializing;
                // Any failure closing the old port is swallowed so a re-initialisation can still
                // search.
                try
                {
                    if (this.Port != null)
                    {
                        this.Port.Close();
                        this.Port.Dispose();
                    }
                }
                catch
                {
                }
                string lastPortName;
                // With AutoSearch the search starts from the last port found; otherwise it uses
                // the user's chosen port.
                if (L200XConfigurationSettings.AutoSearch)
                {
                    lastPortName = L200XConfigurationSettings.LastComPort;
                }
                else
                {
                    lastPortName = L200XConfigurationSettings.UserSetCom;
                }

                // lastPortName is passed by ref, so the search can replace it with the port it
                // actually found.
                if (SQComms.SearchForInstrument(out this.Port, new int[] { L200XConfigurationSettings.BaudRate }, ref lastPortName, L200XConfigurationSettings.AutoSearch, L200XConfigurationSettings.CompatableInstrumentCommandPrompts, new string[] { L200XConfigurationSettings.SleepingString }))
                {
                    this.CommandPrompt = SQComms.LastPromptFound;

                    // This could be an FTDI serial port (USB), so let's check. It needs a non-standard latency for proper operation.
                    if ((this.Port != null) && FtdiLatency.ShouldPrompt(Port.PortName, 1))
                    {
                        // The port is closed around the latency change and reopened afterwards.
                        this.Port.Close();
                        FtdiLatency.PromptAndSetLatencyTimer(Port.PortName, 1, false);
                        this.Port.Open();
                    }

                    // Reads that get no data within the default timeout throw TimeoutException.
                    this.Port.ReadTimeout = L200XConfigurationSettings.DefaultPortReadTimeout_ms;
                    // Saves the found port so the next auto search starts there.
                    L200XConfigurationSettings.LastComPort = lastPortName;
                    this.Status = ConnectionStatus.Open;
                }
                else
                {
                    this.Status = ConnectionStatus.Closed;
                }
            }
        }

        public void Close()
        {
            if (this.Port != null)
            {
                this.Port.Close();
                this.Port.Dispose();
            }

            this.Status = ConnectionStatus.Closed;
        }

        public string GetName()
        {
            string name = "";
            // Any other status, including Initializing, yields an empty name.
            if (this.Status == ConnectionStatus.Open || this.Status == ConnectionStatus.SampleProgramRunning)
            {
                name = this.Port.PortName;
            }

            return name;
        }

        public int Read(byte[] buffer, int offset, int numBytesToRead)
        {
            return this.Port.Read(buffer, offset, numBytesToRead);
        }

        public string ReadLine()
        {
            return this.Port.ReadLine();
        }

        public void Write(string str)
        {
            // Clears stale input so later reads see only the reply to this command; the byte
            // overload does not discard.
            this.Port.DiscardInBuffer();
            this.Port.Write(str);
        }

        public void Write(byte[] bytes)
        {
            Port.Write(bytes, 0, bytes.Length);
        }

        public void SampleProgramIsRunning(bool isRunning)
        {
            // Switches between Open and SampleProgramRunning without checking the port.
            this.Status = (isRunning) ? ConnectionStatus.SampleProgramRunning : ConnectionStatus.Open;
        }

        public int GetReadTimeout_ms()
        {
            return this.Port.ReadTimeout;
        }

        public void SetReadTimeout_ms(int timeout)
        {
            this.Port.ReadTimeout = timeout;
        }

        public int GetBytesAvailableToRead()
        {
            return this.Port.BytesToRead;
        }
    }
}
