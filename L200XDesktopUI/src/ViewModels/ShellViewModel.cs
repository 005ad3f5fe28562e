/*
 * Acts as the main window's conductor: it swaps the active screen when a ChangeViewEvent arrives,
 * opens separate windows for raw and processed data files, and reacts to instrument disconnects.
 * Once the view loads, it creates the single connection held by the repository and hands that same
 * object to the status popup, the home screen and each instrument screen it later activates. It
 * then restores saved serial-port settings, tries to connect, and only after that attempt checks a
 * web text file for a newer release. Serial port insertions and removals from
 * SerialPortService.PortsChanged trigger either a reconnect attempt or an in-process
 * ConnectionLostEvent. Child screens get EnableHomeButton as a callback so they can lock the home
 * button and publish InstrumentBusyEvent while busy.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using L200XDesktopUI.EventModels;
using L200XDesktopUI.Helpers;
using L200XDesktopUI.Models;
using L200XLibrary;
using L200XLibrary.Interfaces;
using Microsoft.Win32;

namespace L200XDesktopUI.ViewModels
{
    /// <summary>
    /// Receives both event types through the aggregator because the constructor subscribes it; it
    /// also calls its own Handle methods directly.
    /// </summary>
    public class ShellViewModel : Conductor<object>, IHandle<ChangeViewEvent>,
        IHandle<ConnectionLostEvent>
    {
        /// <summary>
        /// These three injected screens are kept and reactivated on every switch, so their state
        /// persists between visits; the other screens are resolved through IoC.Get at the moment of
        /// each switch.
        /// </summary>
        private HomeViewModel _homeViewModel;
        private ViewLiveDataViewModel _viewLiveDataViewModel;
        private FileOffloadViewModel _fileOffloadViewModel;
        private IEventAggregator _events;
        private IWindowManager _windowManager;
        private IConnectionRepository _connectionRepository;
        /// <summary>
        /// Set only by CheckForUpdates from the third comma-separated field; while it stays null,
        /// Uri.TryCreate fails and SoftwareUpdateButton does nothing.
        /// </summary>
        private string _appUpdatePath;
        /// <summary>
        /// Stays empty unless CheckForUpdates finds a newer release with a line of three or four
        /// fields.
        /// </summary>
        private string _softwareUpdateText = "";
        /// <summary>
        /// Starts true and is toggled only through EnableHomeButton, which child screens call while
        /// the instrument is busy.
        /// </summary>
        private bool _homeButtonIsEnabled = true;
        private bool _backButtonIsVisible;
        /// <summary>
        /// Set true for every in-shell screen except Home; cleared by the Home case and by
        /// BackButton.
        /// </summary>
        public bool BackButtonIsVisible
        {
            get => _backButtonIsVisible;
            set
            {
                _backButtonIsVisible = value;
                NotifyOfPropertyChange(() => BackButtonIsVisible);
            }
        }

        private string _appVersion;
        public string AppVersion
        {
            get => _appVersion;
            set
            {
                _appVersion = value;
                NotifyOfPropertyChange(() => AppVersion);
            }
        }

        public string SoftwareUpdateText
        {
            get => _softwareUpdateText;
            set
            {
                _softwareUpdateText = value;
                NotifyOfPropertyChange(() => SoftwareUpdateText);
            }
        }

        public bool HomeButtonIsEnabled
        {
            get => _homeButtonIsEnabled;
            set
            {
                _homeButtonIsEnabled = value;
                NotifyOfPropertyChange(() => HomeButtonIsEnabled);
            }
        }

        /// <summary>
        /// OnViewLoaded adds one popup to this collection.
        /// </summary>
        public ObservableCollection<StatusPopupViewModel> StatusPopups { get; set; } =
            new ObservableCollection<StatusPopupViewModel>();
        /// <summary>
        /// The connection is not created here but in OnViewLoaded, so the home screen activated at
        /// the end has no connection attached until the view has loaded.
        /// </summary>
        public ShellViewModel(HomeViewModel homeViewModel, ViewLiveDataViewModel viewLiveDataViewModel,
            FileOffloadViewModel fileOffloadViewModel, IWindowManager windowManager, IEventAggregator events,
            IConnectionRepository connectionRepository)
        {
            _events = events;
            _events.Subscribe(this);
            _windowManager = windowManager;
            _connectionRepository = connectionRepository;
            _homeViewModel = homeViewModel;
            _viewLiveDataViewModel = viewLiveDataViewModel;
            _fileOffloadViewModel = fileOffloadViewModel;

            //Version string
            Version appVersion = Assembly.GetEntryAssembly().GetName().Version;
            this.AppVersion = $"LISST-200X v{appVersion.Major}.{appVersion.Minor}";

            ActivateItem(_homeViewModel);
        }

        /// <summary>
        /// The order matters: Add must run before any Get call, settings are copied into
        /// L200XConfigurationSettings before the connection attempt, and the update check waits for
        /// that attempt to finish.
        /// </summary>
        protected override async void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);

            //create connection
            _connectionRepository.Add();

            // Status popup window view
            var statusPopupViewModel = IoC.Get<StatusPopupViewModel>();
            // The same connection object from Get goes to the popup and the home screen, so both
            // see one shared status.
            statusPopupViewModel.AttachConnection(_connectionRepository.Get());
            StatusPopups.Add(statusPopupViewModel);

            _homeViewModel.AttachConnection(_connectionRepository.Get());

            //Setup port change event handler
            SerialPortService.PortsChanged += OnChangeInSerialPorts;

            //load configuration settings
            L200XConfigurationSettings.LastComPort = Properties.Settings.Default.LastComPort;
            L200XConfigurationSettings.UserSetCom = Properties.Settings.Default.UserSetCom;
            L200XConfigurationSettings.AutoSearch = Properties.Settings.Default.AutoSearch;

			//try and initialize the instrument if nothing is connected already
			await InitializeInstrumentConnection();

            // Any software updates?
            await CheckForUpdates();
        }

        private async Task CheckForUpdates()
        {
            await Task.Run(() =>
            {
                try
                {
                    // Check for software updates
                    using WebClient client = new WebClient();
                    using StreamReader reader =
                        new StreamReader(
                            client.OpenRead(
                                @"https://updates.example/downloads/Software/LISST-200X/LISST-200X_BroadcastUpdate.txt"));

                    // Get most recent line
                    string lastLine = String.Empty;
                    // Blank lines are skipped, so trailing empty lines do not hide the last entry;
                    // an empty file leaves lastLine empty and nothing is reported.
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            lastLine = line;
                        }
                    }

                    // Splitting an empty string yields one empty element, so First is safe and the
                    // empty check below stops the empty case.
                    var updateVersionString = lastLine.Split(',').First().Trim();
                    if (!string.IsNullOrEmpty(updateVersionString))
                    {
                        var appVersion = Assembly.GetEntryAssembly().GetName().Version;
                        // A non-numeric version field throws here, and the catch below swallows
                        // it.
                        var webVersion = new Version(updateVersionString);

                        if (webVersion.CompareTo(appVersion) > 0)
                        {
                            var update = lastLine.Split(',');

                            switch (update.Count())
                            {
                                case 3:
                                    SoftwareUpdateText =
                                        $"{Global.GetString("Shell_UpdateAvailableText")} (v{webVersion.Major}.{webVersion.Minor})!";
                                    break;
                                case 4:
                                    SoftwareUpdateText = update[3].Trim();
                                    break;
                                default:
                                    return;
                            }

                            // Reached only for three or four fields, because the default case
                            // returns first.
                            _appUpdatePath = update[2].Trim();
                        }
                    }
                }
                catch
                {
                    // Don't inform user of any exceptions.
                    // We just won't say anything about the update
                }
            });
        }

        /// <summary>
        /// Opens only absolute http or https addresses, handing them to the shell through
        /// Process.Start; a null, relative or other-scheme path is ignored, and any launch failure
        /// is swallowed.
        /// </summary>
        public void SoftwareUpdateButton()
        {
            try
            {
                if (Uri.TryCreate(_appUpdatePath, UriKind.Absolute, out Uri updateUri) &&
                    (updateUri.Scheme == Uri.UriSchemeHttps || updateUri.Scheme == Uri.UriSchemeHttp))
                {
                    Process.Start(updateUri.AbsoluteUri);
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Acts only when the status is Closed, so an open connection or one still initializing is
        /// left alone. Initialize runs on the thread pool to keep the UI responsive; on success,
        /// the port now held in L200XConfigurationSettings.LastComPort is saved to user settings
        /// for the next start.
        /// </summary>
        private async Task InitializeInstrumentConnection()
        {
			//if not connected or connecting currently
			if (_connectionRepository.Get().Status == ConnectionStatus.Closed)
			{
				await Task.Run(() =>
				{
					//get the serial connection and initialize it with the default settings
					_connectionRepository.Get().Initialize();
				});

				//remember the COM port of a successful connection
				if (_connectionRepository.Get().Status == ConnectionStatus.Open)
				{
					Properties.Settings.Default.LastComPort = L200XConfigurationSettings.LastComPort;
					Properties.Settings.Default.Save();
				}
            }
        }

        /// <summary>
        /// An insertion while the connection is Closed waits, then tries to connect; an insertion
        /// while connected is ignored. A removal while the connection is open, initializing or
        /// sampling raises a lost-connection event if the connection's port name is no longer in
        /// e.SerialPorts.
        /// </summary>
        private async void OnChangeInSerialPorts(object sender, PortsChangedArgs e)
        {
            if (e.EventType == EventType.Insertion && _connectionRepository.Get().Status == ConnectionStatus.Closed)
            {
                // Wait a few seconds until new serial port is available
                Thread.Sleep(6000);

                // Search and connect to instrument
                await InitializeInstrumentConnection();
            }
            else if (e.EventType == EventType.Removal)
            {
                if (_connectionRepository.Get().Status == ConnectionStatus.Open || _connectionRepository.Get().Status == ConnectionStatus.Initializing || _connectionRepository.Get().Status == ConnectionStatus.SampleProgramRunning)
                {
                    // Treats e.SerialPorts as the ports still present; if none equals this
                    // connection's name, its port is the one removed.
                    if (!e.SerialPorts.Any(s => _connectionRepository.Get().GetName().Equals(s)))
                    {
                        ConnectionLostEvent message = new ConnectionLostEvent {Connection = _connectionRepository.Get()};
                        // Calls Handle directly rather than publishing, so it runs on the
                        // port-change thread; that is why Handle shows its message box through the
                        // dispatcher.
                        Handle(message);
                    }
                }
            }
        }

        /// <summary>
        /// Home, Config, Background, LiveData and Offload replace the active screen; Process and
        /// ViewFile open separate windows and leave the active screen and back button unchanged.
        /// ViewType values without a case are ignored.
        /// </summary>
        public void Handle(ChangeViewEvent message)
        {
            switch (message.ChangeToView)
            {
                case ViewType.Home:
                    {
                        BackButtonIsVisible = false;
                        // Load HomeViewModel
                        ActivateItem(_homeViewModel);

                        break;
                    }
                case ViewType.Config:
                    {
                        // Show the generic Config Instrument ViewModel
                        ActivateItem(IoC.Get<ConfigureInstrumentViewModel>());
                        BackButtonIsVisible = true;

                        break;
                    }
                case ViewType.Process:
                    {
                        // Cancelling the dialog, or picking no .RBN file, skips both branches.
                        if (BrowseForRBNFiles(out string[] fileNames))
                        {
                            // If only one file is selected and it's smaller than 60 MB,
                            // open the graphing view to proccess the raw data by grain size range.
                            // Otherwise send the file(s) to the batch proccesing view
                            if (fileNames.Length == 1 && new FileInfo(fileNames[0]).Length < 6.0E7)
                            {
                                var dataViewModel = IoC.Get<ProcessRawDataViewModel>();

                                dynamic tabSettings = new System.Dynamic.ExpandoObject();
                                tabSettings.Title = Global.GetString("Shell_ProcessRawDataTitle");
                                tabSettings.MinHeight = 600;
                                tabSettings.MinWidth = 820;
                                tabSettings.Height = 630;
                                tabSettings.Width = 980;
                                tabSettings.SizeToContent = SizeToContent.Manual;
                                tabSettings.WindowStartupLocation = WindowStartupLocation.Manual;
                                // Places the new window 100 units right of and below the main
                                // window's corner; with a null Owner it is not tied to the main
                                // window.
                                tabSettings.Left = Application.Current.MainWindow.Left + 100;
                                tabSettings.Top = Application.Current.MainWindow.Top + 100;
                                tabSettings.Owner = null;

                                var tearableTab = IoC.Get<TearableTabsViewModel>();
                                tearableTab.ShowCloseButton = true;
                                tearableTab.AddTab(dataViewModel, Path.GetFileName(fileNames[0]));
                                // Gives the data view a reference to the tab host it sits in.
                                dataViewModel.TabController = tearableTab;

                                _windowManager.ShowWindow(tearableTab, null, tabSettings);
                                // The file is loaded only after the window has been shown.
                                dataViewModel.LoadFile(fileNames[0]);
                            }
                            else
                            {
                                var batchProcess = IoC.Get<ProcessBatchFilesViewModel>();

                                dynamic tabSettings = new System.Dynamic.ExpandoObject();
                                tabSettings.Title = Global.GetString("Shell_BatchProcessTitle");
                                tabSettings.MinHeight = 525;
                                tabSettings.MinWidth = 800;
                                tabSettings.Height = 550;
                                tabSettings.Width = 850;
                                tabSettings.SizeToContent = SizeToContent.Manual;
                                tabSettings.WindowStartupLocation = WindowStartupLocation.Manual;
                                tabSettings.Left = Application.Current.MainWindow.Left + 100;
                                tabSettings.Top = Application.Current.MainWindow.Top + 100;
                                tabSettings.Owner = null;

                                _windowManager.ShowWindow(batchProcess, null, tabSettings);
                                batchProcess.LoadFiles(fileNames);
                            }
                        }
                        break;
                    }
                case ViewType.Background:
                    {
                        // Show the background collection control panel
                        var backgroundViewModel = IoC.Get<CollectBackgroundViewModel>();
                        // Passes the shell's own EnableHomeButton method as a callback so this
                        // screen can lock the home button.
                        backgroundViewModel.EnableHomeButton = EnableHomeButton;
                        backgroundViewModel.AttachConnection(_connectionRepository.Get());
                        ActivateItem(backgroundViewModel);
                        BackButtonIsVisible = true;

                        // Records are loaded after activation and after the connection is
                        // attached.
                        backgroundViewModel.LoadBackgroundRecords();
                        break;
                    }
                case ViewType.LiveData:
                    {
                        ActivateItem(_viewLiveDataViewModel);
                        _viewLiveDataViewModel.EnableHomeButton = EnableHomeButton;
                        _viewLiveDataViewModel.AttachConnection(_connectionRepository.Get());
                        BackButtonIsVisible = true;

                        break;
                    }
                case ViewType.Offload:
                    {
                        ActivateItem(_fileOffloadViewModel);
                        // For offload, the callback goes to DisplayedData rather than to the
                        // offload screen itself.
                        _fileOffloadViewModel.DisplayedData.EnableHomeButton = EnableHomeButton;
                        _fileOffloadViewModel.AttachConnection(_connectionRepository.Get());
                        BackButtonIsVisible = true;

                        break;
                    }
                case ViewType.ViewFile:
                    {
                        if (BrowseForCSVFile(out string fileName))
                        {
                            dynamic tabSettings = new System.Dynamic.ExpandoObject();
                            tabSettings.Title = Global.GetString("Shell_ProcessedDataTitle");
                            tabSettings.MinHeight = 450;
                            tabSettings.MinWidth = 800;
                            tabSettings.Height = 630;
                            tabSettings.Width = 980;
                            tabSettings.SizeToContent = SizeToContent.Manual;
                            tabSettings.WindowStartupLocation = WindowStartupLocation.Manual;
                            tabSettings.Left = Application.Current.MainWindow.Left + 100;
                            tabSettings.Top = Application.Current.MainWindow.Top + 100;
                            tabSettings.Owner = null;

                            var dataViewModel = IoC.Get<ViewProcessedDataViewModel>();
                            var tearableTab = IoC.Get<TearableTabsViewModel>();

                            // The window's add-tab button calls NewViewFileTab, so each extra tab
                            // gets its own file prompt.
                            tearableTab.EnableAddTabButton(NewViewFileTab);
                            tearableTab.ShowCloseButton = true;
                            tearableTab.AddTab(dataViewModel, Path.GetFileName(fileName));
                            _windowManager.ShowWindow(tearableTab, null, tabSettings);

                            dataViewModel.LoadFile(fileName);
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Publishes the inverse as the busy flag: passing false disables the home button and sends
        /// IsBusy = true.
        /// </summary>
        public void EnableHomeButton(bool isEnabled)
        {
            HomeButtonIsEnabled = isEnabled;

            _events.PublishOnUIThread(new InstrumentBusyEvent {IsBusy = !isEnabled});
        }

        /// <summary>
        /// Always returns a tab; if the user cancels or picks a non-CSV file, the tab has no header
        /// and no content.
        /// </summary>
        public TabItem NewViewFileTab()
        {
            // Create new tab
            TabItem tab = new TabItem();

            if (BrowseForCSVFile(out string fileName))
            {
                ViewProcessedDataViewModel viewModel = IoC.Get<ViewProcessedDataViewModel>();
                tab.Header = Path.GetFileName(fileName);
                tab.Content = viewModel;

                viewModel.LoadFile(fileName);
            }

            return tab;
        }

        /// <summary>
        /// The check keeps the back button visible if the current screen did not let itself be
        /// replaced.
        /// </summary>
        public void BackButton()
        {
            ActivateItem(_homeViewModel);
            if (ActiveItem == _homeViewModel)
            {
                BackButtonIsVisible = false;
            }
        }

        /// <summary>
        /// Re-enables the home button first, whatever the status. Only an open, initializing or
        /// sampling connection is closed and reported, so a connection already Closed causes no
        /// second message. The message box goes through the dispatcher because this can run on the
        /// port-change thread, and the shell stays on the configuration screen instead of returning
        /// home.
        /// </summary>
        public void Handle(ConnectionLostEvent message)
        {
            EnableHomeButton(true);

            // Only disconnect if connected, connecting or running a sampling program
            if (message.Connection.Status == ConnectionStatus.Open || message.Connection.Status == ConnectionStatus.Initializing || message.Connection.Status == ConnectionStatus.SampleProgramRunning)
            {
                message.Connection.Close();

                // Inform user
                Application.Current.Dispatcher.Invoke(() => MessageBox.Show(Application.Current.MainWindow,
                    Global.GetString("Shell_InstrumentDisconnectedText"),
                    Global.GetString("Shell_InstrumentDisconnectedTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation));

                // Go back to home screen only if not configuring
                if (ActiveItem is ConfigureInstrumentViewModel) return;

                // Go to Home screen
                ChangeViewEvent messageEvent = new ChangeViewEvent {ChangeToView = ViewType.Home};
                Handle(messageEvent);
            }
        }

        /// <summary>
        /// Returns true if at least one selected file has the .RBN extension; the other selected
        /// files are still returned in fileNames and passed on. Cancelling returns false silently,
        /// while a selection with no .RBN file shows a warning and returns false.
        /// </summary>
        private bool BrowseForRBNFiles(out string[] fileNames)
        {
            var result = false;

            // Configure open file dialog box - allow multiple selection
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = Global.GetString("Shell_200XBinaryFiles") + "(*.RBN)|*.RBN|All files (*.*)|*.*";
            dlg.Multiselect = true;

            // Show open file dialog box
            bool? dialogResult = dlg.ShowDialog();

            // Assigned before the result check so the out parameter is always set, even on cancel.
            fileNames = dlg.FileNames;

            // Verify that file ends with ".RBN"
            if (dialogResult == true)
            {
                foreach (string file in fileNames)
                {
                    // Upper-casing makes ".rbn" and ".Rbn" match as well.
                    if (Path.GetExtension(file).ToUpper().Equals(".RBN"))
                    {
                        result = true;
                        break;
                    }
                }

                if (!result)
                {
                    MessageBox.Show(Global.GetString("MainWindow_InvalidFileMsgBoxText"),
                        Global.GetString("MainWindow_InvalidFileMsgBoxTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            return result;
        }

        /// <summary>
        /// Single-file version of the same pattern: true only when the dialog is confirmed and the
        /// extension is .CSV in any case; a wrong extension shows a warning and returns false.
        /// </summary>
        private bool BrowseForCSVFile(out string fileName)
        {
            var result = false;

            // Configure open file dialog box - single selection
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = false;
            dlg.Filter = Global.GetString("Shell_200XASCIIFiles") + "(*.CSV)|*.CSV|All files (*.*)|*.*";

            // Show open file dialog box
            bool? dialogResult = dlg.ShowDialog();

            // Assigned before the result check so the out parameter is set even when the dialog is
            // cancelled.
            fileName = dlg.FileName;

            // Verify that file ends with ".CSV"
            if (dialogResult == true)
            {
                if (Path.GetExtension(fileName).ToUpper().Equals(".CSV"))
                {
                    result = true;
                }
                else
                {
                    MessageBox.Show(Global.GetString("Shell_InvalidASCIIFileText"),
                        Global.GetString("MainWindow_InvalidFileMsgBoxTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            return result;
        }

        /// <summary>
        /// Closes every open window, including the data windows opened with a null Owner, which do
        /// not close along with the main window; each close is wrapped so one failure does not stop
        /// the rest.
        /// </summary>
        public void OnClose(CancelEventArgs e)
        {
            var openWindows = Application.Current.Windows;
            foreach (Window window in openWindows)
            {
                try
                {
                    window.Close();
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
