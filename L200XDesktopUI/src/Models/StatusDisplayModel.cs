/*
 * Holds the bindable fields of a status view for a connected instrument. The values are pushed in
 * from elsewhere. Each property stores its value and raises PropertyChanged under its own name,
 * and no property sets or depends on another. Most instrument details, such as start and stop
 * conditions, schedule and clock time, are kept as ready-formatted strings, while storage, serial
 * number, firmware version and supply voltage are numbers. ControlsEnabled starts true. Every
 * other field starts at its type's default until it is first set.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace L200XDesktopUI.Models
{
    public class StatusDisplayModel:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers nothing is raised. Names are plain strings, so a renamed property
        /// needs its string changed as well.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        private string _autostart;
        public string AutoStart
        {
            get
            {
                return _autostart;
            }
            set
            {
                _autostart = value;
                NotifyPropertyChanged("AutoStart");
            }
        }

        private string _accessory;
        public string Accessory
        {
            get
            {
                return _accessory;
            }
            set
            {
                _accessory = value;
                NotifyPropertyChanged("Accessory");
            }
        }

        private string _startCondition;
        public string StartCondition
        {
            get
            {
                return _startCondition;
            }
            set
            {
                _startCondition = value;
                NotifyPropertyChanged("StartCondition");
            }
        }

        private string _stopCondition;
        public string StopCondition
        {
            get
            {
                return _stopCondition;
            }
            set
            {
                _stopCondition = value;
                NotifyPropertyChanged("StopCondition");
            }
        }

        private string _sampleSchedule;
        public string SampleSchedule
        {
            get
            {
                return _sampleSchedule;
            }
            set
            {
                _sampleSchedule = value;
                NotifyPropertyChanged("SampleSchedule");
            }
        }

        private string _instrumentTime;
        public string InstrumentTime
        {
            get
            {
                return _instrumentTime;
            }
            set
            {
                _instrumentTime = value;
                NotifyPropertyChanged("InstrumentTime");
            }
        }

        /// <summary>
        /// Held as an unsigned 64-bit count, so it can never be negative, and 0 is the lowest value
        /// it can show.
        /// </summary>
        private ulong _MBAvailable;
        public ulong MBAvailable
        {
            get
            {
                return _MBAvailable;
            }
            set
            {
                _MBAvailable = value;
                NotifyPropertyChanged("MBAvailable");
            }
        }

        /// <summary>
        /// Held as an int, unlike the ushort used in RawDataDisplayModel, so copying a value from
        /// there widens it without loss.
        /// </summary>
        private int _serialNumber;
        public int SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            set
            {
                _serialNumber = value;
                NotifyPropertyChanged("SerialNumber");
            }
        }

        private double _firmwareVersion;
        public double FirmwareVersion
        {
            get
            {
                return _firmwareVersion;
            }
            set
            {
                _firmwareVersion = value;
                NotifyPropertyChanged("FirmwareVersion");
            }
        }

        private string _backgroundDate;
        public string BackgroundDate
        {
            get
            {
                return _backgroundDate;
            }
            set
            {
                _backgroundDate = value;
                NotifyPropertyChanged("BackgroundDate");
            }
        }

        private double _supplyVolts;
        public double SupplyVolts
        {
            get
            {
                return _supplyVolts;
            }
            set
            {
                _supplyVolts = value;
                NotifyPropertyChanged("SupplyVolts");
            }
        }

        private string _endcapConfiguration;
        public string EndcapConfiguration
        {
            get
            {
                return _endcapConfiguration;
            }
            set
            {
                _endcapConfiguration = value;
                NotifyPropertyChanged("EndcapConfiguration");
            }
        }

        /// <summary>
        /// Null until set, and nothing here ties it to BackgroundDate, so the caller chooses the
        /// colour separately from the text.
        /// </summary>
        private Brush _backgroundDateFontColor;
        public Brush BackgroundDateFontColor
        {
            get
            {
                return _backgroundDateFontColor;
            }
            set
            {
                _backgroundDateFontColor = value;
                NotifyPropertyChanged("BackgroundDateFontColor");
            }
        }

        /// <summary>
        /// Not derived from BackgroundDate in this class, so the caller must set this flag whenever
        /// it updates the date.
        /// </summary>
        private bool _showOldBackgroundMsg;
        public bool ShowOldBackgroundMsg
        {
            get
            {
                return _showOldBackgroundMsg;
            }
            set
            {
                _showOldBackgroundMsg = value;
                NotifyPropertyChanged("ShowOldBackgroundMsg");
            }
        }

        private bool _firmwareUpdateAvailable;
        public bool FirmwareUpdateAvailable
        {
            get
            {
                return _firmwareUpdateAvailable;
            }
            set
            {
                _firmwareUpdateAvailable = value;
                NotifyPropertyChanged("FirmwareUpdateAvailable");
            }
        }

        /// <summary>
        /// Stored as a plain string with no checks. Any conversion into an image happens where it
        /// is bound.
        /// </summary>
        private string _LISSTInstrumentThumbnailSource;
        public string LISSTInstrumentThumbnailSource
        {
            get
            {
                return _LISSTInstrumentThumbnailSource;
            }
            set
            {
                _LISSTInstrumentThumbnailSource = value;
                NotifyPropertyChanged("LISSTInstrumentThumbnailSource");
            }
        }

        /// <summary>
        /// Starts true, so the controls are usable before anything first sets this flag.
        /// </summary>
        private bool _controlsEnabled = true;
        public bool ControlsEnabled
        {
            get 
            { 
                return _controlsEnabled; 
            }
            set 
            { 
                _controlsEnabled = value;
                NotifyPropertyChanged("ControlsEnabled");
            }
        }
    }
}
