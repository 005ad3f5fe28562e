/*
 * Drives the instrument status button and its popup from the state of one attached instrument
 * connection. AttachConnection stores the connection and subscribes to StatusChanged. Each status
 * change closes the popup and sets StatusPopupContent to the child view model for that state, or
 * to null while initializing. Setting StatusPopupContent raises change notifications for the three
 * text runs and the four icon flags. All of these re-read the connection's Status, so the button
 * text and icon follow each change. The getters dereference the connection, so AttachConnection
 * must run before the view reads them.
 */
using Caliburn.Micro;
using L200XLibrary;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System;
using System.Linq;
using System.Windows.Controls;

namespace L200XDesktopUI.ViewModels
{
    public class StatusPopupViewModel : Screen
    {
        /// <summary>
        /// Null until AttachConnection runs; the text runs and icon flags below all read its
        /// Status.
        /// </summary>
        private IInstrumentConnection _instrumentConnection;
        private StatusPopupNoInstrumentViewModel _statusPopupNoInstrumentViewModel;
        private StatusPopupConnectedViewModel _statusPopupConnectedViewModel;
        private StatusPopupProgramRunningViewModel _statusPopupProgramRunningViewModel;

        private bool _isStatusPopupOpen = false;
        private object _statusPopupContent;
        private bool _popupBelowTarget = false;
        /// <summary>
        /// Stays 0 until PopupBelowTarget is set; the constructor sets that to false, which leaves
        /// this at -1.
        /// </summary>
        private int _popupButtonEdgeScaleY;
        private int _statusPopupArrowRotation = 0;
        public bool IsStatusPopupOpen
        {
            get
            {
                return _isStatusPopupOpen;
            }
            set
            {
                _isStatusPopupOpen = value;
                NotifyOfPropertyChange(() => IsStatusPopupOpen);
                // The arrow rotation depends on the open state, so its notification is raised here
                // as well.
                NotifyOfPropertyChange(() => StatusPopupArrowRotation);
            }
        }
        public object StatusPopupContent
        {
            get
            {
                return _statusPopupContent;
            }
            set
            {
                _statusPopupContent = value;
                // A content change is the only signal that refreshes the text runs and icon flags;
                // the status-derived getters raise no notifications of their own.
                NotifyOfPropertyChange(() => StatusPopupContent);
                NotifyOfPropertyChange(() => StatusButtonTextRun1);
                NotifyOfPropertyChange(() => StatusButtonTextRun2);
                NotifyOfPropertyChange(() => StatusButtonTextRun3);
                NotifyOfPropertyChange(() => StatusPopupArrowIsVisible);
                NotifyOfPropertyChange(() => SpinnerIsVisible);
                NotifyOfPropertyChange(() => NoConnectionIconIsVisible);
                NotifyOfPropertyChange(() => ConnectedIconIsVisible);
                NotifyOfPropertyChange(() => RunningIconIsVisible);
            }
        }
        public bool PopupBelowTarget
        {
            get
            {
                return _popupBelowTarget;
            }
            set
            {
                _popupBelowTarget = value;

                // Used as a vertical scale: 1 when the popup opens below its button and -1 when
                // above, where -1 mirrors the button edge vertically.
                if (_popupBelowTarget)
                {
                    PopupButtonEdgeScaleY = 1;
                }
                else
                {
                    PopupButtonEdgeScaleY = -1;
                }

                NotifyOfPropertyChange(() => StatusPopupArrowRotation);
            }
        }
        public int PopupButtonEdgeScaleY
        {
            get
            {
                return _popupButtonEdgeScaleY;
            }
            set
            {
                _popupButtonEdgeScaleY = value;
                NotifyOfPropertyChange(() => PopupButtonEdgeScaleY);
            }
        }
        /// <summary>
        /// First of three text runs shown on the status button. When Open on an L200X, the runs
        /// read as the L200X string, then the ConnectedOn string, then the connection name. When
        /// SampleProgramRunning, they read as the fixed running text, then "(on NAME)", then
        /// nothing. Closed and Initializing fill only this first run.
        /// </summary>
        public string StatusButtonTextRun1
        {
            get
            {
                string status = "";
                switch (_instrumentConnection.Status)
                {
                    case ConnectionStatus.Closed:
                        status = Global.GetString("StatusPopUp_NoInstrumentConnected");
                        break;
                    case ConnectionStatus.Open:

                        // Finds the instrument type whose configured command prompt equals the
                        // connection's. If nothing matches, kvp is the default pair, and the text
                        // stays empty unless that default key equals one of the two types checked
                        // below.
                        var kvp = L200XConfigurationSettings.LISSTInstrumentData.FirstOrDefault(x => x.Value.CommandPrompt == _instrumentConnection.CommandPrompt);
                        var instrumentType = kvp.Key;

                        if (instrumentType == LISSTInstrumentType.L200X)
                        {
                            status = Global.GetString("StatusPopUp_L200X");
                        }
                        else if (instrumentType == LISSTInstrumentType.LDeep)
                        {
                            status = Global.GetString("StatusPopUp_LDeep");
                        }
                        break;
                    case ConnectionStatus.Initializing:
                        status = Global.GetString("StatusPopUp_SearchingForInstrument");
                        break;
                    case ConnectionStatus.SampleProgramRunning:
                        status = "Sample Program Running";
                        break;
                }
                return status;
            }
        }
        public string StatusButtonTextRun2
        {
            get
            {
                string status = "";
                if (_instrumentConnection.Status == ConnectionStatus.Open)
                {
                    status = Global.GetString("StatusPopUp_ConnectedOn");
                }
                else if (_instrumentConnection.Status == ConnectionStatus.SampleProgramRunning)
                {
                    status = "(on " + _instrumentConnection.GetName() + ")";
                }               
                return status;
            }
        }
        public string StatusButtonTextRun3
        {
            get
            {
                string status = "";
                if (_instrumentConnection.Status == ConnectionStatus.Open)
                {
                    status = _instrumentConnection.GetName();
                }
                return status;
            }
        }
        public bool StatusPopupArrowIsVisible
        {
            get
            {
                return StatusPopupContent != null;
            }
        }
        /// <summary>
        /// Returns 270 only when the popup is open and placed below its button, and 90 otherwise.
        /// Because the constructor places the popup above, this stays 90 unless PopupBelowTarget is
        /// later set to true.
        /// </summary>
        public int StatusPopupArrowRotation
        {
            get
            {
                if (_isStatusPopupOpen & PopupBelowTarget)
                {
                    return 270;
                }
                else
                {
                    return 90;
                }
            }
            set
            {
                _statusPopupArrowRotation = value;
                NotifyOfPropertyChange(() => StatusPopupArrowRotation);
            }
        }
        /// <summary>
        /// Each icon flag compares Status with a different value, so at most one of the four is
        /// true at a time.
        /// </summary>
        public bool SpinnerIsVisible
        {
            get
            {
                return _instrumentConnection.Status == ConnectionStatus.Initializing;
            }
        }
        public bool NoConnectionIconIsVisible
        {
            get
            {
                return _instrumentConnection.Status == ConnectionStatus.Closed;
            }
        }
        public bool ConnectedIconIsVisible
        {
            get
            {
                return _instrumentConnection.Status == ConnectionStatus.Open;
            }
        }
        public bool RunningIconIsVisible
        {
            get
            {
                return _instrumentConnection.Status == ConnectionStatus.SampleProgramRunning;
            }
        }


        /// <summary>
        /// The three child view models are kept for the lifetime of this object and reused; each
        /// status change reassigns their InstrumentConnection instead of creating new ones.
        /// </summary>
        public StatusPopupViewModel(StatusPopupNoInstrumentViewModel statusPopupNoInstrumentViewModel, 
                                    StatusPopupConnectedViewModel statusPopupConnectedViewModel,
                                    StatusPopupProgramRunningViewModel statusPopupProgramRunningViewModel)
        {
            _statusPopupNoInstrumentViewModel = statusPopupNoInstrumentViewModel;
            _statusPopupConnectedViewModel = statusPopupConnectedViewModel;
            _statusPopupProgramRunningViewModel = statusPopupProgramRunningViewModel;
            // The status bar sits at the bottom of the shell, so the popup opens above its button.
            PopupBelowTarget = false;
        }

        /// <summary>
        /// Toggles only when content exists, so clicks do nothing while initializing or before the
        /// first status change.
        /// </summary>
        public void InstrumentStatusPopupButton()
        {
            if(_statusPopupContent != null)
            {
                IsStatusPopupOpen = !IsStatusPopupOpen;
            }
        }

        /// <summary>
        /// Content stays null until the connection first raises StatusChanged, so the popup button
        /// does nothing until then.
        /// </summary>
        public void AttachConnection(IInstrumentConnection connection)
        {
            _instrumentConnection = connection;
            connection.StatusChanged += OnConnectionStatusChanged;
        }

        /// <summary>
        /// Declared async void so it can serve as an event handler. Each branch closes the popup
        /// before swapping content, so the popup does not stay open over content from an earlier
        /// state.
        /// </summary>
        public async void OnConnectionStatusChanged(object sender, EventArgs e)
        {
            IInstrumentConnection connection = sender as IInstrumentConnection;
            switch (connection.Status)
            {
                case ConnectionStatus.Closed:
                    IsStatusPopupOpen = false;
                    _statusPopupNoInstrumentViewModel.InstrumentConnection = connection;
                    StatusPopupContent = _statusPopupNoInstrumentViewModel;
                    break;
                case ConnectionStatus.Open:
                    IsStatusPopupOpen = false;
                    _statusPopupConnectedViewModel.InstrumentConnection = connection;
                    // Awaiting the data load lets other status changes run in the meantime, so the
                    // status is checked again before the connected content is shown. If the status
                    // is no longer Open, the content set by the later change is kept.
                    await _statusPopupConnectedViewModel.UpdateDisplayedData();
                    if (connection.Status == ConnectionStatus.Open)  //check that the connection is still active.
                    {
                        StatusPopupContent = _statusPopupConnectedViewModel;
                    }
                    break;
                case ConnectionStatus.Initializing:
                    IsStatusPopupOpen = false;
                    // Null content hides the arrow and disables the toggle while the search runs;
                    // the same notification makes the spinner flag true.
                    StatusPopupContent = null;
                    break;
                case ConnectionStatus.SampleProgramRunning:
                    IsStatusPopupOpen = false;
                    _statusPopupProgramRunningViewModel.InstrumentConnection = connection;
                    StatusPopupContent = _statusPopupProgramRunningViewModel;
                    break;            
            }
        }

    }
}
