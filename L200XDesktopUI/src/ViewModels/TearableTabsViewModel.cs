/*
 * Holds the tabs of a tear-off tab control as an observable list of TabItem, with flags for the
 * add and close buttons and an optional factory for new tabs. Every change to the collection
 * queues a cleanup on the UI dispatcher that drops a tab whose content is null.
 */
using Caliburn.Micro;
using L200XDesktopUI.EventModels;
using L200XDesktopUI.Helpers;
using L200XDesktopUI.Views;
using L200XLibrary.Interfaces;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace L200XDesktopUI.ViewModels
{
    public class TearableTabsViewModel : Screen
    {
        private bool _showCloseButton;
        private bool _showAddButton = false;

        public InterTabClient InterTabClientInstance { get; set; } = new();

        public bool ShowCloseButton
        {
            get { return _showCloseButton; }
            set
            {
                _showCloseButton = value;
                NotifyOfPropertyChange(() => ShowCloseButton);
            }
        }
        public bool ShowAddButton
        {
            get { return _showAddButton; }
            private set
            {
                _showAddButton = value;
                NotifyOfPropertyChange(() => ShowAddButton);
            }
        }
        public Func<TabItem> TabFactory { get; private set; }
        public ObservableCollection<TabItem> TabItems { get; set; } = new ObservableCollection<TabItem>();

        public TearableTabsViewModel()
        {
            TabItems.CollectionChanged += TabItems_CollectionChanged;
        }

        private void CheckForNulls()
        {
            // Removes at most one tab per call. That removal raises another change, which queues
            // another pass, so all null-content tabs are cleared in turn. When none is found,
            // Remove(null) changes nothing and raises no event.
            TabItems.Remove(TabItems.FirstOrDefault(x => x.Content == null));
        }

        private void TabItems_CollectionChanged (object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Deferred because changing an ObservableCollection inside its own CollectionChanged
            // handler can throw a reentrancy exception.
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                CheckForNulls();
            }));
        }

        public void AddTab(object content, string header)
        {
            TabItem newTab = new()
            {
                Header = header,
                Content = content,
                IsSelected = true
            };

            TabItems.Add(newTab);
        }

        /// <summary>
        /// The factory and the add-button flag are set and cleared together, so the button shows
        /// only while a factory exists.
        /// </summary>
        public void EnableAddTabButton(Func<TabItem> tabFactory)
        {
            TabFactory = tabFactory;
            ShowAddButton = true;
        }
        public void DisableAddTabButton()
        {
            TabFactory = null;
            ShowAddButton = false;
        }
    }
}
