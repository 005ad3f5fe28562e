/*
 * The dockable numeric grid view's code-behind only calls InitializeComponent to build its XAML
 * layout.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views.DockableViewModels
{
    public partial class DockableNumericGridView : UserControl
    {
        public DockableNumericGridView()
        {
            InitializeComponent();
        }
    }
}
