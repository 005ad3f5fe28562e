/*
 * Builds, in code, a modal dialog where the user either turns on automatic search for the
 * instrument's port or picks one of the serial ports present now, and can also pick an offload
 * baud rate. The constructor lays out a grid of rows: a title, the port row, an optional baud row,
 * and the buttons. It also sets each control from the caller's previous choices. OK closes the
 * dialog with a true result only when auto search is on or a port is selected; Cancel closes it
 * with false. After ShowDialog returns, the caller reads the choices through getComSelection and
 * getBaudSelection.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlvaLix
{
    public class ComSettings : Window
    {
        /// <summary>
        /// Filled from SerialPort.GetPortNames when the dialog is built, and disabled whenever
        /// AutoSearch is checked.
        /// </summary>
        ComboBox Coms;
        /// <summary>
        /// Created only when the constructor gets a PreviousBaud from 0 to 7. Its item positions
        /// match the rate table, so the selected index is what callers get back.
        /// </summary>
        ComboBox Baud;
        Label info;
        /// <summary>
        /// Checked and Unchecked both go to handlers that enable or disable Coms and dim or restore
        /// the port label.
        /// </summary>
        CheckBox AutoSearch;
        Grid layout;

        /// <summary>
        /// b_auto sets whether auto search starts checked. PreviousCom selects the port with that
        /// exact name. PreviousBaud is an index into the rate table, and a value outside 0 to 7
        /// leaves out the baud row. MaxBaud is the highest index listed, and DisableBaudSelection
        /// shows the rate but locks it.
        /// </summary>
        public ComSettings(bool b_auto, string PreviousCom, int PreviousBaud = -1, bool DisableBaudSelection = false, int MaxBaud = 5)
        {
            Height = 175;
            MinHeight = 175;
            Width = 460;
            MinWidth = 460;
            Title = "Communication Settings";
            Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFF3F3F3");

            // Grid row for the buttons: 2 with no baud row, moved to 3 when the baud row takes row
            // 2.
            int GridPos = 2;

            layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());


            info = new Label();
            info.Content = "Communication Settings";
            info.FontSize = 18;
            info.HorizontalAlignment = HorizontalAlignment.Center;
            info.VerticalAlignment = VerticalAlignment.Center;
            layout.Children.Add(info);
            Grid.SetRow(info, 0);

            // The baud row is built only for an index inside the eight-entry rate table, and the
            // window grows from 175 to 200 to fit the fourth row.
            if (PreviousBaud >= 0 && PreviousBaud < 8)
            {
                Height = 200;

                layout.RowDefinitions.Add(new RowDefinition());
                var BaudLayout = new Grid();
                BaudLayout.ColumnDefinitions.Add(new ColumnDefinition());
                BaudLayout.ColumnDefinitions.Add(new ColumnDefinition());

                info = new Label();
                info.Content = "Offload Baud Rate:";
                info.HorizontalAlignment = HorizontalAlignment.Right;
                info.VerticalAlignment = VerticalAlignment.Center;
                BaudLayout.Children.Add(info);
                Grid.SetColumn(info, 0);

                Baud = new ComboBox();
                Baud.Height = 20;
                Baud.Width = 150;
                Baud.VerticalAlignment = VerticalAlignment.Center;
                Baud.HorizontalAlignment = HorizontalAlignment.Center;

                string[] BaudRates = { "9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600" };

                // Items are added from index 0, so a list position equals a table index. With the
                // default MaxBaud of 5, the list runs from "9600" to "230400".
                for (int b = 0; b <= MaxBaud && b < BaudRates.Length; b++)
                {
                    Baud.Items.Add(BaudRates[b]);
                }

                // Selects the previous rate only if it was listed. For example, PreviousBaud 7
                // with MaxBaud 5 leaves nothing selected.
                if (PreviousBaud >= 0 && PreviousBaud <= MaxBaud)
                {
                    Baud.SelectedIndex = PreviousBaud;
                }

                if (DisableBaudSelection)
                {
                    Baud.IsEnabled = false;
                }

                BaudLayout.Children.Add(Baud);
                Grid.SetColumn(Baud, 1);

                layout.Children.Add(BaudLayout);
                Grid.SetRow(BaudLayout, 2);

                GridPos = 3;
            }

            var ComLayout = new Grid();
            ComLayout.ColumnDefinitions.Add(new ColumnDefinition());
            ComLayout.ColumnDefinitions.Add(new ColumnDefinition());


            // The checkbox sits at the top of column 0 and the label at its bottom, so both share
            // one grid cell.
            AutoSearch = new CheckBox();
            AutoSearch.Content = "Automatically locate instrument port";
            AutoSearch.VerticalAlignment = VerticalAlignment.Top;
            AutoSearch.HorizontalAlignment = HorizontalAlignment.Right;
            AutoSearch.Unchecked += AutoSearch_Unchecked;
            AutoSearch.Checked += AutoSearch_Checked;

            ComLayout.Children.Add(AutoSearch);
            Grid.SetColumn(AutoSearch, 0);

            info = new Label();
            info.Content = "OR, select from a list of available ports:";
            info.HorizontalAlignment = HorizontalAlignment.Right;
            info.VerticalAlignment = VerticalAlignment.Bottom;
            ComLayout.Children.Add(info);
            Grid.SetColumn(info, 0);

            Coms = new ComboBox();
            Coms.Height = 20;
            Coms.Width = 150;
            Coms.VerticalAlignment = VerticalAlignment.Bottom;
            Coms.HorizontalAlignment = HorizontalAlignment.Center;

            // Names are compared with PreviousCom as exact strings. If a name matched twice, the
            // later one would stay selected.
            var comNames = SerialPort.GetPortNames();

            for (int k = 0; k < comNames.Count(); k++)
            {
                Coms.Items.Add(comNames[k]);
                if (comNames[k] == PreviousCom)
                {
                    Coms.SelectedIndex = k;
                }
            }

            ComLayout.Children.Add(Coms);
            Grid.SetColumn(Coms, 1);

            layout.Children.Add(ComLayout);
            Grid.SetRow(ComLayout, 1);

            var buttons = new Grid();
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition());


            var OKButton = new Button();
            OKButton.Click += OK_Clicked;
            OKButton.Height = 22;
            OKButton.Width = 75;
            var CancelButton = new Button();
            CancelButton.Click += Cancel_Clicked;
            CancelButton.Height = 22;
            CancelButton.Width = 75;

            OKButton.Content = "OK";
            CancelButton.Content = "Cancel";

            buttons.Children.Add(OKButton);
            Grid.SetColumn(OKButton, 0);
            buttons.Children.Add(CancelButton);
            Grid.SetColumn(CancelButton, 1);

            layout.Children.Add(buttons);
            Grid.SetRow(buttons, GridPos);


            // Setting IsChecked to true raises Checked, which does the same work again. A new
            // CheckBox starts unchecked, so setting false raises nothing, which is why the control
            // state is also set directly here.
            if (b_auto)
            {
                AutoSearch.IsChecked = true;
                // info now holds the "OR, select…" label, the last one assigned, so this is the
                // label that gets dimmed.
                info.Opacity = .5;
                Coms.IsEnabled = false;
            }
            else
            {
                AutoSearch.IsChecked = false;
                info.Opacity = 1;
                Coms.IsEnabled = true;
            }

            WindowStartupLocation = WindowStartupLocation.CenterOwner; //Center the window in the parent window
            Content = layout;
            OKButton.Focus();
        }
        /// <summary>
        /// Cancels the close and leaves the dialog open when manual mode is chosen but no port is
        /// selected.
        /// </summary>
        private void OK_Clicked(object sender, EventArgs e)
        {
            if ((AutoSearch.IsChecked == false) && (Coms.SelectedItem == null))
            {
                //Notify user to select port
                System.Windows.MessageBox.Show("You must select a port before continuing. If none are listed, " +
                    "please consult the troubleshooting section of the users manual.", "Select Port",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // Setting DialogResult closes a window opened with ShowDialog and becomes ShowDialog's
            // return value.
            DialogResult = true;
        }
        private void Cancel_Clicked(object sender, EventArgs e)
        {
            DialogResult = false;
        }
        /// <summary>
        /// Manual selection: the port list is usable and its label fully opaque.
        /// </summary>
        private void AutoSearch_Unchecked(object sender, EventArgs e)
        {
            Coms.IsEnabled = true;
            info.Opacity = 1;
        }

        /// <summary>
        /// Auto search: the port list is locked and its label drawn at half opacity.
        /// </summary>
        private void AutoSearch_Checked(object sender, EventArgs e)
        {
            Coms.IsEnabled = false;
            info.Opacity = .5;
        }

        /// <summary>
        /// m_com keeps the caller's value when no port is selected, for example in auto mode with
        /// an empty list. The checkbox is two-state, so the cast from bool? has a value here.
        /// </summary>
        public void getComSelection(ref bool m_auto, ref string m_com)
        {
            m_auto = (bool)AutoSearch.IsChecked;
            if (Coms.SelectedItem != null) m_com = Coms.SelectedItem.ToString();
        }

        /// <summary>
        /// Returns -1 when nothing is selected. Otherwise it returns the table index, where 0 is
        /// 9600 and 7 is 921600.
        /// </summary>
        public int getBaudSelection()
        {
            int ret = -1;
            if (Baud.SelectedItem != null) ret = Baud.SelectedIndex;
            return ret;
        }

    }
}
