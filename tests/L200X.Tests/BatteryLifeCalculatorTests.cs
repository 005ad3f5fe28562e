/*
 * Checks how BatteryLifeCalculator orders runtimes for schedules that do and do not sleep, and how
 * each derating factor affects its own battery. A fixed rate of 2 s stays awake, 60 s sleeps
 * between samples, and bursts of 5 samples every 600 s sleep between bursts. Each factor is halved
 * in turn to show that it scales only the runtime of its own battery.
 */
using L200XLibrary;
using L200XLibrary.Models;
using L200XLibrary.Utilities;
using Xunit;

namespace L200X.Tests
{
    public class BatteryLifeCalculatorTests
    {
        /// <summary>
        /// The burst defaults of 1 only matter for Burst mode; every schedule averages 32
        /// measurements and transmits no data.
        /// </summary>
        private static L200XSamplingConfigurationModel Schedule(SamplingModeType mode, ushort sampleInterval, ushort samplesPerBurst = 1, ushort burstInterval = 1) =>
            new L200XSamplingConfigurationModel
            {
                SampleMode = mode,
                MeasurementsPerAverage = 32,
                SampleInterval = sampleInterval,
                SamplesPerBurst = samplesPerBurst,
                BurstInterval = burstInterval,
                PSDModel = ParticleInversionType.Spherical,
                TransmitData = TransmittedDataType.None
            };

        [Fact]
        public void SleepingSchedulesLastLongerAndDeratingShortensThem()
        {
            var calculator = new BatteryLifeCalculator();
            var awake = Schedule(SamplingModeType.FixedRate, 2);
            var sleeping = Schedule(SamplingModeType.FixedRate, 60);
            var burst = Schedule(SamplingModeType.Burst, 2, 5, 600);
            Assert.False(awake.Will200XSleepBetweenSamples());
            Assert.True(sleeping.Will200XSleepBetweenSamples());
            Assert.True(burst.Will200XSleepBetweenBursts());

            double awakeSmall = calculator.GetSmallBatteryRuntimeHours(awake);
            double sleepingSmall = calculator.GetSmallBatteryRuntimeHours(sleeping);
            // Sleeping must give more than ten times the small-battery runtime of the awake
            // schedule.
            Assert.True(sleepingSmall > 10 * awakeSmall);
            Assert.True(calculator.GetSmallBatteryRuntimeHours(burst) > awakeSmall);
            Assert.True(calculator.GetLargeBatteryRuntimeHours(sleeping) > calculator.GetLargeBatteryRuntimeHours(awake));

            double sleepingLarge = calculator.GetLargeBatteryRuntimeHours(sleeping);
            // Halving the alkaline factor must halve the small-battery runtime and leave the
            // large-battery runtime unchanged, to six places.
            calculator.AlkalineDeratingFactor /= 2;
            Assert.Equal(sleepingSmall / 2, calculator.GetSmallBatteryRuntimeHours(sleeping), 6);
            Assert.Equal(sleepingLarge, calculator.GetLargeBatteryRuntimeHours(sleeping), 6);
            calculator.NiMHDeratingFactor /= 2;
            // Halving the NiMH factor then halves the large-battery runtime as well.
            Assert.Equal(sleepingLarge / 2, calculator.GetLargeBatteryRuntimeHours(sleeping), 6);
        }
    }
}
