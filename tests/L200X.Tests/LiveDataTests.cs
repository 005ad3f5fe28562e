/*
 * Follows the live-data path from connection to files on disk. The header is read once and split
 * into coefficient, configuration, background and DCAL records. Then two xbdata records are each
 * processed into transmission, VSF and PSD. Each record is appended to a processed CSV, a raw
 * binary RBN and a raw text rtx file. The RBN starts with the header bytes, so its readers can
 * later find the calibration records in it. After the connection closes, the files are read back
 * and compared with the in-memory results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using L200XLibrary;
using L200XLibrary.Implementations;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using Xunit;

namespace L200X.Tests
{
    /// <summary>
    /// The live-data screen's calls against the instrument stand-in: the header once, then each
    /// xbdata record processed and logged on its own, as ViewLiveDataViewModel does, and the logs
    /// read back by the view-file and processing screens' readers.
    /// </summary>
    [Collection("L200XConfigurationSettings")]
    public class LiveDataTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a fresh temporary folder, and Dispose deletes it with its
        /// contents.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("live").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public async Task RecordsLoggedOneAtATimeReadBackAsProcessed()
        {
            var parser = new DataRecordParser();
            var sender = new CommandSender(parser);
            var scatter = new ScatterProcessor();
            var textWriter = new TextFileWriter();
            var rawWriter = new RawBinaryFileWriter();
            string name = Path.Combine(folder, "live");
            var processedRecords = new List<L200XProcessedDataModel>();
            var rawRecords = new List<L200XRawDataModel>();

            using (var link = new InstrumentLink())
            {
                IInstrumentConnection connection = ConnectionTests.Connect(link, out _);
                try
                {
                    byte[] header = sender.SendBinaryResponseCommand(connection, "xbhead", 4000);
                    var stream = new MemoryStream(header);
                    L200XCoeffModel coefficients = parser.GetCoefficientRecord(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    L200XConfigModel config = parser.GetConfigurationRecord(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    L200XBackgroundScatterModel user = parser.GetUserBackgroundRecord(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    L200XBackgroundScatterModel factory = parser.GetFactoryBackgroundRecord(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    double[] dcal = parser.GetDCALRecord(stream);
                    // The header goes first so the RBN begins with the calibration records. Data
                    // records are appended after it.
                    rawWriter.WriteBytes(name + ".RBN", header);

                    // The screen's read timeout: the averaging time plus one second.
                    int timeout = (int)(L200XFirmwareConstants.GetSecondsToAquireMeasurementAverage(32, ParticleInversionType.Undefined, TransmittedDataType.PSD, false) * 1000) + 1000;
                    for (int i = 0; i < 2; i++)
                    {
                        L200XRawDataModel raw = parser.ParseDataRecord(sender.SendBinaryResponseCommand(connection, "xbdata 32", timeout));
                        // Coefficients are applied to the metadata first, then the scatter-derived
                        // values are filled into the same model.
                        L200XProcessedDataModel processed = new DataRecordProcessor().ApplyMetaDataCoefficients(raw, coefficients);
                        processed.OpticalTransmission = scatter.ComputeOpticalTransmission(raw, user);
                        double[] corrected = scatter.CorrectScatter(raw, user, dcal);
                        // The pathlength is converted from mm to metres, so 12.5 mm becomes
                        // 0.0125.
                        processed.VSF = scatter.ComputeVSF(corrected, raw.ReferencePower, config.EffectivePathlength_mm / 1000);
                        // The VSF has already been computed from the uncalibrated corrected
                        // scatter. corrected is only reassigned here, and the calibrated values go
                        // on to the PSD inversion.
                        corrected = scatter.ApplyConcentrationCalibration(corrected, config.VCC, factory.ReferencePower, raw.ReferencePower);
                        processed.ParticleSizeDistribution = scatter.InvertCorrectedScatterToPSD(corrected, ParticleInversionType.Spherical, 50);
                        // Total concentration is the sum of the PSD bins.
                        processed.TotalConcentration = processed.ParticleSizeDistribution.Sum();

                        // Each write call gets a one-item list and appends to the file, so the
                        // files grow one record per loop pass.
                        textWriter.WriteProcessedRecordCSV(name + ".csv", new List<L200XProcessedDataModel>() { processed });
                        rawWriter.WriteRawDataRecord(name + ".RBN", raw);
                        textWriter.WriteRawRecordCSV(name + ".rtx", new List<L200XRawDataModel>() { raw });
                        processedRecords.Add(processed);
                        rawRecords.Add(raw);
                    }
                }
                finally
                {
                    // The connection is closed even if a read or write fails, before the link is
                    // disposed.
                    connection.Close();
                }
            }

            var textReader = new TextFileReader();
            var csv = textReader.ReadProcessedDataRecords(name + ".csv", 0, textReader.GetNumberOfRecordsInFile(name + ".csv"));
            // The CSV stores totals to 4 decimals and transmission to 3, so the in-memory values
            // are rounded the same way before comparing.
            Assert.Equal(processedRecords.Select(r => Math.Round(r.TotalConcentration, 4)), csv.Select(r => r.TotalConcentration));
            Assert.Equal(processedRecords.Select(r => Math.Round(r.OpticalTransmission, 3)), csv.Select(r => r.OpticalTransmission));
            Assert.All(csv, r => Assert.NotNull(r.VSF));
            Assert.Equal(2, textReader.GetNumberOfRecordsInFile(name + ".rtx"));

            var rawReader = new RawBinaryFileReader(parser);
            Assert.Equal(2, rawReader.GetNumberOfDataRecords(name + ".RBN"));
            // Reading from offset 0 skips the header bytes. The two records come back with the
            // detector counts that were logged.
            Assert.Equal(rawRecords.Select(r => r.DetectorCounts), (await rawReader.GetRawDataRecords(name + ".RBN", 0, 2)).Select(r => r.DetectorCounts));
        }
    }
}
