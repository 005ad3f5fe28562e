/*
 * The dockable bar chart view's code-behind only calls InitializeComponent to build its XAML.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views.DockableViewModels
{
    public partial class DockableBarChartView : UserControl
    {
        public DockableBarChartView()
        {
            InitializeComponent();
        }
    }
}
