/*
 * Reads from a raw binary file named by path. It returns single records such as the backgrounds,
 * configuration and coefficients, a count of data records, and a chosen range of data records.
 */
namespace L200XLibrary.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using L200XLibrary.Models;

    public interface IRawBinaryFileReader
    {
        L200XBackgroundScatterModel GetUserBackground(string filename);
        L200XBackgroundScatterModel GetFactoryBackground(string filename);
        L200XConfigModel GetConfigurationRecord(string filename);
        L200XCoeffModel GetCoefficientRecord(string filename);
        double[] GetDCALRecord(string filename);
        double[] GetTARecord(string filename);
        double[] GetTVRecord(string filename);
        int GetNumberOfDataRecords(string filename);
        /// <summary>
        /// offset and numberOfRecords select the range. percentComplete is optional and may be
        /// null.
        /// </summary>
        Task<List<L200XRawDataModel>> GetRawDataRecords(string filename, long offset, long numberOfRecords, IProgress<double> percentComplete = null);
       
    }
}
