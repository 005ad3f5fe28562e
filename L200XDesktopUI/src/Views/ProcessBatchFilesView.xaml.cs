/*
 * The batch file processing view's code-behind only calls InitializeComponent to build its XAML.
 */
using System.Windows.Controls;

namespace L200XDesktopUI.Views
{
    public partial class ProcessBatchFilesView : UserControl
    {
        public ProcessBatchFilesView()
        {
            InitializeComponent();
        }
    }
}
