using L200XLibrary.Models;

namespace L200XLibrary.Utilities {
    /// <summary>
    /// Estimates how long a battery pack runs a sampling configuration, from the time the
    /// instrument spends executing, warming up, sleeping and powering the external sensor in each
    /// sample (and burst) cycle, and from each pack's capacity and each state's draw.
    /// The small pack holds alkaline cells, the large (and deep) pack NiMH cells.
    /// </summary>
    public class BatteryLifeCalculator {
        public const double SmallBatteryCapacity_Wh = 40;
        public const double LargeBatteryCapacity_Wh = 220;
        public const double ExecutingPower_W = 3.0;
        public const double WarmingUpPower_W = 1.5;
        public const double SleepingPower_W = 0.005;
        public const double ExternalSensorPower_W = 1.0;
        public const double DefaultAlkalineDeratingFactor = 0.8;
        public const double DefaultNiMHDeratingFactor = 0.85;

        /// <summary>
        /// Fraction (0 to 1) of the alkaline pack's capacity that can be used.
        /// </summary>
        public double AlkalineDeratingFactor { get; set; } = DefaultAlkalineDeratingFactor;

        /// <summary>
        /// Fraction (0 to 1) of the NiMH pack's capacity that can be used.
        /// </summary>
        public double NiMHDeratingFactor { get; set; } = DefaultNiMHDeratingFactor;

        public double GetSmallBatteryRuntimeHours(L200XSamplingConfigurationModel config) {
            return SmallBatteryCapacity_Wh * AlkalineDeratingFactor / GetAveragePower_W(config);
        }

        public double GetLargeBatteryRuntimeHours(L200XSamplingConfigurationModel config) {
            return LargeBatteryCapacity_Wh * NiMHDeratingFactor / GetAveragePower_W(config);
        }

        /// <summary>
        /// Energy of one cycle divided by its length: one sample interval in fixed-rate mode; in
        /// burst mode one burst interval, made of the burst's samples (the last one ending after
        /// its acquisition) and the gap up to the next burst.
        /// </summary>
        private static double GetAveragePower_W(L200XSamplingConfigurationModel config) {
            double sampleEnergy_J = config.GetSecondsExecutingSample() * ExecutingPower_W
                                    + config.GetSecondsWarmingUpBeforeSamples() * WarmingUpPower_W
                                    + config.GetSecondsSleepingBetweenSamples() * SleepingPower_W
                                    + config.GetSecondsRunningExternalSensor() * ExternalSensorPower_W;
            if (config.SampleMode != SamplingModeType.Burst) {
                return sampleEnergy_J / config.SampleInterval;
            }

            double lastSampleAcquiring_sec = config.SampleInterval - config.GetSecondsBetweenSamples();
            double gap_sec = config.GetSecondsBetweenBurstSamples();
            double gapWarmingUp_sec = config.GetSecondsWarmingUpBeforeBursts();
            double gapSleeping_sec = config.GetSecondsSleepingBetweenBursts();
            double gapAwake_sec = gap_sec - gapWarmingUp_sec - gapSleeping_sec;

            double burstEnergy_J = (config.SamplesPerBurst - 1) * sampleEnergy_J
                                   + (lastSampleAcquiring_sec + gapAwake_sec) * ExecutingPower_W
                                   + gapWarmingUp_sec * WarmingUpPower_W
                                   + gapSleeping_sec * SleepingPower_W;
            if (config.ExternalSensorPowerEnabled) {
                burstEnergy_J += (lastSampleAcquiring_sec + gap_sec - gapSleeping_sec) * ExternalSensorPower_W;
            }
            return burstEnergy_J / config.BurstInterval;
        }
    }
}
