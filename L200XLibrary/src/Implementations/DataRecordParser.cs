using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace L200XLibrary.Implementations
{
    /// <summary>
    /// Parses records from the L-200X
    /// </summary>
    public class DataRecordParser : IDataRecordParser
    {
        /// <summary>
        /// Convenience method to find and parse a single raw data record at any location within the provided stream
        /// </summary>
        /// <param name="stream">Stream containing raw data records</param>
        /// <returns></returns>
        public async Task<L200XRawDataModel> GetRawDataRecord(Stream stream)
        {
            // Records are 120 bytes: a 2-byte big-endian ID followed by 118 bytes of payload. The
            // search starts at the stream's current position, not at zero, and leaves the stream
            // just past the matched record.
            byte[] recordBytes = await FindRecordBytesAsync(stream, L200XFirmwareConstants.DATA_RecordID);

            if (recordBytes != null)
            {
                return ParseDataRecord(recordBytes);
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Convenience method to find and parse a single configuration record at any location within the provided stream
        /// </summary>
        /// <param name="stream">Stream containing configuration records</param>
        /// <returns></returns>
        public L200XConfigModel GetConfigurationRecord(Stream stream)
        {
            // The synchronous search blocks the calling thread on a thread-pool task until the
            // scan of the stream is finished.
            byte[] recordBytes = FindRecordBytes(stream, L200XFirmwareConstants.CONFIG_RecordID);

            if (recordBytes != null)
            {
                return ParseConfigRecord(recordBytes);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Convenience method to find and parse a single coefficients record at any location within the provided stream
        /// </summary>
        /// <param name="stream">Stream containing coefficients records</param>
        /// <returns></returns>
        public L200XCoeffModel GetCoefficientRecord(Stream stream)
        {
            // When no coefficients record is found, this returns a default-constructed model
            // rather than null, unlike the other Get methods.
            L200XCoeffModel result = new L200XCoeffModel();
            byte[] recordBytes = FindRecordBytes(stream, L200XFirmwareConstants.HOUSEK_RecordID);

            if (recordBytes != null)
            {
                result = ParseCoeffRecord(recordBytes);
            }

            return result;
        }

        /// <summary>
        /// Convenience method to find and parse a single user background record at any location within the provided stream
        /// </summary>
        /// <param name="stream">Stream containing background records</param>
        /// <returns></returns>
        public L200XBackgroundScatterModel GetUserBackgroundRecord(Stream stream)
        {
            byte[] recordBytes = FindRecordBytes(stream, L200XFirmwareConstants.ZSCAT_RecordID);

            if (recordBytes != null)
            {
                return ParseBackgroundRecord(recordBytes);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Convenience method to find and parse a single factory background record at any location within the provided stream
        /// </summary>
        /// <param name="stream">Stream containing background records</param>
        /// <returns></returns>
        public L200XBackgroundScatterModel GetFactoryBackgroundRecord(Stream stream)
        {
            byte[] recordBytes = FindRecordBytes(stream, L200XFirmwareConstants.FZSCAT_RecordID);

            if (recordBytes != null)
            {
                return ParseBackgroundRecord(recordBytes);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Convenience method to find and parse a single TA record at any location within the provided stream
        /// </summary>
        /// <param name="stream">Raw data stream to be searched</param>
        /// <returns></returns>
        public double[] GetTARecord(Stream stream)
        {
            byte[] recordBytes = FindRecordBytes(stream, L200XFirmwareConstants.TA1_RecordID);

            if (recordBytes != null)
            {
                // TA and TV values are split over two records. The first record fills rings 0 to
                // 28 and the second fills the rest. The second record is searched from where the
                // first one ended, so it must come after the first in the stream.
                double[] result = new double[L200XConfigurationSettings.NumberOfRings];
                ParseTATVRecord(recordBytes, result, firstRecord: true);

                recordBytes = FindRecordBytes(stream, L200XFirmwareConstants.TA2_RecordID);

                if (recordBytes != null)
                {
                    ParseTATVRecord(recordBytes, result, firstRecord: false);
                    return result;
                }

            }


            // Null is returned when either half is missing, so a partly filled array is never
            // handed back.
            return null;
        }

        /// <summary>
        /// Convenience method to find and parse a single TV record at any location within the provided stream
        /// </summary>
        /// <param name="stream">Raw data stream to be searched</param>
        /// <returns></returns>
        public double[] GetTVRecord(Stream stream)
        {
            byte[] recordBytes = FindRecordBytes(stream, L200XFirmwareConstants.TV1_RecordID);

            if (recordBytes != null)
            {
                double[] result = new double[L200XConfigurationSettings.NumberOfRings];
                ParseTATVRecord(recordBytes, result, firstRecord: true);

                recordBytes = FindRecordBytes(stream, L200XFirmwareConstants.TV2_RecordID);

                if (recordBytes != null)
                {
                    ParseTATVRecord(recordBytes, result, firstRecord: false);
                    return result;
                }

            }
            return null;
        }

        /// <summary>
        /// Convenience method to find and parse a single DCAL record at any location within the provided stream
        /// </summary>
        /// <param name="stream">Raw data stream to be searched</param>
        /// <returns></returns>
        public double[] GetDCALRecord(Stream stream)
        {
            byte[] recordBytes = FindRecordBytes(stream, L200XFirmwareConstants.DCAL_RecordID);

            if (recordBytes != null)
            {
                return ParseDCALRecord(recordBytes);
            }

            return null;
        }

        /// <summary>
        /// Given a stream, try and find the record with the ID provided
        /// </summary>
        /// <param name="stream">Stream to search for records</param>
        /// <param name="RecordIDToRead">Record ID to find</param>
        /// <returns>First full record that starts with the id provided</returns>
        public async Task<byte[]> FindRecordBytesAsync(Stream stream, ushort RecordIDToRead)
        {
            // The 120 bytes cover the 2-byte ID plus 118 data bytes. This first allocation is
            // replaced whenever a record is read.
            byte[] byteRecord = new byte[L200XFirmwareConstants.RecordLength_bytes];
            int numRecordBytesMinusID = L200XFirmwareConstants.RecordLength_bytes - L200XFirmwareConstants.RecordIDLength_bytes;

            //while availible bytes >= 120
            while (BytesAvailable(stream) >= L200XFirmwareConstants.RecordLength_bytes)
            {
                // Reading the ID moves the position back to where it was, so every branch below
                // decides the next position itself.
                if (await ParseRecordIDAtCurrentPosition(stream) == RecordIDToRead) //Then this is a record of the right type
                {
                    byteRecord = await ReadRecordAtCurrentPosition(stream); //Now the record is read

                    // The 2-byte ID can also occur inside record data. A match is accepted only if
                    // the next 120 bytes are followed by end of stream or by another known record
                    // ID.
                    if (await IsAtEndOfFileOrBeginningOfNextRecord(stream))
                    {
                        return byteRecord;
                    }
                    else //We found the magic number where we expected to find a new record, but we are probably just unlucky since there were other bytes there. 
                    {
                        // Moving back 119 bytes from the end of the rejected 120 bytes puts the
                        // position one byte past the false match, so the search resumes there as a
                        // byte-by-byte scan.
                        stream.Seek(-(numRecordBytesMinusID + 1), SeekOrigin.Current); //Move back to 2nd byte of the record we just read
                    }
                }
                else //This isn't a record of the right type so keep searching
                {
                    // Misaligned data is handled by stepping one byte at a time. The loop ends
                    // once fewer than 120 bytes remain.
                    stream.Seek(1, SeekOrigin.Current); //Move forward one byte to continue the search
                }
            }

            return null; //Return null if nothing found
        }

        /// <summary>
        /// Convenience method to search for a record and return result synchronously.
        /// </summary>
        /// <param name="stream">Stream to search in</param>
        /// <param name="RecordIDToRead">Record ID to search for</param>
        /// <returns></returns>
        public byte[] FindRecordBytes(Stream stream, ushort RecordIDToRead)
        {
            // Task.Run keeps the async search off the caller's synchronization context. This
            // avoids the deadlock that calling .Result directly could cause on a UI thread.
            return Task.Run(() => FindRecordBytesAsync(stream, RecordIDToRead)).Result;
        }

        /// <summary>
        /// Searches for the next record of the provided type, moving the stream to that position if found
        /// </summary>
        /// <param name="stream">Stream containing records</param>
        /// <param name="recordID">Record ID of record to look for</param>
        /// <returns></returns>
        public bool MoveStreamToRecord(Stream stream, ushort recordID)
        {
            byte[] buffer = new byte[2];

            // Unlike FindRecordBytesAsync, this assumes the stream is already aligned to record
            // boundaries. It jumps a whole record at a time (2 + 118 bytes) and never
            // resynchronises.
            while (stream.Read(buffer, 0, 2) == 2)
            {
                if (SwapBytes(BitConverter.ToInt16(buffer, 0)) == recordID)
                {
                    // On a match the position is moved back so the stream sits on the first byte
                    // of the ID.
                    stream.Seek(-2, SeekOrigin.Current);
                    return true;
                }

                stream.Seek(L200XFirmwareConstants.RecordLength_bytes - L200XFirmwareConstants.RecordIDLength_bytes, SeekOrigin.Current);
            }

            return false;
        }

        /// <summary>
        /// Parses the input string containing a raw data record to an L200 data record object
        /// </summary>
        /// <param name="byteRecord">Raw Data Record</param>
        /// <returns></returns>
        public L200XRawDataModel ParseDataRecord(byte[] byteRecord)
        {
            if (byteRecord.Length < L200XFirmwareConstants.RecordLength_bytes)
            {
                throw new Exception("Cannot parse incomplete L200X data record");
            }


            // The 2-byte record ID is skipped. A 120-byte record gives 59 data words. The field
            // order below must match the instrument's record layout.
            ushort[] datawords = ConvertByteArrayToUshort(byteRecord, startIndex: L200XFirmwareConstants.RecordIDLength_bytes);


            L200XRawDataModel result = new L200XRawDataModel();

            int j = 0; //Data word index

            // j advances together with i here, so after the loop j points at the first word after
            // the detector counts.
            for (int i = 0; i < result.DetectorCounts.Length; i++, j++)
                result.DetectorCounts[i] = Convert2SemiSignedInt(datawords[j]);

            // Only the power fields go through the semi-signed conversion. The remaining fields
            // are stored as raw unsigned words.
            result.TransmittedPower = Convert2SemiSignedInt(datawords[j++]);
            result.SupplyVoltage = datawords[j++];
            result.AnalogInput1 = datawords[j++];
            result.ReferencePower = Convert2SemiSignedInt(datawords[j++]);
            result.Depth = datawords[j++];
            result.Temperature = datawords[j++];
            result.Year = datawords[j++];
            result.Month = datawords[j++];
            result.Day = datawords[j++];
            result.Hour = datawords[j++];
            result.Minute = datawords[j++];
            result.Second = datawords[j++]; //44
            result.AnalogInput2 = datawords[j++];
            result.EstimatedMeanDiameter = datawords[j++];
            result.EstimatedConcentration = datawords[j++];
            result.Humidity = datawords[j++];
            result.AccelerometerX = datawords[j++];
            result.AccelerometerY = datawords[j++];
            result.AccelerometerZ = datawords[j++];
            result.RawPressure_msw = datawords[j++];
            result.RawPressure_lsw = datawords[j++];
            result.AmbientLight = datawords[j++];
            result.AnalogInput3 = datawords[j++];
            return result;
        }

        /// <summary>
        /// Parses the text form of a data record: one field per carriage-return-separated line, in
        /// the order of the binary words, as ParseBackgroundRecord(string) reads a background.
        /// </summary>
        public L200XRawDataModel ParseDataRecord(string stringRecord)
        {
            string[] fields = stringRecord.Trim().Split('\r');

            if (fields.Length < 59)
            {
                throw new Exception("Cannot parse incomplete L200X data record");
            }

            L200XRawDataModel result = new L200XRawDataModel();

            int j = 0; //Data word index

            for (int i = 0; i < result.DetectorCounts.Length; i++, j++)
                result.DetectorCounts[i] = Double.TryParse(fields[j], NumberStyles.Any, CultureInfo.InvariantCulture, out double temp) ? temp : 0;

            result.TransmittedPower = Double.TryParse(fields[j++], NumberStyles.Any, CultureInfo.InvariantCulture, out double pwr) ? pwr : 0;
            result.SupplyVoltage = UInt16.TryParse(fields[j++], out ushort sup) ? sup : (ushort)0;
            result.AnalogInput1 = UInt16.TryParse(fields[j++], out ushort a1) ? a1 : (ushort)0;
            result.ReferencePower = Double.TryParse(fields[j++], NumberStyles.Any, CultureInfo.InvariantCulture, out double refe) ? refe : 0;
            result.Depth = UInt16.TryParse(fields[j++], out ushort depth) ? depth : (ushort)0;
            result.Temperature = UInt16.TryParse(fields[j++], out ushort tmp) ? tmp : (ushort)0;
            result.Year = UInt16.TryParse(fields[j++], out ushort year) ? year : (ushort)0;
            result.Month = UInt16.TryParse(fields[j++], out ushort month) ? month : (ushort)0;
            result.Day = UInt16.TryParse(fields[j++], out ushort day) ? day : (ushort)0;
            result.Hour = UInt16.TryParse(fields[j++], out ushort hour) ? hour : (ushort)0;
            result.Minute = UInt16.TryParse(fields[j++], out ushort minute) ? minute : (ushort)0;
            result.Second = UInt16.TryParse(fields[j++], out ushort second) ? second : (ushort)0;
            result.AnalogInput2 = UInt16.TryParse(fields[j++], out ushort a2) ? a2 : (ushort)0;
            result.EstimatedMeanDiameter = UInt16.TryParse(fields[j++], out ushort d) ? d : (ushort)0;
            result.EstimatedConcentration = UInt16.TryParse(fields[j++], out ushort c) ? c : (ushort)0;
            result.Humidity = UInt16.TryParse(fields[j++], out ushort h) ? h : (ushort)0;
            result.AccelerometerX = UInt16.TryParse(fields[j++], out ushort x) ? x : (ushort)0;
            result.AccelerometerY = UInt16.TryParse(fields[j++], out ushort y) ? y : (ushort)0;
            result.AccelerometerZ = UInt16.TryParse(fields[j++], out ushort z) ? z : (ushort)0;
            result.RawPressure_msw = UInt16.TryParse(fields[j++], out ushort msw) ? msw : (ushort)0;
            result.RawPressure_lsw = UInt16.TryParse(fields[j++], out ushort lsw) ? lsw : (ushort)0;
            result.AmbientLight = UInt16.TryParse(fields[j++], out ushort al) ? al : (ushort)0;
            result.AnalogInput3 = UInt16.TryParse(fields[j++], out ushort a3) ? a3 : (ushort)0;

            return result;
        }

        /// <summary>
        /// Parses the input string containing a background record to an L200 background scatter record object
        /// </summary>
        /// <param name="byteRecord">Background Record</param>
        /// <returns></returns>
        public L200XBackgroundScatterModel ParseBackgroundRecord(byte[] byteRecord)
        {
            if (byteRecord.Length < L200XFirmwareConstants.RecordLength_bytes)
            {
                throw new Exception("Cannot parse incomplete L200X data record");
            }


            // This layout is the same as the raw data record, except that the word holding
            // concentration in a data record holds EffectivePathlength here.
            ushort[] datawords = ConvertByteArrayToUshort(byteRecord, startIndex: L200XFirmwareConstants.RecordIDLength_bytes);


            L200XBackgroundScatterModel result = new L200XBackgroundScatterModel();

            int j = 0; //Data word index

            for (int i = 0; i < result.DetectorCounts.Length; i++, j++)
                result.DetectorCounts[i] = Convert2SemiSignedInt(datawords[j]);

            result.TransmittedPower = Convert2SemiSignedInt(datawords[j++]);
            result.SupplyVoltage = datawords[j++];
            result.AnalogInput1 = datawords[j++];
            result.ReferencePower = Convert2SemiSignedInt(datawords[j++]);
            result.Depth = datawords[j++];
            result.Temperature = datawords[j++];
            result.Year = datawords[j++];
            result.Month = datawords[j++];
            result.Day = datawords[j++];
            result.Hour = datawords[j++];
            result.Minute = datawords[j++];
            result.Second = datawords[j++]; //44
            result.AnalogInput2 = datawords[j++];
            result.EstimatedMeanDiameter = datawords[j++];
            result.EffectivePathlength = datawords[j++];
            result.Humidity = datawords[j++];
            result.AccelerometerX = datawords[j++];
            result.AccelerometerY = datawords[j++];
            result.AccelerometerZ = datawords[j++];
            result.RawPressure_msw = datawords[j++];
            result.RawPressure_lsw = datawords[j++];
            result.AmbientLight = datawords[j++];
            result.AnalogInput3 = datawords[j++];
            return result;
        }

        public L200XBackgroundScatterModel ParseBackgroundRecord(string stringRecord)
        {
            // The text form is one field per carriage-return-separated line, in the same order as
            // the binary words. At least 59 fields are required.
            string[] fields = stringRecord.Trim().Split('\r');

            if (fields.Length < 59)
            {
                throw new Exception("Cannot parse incomplete L200X background record");
            }


            L200XBackgroundScatterModel result = new L200XBackgroundScatterModel();

            int j = 0; //Data word index

            for (int i = 0; i < result.DetectorCounts.Length; i++, j++)
                result.DetectorCounts[i] = Double.TryParse(fields[j], NumberStyles.Any, CultureInfo.InvariantCulture, out double temp) ? temp : 0;

            result.TransmittedPower = Double.TryParse(fields[j++], NumberStyles.Any, CultureInfo.InvariantCulture, out double pwr) ? pwr : 0;

            // The unsigned fields use current-culture parsing with default styles, unlike the
            // invariant-culture double parses above.
            result.SupplyVoltage = UInt16.TryParse(fields[j++], out ushort sup) ? sup : (ushort)0;
            result.AnalogInput1 = UInt16.TryParse(fields[j++], out ushort a1) ? a1 : (ushort)0;
            result.ReferencePower = Double.TryParse(fields[j++], NumberStyles.Any, CultureInfo.InvariantCulture, out double refe) ? refe : 0;

            result.Depth = UInt16.TryParse(fields[j++], out ushort depth) ? depth : (ushort)0;
            result.Temperature = UInt16.TryParse(fields[j++], out ushort tmp) ? tmp : (ushort)0;
            result.Year = UInt16.TryParse(fields[j++], out ushort year) ? year : (ushort)0;
            result.Month = UInt16.TryParse(fields[j++], out ushort month) ? month : (ushort)0;
            result.Day = UInt16.TryParse(fields[j++], out ushort day) ? day : (ushort)0;
            result.Hour = UInt16.TryParse(fields[j++], out ushort hour) ? hour : (ushort)0;
            result.Minute = UInt16.TryParse(fields[j++], out ushort minute) ? minute : (ushort)0;
            result.Second = UInt16.TryParse(fields[j++], out ushort second) ? second : (ushort)0; //44
            result.AnalogInput2 = UInt16.TryParse(fields[j++], out ushort a2) ? a2 : (ushort)0;
            result.EstimatedMeanDiameter = UInt16.TryParse(fields[j++], out ushort d) ? d : (ushort)0;
            result.EffectivePathlength = UInt16.TryParse(fields[j++], out ushort pl) ? pl : (ushort)0;
            result.Humidity = UInt16.TryParse(fields[j++], out ushort h) ? h : (ushort)0;
            result.AccelerometerX = UInt16.TryParse(fields[j++], out ushort x) ? x : (ushort)0;
            result.AccelerometerY = UInt16.TryParse(fields[j++], out ushort y) ? y : (ushort)0;
            result.AccelerometerZ = UInt16.TryParse(fields[j++], out ushort z) ? z : (ushort)0;
            result.RawPressure_msw = UInt16.TryParse(fields[j++], out ushort msw) ? msw : (ushort)0;
            result.RawPressure_lsw = UInt16.TryParse(fields[j++], out ushort lsw) ? lsw : (ushort)0;
            result.AmbientLight = UInt16.TryParse(fields[j++], out ushort al) ? al : (ushort)0;
            result.AnalogInput3 = UInt16.TryParse(fields[j++], out ushort a3) ? a3 : (ushort)0;

            return result;
        }

        /// <summary>
        /// Parses the input string containing a coefficient record to an L200 Coefficient record object
        /// </summary>
        /// <param name="byteRecord">Raw Data Record</param>
        /// <returns></returns>
        public L200XCoeffModel ParseCoeffRecord(byte[] byteRecord)
        {
            if (byteRecord.Length < L200XFirmwareConstants.RecordLength_bytes)
            {
                throw new Exception("Cannot parse incomplete L200X coefficients record");
            }

            // After the ID, 118 bytes become 30 floats, because the last 2 bytes fill half of a
            // float that is rounded up. Only the first 17 floats are used.
            float[] datawords = ConvertByteArrayToSingle(byteRecord, startIndex: L200XFirmwareConstants.RecordIDLength_bytes);

            L200XCoeffModel result = new L200XCoeffModel();

            int j = 0; //Data word index

            result.PressureSensorGain = datawords[j++];
            result.PressureSensorOffset = datawords[j++];
            result.DepthDisplayFactor = datawords[j++];
            result.DepthDisplayOffset = datawords[j++];
            result.SupplyVoltageGain = datawords[j++];
            result.SupplyVoltageOffset = datawords[j++];
            result.ThermistorA = datawords[j++];
            result.ThermistorB = datawords[j++];
            result.ThermistorC = datawords[j++];
            result.ThermistorSlope = datawords[j++];
            result.ThermistorOffset = datawords[j++];
            result.TemperatureDisplayFactor = datawords[j++];
            result.TemperatureDisplayoffset = datawords[j++];
            result.EstimatedConcentrationScaleFactor = datawords[j++];
            result.EstimatedMeanDiameterScaleFactor = datawords[j++];
            result.LaserReferenceScale = datawords[j++];
            result.LaserTransmissionScale = datawords[j++];

            return result;
        }

        /// <summary>
        /// Parses the input string containing a configuration record to an L200 Config record object
        /// </summary>
        /// <param name="byteRecord">Raw Data Record</param>
        /// <returns></returns>
        public L200XConfigModel ParseConfigRecord(byte[] byteRecord)
        {
            L200XConfigModel result = new L200XConfigModel();

            if (byteRecord.Length < L200XFirmwareConstants.RecordLength_bytes)
            {
                throw new Exception("Cannot parse incomplete L200X configuration record");
            }

            // The configuration record is read from byte 0, so the 20-character type text includes
            // the 2-byte record ID. Each multi-byte field is big-endian and is swapped after being
            // read.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(byteRecord)))
            {
                //First 20 char are instrument type
                string instrumentType = new string(reader.ReadChars(20));

                if (instrumentType.ToUpper().Contains("200X"))
                {
                    result.InstrumentType = LISSTInstrumentType.L200X;
                }
                else if (instrumentType.ToUpper().Contains("DEEP"))
                {
                    result.InstrumentType = LISSTInstrumentType.LDeep;
                }
                else
                {
                    result.InstrumentType = LISSTInstrumentType.Undefined;
                }


                result.SerialNumber = SwapBytes(reader.ReadInt16());
                result.FirmwareVersion = SwapBytes(reader.ReadInt16());
                result.VCC = SwapBytes(reader.ReadInt32());
                result.FullPathlength = SwapBytes(reader.ReadInt16());
                result.EffectivePathlength = SwapBytes(reader.ReadInt16());
                // Each boolean takes a single byte, which leaves the fields after it on odd
                // offsets.
                result.BioBlock = reader.ReadBoolean();
                result.SettlingColumn = reader.ReadBoolean();
                result.AnalogConcentrationScale = SwapBytes(reader.ReadInt16());
                result.EndcapConfiguration = (EndcapConfigurationType)SwapBytes(reader.ReadInt16());
                result.StartCondition = (StartConditionType)SwapBytes(reader.ReadInt16());
                result.StartConditionData = new string(reader.ReadChars(20));
                result.StopCondition = (StopConditionType)SwapBytes(reader.ReadInt16());
                result.StopConditionData = new string(reader.ReadChars(20));
                result.MeasurementsPerAverage = SwapBytes(reader.ReadInt16());
                result.SampleInterval = SwapBytes(reader.ReadInt16());
                result.SampleMode = (SamplingModeType)SwapBytes(reader.ReadInt16());
                result.SamplesPerBurst = SwapBytes(reader.ReadInt16());
                result.BurstInterval = SwapBytes(reader.ReadInt16());
                result.TransmitData = (TransmittedDataType)SwapBytes(reader.ReadInt16());
                result.LifetimeSamples = SwapBytes(reader.ReadInt32());
                result.LifetimeLaserOn = SwapBytes(reader.ReadInt32());
                result.SupportBoard = SwapBytes(reader.ReadInt16());
                result.AmbientLightSubtraction = SwapBytes(reader.ReadInt16());
            }

            return result;
        }

        /// <summary>
        /// Parses an input containing a drive calibration record
        /// </summary>
        /// <param name="byteRecord">Raw byte DCAL record</param>
        /// <returns></returns>
        public double[] ParseDCALRecord(byte[] byteRecord)
        {
            // Word 0 is the divisor for every ring value. For example, with a scale of 1000, a raw
            // word of 2500 gives 2.5.
            ushort[] dataWords = ConvertByteArrayToUshort(byteRecord, startIndex: L200XFirmwareConstants.RecordIDLength_bytes);
            ushort DCALScaleFactor = dataWords[0];

            return dataWords.Skip(1)
                .Take(L200XConfigurationSettings.NumberOfRings)
                .Select(x => (double)x / DCALScaleFactor)
                .ToArray();
        }

        /// <summary>
        /// Parses the raw bytes of a TATV record and appends the parsed data to the provided destination
        /// </summary>
        /// <param name="byteRecord">Raw bytes of TATV record</param>
        /// <param name="destination">Destination for the parsed data, must have at least as many spaces as the measurement length</param>
        /// <param name="firstRecord">Indicates whether the record is the first or second one in the set</param>
        public void ParseTATVRecord(byte[] byteRecord, double[] destination, bool firstRecord)
        {
            float[] recordValues = ConvertByteArrayToSingle(byteRecord, startIndex: L200XFirmwareConstants.RecordIDLength_bytes);
            int destStart, dataLength;

            if (firstRecord)
            {
                destStart = 0;
                // 29 ring values fit in the first record. 118 payload bytes hold 29 whole floats,
                // with 2 bytes left over.
                dataLength = L200XFirmwareConstants.NumTATVCoeffInFirstRecord;
            }
            else
            {
                destStart = L200XFirmwareConstants.NumTATVCoeffInFirstRecord;
                // The second record supplies the remaining rings. The destination must be at least
                // 29 long, and this record must hold at least Length - 29 floats.
                dataLength = destination.Length - L200XFirmwareConstants.NumTATVCoeffInFirstRecord;
            }

            Array.Copy(recordValues, 0, destination, destStart, dataLength);
        }

        /// <summary>
        /// Converts raw data bytes to short (ushort) array. Assumes that the data is not semi-signed.
        /// </summary>
        /// <param name="bytes">Data words as bytes</param>
        /// <returns></returns>
        private ushort[] ConvertByteArrayToUshort(byte[] bytes, int startIndex)
        {
            int desiredLength = bytes.Length - startIndex;
            // Odd lengths are rounded up. For example, 118 bytes give 59 words, and 119 bytes
            // would give 60, with the last word half filled.
            ushort[] result = new ushort[(int)Math.Ceiling((double)desiredLength / 2)];
            // BlockCopy copies bytes in machine order, so the words must then be byte-swapped out
            // of the instrument's big-endian order.
            Buffer.BlockCopy(bytes, startIndex, result, 0, desiredLength);


            if (BitConverter.IsLittleEndian)
            {
                //Instrument endianness is Big Endian
                for (int i = 0; i < result.Length; i++)
                    result[i] = SwapBytes((short)result[i]);
            }

            return result;
        }

        /// <summary>
        /// Converts bytes to singles
        /// </summary>
        /// <param name="bytes">Data words as bytes</param>
        /// <returns></returns>
        private float[] ConvertByteArrayToSingle(byte[] bytes, int startIndex)
        {
            int desiredLength = bytes.Length - startIndex;
            float[] result = new float[(int)Math.Ceiling((double)desiredLength / 4)];
            Buffer.BlockCopy(bytes, startIndex, result, 0, desiredLength);

            if (BitConverter.IsLittleEndian)
            {
                //Instrument endianness is Big Endian
                for (int i = 0; i < result.Length; i++)
                    result[i] = SwapBytes(result[i]);
            }

            return result;
        }

        /// <summary>
        /// Performs an endianness conversion on the provided int16.
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns></returns>
        private ushort SwapBytes(Int16 value)
        {
            // NetworkToHostOrder swaps only on little-endian hosts, so on big-endian machines this
            // leaves the value unchanged.
            return (ushort)IPAddress.NetworkToHostOrder(value);
        }

        /// <summary>
        /// Performs an endianness conversion on the provided int32.
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns></returns>
        private UInt32 SwapBytes(Int32 value)
        {
            return (UInt32)IPAddress.NetworkToHostOrder(value);
        }

        /// <summary>
        /// Performs an endianness conversion on the provided single (float).
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns></returns>
        private Single SwapBytes(Single value)
        {
            // This reverse always happens. It is correct only because every caller checks
            // IsLittleEndian before calling.
            byte[] bytes = BitConverter.GetBytes(value);
            Array.Reverse(bytes);
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// Converts a (possibly) semi-signed interer to a full 32-bit signed integer
        /// </summary>
        /// <param name="value">Value to convert to full 32-bit signed</param>
        /// <returns></returns>
        private int Convert2SemiSignedInt(int value)
        {
            // Words above 0x9FF6 are treated as negative two's-complement 16-bit values. For
            // example, 0xFFFF becomes -1, while 0x9FF6 stays 40950.
            if (value > L200XFirmwareConstants.SemiSignedMax)
            {
                value -= L200XFirmwareConstants.SemiSignedSubtract;
            }

            return value;
        }

        /// <summary>
        /// These are the record IDs recognised as a valid boundary when deciding whether a
        /// candidate record is genuine.
        /// </summary>
        private bool IsValidRecordID(ushort recordID)
        {
            switch (recordID)
            {
                case L200XFirmwareConstants.DCAL_RecordID: return true;
                case L200XFirmwareConstants.TV1_RecordID: return true;
                case L200XFirmwareConstants.TV2_RecordID: return true;
                case L200XFirmwareConstants.TA1_RecordID: return true;
                case L200XFirmwareConstants.TA2_RecordID: return true;
                case L200XFirmwareConstants.ZSCAT_RecordID: return true;
                case L200XFirmwareConstants.FZSCAT_RecordID: return true;
                case L200XFirmwareConstants.CONFIG_RecordID: return true;
                case L200XFirmwareConstants.HOUSEK_RecordID: return true;
                case L200XFirmwareConstants.DATA_RecordID: return true;
                default: return false;
            }
        }

        private async Task<ushort> ParseRecordIDAtCurrentPosition(Stream stream)
        {
            byte[] buffer = new byte[2];
            // The number of bytes actually read is not checked. Callers make sure at least 2 bytes
            // remain before calling.
            await stream.ReadAsync(buffer, 0, 2);
            stream.Seek(-2, SeekOrigin.Current);
            return SwapBytes(BitConverter.ToInt16(buffer, 0));
        }

        private async Task<byte[]> ReadRecordAtCurrentPosition(Stream stream)
        {
            byte[] buffer = new byte[L200XFirmwareConstants.RecordLength_bytes];
            await stream.ReadAsync(buffer, 0, L200XFirmwareConstants.RecordLength_bytes);
            return buffer;
        }


        private async Task<bool> IsAtEndOfFileOrBeginningOfNextRecord(Stream stream)
        {
            // Fewer than 2 remaining bytes counts as end of stream. This lets a record that ends
            // with 1 stray byte after it be accepted.
            bool atEof = BytesAvailable(stream) < L200XFirmwareConstants.RecordIDLength_bytes;

            if (!atEof)
            {
                atEof = IsValidRecordID(await ParseRecordIDAtCurrentPosition(stream));
            }

            return atEof;
        }

        private long BytesAvailable(Stream stream)
        {
            return stream.Length - stream.Position;
        }

    }
}
