namespace L200XLibrary.Models
{
    /// <summary>
    /// Sampling mode types for L200X
    /// </summary>
    public enum SamplingModeType
    {
        /// <summary>
        /// Undefined is 99 so it cannot collide with a valid mode code.
        /// </summary>
        FixedRate, Burst, Undefined = 99
    }

    /// <summary>
    /// Start condition types for L200X
    /// </summary>
    public enum StartConditionType
    {
        /// <summary>
        /// Numbers start at 1 and are the codes sent to the instrument; renumbering changes what
        /// the device is told.
        /// </summary>
        Depth = 1, Time = 2, Switch = 3, Digital = 4, Delay = 5, Undefined = 99
    }

    /// <summary>
    /// Conditions for stopping sampling
    /// </summary>
    public enum StopConditionType
    {
        /// <summary>
        /// Values are instrument codes; 99 marks an unknown or unset condition.
        /// </summary>
        Depth = 1, Time = 2, Switch = 3, Digital = 4, SampleNumber = 5, MaxMemBatt = 6, Command = 7, Undefined = 99
    }

    /// <summary>
    /// These are the types that can be transmitted with TDT command (in the terminal)
    /// </summary>
    public enum TransmittedDataType
    {
        /// <summary>
        /// Values are the numeric arguments of the transmitted-data command, so keep them as
        /// written.
        /// </summary>
        None = 0, RawMultiline = 1, NMEA = 2,
        RawSingleLine = 3, PSD = 4,
    }

    /// <summary>
    /// Different endcap board config for different builds
    /// </summary>
    public enum EndcapConfigurationType
    {
        DigitalAnalogInput = 0,
        DualAnalogInput = 1,
        DualAnalogOutput = 2,
        SettlingColumn = 3,
        TripleAnalogInput = 4,
        TripleAnalogInput_SoftwareConfigurable = 5,
        DualAnalogOutput_SoftwareConfigurable = 6,
        Undefined = 7,
        AUV = 8,
        DualAnalogInputWithTrigger_SoftwareConfigurable = 9,

    }

    /// <summary>
    /// Undefined is -99 to stay outside the valid model codes.
    /// </summary>
    public enum ParticleInversionType
    {
        Spherical,
        IrregularShape,
        Undefined = -99
    }

    public enum LISSTInstrumentType
    {
        L200X,
        LDeep,
        Undefined = -99
    }
}
