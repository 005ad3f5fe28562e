/*
 * Backs the popup shown when no instrument is connected and offers ways to recover. It can open a
 * communication guide or a user's manual PDF found in the application folder, retry the connection
 * search, change COM settings, wake a sleeping instrument or open a terminal. After a successful
 * dialog, the COM-settings and wake actions both call RetrySearchButton, so a new search runs with
 * the updated settings or against the woken instrument. A retry calls InstrumentConnection
 * directly, so that property must be assigned first; StatusPopupViewModel assigns it when the
 * connection reports Closed.
 */
using Caliburn.Micro;
using L200XDesktopUI.EventModels;
using L200XDesktopUI.Helpers;
using L200XLibrary;
using L200XLibrary.Interfaces;
using AlvaLix;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace L200XDesktopUI.ViewModels
{
    public class StatusPopupNoInstrumentViewModel : Screen
    {
        /// <summary>
        /// Assigned by the parent popup view model when the connection reports Closed; every retry
        /// in this class goes through it.
        /// </summary>
        public IInstrumentConnection InstrumentConnection { get; set; }
        public void CommunicationHelpButton()
        {
            //Open the communication guide declared in the build target files. If there is no document then display an error.
            string[] fileNames = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*LISST_Communication*.pdf");
            if (fileNames.Length == 0)
            {
                MessageBox.Show(Global.GetString("StatusBarNoConnection_NoHelpText"), Global.GetString("StatusBarNoConnection_NoHelpTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Only the first match is opened; GetFiles gives no ordering guarantee, so which
                // file opens is not fixed when several PDFs match.
                System.Diagnostics.Process.Start(fileNames[0]);
            }
        }

        /// <summary>
        /// Runs Initialize on a thread-pool thread so the search does not block the UI thread;
        /// control returns to the caller at the await, so callers such as OpenComSettingsButton
        /// carry on before the search finishes.
        /// </summary>
        public async void RetrySearchButton()
        {
            await Task.Run(() => InstrumentConnection.Initialize());
        }

        public void OpenComSettingsButton()
        {
            // The saved values seed the dialog and are then passed by ref, so the dialog can
            // overwrite them with the user's choice.
            bool preloadAutoSearch = Properties.Settings.Default.AutoSearch;
            string preloadUserSetCom = Properties.Settings.Default.UserSetCom;

            ComSettings settings = new(preloadAutoSearch, preloadUserSetCom) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            bool isValidInput = (bool)settings.ShowDialog();
            // Nothing is saved or retried unless the dialog closes with a true result.
            if (isValidInput)
            {
                settings.getComSelection(ref preloadAutoSearch, ref preloadUserSetCom);
                Properties.Settings.Default.AutoSearch = preloadAutoSearch;
                Properties.Settings.Default.UserSetCom = preloadUserSetCom;
                // Settings are persisted first and then copied into L200XConfigurationSettings, so
                // the retry that follows searches with the new port choice and auto-search flag.
                Properties.Settings.Default.Save();
                //Set these values in the library.
                L200XConfigurationSettings.UserSetCom = Properties.Settings.Default.UserSetCom;
                L200XConfigurationSettings.AutoSearch = Properties.Settings.Default.AutoSearch;

                //Perform another search for the instrument
                RetrySearchButton();
            }
        }

        public void WakeInstrumentButton()
        {
            // Passes every compatible command prompt and a single baud rate, the configured one,
            // to the wake dialog.
            WakeFromSleep wakeInstrument = new(L200XConfigurationSettings.CompatableInstrumentCommandPrompts, new[] { L200XConfigurationSettings.BaudRate })
            { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            
            var wakeWindowResult = wakeInstrument.ShowDialog();  //Open the wake window and check the result.
            
            if ((bool)wakeWindowResult)
            {
                //The instrument was woken up, so perform another search.
                RetrySearchButton();
            }
            else
            {
                // A false result with the cancel status set shows no warning; only the other false
                // case reaches the message box.
                if (!wakeInstrument.getCancelStatus())
                {
                    //The user exited the wake screen manual and not because there were too many wake attempts.
                    MessageBox.Show(Global.GetString("StatusBarNoConnection_WakeFailedText"), Global.GetString("StatusBarNoConnection_WakeFailedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        public void OpenTerminalButton()
        {
            Window window = new Terminal() { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            window.ShowDialog();
        }

        public void OpenUsersManualButton()
        {
            L200XCustomDialogBox instrumentOptions = new()
            {
                Title = Global.GetString("StatusBarNoConnection_OpenManualTitle"),
                Message = Global.GetString("StatusBarNoConnection_OpenManualText"),
                IconSource = "/L200XDesktopUI;component/Resources/Icons/QuestionMark.png"
            };
            // The order of the AddButton calls fixes the indexes read below: 0 is LISST-200X, 1 is
            // LISST-Deep and 2 is cancel.
            instrumentOptions.AddButton("LISST-200X");
            instrumentOptions.AddButton("LISST-Deep");
            instrumentOptions.AddButton(Global.GetString("StatusBarNoConnection_Cancel"));

            instrumentOptions.Owner = Application.Current.MainWindow;
            instrumentOptions.ShowDialog();


            int index = instrumentOptions.GetButtonPressIndex();
            string target;
            if (index == 0)
            {
                target = "*LISST-200X_Users_Manual*.pdf";
            }
            else if (index == 1)
            {
                target = "*LISST-Deep_Users_Manual*.pdf";
            }
            else
            {
                // Cancel (index 2), and any index other than 0 or 1, ends here without a file
                // search.
                return;
            }

            //Open the users manual declared in the build target files. If there is no document then display an error.
            string[] fileNames = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, target);
            if (fileNames.Length == 0)
            {
                MessageBox.Show(Global.GetString("StatusBarConnected_NoManualText"), Global.GetString("StatusBarConnected_NoManualTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                System.Diagnostics.Process.Start(fileNames[0]);
            }
        }
    }
}
