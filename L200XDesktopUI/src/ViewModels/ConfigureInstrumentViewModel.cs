/*
 * View model for configuring a LISST instrument's sampling. It reads a status from the instrument
 * on connection 0, enables or resets options according to firmware and endcap hardware, and maps a
 * sampling configuration onto editable ConfigurationParameter properties. It also maps those
 * properties back into a record, which it uses for battery estimates, LOP files and uploads. The
 * firmware-derived fields (_maxMAValue, _fullPathlength_mm, _endcapConfiguration, _instrumentType)
 * must be set by SetupAvailableConfigurations before SetConfigurationParameters applies values,
 * because the accessory mapping compares against the full pathlength. ConfigParams is the shared
 * name-to-parameter map that drives unsaved-change tracking, flag resets and the upload loop. A
 * small set of mouse and focus handlers decides whether the wheel scrolls the accordion or stays
 * with a date-time picker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using L200XDesktopUI.EventModels;
using L200XDesktopUI.Helpers;
using L200XDesktopUI.Models;
using L200XLibrary;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using L200XLibrary.Utilities;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Diagnostics;
using System.Dynamic;

namespace L200XDesktopUI.ViewModels
{
    public partial class ConfigureInstrumentViewModel : Screen
    {
        #region Private Properties
        /// <summary>
        /// Maps parameter names to configuration parameters. Values are dynamic so that one
        /// dictionary can hold parameters of different value types, with CurrentValue,
        /// UploadParameter, ResetValueChangedFlag and ValueChangedFromInitalValue bound at run
        /// time. UploadConfigurationButton looks entries up by literal keys such as
        /// "StartCondition" and "StopConditionDepth", so keys must match those strings exactly.
        /// </summary>
        private Dictionary<string, dynamic> ConfigParams { get; set; } = new Dictionary<string, dynamic>();

        /// <summary>
        /// Holds the derating factors between calls; UpdateBatteryLifeEstimates writes both factors
        /// before each estimate.
        /// </summary>
        private BatteryLifeCalculator _batteryLifeCalculator = new BatteryLifeCalculator();
        private IConnectionRepository _connectionRepository;
        private IInstrumentStatusReader _instrumentStatusReader;
        private IInstrumentProgrammer _instrumentProgrammer;
        private IEventAggregator _events;
        private ITextFileReader _textFileReader;
        private ITextFileWriter _textFileWriter;
        private IInstrumentConnection _instrumentConnection;
        private IWindowManager _windowManager;
        /// <summary>
        /// Upper bound that VerifyMaxMAValue enforces on SampleAverage. It starts at 65535 and is
        /// replaced with the firmware's limit whenever SetupAvailableConfigurations processes a
        /// status.
        /// </summary>
        private int _maxMAValue = 65535;
        /// <summary>
        /// Stays Undefined until a status is read or the endcap dialog reports a change. It is
        /// passed to that dialog as its starting selection.
        /// </summary>
        private EndcapConfigurationType _endcapConfiguration = EndcapConfigurationType.Undefined;
        private AccessoryNumberType _accessory;
        private bool _transmitPSD;
        private int _startDelayMinutes;
        private int _startDelayHours;
        private double _alkalineBatteryDeratingFactor;
        private double _nimhBatteryDeratingFactor;
        private bool _canInvertPSDOnboard;
        /// <summary>
        /// AccordionPreviewMouseWheel leaves wheel input to the picker only while this flag and
        /// _dateTimePickerHasMouse are both true.
        /// </summary>
        private bool _dateTimePickerHasFocus = false;
        private bool _dateTimePickerHasMouse = false;
        /// <summary>
        /// Full pathlength from the last status read. Accessory None and Bioblock copy it,
        /// truncated to int, into Pathlength, and UpdateAccessories compares loaded pathlengths
        /// against it to detect PRM.
        /// </summary>
        private double _fullPathlength_mm;
        /// <summary>
        /// Chooses the battery header layout: L200X shows small and large pack estimates, while any
        /// other type shows the deep pack only.
        /// </summary>
        private LISSTInstrumentType _instrumentType;
        #endregion

        #region Public Properties
        /// <summary>
        /// Display state written by the methods here: headers, timing errors, visibility flags and
        /// battery strings. A few values are read back as state, such as IsInstrumentConnected,
        /// UnsavedChanges, BioBlockRadioButtonEnabled, and an empty SamplingScheduleHeader meaning
        /// nothing has been loaded yet.
        /// </summary>
        public ConfigureInstrumentDisplayModel DisplayedData { get; set; } = new ConfigureInstrumentDisplayModel();
        public AccessoryNumberType Accessory
        {
            get { return _accessory; }
            set
            {
                _accessory = value;
                // Each accessory choice rewrites Pathlength and BioBlock so the two stay
                // consistent. PRM forces a pathlength of 5, while None and Bioblock restore the
                // full pathlength (a full pathlength of 25.0 gives 25). Only Bioblock sets
                // BioBlock to true, and a value outside these three cases changes only the backing
                // field.
                switch (Accessory)
                {
                    case AccessoryNumberType.None:
                        Pathlength.CurrentValue = (int)_fullPathlength_mm;
                        BioBlock.CurrentValue = false;
                        break;
                    case AccessoryNumberType.PRM:
                        Pathlength.CurrentValue = 5;
                        BioBlock.CurrentValue = false;
                        break;
                    case AccessoryNumberType.Bioblock:
                        Pathlength.CurrentValue = (int)_fullPathlength_mm;
                        BioBlock.CurrentValue = true;
                        break;
                }

                NotifyOfPropertyChange(() => Accessory);
            }
        }
        public bool TransmitPSD
        {
            get { return _transmitPSD; }
            set
            {
                _transmitPSD = value;
                // TransmitPSD is a boolean view of TransmittedData: true writes PSD and false
                // writes None. Clearing it therefore replaces any other transmit mode with None,
                // which UpdateDataOutput works around when applying a stored mode.
                if (_transmitPSD)
                {
                    TransmittedData.CurrentValue = TransmittedDataType.PSD;
                }
                else
                {
                    TransmittedData.CurrentValue = TransmittedDataType.None;
                }
                NotifyOfPropertyChange(() => TransmitPSD);
            }
        }
        public int StartDelayMinutes
        {
            get { return _startDelayMinutes; }
            set
            {
                _startDelayMinutes = value;
                // Both delay setters recompute the total from the two fields; 2 hours and 15
                // minutes give 2 * 60 + 15 = 135 minutes. Whichever field is set first is briefly
                // combined with the other field's old value.
                StartConditionDelayMinutes.CurrentValue = (StartDelayHours * 60) + StartDelayMinutes;
                NotifyOfPropertyChange(() => StartDelayMinutes);
            }
        }
        public int StartDelayHours
        {
            get { return _startDelayHours; }
            set
            {
                _startDelayHours = value;
                StartConditionDelayMinutes.CurrentValue = (StartDelayHours * 60) + StartDelayMinutes;
                NotifyOfPropertyChange(() => StartDelayHours);
            }
        }
        public double AlkalineBatteryDeratingFactor
        {
            get
            {
                return _alkalineBatteryDeratingFactor;
            }

            set
            {
                _alkalineBatteryDeratingFactor = value;
                NotifyOfPropertyChange(() => AlkalineBatteryDeratingFactor);
                // Estimates are recomputed only once ConfigParams has entries. While it is empty
                // the new factor is stored and announced, but no battery header is produced.
                if (ConfigParams.Count != 0)
                    UpdateBatteryLifeEstimates(null, null);
            }
        }
        public double NiMHBatteryDeratingFactor
        {
            get
            {
                return _nimhBatteryDeratingFactor;
            }

            set
            {
                _nimhBatteryDeratingFactor = value;
                NotifyOfPropertyChange(() => NiMHBatteryDeratingFactor);
                // Same guard as the alkaline factor: no estimate while ConfigParams is empty.
                if (ConfigParams.Count != 0)
                    UpdateBatteryLifeEstimates(null, null);
            }
        }
        public bool CanInvertPSDOnboard
        {
            get { return _canInvertPSDOnboard; }
            set
            {
                _canInvertPSDOnboard = value;
                // UploadConfigurationButton reads this to decide whether SavePSDFiles and
                // InversionModel are sent at all.
                NotifyOfPropertyChange("CanInvertPSDOnboard");
            }
        }

        /// <summary>
        /// Editable parameters bound to the form; the Set Config and header methods read and write
        /// their CurrentValue.
        /// </summary>
        public ConfigurationParameter<SamplingModeType> SamplingMode { get; set; }
        public ConfigurationParameter<int> SampleAverage { get; set; }
        public ConfigurationParameter<int> SampleInterval { get; set; }
        public ConfigurationParameter<int> SamplesPerBurst { get; set; }
        public ConfigurationParameter<int> BurstInterval { get; set; }
        public ConfigurationParameter<StartConditionType> StartCondition { get; set; }
        public ConfigurationParameter<int> StartConditionDepth { get; set; }
        public ConfigurationParameter<DateTime?> StartConditionDateValue { get; set; }
        public ConfigurationParameter<int> StartConditionDelayMinutes { get; set; }
        public ConfigurationParameter<StopConditionType> StopCondition { get; set; }
        public ConfigurationParameter<int> StopConditionDepth { get; set; }
        public ConfigurationParameter<DateTime?> StopConditionDateValue { get; set; }
        public ConfigurationParameter<int> StopConditionNumberOfSamples { get; set; }
        public ConfigurationParameter<bool> AutoStart { get; set; }

        //Accessories
        public ConfigurationParameter<int> Pathlength { get; set; }
        public ConfigurationParameter<bool> BioBlock { get; set; }

        //Data Output
        public ConfigurationParameter<TransmittedDataType> TransmittedData { get; set; }
        public ConfigurationParameter<bool> SavePSDFiles { get; set; }
        public ConfigurationParameter<ParticleInversionType> InversionModel { get; set; }

        public bool ExternalSensorEnabled { get; set; }
        #endregion

        #region Construstors
        public ConfigureInstrumentViewModel(IConnectionRepository connectionRepository, IInstrumentStatusReader instrumentStatusReader, IInstrumentProgrammer instrumentProgrammer, IEventAggregator events, ITextFileReader textFileReader, ITextFileWriter textFileWriter, IWindowManager windowManager)
        {
            _connectionRepository = connectionRepository;
            _instrumentStatusReader = instrumentStatusReader;
            _instrumentProgrammer = instrumentProgrammer;
            _events = events;
            _textFileReader = textFileReader;
            _textFileWriter = textFileWriter;
            _windowManager = windowManager;

            // Always works with the connection at index 0 of the repository. Subscribing here
            // means every later status change re-runs the firmware checks while this view model
            // lives.
            _instrumentConnection = _connectionRepository.Get(0);
            _instrumentConnection.StatusChanged += InstrumentConnectionStatusChanged;
            DisplayedData.IsInstrumentConnected = _instrumentConnection.Status == ConnectionStatus.Open;

            SetupInitialData();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Asks for confirmation only when there are unsaved changes. The callback receives true to
        /// let the window close, and a No answer keeps it open.
        /// </summary>
        public override void CanClose(Action<bool> canCloseConfigWindow)
        {
            if (DisplayedData.UnsavedChanges)
            {
                var result = MessageBox.Show(Global.GetString("Configure_ConfirmExitText"), Global.GetString("Configure_ConfirmExitTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                canCloseConfigWindow(result == MessageBoxResult.Yes);
            }
            else
            {
                canCloseConfigWindow(true);
            }
        }

        public void InstrumentConnectionStatusChanged(object sender, EventArgs e)
        {
            var conn = sender as IInstrumentConnection;
            // The connection state is taken from the sender, while the status read below uses the
            // stored _instrumentConnection.
            DisplayedData.IsInstrumentConnected = (conn.Status == ConnectionStatus.Open);
            if (DisplayedData.IsInstrumentConnected)
            {
                try
                {
                    // On reconnect the status is re-read so firmware- and hardware-dependent
                    // options are refreshed; a failing read is published as a lost connection.
                    var status = _instrumentStatusReader.GetStatus(_instrumentConnection);
                    SetupAvailableConfigurations(status);
                }
                catch
                {
                    HandleConnectionLost();
                }
            }
            else
            {
                // While disconnected no firmware limits are known, so the BioBlock option is
                // enabled again and the endcap I/O option is hidden.
                DisplayedData.BioBlockRadioButtonEnabled = true;
                DisplayedData.ShowEndcapIOConfigOption = false;
            }
            // Connecting sets the unsaved flag and disconnecting clears it, matching
            // ConfigurationPropertyChanged, which reports unsaved changes only while connected.
            DisplayedData.UnsavedChanges = DisplayedData.IsInstrumentConnected;
        }

        #region Set Config
        private void VerifyMaxMAValue(object sender, PropertyChangedEventArgs e)
        {
            // Clamps rather than rejects: with a firmware limit of 255, entering 300 stores 255.
            if (SampleAverage.CurrentValue > _maxMAValue)
            {
                SampleAverage.CurrentValue = _maxMAValue;
            }
        }

        private void ReadInstrumentConfiguration()
        {
            L200XSamplingConfigurationModel config;
            // The status is processed first so that firmware limits, pathlength and endcap data
            // are in place before SetConfigurationParameters maps values; UpdateAccessories
            // depends on _fullPathlength_mm.
            try
            {
                var status = _instrumentStatusReader.GetStatus(_instrumentConnection);
                SetupAvailableConfigurations(status);
                // The status's sampling settings are copied into a plain sampling configuration
                // model: Settings.LastConfiguration serializes only that type.
                config = new L200XSamplingConfigurationModel();
                // Copies every public property of the sampling model that has both a getter and a
                // setter. PropertyInfo.GetValue throws unless status is an
                // L200XSamplingConfigurationModel or derives from it, and such an exception would
                // land in the catch below as a lost connection.
                foreach (var property in typeof(L200XSamplingConfigurationModel).GetProperties().Where(p => p.CanRead && p.CanWrite))
                    property.SetValue(config, property.GetValue(status));
            }
            catch
            {
                // Any failure in the read or copy, not only a dropped link, is published as a lost
                // connection.
                HandleConnectionLost();

                //Keep the displayed configuration if one has already been loaded
                if (!string.IsNullOrEmpty(DisplayedData.SamplingScheduleHeader))
                {
                    return;
                }
                // With nothing loaded yet, the last saved configuration or the built-in defaults
                // are shown instead; they are applied with their change flags reset.
                config = GetDefaultConfiguration();
            }
            //Load current instrument configuration into viewmodel
            SetConfigurationParameters(config, true);
        }

        private void SetupAvailableConfigurations(L200XStatusModel status)
        {
            //Disable BioBlock settings for firmwares that do not support it
            var firmware = status.FirmwareVersionDouble;
            // Every option here is derived from the status. Settings the firmware or hardware
            // cannot use are switched off or reset instead of being left selected.
            DisplayedData.BioBlockRadioButtonEnabled = L200XFirmwareConstants.DoesFirmwareSupportBioBlockOperation(firmware);
            //If firmware no longer supports bioblock and the config currently has it set -> unset it.
            if (!DisplayedData.BioBlockRadioButtonEnabled && Accessory == AccessoryNumberType.Bioblock)
            {
                Accessory = AccessoryNumberType.None;
            }

            //Onboard PSD inversion capability depends on the firmware
            CanInvertPSDOnboard = L200XFirmwareConstants.DoesFirmwareSupportOnboardPSDInversion(firmware);

            // Visibility of the endcap I/O button depends on the endcap hardware reported in the
            // status, not on the firmware version.
            DisplayedData.ShowEndcapIOConfigOption = L200XFirmwareConstants.DoesHardwareSupportConfigurableEndcapIO(status.EndcapConfiguration);

            //Ensure that and config update only accepts compatible settings according to firmware rules
            _maxMAValue = L200XFirmwareConstants.GetMaxMASetting(firmware);
            // These status values are kept for later use. The Accessory setter and
            // UpdateAccessories use the pathlength, ChangeEndcapConfigButton uses the endcap type,
            // and UpdateBatteryLifeEstimates uses the instrument type.
            _fullPathlength_mm = status.FullPathlength_mm;
            _endcapConfiguration = status.EndcapConfiguration;
            _instrumentType = status.InstrumentType;

            if (status.InstrumentType == LISSTInstrumentType.L200X)
            {
                DisplayedData.ShowInstrumentAccessories = true;
                DisplayedData.ShowSmallBatteryPackEndurance = true;
                DisplayedData.LargeBatteryPackName = Global.GetString("Configure_LargeBatteryPack");
            }
            else
            {
                DisplayedData.ShowInstrumentAccessories = false;
                // Forcing Accessory to None also restores the full pathlength and clears BioBlock
                // through the Accessory setter.
                Accessory = AccessoryNumberType.None; //accessories do not exist
                DisplayedData.ShowSmallBatteryPackEndurance = false;
                DisplayedData.LargeBatteryPackName = Global.GetString("Configure_DeepBatteryPack");
            }

            //Handle multiparameter sensor options
            if ((status.EndcapConfiguration == EndcapConfigurationType.DigitalAnalogInput) //standard aux connector
                ||(status.EndcapConfiguration == EndcapConfigurationType.DualAnalogInputWithTrigger_SoftwareConfigurable)) //connector withn auxiliary power
            {
                DisplayedData.ShowExternalDigitalInputOption = true;
            }
            else //other endcap connectors without digital I/O
            {
                DisplayedData.ShowExternalDigitalInputOption = false;
                // Digital start and stop conditions need a digital input on the endcap, so on any
                // other endcap type they fall back to Switch.
                if (StartCondition.CurrentValue == StartConditionType.Digital)
                {
                    StartCondition.CurrentValue = StartConditionType.Switch;
                }
                if (StopCondition.CurrentValue == StopConditionType.Digital)
                {
                    StopCondition.CurrentValue = StopConditionType.Switch;
                }
            }
        }

        private L200XSamplingConfigurationModel GetDefaultConfiguration()
        {
            L200XSamplingConfigurationModel config;
            // Prefers the configuration persisted by the last SetConfigurationParameters call; the
            // hard-coded defaults apply only when nothing has been saved.
            if (Properties.Settings.Default.LastConfiguration != null)
            {
                config = Properties.Settings.Default.LastConfiguration;
            }
            else
            {
                config = new L200XSamplingConfigurationModel
                {
                    //Device
                    InstrumentType = LISSTInstrumentType.L200X,
                    SampleMode = SamplingModeType.FixedRate,
                    StartCondition = StartConditionType.Switch,
                    StopCondition = StopConditionType.Switch,
                    StopConditionData = "",
                    StartConditionData = "",
                    AutoStart = false,

                    //SamplingSchedule
                    MeasurementsPerAverage = 32,
                    SampleInterval = 1,
                    SamplesPerBurst = 5,
                    BurstInterval = 30,

                    //External Power Parameters
                    ExternalSensorPowerEnabled = false,
                    ExternalSensorWarmup = 0,

                    //Accessories
                    EffectivePathlength_mm = L200XConfigurationSettings.LISSTInstrumentData[LISSTInstrumentType.L200X].FullPathlength_mm,
                    BioBlock = false,

                    //Settling Column
                    SettlingColumn = false,

                    //Data Output
                    SavePSDFiles = false,
                    PSDModel = ParticleInversionType.IrregularShape,
                    TransmitData = TransmittedDataType.None
                };
            }

            // No status has been read on this path, so the display is set up as for an L200X
            // whatever InstrumentType the configuration carries.
            DisplayedData.ShowInstrumentAccessories = true;
            DisplayedData.ShowSmallBatteryPackEndurance = true;
            DisplayedData.LargeBatteryPackName = Global.GetString("Configure_LargeBatteryPack");
            return config;
        }

        private void SetConfigurationParameters(L200XSamplingConfigurationModel config, bool resetValueChangedFlags)
        {
            // Every applied configuration is persisted as LastConfiguration before it is mapped,
            // whether it was read from the instrument, defaulted or loaded from a LOP file.
            // GetDefaultConfiguration can therefore fall back to it later.
            Properties.Settings.Default.LastConfiguration = config;
            Properties.Settings.Default.Save();

            //Sampling Schedule parameters
            SamplingMode.CurrentValue = config.SampleMode;
            SampleAverage.CurrentValue = config.MeasurementsPerAverage;
            SampleInterval.CurrentValue = config.SampleInterval;
            SamplesPerBurst.CurrentValue = config.SamplesPerBurst;
            BurstInterval.CurrentValue = config.BurstInterval;


            //Start Condition parameters
            StartCondition.CurrentValue = config.StartCondition;
            // StartCondition and StopCondition must be set before UpdateStartConditionData and
            // UpdateStopConditionData run, because those methods parse the data string according
            // to the current condition type.
            StopCondition.CurrentValue = config.StopCondition;
            AutoStart.CurrentValue = config.AutoStart;

            // TransmittedData is set here and then routed through UpdateDataOutput, so that
            // TransmitPSD ends up agreeing with it.
            TransmittedData.CurrentValue = config.TransmitData;

            //Data Output
            SavePSDFiles.CurrentValue = config.SavePSDFiles;
            InversionModel.CurrentValue = config.PSDModel;

            //Update Displayed configurations
            UpdateStartConditionData(config.StartConditionData);
            UpdateStopConditionData(config.StopConditionData);
            // The Accessory choice is derived from pathlength and BioBlock, and its setter then
            // rewrites both. A loaded pathlength other than the full one maps to PRM and therefore
            // becomes 5.
            UpdateAccessories((int)config.EffectivePathlength_mm, config.BioBlock);
            UpdateDataOutput(TransmittedData.CurrentValue);

            //Reset UnSavedChanges (all config settings will be "undone")
            if (resetValueChangedFlags)
                ConfigParams.Apply((x => x.Value.ResetValueChangedFlag()));
        }
        #endregion

        #region update Headers

        private void VerifySamplingScheduleTiming(object sender, PropertyChangedEventArgs e)
        {
            //Update the Average Window timing display to alert a user that they have made an error in the sample interval
            DisplayedData.TimeToGetAverage = L200XFirmwareConstants.GetSecondsToAquireMeasurementAverage(SampleAverage.CurrentValue, InversionModel.CurrentValue, TransmittedData.CurrentValue, SavePSDFiles.CurrentValue);

            // The acquisition time is rounded to two decimals before the comparison: 1.004 rounds
            // to 1.00 and passes an interval of 1, while 1.006 rounds to 1.01 and is flagged.
            DisplayedData.SampleIntervalTimingError = (Math.Round(DisplayedData.TimeToGetAverage, 2) > SampleInterval.CurrentValue);

            // A burst must fit inside its interval: 5 samples at interval 1 take 5, which fits a
            // burst interval of 30, but 40 samples would not. Fixed-rate mode never shows the
            // burst error.
            if (SamplingMode.CurrentValue == SamplingModeType.Burst)
                DisplayedData.BurstIntervalTimingError = (SampleInterval.CurrentValue * SamplesPerBurst.CurrentValue) > BurstInterval.CurrentValue;
            else
                DisplayedData.BurstIntervalTimingError = false;
        }

        private void ConfigurationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Unsaved changes need both a connected instrument and at least one parameter that
            // differs from its initial value; with ConfigParams empty, Any returns false.
            DisplayedData.UnsavedChanges = ConfigParams.Any(x => x.Value.ValueChangedFromInitalValue) && DisplayedData.IsInstrumentConnected;

        }

        private L200XSamplingConfigurationModel CreateConfigRecordFromCurrentConfiguration()
        {
            //CreateNewConfigRecordFromUIInputs
            L200XSamplingConfigurationModel newConfig = new L200XSamplingConfigurationModel();
            newConfig.BioBlock = BioBlock.CurrentValue;
            newConfig.StartCondition = StartCondition.CurrentValue;
            newConfig.StopCondition = StopCondition.CurrentValue;
            // Counts are narrowed to ushort. In the default unchecked context a value above 65535
            // keeps only its low 16 bits, so 65536 becomes 0; SampleAverage is held within
            // _maxMAValue by VerifyMaxMAValue.
            newConfig.MeasurementsPerAverage = (ushort)SampleAverage.CurrentValue;
            newConfig.SampleInterval = (ushort)SampleInterval.CurrentValue;
            newConfig.SampleMode = SamplingMode.CurrentValue;
            newConfig.SamplesPerBurst = (ushort)SamplesPerBurst.CurrentValue;
            newConfig.BurstInterval = (ushort)BurstInterval.CurrentValue;
            newConfig.EffectivePathlength_mm = Pathlength.CurrentValue;
            newConfig.AutoStart = AutoStart.CurrentValue;
            newConfig.TransmitData = TransmittedData.CurrentValue;
            newConfig.PSDModel = InversionModel.CurrentValue;
            newConfig.SavePSDFiles = SavePSDFiles.CurrentValue;

            //Process Start / Stop Condition Nullable Datatypes
            switch (StartCondition.CurrentValue)
            {
                // Only the data field for the chosen condition is filled. For Switch and Digital,
                // StartConditionData keeps whatever the newly constructed model holds.
                case StartConditionType.Depth:
                    newConfig.StartConditionData = StartConditionDepth.CurrentValue.ToString();
                    break;
                case StartConditionType.Time:
                    // An unset date is written as the default DateTime value in the configured
                    // time format rather than left empty.
                    var dateTime = new DateTime();
                    if (StartConditionDateValue.CurrentValue != null)
                    {
                        dateTime = (DateTime)StartConditionDateValue.CurrentValue;
                    }

                    newConfig.StartConditionData = Global.DateTimeToString(dateTime, L200XConfigurationSettings.TimeFormat);

                    break;
                case StartConditionType.Delay:
                    // Delay is stored as total minutes, which the StartDelayHours and
                    // StartDelayMinutes setters keep current.
                    newConfig.StartConditionData = StartConditionDelayMinutes.CurrentValue.ToString();
                    break;
            }

            switch (StopCondition.CurrentValue)
            {
                case StopConditionType.Depth:
                    newConfig.StopConditionData = StopConditionDepth.CurrentValue.ToString();
                    break;
                case StopConditionType.Time:
                    // Same null handling as the start date: an unset stop date becomes the default
                    // DateTime value.
                    var dateTime = new DateTime();
                    if (StopConditionDateValue.CurrentValue != null)
                    {
                        dateTime = (DateTime)StopConditionDateValue.CurrentValue;
                    }

                    newConfig.StopConditionData = Global.DateTimeToString(dateTime, L200XConfigurationSettings.TimeFormat);

                    break;
                case StopConditionType.SampleNumber:
                    newConfig.StopConditionData = StopConditionNumberOfSamples.CurrentValue.ToString();
                    break;
            }
            newConfig.SettlingColumn = false; //Settling Column is defunct
            return newConfig;
        }

        public void UpdateStartConditionData(String startConditionData)
        {
            // Reverse of the condition-data part of CreateConfigRecordFromCurrentConfiguration.
            // The string is interpreted according to StartCondition.CurrentValue, so the condition
            // type must already be set.
            switch (StartCondition.CurrentValue)
            {
                case StartConditionType.Depth:
                    // A missing or non-numeric depth becomes 0.
                    StartConditionDepth.CurrentValue = int.TryParse(startConditionData, out var depthVal) ? depthVal : 0;
                    break;
                case StartConditionType.Time:
                    DateTime? date = null;
                    // The text must match the configured time format exactly, using invariant
                    // culture. Anything else leaves the date null, which
                    // UpdateStartConditionHeader shows as no date set.
                    if (DateTime.TryParseExact(startConditionData, L200XConfigurationSettings.TimeFormat,
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var outVal))
                    {
                        date = outVal;
                    }

                    StartConditionDateValue.CurrentValue = date;
                    StartConditionDateValue.CurrentValue = date;
                    break;
                case StartConditionType.Delay:
                    if (int.TryParse(startConditionData, out var startDelayVal))
                    {
                        // Total minutes are split back into hours and minutes: 135 gives hours 2
                        // and minutes 135 - 120 = 15. Hours is set first, so the total briefly
                        // combines the new hours with the old minutes before the minutes setter
                        // corrects it.
                        int hours = (int)Math.Floor((double)startDelayVal / 60);
                        int minutes = startDelayVal - (hours * 60);
                        StartDelayHours = hours;
                        StartDelayMinutes = minutes;
                    }
                    else
                    {
                        // Unparsable delay text resets both fields, which also resets the total
                        // delay to 0.
                        StartDelayHours = 0;
                        StartDelayMinutes = 0;
                    }
                    break;
                // Switch and Digital carry no data, so the string is ignored.
                case StartConditionType.Switch: break;
                case StartConditionType.Digital: break;
            }
        }

        public void UpdateStopConditionData(String stopConditionData)
        {
            switch (StopCondition.CurrentValue)
            {
                case StopConditionType.Depth:
                    // Same rule as the start depth: a missing or non-numeric value becomes 0.
                    StopConditionDepth.CurrentValue = int.TryParse(stopConditionData, out var depthVal) ? depthVal : 0;
                    break;
                case StopConditionType.Time:
                    DateTime? date = null;
                    if (DateTime.TryParseExact(stopConditionData, L200XConfigurationSettings.TimeFormat,
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var outVal))
                    {
                        date = outVal;
                    }

                    StopConditionDateValue.CurrentValue = date;
                    StopConditionDateValue.CurrentValue = date;
                    break;
                case StopConditionType.SampleNumber:
                    // An unparsable sample count becomes 0.
                    StopConditionNumberOfSamples.CurrentValue = int.TryParse(stopConditionData, out var numSamples) ? numSamples : 0;
                    break;
                // Switch and Digital carry no data; MaxMemBatt matches no case and is likewise
                // left without data.
                case StopConditionType.Switch: break;
                case StopConditionType.Digital: break;
            }
        }

        public void UpdateAccessories(int effectivePathlength_mm, bool bioBlock)
        {
            // PRM is recognised only by pathlength. Any value other than the full pathlength
            // selects PRM regardless of bioBlock (5 against 25 gives PRM); with the full
            // pathlength, bioBlock chooses between Bioblock and None.
            if (effectivePathlength_mm != _fullPathlength_mm)
            {
                Accessory = AccessoryNumberType.PRM;
            }
            else
            {
                if (bioBlock)
                {
                    Accessory = AccessoryNumberType.Bioblock;
                }
                else
                {
                    Accessory = AccessoryNumberType.None;
                }
            }
        }

        public void UpdateDataOutput(TransmittedDataType transmittedData)
        {
            // Converts a stored transmit mode into TransmitPSD, whose setter overwrites
            // TransmittedData.
            if (transmittedData == TransmittedDataType.PSD)
            {
                TransmitPSD = true;
            }
            else if (transmittedData == TransmittedDataType.None)
            {
                TransmitPSD = false;
            }
            else
            {
                // Setting TransmitPSD to false writes None, so any other transmit mode is written
                // back afterwards.
                TransmitPSD = false;
                TransmittedData.CurrentValue = transmittedData;
            }
        }

        public void UpdateAccessoryHeader(object sender, PropertyChangedEventArgs e)
        {
            // The header follows Accessory, not Pathlength or BioBlock directly.
            switch (Accessory)
            {
                case AccessoryNumberType.None:
                    DisplayedData.AccessoryHeader = Global.GetString("Configure_AccessoriesNoneHeader");
                    break;
                case AccessoryNumberType.PRM:
                    DisplayedData.AccessoryHeader = Global.GetString("Configure_AccessoriesPRMHeader");
                    break;
                case AccessoryNumberType.Bioblock:
                    DisplayedData.AccessoryHeader = Global.GetString("Configure_AccessoriesBioBlockHeader");
                    break;
            }
        }

        public void UpdateStartConditionHeader(object sender, PropertyChangedEventArgs e)
        {
            switch (StartCondition.CurrentValue)
            {
                case StartConditionType.Depth:
                    DisplayedData.StartConditionHeader = Global.GetString("Configure_DepthStartAt") + " " + StartConditionDepth.CurrentValue + " " + Global.GetString("Configure_StartDepthUnits");
                    break;
                case StartConditionType.Time:
                    // A null date makes .Value throw, and the catch turns that into the no-date
                    // text.
                    try
                    {
                        DisplayedData.StartConditionHeader = Global.GetString("Configure_Date") + " - " + Global.DateTimeToString(StartConditionDateValue.CurrentValue.Value);
                    }
                    catch
                    {
                        DisplayedData.StartConditionHeader = Global.GetString("Configure_NoDateSet");
                    }

                    break;
                case StartConditionType.Switch:
                    DisplayedData.StartConditionHeader = Global.GetString("Configure_StartSwitchHeader");
                    break;
                case StartConditionType.Digital:
                    DisplayedData.StartConditionHeader = Global.GetString("Configure_StartDigitalInputHeader");
                    break;
                case StartConditionType.Delay:
                    // The delay header shows the split hours and minutes fields rather than the
                    // stored total.
                    DisplayedData.StartConditionHeader = Global.GetString("Configure_StartDelayHeader") + " - " + StartDelayHours + " " + Global.GetString("Configure_StartDelayHours") + ", " + StartDelayMinutes + " " + Global.GetString("Configure_StartDelayMinutes");
                    break;
            }
            // The AutoStart state is appended to every start header, whatever the condition.
            if (AutoStart.CurrentValue)
            {
                DisplayedData.StartConditionHeader += ";    " + Global.GetString("Configure_AutoStart") + " - " + Global.GetString("Configure_ON");
            }
            else
            {
                DisplayedData.StartConditionHeader += ";    " + Global.GetString("Configure_AutoStart") + " - " + Global.GetString("Configure_OFF");
            }
        }

        public void UpdateSamplingScheduleHeader(object sender, PropertyChangedEventArgs e)
        {
            // Only FixedRate and Burst produce a header; any other SamplingMode value leaves the
            // previous text in place. ReadInstrumentConfiguration treats an empty header as
            // nothing loaded yet.
            switch (SamplingMode.CurrentValue)
            {
                case SamplingModeType.FixedRate:
                    DisplayedData.SamplingScheduleHeader = Global.GetString("Configure_FixedRateButton") + " - " + Global.GetString("Configure_OneSampleEvery") + " " + SampleInterval.CurrentValue + " " + Global.GetString("Configure_SampleIntervalUnits");
                    break;
                case SamplingModeType.Burst:
                    DisplayedData.SamplingScheduleHeader = Global.GetString("Configure_BurstMode") + " - " + SamplesPerBurst.CurrentValue + " " + Global.GetString("Configure_SamplesEvery") + " " + BurstInterval.CurrentValue + " " + Global.GetString("Configure_BurstIntervalUnits");
                    break;
            }
        }

        public void UpdateStopConditionHeader(object sender, PropertyChangedEventArgs e)
        {
            // Depth, Time and SampleNumber include their value in the header, while MaxMemBatt,
            // Switch and Digital show fixed text.
            switch (StopCondition.CurrentValue)
            {
                case StopConditionType.Depth:
                    DisplayedData.StopConditionHeader = Global.GetString("Configure_DepthStopAt") + " " + StopConditionDepth.CurrentValue + " " + Global.GetString("Configure_StopDepthUnits");
                    break;
                case StopConditionType.Time:
                    // Same null-date handling as the start header.
                    try
                    {
                        DisplayedData.StopConditionHeader = Global.GetString("Configure_Date") + " - " + Global.DateTimeToString(StopConditionDateValue.CurrentValue.Value);
                    }
                    catch
                    {
                        DisplayedData.StopConditionHeader = Global.GetString("Configure_NoDateSet");
                    }
                    break;
                case StopConditionType.Switch:
                    DisplayedData.StopConditionHeader = Global.GetString("Configure_StopSwitchHeader");
                    break;
                case StopConditionType.Digital:
                    DisplayedData.StopConditionHeader = Global.GetString("Configure_StopDigitalInputHeader");
                    break;
                case StopConditionType.SampleNumber:
                    DisplayedData.StopConditionHeader = Global.GetString("Configure_After") + " " + StopConditionNumberOfSamples.CurrentValue + " " + Global.GetString("Configure_StopNumberOfSamplesUnits");
                    break;
                case StopConditionType.MaxMemBatt:
                    DisplayedData.StopConditionHeader = Global.GetString("Configure_StopMemoryFullHeader");
                    break;
            }
        }

        public void UpdateBatteryLifeEstimates(object sender, PropertyChangedEventArgs e)
        {
            // Estimates use a record built from the current form values, so they reflect edits
            // that have not been uploaded yet.
            var config = CreateConfigRecordFromCurrentConfiguration();
            // Derating factors are divided by 100 before use, so 85 becomes 0.85.
            _batteryLifeCalculator.AlkalineDeratingFactor = AlkalineBatteryDeratingFactor / 100.0;
            _batteryLifeCalculator.NiMHDeratingFactor = NiMHBatteryDeratingFactor / 100.0;
            string smallBatterystr = "";
            
            // With BioBlock selected no small-pack runtime is computed; fixed incompatibility text
            // is shown instead.
            if (BioBlock.CurrentValue)
            {
                smallBatterystr = Global.GetString("Configure_SmallBatteryBioBlockIncompatible");
            }
            else
            {
                var smallBatteryLifeHours = _batteryLifeCalculator.GetSmallBatteryRuntimeHours(config);
                // Runtimes over 24 hours are shown in days with one decimal, so 36 hours gives 1.5
                // days; exactly 24 stays in hours as 24.0.
                if (smallBatteryLifeHours > 24)
                {
                    smallBatterystr = (smallBatteryLifeHours / 24.0).ToString("0.0") + " " + Global.GetString("Configure_BatteryDays");
                }
                else
                {
                    smallBatterystr = smallBatteryLifeHours.ToString("0.0") + " " + Global.GetString("Configure_BatteryHours");
                }
            }
            
            var largeBatteryLifeHours = _batteryLifeCalculator.GetLargeBatteryRuntimeHours(config);
            string largeBatterystr = "";
            // Same hours-or-days rule as the small pack.
            if (largeBatteryLifeHours > 24)
            {
                largeBatterystr = (largeBatteryLifeHours / 24.0).ToString("0.0") + " " + Global.GetString("Configure_BatteryDays");
            }
            else
            {
                largeBatterystr = largeBatteryLifeHours.ToString("0.0") + " " + Global.GetString("Configure_BatteryHours");
            }

            // L200X shows both packs in the header; any other instrument type shows only the large
            // pack under the deep pack label.
            if (_instrumentType == LISSTInstrumentType.L200X)
            {
                DisplayedData.BatteryLifeHeader = Global.GetString("Configure_SmallBatteryLabel") +
                                             ": " + smallBatterystr + ";     " +
                                             Global.GetString("Configure_LargeBatteryLabel") + ": " +
                                             largeBatterystr;
            }
            else
            {
                DisplayedData.BatteryLifeHeader = Global.GetString("Configure_DeepBatteryPack") +
                                                  " " + largeBatterystr;
            }

            // The separate strings are set whatever the instrument type, including the BioBlock
            // incompatibility text.
            DisplayedData.SmallBatteryLifeString = smallBatterystr;
            DisplayedData.LargeBatteryLifeString = largeBatterystr;

        }

        private void UpdateDataOutputHeader(object sender, PropertyChangedEventArgs e)
        {
            // The header starts with the RBN-only text, or the RBN and PSD text when SavePSDFiles
            // is set, and the transmit mode text is then appended to it.
            DisplayedData.DataOutputHeader = Global.GetString("Configure_DataOutputRBNFileHeader");
            if (SavePSDFiles.CurrentValue)
            {
                DisplayedData.DataOutputHeader = Global.GetString("Configure_DataOutputRBNandPSDFileHeader");
            }

            switch (TransmittedData.CurrentValue)
            {
                case TransmittedDataType.None: DisplayedData.DataOutputHeader += Global.GetString("Configure_DataOutputTransmitNone"); break;
                case TransmittedDataType.RawSingleLine: DisplayedData.DataOutputHeader += Global.GetString("Configure_DataOutputTransmitRaw"); break;
                case TransmittedDataType.NMEA: DisplayedData.DataOutputHeader += Global.GetString("Configure_DataOutputTransmitNMEA"); break;
                case TransmittedDataType.PSD: DisplayedData.DataOutputHeader += Global.GetString("Configure_DataOutputTransmitPSD"); break;
                case TransmittedDataType.RawMultiline: DisplayedData.DataOutputHeader += Global.GetString("Configure_DataOutputTransmitRawMultiline"); break;
            }
        }
        /// <summary>
        /// Each call flips the current lock state.
        /// </summary>
        public void BatteryAssumptionsLockedClicked()
        {
            DisplayedData.BatteryAssumptionsUnlocked = !DisplayedData.BatteryAssumptionsUnlocked;
        }
        #endregion

        #region button commands
        public void UploadConfigurationButton()
        {
            // success is ANDed across uploads. Because && short-circuits, once one upload fails no
            // later UploadParameter call is made, although the loop keeps running.
            var success = true;
            try
            {
                foreach (var param in ConfigParams)
                {

                    //Do not upload change parameters individually if the only changes are start/stop condition.
                    //These need simultaneous uploads to be valid
                    if (!param.Key.Equals("StartConditionDepth") && !param.Key.Equals("StartConditionDateValue") && !param.Key.Equals("StartConditionDelayMinutes") &&
                        !param.Key.Equals("StopConditionDepth") && !param.Key.Equals("StopConditionDateValue") && !param.Key.Equals("StopConditionNumberOfSamples"))
                    {
                        // SavePSDFiles and InversionModel are sent only when the firmware supports
                        // onboard PSD inversion; otherwise they are skipped without affecting
                        // success.
                        if (CanInvertPSDOnboard || (!param.Key.Equals("SavePSDFiles") && !param.Key.Equals("InversionModel")))
                            success = success && param.Value.UploadParameter(_instrumentConnection);

                        // Condition data is sent only for the condition currently selected,
                        // immediately after that condition's own upload. Switch, Digital and
                        // MaxMemBatt send no data.
                        switch (param.Key)
                        {
                            case "StartCondition":
                                switch (ConfigParams["StartCondition"].CurrentValue)
                                {
                                    case StartConditionType.Depth:
                                        success = success && ConfigParams["StartConditionDepth"].UploadParameter(_instrumentConnection, true);
                                        break;
                                    case StartConditionType.Time:
                                        success = success && ConfigParams["StartConditionDateValue"].UploadParameter(_instrumentConnection, true);
                                        break;
                                    case StartConditionType.Delay:
                                        success = success && ConfigParams["StartConditionDelayMinutes"].UploadParameter(_instrumentConnection, true);
                                        break;
                                }
                                break;
                            case "StopCondition":
                                switch (ConfigParams["StopCondition"].CurrentValue)
                                {
                                    case StopConditionType.Depth:
                                        success = success && ConfigParams["StopConditionDepth"].UploadParameter(_instrumentConnection, true);
                                        break;
                                    case StopConditionType.Time:
                                        success = success && ConfigParams["StopConditionDateValue"].UploadParameter(_instrumentConnection, true);
                                        break;
                                    case StopConditionType.SampleNumber:
                                        success = success && ConfigParams["StopConditionNumberOfSamples"].UploadParameter(_instrumentConnection, true);
                                        break;
                                }

                                break;
                        }
                    }
                }
            }
            catch
            {
                // Any exception aborts the whole upload as a lost connection, with no result
                // message shown.
                HandleConnectionLost();
                return;
            }

            // Only a fully successful upload shows the loaded message and publishes
            // InstrumentConfigurationChangedEvent.
            if (success)
            {
                MessageBox.Show(Global.GetString("Configure_ConfigurationLoadedText"), Global.GetString("Configure_ConfigurationLoadedTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                _events.PublishOnUIThread(new InstrumentConfigurationChangedEvent());
            }
            else
            {
                MessageBox.Show(Global.GetString("Configure_LoadFailedText"), Global.GetString("Configure_LoadFailedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public void ReadInstrumentConfigurationButton()
        {
            // On failure with nothing shown yet, this falls back to the saved or default
            // configuration.
            ReadInstrumentConfiguration();
        }

        public void SaveLOPFileButton()
        {
            // Uses the Windows Forms save dialog, whose ShowDialog returns a DialogResult, unlike
            // the WPF open dialog in LoadLOPFileButton.
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.Filter = "LOP File|*.lop";
            sfd.Title = Global.GetString("Configure_SaveLOPFile");
            sfd.AddExtension = true;
            sfd.DefaultExt = ".lop";
            sfd.OverwritePrompt = true;
            sfd.AutoUpgradeEnabled = true;
            sfd.ValidateNames = true;
            // The record is built from the form values before the dialog opens.
            var newConfig = CreateConfigRecordFromCurrentConfiguration();
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The file is written only on OK; cancelling writes nothing and shows no message.
                _textFileWriter.WriteLOPFile(sfd.FileName, newConfig);
                MessageBox.Show(Global.GetString("Configure_LOPFileSavedText") + " \n\n" + System.IO.Path.GetFileName(sfd.FileName), Global.GetString("Configure_LOPFileSavedHeader"), MessageBoxButton.OK, MessageBoxImage.Information);
            }


        }

        public void LoadLOPFileButton()
        {
            var ofd = new OpenFileDialog()
            {
                Multiselect = false,
                Filter = "LOP File(*.lop)|*.lop|All files (*.*)|*.*"
            };

            // The WPF dialog returns a nullable bool. Only true counts as a choice, so cancelling
            // shows no message.
            var result = ofd.ShowDialog();
            var path = ofd.FileName;
            var successfullLoad = false;
            // Process open file dialog box results
            if (result == true)
            {
                // The extension is compared case-insensitively via ToUpper; any other extension is
                // reported as invalid without reading the file.
                if (System.IO.Path.GetExtension(path).ToUpper().Equals(".LOP"))
                {
                    try
                    {
                        // Read or apply failures are swallowed and reported below as an invalid
                        // file. Values are applied with resetValueChangedFlags false, so while
                        // connected they count as unsaved changes until uploaded.
                        var config = _textFileReader.ReadLOPFile(path);
                        SetConfigurationParameters(config, false);
                        successfullLoad = true;
                    }
                    catch
                    {

                    }
                }

                if (!successfullLoad)
                {
                    MessageBox.Show(Global.GetString("Configure_InvalidLOPFileText"), Global.GetString("Configure_InvalidLOPFileHeader"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        public void ChangeEndcapConfigButton()
        {
            var endcapVm = IoC.Get<ConfigureEndcapIOViewModel>();
            // Window settings go through an ExpandoObject, which implements IDictionary<string,
            // object>, for the window manager. Left and Top place the dialog 100 units right of
            // and below the main window.
            dynamic settings = new ExpandoObject();
            settings.Title = "Auxiliary 6-pin Connector Configuration";
            settings.MinHeight = 600;
            settings.MinWidth = 600;
            settings.Height = 550;
            settings.Width = 600;
            settings.SizeToContent = SizeToContent.Manual;
            settings.WindowStartupLocation = WindowStartupLocation.Manual;
            settings.Left = Application.Current.MainWindow.Left + 100;
            settings.Top = Application.Current.MainWindow.Top + 100;

            // The dialog receives the live connection and the current endcap type before it opens.
            endcapVm.AttachConnection(_instrumentConnection);
            endcapVm.SetCurrentEndcapConfig(_endcapConfiguration);
            // ShowDialog is modal. The selection is read only after the dialog closes and is kept
            // only if the dialog reports a change.
            _windowManager.ShowDialog(endcapVm, null, settings);

            if(endcapVm.EndcapConfigChanged)
                _endcapConfiguration = endcapVm.SelectedEndcapConfig;
        }
        #endregion
        #endregion

        #region Private Methods

        private void HandleConnectionLost()
        {
            // Publishes the affected connection on the UI thread. This method only notifies and
            // changes no local state.
            ConnectionLostEvent evt = new ConnectionLostEvent()
            {
                Connection = _instrumentConnection
            };
            _events.PublishOnUIThread(evt);

        }
        #endregion

        #region Accordion controls

        /*  
            The user can click anywhere in a calendar, drop down or time selector widget to scroll the form. There are 
            some functional interactions with the mouse wheel that the user would need to close a dropdown, lose focus
            or to scroll the list. Below are events that allow a user to control its mouse wheel interaction depending 
            on if they are focused in the Wpf DateTimePicker or if their mouse is over it.

            The Preview event updates the _dateTimePickerHasFocus and _dateTimePickerHasMouse flags. The
            MouseWheel event is fired after the the PreviewMouseWheel and will manually scroll the Scrollview container
            if the focused bool is false. Setting e.Handled to true on either event will prevent underlying events from 
            being fired and avoid an infinite loop.
        */

        public void DateTimePickerGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        //Fires on PreviewGotKeyboardFocus event, prevents bubbling of scroll event if focused
        {
            // Set together with _dateTimePickerHasMouse and read only by
            // AccordionPreviewMouseWheel.
            _dateTimePickerHasFocus = true;
        }

        public void DateTimePickerLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        //Fires on PreviewLostKeyboardFocus event, always passes through scroll events from the mouse
        {
            _dateTimePickerHasFocus = false;
        }

        public void DateTimePickerMouseEnter(object sender, EventArgs e)
        //Fires on MouseEnter event, prevents bubbling of scroll event if focused
        {
            // Cleared by DateTimePickerMouseLeave; the picker keeps wheel input only while this
            // and the focus flag are both true.
            _dateTimePickerHasMouse = true;
        }

        public void DateTimePickerMouseLeave(object sender, EventArgs e)
        //Fires on MouseLeave event, always passes through scroll events from the mouse
        {
            _dateTimePickerHasMouse = false;
        }

        public void AccordionPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        /*
        The scrollview.PreviewMouseWheel event was never firing so this provides functional for scrolling the view
        when the cursor or the user's focus is otuside the DateTimePicker Control.
        Fires after the PreviewMouseWheel event - no issue with the event being passed down to the scrollviewer
        */
        {
            // The accordion scrolls unless the picker has both focus and the mouse, so a focused
            // picker with the mouse elsewhere still lets the form scroll. sender is expected to be
            // the ScrollViewer itself. Delta is halved with integer division, so a notch of +120
            // lowers the offset by 60 and moves toward the top.
            if (!_dateTimePickerHasFocus || !_dateTimePickerHasMouse)
            {
                (sender as System.Windows.Controls.ScrollViewer).ScrollToVerticalOffset(
                    (sender as System.Windows.Controls.ScrollViewer).VerticalOffset - e.Delta / 2);
                // Handled is set only when this code scrolled, so wheel events owned by the picker
                // still reach it.
                e.Handled = true;
            }
        }
        #endregion

    }
}
