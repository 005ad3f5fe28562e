/*
 * Holds the bindable state of the instrument configuration screen: section header texts,
 * battery-life strings, option visibility flags and the error styling for sampling timing. Several
 * setters cascade into others. Enabling the BioBlock radio button hides the firmware-update text,
 * either timing error flag recomputes a shared red or gray border, and connecting an instrument
 * sets a group box opacity. UnsavedChanges is the only property that suppresses notifications for
 * repeated equal values; every other setter notifies on each assignment. Derived values change
 * only when their driving property is set, so their initial states come from field defaults.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace L200XDesktopUI.Models
{
    public class ConfigureInstrumentDisplayModel : INotifyPropertyChanged
    {
        private string _samplingScheduleHeader;
        private string _startConditionHeader;
        private string _stopConditionHeader;
        private string _accessoryHeader;
        private string _DataOutputHeader;
        private string _batteryLifeHeader;
        private bool _unsavedChanges;
        private bool _bioBlockRadioButtonEnabled;
        private bool _bioBlockFirmwareUpdateTextVisible;
        private double _timeToGetAverage;
        /// <summary>
        /// Border color and thickness start as null and zero; they get a real value only once
        /// SampleIntervalTimingError or BurstIntervalTimingError is assigned.
        /// </summary>
        private Brush _errorBorderColor;
        private int _errorBorderThickness;
        private bool _sampleIntervalTimingError;
        private bool _burstIntervalTimingError;
        private string _smallBatteryLifeString;
        private string _largeBatteryLifeString;
        private bool _batteryAssumptionsUnlocked;
        private bool _isInstrumentConnected;
        /// <summary>
        /// Opacity starts at zero until IsInstrumentConnected is first assigned, which writes 1 or
        /// 0.5.
        /// </summary>
        private double _connectedInstrumentGroupBoxOpacity;
        private bool _showEndcapIOConfigOption;
        private bool _showExternalDigitalInputOption;
        /// <summary>
        /// These two flags start true; the other visibility flags start false.
        /// </summary>
        private bool _showInstrumentAccessories = true;
        private bool _showSmallBatteryPackEndurance = true;
        private string _largeBatteryPackName;

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        public string SamplingScheduleHeader
        {
            get { return _samplingScheduleHeader; }
            set 
            { 
                _samplingScheduleHeader = value;
                NotifyPropertyChanged("SamplingScheduleHeader");
            }
        }

        public string StartConditionHeader
        {
            get { return _startConditionHeader; }
            set 
            { 
                _startConditionHeader = value;
                NotifyPropertyChanged("StartConditionHeader");
            }
        }

        public string StopConditionHeader
        {
            get { return _stopConditionHeader; }
            set 
            { 
                _stopConditionHeader = value;
                NotifyPropertyChanged("StopConditionHeader");
            }
        }

        public string AccessoryHeader
        {
            get { return _accessoryHeader; }
            set 
            { 
                _accessoryHeader = value;
                NotifyPropertyChanged("AccessoryHeader");
            }
        }

        public string DataOutputHeader
        {
            get { return _DataOutputHeader; }
            set 
            { 
                _DataOutputHeader = value;
                NotifyPropertyChanged("DataOutputHeader");
            }
        }

        public string BatteryLifeHeader
        {
            get { return _batteryLifeHeader; }
            set 
            { 
                _batteryLifeHeader = value;
                NotifyPropertyChanged("BatteryLifeHeader");
            }
        }

        public bool UnsavedChanges
        {
            get { return _unsavedChanges; }
            set
            {
                // The equality check means assigning the same value twice raises one event, not
                // two, so listeners do not react to edits that changed nothing.
                if (_unsavedChanges != value)
                {
                    _unsavedChanges = value;
                    NotifyPropertyChanged("UnsavedChanges");
                }
            }
        }

        public bool BioBlockRadioButtonEnabled
        {
            get { return _bioBlockRadioButtonEnabled; }
            set
            {
                _bioBlockRadioButtonEnabled = value;
                // After this setter the firmware-update text is always the inverse of the radio
                // button's enabled state: enabling the button hides the text, and disabling it
                // shows the text. The text's notification fires before this property's own.
                BioBlockFirmwareUpdateTextVisible = !BioBlockRadioButtonEnabled;
                NotifyPropertyChanged("BioBlockRadioButtonEnabled");
            }
        }

        /// <summary>
        /// Normally driven by BioBlockRadioButtonEnabled; a direct assignment is replaced the next
        /// time that property is set.
        /// </summary>
        public bool BioBlockFirmwareUpdateTextVisible
        {
            get { return _bioBlockFirmwareUpdateTextVisible; }
            set
            {
                _bioBlockFirmwareUpdateTextVisible = value;
                NotifyPropertyChanged("BioBlockFirmwareUpdateTextVisible");
            }
        }

        public double TimeToGetAverage
        {
            get { return _timeToGetAverage; }
            set
            {
                _timeToGetAverage = value;
                NotifyPropertyChanged("TimeToGetAverage");
            }
        }

        /// <summary>
        /// Set by both timing error setters rather than on its own; a direct assignment is
        /// overwritten the next time either flag is assigned.
        /// </summary>
        public Brush ErrorBorderColor
        {
            get { return _errorBorderColor; }
            set
            {
                _errorBorderColor = value;
                NotifyPropertyChanged("ErrorBorderColor");
            }
        }

        public int ErrorBorderThickness
        {
            get { return _errorBorderThickness; }
            set
            {
                _errorBorderThickness = value;
                NotifyPropertyChanged("ErrorBorderThickness");
            }
        }

        /// <summary>
        /// Stores the flag and notifies before recomputing the border, so listeners see
        /// SampleIntervalTimingError first and the border properties afterwards, each with its own
        /// event.
        /// </summary>
        public bool SampleIntervalTimingError
        {
            get { return _sampleIntervalTimingError; }
            set
            {
                _sampleIntervalTimingError = value;
                NotifyPropertyChanged("SampleIntervalTimingError");

                // Both flags share one border, so the style is decided from both. The border is
                // red with thickness 2 if either flag is true, and gray with thickness 1 only when
                // both are false. Example: with sample and burst both true, setting sample to
                // false leaves the border red because burst is still true.
                if (_sampleIntervalTimingError || _burstIntervalTimingError)
                {
                    ErrorBorderColor = Brushes.Red;
                    ErrorBorderThickness = 2;
                }
                else
                {
                    ErrorBorderColor = Brushes.Gray;
                    ErrorBorderThickness = 1;
                }
            }
        }

        public bool BurstIntervalTimingError
        {
            get { return _burstIntervalTimingError; }
            set
            {
                _burstIntervalTimingError = value;
                NotifyPropertyChanged("BurstIntervalTimingError");

                // Mirrors the check in SampleIntervalTimingError; the two must stay in step, or
                // the border would depend on which flag was set last.
                if (_burstIntervalTimingError || _sampleIntervalTimingError)
                {
                    ErrorBorderColor = Brushes.Red;
                    ErrorBorderThickness = 2;
                }
                else
                {
                    ErrorBorderColor = Brushes.Gray;
                    ErrorBorderThickness = 1;
                }
            }
        }

        /// <summary>
        /// Battery-life texts are stored as already-formatted strings; no calculation happens in
        /// this model.
        /// </summary>
        public string SmallBatteryLifeString
        {
            get { return _smallBatteryLifeString; }
            set
            {
                _smallBatteryLifeString = value;
                NotifyPropertyChanged("SmallBatteryLifeString");
            }
        }

        public string LargeBatteryLifeString
        {
            get { return _largeBatteryLifeString; }
            set
            {
                _largeBatteryLifeString = value;
                NotifyPropertyChanged("LargeBatteryLifeString");
            }
        }

        public bool BatteryAssumptionsUnlocked
        {
            get { return _batteryAssumptionsUnlocked; }
            set
            {
                _batteryAssumptionsUnlocked = value;
                NotifyPropertyChanged("BatteryAssumptionsUnlocked");
            }
        }

        public bool IsInstrumentConnected
        {
            get { return _isInstrumentConnected; }
            set
            {
                _isInstrumentConnected = value;
                NotifyPropertyChanged("IsInstrumentConnected");

                // Reads the property just assigned: connected gives full opacity 1, and
                // disconnected dims the group box to 0.5. Setting the same value again still
                // raises both notifications.
                ConnectedInstrumentGroupBoxOpacity = IsInstrumentConnected ? 1 : 0.5;
            }
        }
        /// <summary>
        /// Derived from IsInstrumentConnected but still settable directly; a direct value lasts
        /// until IsInstrumentConnected is next assigned.
        /// </summary>
        public double ConnectedInstrumentGroupBoxOpacity
        {
            get { return _connectedInstrumentGroupBoxOpacity; }
            set
            {
                _connectedInstrumentGroupBoxOpacity = value;
                NotifyPropertyChanged("ConnectedInstrumentGroupBoxOpacity");
            }
        }

        public bool ShowEndcapIOConfigOption
        {
            get { return _showEndcapIOConfigOption; }
            set
            {
                _showEndcapIOConfigOption = value;
                NotifyPropertyChanged("ShowEndcapIOConfigOption");
            }
        }

        public bool ShowExternalDigitalInputOption
        {
            get { return _showExternalDigitalInputOption; }
            set
            {
                _showExternalDigitalInputOption = value;
                NotifyPropertyChanged("ShowExternalDigitalInputOption");
            }
        }

        public bool ShowInstrumentAccessories
        {
            get { return _showInstrumentAccessories; }
            set
            {
                _showInstrumentAccessories = value;
                NotifyPropertyChanged("ShowInstrumentAccessories");
            }
        }

        public bool ShowSmallBatteryPackEndurance
        {
            get { return _showSmallBatteryPackEndurance; }
            set
            {
                _showSmallBatteryPackEndurance = value;
                NotifyPropertyChanged("ShowSmallBatteryPackEndurance");
            }
        }

        public string LargeBatteryPackName
        {
            get { return _largeBatteryPackName; }
            set
            {
                _largeBatteryPackName = value;
                NotifyPropertyChanged("LargeBatteryPackName");
            }
        }
    }
}
