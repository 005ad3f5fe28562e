// Stand-in for the instrument (a device on a serial port): it answers the project's serial code as
// the instrument does. This file is its core: the port, the read loop, the echo of each command
// line, the prompt, sleep and wake on Ctrl-C, and the dispatch of command words to handlers.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Stubs.InstrumentStandIn
{
    public partial class Instrument : IDisposable
    {
        public const string Prompt = "L200x:>";
        public const string SleepingString = "zzz...Press Stop or <Ctrl>C to wake up.";
        private const byte CtrlC = 3;

        private readonly SerialPort port;
        private readonly Thread readLoop;
        private volatile bool running = true;

        // Command words map to handlers; each gets the words after the command and writes its
        // reply. The core echoes the line before and writes the prompt after.
        private readonly Dictionary<string, Action<string[]>> commands = new(StringComparer.OrdinalIgnoreCase);

        public InstrumentState State { get; } = new InstrumentState();
        public bool Asleep { get; set; }

        public Instrument(string portName)
        {
            RegisterFileCommands();
            RegisterRecordCommands();
            RegisterProgrammingCommands();
            port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
            port.Open();
            readLoop = new Thread(ReadLoop) { IsBackground = true };
            readLoop.Start();
        }

        partial void RegisterFileCommands();
        partial void RegisterRecordCommands();
        partial void RegisterProgrammingCommands();

        public static void Main(string[] args)
        {
            using var instrument = new Instrument(args[0]);
            Console.WriteLine($"Instrument stand-in on {args[0]}; press Enter to stop.");
            Console.ReadLine();
        }

        private void ReadLoop()
        {
            var line = new StringBuilder();
            while (running)
            {
                int b = ReadByte(200);
                // The CANs that end a cancelled transfer are not a command.
                if (b < 0 || b == '\n' || b == CAN)
                    continue;
                if (b == CtrlC)
                {
                    line.Clear();
                    if (Asleep)
                    {
                        Asleep = false;
                        Write("\r\n" + Prompt);
                    }
                    continue;
                }
                if (b != '\r')
                {
                    line.Append((char)b);
                    continue;
                }

                string text = line.ToString().Trim();
                line.Clear();
                if (Asleep)
                {
                    WriteLine(SleepingString);
                    continue;
                }

                WriteLine(text);
                if (text.Length > 0)
                    Dispatch(text);
                // A command that put it to sleep (run) leaves it without a prompt.
                if (!Asleep)
                    Write(Prompt);
            }
        }

        private void Dispatch(string text)
        {
            string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!commands.TryGetValue(words[0], out Action<string[]> handler))
            {
                WriteLine("Unknown command: " + words[0]);
                return;
            }

            try
            {
                handler(words[1..]);
            }
            catch (Exception e)
            {
                // A missing or malformed argument is refused as the instrument would.
                WriteLine("Error: " + e.Message);
            }
        }

        public void WriteLine(string text) => Write(text + "\r\n");

        public void Write(string text) => Write(Encoding.ASCII.GetBytes(text));

        public void Write(byte[] bytes) => port.Write(bytes, 0, bytes.Length);

        public int BaudRate
        {
            get => port.BaudRate;
            set => port.BaudRate = value;
        }

        /// <summary>
        /// The next byte, or -1 when none comes within timeout_ms.
        /// </summary>
        public int ReadByte(int timeout_ms)
        {
            port.ReadTimeout = timeout_ms;
            try
            {
                return port.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
        }

        /// <summary>
        /// The next line (ended by a carriage return), or null when it does not end within
        /// timeout_ms.
        /// </summary>
        public string ReadLine(int timeout_ms)
        {
            var line = new StringBuilder();
            var deadline = DateTime.Now.AddMilliseconds(timeout_ms);
            while (DateTime.Now < deadline)
            {
                int b = ReadByte(Math.Max(1, (int)(deadline - DateTime.Now).TotalMilliseconds));
                if (b == '\r')
                    return line.ToString();
                if (b >= 0 && b != '\n')
                    line.Append((char)b);
            }
            return null;
        }

        public void Dispose()
        {
            running = false;
            readLoop.Join();
            port.Close();
        }
    }
}
