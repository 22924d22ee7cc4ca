using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using aTubeCatcher.ViewModels;
using MaterialDesignThemes.Wpf;

namespace aTubeCatcher
{
    /// <summary>
    /// Schedules a download: a link and the local date and time to start it. The downloads list's
    /// timer starts the item when the time has come.
    /// </summary>
    public partial class DialogScheduleDownload : UserControl, INotifyPropertyChanged
    {
        private string _errorMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }

        public string url { get; set; }

        /// <summary>
        /// Starts on today's date, so only a time has to be picked before Schedule is accepted.
        /// </summary>
        public DateTime? selectedDate { get; set; } = DateTime.Today;

        /// <summary>
        /// Only its time of day is used, on selectedDate.
        /// </summary>
        public DateTime? selectedTime { get; set; }

        public string errorMessage
        {
            get => _errorMessage;
            set => this.MutateVerbose(ref _errorMessage, value, RaisePropertyChanged());
        }

        public DialogScheduleDownload()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private void Schedule_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                errorMessage = Properties.Resources.YouForgotToEnterALinkOrUrl;
                return;
            }
            if (selectedDate == null || selectedTime == null)
            {
                errorMessage = Properties.Resources.PleaseSetTimeToBeginDownload;
                return;
            }
            // Only the date part of selectedDate and the time of day of selectedTime are combined;
            // whatever date selectedTime carries is dropped.
            DateTime start = selectedDate.Value.Date + selectedTime.Value.TimeOfDay;
            var mainViewModel = ((App)Application.Current).appMainWindow?.DataContext as MainWindowViewModel;
            // The item goes to the first tab whose content is a DownloaderView with a
            // DownloaderViewModel. This is null when there is no main window or no such tab.
            var downloader = mainViewModel?.appItems.Select(item => (item.Content as DownloaderView)?.DataContext).OfType<DownloaderViewModel>().FirstOrDefault();
            if (downloader == null)
            {
                errorMessage = Properties.Resources.Error;
                return;
            }
            // scheduledTime holds Unix seconds as text. DateTimeOffset reads start as local time
            // unless its kind is UTC.
            downloader.InsertMediaInfoInDescargas(new MediaInfo
            {
                originalURL = url.Trim(),
                title = url.Trim(),
                scheduledTime = new DateTimeOffset(start).ToUnixTimeSeconds().ToString(),
                localFilePath = downloader.defaultSavePath
            });
            // The dialog closes only after the item was added; each error above leaves it open
            // with errorMessage set.
            DialogHost.CloseDialogCommand.Execute(true, this);
        }
    }
}
