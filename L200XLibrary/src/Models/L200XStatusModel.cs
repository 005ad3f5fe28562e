/*
 * A snapshot of instrument state on top of the sampling configuration: clock, external switch,
 * endcap, serial number, firmware, supply voltage and available memory.
 */
namespace L200XLibrary.Models
{
    using System;

    public class L200XStatusModel : L200XSamplingConfigurationModel
    {
        public DateTime CurrentTime { get; set; }
        public bool ExternalSwitch { get; set; }
        public EndcapConfigurationType EndcapConfiguration { get; set; }
        public int SerialNumber { get; set; }
        public double FirmwareVersionDouble { get; set; }

        public ushort SupplyVoltage { get; set; }
        public ulong AvailibleMemory { get; set; }

        public double SupplyVoltage_volts
        {
            // SupplyVoltage is stored scaled by SupplyVoltgeMultiplier. On set, the value is cast
            // into a ushort, which truncates.
            get { return SupplyVoltage / L200XFirmwareConstants.SupplyVoltgeMultiplier; }
            set { SupplyVoltage = (ushort)(value * L200XFirmwareConstants.SupplyVoltgeMultiplier); }
        }
    }
}
