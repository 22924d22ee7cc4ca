using System.ComponentModel;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;

namespace aTubeCatcher.Models
{
    /// <summary>
    /// One entry of the main window: a tab (Content is its view) or a menu action (Command), with a
    /// badge counting the news the tab holds for the user.
    /// </summary>
    public class AppItem : INotifyPropertyChanged
    {
        private int _notificationsCount;

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }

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
        /// Count shown on the tab's badge; never below 0.
        /// </summary>
        public int NotificationsCount
        {
            get => _notificationsCount;
            private set => this.MutateVerbose(ref _notificationsCount, value, RaisePropertyChanged());
        }

        public void AddNewNotification()
        {
            NotificationsCount++;
        }

        public void RemoveNotification()
        {
            if (NotificationsCount > 0)
                NotificationsCount--;
        }

        public void DismissAllNotifications()
        {
            NotificationsCount = 0;
        }
    }
}
