using System.Windows;

namespace L200XDesktopUI.Helpers
{
    /// <summary>
    /// Asks whether existing output files are overwritten or appended to.
    /// </summary>
    public partial class FileOverwriteOrAppendDialog : Window
    {
        public enum AppendOverwriteButtonSelection
        {
            Overwrite,
            Append,
            Cancel
        }

        // Closing the window any other way than by Overwrite or Append leaves Cancel.
        private AppendOverwriteButtonSelection _selection = AppendOverwriteButtonSelection.Cancel;

        public FileOverwriteOrAppendDialog(string message)
        {
            InitializeComponent();
            Message.Text = message;
        }

        public AppendOverwriteButtonSelection getSelection()
        {
            return _selection;
        }

        private void OverwriteButton_Click(object sender, RoutedEventArgs e)
        {
            _selection = AppendOverwriteButtonSelection.Overwrite;
            DialogResult = true;
        }

        private void AppendButton_Click(object sender, RoutedEventArgs e)
        {
            _selection = AppendOverwriteButtonSelection.Append;
            DialogResult = true;
        }
    }
}
