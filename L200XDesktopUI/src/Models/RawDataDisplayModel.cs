/*
 * Holds the bindable state for a screen that shows a loaded raw data file, selects part of it by
 * sample position, and sets options for writing processed output. Each property stores its value
 * and then raises PropertyChanged under its own name, so WPF bindings refresh. Some setters do
 * more. SelectedMin and SelectedMax look up TimeStamps to fill the matching date strings, so
 * TimeStamps must be filled before those indices are set. BaseFileName, OutputDirectory and
 * ComputeVSFChecked raise notifications for the read-only properties computed from them.
 * WaitingOnProcessing and FileLoadingSpinnerVisible switch several display properties at once.
 */
using L200XDesktopUI.Helpers;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace L200XDesktopUI.Models
{
    public class RawDataDisplayModel:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Passes the name through as a plain string, so renaming a property also means changing
        /// its string here, or bindings stop updating. With no subscribers nothing is raised.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private bool _DisplayFullDataSet;
        public bool DisplayFullDataSet
        {
            get { return _DisplayFullDataSet; }
            set
            {
                _DisplayFullDataSet = value;
                NotifyPropertyChanged("DisplayFullDataSet");
            }
        }

        private long _NumberOfSamples;
        /// <summary>
        /// Set on its own and not computed from TimeStamps.Count, so the two can differ unless the
        /// caller keeps them in step.
        /// </summary>
        public long NumberOfSamples
        {
            get
            {
                return _NumberOfSamples;
            }
            set
            {
                _NumberOfSamples = value;
                NotifyPropertyChanged("NumberOfSamples");
            }
        }

        private int _SelectedMin;
        public int SelectedMin
        {
            get { return _SelectedMin; }
            set
            {
                _SelectedMin = value;
                NotifyPropertyChanged("SelectedMin");
                // SelectedMin is a 1-based position. The guard only compares against Count. For
                // example, with 10 timestamps a value of 10 reads TimeStamps[9], and 11 leaves
                // FirstSelectedDate unchanged. The date is set after SelectedMin is announced, so
                // listeners see the index change first.
                if (TimeStamps.Count >= SelectedMin)
                    FirstSelectedDate = Global.DateTimeToString(TimeStamps[SelectedMin - 1], null);
            }
        }

        private int _SelectedMax;
        public int SelectedMax
        {
            get { return _SelectedMax; }
            set
            {
                _SelectedMax = value;
                NotifyPropertyChanged("SelectedMax");
                // Same 1-based lookup as SelectedMin, but it fills LastSelectedDate. With 10
                // timestamps, SelectedMax 10 reads TimeStamps[9].
                if (TimeStamps.Count >= SelectedMax)
                    LastSelectedDate = Global.DateTimeToString(TimeStamps[SelectedMax - 1], null);
            }
        }

        private string _FileName;
        public string FileName
        {
            get { return _FileName; }
            set
            {
                _FileName = value;
                NotifyPropertyChanged("FileName");
            }
        }

        private ushort _SerialNumber;
        public ushort SerialNumber
        {
            get { return _SerialNumber; }
            set
            {
                _SerialNumber = value;
                NotifyPropertyChanged("SerialNumber");
            }
        }

        private string _accessories;
        public string Accessories
        {
            get { return _accessories; }
            set
            {
                _accessories = value;
                NotifyPropertyChanged("Accessories");
            }
        }

        private string _sampleProgramString;
        public string SampleProgramString
        {
            get { return _sampleProgramString; }
            set
            {
                _sampleProgramString = value;
                NotifyPropertyChanged("SampleProgramString");
            }
        }

        /// <summary>
        /// The file start and end dates are held as ready-formatted strings. Nothing in this class
        /// derives them from TimeStamps.
        /// </summary>
        private string _FileStartDate;
        public string FileStartDate
        {
            get { return _FileStartDate; }
            set
            {
                _FileStartDate = value;
                NotifyPropertyChanged("FileStartDate");
            }
        }

        private string _FileEndDate;
        public string FileEndDate
        {
            get { return _FileEndDate; }
            set
            {
                _FileEndDate = value;
                NotifyPropertyChanged("FileEndDate");
            }
        }

        private string _FirstSelectedDate;
        public string FirstSelectedDate
        {
            get { return _FirstSelectedDate; }
            set
            {
                _FirstSelectedDate = value;
                NotifyPropertyChanged("FirstSelectedDate");
            }
        }

        private string _LastSelectedDate;
        public string LastSelectedDate
        {
            get { return _LastSelectedDate; }
            set
            {
                _LastSelectedDate = value;
                NotifyPropertyChanged("LastSelectedDate");
            }
        }

        /// <summary>
        /// Reset to 0 whenever WaitingOnProcessing becomes false, so the next run starts from an
        /// empty bar.
        /// </summary>
        private double _progressBarPercentage;
        public double ProgressBarPercentage
        {
            get { return _progressBarPercentage; }
            set
            {
                _progressBarPercentage = value;
                NotifyPropertyChanged("ProgressBarPercentage");
            }
        }

        private bool _progressBarVisible;
        public bool ProgressBarVisible
        {
            get { return _progressBarVisible; }
            set
            {
                _progressBarVisible = value;
                NotifyPropertyChanged("ProgressBarVisible");
            }
        }

        /// <summary>
        /// Starts true, so the selection slider shows until processing begins. WaitingOnProcessing
        /// hides and restores it.
        /// </summary>
        private bool _sliderVisible = true;
        public bool SliderVisible
        {
            get { return _sliderVisible; }
            set
            {
                _sliderVisible = value;
                NotifyPropertyChanged("SliderVisible");
            }
        }

        #region L200XFileProcess
        private string _baseFileName;
        public string BaseFileName
        {
            get
            {
                return _baseFileName;
            }
            // CanProcessData, HasOutputFile, OutputFilePreview and ShowVsfNote have no setters, so
            // this setter is what refreshes them. A new property computed from BaseFileName must
            // be added to this list too.
            set
            {
                _baseFileName = value;
                NotifyPropertyChanged("BaseFileName");
                NotifyPropertyChanged("CanProcessData");
                NotifyPropertyChanged("HasOutputFile");
                NotifyPropertyChanged("OutputFilePreview");
                NotifyPropertyChanged("ShowVsfNote");
            }
        }

        private string _outputDirectory;
        public string OutputDirectory
        {
            get
            {
                return _outputDirectory;
            }
            // Raises the same set of derived notifications as BaseFileName, because those
            // properties depend on both values.
            set
            {
                _outputDirectory = value;
                NotifyPropertyChanged("OutputDirectory");
                NotifyPropertyChanged("CanProcessData");
                NotifyPropertyChanged("HasOutputFile");
                NotifyPropertyChanged("OutputFilePreview");
                NotifyPropertyChanged("ShowVsfNote");
            }
        }

        public bool CanProcessData
        {
            get
            {
                // Checks the file system on every read, unlike HasOutputFile, which only checks
                // the strings. A typed path that does not exist gives HasOutputFile true but
                // CanProcessData false.
                return System.IO.Directory.Exists(OutputDirectory) && !String.IsNullOrEmpty(BaseFileName);
            }
        }

        public bool HasOutputFile
        {
            get
            {
                return !String.IsNullOrEmpty(OutputDirectory) && !String.IsNullOrEmpty(BaseFileName);
            }
        }

        /// <summary>
        /// The combined path joins the two values. For example, directory "C:\out" and base "run1"
        /// give "C:\out\run1". If either is empty, the fixed message is shown instead.
        /// </summary>
        public string OutputFilePreview
        {
            get
            {
                if (!HasOutputFile)
                {
                    return "No output file chosen";
                }
                return System.IO.Path.Combine(OutputDirectory, BaseFileName);
            }
        }

        /// <summary>
        /// Lists the output suffixes, joined by four spaces. ".rtx" is always last. With both
        /// models checked it reads ".csv    _rs.csv    .rtx"; with only the spherical model checked
        /// it reads ".csv    .rtx". The model checkbox setters raise its notification.
        /// </summary>
        public string OutputFileList {
            get
            {
                List<string> extensions = new List<string>();
                if (SphericalModelChecked)
                {
                    extensions.Add(".csv");
                }
                if (IrregularModelChecked)
                {
                    extensions.Add("_rs.csv");
                }
                extensions.Add(".rtx");
                return String.Join("    ", extensions);
            }
        }

        /// <summary>
        /// True only when an output file is named and VSF computation is checked. It is refreshed
        /// from the BaseFileName, OutputDirectory and ComputeVSFChecked setters.
        /// </summary>
        public bool ShowVsfNote
        {
            get
            {
                return HasOutputFile && ComputeVSFChecked;
            }
        }

        private bool _sphericalModelChecked = true;
        public bool SphericalModelChecked
        {
            get
            {
                return _sphericalModelChecked;
            }
            // Clearing this box forces IrregularModelChecked on, so at least one model stays
            // selected. The two setters call each other only when given false and never pass false
            // on, so setting one false makes a single call that sets the other true, and the cycle
            // ends there.
            set
            {
                _sphericalModelChecked = value;
                NotifyPropertyChanged("SphericalModelChecked");
                NotifyPropertyChanged("OutputFileList");
                if (!value)
                {
                    IrregularModelChecked = true;
                }
            }
        }

        private bool _irregularModelChecked = true;
        public bool IrregularModelChecked
        {
            get
            {
                return _irregularModelChecked;
            }
            // Mirror of SphericalModelChecked. Clearing this box turns the spherical model back
            // on.
            set
            {
                _irregularModelChecked = value;
                NotifyPropertyChanged("IrregularModelChecked");
                NotifyPropertyChanged("OutputFileList");
                if (!value)
                {
                    SphericalModelChecked = true;
                }
            }
        }

        private bool _ComputeVSFChecked;
        public bool ComputeVSFChecked
        {
            get
            {
                return _ComputeVSFChecked;
            }
            set
            {
                _ComputeVSFChecked = value;
                NotifyPropertyChanged("ComputeVSFChecked");
                NotifyPropertyChanged("ShowVsfNote");
            }
        }

        /// <summary>
        /// Starts true and is set false while WaitingOnProcessing is true, so options cannot change
        /// during a run.
        /// </summary>
        private bool _configOptionsEnabled = true;
        public bool ConfigOptionsEnabled
        {
            get
            {
                return _configOptionsEnabled;
            }
            set
            {
                _configOptionsEnabled = value;
                NotifyPropertyChanged("ConfigOptionsEnabled");
            }
        }

        /// <summary>
        /// Has no initial value, so it stays null until WaitingOnProcessing is first assigned.
        /// </summary>
        private string _processButtonText;
        public string ProcessButtonText
        {
            get
            {
                return _processButtonText;
            }
            set
            {
                _processButtonText = value;
                NotifyPropertyChanged("ProcessButtonText");
            }
        }

        private Brush _processButtonColor;
        public Brush ProcessButtonColor
        {
            get
            {
                return _processButtonColor;
            }
            set
            {
                _processButtonColor = value;
                NotifyPropertyChanged("ProcessButtonColor");
            }
        }

        private bool _waitingOnProcessing;
        public bool WaitingOnProcessing
        {
            get
            {
                return _waitingOnProcessing;
            }
            // Switches the whole processing display together. When true, the button becomes a
            // cancel button with an OrangeRed fill, the slider is hidden, the progress bar is
            // shown and options are locked. When false, each of these is reversed, progress resets
            // to 0 and the button fill returns to opaque #FFF0F0F0. There is no check against the
            // old value, so assigning the same value again reapplies every change and raises every
            // notification again.
            set
            { 
                _waitingOnProcessing = value;
                NotifyPropertyChanged("WaitingOnProcessing");
                if (_waitingOnProcessing)
                {
                    ProcessButtonText = Global.GetString("ProcessFiles_Cancel");
                    SliderVisible = false;
                    ProgressBarVisible = true;
                    ConfigOptionsEnabled = false;
                    ProcessButtonColor= System.Windows.Media.Brushes.OrangeRed;
                }
                else
                {
                    ProcessButtonText = Global.GetString("ProcessFiles_ProcessFile");
                    ConfigOptionsEnabled = true;
                    SliderVisible = true;
                    ProgressBarVisible = false;
                    ProgressBarPercentage = 0;
                    ProcessButtonColor = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FFF0F0F0");
                }
            }     
        }
        #endregion // L200XFileProcess

        #region File Load
        private string _backgroundTypeText;
        public string BackgroundTypeText
        {
            get
            {
                return _backgroundTypeText;
            }
            set
            {
                _backgroundTypeText = value;
                NotifyPropertyChanged("BackgroundTypeText");
            }
        }

        private bool _fileLoadingSpinnerVisible = false;
        public bool FileLoadingSpinnerVisible
        {
            get
            {
                return _fileLoadingSpinnerVisible;
            }
            // Showing the spinner dims the accordion grid to 0.3 opacity and resets
            // FileLoadProgressBar to 0, so each load starts from empty. Hiding it restores full
            // opacity but leaves the progress value as it is.
            set
            {
                _fileLoadingSpinnerVisible = value;
                NotifyPropertyChanged("FileLoadingSpinnerVisible");
                if (FileLoadingSpinnerVisible)
                {
                    AccordionGridOpacity = 0.3;
                    FileLoadProgressBar = 0;
                }
                else
                {
                    AccordionGridOpacity = 1;
                }
            }
        }

        private double _accordionGridOpacity = 1;
        public double AccordionGridOpacity
        {
            get
            {
                return _accordionGridOpacity;
            }
            set
            {
                _accordionGridOpacity = value;
                NotifyPropertyChanged("AccordionGridOpacity");
            }
        }

        private double _fileLoadProgressBar;
        public double FileLoadProgressBar
        {
            get
            {
                return _fileLoadProgressBar;
            }
            set
            {
                _fileLoadProgressBar = value;
                NotifyPropertyChanged("FileLoadProgressBar");
            }
        }

        private bool _showLowTransmissionWarning;
        public bool ShowLowTransmissionWarning
        {
            get
            {
                return _showLowTransmissionWarning;
            }
            set
            {
                _showLowTransmissionWarning = value;
                NotifyPropertyChanged("ShowLowTransmissionWarning");
            }
        }
        #endregion // File Load

        /// <summary>
        /// Both collections report their own item changes. Replacing either instance through its
        /// setter raises no PropertyChanged, so a binding keeps the old collection. Change the
        /// contents in place instead.
        /// </summary>
        public ObservableCollection<double[]> AccordionData { get; set; } = new ObservableCollection<double[]>();
        public ObservableCollection<string> AccordionHeaders { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// A plain list with no change notification. The SelectedMin and SelectedMax setters read
        /// it at position minus one, so it must be filled before those are set.
        /// </summary>
        public List<DateTime> TimeStamps { get; set; } = new List<DateTime>();
    }
}
