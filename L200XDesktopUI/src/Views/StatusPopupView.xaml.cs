using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    /// <summary>
    /// Interaction logic for StatusPopupView.xaml
    /// </summary>
    public partial class StatusPopupView : UserControl
    {
        public StatusPopupView()
        {
            InitializeComponent();
        }
    }
}
