/*
 * The constructor builds this status popup from its XAML through InitializeComponent, and the
 * code-behind holds no other logic.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    /// <summary>
    /// Interaction logic for StatusPopupProgramRunningView.xaml
    /// </summary>
    public partial class StatusPopupProgramRunningView : UserControl
    {
        public StatusPopupProgramRunningView()
        {
            InitializeComponent();
        }
    }
}
