/*
 * Turns a range of raw instrument records from one binary file into output files, one chunk at a
 * time. ProcessFile reads the file's backgrounds, configuration, coefficients and DCAL record
 * once. It then repeatedly pulls up to DataRecordBufferLength records and runs each one through
 * the scatter processor: transmission, attenuation, correction, optional VSF, concentration
 * calibration, then one or two size inversions. The text writer receives each chunk's results
 * before the next chunk is read, and progress follows the records actually read.
 */
using L200XLibrary.Models;
using L200XLibrary.Interfaces;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace L200XLibrary.Implementations
{
    public class RawFileProcessor : IRawFileProcessor
    {
        private IRawBinaryFileReader _rawBinaryFileReader;
        private ITextFileWriter _textFileWriter;
        private IScatterProcessor _scatterProcessor;
        private IDataRecordProcessor _dataRecordProcessor;

        public RawFileProcessor(IRawBinaryFileReader rawBinaryFileReader, ITextFileWriter textFileWriter, IScatterProcessor scatterProcessor, IDataRecordProcessor dataRecordProcessor)
        {
            _rawBinaryFileReader = rawBinaryFileReader;
            _textFileWriter = textFileWriter;
            _scatterProcessor = scatterProcessor;
            _dataRecordProcessor = dataRecordProcessor;
        }

        public async Task ProcessFile(FileProcConfig options)
        {
            // Get Number of Data Records 
            long numDataRecordsInFile = _rawBinaryFileReader.GetNumberOfDataRecords(options.SourceFilePath);
            // An EndingIndex of -1 means through the last record, for example 500 in a 500-record
            // file; the value is written back into the caller's options object.
            if (options.EndingIndex == -1) { options.EndingIndex = numDataRecordsInFile; }

            // For StartingIndex 100 and EndingIndex 500 this is 400; a zero or negative count
            // skips the loop, so only the file deletions below take effect.
            long numDataRecordsToProcess = options.EndingIndex - options.StartingIndex;

            // An alternate background replaces the file's own user background for transmission and
            // correction, while the factory background below is still read from the file.
            L200XBackgroundScatterModel userBackground = options.AlternateBackground != null
                ? options.AlternateBackground
                : _rawBinaryFileReader.GetUserBackground(options.SourceFilePath);

            L200XBackgroundScatterModel factoryBackground = _rawBinaryFileReader.GetFactoryBackground(options.SourceFilePath);
            L200XConfigModel config = _rawBinaryFileReader.GetConfigurationRecord(options.SourceFilePath);
            L200XCoeffModel coeff = _rawBinaryFileReader.GetCoefficientRecord(options.SourceFilePath);
            double[] dcal = _rawBinaryFileReader.GetDCALRecord(options.SourceFilePath);

            // Every output shares the base name and differs only by suffix and extension.
            string irregularShapeModelFilepath = $"{options.OutputFilePathAndBaseName}_rs.csv";
            string sphericalModelFilepath = $"{options.OutputFilePathAndBaseName}.csv";
            string rawRTXFilepath = $"{options.OutputFilePathAndBaseName}.rtx";
            string vsfFilepath = $"{options.OutputFilePathAndBaseName}_vsf.csv";

            // Deleting before the loop keeps an earlier run's output out of the files the chunks
            // are written to; File.Delete does not throw when the file is absent.
            if (options.IrregularShapeInversion) { File.Delete(irregularShapeModelFilepath); }
            if (options.SphericalInversion) { File.Delete(sphericalModelFilepath); }
            if (options.ComputeVSF) { File.Delete(vsfFilepath); }
            // The raw .rtx file is cleared unconditionally because each chunk's raw records are
            // written to it.
            File.Delete(rawRTXFilepath);

            long currentRecordIndex = options.StartingIndex;

            // Initialize counter to track number of records processed
            long totalRecordsProcessed = 0;

            // Progress is measured by records actually read. A read that returns no records ends
            // the loop, as when EndingIndex lies past the last record in the file.
            while (totalRecordsProcessed < numDataRecordsToProcess)
            {
                // Process the file in chunks of the specified buffer length
                long nextNumRecordsToRead = Math.Min(options.EndingIndex - currentRecordIndex, options.DataRecordBufferLength);

                // The request is capped by what remains of the range: with 250 left and a buffer
                // of 100, the reads ask for 100, 100, then 50.
                List<L200XRawDataModel> rawDataBuffer = await _rawBinaryFileReader.GetRawDataRecords(options.SourceFilePath, currentRecordIndex, nextNumRecordsToRead, null);
                // Advancing by the count actually returned lets a short read resume where it
                // stopped rather than where it was asked to stop.
                currentRecordIndex += rawDataBuffer.Count;
                if (rawDataBuffer.Count == 0) { break; }

                List<L200XProcessedDataModel> sphericalModelRecords = new List<L200XProcessedDataModel>();
                List<L200XProcessedDataModel> randomShapeModelRecords = new List<L200XProcessedDataModel>();

                foreach (L200XRawDataModel rawData in rawDataBuffer)
                {
                    // Cancellation is checked per record; throwing here leaves the current chunk
                    // unwritten while chunks already written stay on disk.
                    options.CancelToken.ThrowIfCancellationRequested();

                    double opticalTransmission = _scatterProcessor.ComputeOpticalTransmission(rawData, userBackground);
                    // The path length is converted from millimetres to metres, so 250 mm is passed
                    // as 0.25.
                    double beamAttenuation = _scatterProcessor.ComputeBeamAttenuation(opticalTransmission, config.EffectivePathlength_mm / 1000.0);
                    double[] correctedScatter = _scatterProcessor.CorrectScatter(rawData, userBackground, dcal);

                    // VSF must be taken from the corrected scatter before calibration replaces
                    // correctedScatter below; moving it later would feed it calibrated values.
                    double[] vsf = null;
                    if (options.ComputeVSF)
                    {
                        vsf = _scatterProcessor.ComputeVSF(correctedScatter, rawData.ReferencePower, config.EffectivePathlength_mm / 1000.0);
                    }

                    // The calibration uses the factory background's reference power alongside the
                    // record's own reference power.
                    correctedScatter = _scatterProcessor.ApplyConcentrationCalibration(correctedScatter, config.VCC,
                        factoryBackground.ReferencePower, rawData.ReferencePower);

                    // Both inversions start from the same calibrated scatter and differ only in
                    // inversion type and numeric argument, each building its record from
                    // ApplyMetaDataCoefficients.
                    L200XProcessedDataModel processedData;
                    if (options.SphericalInversion)
                    {
                        processedData = _dataRecordProcessor.ApplyMetaDataCoefficients(rawData, coeff);
                        processedData.OpticalTransmission = opticalTransmission;
                        processedData.BeamAttenuation = beamAttenuation;
                        processedData.VSF = vsf;
                        processedData.ParticleSizeDistribution =
                            _scatterProcessor.InvertCorrectedScatterToPSD(correctedScatter, ParticleInversionType.Spherical, 50);
                        processedData.MeanDiameter = _scatterProcessor.ComputeMeanSize(processedData.ParticleSizeDistribution);
                        // Total concentration is the sum of all size-distribution bins.
                        processedData.TotalConcentration = processedData.ParticleSizeDistribution.Sum();
                        sphericalModelRecords.Add(processedData);
                    }

                    if (options.IrregularShapeInversion)
                    {
                        processedData = _dataRecordProcessor.ApplyMetaDataCoefficients(rawData, coeff);
                        processedData.OpticalTransmission = opticalTransmission;
                        processedData.BeamAttenuation = beamAttenuation;
                        processedData.VSF = vsf;
                        processedData.ParticleSizeDistribution = _scatterProcessor.InvertCorrectedScatterToPSD(correctedScatter,
                            ParticleInversionType.IrregularShape, 150);
                        processedData.MeanDiameter = _scatterProcessor.ComputeMeanSize(processedData.ParticleSizeDistribution);
                        processedData.TotalConcentration = processedData.ParticleSizeDistribution.Sum();
                        randomShapeModelRecords.Add(processedData);
                    }
                }

                // Each enabled output gets one write call per chunk, holding that chunk's records
                // in read order.
                if (options.SphericalInversion)
                {
                    _textFileWriter.WriteProcessedRecordCSV(sphericalModelFilepath, sphericalModelRecords);
                }

                if (options.IrregularShapeInversion)
                {
                    _textFileWriter.WriteProcessedRecordCSV(irregularShapeModelFilepath, randomShapeModelRecords);
                }

                _textFileWriter.WriteRawRecordCSV(rawRTXFilepath, rawDataBuffer);

                totalRecordsProcessed += rawDataBuffer.Count;
                // With 400 records to process and 100 read so far, this reports 25.0; a break on
                // an empty read skips it, so the last report can stay below 100.
                options.PercentageComplete.Report(totalRecordsProcessed * 100.0 / (numDataRecordsToProcess));
            }
        }
    }
}
