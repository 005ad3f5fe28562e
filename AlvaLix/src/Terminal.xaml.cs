/*
 * Builds a serial terminal window and the small dialogs around it. The parameterless and baud-only
 * constructors lay out a port-selection dialog. Its Open handler opens a SerialPort and passes it
 * to the SerialPort constructor, which builds the terminal window. In that window a timer polls
 * the port every 150 ms, raises SerialDataReceived, writes to the log file and appends to a
 * trimmed text box on the UI thread. Keystrokes, typed text and pastes go to the port instead of
 * into the box, so what appears is what the port sends back. YModem transfers pause the polling so
 * protocol bytes are not consumed, and resume it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.IO;
using System.Timers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Threading;
using System.ComponentModel;

namespace AlvaLix
{
    /// <summary>
    /// One class serves two roles. When built by the first two constructors it is the
    /// port-selection dialog and uses the combo boxes and openedPort. When built by the SerialPort
    /// constructor it is the terminal window and uses the text box, timer, logging and transfer
    /// members.
    /// </summary>
    public class Terminal : Window
	{

		/// <summary>
		/// Display buffer for received text; typed input never lands here because the input
		/// handlers mark it handled after writing to the port.
		/// </summary>
		TextBox TermText;
		/// <summary>
		/// Port the terminal talks through. The SerialPort constructor expects it already open;
		/// this class only closes it through the setup dialog's openedPort path.
		/// </summary>
		SerialPort port;

		Grid layout;

		StreamWriter logWriter;
		bool logging;
		MenuItem logMenuItem;
		MenuItem wordWrapMenuItem;

		System.Timers.Timer WriteOutSerialBuffer;
		ScrollViewer TerminalScrollViewer;

		/// <summary>
		/// Trimming bounds for the display, in characters; AppendTerminalText trims only once the
		/// box reaches MaxNumCharacters, cutting back to MinNumCharacters.
		/// </summary>
		int MaxNumCharacters = 100000;
		int MinNumCharacters = 75000;
        /// <summary>
        /// Zero means the rate was not given to a constructor and is read from the baud combo box
        /// when Open is clicked.
        /// </summary>
        int BaudRate;
		string AdditionalTitle = "";
        string OpeningCommand = "";
        bool SuppressCarriageReturn;

        ComboBox ComPortSelectionComboBox;
        ComboBox BaudSelectionComboBox;

        /// <summary>
        /// Port opened by this setup dialog; it is closed and disposed when the terminal created
        /// from it closes.
        /// </summary>
        SerialPort openedPort;
        /// <summary>
        /// Shared by both transfer methods and reassigned for each transfer; each popup is modal,
        /// so one is open at a time.
        /// </summary>
        Window progressBarPopup;

        /// <summary>
        /// Setup dialog with both the port and baud-rate selectors; BaudRate stays 0 so
        /// Open_Clicked reads the combo box.
        /// </summary>
        public Terminal()
        {
            LayoutTerminalSetupDialog(true);
        }

        /// <summary>
        /// Setup dialog without a baud selector. The rate, opening command and carriage-return flag
        /// are kept here and handed to the terminal that Open_Clicked creates.
        /// </summary>
        public Terminal(int baud, string openingCmd = "", bool suppressCarriageReturn = false)
		{
			BaudRate = baud;
			OpeningCommand = openingCmd;
            SuppressCarriageReturn = suppressCarriageReturn;
            LayoutTerminalSetupDialog(false);
		}
        /// <summary>
        /// BaudSelection adds a fourth grid row for the baud selector, which is why the height and
        /// the button row change with it.
        /// </summary>
        private void LayoutTerminalSetupDialog(bool BaudSelection)
        {
            //
            //Create the dialog box
            Height = BaudSelection ? 185 : 145;
            MinHeight = BaudSelection ? 185 : 145;
            Width = 460;
            MinWidth = 460;
            Title = "Open Terminal";
            Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF3F3F3");

            // Button row index: 3 when the baud row occupies row 2, otherwise 2.
            int Row = BaudSelection ? 3 : 2;
            //
            //Layout the host grid.
            Grid Layout = new Grid();
            Layout.RowDefinitions.Add(new RowDefinition());
            Layout.RowDefinitions.Add(new RowDefinition());
            Layout.RowDefinitions.Add(new RowDefinition());
            if (BaudSelection){Layout.RowDefinitions.Add(new RowDefinition());}
            //
            //Layout the title
            Label title = new Label();
            title.Content = "Open a Terminal Window";
            title.FontSize = 18;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.VerticalAlignment = VerticalAlignment.Center;
            Layout.Children.Add(title);
            Grid.SetRow(title, 0);
            //
            //Layout the combobox for COM port selection
            Grid COMSelectLayout = new Grid();
            COMSelectLayout.ColumnDefinitions.Add(new ColumnDefinition());
            COMSelectLayout.ColumnDefinitions.Add(new ColumnDefinition());
            Label COMportselectionlabel = new Label();
            COMportselectionlabel.Content = "Select from a list of available ports:";
            COMportselectionlabel.HorizontalAlignment = HorizontalAlignment.Right;
            COMportselectionlabel.VerticalAlignment = VerticalAlignment.Center;
            COMSelectLayout.Children.Add(COMportselectionlabel);
            Grid.SetColumn(COMportselectionlabel, 0);
            ComPortSelectionComboBox = new ComboBox();
            ComPortSelectionComboBox.Height = 20;
            ComPortSelectionComboBox.Width = 150;
            ComPortSelectionComboBox.VerticalAlignment = VerticalAlignment.Center;
            ComPortSelectionComboBox.HorizontalAlignment = HorizontalAlignment.Center;
            // Port names are read once when the dialog is built, so devices attached later do not
            // appear until a new dialog is made.
            string[] portList =	SerialPort.GetPortNames();
			for (int i = 0; i < portList.Count(); i++){
				ComPortSelectionComboBox.Items.Add(portList[i]);
			}
            // With no ports the selection stays null and Open_Clicked shows the "Port Not
            // Selected" message instead of opening anything.
            if (ComPortSelectionComboBox.Items.Count > 0){ComPortSelectionComboBox.SelectedIndex = 0;}
            COMSelectLayout.Children.Add(ComPortSelectionComboBox);
            Grid.SetColumn(ComPortSelectionComboBox, 1);
            Layout.Children.Add(COMSelectLayout);
            Grid.SetRow(COMSelectLayout, 1);
            //
            //Layout the combobox for baud rate selection
            if (BaudSelection)
			{
                Grid BaudSelectLayout = new Grid();
                BaudSelectLayout.ColumnDefinitions.Add(new ColumnDefinition());
                BaudSelectLayout.ColumnDefinitions.Add(new ColumnDefinition());
                Label BaudRateLabel = new Label();
                BaudRateLabel.Content = "Baud Rate:";
                BaudRateLabel.HorizontalAlignment = HorizontalAlignment.Right;
                BaudRateLabel.VerticalAlignment = VerticalAlignment.Center;
                BaudSelectLayout.Children.Add(BaudRateLabel);
                Grid.SetColumn(BaudRateLabel, 0);
                BaudSelectionComboBox = new ComboBox();
                BaudSelectionComboBox.Height = 20;
                BaudSelectionComboBox.Width = 150;
                BaudSelectionComboBox.VerticalAlignment = VerticalAlignment.Center;
                BaudSelectionComboBox.HorizontalAlignment = HorizontalAlignment.Center;
                BaudSelectionComboBox.Items.Add(1200);
                BaudSelectionComboBox.Items.Add(2400);
				BaudSelectionComboBox.Items.Add(9600);
                BaudSelectionComboBox.Items.Add(19200);
                BaudSelectionComboBox.Items.Add(38400);
                BaudSelectionComboBox.Items.Add(57600);
                BaudSelectionComboBox.Items.Add(115200);
                BaudSelectionComboBox.Items.Add(230400);
                BaudSelectionComboBox.SelectedIndex = 2; //Default is 9600
                BaudSelectLayout.Children.Add(BaudSelectionComboBox);
                Grid.SetColumn(BaudSelectionComboBox, 1);
                Layout.Children.Add(BaudSelectLayout);
                Grid.SetRow(BaudSelectLayout, 2);
            }
            //
            //Layout the buttons
            Grid BtnLayout = new Grid();
            BtnLayout.ColumnDefinitions.Add(new ColumnDefinition());
            BtnLayout.ColumnDefinitions.Add(new ColumnDefinition());
            Button Openbtn = new Button();
            Openbtn.Click += Open_Clicked;
            Openbtn.Height = 22;
            Openbtn.Width = 75;
            Button Cancelbtn = new Button();
            Cancelbtn.Click += Cancel_Clicked;
            Cancelbtn.Height = 22;
            Cancelbtn.Width = 75;
            Openbtn.Content = "Open";
            Cancelbtn.Content = "Cancel";
            Openbtn.VerticalAlignment = VerticalAlignment.Center;
            Cancelbtn.VerticalAlignment = VerticalAlignment.Center;
            BtnLayout.Children.Add(Openbtn);
            Grid.SetColumn(Openbtn, 0);
            BtnLayout.Children.Add(Cancelbtn);
            Grid.SetColumn(Cancelbtn, 1);
            Layout.Children.Add(BtnLayout);
            // Places the buttons below the last selector row, whose index depends on
            // BaudSelection.
            Grid.SetRow(BtnLayout, Row);
            //
            //Finish up the dialog layout
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = Layout;
            // Focus on Open lets Enter accept the preselected port and rate at once.
            Openbtn.Focus();
        }
        //Pop up a window allowing the selection of a new baud rate for the terminal window
        void LayoutBaudRateSelectionDialog(object sender, EventArgs e)
        {
            Window BaudRate_Window = new Window();                                 
            BaudRate_Window.Height = 150;
            BaudRate_Window.MinHeight = 150;
            BaudRate_Window.Width = 350;
            BaudRate_Window.MinWidth = 350;
            BaudRate_Window.Title = "Set Baud Rate";
            BaudRate_Window.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF3F3F3");
            //
            //Layout the host grid.
            Grid Layout = new Grid();
            Layout.RowDefinitions.Add(new RowDefinition());
            Layout.RowDefinitions.Add(new RowDefinition());
            Layout.RowDefinitions.Add(new RowDefinition());
            //
            //Layout the title
            Label title = new Label();
            title.Content = "Change Terminal Baud Rate";
            title.FontSize = 18;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.VerticalAlignment = VerticalAlignment.Center;
            Layout.Children.Add(title);
            Grid.SetRow(title, 0);
            //
            //Layout the combobox for baud rate selection
            Grid BaudSelectLayout = new Grid();
            BaudSelectLayout.ColumnDefinitions.Add(new ColumnDefinition());
            BaudSelectLayout.ColumnDefinitions.Add(new ColumnDefinition());
            Label BaudRateLabel = new Label();
            BaudRateLabel.Content = "Baud Rate:";
            BaudRateLabel.HorizontalAlignment = HorizontalAlignment.Right;
            BaudRateLabel.VerticalAlignment = VerticalAlignment.Center;
            BaudSelectLayout.Children.Add(BaudRateLabel);
            Grid.SetColumn(BaudRateLabel, 0);
            // Reassigns the shared combo-box field; on a terminal instance the field is otherwise
            // unused, so this does not disturb the setup dialog.
            BaudSelectionComboBox = new ComboBox();
            BaudSelectionComboBox.Height = 20;
            BaudSelectionComboBox.Width = 150;
            BaudSelectionComboBox.VerticalAlignment = VerticalAlignment.Center;
            BaudSelectionComboBox.HorizontalAlignment = HorizontalAlignment.Center;
            BaudSelectionComboBox.Items.Add(1200);
            BaudSelectionComboBox.Items.Add(2400);
            BaudSelectionComboBox.Items.Add(9600);
            BaudSelectionComboBox.Items.Add(19200);
            BaudSelectionComboBox.Items.Add(38400);
            BaudSelectionComboBox.Items.Add(57600);
            BaudSelectionComboBox.Items.Add(115200);
            BaudSelectionComboBox.Items.Add(230400);
            // Preselects the port's current rate. A rate not in this list gives IndexOf -1, so
            // nothing is selected.
            BaudSelectionComboBox.SelectedIndex = BaudSelectionComboBox.Items.IndexOf(port.BaudRate);
            BaudSelectLayout.Children.Add(BaudSelectionComboBox);
            Grid.SetColumn(BaudSelectionComboBox, 1);
            Layout.Children.Add(BaudSelectLayout);
            Grid.SetRow(BaudSelectLayout, 1);
            //
            //Layout the buttons
            StackPanel btnLayout = new StackPanel();
            btnLayout.Orientation = Orientation.Horizontal;
            btnLayout.HorizontalAlignment = HorizontalAlignment.Right;
            Button changeBaudRatebtn = new Button();
            changeBaudRatebtn.Click += (s, ee) => {
                // Every item is an int; with nothing selected the rate is left as it is.
                if (BaudSelectionComboBox.SelectedValue is int baud) { port.BaudRate = baud; }
                BaudRate_Window.Close();
            };
            changeBaudRatebtn.Height = 22;
            changeBaudRatebtn.Width = 120;
            Button Cancelbtn = new Button();
            Cancelbtn.Click += (s, ee) => {
                BaudRate_Window.Close();
            };
            Cancelbtn.Height = 22;
            Cancelbtn.Width = 75;
            changeBaudRatebtn.Content = "Set Baud Rate";
            Cancelbtn.Content = "Cancel";
            changeBaudRatebtn.VerticalAlignment = VerticalAlignment.Center;
            Cancelbtn.VerticalAlignment = VerticalAlignment.Center;
            changeBaudRatebtn.Margin = new Thickness(8, 0, 8, 0);
            Cancelbtn.Margin = new Thickness(8, 0, 8, 0);
            btnLayout.Children.Add(changeBaudRatebtn);
            btnLayout.Children.Add(Cancelbtn);
            Layout.Children.Add(btnLayout);
            Grid.SetRow(btnLayout, 2);
            //
            //Finish up the dialog layout
            if (this.IsActive){ BaudRate_Window.Owner = this;}
            else{ BaudRate_Window.Owner = Application.Current.MainWindow; }
            BaudRate_Window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            BaudRate_Window.Content = Layout;
            changeBaudRatebtn.Focus();
            // ShowDialog blocks until Set or Cancel closes the popup. The owner is this terminal
            // when it is active, otherwise the application's main window, so the popup centers
            // over a visible window.
            BaudRate_Window.ShowDialog();
        }

        /// <summary>
        /// Builds the terminal window around an already open port. It sends the opening command
        /// synchronously on the calling thread and then starts the polling timer. port must be
        /// non-null because its PortName is read for the title.
        /// </summary>
        public Terminal(SerialPort INport, string openingCmd = "", string additionalTitle = "", bool suppressCarriageReturn = false)
		{
			AdditionalTitle = additionalTitle;
			// Wraps a non-empty extra title in parentheses, for example "probe" becomes "(probe)";
			// an empty one stays empty.
			if (!string.IsNullOrEmpty(AdditionalTitle)){ AdditionalTitle = "(" + AdditionalTitle + ")"; }

			port = INport;
            Height = 500;
			Width = 800;
			Title = "LISST Terminal - " + port.PortName + " " + AdditionalTitle;
			// Keeps the owner window's minimized or normal state in step with this one.
			StateChanged += Terminal_StateChanged;

			layout = new Grid();
			layout.RowDefinitions.Add(new RowDefinition());
			layout.RowDefinitions.Add(new RowDefinition());

			//Terminal text box
			TermText = new TextBox();
			// A monospaced font keeps columns of device output aligned.
			TermText.FontFamily = new FontFamily("Courier New");
			TermText.FontSize = 16;
			TermText.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
			TermText.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled; // Vertical is done manually
			TermText.TextWrapping = TextWrapping.NoWrap;
			// Undo history is switched off so repeated appends and trims of up to MaxNumCharacters
			// do not build an undo stack.
			TermText.IsUndoEnabled = false;
			TermText.BorderThickness = new Thickness(0);
			// AppendTerminalText moves the caret to the end on every chunk; handling this event
			// stops the caret move from scrolling the view itself.
			TermText.RequestBringIntoView += OnRequestBringIntoView;
			TermText.PreviewKeyDown += TermText_PreviewKeyDown;
			// Preview handlers run before the TextBox processes input, so they can send characters
			// to the port and mark them handled before they are inserted.
			TermText.PreviewTextInput += TermText_PreviewTextInput;
			// Pastes are redirected to the port by OnPaste instead of going into the box.
			DataObject.AddPastingHandler(TermText, OnPaste);

			// The text box is hosted in its own ScrollViewer, so AppendTerminalText and the key
			// handler can read and set the scroll offset directly.
			TerminalScrollViewer = new ScrollViewer();
			TerminalScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			TerminalScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			TerminalScrollViewer.Content = TermText;
			layout.Children.Add(TerminalScrollViewer);
			Grid.SetRow(TerminalScrollViewer, 1);
			// Row 0 holds the menu and sizes to it; HideMenuBar collapses this same row to zero
			// height.
			layout.RowDefinitions[0].Height = GridLength.Auto;

			//Menu bar
			Menu menuStrip = new Menu();
			layout.Children.Add(menuStrip);
			Grid.SetRow(menuStrip, 0);
			menuStrip.HorizontalAlignment = HorizontalAlignment.Stretch;
			menuStrip.VerticalAlignment = VerticalAlignment.Top;

			//File Menu
			MenuItem fileMenuItem = new MenuItem();
			fileMenuItem.Header = "File";
			menuStrip.Items.Add(fileMenuItem);

			MenuItem saveMenuItem = new MenuItem();
			fileMenuItem.Items.Add(saveMenuItem);
			saveMenuItem.Header = "Save Buffer...";
			saveMenuItem.InputGestureText = "Ctrl+S";
			saveMenuItem.Click += Save_Click;

			logMenuItem = new MenuItem();
			fileMenuItem.Items.Add(logMenuItem);
			logMenuItem.Header = "Log Buffer...";
			logMenuItem.InputGestureText = "Ctrl+L";
			logMenuItem.Click += Log_Click;

			MenuItem CloseMenuItem = new MenuItem();
			fileMenuItem.Items.Add(CloseMenuItem);
			CloseMenuItem.Header = "Close";
			CloseMenuItem.Click += Close_Click;

			//Format Menu
			MenuItem formatMenuItem = new MenuItem();
			formatMenuItem.Header = "Format";
			menuStrip.Items.Add(formatMenuItem);

			MenuItem clearMenuItem = new MenuItem();
			formatMenuItem.Items.Add(clearMenuItem);
			clearMenuItem.Header = "Clear Buffer";
			clearMenuItem.Click += Clear_Click;

			MenuItem increaseFontMenuItem = new MenuItem();
			formatMenuItem.Items.Add(increaseFontMenuItem);
			increaseFontMenuItem.Header = "Increase Font Size";
			increaseFontMenuItem.InputGestureText = "Ctrl+Up";
			increaseFontMenuItem.Click += Increase_Click;

			MenuItem decreaseFontMenuItem = new MenuItem();
			formatMenuItem.Items.Add(decreaseFontMenuItem);
			decreaseFontMenuItem.Header = "Decrease Font Size";
			decreaseFontMenuItem.InputGestureText = "Ctrl+Down";
			decreaseFontMenuItem.Click += Decrease_Click;

			wordWrapMenuItem = new MenuItem();
			formatMenuItem.Items.Add(wordWrapMenuItem);
			wordWrapMenuItem.Header = "Word Wrap";
			wordWrapMenuItem.IsCheckable = true;
			wordWrapMenuItem.IsChecked = false;
			// Wrapping turns off horizontal scrolling, since wrapped lines never exceed the width;
			// unchecking restores both.
			wordWrapMenuItem.Checked += (a, e) =>
            {
                TermText.TextWrapping = TextWrapping.Wrap;
                TerminalScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            };
			wordWrapMenuItem.Unchecked += (a,e) =>
            {
                TermText.TextWrapping = TextWrapping.NoWrap;
                TerminalScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            };

			//Transfer Menu
			MenuItem transferMenuItem = new MenuItem();
			transferMenuItem.Header = "Transfer";
			menuStrip.Items.Add(transferMenuItem);

            MenuItem sendFileMenuItem = new MenuItem();
            transferMenuItem.Items.Add(sendFileMenuItem);
            sendFileMenuItem.Header = "Y-Modem Send...";
            sendFileMenuItem.Click += SendFile_Click;

            MenuItem receiveFileMenuItem = new MenuItem();
            transferMenuItem.Items.Add(receiveFileMenuItem);
            receiveFileMenuItem.Header = "Y-Modem Receive...";
            receiveFileMenuItem.Click += ReceiveFile_Click;

            //Settings Menu
            MenuItem settingsMenuItem = new MenuItem();
            settingsMenuItem.Header = "Settings";
            menuStrip.Items.Add(settingsMenuItem);

            MenuItem changeBaudRateMenuItem = new MenuItem();
            settingsMenuItem.Items.Add(changeBaudRateMenuItem);
            changeBaudRateMenuItem.Header = "Change Baud Rate...";
            // The baud dialog changes the rate of the existing port in place; the port is not
            // reopened.
            changeBaudRateMenuItem.Click += LayoutBaudRateSelectionDialog;

            //
            //Finish up the window layout
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
			Content = layout;
			TermText.Focus();
			// windowClosing is subscribed here, before any Closing handler added by Open_Clicked,
			// so it runs first and stops polling before that handler closes the port.
			Closing += windowClosing;

			//
			//Send the opening command
			if (!string.IsNullOrEmpty(openingCmd))
			{
				// Any write failure here lands in the catch, which calls Close.
				try
				{
					// Clears input that arrived before the window opened, so it is not shown as
					// the first output.
					port.DiscardInBuffer();
					// A lone carriage return is sent as one write with no delay and no extra
					// carriage return after it.
					if (openingCmd == "\r") { port.Write("\r"); }
					else
					{
						// Other commands go one character at a time with a 100 ms pause, on the
						// calling thread; a 5-character command blocks for about 500 ms before the
						// window appears.
						for(int i = 0; i < openingCmd.Length; i++)
						{
							port.Write(openingCmd[i].ToString());
							System.Threading.Thread.Sleep(100);
						}
						// Unless suppressed, a carriage return ends the command.
						if (suppressCarriageReturn is false) { port.Write("\r");  }
					}
					// Unless suppressed, the echo and reply to the command are discarded; with
					// suppression they stay in the input buffer and appear on the first timer
					// tick.
					if (suppressCarriageReturn is false) { port.DiscardInBuffer(); }
				}
				catch { Close();  }
			}
			//
			//Start listening on the com port
			WriteOutSerialBuffer = new System.Timers.Timer();
			// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, so
			// OnWriteOutSerialBuffer has to marshal display updates through the dispatcher.
			WriteOutSerialBuffer.Elapsed += new ElapsedEventHandler(OnWriteOutSerialBuffer);
			// Polling every 150 ms groups incoming bytes into chunks; each tick reads everything
			// available at once.
			WriteOutSerialBuffer.Interval = 150;
			WriteOutSerialBuffer.Enabled = true;
			WriteOutSerialBuffer.Start();
		}

        /// <summary>
        /// Raised on the timer's thread-pool thread with each raw chunk, including chunks the
        /// display skips, so UI subscribers must marshal to their own dispatcher.
        /// </summary>
        public event EventHandler<string> SerialDataReceived;
        public void SetFontSize(double size)
		{
			// Non-positive sizes and calls made on a setup-dialog instance, which has no text box,
			// are ignored.
			if (TermText != null && size > 0) { TermText.FontSize = size;  }
		}

		/// <summary>
		/// Read-only mode removes the input handlers as well, so keys and typed text stop reaching
		/// the port.
		/// </summary>
		public void SetReadOnly(bool readOnly)
		{
			if (TermText == null) { return;  }
			TermText.IsReadOnly = readOnly;
			if (readOnly)
			{
				TermText.PreviewKeyDown -= TermText_PreviewKeyDown;
				TermText.PreviewTextInput -= TermText_PreviewTextInput; 
			}
			else
			{
				// Removing before adding keeps exactly one subscription of each handler, however
				// often this is called with false; removing a handler that is not attached does
				// nothing.
				TermText.PreviewKeyDown -= TermText_PreviewKeyDown;
				TermText.PreviewTextInput -= TermText_PreviewTextInput;
				TermText.PreviewKeyDown += TermText_PreviewKeyDown;
				TermText.PreviewTextInput += TermText_PreviewTextInput;
			}
		}

		/// <summary>
		/// Stops the timer so the port can be read by another consumer, such as a YModem transfer,
		/// without this window taking its bytes.
		/// </summary>
		public void PauseListeningToSerialPort()
		{
			WriteOutSerialBuffer.Stop();
		}

		public void ResumeListeningToSerialPort()
		{
			// Bytes that arrived while paused are discarded before polling restarts, so leftover
			// protocol traffic is not printed.
			port.DiscardInBuffer();
			WriteOutSerialBuffer.Start();
		}

		public void Send(string text)
		{
			// Write failures are swallowed and the text is dropped.
			try
			{
				port.Write(text);
			}catch { }
		}

		public UserControl GetTerminalAsUserControl()
		{
			// Wraps the window's own layout grid, not a copy. WPF lets an element have only one
			// logical parent, so the grid can be hosted in one place at a time.
			return new UserControl { Content = layout };
		}

		public void HideMenuBar()
		{
			// Collapses the menu row. The hotkeys keep working because they are handled in
			// TermText_PreviewKeyDown, not through the menu.
			if(layout.RowDefinitions.Count > 0) { layout.RowDefinitions[0].Height = new GridLength(0); }
		}

		private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
		{
			// prevent stupid horizontal scrolling of text box
			e.Handled = true;
		}

		private void Terminal_StateChanged(object sender, EventArgs e) {
			// Only windows with an Owner mirror their state; terminals created by Open_Clicked
			// have no Owner set and return here.
			if (Owner == null) {return;}
			// Only minimize and restore are mirrored; maximizing this window leaves the owner as
			// it is.
			if (WindowState == WindowState.Minimized)
			{
				Owner.WindowState = WindowState.Minimized;
			}
			else if (WindowState == WindowState.Normal)
			{
				Owner.WindowState = WindowState.Normal;
			}
		}

        // Closes the port selection dialog
        private void Cancel_Clicked(object sender, EventArgs e)
        {
            // Cancel closes the setup dialog without opening a port.
            Close();
        }

        // Opens the selected port in a new terminal window
        private void Open_Clicked(object sender, EventArgs e)
        {
            // The setup dialog hides rather than closes. It stays alive to own openedPort and is closed
            // when the terminal it opened closes; when no terminal opens, it shows again.
            Hide();
			// A null selection means the port list was empty.
			if (ComPortSelectionComboBox.SelectedItem != null)
			{
				string COM = ComPortSelectionComboBox.SelectedItem.ToString();
                // A rate given to the constructor takes precedence; otherwise the baud combo box
                // holds boxed ints, so the cast yields the chosen rate.
                if (BaudRate == 0)
				{
                    BaudRate = (int)BaudSelectionComboBox.SelectedValue;
                }
				try
				{
                    // Opens the port with no parity, 8 data bits and one stop bit; reads and
                    // writes time out after 100 ms.
                    openedPort = new SerialPort(COM, BaudRate, Parity.None, 8, StopBits.One);
					openedPort.ReadTimeout = 100;
					openedPort.WriteTimeout = 100;
                    openedPort.Open();
                    // Waits 500 ms after opening before the terminal is built and sends its
                    // opening command.
                    System.Threading.Thread.Sleep(500);
                    // The new terminal gets the port, the opening command and the carriage-return
                    // flag; it is shown modeless and has no Owner.
                    Terminal terminal = new Terminal(openedPort, OpeningCommand, "", SuppressCarriageReturn);
					// When the terminal closes, this handler disposes openedPort and closes the
					// hidden setup dialog, ending the dialog's lifetime together with the
					// terminal.
					terminal.Closing += ManualTerminalWindowClosing;
                    terminal.Show();
				}
				catch
				{
					// If the SerialPort constructor itself throws, openedPort still holds the previous
					// value, or null on the first attempt.
					openedPort.Close();
					openedPort.Dispose();
					MessageBox.Show(COM + " could not be opened. It may be in use by another program.", "Could Not Open COM Port", MessageBoxButton.OK, MessageBoxImage.Exclamation);
					// After a failure the hidden dialog is shown again so another port can be
					// chosen.
					Show();
				}
			}
			else{ MessageBox.Show("You must select a port from the list of availible ports.", "Port Not Selected", MessageBoxButton.OK, MessageBoxImage.Exclamation); Show();}
			
		}

		/// <summary>
		/// Runs during the terminal's Closing, after that terminal's own windowClosing has stopped
		/// its timer, so the port is not closed under an active poll schedule.
		/// </summary>
		private void ManualTerminalWindowClosing(object sender, EventArgs e)
		{
			openedPort.Close();
			openedPort.Dispose();
			Close();
		}

		private void OnPaste(object sender, DataObjectPastingEventArgs e)
		{
			// Non-text data returns without cancelling, leaving the paste to the TextBox's default
			// handling.
			if (! e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true)) {return;}
			string Data = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
			port.Write(Data);
			// Cancelling the paste keeps the text out of the box; it appears only if the device
			// sends it back.
			e.CancelCommand();
		}

		private void AppendTerminalText(string newText)
		{
			// Invoke is synchronous, so the timer thread waits until the UI thread has applied the
			// text at background priority; chunks are therefore applied in arrival order.
			Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
			{

				int NumNewChars = newText.Length;
				// Trims only once the box is full. With the box at 100,200 characters and 300
				// arriving, it is cut to its last 75,000 and grows to 75,300. If 120,000 arrive
				// while full, the box becomes the last 100,000 of them. Below the limit nothing is
				// trimmed, so 99,000 plus 5,000 gives 104,000 until the next chunk.
				if (TermText.Text.Length >= MaxNumCharacters)
				{
					//The buffer is full. We need to clip off some text
					if (NumNewChars >= MaxNumCharacters)
					{
						//We are recieving so much text so fast that we keep up by clipping off only the most recent MaxNumCharacters of new text
						TermText.Text = newText.Substring(NumNewChars - MaxNumCharacters);
						// That tail is the whole box now, so nothing is left to append.
						newText = "";
					}
					else
					{
						//This just means text was buffered and came in bulk. Drop the clipped text back down to MinNumCharacters from here to keep up
						TermText.Text = TermText.Text.Substring(TermText.Text.Length - MinNumCharacters);
					}
				}

				//Check if scrolled down. If so, stay scrolled down
				bool ScrolledDown = TerminalScrollViewer.VerticalOffset == TerminalScrollViewer.ScrollableHeight;
				//Append new text safely
				TermText.AppendText(newText);
				// ScrolledDown is read before the append, so a view at the bottom follows new text
				// while a view the user scrolled up stays where it is.
				TermText.CaretIndex = TermText.Text.Length;
				if (ScrolledDown) { TerminalScrollViewer.ScrollToBottom(); }

			}));
		}

		private void OnWriteOutSerialBuffer(Object source, ElapsedEventArgs e)
		{
			// Nothing happens on a tick with no pending bytes, so no empty events or appends
			// occur.
			if (port.BytesToRead > 0)
			{
				// ReadExisting returns everything buffered at once, so one tick gives one chunk of
				// any size.
				string newData = port.ReadExisting();
				SerialDataReceived?.Invoke(this, newData);
				// The log gets every raw chunk, including chunks the display skips below.
				if (logging) { logWriter.Write(newData); }
                // A chunk containing any backspace or DEL character is left off the display as a
                // whole, but it is still logged and raised.
                if (newData.Contains('\b') is false && newData.Contains('\x7F') is false)//filter out backspace and DEL characters
                { AppendTerminalText(newData); }
            }
		}

		private void TermText_PreviewKeyDown(object sender, EventArgs e)
		{
			// The handler is wired to PreviewKeyDown, so the arguments are always KeyEventArgs.
			KeyEventArgs key = (KeyEventArgs)e;

			//Force the window to snap the vertical scroll to the bottom of the terminal if a
			//key is pressed. Also, force it to snap the horizontal scroll to the left
			TerminalScrollViewer.ScrollToBottom();
			// Any key snaps the view to the bottom-left, where new output and the caret are.
			TerminalScrollViewer.ScrollToLeftEnd();

			//Special Keys
			if (key.Key == Key.Back) { port.Write("\b"); }
			// Backspace is written to the port but not marked handled, so the TextBox also applies
			// it locally. Return sends a carriage return and is handled.
			if (key.Key == Key.Return)
			{ port.Write("\r"); key.Handled = true; }
			// Ctrl+C sends the single byte 3 and is marked handled, so the TextBox does not copy
			// the selection.
			if (key.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{port.Write(new byte[] { 3 }, 0, 1); key.Handled = true; }

			//Settings Hotkeys
			if (key.Key == Key.Up && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{Increase_Click(null, EventArgs.Empty); key.Handled = true; return;}
			// Ctrl+Up and Ctrl+Down return early so they do not also fall through to the plain
			// arrow branches below and send arrow sequences.
			if (key.Key == Key.Down && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{Decrease_Click(null, EventArgs.Empty); key.Handled = true; return; }
			// Ctrl+S and Ctrl+L open dialogs from the key handler; they work even when the menu
			// row is hidden.
			if (key.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{Save_Click(null, EventArgs.Empty); key.Handled = true; }
			if (key.Key == Key.L && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{Log_Click(null, EventArgs.Empty); key.Handled = true; }

			//For some reason these don't come through on the TextInput handler, so we have to handle them here.
			if (key.Key == Key.Space){ port.Write(" "); key.Handled = true; }
			//Arrow keys
			if (key.Key == Key.Up) { port.Write("\u001B[A"); key.Handled = true; }
			if (key.Key == Key.Down) { port.Write("\u001B[B"); key.Handled = true; }
		}

		private void TermText_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// If Write throws, Handled is never set, so the character is inserted into the box
			// locally instead.
			try { port.Write(e.Text); e.Handled = true; }
			catch { }
		}

		private void windowClosing(object sender, EventArgs e)
		{
			// Stopping the timer first prevents further ticks from reading the port or writing to
			// the log after the window begins closing.
			WriteOutSerialBuffer.Stop();
			// Closes the log file if one was ever opened; the logging flag is not changed here.
			if(logWriter != null) { logWriter.Close(); }
        }

		private void Save_Click(object sender, EventArgs e)
		{
			// Saves only what the display holds, which after trimming may be fewer than all
			// received characters; use logging for a complete record.
			var dialog = new SaveFileDialog();
			dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
			dialog.DefaultExt = "txt";
			dialog.AddExtension = true;
			dialog.OverwritePrompt = true;
			if (dialog.ShowDialog().GetValueOrDefault())
			{
				// false overwrites an existing file; the dialog has already asked about
				// overwriting.
				StreamWriter writeToFile = new StreamWriter(dialog.FileName, false);
				writeToFile.Write(TermText.Text);
				writeToFile.Close();
			}
		}

		private void Close_Click(object sender, EventArgs e)
		{
			// Close raises Closing and runs windowClosing again. Timer.Stop and StreamWriter.Close
			// can both be called a second time without error.
			windowClosing(null, null);
			Close();
		}

		private void Increase_Click(object sender, EventArgs e)
		{
			// Grows in steps of 2 with no upper bound.
			TermText.FontSize += 2;
		}

		private void Decrease_Click(object sender, EventArgs e)
		{
			// Shrinks only when the result stays positive: from 16 it steps down to 2 and then
			// stops; a size of 3 set through SetFontSize goes to 1.
			if (TermText.FontSize > 2){TermText.FontSize -= 2;}
		}

		private void Clear_Click(object sender, EventArgs e)
		{
			// Clears only the display; the port buffer and any open log file are unaffected.
			TermText.Text = "";
		}

		/// <summary>
		/// Toggles logging. The first click picks a file and starts writing; the next one stops and
		/// closes it.
		/// </summary>
		private void Log_Click(object sender, EventArgs e)
		{
			//if we are logging, stop logging
			if (logging)
			{
				// Restores the header and the title without the logging suffix.
				logMenuItem.Header = "Log Buffer...";
				Title = "LISST Terminal - " + port.PortName + " " + AdditionalTitle;
				logging = false;
				// The flag is cleared before the writer is closed, so later timer ticks skip the
				// log.
				logWriter.Close();
				return;
			}
			//Otherwise, ask where to save the log file
			var dialog = new SaveFileDialog();
			dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
			dialog.DefaultExt = "txt";
			dialog.AddExtension = true;
			dialog.OverwritePrompt = true;
			if(dialog.ShowDialog().GetValueOrDefault())
			{
				// Opens a new file, overwriting any existing one; writes come from the timer
				// thread until logging stops.
				logWriter = new StreamWriter(dialog.FileName, false);
				//Ask if we should copy what is currently in the buffer
				if (MessageBox.Show("Would you like to add what is currently in the buffer to the log file?","Include Buffer?",MessageBoxButton.YesNo,MessageBoxImage.Question) == MessageBoxResult.Yes)
				{ logWriter.Write(TermText.Text); }
				//Indicate on the frame text that we are logging to a file
				Title = "LISST Terminal - " + port.PortName + " " + AdditionalTitle + "  (Logging to file: " + dialog.FileName + ")";
				// logging is set last, after the writer exists and the optional buffer copy is
				// written, so the timer never writes to a writer that is not yet ready.
				logMenuItem.Header = "Stop Logging";
				logging = true;
			}
		}

		// Method to select a destination folder and receive a file
		private void ReceiveFile_Click(object sender, EventArgs e)
        {
            // Uses the Windows Forms folder browser, since WPF here has only file dialogs.
            System.Windows.Forms.FolderBrowserDialog Dir_Browser = new System.Windows.Forms.FolderBrowserDialog();
			Dir_Browser.Description = "Select file destination";
			Dir_Browser.ShowNewFolderButton = true;

			//Display the dialog box
			if(Dir_Browser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// Receives into the chosen folder through this terminal's port; file names come
				// from the YModem object.
				YModem ymodem = new YModem(port);
                ProgressBar progressBar = new ProgressBar();
                progressBar.Maximum = 100;
                progressBar.Height = 25;
                progressBar.Width = 400;
                progressBar.VerticalAlignment = VerticalAlignment.Center;
                progressBar.HorizontalAlignment = HorizontalAlignment.Center;
                progressBar.Margin = new Thickness(5);

                Label transferCompletionStatus = new Label();
                transferCompletionStatus.FontSize = 18;
                transferCompletionStatus.HorizontalAlignment = HorizontalAlignment.Center;
                transferCompletionStatus.Visibility = Visibility.Hidden;

                Button cancelButton = new Button();
                cancelButton.Width = 50;
                cancelButton.Height = 25;
                cancelButton.Content = "Cancel";
                cancelButton.VerticalAlignment = VerticalAlignment.Center;
                cancelButton.HorizontalAlignment = HorizontalAlignment.Center;
                // One button serves both roles: while the transfer runs it cancels it, and once
                // the status label is visible it closes the popup.
                cancelButton.Click += (s, args) =>
                {
                    if (transferCompletionStatus.Visibility == Visibility.Visible) { progressBarPopup.Close(); }
                    else { ymodem.CancelOffload(); }
                };

                Label percentLabel = new Label();
                percentLabel.FontSize = 12;
                percentLabel.Content = "Starting...";
                percentLabel.HorizontalAlignment = HorizontalAlignment.Center;

                StackPanel stackpanel = new StackPanel();
                stackpanel.Orientation = Orientation.Horizontal;
                stackpanel.Margin = new Thickness(5);
                stackpanel.Children.Add(progressBar);
                stackpanel.Children.Add(percentLabel);

                Grid progressgrid = new Grid();
                progressgrid.RowDefinitions.Add(new RowDefinition());
                progressgrid.RowDefinitions.Add(new RowDefinition());
                progressgrid.Children.Add(stackpanel);
                Grid.SetRow(stackpanel, 0);
                progressgrid.Children.Add(cancelButton);
                Grid.SetRow(cancelButton, 1);
                progressgrid.Children.Add(transferCompletionStatus);
                Grid.SetRow(transferCompletionStatus, 0);

                // The popup is modal to this terminal and is shown only after the transfer task
                // has started.
                progressBarPopup = new Window();
                progressBarPopup.Height = 125;
                progressBarPopup.Width = 500;
                progressBarPopup.Owner = this;
                progressBarPopup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                progressBarPopup.Content = progressgrid;
                progressBarPopup.Title = "File Transmission Progress";
                progressBarPopup.ResizeMode = ResizeMode.NoResize;

                // The transfer runs on a background task, so the modal popup stays responsive
                // while progress events arrive.
                Task.Factory.StartNew(() => //Beginning of the transfer task
                {
                    ymodem.BytesTransfered += (o, a) =>
                    {
                        // Casting to float makes the division fractional: 512 of 2048 gives 25,
                        // shown as "25 %".
                        float overallRatio = (float)ymodem.filePosition / ymodem.fileSize * 100;
                        string OverallProgressText = ((int)overallRatio).ToString() + " %";
                        this.Dispatcher.Invoke(() =>
                        {
                            progressBar.Value = overallRatio;
                            percentLabel.FontSize = 18;
                            percentLabel.Content = OverallProgressText;

                        });
                    };
                    // Polling stops for the length of the transfer so the timer does not take
                    // protocol bytes from the port; resuming discards whatever is left in the
                    // buffer.
                    PauseListeningToSerialPort();
                    bool transferSuccessful = ymodem.ReceiveFile(Dir_Browser.SelectedPath);
                    ResumeListeningToSerialPort();
                    // The final status is applied on the UI thread: success first, then
                    // cancellation, otherwise failure.
                    this.Dispatcher.Invoke(() =>
                    {
                        stackpanel.Visibility = Visibility.Hidden;
                        transferCompletionStatus.Visibility = Visibility.Visible;
                        cancelButton.Content = "Close";
                        if (transferSuccessful) { transferCompletionStatus.Content = "File Transfer Completed"; }
                        else if (ymodem.IsCanceled) {transferCompletionStatus.Content = "File Transfer Canceled";}
                        else { transferCompletionStatus.Content = "File Transfer Failed"; }
                    });
                }); //End of transfer task

                // ShowDialog blocks until the Close button or the window's own close button shuts
                // the popup.
                progressBarPopup.ShowDialog();
            }
        }

		// Method to send a file
		private void SendFile_Click(object sender, EventArgs e)
		{
			// Sends one chosen file; the layout and cancel logic match ReceiveFile_Click, but the
			// transmit side is used.
			OpenFileDialog File_Browser = new OpenFileDialog();

			//Display the dialog box
			if (File_Browser.ShowDialog().GetValueOrDefault())
			{
                YModem ymodem = new YModem(port);
                ProgressBar progressBar = new ProgressBar();
                progressBar.Maximum = 100;
                progressBar.Height = 25;
                progressBar.Width = 400;
                progressBar.VerticalAlignment = VerticalAlignment.Center;
                progressBar.HorizontalAlignment = HorizontalAlignment.Center;
                progressBar.Margin = new Thickness(5);

                Label transferCompletionStatus = new Label();
                transferCompletionStatus.FontSize = 18;
                transferCompletionStatus.HorizontalAlignment = HorizontalAlignment.Center;
                transferCompletionStatus.Visibility = Visibility.Hidden;

                Button cancelButton = new Button();
                cancelButton.Width = 50;
                cancelButton.Height = 25;
                cancelButton.Content = "Cancel";
                cancelButton.VerticalAlignment = VerticalAlignment.Center;
                cancelButton.HorizontalAlignment = HorizontalAlignment.Center;
                // Before completion this cancels the send; once the status label is visible it
                // closes the popup.
                cancelButton.Click += (s, args) => {
                    if (transferCompletionStatus.Visibility == Visibility.Visible) { progressBarPopup.Close(); }
                    else {ymodem.CancelTransmit();}
                };
           
                Label percentLabel = new Label();
                percentLabel.FontSize = 12;
                percentLabel.Content = "Starting...";
                percentLabel.HorizontalAlignment = HorizontalAlignment.Center;

                StackPanel stackpanel = new StackPanel();
                stackpanel.Orientation = Orientation.Horizontal;
                stackpanel.Margin = new Thickness(5);
                stackpanel.Children.Add(progressBar);
                stackpanel.Children.Add(percentLabel);

                Grid progressgrid = new Grid();
                progressgrid.RowDefinitions.Add(new RowDefinition());
                progressgrid.RowDefinitions.Add(new RowDefinition());
                progressgrid.Children.Add(stackpanel);
                Grid.SetRow(stackpanel, 0);
                progressgrid.Children.Add(cancelButton);
                Grid.SetRow(cancelButton, 1);
                progressgrid.Children.Add(transferCompletionStatus);
                Grid.SetRow(transferCompletionStatus, 0);

                progressBarPopup = new Window();
                progressBarPopup.Height = 125;
                progressBarPopup.Width = 500;
                progressBarPopup.Owner = this;
                progressBarPopup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                progressBarPopup.Content = progressgrid;
                progressBarPopup.Title = "File Transmission Progress";
                progressBarPopup.ResizeMode = ResizeMode.NoResize;

                // Runs the send off the UI thread; progress and status go back through the
                // dispatcher.
                Task.Factory.StartNew(() => //Beginning of the transfer task
                {
                    ymodem.BytesTransfered += (o, a) => {
                        float overallRatio = (float)ymodem.filePosition / ymodem.fileSize * 100;
                        string OverallProgressText = ((int)overallRatio).ToString() + " %";
                        this.Dispatcher.Invoke(() => {
                            progressBar.Value = overallRatio;
                            percentLabel.FontSize = 18;
                            percentLabel.Content = OverallProgressText;
                        });
                    };
                    // Pausing stops the timer from reading the protocol replies during the send,
                    // and resuming discards what remains.
                    PauseListeningToSerialPort();
                    bool transferSuccessful = ymodem.SendFile(File_Browser.FileName );
                    ResumeListeningToSerialPort();
                    this.Dispatcher.Invoke(() => {
                        stackpanel.Visibility = Visibility.Hidden;
                        transferCompletionStatus.Visibility = Visibility.Visible;
                        cancelButton.Content = "Close";
                        if (transferSuccessful) { transferCompletionStatus.Content = "File Transfer Completed"; }
                        else if (ymodem.IsCanceled) { transferCompletionStatus.Content = "File Transfer Canceled"; }
                        else {transferCompletionStatus.Content = "File Transfer Failed";}
                    });
                }); //End of transfer task

                // The popup is shown after the task starts; the task's Invoke calls run inside
                // this modal loop.
                progressBarPopup.ShowDialog();
            }
        }
    }
}
