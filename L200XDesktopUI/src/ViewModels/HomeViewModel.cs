/*
 * Backs the home screen. A button click publishes a view-change event naming the chosen view.
 * After AttachConnection subscribes to a connection's status changes, IsInstrumentConnected tracks
 * whether that connection is open and notifies any bound views.
 */
using Caliburn.Micro;
using L200XDesktopUI.EventModels;
using L200XDesktopUI.Models;
using System;

namespace L200XDesktopUI.ViewModels
{
    public class HomeViewModel : Screen
    {
        IEventAggregator _events;
        private bool _isInstrumentConnected;
        public bool IsInstrumentConnected { get => _isInstrumentConnected; set { _isInstrumentConnected = value; NotifyOfPropertyChange(() => IsInstrumentConnected); } }

        public HomeViewModel(IEventAggregator events)
        {
            _events = events;
        }

        public void ButtonClick(ViewType clickedButton)
        {
            ChangeViewEvent e = new ChangeViewEvent();
            e.ChangeToView = clickedButton;
            _events.PublishOnUIThread(e);
        }

        public void AttachConnection(L200XLibrary.Interfaces.IInstrumentConnection connection)
        {
            connection.StatusChanged += OnConnectionStatusChanged;
        }

        /// <summary>
        /// The sender is cast to the connection interface, and the flag is true only while its
        /// status is Open.
        /// </summary>
        public void OnConnectionStatusChanged(object sender, EventArgs e)
        {
            L200XLibrary.Interfaces.IInstrumentConnection connection = sender as L200XLibrary.Interfaces.IInstrumentConnection;
            IsInstrumentConnected = connection.Status == L200XLibrary.Interfaces.ConnectionStatus.Open;
        }
    }
}
