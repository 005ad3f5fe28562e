/*
 * The instrument configuration view's code-behind only calls InitializeComponent to build its XAML
 * layout.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    public partial class ConfigureInstrumentView : UserControl
    {
        public ConfigureInstrumentView()
        {
            InitializeComponent();
        }
    }
}
