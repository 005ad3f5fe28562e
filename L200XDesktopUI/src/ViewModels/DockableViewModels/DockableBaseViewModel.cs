/*
 * Holds the bindable state of one dockable pane: its tag, title, content id and closed and shown
 * flags, each raising PropertyChanged when set. The constructor derives the content id from the
 * tag. Closing, whether through Close or the bound close command, only sets the closed flag and
 * leaves the shown flag as it was.
 */
using L200XDesktopUI.Helpers;
using System.ComponentModel;
using System.Windows.Input;

namespace L200XDesktopUI.ViewModels.DockableViewModels
{
    public class DockableBaseViewModel : INotifyPropertyChanged
    {
        private DockableWindowTag _tag;
        private string _title;
        private bool _IsClosed;
        private bool _IsShown;
        private ICommand _CloseCommand;
        private string _contentId;

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        public DockableBaseViewModel(DockableWindowTag tag)
        {
            Tag = tag;
            // The content id is copied from the tag once, here; assigning Tag later does not
            // update it.
            ContentId = Tag.ToString();
        }

        public DockableWindowTag Tag
        {
            get => _tag;
            set
            {
                _tag = value;
                NotifyPropertyChanged("Tag");
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                NotifyPropertyChanged("Title");
            }
        }

        public bool IsClosed
        {
            get => _IsClosed;
            set
            {
                // Notifies only on an actual change, so repeated Close calls raise one IsClosed
                // event; Tag, Title and ContentId notify on every set, even with an equal value.
                if (_IsClosed != value)
                {
                    _IsClosed = value;
                    NotifyPropertyChanged("IsClosed");
                }
            }
        }

        public bool IsShown
        {
            get => _IsShown;
            set
            {
                if (_IsShown != value)
                {
                    _IsShown = value;
                    NotifyPropertyChanged("IsShown");
                }
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                // The command is built on first read and reused afterwards; its parameter is
                // ignored.
                return _CloseCommand
                    ?? (_CloseCommand = new RelayCommand((call) =>
                    {
                        Close();
                    }));
            }
        }

        public void Close()
        {
            IsClosed = true;
        }

        public string ContentId
        {
            get => _contentId;
            set
            {
                _contentId = value;
                NotifyPropertyChanged("ContentId");
            }
        }
    }
}
