/*
 * Holds one row of the batch-file grid: a file name, its size and a processing progress value.
 * Each property raises PropertyChanged with its own name whenever it is assigned, so a bound grid
 * cell refreshes as progress is updated.
 */
using System.ComponentModel;

namespace L200XDesktopUI.Models
{
    public class BatchFileDataGridItem : INotifyPropertyChanged
    {
        private string _filename;
        private long _fileSize;
        private double _progress;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; every setter calls it
        /// unconditionally, so assigning an unchanged value still notifies.
        /// </summary>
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

        public long FileSize
        {
            get { return _fileSize; }
            set
            {
                _fileSize = value;
                NotifyPropertyChanged("FileSize");
            }
        }
        public double Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }
    }
}
