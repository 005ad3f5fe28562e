/*
 * Holds one background scatter record. It carries per-ring detector counts and laser powers
 * through IScatterData, plus housekeeping words and a timestamp stored as ushort. The double
 * properties convert scaled words to units and back, so the ushort is the stored value.
 */
namespace L200XLibrary.Models
{
    using L200XLibrary.Interfaces;

    public class L200XBackgroundScatterModel : IScatterData
    {
        /// <summary>
        /// The array is sized to NumberOfRings on construction, so a new record has all counts at
        /// zero.
        /// </summary>
        public double[] DetectorCounts { get; set; } = new double[L200XConfigurationSettings.NumberOfRings];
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
        /// This record carries EffectivePathlength, where the raw data model has
        /// EstimatedConcentration instead.
        /// </summary>
        public ushort EffectivePathlength { get; set; }
        public ushort Humidity { get; set; }

        public ushort AccelerometerX { get; set; }
        public ushort AccelerometerY { get; set; }
        public ushort AccelerometerZ { get; set; }

        public ushort RawPressure_msw { get; set; }
        public ushort RawPressure_lsw { get; set; }
        public ushort AmbientLight { get; set; }
        public ushort AnalogInput3 { get; set; }

        public double EffectivePathlength_mm

        {
            // The value is stored in hundredths of a millimetre, so 1234 reads as 12.34 mm. The
            // setter truncates, and values above 655.35 mm do not fit the ushort.
            get { return EffectivePathlength / 100.0; }
            set { EffectivePathlength = (ushort)(value * 100.0); }
        }


        public double SupplyVoltage_volts

        {
            get { return SupplyVoltage / 100.0; }
            set { SupplyVoltage = (ushort)(value * 100.0); }
        }

        public double AnalogInput1_volts
        {
            // The value is stored in ten-thousandths of a volt, so 25000 reads as 2.5 V. The
            // setter truncates toward zero.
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

    }
}
