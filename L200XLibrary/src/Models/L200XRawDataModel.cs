/*
 * Holds one raw data record. It carries per-ring detector counts and laser powers through
 * IScatterData, with housekeeping fields kept as raw ushort words. The double properties convert
 * the scaled voltage words to volts and back, but the ushort remains the stored value.
 */
namespace L200XLibrary.Models
{
    using L200XLibrary.Interfaces;

    public class L200XRawDataModel : IScatterData
    {
       
        public double TransmittedPower { get; set; }
        public double ReferencePower { get; set; }


        public ushort SupplyVoltage { get; set; }
        public ushort AnalogInput1 { get; set; }
        public ushort Depth { get; set; }
        public ushort Temperature { get; set; }

        public ushort Year { get; set; }
        public ushort Month { get; set; }
        public ushort Day { get; set; }
        public ushort Hour { get; set; }
        public ushort Minute { get; set; }
        public ushort Second { get; set; }

        public ushort AnalogInput2 { get; set; }
        public ushort EstimatedMeanDiameter { get; set; }
        /// <summary>
        /// The background model has EffectivePathlength where this record has
        /// EstimatedConcentration.
        /// </summary>
        public ushort EstimatedConcentration { get; set; }
        public ushort Humidity { get; set; }

        public ushort AccelerometerX { get; set; }
        public ushort AccelerometerY { get; set; }
        public ushort AccelerometerZ { get; set; }

        public ushort RawPressure_msw { get; set; }
        public ushort RawPressure_lsw { get; set; }
        public ushort AmbientLight { get; set; }
        public ushort AnalogInput3 { get; set; }
        public double SupplyVoltage_volts 
        { 
            // The value is in hundredths of a volt, so 1250 reads as 12.5 V. Setting 12.567 stores
            // 1256, because the cast truncates.
            get { return SupplyVoltage / 100.0; }
            set { SupplyVoltage = (ushort)(value * 100.0); }
        }

        public double AnalogInput1_volts 
        { 
            // The value is in ten-thousandths of a volt, so 33000 reads as 3.3 V. Settings of
            // 6.5536 V or more do not fit the ushort.
            get { return AnalogInput1/10000.0; }
            set { AnalogInput1 = (ushort)(value * 10000.0); }
        }

        public double AnalogInput2_volts 
        { 
            get { return AnalogInput2/10000.0; }
            set { AnalogInput2 = (ushort)(value * 10000.0); }
        }

        public double AnalogInput3_volts 
        { 
            get { return AnalogInput3/10000.0; }
            set { AnalogInput3 = (ushort)(value * 10000.0); }
        }

        /// <summary>
        /// The array is allocated with NumberOfRings entries, so a new record starts at zero
        /// counts.
        /// </summary>
        public double[] DetectorCounts { get; set; } = new double[L200XConfigurationSettings.NumberOfRings];
    }
}
