using System.Windows;

namespace L200XDesktopUI
{
    /// <summary>
    /// Interaction logic for App.xaml. The Bootstrapper in its resources starts the program.
    /// </summary>
    public partial class App : Application
    {
    }
}
