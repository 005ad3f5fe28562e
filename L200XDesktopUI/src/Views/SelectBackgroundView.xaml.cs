/*
 * The background selection view's code-behind only calls InitializeComponent to build its XAML.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    public partial class SelectBackgroundView : UserControl
    {
        public SelectBackgroundView()
        {
            InitializeComponent();
        }
    }
}
