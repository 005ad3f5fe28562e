/*
 * The endcap IO configuration view's code-behind only calls InitializeComponent to build its XAML.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    public partial class ConfigureEndcapIOView : UserControl
    {
        public ConfigureEndcapIOView()
        {
            InitializeComponent();
        }
    }
}
