using System;
using System.ComponentModel;
using System.Threading;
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
        private string _name;
        private string _longName;
        private string _iconKind;
        private PackIconKind _selectedIcon;
        private PackIconKind _unselectedIcon;
        private object _content;
        private ICommand _command;
        private int _notifications;

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }

        public string Name
        {
            get => _name;
            set => this.MutateVerbose(ref _name, value, RaisePropertyChanged());
        }

        public string LongName
        {
            get => _longName;
            set => this.MutateVerbose(ref _longName, value, RaisePropertyChanged());
        }

        /// <summary>
        /// Name of a PackIconKind, as text, for the menus.
        /// </summary>
        public string IconKind
        {
            get => _iconKind;
            set => this.MutateVerbose(ref _iconKind, value, RaisePropertyChanged());
        }

        public PackIconKind SelectedIcon
        {
            get => _selectedIcon;
            set => this.MutateVerbose(ref _selectedIcon, value, RaisePropertyChanged());
        }

        public PackIconKind UnselectedIcon
        {
            get => _unselectedIcon;
            set => this.MutateVerbose(ref _unselectedIcon, value, RaisePropertyChanged());
        }

        /// <summary>
        /// The view shown when the tab is selected.
        /// </summary>
        public object Content
        {
            get => _content;
            set => this.MutateVerbose(ref _content, value, RaisePropertyChanged());
        }

        public ICommand Command
        {
            get => _command;
            set => this.MutateVerbose(ref _command, value, RaisePropertyChanged());
        }

        /// <summary>
        /// Count shown on the tab's badge; never below 0.
        /// </summary>
        public int NotificationsCount
        {
            get => _notifications;
        }

        /// <summary>
        /// Called from worker threads too (finished conversions, new library files), so the count
        /// changes atomically.
        /// </summary>
        public void AddNewNotification()
        {
            Interlocked.Increment(ref _notifications);
            RaiseNotificationsChanged();
        }

        public void RemoveNotification()
        {
            int current;
            do
            {
                current = _notifications;
                if (current <= 0)
                    return;
            }
            while (Interlocked.CompareExchange(ref _notifications, current - 1, current) != current);
            RaiseNotificationsChanged();
        }

        public void DismissAllNotifications()
        {
            if (Interlocked.Exchange(ref _notifications, 0) != 0)
                RaiseNotificationsChanged();
        }

        private void RaiseNotificationsChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotificationsCount)));
        }
    }
}
