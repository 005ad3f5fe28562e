/*
 * Checks ScatterProcessor's transmission, beam attenuation, scatter correction and concentration
 * calibration against hand-worked numbers. It checks both PSD inversions by which way the size
 * moves and by the mean size of a single bin.
 */
using System;
using System.Linq;
using L200XLibrary.Implementations;
using L200XLibrary.Interfaces;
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
        public void ScatterOnOuterRingsInvertsToFinerParticlesThanScatterOnInnerRings(ParticleInversionType model, int iterations)
        {
            IScatterProcessor scatterProcessor = processor;
            // The signal decays outward from ring 0. Its reverse puts the signal on the outer
            // rings, which must invert to a mean size less than a quarter of the inner-ring
            // result.
            double[] inner = Enumerable.Range(0, 36).Select(ring => 100 * Math.Exp(-ring / 4.0)).ToArray();
            double[] outer = inner.Reverse().ToArray();

            double[] coarse = scatterProcessor.InvertCorrectedScatterToPSD(inner, model, iterations);
            double[] fine = scatterProcessor.InvertCorrectedScatterToPSD(outer, model, iterations);

            Assert.All(coarse.Concat(fine), v => Assert.True(v >= 0));
            Assert.True(scatterProcessor.ComputeMeanSize(coarse) > 4 * scatterProcessor.ComputeMeanSize(fine));
            double[] oneBin = new double[36];
            oneBin[20] = 5;
            // With a single nonzero bin, the mean size equals that bin's median size, whatever the
            // bin's weight.
            Assert.Equal(scatterProcessor.GetMedianSizeBins()[20], scatterProcessor.ComputeMeanSize(oneBin), 9);
        }
    }
}
