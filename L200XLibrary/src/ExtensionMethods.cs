/*
 * Adds extension methods that turn the date fields of data records into DateTime values and that
 * work out, from a sampling configuration, how an instrument cycle splits into warm-up, measuring,
 * bio block and sleep time. These timings are computed both between single samples and between
 * bursts. The timing methods all start from the measurement-average time in L200XFirmwareConstants
 * and the configured SampleInterval or BurstInterval. Will200XSleepBetweenSamples and
 * Will200XSleepBetweenBursts decide whether the instrument powers down, and the other results
 * branch on that choice. Each method only reads the config and returns a value, so they can be
 * called in any order.
 */
using L200XLibrary.Models;
using System;

namespace L200XLibrary {
    public static class ExtensionMethods {

        /// <summary>
        /// Builds the timestamp from the record's six date and time fields. If any field is out of
        /// range, such as Month 0 or Day 31 in April, the constructor's exception is swallowed and
        /// default(DateTime), midnight of 1 January year 1, is returned instead.
        /// </summary>
        public static DateTime ToDateTime(this L200XBackgroundScatterModel record) {
            DateTime dateTime = new DateTime();
            try {
                dateTime = new DateTime(record.Year, record.Month, record.Day, record.Hour, record.Minute, record.Second);
            } catch { }

            return dateTime;
        }

        /// <summary>
        /// Same conversion and same default-on-failure rule as the background scatter overload,
        /// applied to raw records.
        /// </summary>
        public static DateTime ToDateTime(this L200XRawDataModel record) {
            DateTime dateTime = new DateTime();
            try {
                dateTime = new DateTime(record.Year, record.Month, record.Day, record.Hour, record.Minute, record.Second);
            } catch { }

            return dateTime;
        }

        /// <summary>
        /// Same conversion and same default-on-failure rule, applied to processed records.
        /// </summary>
        public static DateTime ToDateTime(this L200XProcessedDataModel record) {
            DateTime dateTime = new DateTime();
            try {
                dateTime = new DateTime(record.Year, record.Month, record.Day, record.Hour, record.Minute, record.Second);
            } catch { }

            return dateTime;
        }

        /// <summary>
        /// Gets the amount of time that the 200X for 20X will be operating the laser/electronic module for a single sample.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static double GetSecondsExecutingSample(
                this L200XSamplingConfigurationModel config) {

            double secondsExecuting;

            // When the instrument sleeps, the active time is the average acquisition time, plus
            // 1.5 s if the bio block runs, plus 1 s of shutdown. For example, 100 measurements
            // with no PSD output give 100 × 0.0201 + 0.36 = 2.37 s, so 3.37 s without the bio
            // block.
            if (config.Will200XSleepBetweenSamples()) {
                secondsExecuting = L200XFirmwareConstants.GetSecondsToAquireMeasurementAverage(config.MeasurementsPerAverage,
                                                                                               config.PSDModel,
                                                                                               config.TransmitData,
                                                                                               config.SavePSDFiles);
                secondsExecuting += config.WillBioBlockRunBetweenSamples() ? L200XFirmwareConstants.BioBlockActualOperatingSeconds : 0;
                secondsExecuting += L200XFirmwareConstants.ShutDownTime_sec;
            } else {
                // Without sleep the instrument stays powered for the whole SampleInterval.
                secondsExecuting = config.SampleInterval;
            }

            return secondsExecuting;
        }

        /// <summary>
        /// Warm-up only counts when the instrument sleeps; an instrument that stays powered needs
        /// none between samples, so 0 is returned.
        /// </summary>
        public static double GetSecondsWarmingUpBeforeSamples(this L200XSamplingConfigurationModel config) {
            if (config.Will200XSleepBetweenSamples()) {
                return GetRequiredWarmupTimeBeforeSamples(config);
            } else {
                return 0;
            }
        }

        public static double GetSecondsSleepingBetweenSamples(this L200XSamplingConfigurationModel config) {
            double sleepSeconds = 0;
            if (config.Will200XSleepBetweenSamples()) {
                // Sleep is what remains of the interval after warm-up and execution: for
                // SampleInterval 10, warm-up 2 and execution 3.37 the result is 4.63 s. The result
                // stays 0 when the instrument does not sleep.
                sleepSeconds = config.SampleInterval - config.GetSecondsWarmingUpBeforeSamples();
                sleepSeconds -= config.GetSecondsExecutingSample();
            }
            return sleepSeconds;
        }

        /// <summary>
        /// The external sensor is powered for every part of the interval except sleep. That is
        /// warm-up plus execution when sleeping, and the whole SampleInterval otherwise; the result
        /// is 0 when ExternalSensorPowerEnabled is false.
        /// </summary>
        public static double GetSecondsRunningExternalSensor(this L200XSamplingConfigurationModel config) {
            double secondsRunning = 0;
            if (config.ExternalSensorPowerEnabled) {
                if (config.Will200XSleepBetweenSamples()) {
                    secondsRunning = config.SampleInterval - config.GetSecondsSleepingBetweenSamples();
                } else {
                    secondsRunning = config.SampleInterval;
                }
            }
            return secondsRunning;
        }

        /// <summary>
        /// Idle time left in one interval after averaging, e.g. SampleInterval 10 with 2.37 s
        /// averaging gives 7.63 s. The result goes negative when averaging takes longer than
        /// SampleInterval, which makes the sleep and bio block checks fail.
        /// </summary>
        public static double GetSecondsBetweenSamples(this L200XSamplingConfigurationModel config) {
            double accumulationTime_sec = L200XFirmwareConstants.GetSecondsToAquireMeasurementAverage(config.MeasurementsPerAverage,
                                                                                config.PSDModel,
                                                                                config.TransmitData,
                                                                                config.SavePSDFiles);
            return config.SampleInterval - accumulationTime_sec;
        }

        /// <summary>
        /// The instrument sleeps only if idle time minus warm-up, and minus 1.5 s when the bio
        /// block runs, is strictly greater than MinimumSecondsForSleep (1 s). With 7.63 s idle and
        /// 2 s warm-up the margin is 5.63 s, so it sleeps.
        /// </summary>
        public static bool Will200XSleepBetweenSamples(this L200XSamplingConfigurationModel config) {
            double idleTime_sec = config.GetSecondsBetweenSamples();
            double warmupTime_sec = config.GetRequiredWarmupTimeBeforeSamples();
            double sleepTime_sec = idleTime_sec - warmupTime_sec;

            if (config.WillBioBlockRunBetweenSamples()) {
                sleepTime_sec -= L200XFirmwareConstants.BioBlockActualOperatingSeconds;
            }

            return sleepTime_sec > L200XFirmwareConstants.MinimumSecondsForSleep;
        }


        #region Bio Block Settings
        /// <summary>
        /// The bio block runs only when BioBlock is set and the idle gap is at least
        /// BioBlockClosureMinimumSeconds (10 s, inclusive). With BioBlock off the gap stays 0, so
        /// the check fails.
        /// </summary>
        public static bool WillBioBlockRunBetweenSamples(this L200XSamplingConfigurationModel config) {
            double sleepSeconds = 0;
            if (config.BioBlock) {
                sleepSeconds = config.GetSecondsBetweenSamples();
            }

            return sleepSeconds >= L200XFirmwareConstants.BioBlockClosureMinimumSeconds;
        }

        /// <summary>
        /// Fixed 2 s, plus ExternalSensorWarmup when external sensor power is enabled, plus 3 s
        /// when the bio block will run. It reaches only WillBioBlockRunBetweenSamples and
        /// GetSecondsBetweenSamples, so these calls never loop back into the sleep check.
        /// </summary>
        private static double GetRequiredWarmupTimeBeforeSamples(this L200XSamplingConfigurationModel config) {
            double warmupTime = L200XFirmwareConstants.FixedWarmUpTime_sec;
            if (config.ExternalSensorPowerEnabled) {
                warmupTime += config.ExternalSensorWarmup;
            }
            if (config.WillBioBlockRunBetweenSamples()) {
                warmupTime += L200XFirmwareConstants.BioBlockWarmupSeconds;
            }
            return warmupTime;
        }
        #endregion


        /// <summary>
        /// Burst counterpart of the sample warm-up: 0 unless the instrument sleeps between bursts.
        /// </summary>
        public static double GetSecondsWarmingUpBeforeBursts(this L200XSamplingConfigurationModel config) {
            if (config.Will200XSleepBetweenBursts()) {
                return GetRequiredWarmupTimeBeforeBursts(config);
            } else {
                return 0;
            }
        }

        /// <summary>
        /// Sleep between bursts is the burst gap less burst warm-up and, when the bio block runs,
        /// 1.5 s. No execution or shutdown time is taken off here. The result stays 0 when the
        /// instrument does not sleep.
        /// </summary>
        public static double GetSecondsSleepingBetweenBursts(this L200XSamplingConfigurationModel config) {
            double sleepSeconds = 0;
            if (config.Will200XSleepBetweenBursts()) {
                double samplingTime_sec = config.GetSecondsBetweenBurstSamples();
                sleepSeconds = samplingTime_sec - config.GetSecondsWarmingUpBeforeBursts();
                sleepSeconds -= config.WillBioBlockRunBetweenBursts() ? L200XFirmwareConstants.BioBlockActualOperatingSeconds : 0;
            }
            return sleepSeconds;
        }

        /// <summary>
        /// Gap between the end of one burst and the start of the next. A burst spans
        /// (SamplesPerBurst − 1) full intervals plus one averaging time, because the idle part of
        /// its last interval is added back. For example, BurstInterval 100, SampleInterval 10,
        /// SamplesPerBurst 5 and 2.37 s averaging give 100 − (50 − 7.63) = 57.63 s.
        /// </summary>
        public static double GetSecondsBetweenBurstSamples(this L200XSamplingConfigurationModel config) {
            double sampleIntervals_sec = config.SampleInterval * config.SamplesPerBurst;
            sampleIntervals_sec -= config.GetSecondsBetweenSamples();

            return config.BurstInterval - sampleIntervals_sec;
        }

        /// <summary>
        /// Same margin rule as between samples, applied to the burst gap with burst warm-up and the
        /// burst bio block check. In the example, 57.63 − 2 = 55.63 &gt; 1, so it sleeps.
        /// </summary>
        public static bool Will200XSleepBetweenBursts(this L200XSamplingConfigurationModel config) {
            double idleTime_sec = config.GetSecondsBetweenBurstSamples();
            double warmupTime_sec = config.GetRequiredWarmupTimeBeforeBursts();
            double sleepTime_sec = idleTime_sec - warmupTime_sec;

            if (config.WillBioBlockRunBetweenBursts()) {
                sleepTime_sec -= L200XFirmwareConstants.BioBlockActualOperatingSeconds;
            }

            return sleepTime_sec > L200XFirmwareConstants.MinimumSecondsForSleep;
        }


        #region Bio Block Settings
        /// <summary>
        /// Needs BioBlock set and a burst gap of at least 10 s.
        /// </summary>
        public static bool WillBioBlockRunBetweenBursts(this L200XSamplingConfigurationModel config) {
            double sleepSeconds = 0;
            if (config.BioBlock) {
                sleepSeconds = config.GetSecondsBetweenBurstSamples();
            }

            return sleepSeconds >= L200XFirmwareConstants.BioBlockClosureMinimumSeconds;
        }

        /// <summary>
        /// Same warm-up sum as before samples, but the bio block term follows
        /// WillBioBlockRunBetweenBursts.
        /// </summary>
        private static double GetRequiredWarmupTimeBeforeBursts(this L200XSamplingConfigurationModel config) {
            double warmupTime = L200XFirmwareConstants.FixedWarmUpTime_sec;
            if (config.ExternalSensorPowerEnabled) {
                warmupTime += config.ExternalSensorWarmup;
            }
            if (config.WillBioBlockRunBetweenBursts()) {
                warmupTime += L200XFirmwareConstants.BioBlockWarmupSeconds;
            }
            return warmupTime;
        }
        #endregion
    }
}
