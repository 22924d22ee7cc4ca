using System;
using System.ComponentModel;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;

namespace aTubeCatcher.Models
{
    /// <summary>
    /// One entry of the main window: a tab (Content is its view) or a menu action (Command), with
    /// its texts, icons and a badge counting the news the tab holds for the user.
    /// </summary>
    public class AppItem : INotifyPropertyChanged
    {
        private readonly object sync = new object();
        private int _notifications;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public string LongName { get; set; }

        /// <summary>
        /// Name of a PackIconKind, as text, for the menus.
        /// </summary>
        public string IconKind { get; set; }
        public PackIconKind SelectedIcon { get; set; }
        public PackIconKind UnselectedIcon { get; set; }

        /// <summary>
        /// The view shown when the tab is selected.
        /// </summary>
        public object Content { get; set; }
        public ICommand Command { get; set; }

        /// <summary>
        /// Count shown on the tab's badge; never below 0. Changed from worker threads too
        /// (finished conversions), hence the lock.
        /// </summary>
        public int NotificationsCount
        {
            get => _notifications;
            private set => this.MutateVerbose(ref _notifications, value, args => PropertyChanged?.Invoke(this, args));
        }

        public void AddNewNotification()
        {
            lock (sync) NotificationsCount++;
        }

        public void RemoveNotification()
        {
            lock (sync) NotificationsCount = Math.Max(0, NotificationsCount - 1);
        }

        public void DismissAllNotifications()
        {
            lock (sync) NotificationsCount = 0;
        }
    }
}
