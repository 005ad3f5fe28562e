using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    public partial class ViewLiveDataView : UserControl
    {
        public ViewLiveDataView()
        {
            InitializeComponent();
            // The panel layout is restored and saved as on the view-file screen.
            Loaded += (s, e) => ViewProcessedDataView.LoadLayout(DockManager, DataContext);
            Unloaded += (s, e) => ViewProcessedDataView.SaveLayout(DockManager, DataContext);
        }
    }
}
