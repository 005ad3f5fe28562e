/*
 * The constructor builds this status popup from its XAML through InitializeComponent, and the
 * code-behind adds no logic of its own.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    /// <summary>
    /// Interaction logic for StatusPopupNoInstrumentView.xaml
    /// </summary>
    public partial class StatusPopupNoInstrumentView : UserControl
    {
        public StatusPopupNoInstrumentView()
        {
            InitializeComponent();
        }
    }
}
