/*
 * Turns a raw record into a new processed record. It applies the coefficient record's scale
 * factors and linear display conversions, and copies the other listed fields unchanged.
 */
using L200XLibrary.Interfaces;
using L200XLibrary.Models;

namespace L200XLibrary.Implementations {
    public class DataRecordProcessor : IDataRecordProcessor {
        public L200XProcessedDataModel ApplyMetaDataCoefficients(L200XRawDataModel rawDataRecord, L200XCoeffModel coefficients) {
            // Power values are only scaled, while depth and temperature are multiplied by a factor
            // and then offset. For example, raw depth 1000 with factor 0.01 and offset −0.5 gives
            // 9.5. Neither input is modified.
            return new L200XProcessedDataModel() {
                TransmittedPower = rawDataRecord.TransmittedPower * coefficients.LaserTransmissionScale,
                ReferencePower = rawDataRecord.ReferencePower * coefficients.LaserReferenceScale,
                SupplyVoltage_volts = rawDataRecord.SupplyVoltage_volts,
                AnalogInput1_volts = rawDataRecord.AnalogInput1_volts,
                Depth = rawDataRecord.Depth * coefficients.DepthDisplayFactor + coefficients.DepthDisplayOffset,
                Temperature = rawDataRecord.Temperature * coefficients.TemperatureDisplayFactor + coefficients.TemperatureDisplayoffset,
                Year = rawDataRecord.Year,
                Month = rawDataRecord.Month,
                Day = rawDataRecord.Day,
                Hour = rawDataRecord.Hour,
                Minute = rawDataRecord.Minute,
                Second = rawDataRecord.Second,
                AnalogInput2_volts = rawDataRecord.AnalogInput2_volts,
                Humidity = rawDataRecord.Humidity,
                AccelerometerX = rawDataRecord.AccelerometerX,
                AccelerometerY = rawDataRecord.AccelerometerY,
                AccelerometerZ = rawDataRecord.AccelerometerZ,
                RawPressure_msw = rawDataRecord.RawPressure_msw,
                RawPressure_lsw = rawDataRecord.RawPressure_lsw,
                AmbientLight = rawDataRecord.AmbientLight,
                AnalogInput3_volts = rawDataRecord.AnalogInput3_volts

            };
        }
    }
}
