using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace L200XDesktopUI.Helpers
{
    /// <summary>
    /// Message box with an icon and buttons added by the caller. After ShowDialog,
    /// GetButtonPressIndex gives the index of the button pressed, in the order the buttons were
    /// added, or -1 when the window was closed without a button.
    /// </summary>
    public partial class L200XCustomDialogBox : Window
    {
        private string _iconSource;
        private int _buttonPressIndex = -1;

        public L200XCustomDialogBox()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return MessageText.Text; }
            set { MessageText.Text = value; }
        }

        /// <summary>
        /// A pack path such as "/Assembly;component/Resources/Icons/Icon.png", or an absolute URI.
        /// </summary>
        public string IconSource
        {
            get { return _iconSource; }
            set
            {
                _iconSource = value;
                IconImage.Source = new BitmapImage(new Uri(new Uri("pack://application:,,,/"), value));
            }
        }

        public void AddButton(string label)
        {
            Button button = new Button { Content = label, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), Tag = ButtonPanel.Children.Count };
            button.Click += Button_Click;
            ButtonPanel.Children.Add(button);
        }

        public int GetButtonPressIndex()
        {
            return _buttonPressIndex;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _buttonPressIndex = (int)((Button)sender).Tag;
            Close();
        }
    }
}
