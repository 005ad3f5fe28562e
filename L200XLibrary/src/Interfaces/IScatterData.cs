/*
 * The raw data model and the background model both take this shape: per-ring detector counts plus
 * transmitted and reference power.
 */
namespace L200XLibrary.Interfaces
{
    public interface IScatterData
    {
        double[] DetectorCounts { get; set; }
        double TransmittedPower { get; set; }
        double ReferencePower { get; set; }
     
    }
}
