/*
 * Turns scatter data into derived results. These include corrected scatter, PSD inversions, VSF,
 * optical transmission, beam attenuation and mean size, along with the detector angles and size
 * bins that go with them.
 */
namespace L200XLibrary.Interfaces
{
    using L200XLibrary.Models;

    public interface IScatterProcessor
    {
        double[] InvertRawToPSD(IScatterData data, IScatterData userBackground, IScatterData factoryBackground, double[] dcal, ulong VCC, ParticleInversionType inversionModel, int iterations);
        double[] InvertCorrectedScatterToPSD(double[] cscat, ParticleInversionType inversionModel, int iterations);
        double[] CorrectScatter(IScatterData data, IScatterData userBackground, double[] dcal);
        double[] ApplyConcentrationCalibration(double[] rawScatter, ulong VCC, double factory_LRef, double data_LRef);
        double[] ComputeVSF(double[] rawScatter, double data_LRef, double pathlength_meters);
        /// <summary>
        /// Angles are in radians, given either at detector edges or at detector centres.
        /// </summary>
        double[] GetDetectorEdgeScatteringAngles_Radians();
        double[] GetDetectorCenterScatteringAngles_Radians();
        double ComputeOpticalTransmission(IScatterData data, IScatterData background);
        /// <summary>
        /// There are two overloads: one works from data and background records, the other from a
        /// tau already computed.
        /// </summary>
        double ComputeBeamAttenuation(IScatterData data, IScatterData background, double pathlength);
        double ComputeBeamAttenuation(double tau, double pathlength);
        double ComputeMeanSize(double[] psd);
        double[] GetUpperSizeBins();
        double[] GetLowerSizeBins();
        double[] GetMedianSizeBins();

    }
}
