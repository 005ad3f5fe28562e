/*
 * Writes instrument data to binary files, either as raw byte blocks passed in unchanged or as raw
 * data records encoded as 16-bit big-endian words led by the DATA record ID. Every write opens the
 * file through TryOpenFile, which retries briefly when the file is locked. The using blocks close
 * the stream at the end of each call.
 */
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System;
using System.IO;
using System.Threading;

namespace L200XLibrary.Implementations {
    public class RawBinaryFileWriter : IRawBinaryFileWriter {

        /// <summary>
        /// FileMode.OpenOrCreate starts writing at offset 0 without truncating, so an existing
        /// longer file keeps its bytes beyond bytes.Length.
        /// </summary>
        public void WriteBytes(string filename, byte[] bytes) {
            using (FileStream fileStream = TryOpenFile(filename, FileMode.OpenOrCreate, 5))
                fileStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Appends one record: the ID word, one word per detector count, then 23 fixed fields in
        /// this exact order, so N counts give 2 × (N + 24) bytes. Anything reading these files
        /// depends on this order. The two power values go through the semi-signed encoding so
        /// negative values keep their bit pattern; the other fields are written as plain ushorts.
        /// </summary>
        public void WriteRawDataRecord(string filename, L200XRawDataModel record) {
            using (FileStream fileStream = TryOpenFile(filename, FileMode.Append, 5)) {
                WriteUshortBytes(fileStream, L200XFirmwareConstants.DATA_RecordID);

                for (int i = 0; i < record.DetectorCounts.Length; i++) {
                    WriteSemiSignedUshort(fileStream, (int)record.DetectorCounts[i]);
                }
                WriteSemiSignedUshort(fileStream, (int)record.TransmittedPower);
                WriteUshortBytes(fileStream, record.SupplyVoltage);
                WriteUshortBytes(fileStream, record.AnalogInput1);
                WriteSemiSignedUshort(fileStream, (int)record.ReferencePower);
                WriteUshortBytes(fileStream, record.Depth);
                WriteUshortBytes(fileStream, record.Temperature);
                WriteUshortBytes(fileStream, record.Year);
                WriteUshortBytes(fileStream, record.Month);
                WriteUshortBytes(fileStream, record.Day);
                WriteUshortBytes(fileStream, record.Hour);
                WriteUshortBytes(fileStream, record.Minute);
                WriteUshortBytes(fileStream, record.Second);
                WriteUshortBytes(fileStream, record.AnalogInput2);
                WriteUshortBytes(fileStream, record.EstimatedMeanDiameter);
                WriteUshortBytes(fileStream, record.EstimatedConcentration);
                WriteUshortBytes(fileStream, record.Humidity);
                WriteUshortBytes(fileStream, record.AccelerometerX);
                WriteUshortBytes(fileStream, record.AccelerometerY);
                WriteUshortBytes(fileStream, record.AccelerometerZ);
                WriteUshortBytes(fileStream, record.RawPressure_msw);
                WriteUshortBytes(fileStream, record.RawPressure_lsw);
                WriteUshortBytes(fileStream, record.AmbientLight);
                WriteUshortBytes(fileStream, record.AnalogInput3);

            }


        }

        /// <summary>
        /// Negative values are shifted up by 65536 into the upper half of the 16-bit range, e.g. −5
        /// becomes 65531 (0xFFFB), which is the two's-complement pattern of −5.
        /// </summary>
        private void WriteSemiSignedUshort(Stream stream, int value) {
            if (value < 0) {
                value += L200XFirmwareConstants.SemiSignedSubtract;
            }
            WriteUshortBytes(stream, (ushort)value);
        }

        /// <summary>
        /// Writes the bytes of the value in big endian order to the given stream
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="value"></param>
        private void WriteUshortBytes(Stream stream, ushort value) {

            stream.Write(GetBigEndianBytes(value), 0, 2);
        }

        /// <summary>
        /// BitConverter uses machine byte order, so the two bytes are reversed on little-endian
        /// hosts; 0x1234 is always written as 0x12 then 0x34.
        /// </summary>
        private byte[] GetBigEndianBytes(ushort value) {
            byte[] byteValue = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteValue);
            return byteValue;
        }

        /// <summary>
        /// Tries to open the file at the given filename returning the filestream if successful. Will try up to a maximum of numRetrys times to open the file.
        /// If the last try is unsuccessful then the exception will be rethrown.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="mode"></param>
        /// <param name="numRetrys"></param>
        /// <returns></returns>
        private FileStream TryOpenFile(string filename, FileMode mode, int numRetrys) {
            FileStream fs = null;
            int retryTime = 0;
            // Each attempt that fails with an IOException waits 10 ms and tries again, and the
            // last failure is rethrown. Other exception types propagate at once. With numRetrys of
            // zero or less no attempt is made and null is returned.
            for (retryTime = 0; retryTime < numRetrys; retryTime++) {
                try {
                    fs = new FileStream(filename, mode);
                } catch (IOException) {
                    /// Exception ignored. File must be in use by another application.
                    if (retryTime == (numRetrys - 1)) {
                        throw;
                    }
                    Thread.Sleep(10);
                    continue;
                }
                // Reached only after a successful open, ending the retries.
                break;

            }
            return fs;
        }

    }
}
