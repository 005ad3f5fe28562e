/*
 * Builds a small modal window in code that tries to wake an instrument over a serial port by
 * sending bytes and checking for one of the given prompt strings. In one mode the user picks a
 * port and presses Wake. In the other, a caller passes a port and waking starts at once from the
 * constructor. Wake_Clicked opens or borrows the port and runs WakeOnCom on a background task,
 * which updates the status label through the dispatcher and reports whether a prompt was seen; the
 * task then sets DialogResult, which closes the window. Cancel, or a close from the title bar,
 * sets the shared cancel flag, which stops the wake loop between attempts.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Threading.Tasks;

namespace AlvaLix
{
    public class WakeFromSleep: Window
    {
        private ComboBox Coms;
        private volatile Label info;
        private volatile Label status;
        private Grid layout;
        private string[] prompt;
        private Button OK;
        private Button Cancel;
        /// <summary>
        /// Set by Cancel or a title-bar close. The background wake loop reads it at each attempt,
        /// and the task reads it before setting DialogResult, so a cancelled dialog keeps the
        /// result Cancel gave it.
        /// </summary>
        private bool cancel;
        /// <summary>
        /// Starts true, so any close the code did not start counts as cancelling; every code path
        /// that sets DialogResult clears it first so Window_Closing does not treat that close as a
        /// cancel.
        /// </summary>
        private Boolean closedViaToolbar = true;
        private SerialPort ProvidedPort;
        /// <summary>
        /// Rates tried in order on every wake attempt; a port opened by this dialog starts at the
        /// first entry.
        /// </summary>
        private int[] BaudRates;

        /// <summary>
        /// Port-picker mode: the user chooses a port from the list and presses Wake.
        /// </summary>
        public WakeFromSleep(string[] promptIn, int[] baudRates)
        {
            prompt = promptIn;
            LoadWindow();
            BaudRates = baudRates;
        }

        /// <summary>
        /// Wakes the instrument on the caller's port; the wake loop checks for the prompt at that
        /// port's own baud rate.
        /// </summary>
        public WakeFromSleep(string[] promptIn, SerialPort portIn)
        {
            prompt = promptIn;
            ProvidedPort = portIn;
            BaudRates = new[] { portIn.BaudRate };
            LoadWindow();
            // Only Cancel stays visible, stretched across both button columns, because waking
            // begins at once.
            OK.Visibility = Visibility.Hidden;
            Grid.SetColumn(Cancel, 0);
            Grid.SetColumnSpan(Cancel, 2);
            // Starts waking from the constructor with no sender; the provided port is used as it
            // is and is not opened or closed here.
            Wake_Clicked(null, null);
        }

        /// <summary>
        /// Lays out four grid rows: a heading, the port prompt with its drop-down, the status
        /// label, and the Wake and Cancel buttons.
        /// </summary>
        private void LoadWindow()
        {
            Height = 175;
            MinHeight = 175;
            Width = 460;
            MinWidth = 460;
            Title = "Wake LISST From Sleep";
            Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFF3F3F3");

            // Row index of the button strip, the fourth row.
            int row = 3;

            // Handled so that a close from the title bar can stop a wake that is still running.
            Closing += Window_Closing;

            layout = new Grid();

            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());
            // info
            info = new Label();
            info.Content = "Wake LISST From Sleep";
            info.FontSize = 18;
            info.HorizontalAlignment = HorizontalAlignment.Center;
            info.VerticalAlignment = VerticalAlignment.Center;
            layout.Children.Add(info);
            Grid.SetRow(info, 0);
            // list of COMs
            Grid comGridContainer = new Grid();
            comGridContainer.ColumnDefinitions.Add(new ColumnDefinition());
            comGridContainer.ColumnDefinitions.Add(new ColumnDefinition());
            // The info field is reused for this second label, so after layout it refers to the
            // port prompt rather than the heading.
            info = new Label();
            info.Content = "Select from a list of available ports:";
            info.HorizontalAlignment = HorizontalAlignment.Right;
            info.VerticalAlignment = VerticalAlignment.Bottom;
            comGridContainer.Children.Add(info);
            Grid.SetColumn(info, 0);
            Coms = new ComboBox();
            Coms.Height = 20;
            Coms.Width = 150;
            Coms.VerticalAlignment = VerticalAlignment.Bottom;
            Coms.HorizontalAlignment = HorizontalAlignment.Center;
            // Ports present when the window is built; with none, nothing is selected and Wake only
            // shows a status message.
            string[] names = SerialPort.GetPortNames();
            for (int i = 0; i < names.Count(); i++)
            {
                Coms.Items.Add(names[i]);
            }
            if (Coms.Items.Count > 0)
            {
                Coms.SelectedIndex = 0;
            }
            comGridContainer.Children.Add(Coms);
            Grid.SetColumn(Coms, 1);
            layout.Children.Add(comGridContainer);
            Grid.SetRow(comGridContainer, 1);
            // status
            Grid stackStatus = new Grid();
            stackStatus.ColumnDefinitions.Add(new ColumnDefinition());
            status = new Label();
            status.HorizontalAlignment = HorizontalAlignment.Center;
            status.VerticalAlignment = VerticalAlignment.Bottom;
            stackStatus.Children.Add(status);
            layout.Children.Add(stackStatus);
            Grid.SetRow(stackStatus, 2);
            // controls
            Grid stackControls = new Grid();
            stackControls.ColumnDefinitions.Add(new ColumnDefinition());
            stackControls.ColumnDefinitions.Add(new ColumnDefinition());
            OK = new Button();
            OK.Click += Wake_Clicked;
            OK.Height = 22;
            OK.Width = 75;
            Cancel = new Button();
            Cancel.Click += Cancel_Clicked;
            Cancel.Height = 22;
            Cancel.Width = 75;
            OK.Content = "Wake";
            Cancel.Content = "Cancel";
            stackControls.Children.Add(OK);
            Grid.SetColumn(OK, 0);
            stackControls.Children.Add(Cancel);
            Grid.SetColumn(Cancel, 1);
            layout.Children.Add(stackControls);
            Grid.SetRow(stackControls, row);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Content = layout;
            OK.Focus();
        }

        /// <summary>
        /// Chooses the port in one of three ways. A provided port is used as it is. Otherwise the
        /// selected name is opened at the first baud rate, 8 data bits, no parity and one stop bit;
        /// if opening throws, the dialog closes at once with false. If nothing is selected, only
        /// the status text changes. The wake runs on a background task so the window stays
        /// responsive while it sleeps and reads.
        /// </summary>
        private void Wake_Clicked(object sender, EventArgs e)
        {
            bool success = false;
            SerialPort port = new SerialPort();
            if (ProvidedPort != null)
            {
                // Shows the provided port's name in the drop-down, which is disabled below.
                Coms.SelectedItem = ProvidedPort.PortName;
                port = ProvidedPort;
            }
            else if (Coms.SelectedItem != null)
            {
                try
                {
                    string com = Coms.SelectedItem.ToString();
                    port = new SerialPort(com, BaudRates[0],
                        Parity.None, 8, StopBits.One);
                    port.Open();
                    Thread.Sleep(500); // Let the port open up before handshaking
                }
                catch
                {
                    closedViaToolbar = false;
                    DialogResult = false;
                    return;
                }
            }
            else
            {
                status.Content = "You must select a COM port first.";
                return;
            }
            status.Content = "Attempting to wake LISST";

            // Wake and the port list are not re-enabled, so a second wake cannot start on the same
            // dialog.
            OK.IsEnabled = false;
            Coms.IsEnabled = false;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // An exception from waking leaves success false, so the dialog reports
                    // failure.
                    success = WakeOnCom(port);
                }
                catch
                {
                }
                // A port opened here is closed even when waking throws.
                try
                {
                    if (ProvidedPort == null)
                    {
                        port.Close();
                        port.Dispose();
                    }
                }
                catch
                {
                }

                // DialogResult must be set on the UI thread; when cancel is already set, Cancel or
                // the closing window has ended the dialog and this step leaves the result alone.
                Dispatcher.Invoke(() =>
                {
                    if (!cancel)
                    {
                        closedViaToolbar = false;
                        DialogResult = success;
                    }
                });
            });
        }

        /// <summary>
        /// Makes up to 30 attempts, counted down in n, and stops early on cancel or detection. Each
        /// attempt writes the byte 3 three times, half a second apart. It then sets the port to
        /// each rate in BaudRates in turn and asks SQComms.checkForPrompt about the prompts. A true
        /// at any rate marks detection, but the remaining rates in that attempt are still tried, so
        /// the port is left at the last listed rate. The short read timeout applies only to these
        /// checks.
        /// </summary>
        private bool WakeOnCom(SerialPort port)
        {
            int previousReadTimeout = port.ReadTimeout;
            port.ReadTimeout = 100; // 100 milliseconds
            bool detected = false;
            int n = 30;
            while (n > 0 && cancel == false && detected == false)
            {
                port.Write(new byte[] { 3 }, 0, 1);
                Thread.Sleep(500);
                port.Write(new byte[] { 3 }, 0, 1);
                Thread.Sleep(500);
                port.Write(new byte[] { 3 }, 0, 1);
                string[] responseLines = new string[] { "empty" };
                for (int i = 0; i < BaudRates.Length; i++)
                {
                    port.BaudRate = BaudRates[i];
                    if (SQComms.checkForPrompt(port, prompt, responseLines))
                    {
                        detected = true;
                    }
                }
                // The countdown shows 30 on the first attempt and 1 on the last.
                Dispatcher.Invoke(() =>
                {
                    status.Content = "Attempting to wake LISST - " + n.ToString() + "...";
                });
                n--;
            }

            port.ReadTimeout = previousReadTimeout;

            return detected;
        }

        /// <summary>
        /// Sets cancel before DialogResult, so the wake loop stops at its next check and the
        /// background task does not overwrite the result.
        /// </summary>
        private void Cancel_Clicked(object sender, EventArgs e)
        {
            cancel = true;
            closedViaToolbar = false;
            DialogResult = false;
        }

        /// <summary>
        /// Lets the caller tell, after the dialog returns false, whether the user cancelled or the
        /// wake failed.
        /// </summary>
        public bool getCancelStatus()
        {
            return cancel;
        }

        /// <summary>
        /// A close started by the code has already cleared closedViaToolbar; any other close, such
        /// as the title-bar button, stops the wake loop.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (closedViaToolbar)
            {
                cancel = true;
            }
        }
    }
}
