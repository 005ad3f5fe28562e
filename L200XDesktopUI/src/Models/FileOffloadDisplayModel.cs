/*
 * Holds the bindable state of the file-offload screen. Every setter stores its value and raises
 * PropertyChanged with the property's own name, even when the value has not changed, so bindings
 * refresh on each assignment. The three collections are auto-properties whose setters raise no
 * notice: views see items added or removed, but replacing a collection object is not announced.
 * The owner must assign EnableHomeButton before the first write to ControlButtonsEnabled or
 * OffloadInProgress, because the cascade from those setters calls it.
 */
using static AlvaLix.SQComms;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace L200XDesktopUI.Models
{
    /// <summary>
    /// Display state for offloading files from the instrument. Setting OffloadInProgress cascades
    /// into CanOffload, ControlButtonsEnabled, both opacities and the main view's home button.
    /// </summary>
    public class FileOffloadDisplayModel : INotifyPropertyChanged
    {
        //Used to enable home button on main view
        public Action<bool> EnableHomeButton;

        /// <summary>
        /// Any int is stored; nothing checks it against the number of entries in BaudRates.
        /// </summary>
        private int _selectedBaudIndex;
        private int _localDirSelectedIndex;
        private bool _canOffload;
        /// <summary>
        /// Both opacities start at 0 and only get 1 or 0.5 once CanOffload or ControlButtonsEnabled
        /// is first assigned.
        /// </summary>
        private double _offloadButtonOpacity;
        private double _controlButtonsOpacity;
        private bool _controlButtonsEnabled;
        private bool _offloadInProgress;
        /// <summary>
        /// Starts false, so the missing-directory message is hidden until a caller shows it.
        /// </summary>
        private bool _dirDoesNotExistMsgVisibility;
        private string _currentDirString;

        /// <summary>
        /// The spinner starts at width 100 and full opacity but hidden, because _spinnerVisibility
        /// defaults to false.
        /// </summary>
        private int _spinnerWidth = 100;
        private double _spinnerOpacity = 1;
        private bool _spinnerVisibility;

        /// <summary>
        /// Progress bar values start at 0 and are stored unclamped, so the caller chooses the
        /// scale.
        /// </summary>
        private string _filesFoundOrSelectedText;
        private double _fileProgressBar;
        /// <summary>
        /// Progress texts start as "0 %" so the labels read as empty progress before any offload.
        /// </summary>
        private string _overallProgressText = "0 %";
        private string _fileProgressText = "0 %";
        private double _overallProgressBar;
        /// <summary>
        /// Looked up once at construction. The label reads the localized text followed by empty
        /// quotes until a file name is set.
        /// </summary>
        private string _currentFileOffloadName = Global.GetString("FileOffload_OffloadingFile") + " ''";
        /// <summary>
        /// Starts false, so the latency warning is hidden until set.
        /// </summary>
        private bool _latencyWarningVisible;
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            // With no subscriber the notice is dropped, so setters are safe to call before any
            // view binds.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Views bound to this collection see items as they are added or removed, because
        /// ObservableCollection raises its own change events.
        /// </summary>
        public ObservableCollection<FileStats> LocalDirectoryItems { get; set; } = new ObservableCollection<FileStats>();
        public ObservableCollection<FileStats> LISSTDataFiles { get; set; } = new ObservableCollection<FileStats>();
        public ObservableCollection<string> BaudRates { get; set; } = new ObservableCollection<string>();

        public int SelectedBaudIndex
        {
            get { return _selectedBaudIndex; }
            set
            {
                _selectedBaudIndex = value;
                NotifyPropertyChanged("SelectedBaudIndex");
            }
        }

        public int LocalDirSelectedIndex
        {
            get { return _localDirSelectedIndex; }
            set
            {
                _localDirSelectedIndex = value;
                NotifyPropertyChanged("LocalDirSelectedIndex");
            }
        }

        public bool CanOffload
        {
            get { return _canOffload; }
            set
            {
                _canOffload = value;
                NotifyPropertyChanged("CanOffload");
                // Set after the CanOffload notice: 1 when offloading is allowed and 0.5 when not.
                OffloadButtonOpacity = _canOffload ? 1 : 0.5;
            }
        }

        /// <summary>
        /// Usually set through CanOffload, but a direct write is also announced and lasts until
        /// CanOffload is assigned again.
        /// </summary>
        public double OffloadButtonOpacity
        {
            get { return _offloadButtonOpacity; }
            set
            {
                _offloadButtonOpacity = value;
                NotifyPropertyChanged("OffloadButtonOpacity");
            }
        }

        public double ControlButtonsOpacity
        {
            get { return _controlButtonsOpacity; }
            set
            {
                _controlButtonsOpacity = value;
                NotifyPropertyChanged("ControlButtonsOpacity");
            }
        }

        public bool ControlButtonsEnabled
        {
            get { return _controlButtonsEnabled; }
            set
            {
                _controlButtonsEnabled = value;
                NotifyPropertyChanged("ControlButtonsEnabled");
                // The home button is toggled together with the control buttons, so leaving the
                // screen is blocked whenever they are disabled.
                ControlButtonsOpacity = ControlButtonsEnabled ? 1 : 0.5;
                // Called on every assignment, with the new state, so the home button mirrors the
                // control buttons. This throws if EnableHomeButton is still null.
                EnableHomeButton(ControlButtonsEnabled);
            }
        }

        public bool OffloadInProgress
        {
            get { return _offloadInProgress; }
            set
            {
                _offloadInProgress = value;
                NotifyPropertyChanged("OffloadInProgress");
                // Starting an offload disables the offload button, the control buttons and,
                // through them, the home button. Clearing the flag re-enables all three.
                // OffloadInProgress is announced first.
                CanOffload = !OffloadInProgress;
                // Assigned after CanOffload, so the notices arrive in this order:
                // OffloadInProgress, CanOffload, OffloadButtonOpacity, ControlButtonsEnabled,
                // ControlButtonsOpacity, then the home-button callback. Example: setting true
                // leaves CanOffload false, OffloadButtonOpacity 0.5, ControlButtonsEnabled false
                // and ControlButtonsOpacity 0.5.
                ControlButtonsEnabled = !OffloadInProgress;
            }
        }

        public bool DirDoesNotExistMsgVisibility
        {
            get { return _dirDoesNotExistMsgVisibility; }
            set
            {
                _dirDoesNotExistMsgVisibility = value;
                NotifyPropertyChanged("DirDoesNotExistMsgVisibility");
            }
        }

        /// <summary>
        /// The path text is stored as given; it is not checked against the disk here, and
        /// DirDoesNotExistMsgVisibility is not updated from it.
        /// </summary>
        public string CurrentDirString
        {
            get { return _currentDirString; }
            set
            {
                _currentDirString = value;
                NotifyPropertyChanged("CurrentDirString");
            }
        }

        public int SpinnerWidth
        {
            get { return _spinnerWidth; }
            set
            {
                _spinnerWidth = value;
                NotifyPropertyChanged("SpinnerWidth");
            }
        }

        public double SpinnerOpacity
        {
            get { return _spinnerOpacity; }
            set
            {
                _spinnerOpacity = value;
                NotifyPropertyChanged("SpinnerOpacity");
            }
        }

        public bool SpinnerVisibility
        {
            get { return _spinnerVisibility; }
            set
            {
                _spinnerVisibility = value;
                NotifyPropertyChanged("SpinnerVisibility");
            }
        }

        public string FilesFoundOrSelectedText
        {
            get { return _filesFoundOrSelectedText; }
            set
            {
                _filesFoundOrSelectedText = value;
                NotifyPropertyChanged("FilesFoundOrSelectedText");
            }
        }

        public double FileProgressBar
        {
            get { return _fileProgressBar; }
            set
            {
                _fileProgressBar = value;
                NotifyPropertyChanged("FileProgressBar");
            }
        }

        /// <summary>
        /// The text is stored as given, so a caller that wants the "0 %" style must format it
        /// itself; it is not derived from OverallProgressBar.
        /// </summary>
        public string OverallProgressText
        {
            get { return _overallProgressText; }
            set
            {
                _overallProgressText = value;
                NotifyPropertyChanged("OverallProgressText");
            }
        }

        /// <summary>
        /// Holds the per-file percentage text; like the overall text, it is independent of
        /// FileProgressBar and must be updated alongside it.
        /// </summary>
        public string FileProgressText
        {
            get { return _fileProgressText; }
            set
            {
                _fileProgressText = value;
                NotifyPropertyChanged("FileProgressText");
            }
        }

        public double OverallProgressBar
        {
            get { return _overallProgressBar; }
            set
            {
                _overallProgressBar = value;
                NotifyPropertyChanged("OverallProgressBar");
            }
        }

        public bool LatencyWarningVisible
        {
            get { return _latencyWarningVisible; }
            set
            {
                _latencyWarningVisible = value;
                NotifyPropertyChanged("LatencyWarningVisible");
            }
        }

        /// <summary>
        /// The setter stores the value unchanged and does not add the localized prefix that the
        /// initial value carries, so a caller that keeps the label's format must build the full
        /// text.
        /// </summary>
        public string CurrentFileOffloadName
        {
            get { return _currentFileOffloadName; }
            set
            {
                _currentFileOffloadName = value;
                NotifyPropertyChanged("CurrentFileOffloadName");
            }
        }
    }
}
