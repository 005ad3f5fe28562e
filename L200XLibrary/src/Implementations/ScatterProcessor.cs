using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System;
using System.Linq;
using System.Numerics;

namespace L200XLibrary.Implementations
{
    /// <summary>
    /// Turns ring scatter into corrected scatter, optical quantities and volume size distributions.
    /// The ring geometry, the size bins and both kernels are derived once, in the static fields
    /// below, and shared by every instance.
    /// </summary>
    public class ScatterProcessor : IScatterProcessor
    {
        // Geometry and size bins. One ring per size bin (L200XConfigurationSettings.NumberOfRings).
        // - Size bins: log-spaced so every bin has the same relative width, tiling 1 um to 500 um,
        //   the range the program's size-distribution axis labels (bin 1 "1" ... bin 36 "500").
        // - Light: a red laser, 670 nm in air, scattering in water (n = 1.33), so inside the water
        //   the wavelength is 0.670 / 1.33 um; all angles are angles in water.
        // - Rings: log-spaced with the bins' ratio, placed so that ring j is centred where bin
        //   (last - j) puts most of its diffracted light. For log-spaced rings the Airy pattern
        //   gives power per ln(angle) proportional to J1(k a theta)^2, largest at k a theta = 1.84,
        //   so each ring looks mainly at one size bin and the kernel is close to diagonal. With these
        //   values the rings span about 0.04 to 15 degrees.
        private const double SmallestSize_um = 1.0;
        private const double LargestSize_um = 500.0;
        private const double Wavelength_um = 0.670 / 1.33;
        private const double AiryPeak = 1.84;
        // Particles: mineral grains (refractive index 1.55, slightly absorbing) in water.
        private static readonly Complex RelativeIndex = new Complex(1.55, 0.001) / 1.33;
        // Irregular grains: modelled by Fraunhofer diffraction of their mean projected area. For
        // randomly oriented convex grains that area is a quarter of the surface (Cauchy), and a
        // grain of sphericity psi has 1/psi the surface of its volume-equivalent sphere; natural
        // grains have psi near 0.75.
        private const double Sphericity = 0.75;

        private static readonly int Count = L200XConfigurationSettings.NumberOfRings;
        private static readonly double BinRatio = Math.Pow(LargestSize_um / SmallestSize_um, 1.0 / Count);
        private static readonly double[] LowerBins = Enumerable.Range(0, Count).Select(i => SmallestSize_um * Math.Pow(BinRatio, i)).ToArray();
        private static readonly double[] UpperBins = LowerBins.Select(x => x * BinRatio).ToArray();
        private static readonly double[] MedianBins = LowerBins.Select(x => x * Math.Sqrt(BinRatio)).ToArray();
        private static readonly double WaveNumber = 2 * Math.PI / Wavelength_um;
        // Ring j's centre belongs to bin (Count - 1 - j): theta = 1.84 / (k d / 2).
        private static readonly double[] CenterAngles = Enumerable.Range(0, Count).Select(j => AiryPeak / (WaveNumber * MedianBins[Count - 1 - j] / 2)).ToArray();
        private static readonly double[] EdgeAngles = Enumerable.Range(0, Count + 1).Select(j => CenterAngles[0] * Math.Pow(BinRatio, j - 0.5)).ToArray();
        private static readonly double[] SolidAngles = Enumerable.Range(0, Count).Select(j => 2 * Math.PI * (Math.Cos(EdgeAngles[j]) - Math.Cos(EdgeAngles[j + 1]))).ToArray();

        // Kernels: K[ring, bin] is the fraction of the beam's power that 1 ul/l of particles in the
        // bin scatters onto the ring per metre of path. Each bin is averaged over SubSizes sizes
        // carrying equal volume, which also smooths the single-size ripples.
        private const int SubSizes = 8;
        private const int SubAngles = 8;
        private static readonly Lazy<double[,]> SphericalKernel = new Lazy<double[,]>(() => ComputeKernel(MieRingCrossSections));
        private static readonly Lazy<double[,]> IrregularKernel = new Lazy<double[,]>(() => ComputeKernel(FraunhoferRingCrossSections));

        public double[] InvertRawToPSD(IScatterData data, IScatterData userBackground, IScatterData factoryBackground, double[] dcal, ulong VCC, ParticleInversionType inversionModel, int iterations)
        {
            double[] cscat = CorrectScatter(data, userBackground, dcal);
            cscat = ApplyConcentrationCalibration(cscat, VCC, factoryBackground.ReferencePower, data.ReferencePower);
            return InvertCorrectedScatterToPSD(cscat, inversionModel, iterations);
        }

        /// <summary>
        /// Multiplicative (Richardson-Lucy) iteration: each step scales every bin by how well the
        /// model explains the rings that bin scatters onto, so the distribution stays non-negative.
        /// Negative scatter is read as zero.
        /// </summary>
        public double[] InvertCorrectedScatterToPSD(double[] cscat, ParticleInversionType inversionModel, int iterations)
        {
            double[,] kernel = Kernel(inversionModel);
            double[] scatter = cscat.Select(x => Math.Max(x, 0.0)).ToArray();
            double[] columnSums = new double[Count];
            for (int j = 0; j < Count; j++)
            {
                for (int i = 0; i < Count; i++)
                {
                    columnSums[i] += kernel[j, i];
                }
            }

            double start = scatter.Sum() / columnSums.Sum();
            double[] psd = Enumerable.Repeat(start, Count).ToArray();
            double[] ratio = new double[Count];
            for (int n = 0; n < iterations; n++)
            {
                for (int j = 0; j < Count; j++)
                {
                    double model = 0;
                    for (int i = 0; i < Count; i++)
                    {
                        model += kernel[j, i] * psd[i];
                    }
                    ratio[j] = model > 0 ? scatter[j] / model : 0;
                }

                for (int i = 0; i < Count; i++)
                {
                    double update = 0;
                    for (int j = 0; j < Count; j++)
                    {
                        update += kernel[j, i] * ratio[j];
                    }
                    psd[i] *= update / columnSums[i];
                }
            }

            return psd;
        }

        /// <summary>
        /// Scatter from particles is dimmed by the same transmission as the beam, so the data are
        /// divided by it; the background is scaled by the change in laser reference, then each ring
        /// is multiplied by its DCAL factor.
        /// </summary>
        public double[] CorrectScatter(IScatterData data, IScatterData userBackground, double[] dcal)
        {
            double tau = ComputeOpticalTransmission(data, userBackground);
            double laserChange = data.ReferencePower / userBackground.ReferencePower;
            return data.DetectorCounts
                .Select((counts, j) => (counts / tau - userBackground.DetectorCounts[j] * laserChange) * dcal[j])
                .ToArray();
        }

        /// <summary>
        /// VCC is the instrument's ring counts per unit of kernel (fraction of power per metre per
        /// ul/l) at the factory laser reference. Scatter grows with laser power, so it is first
        /// brought back to the factory reference.
        /// </summary>
        public double[] ApplyConcentrationCalibration(double[] rawScatter, ulong VCC, double factory_LRef, double data_LRef)
        {
            return rawScatter.Select(x => x * (factory_LRef / data_LRef) / VCC).ToArray();
        }

        /// <summary>
        /// Volume scattering function: scattered power per unit of laser reference, per metre of
        /// path and per steradian of the ring. It is not calibrated in absolute units.
        /// </summary>
        public double[] ComputeVSF(double[] rawScatter, double data_LRef, double pathlength_meters)
        {
            return rawScatter.Select((x, j) => x / (data_LRef * pathlength_meters * SolidAngles[j])).ToArray();
        }

        public double[] GetDetectorEdgeScatteringAngles_Radians()
        {
            return (double[])EdgeAngles.Clone();
        }

        public double[] GetDetectorCenterScatteringAngles_Radians()
        {
            return (double[])CenterAngles.Clone();
        }

        /// <summary>
        /// The transmitted power relative to the laser reference, as a fraction of the same ratio
        /// in the background (clean water).
        /// </summary>
        public double ComputeOpticalTransmission(IScatterData data, IScatterData background)
        {
            return (data.TransmittedPower / data.ReferencePower) / (background.TransmittedPower / background.ReferencePower);
        }

        public double ComputeBeamAttenuation(IScatterData data, IScatterData background, double pathlength)
        {
            return ComputeBeamAttenuation(ComputeOpticalTransmission(data, background), pathlength);
        }

        /// <summary>
        /// Beer-Lambert: tau = exp(-c L).
        /// </summary>
        public double ComputeBeamAttenuation(double tau, double pathlength)
        {
            return -Math.Log(tau) / pathlength;
        }

        /// <summary>
        /// Volume-weighted mean of the bins' median sizes; an empty distribution gives 0.
        /// </summary>
        public double ComputeMeanSize(double[] psd)
        {
            double total = psd.Sum();
            return total > 0 ? psd.Select((v, i) => v * MedianBins[i]).Sum() / total : 0;
        }

        public double[] GetUpperSizeBins()
        {
            return (double[])UpperBins.Clone();
        }

        public double[] GetLowerSizeBins()
        {
            return (double[])LowerBins.Clone();
        }

        public double[] GetMedianSizeBins()
        {
            return (double[])MedianBins.Clone();
        }

        private static double[,] Kernel(ParticleInversionType inversionModel)
        {
            return inversionModel == ParticleInversionType.IrregularShape ? IrregularKernel.Value : SphericalKernel.Value;
        }

        private static double[,] ComputeKernel(Func<double, double[]> ringCrossSections)
        {
            double[,] kernel = new double[Count, Count];
            for (int i = 0; i < Count; i++)
            {
                for (int s = 0; s < SubSizes; s++)
                {
                    double diameter = LowerBins[i] * Math.Pow(BinRatio, (s + 0.5) / SubSizes);
                    // 1 ul/l is a volume fraction of 1e-6; per um^3 of water that is this many
                    // particles, and cross-sections in um^2 per um of path become per metre (1e6).
                    double particlesPerUm3 = 1e-6 / (Math.PI * Math.Pow(diameter, 3) / 6);
                    double[] crossSections = ringCrossSections(diameter);
                    for (int j = 0; j < Count; j++)
                    {
                        kernel[j, i] += particlesPerUm3 * crossSections[j] * 1e6 / SubSizes;
                    }
                }
            }
            return kernel;
        }

        /// <summary>
        /// Irregular-shape model: Fraunhofer diffraction by a disc of the grain's mean projected area
        /// (diameter d / sqrt(psi)). The Airy pattern's power inside angle theta is
        /// pi a^2 (1 - J0(u)^2 - J1(u)^2) with u = k a sin(theta) (Rayleigh), so each ring's share
        /// is exact without sampling angles.
        /// </summary>
        private static double[] FraunhoferRingCrossSections(double diameter)
        {
            double a = diameter / Math.Sqrt(Sphericity) / 2;
            double[] outside = EdgeAngles.Select(theta =>
            {
                double u = WaveNumber * a * Math.Sin(theta);
                return Math.PI * a * a * (Math.Pow(Bessel(0, u), 2) + Math.Pow(Bessel(1, u), 2));
            }).ToArray();
            return Enumerable.Range(0, Count).Select(j => outside[j] - outside[j + 1]).ToArray();
        }

        /// <summary>
        /// Bessel function of the first kind, J_n(u) = (1/2pi) integral over a period of
        /// cos(n t - u sin t); the trapezoid rule on a full period converges once it has more
        /// points than u.
        /// </summary>
        private static double Bessel(int order, double u)
        {
            int points = (int)u + 32;
            double sum = 0;
            for (int p = 0; p < points; p++)
            {
                double t = 2 * Math.PI * p / points;
                sum += Math.Cos(order * t - u * Math.Sin(t));
            }
            return sum / points;
        }

        /// <summary>
        /// Spherical model: Mie theory (the Bohren-Huffman series) for a homogeneous sphere. The
        /// differential cross-section (|S1|^2 + |S2|^2) / 2k^2 is integrated over each ring with
        /// SubAngles midpoints in ln(theta), dOmega = 2 pi sin(theta) theta dln(theta).
        /// </summary>
        private static double[] MieRingCrossSections(double diameter)
        {
            double x = WaveNumber * diameter / 2;
            double step = Math.Log(BinRatio) / SubAngles;
            double[] angles = Enumerable.Range(0, Count * SubAngles).Select(p => EdgeAngles[0] * Math.Exp((p + 0.5) * step)).ToArray();
            double[] mu = angles.Select(Math.Cos).ToArray();
            // Real and imaginary parts of the amplitudes S1 and S2, kept apart for speed.
            double[] s1Re = new double[angles.Length], s1Im = new double[angles.Length];
            double[] s2Re = new double[angles.Length], s2Im = new double[angles.Length];
            double[] piPrevious = new double[angles.Length];
            double[] piCurrent = Enumerable.Repeat(1.0, angles.Length).ToArray();

            // Logarithmic derivative D_n(mx), by downward recurrence for stability.
            int terms = (int)(x + 4 * Math.Pow(x, 1.0 / 3) + 2);
            Complex y = RelativeIndex * x;
            int start = Math.Max(terms, (int)Complex.Abs(y)) + 15;
            Complex[] d = new Complex[start + 1];
            for (int n = start; n > 0; n--)
            {
                d[n - 1] = n / y - 1 / (d[n] + n / y);
            }

            double psi0 = Math.Cos(x), psi1 = Math.Sin(x);
            double chi0 = -Math.Sin(x), chi1 = Math.Cos(x);
            Complex xi1 = new Complex(psi1, -chi1);
            for (int n = 1; n <= terms; n++)
            {
                double psi = (2 * n - 1) / x * psi1 - psi0;
                double chi = (2 * n - 1) / x * chi1 - chi0;
                Complex xi = new Complex(psi, -chi);
                Complex da = d[n] / RelativeIndex + n / x;
                Complex db = d[n] * RelativeIndex + n / x;
                double fn = (2.0 * n + 1) / (n * (n + 1.0));
                Complex an = fn * (da * psi - psi1) / (da * xi - xi1);
                Complex bn = fn * (db * psi - psi1) / (db * xi - xi1);
                double anRe = an.Real, anIm = an.Imaginary, bnRe = bn.Real, bnIm = bn.Imaginary;
                for (int p = 0; p < angles.Length; p++)
                {
                    double pi = piCurrent[p];
                    double tau = n * mu[p] * pi - (n + 1) * piPrevious[p];
                    s1Re[p] += anRe * pi + bnRe * tau;
                    s1Im[p] += anIm * pi + bnIm * tau;
                    s2Re[p] += anRe * tau + bnRe * pi;
                    s2Im[p] += anIm * tau + bnIm * pi;
                    piCurrent[p] = ((2 * n + 1) * mu[p] * pi - (n + 1) * piPrevious[p]) / n;
                    piPrevious[p] = pi;
                }
                psi0 = psi1;
                psi1 = psi;
                chi0 = chi1;
                chi1 = chi;
                xi1 = new Complex(psi1, -chi1);
            }

            double[] rings = new double[Count];
            for (int p = 0; p < angles.Length; p++)
            {
                double dCdOmega = (s1Re[p] * s1Re[p] + s1Im[p] * s1Im[p] + s2Re[p] * s2Re[p] + s2Im[p] * s2Im[p]) / (2 * WaveNumber * WaveNumber);
                rings[p / SubAngles] += dCdOmega * 2 * Math.PI * Math.Sin(angles[p]) * angles[p] * step;
            }
            return rings;
        }
    }
}
