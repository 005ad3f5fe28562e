using AlvaLix;

namespace L200XLibrary
{
    /// <summary>
    /// Undefined and AUV use explicit values 7 and 8, so values 5 and 6 are unnamed; casting those
    /// integers yields no named member.
    /// </summary>
    public enum EndcapConfigurationType { DigitalAnalogInput, DualAnalogInput, DualAnalogOutput, SettlingColumn, TripleAnalogInput, Undefined = 7, AUV = 8 };
    public enum ParticleInversionType { Spherical, IrregularShape };
    public enum SamplingModeType { FixedRate, Burst, Undefined = 99 };
    public enum StartConditionType { Depth = 1, Time = 2, Switch = 3, Digital = 4, Delay = 5, Undefined = 99 };
    /// <summary>
    /// Stop and start conditions share codes 1 to 4, but 5 means Delay when starting and
    /// SampleNumber when stopping.
    /// </summary>
    public enum StopConditionType { Depth = 1, Time = 2, Switch = 3, Digital = 4, SampleNumber = 5, MaxMemBatt = 6, Command = 7, Undefined = 99 };

}
