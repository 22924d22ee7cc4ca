/*
 * A WPF user control that collects torrent download options (torrent file paths or links, a save
 * folder, seeding, and optional speed limits) and returns them to the hosting dialog. It binds to
 * itself, and its properties raise change notifications through MutateVerbose with the callback
 * from RaisePropertyChanged. The save folder comes from application settings, and any folder
 * picked later is written back to them. The Download command packs the values into a
 * DownloadUserSettings object and passes it along when it closes the dialog.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace aTubeCatcher.ViewModels
{
    /// <summary>
    /// Lógica de interacción para DownloadTorrentDialog.xaml
    /// </summary>
    public partial class DownloadTorrentDialog : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        bool _enableSpeedLimit;

        /// <summary>
        /// These are static, so they are shared by every instance, and limits entered in one dialog
        /// are still there in the next one opened in the same process.
        /// </summary>
        static long _downloadSpeedLimit;
        static long _uploadSpeedLimit;

        string _filesAndLinks;

        string _defaultSavePath;


        public DownloadTorrentDialog()
        {
            // Seeding starts enabled; the property raises no change notification, so it is set
            // before InitializeComponent so the bindings read it.
            this.seedAfterDownload = true;

            AddFiles = new RelayCommand(loadFiles, null);
            Download = new RelayCommand(downloadFiles, null);

            this.showChangeFolderDialog = new RelayCommand((x => {
                var result = StorageManager.Open_SelectFolderDialog(this.defaultSavePath);

                // A null or empty result leaves both the path and the stored setting unchanged.
                if (!string.IsNullOrEmpty(result))
                {
                    this.defaultSavePath = result;

                    Properties.Settings.Default.DefaultTorrentDownloadsPath = result;
                    Properties.Settings.Default.Save();
                }


            }), null);

         
            // The data context is set before InitializeComponent so the XAML bindings resolve
            // against this control.
            this.DataContext = this;
            InitializeComponent();

            if (string.IsNullOrEmpty(Properties.Settings.Default.DefaultTorrentDownloadsPath))
            {

                // With a library path of D:\Media, this gives D:\Media\TorrentDownloads, which is
                // saved so later dialogs reuse it.
                this.defaultSavePath = System.IO.Path.Combine(Properties.Settings.Default.MyLibraryPath, "TorrentDownloads");
                Properties.Settings.Default.DefaultTorrentDownloadsPath = this.defaultSavePath;
                Properties.Settings.Default.Save();
            }
            else { this.defaultSavePath = Properties.Settings.Default.DefaultTorrentDownloadsPath; }
        }



        public DownloadTorrentDialog(string pathOrMagnetLink) : this()
        {
            // Runs after the default constructor, so the input box is prefilled while the
            // settings-based folder and the commands stay in place.
            this.filesAndLinks = pathOrMagnetLink;
        }


        public bool enableSpeedLimit
        {
            get
            {
                return _enableSpeedLimit;
            }
            set
            {
                this.MutateVerbose(ref _enableSpeedLimit, value, RaisePropertyChanged(), "enableSpeedLimit");
            }
        }

        public long downloadSpeedLimit
        {
            get
            {
                return _downloadSpeedLimit;
            }
            set
            {
                this.MutateVerbose(ref _downloadSpeedLimit, value, RaisePropertyChanged(), "downloadSpeedLimit");
            }
        }
        public long uploadSpeedLimit
        {
            get
            {
                return _uploadSpeedLimit;
            }
            set
            {
                this.MutateVerbose(ref _uploadSpeedLimit, value, RaisePropertyChanged(), "uploadSpeedLimit");
            }
            }


        private void downloadFiles(object obj)
        {
            var downloadUserSettings = new DownloadUserSettings()
            {
                remoteUrl = filesAndLinks,
                savePath = this._defaultSavePath,
                seedAfter = this.seedAfterDownload,


                maxDownloadRate = this.enableSpeedLimit ? this.downloadSpeedLimit : 0,

                maxUploadRate = this.enableSpeedLimit ? this.uploadSpeedLimit : 0
            };

            // MaterialDesign's DialogHost close command takes the settings object as its
            // parameter, which becomes the dialog's result.
            DialogHost.CloseDialogCommand?.Execute(downloadUserSettings, null);
        }

        public bool seedAfterDownload { get; set; }

        public string filesAndLinks { get {
                return _filesAndLinks;
            }
            set {
                this.MutateVerbose(ref _filesAndLinks, value, RaisePropertyChanged(), "filesAndLinks");
            } }
        public RelayCommand AddFiles { get; set; }
        public RelayCommand Download { get; set; }

        public string defaultSavePath
        {
            get
            {
                return _defaultSavePath;
            }
            set
            {
                this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged(), "defaultSavePath");
            }
        }

        public RelayCommand showChangeFolderDialog { get; set; }

        private void loadFiles(object state)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Torrent Files (*.torrent) |*.torrent";
            if (dialog.ShowDialog() == true)
            {
                // Each chosen file is put in front of the existing text with a CRLF, giving one
                // entry per line. When the text is null, the result ends with a trailing line
                // break.
                this.filesAndLinks = dialog.FileName + "\r\n" + this.filesAndLinks;
            }
        }


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private Action<System.ComponentModel.PropertyChangedEventArgs> RaisePropertyChanged()
        {
            // The returned delegate is handed to MutateVerbose, which calls it with the event args
            // for the changed property.
            return args =>
            {
                PropertyChanged?.Invoke(this, args);
            };
        }

        private void Carpeta_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The folder text is quoted so paths with spaces reach Explorer whole; any failure
                // to start the process is ignored.
                System.Diagnostics.Process.Start("explorer", "\"" + carpeta.Text + "\"");
            }
            catch (Exception)
            { }
        }
    }
}
