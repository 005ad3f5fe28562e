/*
 * Extends the sampling configuration with the instrument's identity, VCC, endcap setup and
 * lifetime counters. IDataRecordParser.ParseConfigRecord returns this type.
 */
namespace L200XLibrary.Models
{
    using System;

    public class L200XConfigModel : L200XSamplingConfigurationModel
    {
        public ushort SerialNumber { get; set; }
        public ushort FirmwareVersion { get; set; }
        public double FirmwareVersionDouble 
        {
            // FirmwareVersion is stored scaled by FirmwareVersionMultiplier. The setter
            // multiplies, then casts into a ushort, which truncates.
            get { return FirmwareVersion / L200XFirmwareConstants.FirmwareVersionMultiplier; }
            set { FirmwareVersion = (ushort)(value * L200XFirmwareConstants.FirmwareVersionMultiplier); }
        }
        public UInt32 VCC { get; set; }
        public ushort AnalogConcentrationScale { get; set; }
        public EndcapConfigurationType EndcapConfiguration { get; set; }
        public UInt32 LifetimeSamples { get; set; }
        public UInt32 LifetimeLaserOn { get; set; }
        public ushort SupportBoard { get; set; }
        public ushort AmbientLightSubtraction { get; set; }
    }
}
