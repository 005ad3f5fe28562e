/*
 * Holds the bindable state of the live-data screen: output file location, logging state,
 * instrument serial number, background date and styling, sampling settings and a sample-interval
 * error border. CanLogData, HasOutputFile and OutputFilePreview are read-only and computed from
 * BaseFileName and OutputDirectory on every read. They raise no events of their own, so the two
 * setters announce them explicitly. IsLogging likewise announces NotLogging, and
 * SampleIntervalTimingError drives the border color and thickness.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace L200XDesktopUI.Models
{
    public class LiveDataDisplayModel : INotifyPropertyChanged
    {
        private string _baseFileName;
        private string _outputDirectory;
        private bool _configOptionsEnabled = true;
        private string _processButtonText;
        private bool _isLogging;
        private ulong _SerialNumber;
        private string _backgroundDate;
        private bool _sphericalInversionModelSelected = true;
        private Brush _backgroundDateFontColor;
        /// <summary>
        /// Defaults are sample interval 1, measurement average 32, spherical inversion model
        /// selected, config options enabled, and a gray border with thickness 1, which matches the
        /// no-error state.
        /// </summary>
        private int _sampleInterval = 1;
        private int _measurementAverage = 32;
        private bool _showMeasurementAverage;
        private string _accessory;
        private bool _showOldBackgroundMessage;
        private bool _sampleIntervalTimingError;
        private Brush _errorBorderColor = Brushes.Gray;
        private int _errorBorderThickness = 1;

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        public string BaseFileName
        {
            get { return _baseFileName; }
            set
            {
                _baseFileName = value;
                NotifyPropertyChanged("BaseFileName");
                // The computed output properties depend on this value, so their names are
                // announced here; without these lines, bound controls would show stale enablement
                // and preview text.
                NotifyPropertyChanged("CanLogData");
                NotifyPropertyChanged("HasOutputFile");
                NotifyPropertyChanged("OutputFilePreview");
            }
        }

        public string OutputDirectory
        {
            get { return _outputDirectory; }
            set
            {
                _outputDirectory = value;
                NotifyPropertyChanged("OutputDirectory");
                // Uses the same dependent notifications as BaseFileName; both lists must match the
                // computed getters below.
                NotifyPropertyChanged("CanLogData");
                NotifyPropertyChanged("HasOutputFile");
                NotifyPropertyChanged("OutputFilePreview");
            }
        }

        /// <summary>
        /// Needs the directory to exist on disk and a non-empty base name. The disk check runs on
        /// each read, but views are only told to re-read it when BaseFileName or OutputDirectory is
        /// set. A folder created or removed afterwards is therefore not reflected until one of them
        /// changes.
        /// </summary>
        public bool CanLogData
        {
            get { return Directory.Exists(OutputDirectory) && !string.IsNullOrEmpty(BaseFileName); }
        }

        /// <summary>
        /// This is a text-only check: a non-empty directory string and base name count even if the
        /// folder does not exist, so HasOutputFile can be true while CanLogData is false.
        /// </summary>
        public bool HasOutputFile
        {
            get { return !string.IsNullOrEmpty(OutputDirectory) && !string.IsNullOrEmpty(BaseFileName); }
        }

        /// <summary>
        /// Shows a placeholder message until both parts are set, then joins them with Path.Combine.
        /// For example, directory "C:\Logs" and base name "run1" give "C:\Logs\run1"; no extension
        /// is added here.
        /// </summary>
        public string OutputFilePreview
        {
            get 
            {
                if (!HasOutputFile)
                {
                    return "No output file chosen";
                }

                return Path.Combine(OutputDirectory, BaseFileName); 
            }
        }

        public bool ConfigOptionsEnabled
        {
            get { return _configOptionsEnabled; }
            set 
            { 
                _configOptionsEnabled = value;
                NotifyPropertyChanged("ConfigOptionsEnabled");
            }
        }

        public string ProcessButtonText
        {
            get { return _processButtonText; }
            set
            {
                _processButtonText = value;
                NotifyPropertyChanged("ProcessButtonText");
            }
        }

        public bool IsLogging
        {
            get { return _isLogging; }
            set
            {
                _isLogging = value;
                NotifyPropertyChanged("IsLogging");
                // NotLogging is computed from IsLogging, so it must be announced alongside it for
                // bindings to the inverted value to refresh.
                NotifyPropertyChanged("NotLogging");
            }
        }

        public bool NotLogging
        {
            get { return !IsLogging; }
        }

        /// <summary>
        /// Stored as an unsigned 64-bit number and passed through without formatting.
        /// </summary>
        public ulong SerialNumber
        {
            get { return _SerialNumber; }
            set
            {
                _SerialNumber = value;
                NotifyPropertyChanged("SerialNumber");
            }
        }

        public string BackgroundDate
        {
            get { return _backgroundDate; }
            set
            {
                _backgroundDate = value;
                NotifyPropertyChanged("BackgroundDate");
            }
        }

        public bool SphericalInversionModelSelected
        {
            get { return _sphericalInversionModelSelected; }
            set
            {
                _sphericalInversionModelSelected = value;
                NotifyPropertyChanged("SphericalInversionModelSelected");
            }
        }

        public Brush BackgroundDateFontColor
        {
            get{ return _backgroundDateFontColor; }
            set
            {
                _backgroundDateFontColor = value;
                NotifyPropertyChanged("BackgroundDateFontColor");
            }
        }

        public int SampleInterval
        {
            get { return _sampleInterval; }
            set
            {
                _sampleInterval = value;
                NotifyPropertyChanged("SampleInterval");
            }
        }

        public int MeasurementAverage
        {
            get { return _measurementAverage; }
            set
            {
                _measurementAverage = value;
                NotifyPropertyChanged("MeasurementAverage");
            }
        }

        public bool ShowMeasurementAverage
        {
            get { return _showMeasurementAverage; }
            set
            {
                _showMeasurementAverage = value;
                NotifyPropertyChanged("ShowMeasurementAverage");
            }
        }

        public string Accessory
        {
            get { return _accessory; }
            set
            {
                _accessory = value;
                NotifyPropertyChanged("Accessory");
            }
        }

        public bool ShowOldBackgroundMessage
        {
            get { return _showOldBackgroundMessage; }
            set
            {
                _showOldBackgroundMessage = value;
                NotifyPropertyChanged("ShowOldBackgroundMessage");
            }
        }

        public bool SampleIntervalTimingError
        {
            get { return _sampleIntervalTimingError; }
            set
            {
                _sampleIntervalTimingError = value;
                NotifyPropertyChanged("SampleIntervalTimingError");

                // A single flag decides the border here: red with thickness 2 on error, gray with
                // thickness 1 otherwise. Each border change raises its own notification after
                // SampleIntervalTimingError's.
                if (_sampleIntervalTimingError)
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
    }
}
