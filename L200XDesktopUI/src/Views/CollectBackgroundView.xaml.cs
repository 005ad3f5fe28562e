/*
 * The background-collection view's code-behind only calls InitializeComponent to build its XAML
 * layout.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    public partial class CollectBackgroundView : UserControl
    {
        public CollectBackgroundView()
        {
            InitializeComponent();
        }
    }
}
