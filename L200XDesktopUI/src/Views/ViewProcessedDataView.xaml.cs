using L200XDesktopUI.ViewModels.DockableViewModels;
using System.IO;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock.Layout.Serialization;

namespace L200XDesktopUI.Views
{
    public partial class ViewProcessedDataView : UserControl
    {
        public ViewProcessedDataView()
        {
            InitializeComponent();
            Loaded += (s, e) => LoadLayout(DockManager, DataContext);
            Unloaded += (s, e) => SaveLayout(DockManager, DataContext);
        }

        /// <summary>
        /// Restores the saved panel layout once, while the screen shows no panels yet.
        /// </summary>
        public static void LoadLayout(Xceed.Wpf.AvalonDock.DockingManager dockManager, object dataContext)
        {
            if (dataContext is DockableHostViewModel host && host.VisibleDockableWindows.Count == 0)
            {
                host.LoadLayoutCommand.Execute(dockManager);
            }
        }

        /// <summary>
        /// Serializes the panel layout and hands the XML to the screen, which saves it.
        /// </summary>
        public static void SaveLayout(Xceed.Wpf.AvalonDock.DockingManager dockManager, object dataContext)
        {
            if (dataContext is DockableHostViewModel host)
            {
                StringWriter writer = new StringWriter();
                new XmlLayoutSerializer(dockManager).Serialize(writer);
                host.SaveLayoutCommand.Execute(writer.ToString());
            }
        }
    }
}
