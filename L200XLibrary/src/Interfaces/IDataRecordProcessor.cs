/*
 * Builds a processed record from a raw data record and a coefficient record.
 */
namespace L200XLibrary.Interfaces
{
    using L200XLibrary.Models;

    public interface IDataRecordProcessor
    {
        L200XProcessedDataModel ApplyMetaDataCoefficients(L200XRawDataModel rawDataRecord, L200XCoeffModel coefficients);
    }
}
