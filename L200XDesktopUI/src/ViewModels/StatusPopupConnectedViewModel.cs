/*
 * Shows the state of a connected instrument in a status popup and runs the instrument actions
 * offered from its options menu. UpdateDisplayedData reads a status snapshot over
 * InstrumentConnection, turns it into localized text on the shared DisplayedData model, and then
 * restarts the 30-second supply-voltage poll and checks the web for newer firmware. A one-second
 * timer keeps the displayed instrument clock ticking from a stored PC-to-instrument offset. Events
 * from the aggregator either re-read everything or enable and disable the controls. Any failed
 * call to the instrument ends in HandleConnectionLost, which stops voltage polling and publishes a
 * ConnectionLostEvent for the rest of the UI.
 */
using L200XDesktopUI.EventModels;
using L200XLibrary;
using L200XLibrary.Implementations;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using Caliburn.Micro;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using L200XDesktopUI.Models;
using L200XDesktopUI.Helpers;
using Action = System.Action;


namespace L200XDesktopUI.ViewModels
{
    /// <summary>
    /// Handles InstrumentConfigurationChangedEvent by re-reading the status, and
    /// InstrumentBusyEvent by toggling the controls; the subscription is made in the constructor.
    /// </summary>
    public class StatusPopupConnectedViewModel : Screen, IHandle<InstrumentConfigurationChangedEvent>, IHandle<InstrumentBusyEvent>
    {
        private IInstrumentStatusReader _instrumentStatusReader;
        private IInstrumentProgrammer _instrumentProgrammer;
        private IEventAggregator _events;
        private IWindowManager _windowManager;
        /// <summary>
        /// Kept from the last status read so that OpenEndcapConfigHelp can pass it on without
        /// asking the instrument again.
        /// </summary>
        private EndcapConfigurationType _endcapConfiguration;
        /// <summary>
        /// Kept from the last status read; OpenTerminal uses it for the window title and OpenManual
        /// uses it to choose which manual to search for.
        /// </summary>
        private LISSTInstrumentType _LISSTType;
        /// <summary>
        /// Polls only the supply voltage between full status reads. It is created stopped, started
        /// by UpdateDisplayedData and stopped by HandleConnectionLost.
        /// </summary>
        private System.Timers.Timer supplyVoltageTimer;
        /// <summary>
        /// Counts consecutive failed voltage reads. Any successful read or full status refresh
        /// resets it to zero, and the third failure in a row is treated as a lost connection.
        /// </summary>
        private int getSupplyVoltageRetrys;
        /// <summary>
        /// Set only when CheckForFirmwareUpdate finds a newer version; it stays null until then, so
        /// FirmwareUpdateButton does nothing.
        /// </summary>
        private string _firmwareUpdateURL;

        public IInstrumentConnection InstrumentConnection { get; set; }

        public StatusDisplayModel DisplayedData { get; set; } = new StatusDisplayModel();

        /// <summary>
        /// PC time minus instrument time. For example, if the PC reads 12:00:10 while the
        /// instrument reports 12:00:00, the offset is 10 s and ClockTick shows PC time minus 10 s.
        /// It stays zero until the first status read, so until then the PC time is shown.
        /// </summary>
        private TimeSpan _timeOffset { get; set; }

        public StatusPopupConnectedViewModel(IInstrumentStatusReader instrumentStatusReader, IInstrumentProgrammer instrumentProgrammer, IEventAggregator events, IWindowManager windowManager)
        {
            _instrumentStatusReader = instrumentStatusReader;
            _instrumentProgrammer = instrumentProgrammer;
            _events = events;
            _windowManager = windowManager;
            // Without this subscription the two Handle methods would never be called.
            _events.Subscribe(this);

            // Create a timer to cause UI clock to tick
            System.Timers.Timer clockTimer = new System.Timers.Timer();
            // The clock timer is held only in this local variable and is never stopped. It
            // refreshes the displayed instrument time every 1000 ms.
            clockTimer.Elapsed += new ElapsedEventHandler(ClockTick);
            clockTimer.Interval = 1000;
            clockTimer.Start();

            // Not started here; the first successful UpdateDisplayedData starts polling, so no
            // voltage read is tried before a status has been read.
            supplyVoltageTimer = new System.Timers.Timer();
            supplyVoltageTimer.Interval = 30000; // 30 seconds
            supplyVoltageTimer.Elapsed += new ElapsedEventHandler(UpdateSupplyVoltage);
        }


        /// <summary>
        /// Reads the full status on a worker thread and the background date on the calling thread.
        /// If either read throws, the display is left as it was and the connection-lost path runs.
        /// Otherwise every DisplayedData field is refilled, voltage polling is restarted, and the
        /// firmware check runs last and is awaited.
        /// </summary>
        public async Task UpdateDisplayedData()
        {
            L200XStatusModel status;
            DateTime userBackgroundDate;
            try
            {
                status = await Task.Run(() => { return _instrumentStatusReader.GetStatus(InstrumentConnection); });
                userBackgroundDate = _instrumentStatusReader.GetUserBackgroundDate(InstrumentConnection);
            }
            catch
            {
                HandleConnectionLost();
                return;
            }
            _LISSTType = status.InstrumentType;
            // Instrument types other than these two keep whatever thumbnail was shown before.
            if(status.InstrumentType==LISSTInstrumentType.L200X)
            {
                DisplayedData.LISSTInstrumentThumbnailSource = "/L200XDesktopUI;component/Resources/Images/200X_Head.jpg";
            }
            else if (status.InstrumentType == LISSTInstrumentType.LDeep)
            {
                DisplayedData.LISSTInstrumentThumbnailSource = "/L200XDesktopUI;component/Resources/Images/Deep_Detail.jpg";
            }

            _timeOffset = (DateTime.Now - status.CurrentTime);
            // Called directly so the new offset shows at once, instead of up to a second later on
            // the next timer tick.
            ClockTick(null, null);

            DisplayedData.FirmwareVersion = status.FirmwareVersionDouble;
            DisplayedData.SerialNumber = status.SerialNumber;

            DisplayedData.SampleSchedule = GenerateSampleScheduleString(status);
            DisplayedData.StartCondition = GenerateStartConditionString(status);
            DisplayedData.StopCondition = GenerateStopConditionString(status);
            DisplayedData.Accessory = GenerateAccessoriesString(status);
            // Divides by 1,000,000, which gives decimal megabytes.
            DisplayedData.MBAvailable = status.AvailibleMemory / 1000000;
            DisplayedData.SupplyVolts = status.SupplyVoltage_volts;
            DisplayedData.AutoStart = (status.AutoStart ? Global.GetString("StatusBarConnected_ON") : Global.GetString("StatusBarConnected_OFF"));
            DisplayedData.BackgroundDate = Global.DateTimeToString(userBackgroundDate);

            // A background taken 6 hours ago or less is shown in black with no warning; an older
            // one turns red and shows the old-background message. A date in the future gives
            // negative hours and counts as recent.
            if ((DateTime.Now - userBackgroundDate).TotalHours <= 6)
            {
                DisplayedData.ShowOldBackgroundMsg = false;
                DisplayedData.BackgroundDateFontColor = System.Windows.Media.Brushes.Black;
            }
            else
            {
                DisplayedData.ShowOldBackgroundMsg = true;
                DisplayedData.BackgroundDateFontColor = System.Windows.Media.Brushes.Red;
            }

            _endcapConfiguration = status.EndcapConfiguration;
            // The resource key comes from the numeric enum value; a configuration whose value is 2
            // looks up "EndcapConfig_2".
            DisplayedData.EndcapConfiguration = Global.GetString("EndcapConfig_" + (((int)status.EndcapConfiguration).ToString()));

            // Stopping before starting restarts the 30-second interval, so the next voltage poll
            // comes a full interval after this fresh reading.
            supplyVoltageTimer.Stop();
            supplyVoltageTimer.Start();
            getSupplyVoltageRetrys = 0;

            await CheckForFirmwareUpdate(status.FirmwareVersionDouble);
        }

        /// <summary>
        /// Downloads the published version list on a worker thread and keeps its last non-empty
        /// line as the current entry. That line is split on commas and needs at least four fields.
        /// Any exception, such as having no network, is swallowed, so FirmwareUpdateAvailable keeps
        /// its previous value.
        /// </summary>
        private async Task CheckForFirmwareUpdate(double currentFirmwareVersion)
        {
            await Task.Run(() =>
            {
                try
                {
                    using System.Net.WebClient client = new System.Net.WebClient();
                    using System.IO.StreamReader file = new System.IO.StreamReader(client.OpenRead("https://updates.example/downloads/Software/LISST-200X/LISST-200X_LatestFirmwareVersion.txt"));
                    string lastStatusLine=string.Empty;
                    while (!file.EndOfStream)
                    {
                        string fileLine = file.ReadLine();
                        if (!string.IsNullOrEmpty(fileLine))
                        {
                            lastStatusLine = fileLine;
                        }
                    }

                    // An empty download leaves lastStatusLine empty, which splits into one field
                    // and returns at the length check.
                    string[] words = lastStatusLine.Split(',');
                    if (words.Length < 4)
                    {
                        return;
                    }

                    string versionNumberWord;
                    string lastUrlWord;
                    //conditional to handle diffrent files for 1 and 2 release
                    if (currentFirmwareVersion < 2)
                    {
                        versionNumberWord = words[0];
                        lastUrlWord = words[1].Trim();
                    }
                    else
                    {
                        versionNumberWord = words[2];
                        lastUrlWord = words[3].Trim();
                    }

                    // Check if the text file has an update
                    double versionNumber;
                    // Invariant culture makes "2.3" parse the same on any PC locale. A version
                    // that does not parse changes neither the flag nor the stored URL.
                    if (Double.TryParse(versionNumberWord, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out versionNumber))
                    {
                        if (versionNumber > currentFirmwareVersion)
                        {
                            // The URL is stored before the flag is raised, so it is already in
                            // place when the update button becomes available.
                            _firmwareUpdateURL = lastUrlWord;
                            DisplayedData.FirmwareUpdateAvailable = true;
                        }
                        else
                        {
                            DisplayedData.FirmwareUpdateAvailable = false;
                        }
                    }
                }
                catch { /* Skip check if unable to go on internet */ }
            });
        }

        /// <summary>
        /// Launches the stored update URL only if it parses as an absolute http or https URI. A
        /// null or relative value does nothing, and any exception from starting the process is
        /// ignored.
        /// </summary>
        public void FirmwareUpdateButton()
        {
            try
            {
                Uri updateUri;
                if (Uri.TryCreate(_firmwareUpdateURL, UriKind.Absolute, out updateUri)
                    && (updateUri.Scheme == Uri.UriSchemeHttps || updateUri.Scheme == Uri.UriSchemeHttp))
                {
                    System.Diagnostics.Process.Start(updateUri.AbsoluteUri);
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the localized template with the interval for fixed-rate sampling, or with the
        /// sample count and burst interval for burst sampling. Any other mode gives an empty
        /// string.
        /// </summary>
        private string GenerateSampleScheduleString(L200XStatusModel status)
        {
            string sampleSchedule = "";

            switch (status.SampleMode)
            {
                case SamplingModeType.FixedRate:
                    sampleSchedule = string.Format(Global.GetString("StatusBarConnected_FixedRate"), status.SampleInterval);
                    break;
                case SamplingModeType.Burst:
                    sampleSchedule = string.Format(Global.GetString("StatusBarConnected_Burst"), status.SamplesPerBurst, status.BurstInterval);
                    break;
            }

            return sampleSchedule;
        }

        private string GenerateStartConditionString(L200XStatusModel status)
        {
            string startCondition = "";
            // Start conditions not listed here produce an empty string. For Time, the
            // instrument's data text is shown as it stands.
            switch (status.StartCondition)
            {
                case StartConditionType.Depth:
                    // Depth and Delay put the instrument's data text into a localized template,
                    // while Switch and Digital use fixed text.
                    startCondition = string.Format(Global.GetString("StatusBarConnected_StartCondition_1"), status.StartConditionData);
                    break;
                case StartConditionType.Time:
                    startCondition = status.StartConditionData;
                    break;
                case StartConditionType.Switch:
                    startCondition = Global.GetString("StatusBarConnected_StartCondition_3");
                    break;
                case StartConditionType.Digital:
                    startCondition = Global.GetString("StatusBarConnected_StartCondition_4");
                    break;
                case StartConditionType.Delay:
                    startCondition = string.Format(Global.GetString("StatusBarConnected_StartCondition_5"), status.StartConditionData);
                    break;
            }

            return startCondition;
        }

        /// <summary>
        /// Follows the same pattern as the start condition: the data value is inserted into a
        /// template for Depth and SampleNumber, raw text is shown for Time, fixed text is used for
        /// Switch, Digital, MaxMemBatt and Command, and any other value gives an empty string.
        /// </summary>
        private string GenerateStopConditionString(L200XStatusModel status)
        {
            string stopCondition = "";
            switch (status.StopCondition)
            {
                case StopConditionType.Depth:
                    stopCondition = string.Format(Global.GetString("StatusBarConnected_StopCondition_1"), status.StopConditionData);
                    break;
                case StopConditionType.Time:
                    stopCondition = status.StopConditionData;
                    break;
                case StopConditionType.Switch:
                    stopCondition = Global.GetString("StatusBarConnected_StopCondition_3");
                    break;
                case StopConditionType.Digital:
                    stopCondition = Global.GetString("StatusBarConnected_StopCondition_4");
                    break;
                case StopConditionType.SampleNumber:
                    stopCondition = string.Format(Global.GetString("StatusBarConnected_StopCondition_5"), status.StopConditionData);
                    break;
                case StopConditionType.MaxMemBatt:
                    stopCondition = Global.GetString("StatusBarConnected_StopCondition_6");
                    break;
                case StopConditionType.Command:
                    stopCondition = Global.GetString("StatusBarConnected_StopCondition_7");
                    break;
            }

            return stopCondition;
        }

        /// <summary>
        /// A shortened path takes precedence over the BioBlock flag. For example, an effective path
        /// of 2.5 mm against a full path of 25 mm reports the path-reduction accessory even when
        /// BioBlock is also set.
        /// </summary>
        private string GenerateAccessoriesString(L200XStatusModel status)
        {
            string accessoryString = "";
            if(status.EffectivePathlength_mm != status.FullPathlength_mm)
            {
                accessoryString = Global.GetString("StatusBarConnected_Accessory_PRM");
            }
            else if(status.BioBlock)
            {
                accessoryString = Global.GetString("StatusBarConnected_Accessory_BioBlock");
            }
            else
            {
                accessoryString = Global.GetString("StatusBarConnected_Accessory_None");
            }
            return accessoryString;
        }

        /// <summary>
        /// Called every second by the clock timer, and once directly with null arguments right
        /// after a new offset is computed.
        /// </summary>
        private void ClockTick(object sender, EventArgs e)
        {
            DisplayedData.InstrumentTime = Global.DateTimeToString(DateTime.Now - _timeOffset);
        }

        /// <summary>
        /// Stops the timer first so a slow read cannot overlap the next tick, and restarts it only
        /// after a successful read on an open connection. A closed or null connection leaves
        /// polling stopped and counts as no failure.
        /// </summary>
        private void UpdateSupplyVoltage(object sender, EventArgs e)
        {
            supplyVoltageTimer.Stop();
            try
            {
                if (InstrumentConnection != null && InstrumentConnection.Status == ConnectionStatus.Open)
                {
                    DisplayedData.SupplyVolts = _instrumentStatusReader.GetSupplyVoltage(InstrumentConnection);
                    supplyVoltageTimer.Start();
                }
                else
                {
                    supplyVoltageTimer.Stop();
                }
                getSupplyVoltageRetrys = 0;
            }
            catch(Exception)
            {
                // For example, two failures in a row each restart the timer, and a third
                // consecutive failure stops polling and reports the connection as lost.
                getSupplyVoltageRetrys++;
                if (getSupplyVoltageRetrys >= 3)
                {
                    HandleConnectionLost();
                }
                else
                {
                    supplyVoltageTimer.Start();
                }
            }
        }

        /// <summary>
        /// Reads the status and user background first so the confirmation dialog can show them, and
        /// returns quietly unless Start is clicked. It then switches to the Home view, asks the
        /// instrument to start its program, and reports success or failure in a message box. A read
        /// or start that throws goes to the connection-lost path.
        /// </summary>
        public async void RunSampleProgramButton()
        {
            L200XStatusModel status;
            L200XBackgroundScatterModel background;
            try
            {
                status = await Task.Run(() => { return _instrumentStatusReader.GetStatus(InstrumentConnection); });
                background = _instrumentStatusReader.GetUserBackground(InstrumentConnection);
            }
            catch
            {
                HandleConnectionLost();
                return;
            }

            StartSamplingProgramConfirmation startupConfirmationWin = new StartSamplingProgramConfirmation(status, background);
            startupConfirmationWin.Owner = System.Windows.Application.Current.MainWindow;
            startupConfirmationWin.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            startupConfirmationWin.ShowDialog();

            if(startupConfirmationWin.StartButtonClicked() == false) { return; }
            // Published before the program is started, so the view changes to Home even when
            // starting fails or throws.
            _events.PublishOnUIThread(new ChangeViewEvent() { ChangeToView = ViewType.Home });

            bool programStarted;
            try
            {
                programStarted = _instrumentProgrammer.RunSampleProgram(InstrumentConnection);
            }
            catch
            {
                HandleConnectionLost();
                return;
            }

            if (programStarted)
            {
                System.Windows.MessageBox.Show(Global.GetString("StatusBarConnected_ProgramRunningText"), Global.GetString("StatusBarConnected_ProgramRunningTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
            else
            {
                System.Windows.MessageBox.Show(Global.GetString("StatusBarConnected_ProgramFailedText"), Global.GetString("StatusBarConnected_ProgramFailedTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Asks for confirmation through the dispatcher, then sets the instrument clock to the
        /// current PC time. It reads the instrument time back to rebuild the display offset and
        /// reports the outcome on the UI thread.
        /// </summary>
        private void SetClock(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.MessageBoxResult msgBoxResult = System.Windows.MessageBoxResult.No;
            // Invoke is synchronous, so msgBoxResult is already set when it is checked on the next
            // line.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                msgBoxResult = System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Global.GetString("InstrOptions_SetClock_ConfirmDialog_Content"), Global.GetString("InstrOptions_SetClock_ConfirmDialog_Title"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            }));

            if(msgBoxResult == System.Windows.MessageBoxResult.No) { return; }

            bool clockSetSuccesfull;
            // The time is captured once, so the value sent to the instrument and the confirmation
            // text agree.
            DateTime currentDate = DateTime.Now;
            try
            {
                clockSetSuccesfull = _instrumentProgrammer.SetClock(InstrumentConnection, currentDate);
                System.Threading.Thread.Sleep(300);
                // The offset is computed from the time read back, against the PC time of the read,
                // rather than assumed to be zero, so any transfer delay is included in the
                // displayed clock.
                _timeOffset = DateTime.Now - this._instrumentStatusReader.GetTime(InstrumentConnection);
            }
            catch
            {
                HandleConnectionLost();
                return;
            }

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if(clockSetSuccesfull)
                {
                    // Reports the PC time that was captured and sent, not the time read back.
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Global.GetString("InstrOptions_SetClock_CompletedDialog_Content") + Global.DateTimeToString(currentDate) + "." , Global.GetString("InstrOptions_SetClock_CompletedDialog_Title"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
                else
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Global.GetString("InstrOptions_SetClock_FailedDialog_Content"), Global.GetString("InstrOptions_SetClock_FailedDialog_Title"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
            }));
        }

        /// <summary>
        /// Follows the same confirm, call, then report pattern as SetClock, but asks the instrument
        /// to zero its depth reading and does not re-read any status afterwards.
        /// </summary>
        private void ZeroDepth(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.MessageBoxResult msgBoxResult = System.Windows.MessageBoxResult.No;
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                msgBoxResult = System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Global.GetString("InstrOptions_ZeroDepth_ConfirmDialog_Content"), Global.GetString("InstrOptions_ZeroDepth_ConfirmDialog_Title"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            }));

            if (msgBoxResult == System.Windows.MessageBoxResult.No) { return; }

            bool depthSetToZero;
            try
            {
                depthSetToZero = _instrumentProgrammer.SetZeroDepth(InstrumentConnection);
            }
            catch
            {
                HandleConnectionLost();
                return;
            }

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (depthSetToZero)
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Global.GetString("InstrOptions_ZeroDepth_CompletedDialog_Content"), Global.GetString("InstrOptions_ZeroDepth_CompletedDialog_Title"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
                else
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Global.GetString("InstrOptions_ZeroDepth_FailedDialog_Content"), Global.GetString("InstrOptions_ZeroDepth_FailedDialog_Title"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
            }));
        }

        /// <summary>
        /// Opens a modal terminal on the serial port, titled with the instrument type and serial
        /// number, and then re-reads the display. Connections that are not serial-port connections
        /// do nothing.
        /// </summary>
        private async void OpenTerminal(object sender, System.Windows.RoutedEventArgs e)
        {
            string typeText;
            if (_LISSTType == LISSTInstrumentType.L200X)
            {
                typeText = "LISST-200X";
            }
            else if (_LISSTType == LISSTInstrumentType.LDeep)
            {
                typeText = "LISST-Deep";
            }
            else
            {
                typeText = "LISST ";
            }


            SerialPortConnection spConnection = InstrumentConnection as SerialPortConnection;
            if (spConnection != null)
            {
                if (spConnection != null )
                {
                    try
                    {
                        // The lock on the connection object is held for as long as the modal
                        // terminal stays open, so other code that locks the same object waits
                        // until the terminal closes.
                        lock (spConnection)
                        {
                            System.Windows.Window window = new AlvaLix.Terminal(spConnection.Port, "he", string.Format("{0} SN{1}", typeText, DisplayedData.SerialNumber), false);
                            window.Owner = System.Windows.Application.Current.MainWindow;
                            window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                            window.ShowDialog();
                        }

                        // Runs after the terminal closes, so the display reflects the instrument's
                        // state after the terminal session.
                        await UpdateDisplayedData();
                    }
                    catch { HandleConnectionLost(); }
                }
            }
        }

        /// <summary>
        /// Searches the application's base directory for the manual that matches the instrument
        /// type and opens it with the default PDF handler. An unknown type or a failed search shows
        /// the same no-manual message.
        /// </summary>
        private void OpenManual(object sender, System.Windows.RoutedEventArgs e)
        {
            string fileToFindString;
            if (_LISSTType == LISSTInstrumentType.L200X)
            {
                fileToFindString = "*LISST-200X_Users_Manual*.pdf";
            }
            else if (_LISSTType == LISSTInstrumentType.LDeep)
            {
                fileToFindString = "*LISST-Deep_Users_Manual*.pdf";
            }
            else
            {
                System.Windows.MessageBox.Show(Global.GetString("StatusBarConnected_NoManualText"), Global.GetString("StatusBarConnected_NoManualTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                return;
            }

            string[] manualPaths = System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, fileToFindString);
            if (manualPaths.Length == 0)
            {
                System.Windows.MessageBox.Show(Global.GetString("StatusBarConnected_NoManualText"), Global.GetString("StatusBarConnected_NoManualTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                return;
            }

            // If several files match the pattern, the first one returned by the search is opened.
            System.Diagnostics.Process.Start(manualPaths[0]);
        }

        /// <summary>
        /// Opens the COM settings dialog pre-filled from the saved user settings. If the dialog is
        /// accepted, the choice is saved to the user settings and also copied into the library's
        /// static configuration.
        /// </summary>
        private void OpenComSettings(object sender, System.Windows.RoutedEventArgs e)
        {
            bool autoSearch = Properties.Settings.Default.AutoSearch;
            String userSetCom = Properties.Settings.Default.UserSetCom;

            //Open the AlvaLix ComSettings
            AlvaLix.ComSettings ComSettingsWindow = new AlvaLix.ComSettings(autoSearch, userSetCom, -1, false, 5);
            ComSettingsWindow.Owner = System.Windows.Application.Current.MainWindow;
            ComSettingsWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            bool? isok = ComSettingsWindow.ShowDialog();

            //Once the dialog is accepted update the apps settings and the library, so the choice takes effect now.
            if ((bool)isok)
            {
                ComSettingsWindow.getComSelection(ref autoSearch, ref userSetCom);

                Properties.Settings.Default.AutoSearch = autoSearch;
                Properties.Settings.Default.UserSetCom = userSetCom;
                Properties.Settings.Default.Save();
                L200XConfigurationSettings.UserSetCom = userSetCom;
                L200XConfigurationSettings.AutoSearch = autoSearch;
            }
        }

        /// <summary>
        /// Lets the user pick a .bin or .binary file and uploads it over the serial port, holding a
        /// lock on the connection for the upload. It then waits 2 seconds before re-reading the
        /// status. Non-serial connections and a cancelled dialog do nothing, and any exception goes
        /// to the connection-lost path.
        /// </summary>
        public async void LoadNewFirmware(object sender, System.Windows.RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Title = Global.GetString("InstrOptions_FirmwareDialogTitle");
            openFileDialog.Filter = Global.GetString("InstrOptions_FirmwareDialogFilter") + " (*.bin;*.binary) | *.bin;*.binary";

            if (openFileDialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true)
            {
                SerialPortConnection spConnection = InstrumentConnection as SerialPortConnection;
                if (spConnection != null)
                {
                    try
                    {
                        lock (spConnection)
                        {
                            AlvaLix.FirmwareLoader FirmwareLoaderWindow = new AlvaLix.FirmwareLoader(spConnection.Port);
                            FirmwareLoaderWindow.UploadFirmwareWithProgressBar(openFileDialog.FileName, false);
                        }

                        System.Threading.Thread.Sleep(2000);
                        await UpdateDisplayedData();
                    }
                    catch { HandleConnectionLost(); }
                }
            }
        }

        /// <summary>
        /// Builds a new context menu on every call, wiring each item to one of the private handlers
        /// above, and opens it at once by setting IsOpen.
        /// </summary>
        public void OptionsButton()
        {
            // Create new container for the ContextMenu
            System.Windows.Controls.ContextMenu contextMenu = new System.Windows.Controls.ContextMenu();
            System.Windows.Controls.MenuItem menuItem;

            // Update Clock
            menuItem = new System.Windows.Controls.MenuItem();
            menuItem.Header = Global.GetString("InstrOptions_SetClock");
            menuItem.Click += SetClock;
            contextMenu.Items.Add(menuItem);

            // Reset Depth Offset
            menuItem = new System.Windows.Controls.MenuItem();
            menuItem.Header = Global.GetString("InstrOptions_ZeroDepthSensor");
            menuItem.Click += ZeroDepth;
            contextMenu.Items.Add(menuItem);

            // Terminal
            menuItem = new System.Windows.Controls.MenuItem();
            menuItem.Header = Global.GetString("InstrOptions_OpenTerminal");
            menuItem.Click += OpenTerminal;
            contextMenu.Items.Add(menuItem);

            contextMenu.Items.Add(new System.Windows.Controls.Separator()); // Seperator


            // Uses the firmware version from the last status read, so the firmware-loading item
            // follows the last connected state. Before any read it follows the model's default
            // value.
            if (L200XFirmwareConstants.IsProcessorPR1(DisplayedData.FirmwareVersion))
            {
                // Load Firmware
                menuItem = new System.Windows.Controls.MenuItem();
                menuItem.Header = Global.GetString("InstrOptions_LoadNewFirmwareButton");
                menuItem.Click += this.LoadNewFirmware;
                contextMenu.Items.Add(menuItem);

                contextMenu.Items.Add(new System.Windows.Controls.Separator()); // Seperator
            }

            // Open Port Explorer
            menuItem = new System.Windows.Controls.MenuItem();
            menuItem.Header = Global.GetString("StatusBarNoConnection_OpenSettingsButton");
            menuItem.Click += OpenComSettings;
            contextMenu.Items.Add(menuItem);

            // Open LISST Manual
            menuItem = new System.Windows.Controls.MenuItem();
            menuItem.Header = Global.GetString("InstrOptions_OpenUsersManual");
            menuItem.Click += OpenManual;
            contextMenu.Items.Add(menuItem);

            // Show
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Resolves the endcap view model from the IoC container, passes it the endcap
        /// configuration from the last status read, and chooses the help text by whether that
        /// hardware supports configurable IO. The window settings travel as an ExpandoObject to the
        /// window manager and place the window 100 pixels right of and below the main window.
        /// </summary>
        public void OpenEndcapConfigHelp()
        {
            ConfigureEndcapIOViewModel endcapConfigIOVM = IoC.Get<ConfigureEndcapIOViewModel>();
            dynamic settings = new System.Dynamic.ExpandoObject();

            settings.Title = "Auxiliary 6-pin Connector Configuration";
            settings.MinHeight = 600;
            settings.MinWidth = 600;
            settings.Height = 550;
            settings.Width = 600;
            settings.SizeToContent = System.Windows.SizeToContent.Manual;
            settings.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            settings.Left = System.Windows.Application.Current.MainWindow.Left + 100;
            settings.Top = System.Windows.Application.Current.MainWindow.Top + 100;

            endcapConfigIOVM.SetCurrentEndcapConfig(_endcapConfiguration);
            if(L200XFirmwareConstants.DoesHardwareSupportConfigurableEndcapIO(_endcapConfiguration))
            {
                endcapConfigIOVM.HelpText = Global.GetString("StatusBarConnected_ConfigurableEndcapConfigurationHelp");
            }
            else
            {
                endcapConfigIOVM.HelpText = Global.GetString("StatusBarConnected_EndcapConfigurationHelp");
            }
            _windowManager.ShowWindow(endcapConfigIOVM, null, settings);
        }

        /// <summary>
        /// Each configuration change triggers a full re-read, including the firmware web check.
        /// </summary>
        public async void Handle(InstrumentConfigurationChangedEvent message)
        {
            await UpdateDisplayedData();
        }

        /// <summary>
        /// Controls are disabled while the instrument reports busy and enabled again when it does
        /// not.
        /// </summary>
        public void Handle(InstrumentBusyEvent message)
        {
            DisplayedData.ControlsEnabled = !message.IsBusy;
        }

        /// <summary>
        /// Stops voltage polling so the lost connection is not polled again, then publishes the
        /// connection that failed so other parts of the UI can react. The one-second clock timer
        /// keeps running.
        /// </summary>
        private void HandleConnectionLost()
        {
            supplyVoltageTimer.Stop();
            ConnectionLostEvent evt = new ConnectionLostEvent() { Connection = this.InstrumentConnection };
            _events.PublishOnUIThread(evt);
        }


    }
}
