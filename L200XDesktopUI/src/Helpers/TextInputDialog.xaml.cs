/*
 * A window with a text box that gets focus on opening. OK sets DialogResult to true, and Answer
 * returns the box's text.
 */
using System.Windows;

namespace L200XDesktopUI.Helpers
{
    /// <summary>
    /// Interaction logic for TextInputDialog.xaml
    /// </summary>
    public partial class TextInputDialog : Window
    {
        public TextInputDialog()
        {
            InitializeComponent();
            txtAnswer.Focus();
        }

        public string Answer { get { return txtAnswer.Text; } }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
