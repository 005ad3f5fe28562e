using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Stubs.InstrumentStandIn;

// The serial tests share L200XConfigurationSettings and the machine's two cores: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace L200X.Tests
{
    /// <summary>
    /// A socat pty pair standing in for the cable, with the instrument stand-in on one end;
    /// PortName is the other end, for the project's code.
    /// </summary>
    internal sealed class InstrumentLink : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("link").FullName;
        private readonly Process socat;

        public Instrument Instrument { get; }
        public string PortName => Path.Combine(dir, "ttyB");

        public InstrumentLink(bool withInstrument = true)
        {
            var start = new ProcessStartInfo("socat") { RedirectStandardError = true };
            foreach (string arg in new[] { "-d", "-d", $"pty,raw,echo=0,link={dir}/ttyA", $"pty,raw,echo=0,link={dir}/ttyB" })
                start.ArgumentList.Add(arg);
            socat = Process.Start(start);
            socat.ErrorDataReceived += (s, e) => { };
            socat.BeginErrorReadLine();
            for (int i = 0; i < 100 && !(File.Exists(Path.Combine(dir, "ttyA")) && File.Exists(PortName)); i++)
                Thread.Sleep(50);
            if (withInstrument)
                Instrument = new Instrument(Path.Combine(dir, "ttyA"));
        }

        public void Dispose()
        {
            Instrument?.Dispose();
            socat.Kill();
            socat.WaitForExit();
            socat.Dispose();
            Directory.Delete(dir, true);
        }
    }
}
