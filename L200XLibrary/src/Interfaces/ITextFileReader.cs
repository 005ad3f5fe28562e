/*
 * Reads processed records from a text file in ranges and counts its records. It also loads a
 * background from a BGT file and a sampling configuration from a LOP file.
 */
namespace L200XLibrary.Interfaces
{
    using System.Collections.Generic;
    using L200XLibrary.Models;

    public interface ITextFileReader
    {
        List<L200XProcessedDataModel> ReadProcessedDataRecords(string filename, long offset, long numberOfRecords);
        long GetNumberOfRecordsInFile(string filename);
        L200XBackgroundScatterModel ReadBGTFile(string filename);
        L200XSamplingConfigurationModel ReadLOPFile(string filename);
    }
}
