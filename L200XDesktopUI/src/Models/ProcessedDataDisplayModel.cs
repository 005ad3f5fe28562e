/*
 * Holds what the processed-data view shows about a loaded file: its name, start and end dates as
 * text, the sample count, a list of timestamps and the currently selected sample. SelectedSample
 * is one-based and is kept within the sample count when it is assigned.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace L200XDesktopUI.Models
{
    public class ProcessedDataDisplayModel : INotifyPropertyChanged
    {
        private string _filename;
        private string _startDate;
        private string _endDate;
        private long _numberOfSamples;
        /// <summary>
        /// One-based index; it starts at 1 even before NumberOfSamples is known.
        /// </summary>
        private int _selectedSample = 1;

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }
        
        public string Filename
        {
            get { return _filename; }
            set
            {
                _filename = value;
                NotifyPropertyChanged("Filename");
            }
        }

        public string StartDate
        {
            get { return _startDate; }
            set
            {
                _startDate = value;
                NotifyPropertyChanged("StartDate");
            }
        }

        public string EndDate
        {
            get { return _endDate; }
            set
            {
                _endDate = value;
                NotifyPropertyChanged("EndDate");
            }
        }

        public long NumberOfSamples
        {
            get { return _numberOfSamples; }
            set
            {
                _numberOfSamples = value;
                NotifyPropertyChanged("NumberOfSamples");
            }
        }

        public int SelectedSample
        {
            get { return _selectedSample; }
            set
            {
                // Values outside 1 to NumberOfSamples are dropped silently, with no event; with 10
                // samples, assigning 11 or 0 leaves the old selection. While NumberOfSamples is 0,
                // every assignment is ignored. Lowering NumberOfSamples does not re-clamp an
                // existing selection.
                if (value > 0 && value <= NumberOfSamples)
                {
                    _selectedSample = value;
                    NotifyPropertyChanged("SelectedSample");
                }
            }
        }

        public List<System.DateTime> TimeStamps { get; set; } = new List<System.DateTime>();
    }
}
