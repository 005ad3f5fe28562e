// Stand-in for the instrument: the state it keeps (its clock, its files, its firmware ...).
// Each owner adds its fields in its own partial file of this class.
using System;
using System.Collections.Generic;

namespace Stubs.InstrumentStandIn
{
    public partial class InstrumentState
    {
        /// <summary>
        /// The instrument's clock runs with the computer's, offset by what it was set to.
        /// </summary>
        public TimeSpan ClockOffset { get; set; }
        public DateTime Now => DateTime.Now + ClockOffset;

        public int SerialNumber { get; set; } = 2048;

        /// <summary>
        /// Firmware version times 1000 (as the configuration record holds it).
        /// </summary>
        public int FirmwareVersion { get; set; } = 2200;

        /// <summary>
        /// Files by path ('/' between folders); data files sit at the top level.
        /// </summary>
        public Dictionary<string, StoredFile> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The last firmware image received by the loader.
        /// </summary>
        public byte[] Firmware { get; set; }
    }

    public class StoredFile
    {
        public byte[] Bytes { get; set; }
        public DateTime Date { get; set; }
    }
}
