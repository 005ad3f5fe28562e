/*
 * Writes processed or raw record lists to CSV files, a background record to a BGT file, and a
 * sampling configuration to a LOP file.
 */
namespace L200XLibrary.Interfaces
{
    using System.Collections.Generic;
    using L200XLibrary.Models;

    public interface ITextFileWriter
    {
        void WriteProcessedRecordCSV(string filename, List<L200XProcessedDataModel> processedRecords);
        void WriteRawRecordCSV(string filename, List<L200XRawDataModel> rawDataRecords);
        void WriteBGTFile(string filename, L200XBackgroundScatterModel backgroundRecord);
        void WriteLOPFile(string filename, L200XSamplingConfigurationModel config);
    }
}
