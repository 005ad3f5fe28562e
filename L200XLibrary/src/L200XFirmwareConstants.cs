using L200XLibrary.Models;
using System.Collections.Generic;

namespace L200XLibrary {
    public static class L200XFirmwareConstants {

        /// <summary>
        /// The length of each record in bytes (based on bytes from PULSE to more or less CAL, found in firmware L1220.c source code)
        /// </summary>
        public const ushort RecordLength_bytes = 120;

        /// <summary>
        /// The length of a record ID in bytes
        /// </summary>
        public const ushort RecordIDLength_bytes = 2;

        /// <summary>
        /// The number of TATV coefficients in a DCAL record (not including part number or endcap config.)
        /// </summary>
        public const ushort NumTATVCoeffInFirstRecord = 29;

        /// <summary>
        /// (Unsigned) The lower cutoff point for values that should be treated as negative when reading semi-signed values back from the instrument
        /// </summary>
        public const ushort SemiSignedMax = 40950;

        /// <summary>
        /// The number to add to convert between semi-signed and unsigned variants for negative values.
        /// </summary>
        public const int SemiSignedSubtract = 65536; // 2^16

        /// <summary>
        /// The number of header records optionally stored at the start of a data file
        /// </summary>
        public const int NumberOfHeaderRecords = 9;

        /// <summary>
        /// Divide all firmware versions by this value to get the actual value.
        /// </summary>
        public const double FirmwareVersionMultiplier = 1000;

        /// <summary>
        /// Divide the returned response for the 'xbpl' command to get the actual pathlength
        /// </summary>
        public const double PathlengthMultiplier = 100;

        /// <summary>
        /// Divide the returned response for the 'vsup' command to get the actual supply voltage
        /// </summary>
        public const double SupplyVoltgeMultiplier = 100;

        /// <summary>
        /// Divide the returned response for analog input commands to get the actual voltage
        /// </summary>
        public const double AnalogInputMultiplier = 10000;


        public const ushort DCAL_RecordID = 44778;
        public const ushort TV1_RecordID = 49391;
        public const ushort TV2_RecordID = 49394;
        public const ushort TA1_RecordID = 44047;
        public const ushort TA2_RecordID = 44274;
        public const ushort ZSCAT_RecordID = 47820;
        public const ushort FZSCAT_RecordID = 64428;
        public const ushort CONFIG_RecordID = 19529;
        public const ushort HOUSEK_RecordID = 52928;
        public const ushort DATA_RecordID = 56026;

        /// <summary>
        /// Amount of time required for the instrument to final execute 'taskUserCode.c' after first receiving a '$' character using the monitor program
        /// </summary>
        public const int BootTime_sec = 6;


        #region Sample Interval Variables
        /// <summary>
        /// If the sample interval is longer than this amount the 200X LISST will power itself down between samples
        /// </summary>
        public const double MinimumSecondsForSleep = 1;

        /// <summary>
        /// The amount of time required for the 200X LISST to warm up before each sample
        /// </summary>
        public const double FixedWarmUpTime_sec = 2;

        /// <summary>
        /// The amount of time the 200X LISST takes after writing each record to file to begin shutting down after executing a sample
        /// </summary>
        public const double ShutDownTime_sec = 1;


        public const double BioBlockClosureMinimumSeconds = 10;
        public const double BioBlockWarmupSeconds = 3;
        public const double BioBlockActualOperatingSeconds = 1.5;
        #endregion

        /// <summary>
        /// Returns the number of seconds the 200X LISST will have the laser and electronic module powered up while collecting the measurement average
        /// </summary>
        /// <param name="measurementAverage"></param>
        /// <param name="inversionModel"></param>
        /// <param name="transmittedData"></param>
        /// <param name="savePSD"></param>
        /// <returns></returns>
        public static double GetSecondsToAquireMeasurementAverage(int measurementAverage,
                                                                  ParticleInversionType inversionModel,
                                                                  TransmittedDataType transmittedData,
                                                                  bool savePSD) {
            // Base averaging time is 20.1 ms per measurement plus a fixed 0.36 s. Example: 100
            // measurements gives 2.37 s.
            double accumulationTime_sec = measurementAverage * 0.0201 + 0.36;

            // Inversion time is added only when a PSD is sent or saved; irregular-shape inversion
            // costs 0.375 s and spherical inversion 0.125 s.
            if ((transmittedData == TransmittedDataType.PSD || savePSD)
                && inversionModel != ParticleInversionType.Undefined) {

                switch (inversionModel) {
                    case ParticleInversionType.Spherical:
                        accumulationTime_sec += 0.125;
                        break;
                    case ParticleInversionType.IrregularShape:
                        accumulationTime_sec += 0.375;
                        break;
                    default: // do not add anything for undefined
                        break;
                }
            }

            // The transmit and save costs add up, so a PSD that is both sent and saved adds 0.835
            // s on top of the inversion time.
            if (transmittedData == TransmittedDataType.PSD) {
                accumulationTime_sec += 0.515;
            }

            if (savePSD) {
                accumulationTime_sec += 0.320;
            }


            return accumulationTime_sec;
        }

        public static bool IsProcessorPR1(double firmwareVersion) {
            return firmwareVersion >= 2.000;
        }

        public static bool DoesFirmwareSupportBioBlockOperation(double firmwareVersion) {
            // Versions below 2.000 are the older processor line. Bio-block support comes from
            // 1.461 on that line and from 2.020 on the newer one, so 2.000 to 2.019 report no
            // support.
            return firmwareVersion >= 1.461 && firmwareVersion < 2.000 || firmwareVersion >= 2.020;
        }

        public static bool DoesFirmwareSupportOnboardPSDInversion(double firmwareVersion) {
            return firmwareVersion >= 2.100;
        }

        public static bool DoesFirmwareSupport230KOffloadBaud(double firmwareVersion) {
            return firmwareVersion >= 2.103;
        }

        public static bool DoesFirmwareSupportXbdataMAArgument(double firmwareVersion) {
            // Same two-line split as the bio-block check: 1.471 up to 2.000, then 2.103 and later.
            return firmwareVersion >= 1.471 && firmwareVersion < 2.000 || firmwareVersion >= 2.103;
        }

        /// <summary>
        /// Firmeware V1.4 improvements and bug fixes:
        ///     -Support for a wildcard input for file deletion (see DOS syntax of ?=all chars, *=any amt. of chars
        ///     -Restore of original 9600 offload baud
        ///     -Increased offload baud to 230.4K
        ///     -New column selection section for new backscatter column, and re-aligned pressure columns
        ///     -Spherical inversion improvements
        ///     -Inversion error and warning messages now align with the reference matlab code
        ///     -Elevated counts incorrectly marked when M.A.<=2200
        ///     -Increased module pressure range to 65m
        /// </summary>
        /// <param name="firmwareVersion"></param>
        /// <returns></returns>
        public static bool DoesFirmwareSupportWildcardFileDeletion(double firmwareVersion) {
            // Uses greater than 2.199 instead of at least 2.200, so that floating point versions
            // slightly below 2.2 after scaling by FirmwareVersionMultiplier are still accepted.
            return firmwareVersion > 2.199;
        }

        public static int GetMaxMASetting(double firmwareVersion) {
            // The largest value a 16-bit unsigned field can hold; firmware without the xbdata
            // argument is capped at 1000.
            return DoesFirmwareSupportXbdataMAArgument(firmwareVersion) ? ushort.MaxValue : 1000;
        }

        public static bool DoesHardwareSupportConfigurableEndcapIO(EndcapConfigurationType endcapConfig) {
            return endcapConfig == EndcapConfigurationType.TripleAnalogInput_SoftwareConfigurable
                    || endcapConfig == EndcapConfigurationType.DualAnalogOutput_SoftwareConfigurable
                    || endcapConfig == EndcapConfigurationType.DualAnalogInputWithTrigger_SoftwareConfigurable;
        }

        /// <summary>
        /// Every EndcapConfigurationType value in the list has an entry, some with an empty list,
        /// so lookups of these keys find an entry. A configuration that has no pinouts returns an
        /// empty list rather than a missing key.
        /// </summary>
        public static Dictionary<EndcapConfigurationType, List<PinoutTableRow>> EndcapConfigPinouts = new Dictionary<EndcapConfigurationType, List<PinoutTableRow>> {
            {
                EndcapConfigurationType.DigitalAnalogInput,
                new List<PinoutTableRow>{
                    new PinoutTableRow{PinNumber = 1, PinFunction = "Ground"},
                    new PinoutTableRow{PinNumber = 2, PinFunction = "Digital Input Trigger"},
                    new PinoutTableRow{PinNumber = 3, PinFunction = "Not Connected"},
                    new PinoutTableRow{PinNumber = 4, PinFunction = "+12V Out"},
                    new PinoutTableRow{PinNumber = 5, PinFunction = "Analog In (0 to 5V)"},
                    new PinoutTableRow{PinNumber = 6, PinFunction = "Ground"}}
            },
            {
                EndcapConfigurationType.DualAnalogInput,
                new List<PinoutTableRow>{
                    new PinoutTableRow{PinNumber = 1, PinFunction = "Ground"},
                    new PinoutTableRow{PinNumber = 2, PinFunction = "Not Connected"},
                    new PinoutTableRow{PinNumber = 3, PinFunction = "Ground"},
                    new PinoutTableRow{PinNumber = 4, PinFunction = "+12V Out"},
                    new PinoutTableRow{PinNumber = 5, PinFunction = "Analog In #1 (0 to 5V)"},
                    new PinoutTableRow{PinNumber = 6, PinFunction = "Analog In #2 (0 to 5V)"}}
            },
            {
                EndcapConfigurationType.DualAnalogOutput,
                new List<PinoutTableRow>{
                    new PinoutTableRow{PinNumber = 1, PinFunction = "Ground (Power)"},
                    new PinoutTableRow{PinNumber = 2, PinFunction = "Analog Out: Mean Size"},
                    new PinoutTableRow{PinNumber = 3, PinFunction = "Ground (Signal)"},
                    new PinoutTableRow{PinNumber = 4, PinFunction = "Analog Out: Total Concentration"},
                    new PinoutTableRow{PinNumber = 5, PinFunction = "Ground (Signal)"},
                    new PinoutTableRow{PinNumber = 6, PinFunction = "Power In (9 to 24VDC)"}}
            },
            {
                EndcapConfigurationType.SettlingColumn, new List<PinoutTableRow>()
            },
            {
                EndcapConfigurationType.TripleAnalogInput,
                new List<PinoutTableRow>{
                    new PinoutTableRow{PinNumber = 1, PinFunction = "Ground"},
                    new PinoutTableRow{PinNumber = 2, PinFunction = "Analog In #3 (0 to 5V)"},
                    new PinoutTableRow{PinNumber = 3, PinFunction = "Ground"},
                    new PinoutTableRow{PinNumber = 4, PinFunction = "+12V Out"},
                    new PinoutTableRow{PinNumber = 5, PinFunction = "Analog In #1 (0 to 5V)"},
                    new PinoutTableRow{PinNumber = 6, PinFunction = "Analog In #2 (0 to 5V)"}}
            },
            {
                EndcapConfigurationType.TripleAnalogInput_SoftwareConfigurable,
                new List<PinoutTableRow>{
                    new PinoutTableRow{PinNumber = 1, PinFunction = "Ground"},
                    new PinoutTableRow{PinNumber = 2, PinFunction = "Analog In #3 (0 to 5V)"},
                    new PinoutTableRow{PinNumber = 3, PinFunction = "Ground"},
                    new PinoutTableRow{PinNumber = 4, PinFunction = "+12V Out"},
                    new PinoutTableRow{PinNumber = 5, PinFunction = "Analog In #1 (0 to 5V)"},
                    new PinoutTableRow{PinNumber = 6, PinFunction = "Analog In #2 (0 to 5V)"}}
            },
            {
                EndcapConfigurationType.DualAnalogOutput_SoftwareConfigurable,
                new List<PinoutTableRow>{
                    new PinoutTableRow{PinNumber = 1, PinFunction = "Ground (Power)"},
                    new PinoutTableRow{PinNumber = 2, PinFunction = "Analog Out: Mean Size"},
                    new PinoutTableRow{PinNumber = 3, PinFunction = "Ground (Signal)"},
                    new PinoutTableRow{PinNumber = 4, PinFunction = "Analog Out: Total Concentration"},
                    new PinoutTableRow{PinNumber = 5, PinFunction = "Ground (Signal)"},
                    new PinoutTableRow{PinNumber = 6, PinFunction = "Power In (9 to 24VDC)"}}
            },
            {
                EndcapConfigurationType.Undefined, new List<PinoutTableRow>()
            },
            {
                EndcapConfigurationType.AUV, new List<PinoutTableRow>()
            },
            {
                EndcapConfigurationType.DualAnalogInputWithTrigger_SoftwareConfigurable,
                new List<PinoutTableRow>{
                    new PinoutTableRow{PinNumber = 1, PinFunction = "Ground"},
                    new PinoutTableRow{PinNumber = 2, PinFunction = "Digital Input Trigger"},
                    new PinoutTableRow{PinNumber = 3, PinFunction = "Ground"},
                    new PinoutTableRow{PinNumber = 4, PinFunction = "+12V Out"},
                    new PinoutTableRow{PinNumber = 5, PinFunction = "Analog In #1 (0 to 5V)"},
                    new PinoutTableRow{PinNumber = 6, PinFunction = "Analog In #2 (0 to 5V)"}}
            }
        };

        public class PinoutTableRow {
            public int PinNumber { get; set; }
            public string PinFunction { get; set; }
        }
    }
}
