/*
 * Holds calibration coefficients as doubles. These are gain and offset pairs for pressure, supply
 * voltage and depth display, thermistor terms, temperature display terms, and scale factors for
 * concentration, mean diameter and the laser powers. IDataRecordProcessor applies this model to a
 * raw record.
 */
namespace L200XLibrary.Models
{
    public class L200XCoeffModel
    {
        public double PressureSensorGain { get; set; }
        public double PressureSensorOffset { get; set; }
        public double DepthDisplayFactor { get; set; }
        public double DepthDisplayOffset { get; set; }
        public double SupplyVoltageGain { get; set; }
        public double SupplyVoltageOffset { get; set; }
        public double ThermistorA { get; set; }
        public double ThermistorB { get; set; }
        public double ThermistorC { get; set; }
        public double ThermistorSlope { get; set; }
        public double ThermistorOffset { get; set; }
        public double TemperatureDisplayFactor { get; set; }
        public double TemperatureDisplayoffset { get; set; }
       public double EstimatedConcentrationScaleFactor { get; set; }
       public double EstimatedMeanDiameterScaleFactor { get; set; }
       public double LaserReferenceScale { get; set; }
       public double LaserTransmissionScale { get; set; }
    }
}
