using Caliburn.Micro;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout.Serialization;
using L200XDesktopUI.Helpers;
using L200XDesktopUI.Properties;

namespace L200XDesktopUI.ViewModels.DockableViewModels
{
    /// <summary>
    /// Base for screens that host dockable panels. Subclasses must set SavedLayoutSettingName to an
    /// existing settings key before either layout command runs, since both index Settings.Default
    /// with it.
    /// </summary>
    public abstract class DockableHostViewModel : Screen
    {
        private ICommand _loadLayoutCommand;
        private ICommand _saveLayoutCommand;
        public string SavedLayoutSettingName;

        public ObservableCollection<DockableBaseViewModel> VisibleDockableWindows { get; set; } = new ObservableCollection<DockableBaseViewModel>();

        public ICommand LoadLayoutCommand
        {
            get
            {
                if (_loadLayoutCommand == null)
                {
                    // Parameters that are not a DockingManager are ignored, so a wrong binding
                    // does nothing instead of throwing.
                    _loadLayoutCommand = new RelayCommand((p) => { if(p is DockingManager dockingManager) { LoadDockingManagerLayout(dockingManager); } });
                }
                return _loadLayoutCommand;
            }
        }

        public ICommand SaveLayoutCommand
        {
            get
            {
                if (_saveLayoutCommand == null)
                {
                    // Only a string parameter is saved; anything else, including null, leaves the
                    // stored layout unchanged.
                    _saveLayoutCommand = new RelayCommand((p) => { if (p is string layout) { SaveDockingManagerLayout(layout);  } });
                }
                return _saveLayoutCommand;
            }
        }

        /// <summary>
        /// This function is tied to the PropertyChanged event on dockable windows. This is used to update the bools that check if any particular dockable windows are open.
        /// https://spin.atomicobject.com/2015/09/25/mvvm-child-window/
        /// </summary>
        public void DockWindow_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DockableBaseViewModel dockableWindow = sender as DockableBaseViewModel;

            //Check if the window was closed by the user, if so set the window shown field to false so the window isn't opened the next time the user switches windows in the main view.
            if (e.PropertyName == "IsClosed")
            {
                // Only a change to closed acts; reopening a window is not handled here and must
                // add it back elsewhere.
                if (dockableWindow.IsClosed == true)
                {
                    dockableWindow.IsShown = false;
                    VisibleDockableWindows.Remove(dockableWindow);
                }
            }
        }

        /// <summary>
        /// Function to take in a DockingManager from the Reference passed in via bindng from the main window.
        /// Loads the layout settings from the windows default settings.
        /// </summary>
        /// <param name="dockingManager"></param>
        private void LoadDockingManagerLayout(DockingManager dockingManager)
        {
            // An empty or missing saved layout leaves the docking manager with its default
            // arrangement.
            if (string.IsNullOrEmpty(Settings.Default[SavedLayoutSettingName] as string)) return;

            try
            {
                StringReader theReader = new StringReader(Settings.Default[SavedLayoutSettingName] as string);
                XmlLayoutSerializer layoutSerializer = new XmlLayoutSerializer(dockingManager);
                // The callback must be attached before Deserialize so each restored panel can be
                // matched to a view model by the subclass.
                layoutSerializer.LayoutSerializationCallback += OnUpdateDockLayout;
                // Any failure while reading the stored XML is swallowed, so a bad saved layout
                // leaves whatever the deserializer had applied so far.
                layoutSerializer.Deserialize(theReader);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Function to take in a serialized layout passed in via bindng from the main window.
        /// Saves the layout to the windows default settings.
        /// </summary>
        /// <param name="xmlLayout"></param>
        private void SaveDockingManagerLayout(string xmlLayout)
        {
            Settings.Default[SavedLayoutSettingName] = xmlLayout;
            // Without Save the new layout would live only in memory and be lost when the program
            // exits.
            Settings.Default.Save();
        }

        /// <summary>
        /// Implement this in any child classes of this base class.
        /// Used to Add any windows back to a datacontainer that were open last time the program was closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public abstract void OnUpdateDockLayout(object sender, LayoutSerializationCallbackEventArgs args);
    }
}
