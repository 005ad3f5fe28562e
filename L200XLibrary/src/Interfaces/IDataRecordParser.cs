/*
 * Reads instrument records from a stream, or parses one record already in hand as bytes or text,
 * into the model types. The Get methods take a stream, while the Parse methods take a single
 * record. MoveStreamToRecord and FindRecordBytes locate a record by its ushort ID.
 */
namespace L200XLibrary.Interfaces
{
    using System.IO;
    using System.Threading.Tasks;
    using L200XLibrary.Models;

    public interface IDataRecordParser
    {
        Task<L200XRawDataModel> GetRawDataRecord(Stream stream);
        L200XConfigModel GetConfigurationRecord(Stream stream);
        L200XCoeffModel GetCoefficientRecord(Stream stream);
        L200XBackgroundScatterModel GetUserBackgroundRecord(Stream stream);
        L200XBackgroundScatterModel GetFactoryBackgroundRecord(Stream stream);
        double[] GetTARecord(Stream stream);
        double[] GetTVRecord(Stream stream);
        double[] GetDCALRecord(Stream stream);
        /// <summary>
        /// Async and blocking variants of the same lookup by record ID.
        /// </summary>
        Task<byte[]> FindRecordBytesAsync(Stream stream, ushort RecordIDToRead);
        byte[] FindRecordBytes(Stream stream, ushort RecordIDToRead);
        bool MoveStreamToRecord(Stream stream, ushort recordID);
        L200XRawDataModel ParseDataRecord(string stringRecord);
        L200XRawDataModel ParseDataRecord(byte[] byteRecord);
        L200XBackgroundScatterModel ParseBackgroundRecord(byte[] byteRecord);
        L200XBackgroundScatterModel ParseBackgroundRecord(string stringRecord);
        L200XCoeffModel ParseCoeffRecord(byte[] byteRecord);
        L200XConfigModel ParseConfigRecord(byte[] byteRecord);
        double[] ParseDCALRecord(byte[] byteRecord);
        /// <summary>
        /// Writes into a destination array supplied by the caller rather than returning one, with
        /// firstRecord as an extra flag.
        /// </summary>
        void ParseTATVRecord(byte[] byteRecord, double[] destination, bool firstRecord);


    }
}
