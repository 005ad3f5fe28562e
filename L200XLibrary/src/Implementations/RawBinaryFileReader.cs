using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace L200XLibrary.Implementations
{
    /// <summary>
    /// Reads a raw binary file (header records, then DATA records) through the record parser. Each
    /// call opens the file afresh, so the parser searches every header record from the start.
    /// </summary>
    public class RawBinaryFileReader : IRawBinaryFileReader
    {
        private IDataRecordParser _dataRecordParser;

        public RawBinaryFileReader(IDataRecordParser dataRecordParser)
        {
            _dataRecordParser = dataRecordParser;
        }

        public L200XBackgroundScatterModel GetUserBackground(string filename)
        {
            return Read(filename, _dataRecordParser.GetUserBackgroundRecord);
        }

        public L200XBackgroundScatterModel GetFactoryBackground(string filename)
        {
            return Read(filename, _dataRecordParser.GetFactoryBackgroundRecord);
        }

        public L200XConfigModel GetConfigurationRecord(string filename)
        {
            return Read(filename, _dataRecordParser.GetConfigurationRecord);
        }

        public L200XCoeffModel GetCoefficientRecord(string filename)
        {
            return Read(filename, _dataRecordParser.GetCoefficientRecord);
        }

        public double[] GetDCALRecord(string filename)
        {
            return Read(filename, _dataRecordParser.GetDCALRecord);
        }

        public double[] GetTARecord(string filename)
        {
            return Read(filename, _dataRecordParser.GetTARecord);
        }

        public double[] GetTVRecord(string filename)
        {
            return Read(filename, _dataRecordParser.GetTVRecord);
        }

        /// <summary>
        /// DATA records follow the header back to back, so the count is the room after the first
        /// one divided by the record length.
        /// </summary>
        public int GetNumberOfDataRecords(string filename)
        {
            using (FileStream stream = File.OpenRead(filename))
            {
                long first = FindFirstDataRecord(stream);
                return first < 0 ? 0 : (int)((stream.Length - first) / L200XFirmwareConstants.RecordLength_bytes);
            }
        }

        public async Task<List<L200XRawDataModel>> GetRawDataRecords(string filename, long offset, long numberOfRecords, IProgress<double> percentComplete = null)
        {
            List<L200XRawDataModel> records = new List<L200XRawDataModel>();
            using (FileStream stream = File.OpenRead(filename))
            {
                long first = FindFirstDataRecord(stream);
                if (first < 0)
                {
                    return records;
                }

                // The parser searches on from this position, so a stray byte does not lose the
                // records after it; a missing record ends the read early.
                stream.Seek(first + offset * L200XFirmwareConstants.RecordLength_bytes, SeekOrigin.Begin);
                for (long i = 0; i < numberOfRecords; i++)
                {
                    L200XRawDataModel record = await _dataRecordParser.GetRawDataRecord(stream);
                    if (record == null)
                    {
                        break;
                    }
                    records.Add(record);
                    percentComplete?.Report((i + 1) * 100.0 / numberOfRecords);
                }
            }
            return records;
        }

        private T Read<T>(string filename, Func<Stream, T> parse)
        {
            using (FileStream stream = File.OpenRead(filename))
            {
                return parse(stream);
            }
        }

        /// <summary>
        /// Position of the first DATA record, or -1 when the file holds none.
        /// </summary>
        private long FindFirstDataRecord(Stream stream)
        {
            return _dataRecordParser.FindRecordBytes(stream, L200XFirmwareConstants.DATA_RecordID) == null ? -1 : stream.Position - L200XFirmwareConstants.RecordLength_bytes;
        }
    }
}
