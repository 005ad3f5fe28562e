/*
 * Holds one record after processing. Housekeeping values are doubles in units, while the timestamp
 * and some sensor words stay as ushort. The record also holds optical results such as
 * transmission, attenuation, mean diameter, concentration, PSD and VSF.
 */
namespace L200XLibrary.Models
{
    public class L200XProcessedDataModel
    {
        public double TransmittedPower { get; set; }
        public double ReferencePower { get; set; }
        public double SupplyVoltage_volts { get; set; }
        public double AnalogInput1_volts { get; set; }
        public double Depth { get; set; }
        public double Temperature { get; set; }

        public ushort Year { get; set; }
        public ushort Month { get; set; }
        public ushort Day { get; set; }
        public ushort Hour { get; set; }
        public ushort Minute { get; set; }
        public ushort Second { get; set; }

        public double AnalogInput2_volts { get; set; }
        public ushort Humidity { get; set; }

        public ushort AccelerometerX { get; set; }
        public ushort AccelerometerY { get; set; }
        public ushort AccelerometerZ { get; set; }

        public ushort RawPressure_msw { get; set; }
        public ushort RawPressure_lsw { get; set; }
        public ushort AmbientLight { get; set; }
        public double AnalogInput3_volts { get; set; }

        /// <summary>
        /// These names match IScatterProcessor results such as ComputeOpticalTransmission and
        /// ComputeBeamAttenuation.
        /// </summary>
        public double OpticalTransmission { get; set; }
        public double BeamAttenuation { get; set; }
        public double MeanDiameter { get; set; }
        public double TotalConcentration { get; set; }
        /// <summary>
        /// Both arrays are allocated with NumberOfRings entries, so a new record reads as zeros,
        /// not null.
        /// </summary>
        public double[] ParticleSizeDistribution { get; set; } = new double[L200XConfigurationSettings.NumberOfRings];
        public double[] VSF { get; set; } = new double[L200XConfigurationSettings.NumberOfRings];


    }
}
