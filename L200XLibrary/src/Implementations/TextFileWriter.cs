/*
 * Writes the same three formats that TextFileReader parses. Processed and raw records are appended
 * as one comma-separated line each, while background scatter and sampling configuration files are
 * overwritten with one value or one "Label: value" entry per line. Every field goes through
 * WriteToFile, which adds the shared _delimiter unless told the field is the last on its line. The
 * BGT and LOP writers swap _delimiter for their line-based separators and restore it in a finally
 * block, so calls on one instance must not overlap. Files are opened through TryOpenFile, which
 * retries briefly while another process holds the file.
 */
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace L200XLibrary.Implementations
{
    public class TextFileWriter : ITextFileWriter
    {
        /// <summary>
        /// Separator written after each field. The CSV methods rely on this default; WriteBGTFile
        /// and WriteLOPFile replace it only for the length of their own call.
        /// </summary>
        private string _delimiter = ", ";

        /// <summary>
        /// Appends one line per record and creates the file if needed; an empty list opens the file
        /// and writes nothing. The field order matches what ParseProcessedRecord reads:
        /// distribution, then the 25 fixed fields, then the optional VSF block.
        /// </summary>
        public void WriteProcessedRecordCSV(string filename, List<L200XProcessedDataModel> processedRecords)
        {
            using (StreamWriter sw = TryOpenFile(filename, true, 5))
            {
                //write the particle size distribution

                //Hyperterminal gets confused with decimal localization - force a period as the decimal separator
                NumberFormatInfo numberFormat = new NumberFormatInfo();
                // Doubles are written with fixed decimal places through this format, whatever the
                // machine's locale; for example, 3.14159 becomes "3.1416" in a "0.0000" field.
                // Integer fields use plain ToString.
                numberFormat.NumberDecimalSeparator = ".";
                for (int i = 0; i < processedRecords.Count; i++)
                {
                    for (int j = 0; j < processedRecords[i].ParticleSizeDistribution.Length; j++)
                    {
                        //write the record to file
                        WriteToFile(sw, processedRecords[i].ParticleSizeDistribution[j].ToString("0.0000", numberFormat));
                    }

                    WriteToFile(sw, processedRecords[i].TransmittedPower.ToString("0.0000", numberFormat));
                    WriteToFile(sw, processedRecords[i].SupplyVoltage_volts.ToString("0.00", numberFormat));
                    WriteToFile(sw, processedRecords[i].AnalogInput1_volts.ToString("0.000", numberFormat));
                    WriteToFile(sw, processedRecords[i].ReferencePower.ToString("0.0000", numberFormat));
                    WriteToFile(sw, processedRecords[i].Depth.ToString("0.00", numberFormat));
                    WriteToFile(sw, processedRecords[i].Temperature.ToString("0.000", numberFormat));

                    WriteToFile(sw, processedRecords[i].Year.ToString());
                    WriteToFile(sw, processedRecords[i].Month.ToString());
                    WriteToFile(sw, processedRecords[i].Day.ToString());
                    WriteToFile(sw, processedRecords[i].Hour.ToString());
                    WriteToFile(sw, processedRecords[i].Minute.ToString());
                    WriteToFile(sw, processedRecords[i].Second.ToString());

                    WriteToFile(sw, processedRecords[i].AnalogInput2_volts.ToString("0.000", numberFormat));
                    WriteToFile(sw, processedRecords[i].MeanDiameter.ToString("0.00", numberFormat));
                    WriteToFile(sw, processedRecords[i].TotalConcentration.ToString("0.0000", numberFormat));

                    WriteToFile(sw, processedRecords[i].Humidity.ToString());
                    WriteToFile(sw, processedRecords[i].AccelerometerX.ToString());
                    WriteToFile(sw, processedRecords[i].AccelerometerY.ToString());
                    WriteToFile(sw, processedRecords[i].AccelerometerZ.ToString());
                    WriteToFile(sw, processedRecords[i].RawPressure_msw.ToString());
                    WriteToFile(sw, processedRecords[i].RawPressure_lsw.ToString());
                    WriteToFile(sw, processedRecords[i].AmbientLight.ToString());

                    WriteToFile(sw, processedRecords[i].AnalogInput3_volts.ToString("0.000", numberFormat));

                    WriteToFile(sw, processedRecords[i].OpticalTransmission.ToString("0.000", numberFormat));
                    // When VSF is null, BeamAttenuation is the last field, so it gets no delimiter
                    // and the line ends there. The reader then sees exactly the fixed field count
                    // and sets VSF to null.
                    WriteToFile(sw, processedRecords[i].BeamAttenuation.ToString("0.000", numberFormat), (processedRecords[i].VSF == null));

                    // VSF values are written in exponent form with six significant digits; for
                    // example, 0.000123 becomes "1.23000e-004". Only the last value skips the
                    // delimiter, so no trailing separator is left for the reader to count as an
                    // extra part.
                    if (processedRecords[i].VSF != null)
                    {
                        //backward compatible option
                        for (int j = 0; j < processedRecords[i].VSF.Length; j++)
                        {
                            //write the record to file
                            WriteToFile(sw, processedRecords[i].VSF[j].ToString("0.00000e+000", numberFormat), j == processedRecords[i].VSF.Length - 1);
                        }
                    }
                    // Ends this record's line; every field before it was followed by ", " except
                    // the final one.
                    sw.WriteLine();
                }
            }
        }

        /// <summary>
        /// Appends raw records in the same line layout, detector counts first. Values use each
        /// type's default ToString under the current culture, with no fixed decimal places.
        /// AnalogInput3 is written last and without a delimiter.
        /// </summary>
        public void WriteRawRecordCSV(string filename, List<L200XRawDataModel> rawDataRecords)
        {
            using (StreamWriter sw = TryOpenFile(filename, true, 5))
            {
                for (int i = 0; i < rawDataRecords.Count; i++)
                {
                    L200XRawDataModel record = rawDataRecords[i];
                    for (int j = 0; j < record.DetectorCounts.Length; j++)
                    {
                        WriteToFile(sw, record.DetectorCounts[j].ToString());
                    }

                    WriteToFile(sw, record.TransmittedPower.ToString());
                    WriteToFile(sw, record.SupplyVoltage.ToString());
                    WriteToFile(sw, record.AnalogInput1.ToString());
                    WriteToFile(sw, record.ReferencePower.ToString());
                    WriteToFile(sw, record.Depth.ToString());
                    WriteToFile(sw, record.Temperature.ToString());

                    WriteToFile(sw, record.Year.ToString());
                    WriteToFile(sw, record.Month.ToString());
                    WriteToFile(sw, record.Day.ToString());
                    WriteToFile(sw, record.Hour.ToString());
                    WriteToFile(sw, record.Minute.ToString());
                    WriteToFile(sw, record.Second.ToString());

                    WriteToFile(sw, record.AnalogInput2.ToString());
                    WriteToFile(sw, record.EstimatedMeanDiameter.ToString());
                    WriteToFile(sw, record.EstimatedConcentration.ToString());

                    WriteToFile(sw, record.Humidity.ToString());
                    WriteToFile(sw, record.AccelerometerX.ToString());
                    WriteToFile(sw, record.AccelerometerY.ToString());
                    WriteToFile(sw, record.AccelerometerZ.ToString());
                    WriteToFile(sw, record.RawPressure_msw.ToString());
                    WriteToFile(sw, record.RawPressure_lsw.ToString());
                    WriteToFile(sw, record.AmbientLight.ToString());

                    WriteToFile(sw, record.AnalogInput3.ToString(), true);

                    sw.WriteLine();
                }
            }
        }

        public void WriteBGTFile(string filename, L200XBackgroundScatterModel backgroundRecord)
        {
            //save the orignal delimter and set it to bgt format
            string originalDelimiter = _delimiter;
            // A comma plus CRLF puts each value on its own line with a trailing comma, which
            // ReadBGTFile trims off.
            _delimiter = ",\r\n";

            //Hyperterminal gets confused with decimal localization - force a period as the decimal separator
            NumberFormatInfo numberFormat = new NumberFormatInfo();
            numberFormat.NumberDecimalSeparator = ".";
            try
            {
                // Overwrites any existing file, unlike the record writers, which append.
                using (StreamWriter sw = TryOpenFile(filename, false, 5))
                {
                    for (int j = 0; j < backgroundRecord.DetectorCounts.Length; j++)
                    {
                        // Counts are divided by 10 before writing, the reverse of the multiply in
                        // ReadBGTFile; 1234.56 becomes "1.234560e+002". Every field, integer or
                        // not, uses this same exponent format.
                        WriteToFile(sw, (backgroundRecord.DetectorCounts[j] / 10d).ToString("0.000000e+000", numberFormat));
                    }

                    WriteToFile(sw, backgroundRecord.TransmittedPower.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.SupplyVoltage.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.AnalogInput1.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.ReferencePower.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.Depth.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.Temperature.ToString("0.000000e+000", numberFormat));

                    WriteToFile(sw, backgroundRecord.Year.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.Month.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.Day.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.Hour.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.Minute.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.Second.ToString("0.000000e+000", numberFormat));

                    WriteToFile(sw, backgroundRecord.AnalogInput2.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.EstimatedMeanDiameter.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.EffectivePathlength.ToString("0.000000e+000", numberFormat));

                    WriteToFile(sw, backgroundRecord.Humidity.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.AccelerometerX.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.AccelerometerY.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.AccelerometerZ.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.RawPressure_msw.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.RawPressure_lsw.ToString("0.000000e+000", numberFormat));
                    WriteToFile(sw, backgroundRecord.AmbientLight.ToString("0.000000e+000", numberFormat));

                    // The last value has no comma. The WriteLine after it ends the file with a
                    // line break, which File.ReadAllLines does not turn into an extra line.
                    WriteToFile(sw, backgroundRecord.AnalogInput3.ToString("0.000000e+000", numberFormat), true);

                    sw.WriteLine();
                }
            }
            finally
            {
                //restore the delimiter, also when the file cannot be opened or written
                _delimiter = originalDelimiter;
            }
        }

        public void WriteLOPFile(string filename, L200XSamplingConfigurationModel config)
        {
            string originalDelimiter = _delimiter;
            // One entry per line with no comma. The labels written here match the lowercased
            // labels that ReadLOPFile checks for.
            _delimiter = "\r\n";
            //write configurations
            try
            {
                using (StreamWriter sw = TryOpenFile(filename, false, 5))
                {
                    WriteToFile(sw, "Effective Pathlength: " + config.EffectivePathlength.ToString());
                    WriteToFile(sw, "BioBlock: " + config.BioBlock.ToString());
                    WriteToFile(sw, "Settling Column: " + config.SettlingColumn.ToString());
                    WriteToFile(sw, "Start Condition: " + config.StartCondition.ToString());
                    WriteToFile(sw, "Start Condition Data: " + config.StartConditionData);
                    WriteToFile(sw, "Stop Condition: " + config.StopCondition.ToString());
                    WriteToFile(sw, "Stop Condition Data: " + config.StopConditionData);
                    WriteToFile(sw, "Measurements Per Average: " + config.MeasurementsPerAverage.ToString());
                    WriteToFile(sw, "Sample Interval: " + config.SampleInterval.ToString());
                    WriteToFile(sw, "Sample Mode: " + config.SampleMode.ToString());
                    WriteToFile(sw, "Samples Per Burst: " + config.SamplesPerBurst.ToString());
                    WriteToFile(sw, "Burst Interval: " + config.BurstInterval.ToString());
                    WriteToFile(sw, "Transmit Data: " + config.TransmitData.ToString());
                    WriteToFile(sw, "AutoStart: " + config.AutoStart.ToString());
                    WriteToFile(sw, "External Sensor Power: " + config.ExternalSensorPowerEnabled.ToString());
                    WriteToFile(sw, "External Sensor Warmup: " + config.ExternalSensorWarmup.ToString());
                    WriteToFile(sw, "Save PSD Files: " + config.SavePSDFiles.ToString());
                    WriteToFile(sw, "Inversion Model: " + config.PSDModel.ToString());

                    // Leaves an empty line after the settings. ReadLOPFile stops at the first
                    // empty line, so it never reaches the date below.
                    sw.WriteLine();

                    //write the date the file was saved
                    string dateSaved = "Date Saved: " + DateTime.Now.ToString(L200XConfigurationSettings.TimeFormat, CultureInfo.InvariantCulture);
                    // The date also goes through WriteToFile, so the file ends with a line break
                    // after it.
                    WriteToFile(sw, dateSaved);
                }
            }
            finally
            {
                // Runs also when the file cannot be opened or written, so the next write on
                // this instance keeps its separators.
                _delimiter = originalDelimiter;
            }
        }

        /// <summary>
        /// Writes the value and then the current _delimiter. Pass noDelimiter for the last field of
        /// a line so no separator trails it.
        /// </summary>
        private void WriteToFile(StreamWriter stream, string value, bool noDelimiter = false)
        {
            stream.Write(value);
            if (!noDelimiter)
                stream.Write(_delimiter);
        }

        /// <summary>
        /// Opens the file for writing, making up to numRetrys attempts while construction throws
        /// IOException, such as a sharing violation from another process holding the file. The
        /// callers here pass 5, which allows at most four 10 ms pauses between attempts.
        /// </summary>
        private StreamWriter TryOpenFile(string filename, bool append, int numRetrys)
        {
            StreamWriter streamWriter = null;
            // If numRetrys is zero or less, the loop never runs and null is returned.
            for(int i = 0; i < numRetrys; i++)
            {
                try
                {
                    streamWriter = new StreamWriter(filename, append);
                }
                catch (IOException)
                {
                    // The last failed attempt rethrows the IOException. Exceptions of other types,
                    // such as UnauthorizedAccessException, skip this handler and propagate on the
                    // first attempt.
                    if(i == numRetrys - 1)
                    {
                        throw;
                    }
                    Thread.Sleep(10);
                    continue;
                }
                // Leaves the loop as soon as an attempt succeeds, so the file is opened only once.
                break;
            }

            return streamWriter;
        }
    }
}
