/*
 * Parses three text formats into models: comma-separated processed records, background scatter
 * files with one value per line, and sampling configuration files of "label: value" lines.
 * Processed records are read as a window of lines, and each line goes to ParseProcessedRecord.
 * That method fills the distribution array and then a fixed run of 25 fields by advancing a single
 * field index. The background reader walks the same kind of index, but through whole lines instead
 * of comma parts. Number and flag conversions go through the three Parse helpers, which turn
 * unparseable text into 0 or false instead of throwing, so bad fields show up as zeros rather than
 * errors.
 */
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace L200XLibrary.Implementations
{
    /// <summary>
    /// Keeps no state between calls, so one instance can read any number of files.
    /// </summary>
    public class TextFileReader : ITextFileReader
    {
        public List<L200XProcessedDataModel> ReadProcessedDataRecords(string filename, long offset, long numberOfRecords)
        {
            //open the file and seek through the number of records at the offset
            //the read the number of records
            string currentLine;
            List<L200XProcessedDataModel> processedRecords = new List<L200XProcessedDataModel>();
            using (StreamReader sr = new StreamReader(filename))
            {
                // Skipping past the end of the file does no harm: ReadLine keeps returning null,
                // the next loop stops on its first pass, and the result is an empty list.
                for (int i = 0; i < offset; i++)
                {
                    sr.ReadLine();
                }

                for (int i = 0; i < numberOfRecords; i++)
                {
                    currentLine = sr.ReadLine();
                    // A blank line ends the read just as the end of the file does. Records after
                    // an empty line are never reached, even when numberOfRecords would allow them.
                    if (string.IsNullOrEmpty(currentLine))
                        break;
                    processedRecords.Add(ParseProcessedRecord(currentLine));
                }

                return processedRecords;
            }
        }

        /// <summary>
        /// Counts every line, blank ones included, so the result can be larger than what
        /// ReadProcessedDataRecords returns when the file holds an empty line. The file is streamed
        /// rather than loaded whole.
        /// </summary>
        public long GetNumberOfRecordsInFile(string filename)
        {
            return File.ReadLines(filename).Count();
        }      

        /// <summary>
        /// Expects one value per line in the order WriteBGTFile writes them: NumberOfRings detector
        /// counts, then 23 fixed fields. Lines past those are ignored. A file with fewer lines
        /// throws IndexOutOfRangeException at the first missing index.
        /// </summary>
        public L200XBackgroundScatterModel ReadBGTFile(string filename)
        {
            string[] lineParts = File.ReadAllLines(filename);
            for (int i = 0; i < lineParts.Length; i++)
            {
                // Each value is written with a trailing comma, so commas are trimmed from both
                // ends before parsing. The last line is written without one and passes through the
                // trim unchanged.
                lineParts[i] = lineParts[i].Trim(',');
            }

            L200XBackgroundScatterModel backgroundScatter = new L200XBackgroundScatterModel();
            //fill in the detector counts

            int fieldCount = 0;
            for (; fieldCount < L200XConfigurationSettings.NumberOfRings; fieldCount++)
            {
                // Counts are stored ten times larger than the file holds, which undoes the
                // division by 10 in WriteBGTFile. For example, the line "1.234560e+002," parses to
                // 123.456 and is stored as 1234.56.
                backgroundScatter.DetectorCounts[fieldCount] = ParseDouble(lineParts[fieldCount]) * 10;
            }

            backgroundScatter.TransmittedPower = ParseDouble(lineParts[fieldCount++]);
            // The casts to ushort drop any fraction, so 23.7 is stored as 23. A line that fails to
            // parse becomes 0 before the cast.
            backgroundScatter.SupplyVoltage = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.AnalogInput1 = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.ReferencePower = ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.Depth = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.Temperature = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.Year = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.Month = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.Day = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.Hour = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.Minute = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.Second = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.AnalogInput2 = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.EstimatedMeanDiameter = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.EffectivePathlength = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.Humidity = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.AccelerometerX = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.AccelerometerY = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.AccelerometerZ = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.RawPressure_msw = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.RawPressure_lsw = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.AmbientLight = (ushort)ParseDouble(lineParts[fieldCount++]);
            backgroundScatter.AnalogInput3 = (ushort)ParseDouble(lineParts[fieldCount++]);

            return backgroundScatter;
        }

        /// <summary>
        /// Lines with fewer than 61 comma-separated parts come back as a default record with
        /// nothing parsed. Parts may start with the space that TextFileWriter puts after each
        /// comma; the numeric parsers accept it.
        /// </summary>
        private L200XProcessedDataModel ParseProcessedRecord(string line)
        {
            L200XProcessedDataModel record = new L200XProcessedDataModel();
            string[] lineParts = line.Split(',');
            if (lineParts.Length < 61)
                return record;

            //fill in the psd
            int fieldCount = 0;
            // The distribution fills first, one part per array element, and fieldCount ends equal
            // to the array length, where the fixed fields begin. The 61-part guard keeps the
            // indexing below in range only while this length plus the 25 fixed fields is at most
            // 61.
            for (; fieldCount < record.ParticleSizeDistribution.Length; fieldCount++)
            {
                record.ParticleSizeDistribution[fieldCount] = ParseDouble(lineParts[fieldCount]);
            }

            record.TransmittedPower = ParseDouble(lineParts[fieldCount++]);
            record.SupplyVoltage_volts = ParseDouble(lineParts[fieldCount++]);
            record.AnalogInput1_volts = ParseDouble(lineParts[fieldCount++]);
            record.ReferencePower = ParseDouble(lineParts[fieldCount++]);
            record.Depth = ParseDouble(lineParts[fieldCount++]);
            record.Temperature = ParseDouble(lineParts[fieldCount++]);
            record.Year = ParseUshort(lineParts[fieldCount++]);
            record.Month = ParseUshort(lineParts[fieldCount++]);
            record.Day = ParseUshort(lineParts[fieldCount++]);
            record.Hour = ParseUshort(lineParts[fieldCount++]);
            record.Minute = ParseUshort(lineParts[fieldCount++]);
            record.Second = ParseUshort(lineParts[fieldCount++]);
            record.AnalogInput2_volts = ParseDouble(lineParts[fieldCount++]);
            record.MeanDiameter = ParseDouble(lineParts[fieldCount++]);
            record.TotalConcentration = ParseDouble(lineParts[fieldCount++]);
            record.Humidity = ParseUshort(lineParts[fieldCount++]);
            record.AccelerometerX = ParseUshort(lineParts[fieldCount++]);
            record.AccelerometerY = ParseUshort(lineParts[fieldCount++]);
            record.AccelerometerZ = ParseUshort(lineParts[fieldCount++]);
            record.RawPressure_msw = ParseUshort(lineParts[fieldCount++]);
            record.RawPressure_lsw = ParseUshort(lineParts[fieldCount++]);
            record.AmbientLight = ParseUshort(lineParts[fieldCount++]);
            record.AnalogInput3_volts = ParseDouble(lineParts[fieldCount++]);
            record.OpticalTransmission = ParseDouble(lineParts[fieldCount++]);
            record.BeamAttenuation = ParseDouble(lineParts[fieldCount++]);

            //fill in the VSF -- backward compatible
            if (lineParts.Length == fieldCount + record.VSF.Length)
            {
                // VSF values are read only when the line holds exactly the fixed fields plus one
                // part per VSF element. A line that stops after BeamAttenuation, as TextFileWriter
                // writes it when VSF is null, takes the else branch.
                for (int i = 0; i < record.VSF.Length; i++)
                {
                    record.VSF[i] = ParseDouble(lineParts[fieldCount++]);
                }
            }
            else
            {
                // Any other part count, including one extra empty part from a trailing comma,
                // leaves the record with no VSF data instead of a partly read set.
                record.VSF = null;
            }

            return record;
        }

        /// <summary>
        /// Builds the sampling configuration from "Label: value" lines. Labels not listed below are
        /// ignored, and settings missing from the file keep whatever the new model holds.
        /// </summary>
        public L200XSamplingConfigurationModel ReadLOPFile(string filename)
        {
            L200XSamplingConfigurationModel loggingConfig = new L200XSamplingConfigurationModel();
            using (StreamReader sr = new StreamReader(filename))
            {
                int count = 0;
                string line = sr.ReadLine();
                // Reading stops at the first blank line, at the end of the file, or after 50
                // lines. WriteLOPFile puts a blank line after its settings, so the "Date Saved"
                // line that follows is never read.
                while (!(string.IsNullOrEmpty(line)) && count < 50)
                {
                    count++;
                    // Splitting into at most two parts keeps any later colons inside the value,
                    // for example a time in the condition data.
                    string[] lineparts = line.Split(new char[] { ':' }, 2);

                    if (lineparts.Count() >= 2)
                    {
                        // Labels are matched after trimming and lowercasing, so "Sample Mode" and
                        // "sample mode" reach the same case.
                        string recordLabel = lineparts[0].Trim().ToLower();
                        string recordValue = lineparts[1].Trim();
                        switch (recordLabel)
                        {
                            case "effective pathlength":
                                loggingConfig.EffectivePathlength = ParseUshort(recordValue);
                                break;
                            case "bioblock":
                                loggingConfig.BioBlock = ParseBool(recordValue);
                                break;
                            case "settling column":
                                loggingConfig.SettlingColumn = ParseBool(recordValue);
                                break;
                            case "start condition":
                                // Enum.Parse is case-sensitive here and throws ArgumentException
                                // for a name that is not a member. The exception leaves this
                                // method instead of falling back to a default.
                                loggingConfig.StartCondition = (StartConditionType)Enum.Parse(typeof(StartConditionType), recordValue);
                                break;
                            case "start condition data":
                                loggingConfig.StartConditionData = recordValue;
                                break;
                            case "stop condition":
                                loggingConfig.StopCondition = (StopConditionType)Enum.Parse(typeof(StopConditionType), recordValue);
                                break;
                            case "stop condition data":
                                loggingConfig.StopConditionData = recordValue;
                                break;
                            case "measurements per average":
                                loggingConfig.MeasurementsPerAverage = ParseUshort(recordValue);
                                break;

                            case "sample interval":
                                loggingConfig.SampleInterval = ParseUshort(recordValue);
                                break;

                            case "sample mode":
                                loggingConfig.SampleMode = (SamplingModeType)Enum.Parse(typeof(SamplingModeType), recordValue);
                                break;

                            case "samples per burst":
                                loggingConfig.SamplesPerBurst = ParseUshort(recordValue);
                                break;

                            case "burst interval":
                                loggingConfig.BurstInterval = ParseUshort(recordValue);
                                break;

                            case "transmit data":
                                loggingConfig.TransmitData = (TransmittedDataType)Enum.Parse(typeof(TransmittedDataType), recordValue);
                                break;
                            case "autostart":
                                loggingConfig.AutoStart = ParseBool(recordValue);
                                break;

                            case "external sensor power":
                                loggingConfig.ExternalSensorPowerEnabled = ParseBool(recordValue);
                                break;

                            case "external sensor warmup":
                                loggingConfig.ExternalSensorWarmup = ParseUshort(recordValue);
                                break;

                            case "save psd files":
                                loggingConfig.SavePSDFiles = ParseBool(recordValue);
                                break;

                            case "inversion model":
                                loggingConfig.PSDModel = (ParticleInversionType)Enum.Parse(typeof(ParticleInversionType), recordValue);
                                break;
                        }
                    }
                    // A non-empty line with no colon, such as a title, is skipped.
                    line = sr.ReadLine();
                }
            }
            return loggingConfig;
        }

        /// <summary>
        /// Parses with the invariant culture, so "." is the decimal mark whatever the machine's
        /// locale. NumberStyles.Any also accepts exponents such as "1.23000e-004", surrounding
        /// spaces and thousands separators. Failure returns 0.0.
        /// </summary>
        private double ParseDouble(string number)
        {
            if (!(Double.TryParse(number, NumberStyles.Any, CultureInfo.InvariantCulture, out double result)))
                return 0.0;

            return result;
        }

        /// <summary>
        /// Uses the current culture's integer rules. Negative values, values above 65535 and text
        /// with a decimal point all fail and return 0.
        /// </summary>
        private UInt16 ParseUshort(string number)
        {
            UInt16 result;
            if (!(UInt16.TryParse(number, out result)))
                return 0;

            return result;
        }

        /// <summary>
        /// Accepts "True" or "False" in any letter case, with surrounding white space allowed.
        /// Anything else, including "1" or "yes", gives false.
        /// </summary>
        private bool ParseBool(string boolString)
        {
            bool result;
            if (!(Boolean.TryParse(boolString, out result)))
                return false;

            return result;
        }
    }
}
