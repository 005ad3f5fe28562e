/*
 * Code-behind for a user control whose content comes entirely from its XAML markup.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    /// <summary>
    /// Interaction logic for StatusPopupConnectedView.xaml
    /// </summary>
    public partial class StatusPopupConnectedView : UserControl
    {
        public StatusPopupConnectedView()
        {
            // Builds the XAML-declared controls; named elements exist only after this call.
            InitializeComponent();
        }
    }
}
