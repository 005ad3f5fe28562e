namespace L200XLibrary.Models
{
    /// <summary>
    /// The sampling settings shared by the configuration record, the status and LOP files; the
    /// program keeps the last one in its XML settings.
    /// </summary>
    public class L200XSamplingConfigurationModel
    {
        public LISSTInstrumentType InstrumentType { get; set; }
        public SamplingModeType SampleMode { get; set; }
        public ushort MeasurementsPerAverage { get; set; }
        public ushort SampleInterval { get; set; }
        public ushort SamplesPerBurst { get; set; }
        public ushort BurstInterval { get; set; }
        public StartConditionType StartCondition { get; set; }
        public string StartConditionData { get; set; }
        public StopConditionType StopCondition { get; set; }
        public string StopConditionData { get; set; }
        public bool AutoStart { get; set; }
        public bool BioBlock { get; set; }
        public bool SettlingColumn { get; set; }
        public TransmittedDataType TransmitData { get; set; }
        public bool SavePSDFiles { get; set; }
        public ParticleInversionType PSDModel { get; set; }
        public bool ExternalSensorPowerEnabled { get; set; }
        public ushort ExternalSensorWarmup { get; set; }

        /// <summary>
        /// Hundredths of a millimetre: 2500 reads as 25.00 mm.
        /// </summary>
        public ushort EffectivePathlength { get; set; }
        public ushort FullPathlength { get; set; }

        public double EffectivePathlength_mm
        {
            get { return EffectivePathlength / 100.0; }
            set { EffectivePathlength = (ushort)(value * 100.0); }
        }

        public double FullPathlength_mm
        {
            get { return FullPathlength / 100.0; }
            set { FullPathlength = (ushort)(value * 100.0); }
        }
    }
}
