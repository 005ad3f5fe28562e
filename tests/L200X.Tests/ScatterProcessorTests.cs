using System;
using System.Linq;
using L200XLibrary.Implementations;
using L200XLibrary.Models;
using Xunit;

namespace L200X.Tests
{
    public class ScatterProcessorTests
    {
        private readonly ScatterProcessor processor = new ScatterProcessor();

        [Fact]
        public void OpticalQuantitiesMatchHandWorkedValues()
        {
            var background = new L200XBackgroundScatterModel { TransmittedPower = 500, ReferencePower = 1000 };
            var data = new L200XRawDataModel { TransmittedPower = 300, ReferencePower = 1200 };
            background.DetectorCounts[3] = 40;
            data.DetectorCounts[3] = 100;
            double[] dcal = Enumerable.Repeat(2.0, 36).ToArray();

            // (300/1200) / (500/1000) = 0.5; -ln(0.5) / 0.025 m = 27.726 per metre.
            Assert.Equal(0.5, processor.ComputeOpticalTransmission(data, background), 12);
            Assert.Equal(27.7259, processor.ComputeBeamAttenuation(data, background, 0.025), 4);
            // (100 / 0.5 - 40 * 1200/1000) * 2 = 304; then * (1000/1200) / 2 = 126.667.
            double[] corrected = processor.CorrectScatter(data, background, dcal);
            Assert.Equal(304, corrected[3], 9);
            Assert.Equal(126.6667, processor.ApplyConcentrationCalibration(corrected, 2, 1000, 1200)[3], 4);
        }

        [Theory]
        [InlineData(ParticleInversionType.Spherical, 50)]
        [InlineData(ParticleInversionType.IrregularShape, 150)]
        public void ScatterOfOneSizeBinInvertsToThatBin(ParticleInversionType model, int iterations)
        {
            double[,] kernel = ScatterProcessor.Kernel(model);
            double[] scatter = Enumerable.Range(0, 36).Select(ring => 3.0 * kernel[ring, 20]).ToArray();

            double[] psd = processor.InvertCorrectedScatterToPSD(scatter, model, iterations);

            Assert.All(psd, v => Assert.True(v >= 0));
            Assert.Equal(20, Array.IndexOf(psd, psd.Max()));
            Assert.InRange(psd.Sum(), 2.7, 3.3);
            double[] oneBin = new double[36];
            oneBin[20] = 5;
            Assert.Equal(processor.GetMedianSizeBins()[20], processor.ComputeMeanSize(oneBin), 9);
        }
    }
}
