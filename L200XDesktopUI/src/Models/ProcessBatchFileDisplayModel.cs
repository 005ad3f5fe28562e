/*
 * Holds the bindable state of the batch-processing screen: the grid of files with their progress,
 * the output directory, background selection texts, model and VSF options, and the process button.
 * WaitingOnProcessing switches the button between a cancel look and a process look. The two model
 * check boxes cover for each other so that at least one stays checked. Button and background texts
 * come from Global.GetString lookups, and setters notify on every assignment.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace L200XDesktopUI.Models
{
    public class ProcessBatchFileDisplayModel : INotifyPropertyChanged
    {
        private int _numberOfFiles;
        private bool _waitingOnProcessing;
        /// <summary>
        /// Button text and color start null and stay that way until WaitingOnProcessing is first
        /// assigned.
        /// </summary>
        private Brush _processButtonColor;
        private string _processButtonText;
        private string _outputDirectory;
        /// <summary>
        /// Initial texts are looked up once, when the model is constructed; later display changes
        /// need an explicit assignment.
        /// </summary>
        private string _backgroundTypeText = Global.GetString("ProcessBatchFiles_RBNFile");
        private bool _sphericalModelChecked = true;
        private bool _irregularModelChecked = true;
        private bool _ComputeVSFChecked;
        private string _selectBackgroundButtonText = Global.GetString("ProcessBatchFiles_SelectBGTFile");
        /// <summary>
        /// Starts false, so config options are disabled until they are enabled explicitly.
        /// </summary>
        private bool _configOptionsEnabled;
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Rows reach the grid through an ObservableCollection, so adding or removing items updates
        /// the view, while each row's own PropertyChanged covers progress changes. NumberOfFiles is
        /// a separate count and is not derived from this collection.
        /// </summary>
        public ObservableCollection<BatchFileDataGridItem> DataGridItems { get; set; } =
            new ObservableCollection<BatchFileDataGridItem>();

        public int NumberOfFiles
        {
            get { return _numberOfFiles; }
            set
            {
                _numberOfFiles = value;
                NotifyPropertyChanged("NumberOfFiles");
            }
        }

        //also used for cancel operation
        public bool WaitingOnProcessing
        {
            get { return _waitingOnProcessing; }
            set
            {
                _waitingOnProcessing = value;
                NotifyPropertyChanged("WaitingOnProcessing");

                // True shows the cancel caption on an orange-red button; false restores the
                // process caption and a color that is parsed from a hex string on each assignment.
                if (_waitingOnProcessing)
                {
                    ProcessButtonText = Global.GetString("ProcessFiles_Cancel");
                    ProcessButtonColor = Brushes.OrangeRed;
                }
                else
                {
                    ProcessButtonText = Global.GetString("ProcessBatchFiles_ProcessFiles");
                    ProcessButtonColor = (Brush)(new BrushConverter().ConvertFromString("#FFF0F0F0"));
                }
            }
        }

        public Brush ProcessButtonColor
        {
            get { return _processButtonColor; }
            set
            {
                _processButtonColor = value;
                NotifyPropertyChanged("ProcessButtonColor");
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

        public bool CanProcessData
        {
            // Checked against the disk on each read, but only re-announced when OutputDirectory is
            // set.
            get { return Directory.Exists(OutputDirectory); }
        }

        public string OutputDirectory
        {
            get { return _outputDirectory; }
            set
            {
                _outputDirectory = value;
                NotifyPropertyChanged("OutputDirectory");
                NotifyPropertyChanged("CanProcessData");
            }
        }

        public string BackgroundTypeText
        {
            get { return _backgroundTypeText; }
            set
            {
                _backgroundTypeText = value;
                NotifyPropertyChanged("BackgroundTypeText");
            }
        }

        public bool SphericalModelChecked
        {
            get { return _sphericalModelChecked; }
            set
            {
                _sphericalModelChecked = value;
                NotifyPropertyChanged("SphericalModelChecked");

                //keep at least one model selected
                if (!_sphericalModelChecked)
                {
                    IrregularModelChecked = true;
                }
            }
        }

        public bool IrregularModelChecked
        {
            get { return _irregularModelChecked; }
            set
            {
                _irregularModelChecked = value;
                NotifyPropertyChanged("IrregularModelChecked");

                //keep at least one model selected
                if (!_irregularModelChecked)
                {
                    SphericalModelChecked = true;
                }
            }
        }

        public bool ComputeVSFChecked
        {
            get { return _ComputeVSFChecked; }
            set
            {
                _ComputeVSFChecked = value;
                NotifyPropertyChanged("ComputeVSFChecked");
            }
        }

        public string SelectBackgroundButtonText
        {
            get { return _selectBackgroundButtonText; }
            set
            {
                _selectBackgroundButtonText = value;
                NotifyPropertyChanged("SelectBackgroundButtonText");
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
    }
}
