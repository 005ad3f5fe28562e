using Caliburn.Micro;
using L200XDesktopUI.EventModels;
using L200XDesktopUI.Helpers;
using L200XDesktopUI.Views;
using L200XLibrary;
using L200XLibrary.Implementations;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using AlvaLix;
using System.Windows;

namespace L200XDesktopUI.ViewModels
{
    /// <summary>
    /// Popup content shown while a sampling program runs. Here the serial port stays open, and the
    /// dialogs reuse it instead of searching again.
    /// </summary>
    public class StatusPopupProgramRunningViewModel : Screen
    {
        private IEventAggregator _events;

        public IInstrumentConnection InstrumentConnection;

        public StatusPopupProgramRunningViewModel(IEventAggregator events)
        {
            _events = events;
        }

        public void StopWakeButton()
        {
            bool isWokenUp = false;
            // The pattern match already excludes null, so the inner null check never fails.
            if (InstrumentConnection is SerialPortConnection connection)
            {
                if (connection != null)
                {
                    try
                    {
                        // Locking the connection object while the modal dialog is open holds the
                        // lock for the whole dialog. Other code locking the same object waits
                        // until it closes.
                        lock (connection)
                        {
                            //Display the wake screen that will attempt to wake the instrument
                            WakeFromSleep wakeInstrument = new(L200XConfigurationSettings.CompatableInstrumentCommandPrompts, connection.Port)
                            { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                            var wakeWindowResult = wakeInstrument.ShowDialog();  //Open the wake window and check the result.
                            if ((bool)wakeWindowResult)
                            {
                                isWokenUp = true;
                            }
                        }
                    }
                    catch
                    {
                        //We lost the instrument connection if the port closes during the wake state. HandleConnectionLost is called below.
                    }
                }
            }
            // Any outcome other than a successful wake, including a cancelled dialog, a failed
            // wake, an exception or a non-serial connection, is reported as a lost connection.
            if (isWokenUp)
            {
                //The instrument was woken up, so turn off the running state.
                InstrumentConnection.SampleProgramIsRunning(false);
            }
            else
            {
                HandleConnectionLost();
            }
        }

        public void OpenTerminalButton()
        {
            if (InstrumentConnection is SerialPortConnection connection)
            {
                if (connection != null)
                {
                    try
                    {
                        lock(connection)
                        {
                            //Open the terminial window but make sure to pass in the port, don't go through the auto connection action.
                            Window window = new Terminal(connection.Port, "", "LISST-200X", false) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                            window.ShowDialog();
                        }
                    }
                    catch
                    {
                        //We lost the instrument connection if the port closes while the terminal is open.
                        HandleConnectionLost();
                    }
                }
            }
        }

        /// <summary>
        /// Publishing on the UI thread lets subscribers update bound views directly.
        /// </summary>
        private void HandleConnectionLost()
        {
            ConnectionLostEvent instrumentRemovedEvent = new()
            {
                Connection = this.InstrumentConnection
            };
            _events.PublishOnUIThread(instrumentRemovedEvent);
        }
    }
}
