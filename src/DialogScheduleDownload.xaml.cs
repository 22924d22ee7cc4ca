using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using aTubeCatcher.ViewModels;
using MaterialDesignThemes.Wpf;

namespace aTubeCatcher
{
    /// <summary>
    /// Schedules a download: a link and the local date and time to start it. The item goes into
    /// the downloads list as scheduled (MediaInfo.scheduledTime in Unix seconds) and the list's
    /// timer starts it when the moment has come.
    /// </summary>
    public partial class DialogScheduleDownload : UserControl, INotifyPropertyChanged
    {
        private string _url;
        private DateTime? _selectedDate = DateTime.Today;
        private DateTime? _selectedTime;
        private string _errorMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }

        public string url
        {
            get => _url;
            set => this.MutateVerbose(ref _url, value, RaisePropertyChanged());
        }

        public DateTime? selectedDate
        {
            get => _selectedDate;
            set => this.MutateVerbose(ref _selectedDate, value, RaisePropertyChanged());
        }

        /// <summary>
        /// Only its time of day is used, on selectedDate.
        /// </summary>
        public DateTime? selectedTime
        {
            get => _selectedTime;
            set => this.MutateVerbose(ref _selectedTime, value, RaisePropertyChanged());
        }

        public string errorMessage
        {
            get => _errorMessage;
            set => this.MutateVerbose(ref _errorMessage, value, RaisePropertyChanged());
        }

        public DialogScheduleDownload()
        {
            InitializeComponent();
            this.DataContext = this;
            // A web link already in the clipboard is offered, as the download box does.
            try
            {
                if (Clipboard.ContainsText())
                {
                    string clipboardText = Clipboard.GetText()?.Trim();
                    if (IsWebLink(clipboardText))
                        url = clipboardText;
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool IsWebLink(string text)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The downloader tab's view model, through the main window's tabs.
        /// </summary>
        private static DownloaderViewModel FindDownloaderViewModel()
        {
            var mainViewModel = ((App)Application.Current)?.appMainWindow?.DataContext as MainWindowViewModel;
            if (mainViewModel?.appItems == null)
                return null;
            foreach (var item in mainViewModel.appItems)
            {
                if (item.Content is DownloaderView view && view.DataContext is DownloaderViewModel downloaderViewModel)
                    return downloaderViewModel;
            }
            return null;
        }

        private void Schedule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string link = url?.Trim();
                if (!IsWebLink(link))
                {
                    errorMessage = Properties.Resources.YouForgotToEnterALinkOrUrl;
                    return;
                }
                if (selectedDate == null || selectedTime == null)
                {
                    errorMessage = Properties.Resources.PleaseSetTimeToBeginDownload;
                    return;
                }
                DateTime start = selectedDate.Value.Date + selectedTime.Value.TimeOfDay;
                if (start <= DateTime.Now)
                {
                    errorMessage = Properties.Resources.PleaseSetTimeToBeginDownload;
                    return;
                }

                DownloaderViewModel downloader = FindDownloaderViewModel();
                if (downloader == null)
                {
                    errorMessage = Properties.Resources.Error;
                    return;
                }
                var mediaInfo = new MediaInfo
                {
                    originalURL = link,
                    title = link,
                    scheduledTime = new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Local)).ToUnixTimeSeconds().ToString(),
                    localFilePath = downloader.defaultSavePath
                };
                downloader.InsertMediaInfoInDescargas(mediaInfo);
                downloader.recallDownloaderView();
                DialogHost.CloseDialogCommand.Execute(true, this);
            }
            catch (Exception)
            {
                errorMessage = Properties.Resources.Error;
            }
        }
    }
}
