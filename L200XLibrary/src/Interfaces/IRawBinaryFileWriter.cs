/*
 * Writes raw bytes or one raw data record to a file named by path.
 */
namespace L200XLibrary.Interfaces
{
    using L200XLibrary.Models;

    public interface IRawBinaryFileWriter
    {
        void WriteBytes(string filename, byte[] bytes);
        void WriteRawDataRecord(string filename, L200XRawDataModel record);
    }
}
