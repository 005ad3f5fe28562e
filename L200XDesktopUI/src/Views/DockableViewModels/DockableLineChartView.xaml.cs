/*
 * The dockable line chart view's code-behind only calls InitializeComponent to build its XAML.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views.DockableViewModels
{
    public partial class DockableLineChartView : UserControl
    {
        public DockableLineChartView()
        {
            InitializeComponent();
        }
    }
}
