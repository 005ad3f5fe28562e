using System.ComponentModel;

namespace L200XDesktopUI.ViewModels.DockableViewModels
{
    /// <summary>
    /// One row of the numeric grid: a named value with its units.
    /// </summary>
    public class DataGridItem : INotifyPropertyChanged
    {
        private string _value;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }

        public string Units { get; set; }

        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
            }
        }
    }
}
