/*
 * Runs the download list behind the downloader view. An observable collection of downloaders is
 * bound to the view, and relay commands act on single items or pause and resume everything. A
 * one-second dispatcher timer starts queued items up to the SimultaneousDownloads setting and
 * hands downloaded items with an output profile to encoding up to SimultaneousConversions. New
 * items arrive through downloadExecute (web URL, magnet link or local .torrent), through
 * downloadVideo (extraction, format choice and file naming) or through InsertMediaInfoInDescargas,
 * and the list is saved to and restored from an encrypted file. Video conversion profiles are read
 * from the profiles folder and read again whenever its .apf2 files change.
 */
using aTubeCatcher.ViewModels;
using MaterialDesignThemes.Wpf;
using MonoTorrent;
using MonoTorrent.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace aTubeCatcher
{
    /// <summary>
    /// View-bound values are properties whose setters go through MutateVerbose with the delegate
    /// from RaisePropertyChanged, so bindings are told of each change. Nearly every method catches
    /// and discards its exceptions, so a step that fails ends quietly and leaves earlier changes in
    /// place.
    /// </summary>
    internal class DownloaderViewModel : INotifyPropertyChanged
    {
        public RelayCommand pauseAll { get; set; }
        public RelayCommand resumeAll { get; set; }
        /// <summary>
        /// The single list that the view, the timer, the counters and the save and load methods all
        /// work on. The constructor hooks CollectionChanged to keep the badge toggle in step, and
        /// downloadVideo inserts at index 0 so the newest items appear first.
        /// </summary>
        public ObservableCollection<IGenericDownloader> descargas { get; set; }
        /// <summary>
        /// Filled by pauseAllDownloads with each item it stopped, and read and cleared by
        /// resumeAll. Because the pauseAll and resumeAll commands are enabled only in opposite
        /// timer states, one pause is always followed by one resume before the next pause can add
        /// to it.
        /// </summary>
        private List<IGenericDownloader> pausedDownloads = new List<IGenericDownloader>();
        /// <summary>
        /// Created on first need (a magnet link, a .torrent file or a restored torrent item) with
        /// the defaultSavePath of that moment, then handed by ref to every TorrentDownloader so all
        /// torrents share one controller.
        /// </summary>
        public TorrentController mainTorrentController;
        private string _urlToDownload;
        private string _defaultSavePath;
        public RelayCommand sendToResizeVideoConverter { get; set; }
        public RelayCommand deleteFromDescargas { get; set; }
        private ContextMenu popupMenu;
        public RelayCommand showDownloadSettings { get; set; }
        public RelayCommand openFolderCommand { get; set; }
        public RelayCommand startDownload { get; set; }
        public RelayCommand resetAndRestartDownload { get; set;}
        public RelayCommand playbackFile { get; set; }
        public RelayCommand showFiles { get; set; }
        public RelayCommand ShareFileWithQR { get; set; }
        public string urlToDownload
        {
            get
            {
                return _urlToDownload;
            }
            set
            {
                // RaisePropertyChanged supplies the delegate that MutateVerbose uses to raise
                // PropertyChanged for this property.
                this.MutateVerbose(ref _urlToDownload, value, RaisePropertyChanged());
            }
        }
        public RelayCommand stopDownload { get; set; }
        public RelayCommand copyToFile { get; set; }
        public RelayCommand castTo { get; set; }
        public RelayCommand downloadByUrl { get; set; }
        public RelayCommand downloadByUrlAsMP3 { get; set; }
        public RelayCommand openTorrentFile { get; set; }
        public RelayCommand openTextFile { get; set; }
        public RelayCommand sendToMP3Converter { get; set; }
        public RelayCommand sendToResizeVideoSplitter { get; set; }
        public RelayCommand sendToMultipleFormatConverter { get; set; }
        public RelayCommand sendToMakeMemeGenerator { get; set; }
        public string defaultSavePath
        {
            get
            {
                return _defaultSavePath;
            }
            set
            {
                this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged());
            }
        }
        private string _downloadedFileCountBadgeInToggleButton;
        private ObservableCollection<VideoConversionProfile> _videoConversionProfiles;
        /// <summary>
        /// Static, so every instance of this view model shares one selected profile.
        /// LoadVideoConversionProfiles reads it as the previous choice before it rebuilds the list.
        /// </summary>
        private static VideoConversionProfile _selectedVideoConversionProfile;
        public string downloadedFileCountBadgeInToggleButton
        {
            get
            {
                return _downloadedFileCountBadgeInToggleButton;
            }
            set
            {
                this.MutateVerbose(ref _downloadedFileCountBadgeInToggleButton, value, RaisePropertyChanged());
            }
        }

        public ObservableCollection<VideoConversionProfile> videoConversionProfiles
        {
            get
            {
                return _videoConversionProfiles;
            }
            set
            {
                this.MutateVerbose(ref _videoConversionProfiles, value, RaisePropertyChanged());
            }
        }

        /// <summary>
        /// Read by downloadByUrl as the encodingProfile of each new download, so the profile chosen
        /// here applies to links entered afterwards.
        /// </summary>
        public VideoConversionProfile selectedVideoConversionProfile
        {
            get
            {
                return _selectedVideoConversionProfile;
            }
            set
            {
                this.MutateVerbose(ref _selectedVideoConversionProfile, value, RaisePropertyChanged());
            }
        }
        public RelayCommand ShowContextMenu { get; set; }
        public RelayCommand showHistory { get; set; }
        private bool _hideDownloadedFiles;
        public bool hideDownloadedFiles
        {
            get
            {
                return _hideDownloadedFiles;
            }
            set
            {
                // The filter is switched only when MutateVerbose returns true, so setting the same
                // value again does not rebuild the view.
                if (this.MutateVerbose(ref _hideDownloadedFiles, value, RaisePropertyChanged()))
                {
                    setFilter(value);
                }
            }
        }
        /// <summary>
        /// Read once from the user settings when the instance is built. After that, the setter
        /// below keeps the setting and this field in step.
        /// </summary>
        private bool _enableClipboardMonitor = Properties.Settings.Default.EnableClipboardLinkMonitor;
        public bool enableClipboardMonitor
        {
            get
            {
                return _enableClipboardMonitor;
            }
            set
            {
                // The field and the bindings are updated first, so the new value shows even when
                // writing or saving the setting fails and the exception is discarded.
                this.MutateVerbose(ref _enableClipboardMonitor, value, RaisePropertyChanged());
                try
                {
                    Properties.Settings.Default.EnableClipboardLinkMonitor = value;
                    Properties.Settings.Default.Save();
                }
                catch (Exception) { }

            }
        }

        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so
        /// DownloadsTimer_Elapsed runs on the UI thread and can change bound properties directly.
        /// </summary>
        public DispatcherTimer downloadsTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Taken by DownloadsTimer_Elapsed around each whole tick.
        /// </summary>
        private object lockForTimer = "";

        /// <summary>
        /// Recomputed on every timer tick from getDownloadsControlVisibility.
        /// </summary>
        private bool _downloadsControlVisibility;
        public bool downloadsControlVisibility
        {
            get
            {
                return _downloadsControlVisibility;
            }
            set
            {
                this.MutateVerbose(ref _downloadsControlVisibility, value, RaisePropertyChanged());
            }
        }

        /// <summary>
        /// True whenever the list holds at least one item, set from Descargas_CollectionChanged.
        /// </summary>
        bool _downloadedFilesVisibilityToggleButton;
        public bool downloadedFilesVisibilityToggleButton
        {
            get
            {
                return _downloadedFilesVisibilityToggleButton;
            }
            set
            {
                this.MutateVerbose(ref _downloadedFilesVisibilityToggleButton, value, RaisePropertyChanged());
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public DownloaderViewModel()
        {
            // The collection must exist before its CollectionChanged handler is attached and
            // before the timer starts, because the tick enumerates it.
            descargas = new ObservableCollection<IGenericDownloader>();
            descargas.CollectionChanged += Descargas_CollectionChanged;
            defaultSavePath = Properties.Settings.Default.MyLibraryPath;
            // The timer starts here with a one-second interval, so queue processing begins as soon
            // as the view model exists.
            downloadsTimer.Tick += new EventHandler(DownloadsTimer_Elapsed);
            downloadsTimer.Interval = new TimeSpan(0, 0, 1);
            downloadsTimer.Start();
            // The commands are built before getNewMenu because each menu item stores the command
            // instance it is given. In the other order every menu item would hold null.
            createRelayCommands();
            popupMenu = getNewMenu();
            // From here on, a change to MyLibraryPath in the settings also updates
            // defaultSavePath.
            Properties.Settings.Default.PropertyChanged += Default_PropertyChanged;
            // The profiles are loaded once before the folder watcher is set up. This first load
            // also captures the execution context that later reloads from the watcher depend on.
            LoadVideoConversionProfiles();
            SetFileSystemProfilesFilesMonitor();
        }
        FileSystemWatcher profilesFilesystemWatcher;
        /// <summary>
        /// Safe to call again, because any earlier watcher is disabled and disposed first so that
        /// two watchers never raise events for the same folder. If the profiles folder does not
        /// exist, the Path setter of FileSystemWatcher throws; the exception is discarded and no
        /// watcher is left.
        /// </summary>
        private void SetFileSystemProfilesFilesMonitor()
        {
            try
            {
                if (profilesFilesystemWatcher != null)
                {
                    profilesFilesystemWatcher.EnableRaisingEvents = false;
                    profilesFilesystemWatcher.Dispose();
                }

                string profilesFolder = StorageManager.getAppDataProfilesFolder();
                FileSystemWatcher fsw = new FileSystemWatcher();
                fsw.Path = profilesFolder;
                // Only files ending in .apf2 trigger a reload. Changes to other files in the
                // folder are ignored.
                fsw.Filter = "*.apf2";
                fsw.Changed += OnProfilesFileChanged;
                fsw.Created += OnProfilesFileChanged;
                fsw.Deleted += OnProfilesFileChanged;
                // Events are enabled only after all three handlers are attached, so no change is
                // raised to a watcher that is only partly set up.
                fsw.EnableRaisingEvents = true;
                profilesFilesystemWatcher = fsw;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// FileSystemWatcher raises events on a thread-pool thread, so the reload runs on the
        /// dispatcher (the list is bound to the view), through the captured execution context.
        /// </summary>
        private void OnProfilesFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Invoke blocks the watcher thread until the reload has finished on the UI thread.
                // A single save can raise several Changed events, and each one causes a full
                // reload.
                Application.Current?.Dispatcher?.Invoke(UseSavedContextInNewThreadForLoadProfiles);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Null until LoadVideoConversionProfiles first runs, and replaced at the start of every
        /// load, so it always holds the context of the most recent load.
        /// </summary>
        ExecutionContext savedContext = null;
        private void SaveCurrentThreadContext()
        {
            savedContext = ExecutionContext.Capture();
        }
        /// <summary>
        /// Does nothing while no context has been captured. Otherwise the reload runs inside the
        /// captured context, on whatever thread calls this method.
        /// </summary>
        private void UseSavedContextInNewThreadForLoadProfiles()
        {
            if(savedContext!=null)
                ExecutionContext.Run(savedContext, delegate
                {
                    LoadVideoConversionProfiles();
                }, null);
        }

        /// <summary>
        /// Builds a new collection rather than clearing the old one, so the setter raises a change
        /// and the view rebinds to the new list. Profiles without a profilePath are left out, and
        /// the entry built from an empty string always takes index 0, where it serves as the
        /// fallback selection. If loading throws, the profiles added so far stay in place and the
        /// selection is left unchanged.
        /// </summary>
        private void LoadVideoConversionProfiles()
        {
            try
            {
                SaveCurrentThreadContext();
                var previousProfile = selectedVideoConversionProfile;
                videoConversionProfiles = new ObservableCollection<VideoConversionProfile>();
                // VideoConverter.conversionProfiles is set to null just before
                // loadConversionProfilesXml is called.
                VideoConverter.conversionProfiles = null;
                VideoConverter.loadConversionProfilesXml().ForEach(x =>
                {
                    if (!string.IsNullOrEmpty(x.profilePath))
                        videoConversionProfiles.Add(x);
                });
                videoConversionProfiles.Insert(0, new VideoConversionProfile(string.Empty));
                // A user's existing choice is kept across reloads (found again by name in the new
                // list, which the view's selection follows); only a first load picks the empty
                // default.
                selectedVideoConversionProfile = videoConversionProfiles.FirstOrDefault(x => x.profileName == previousProfile?.profileName) ?? videoConversionProfiles[0];
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Runs on every add, insert, remove and clear. It shows the badge toggle for one or more
        /// items and hides it when the list empties.
        /// </summary>
        private void Descargas_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (descargas == null)
                return;
            downloadedFilesVisibilityToggleButton = descargas.Count() > 0;
        }

        /// <summary>
        /// Works out the badge text as the number of items the filter hides, which is the total
        /// count minus the filtered view's count. For example, with 10 items and 7 shown the badge
        /// reads "3"; with 1,200 items and 150 shown the difference is 1,050, so it reads "999+".
        /// When the filter is off, nothing is hidden or the view cannot be read, the badge is set
        /// to an empty string.
        /// </summary>
        private void setDownloadedFileCountBadgeInToggleButton()
        {
            if (hideDownloadedFiles) //la vista filtrada esta mostrandose
            {
                try
                {
                    var view = (System.Windows.Data.CollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(descargas);
                    if (view != null)
                    {
                        int difference = descargas.Count() - view.Count; // view.Count es la cantidad de elementos filtrados que se estan mostrando en la vista
                        if (difference > 0) //hay elementos que no se estan mostrando (los filtrados)
                        {
                            if (difference > 999)
                            {
                                downloadedFileCountBadgeInToggleButton = "999+";
                            }
                            else
                            {
                                downloadedFileCountBadgeInToggleButton = difference.ToString();
                            }

                            return;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            downloadedFileCountBadgeInToggleButton = "";
        }

    /// <summary>
    /// Queued on the dispatcher rather than run in place, so it can be called from download
    /// threads, as DownloaderViewModel_DownloadComplete does. A null view means the default view of
    /// descargas. The badge is recomputed after the refresh because its count depends on what the
    /// view now shows.
    /// </summary>
    private void refreshFilter(System.Windows.Data.CollectionView view)
    {
        try
        {
            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                if (view != null)
                {
                    view.Refresh();
                }
                else
                {
                    var defaultView = (System.Windows.Data.CollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(descargas);
                    defaultView?.Refresh();
                }
                setDownloadedFileCountBadgeInToggleButton();
            });
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Changes the default collection view, which is the one the bound list uses. A null filter
    /// shows every item. Either way the view is refreshed and the badge is updated through
    /// refreshFilter.
    /// </summary>
    private void setFilter(bool isOn)
        {
            try
            {
                var view = (System.Windows.Data.CollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(descargas);
                if (view != null)
                {
                    if (isOn)
                    {
                        view.Filter = UserFilter;
                    }
                    else
                    {
                        view.Filter = null;
                    }
                    refreshFilter(view);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps an item visible only while its status is neither downloaded nor encodingComplete.
        /// An item that is not an IGenericDownloader makes the cast return null, the status read
        /// throws, and the catch returns false, which hides it.
        /// </summary>
        private bool UserFilter(object item)
        {
            try
            {
                return (item as IGenericDownloader).status != mediaStatus.downloaded
                     && (item as IGenericDownloader).status != mediaStatus.encodingComplete;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Every other settings property is ignored. The new library path is copied on the main
        /// window's dispatcher because defaultSavePath is bound to the view.
        /// </summary>
        private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "MyLibraryPath")
                {
                    System.Windows.Application.Current?.MainWindow.Dispatcher?.Invoke(
                 () =>
                 {
                     defaultSavePath = Properties.Settings.Default.MyLibraryPath;
                 });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks through the main window's tabs and returns the DataContext of the first tab whose
        /// content is a VideoConverterView. It returns null when there is no main window, no such
        /// tab or a failed cast, and the send-to commands use ?. on the result, so in that case
        /// they do nothing.
        /// </summary>
        private VideoConverterViewModel getObjectByTypeFromTabs()
        {
            try
            {
                var main = ((App)System.Windows.Application.Current)?.appMainWindow;
                if (main != null)
                {
                    foreach (var ap in (main.DataContext as MainWindowViewModel).appItems)
                    {
                        if (ap.Content is VideoConverterView)
                        {
                            return (ap.Content as VideoConverterView).DataContext as VideoConverterViewModel;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private void createRelayCommands()
        {
            // The history dialog feeds any link it returns into downloadByUrl.
            showHistory = new RelayCommand(showHistoryDialog);
            ShowContextMenu = new RelayCommand(showMenu);
            openTextFile = new RelayCommand(async (x) =>
            {
                await loadTxtFile(x);
            });
            // Sends the original downloaded file (localFilePath), not the encoded one, wrapped in
            // a one-element array. Like the other send-to commands, it is enabled only for items
            // whose status is downloaded or encodingComplete.
            sendToMP3Converter = new RelayCommand(new Action<object>((x) => {
                try
                {
                    var selectedItem = (IGenericDownloader)x;
                    getObjectByTypeFromTabs()?.convertToMP3.Execute(new string[] { selectedItem.fileInfo.localFilePath });
                }
                catch (Exception) { }
            }), item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloaded || ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete; });
            // The launch runs on a thread-pool thread so the UI does not wait for the process to
            // start. It opens with the configured media player only when its path is set and the
            // file exists, and otherwise with Explorer. Paths are quoted so that spaces survive as
            // one argument.
            playbackFile = new RelayCommand(new Action<object>((x) =>
            {
                try
                {
                    IGenericDownloader mi = ((IGenericDownloader)x);
                    if (mi != null)
                    {
                        Task.Run(() =>
                        {
                            string openWith = "Explorer"; //Get Default app to open file, player, app, viewer, etc
                            if (!String.IsNullOrEmpty(Properties.Settings.Default.DefaultMediaPlayerPath) && File.Exists(Properties.Settings.Default.DefaultMediaPlayerPath))
                                openWith = Properties.Settings.Default.DefaultMediaPlayerPath;
                            try
                            {
                                // For a torrent, the biggest completed file is opened. If there is
                                // none, its save folder (or localFilePath when there is no
                                // manager) is opened instead.
                                if (mi is TorrentDownloader)
                                {
                                    TorrentDownloader td = (TorrentDownloader)mi;
                                    string BiggestCompletedFile = td.GetBiggestCompletedFile();

                                    if (BiggestCompletedFile != null && File.Exists(BiggestCompletedFile))
                                        Process.Start(openWith, "\"" + BiggestCompletedFile + "\"");
                                    else
                                        Process.Start(openWith, "\"" + (td.manager?.SavePath ?? td.fileInfo.localFilePath) + "\"");
                                }
                                else
                                {
                                    // For any other item, the encoded file is preferred when it
                                    // exists on disk, and otherwise the downloaded file is opened.
                                    if (mi.fileInfo.encodedFilePath != null && File.Exists(mi.fileInfo.encodedFilePath))
                                        Process.Start(openWith, "\"" + mi.fileInfo.encodedFilePath + "\"");
                                    else
                                        Process.Start(openWith, "\"" + mi.fileInfo.localFilePath + "\"");
                                }
                            }
                            catch (Exception)
                            {
                                Console.WriteLine("Error trying to launch file " + mi.fileInfo.localFilePath);
                            }
                        });
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("Error when trying to open the solicited file...");
                }
            }), item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloaded || ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete; });
            // Has no CanExecute delegate, so it is enabled for any item.
            showFiles = new RelayCommand(new Action<object>((x) =>
            {
                try
                {
                    var dv = new Views.ViewFileList(x);
                    DialogHost.Show(dv, "RootDialog");
                }
                catch (Exception)
                {
                    Console.WriteLine("Error when trying to open the solicited file...");
                }
            }));
            ShareFileWithQR = new RelayCommand(new Action<object>((x) =>
            {
                try
                {
                    var dv = new Views.QRShareFile(x);
                    // Shown in the DownloaderViewRootDialog host, while most other dialogs here
                    // use RootDialog or MainWindowRootDialog.
                    DialogHost.Show(dv, "DownloaderViewRootDialog");
                }
                catch (Exception)
                {
                    Console.WriteLine("Error when trying to open the solicited file...");
                }
            }), item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloaded || ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete; });
            // The URL goes with the current defaultSavePath and selectedVideoConversionProfile. A
            // null or empty URL leads downloadExecute to offer the clipboard link instead.
            downloadByUrl = new RelayCommand(async (url) =>
            {
                await downloadExecute(new DownloadUserSettings
                {
                    remoteUrl = (string)url,
                    savePath = defaultSavePath,
                    encodingProfile = selectedVideoConversionProfile
                });
            }, url => { return true; });
            // Gets the default MP3 profile first, then downloads without showing the format dialog
            // and deletes the source file once the conversion is done.
            downloadByUrlAsMP3 = new RelayCommand(async (url) =>
            {
                var mp3conversionProfile = await VideoConverter.GetMP3DefaultConversionProfileAsync();
                await downloadExecute(new DownloadUserSettings
                {
                    remoteUrl = (string)url,
                    savePath = defaultSavePath,
                    encodingProfile = mp3conversionProfile,
                    forceAutoSelectAndSilent = true, //non interactive mode
                    forceDeleteSourceFileAfterConversion = true,
                });
            }, url => { return true; });
            openTorrentFile = new RelayCommand(async (filePath) =>
            {
                await loadTorrentFile(filePath);
            }, filePath => { return true; });
            // The CanExecute delegate lists the idle and finished statuses and returns the
            // opposite of the match, so Stop is enabled only for states such as downloading,
            // starting, recording, seeding, encoding or mergingVideoAndAudioStreams. For example,
            // a downloading item matches none of the listed statuses, so the ternary gives true.
            stopDownload = new RelayCommand(async (item) => {
                try
                {
                    await (((IGenericDownloader)item)?.Stop()).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }, item => { return ((IGenericDownloader)item)?.status == mediaStatus.stopping ||
                                ((IGenericDownloader)item)?.status == mediaStatus.stopped ||
                                ((IGenericDownloader)item)?.status == mediaStatus.canceled ||
                                ((IGenericDownloader)item)?.status == mediaStatus.error ||
                                ((IGenericDownloader)item)?.status == mediaStatus.paused ||
                                ((IGenericDownloader)item)?.status == mediaStatus.scheduled ||
                                ((IGenericDownloader)item)?.status == mediaStatus.downloaded ||
                                ((IGenericDownloader)item)?.status == mediaStatus.newDownload ||
                                ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete ||
                                ((IGenericDownloader)item)?.status == mediaStatus.encodingCanceled ||
                                ((IGenericDownloader)item)?.status == mediaStatus.conversionFailed ||
                                ((IGenericDownloader)item)?.status == mediaStatus.downloadFailed ? false : true; });


            // Enabled for states that are neither running nor finished, such as newDownload,
            // paused, stopped, canceled or error. Running, scheduled and completed items make the
            // ternary return false.
            startDownload = new RelayCommand(async (item) =>
            {
                try
                {
                    await (((IGenericDownloader)item)?.Start()).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }, item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloading ||
                                ((IGenericDownloader)item)?.status == mediaStatus.starting ||
                                ((IGenericDownloader)item)?.status == mediaStatus.recording ||
                                ((IGenericDownloader)item)?.status == mediaStatus.scheduled ||
                                ((IGenericDownloader)item)?.status == mediaStatus.seeding ||
                                ((IGenericDownloader)item)?.status == mediaStatus.encoding ||
                                ((IGenericDownloader)item)?.status == mediaStatus.mergingVideoAndAudioStreams ||
                                ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete ||
                                ((IGenericDownloader)item)?.status == mediaStatus.downloaded ? false : true; });

            // After stopping, this clears the resolved URLs and sets the status to newDownload. On
            // the next tick, DownloadsTimer_Elapsed sees an empty fileURL, calls GetMediaInfoUrls
            // to extract the links again, and starts over. Torrents and items that are running,
            // new, scheduled or downloaded are never eligible.
            resetAndRestartDownload = new RelayCommand(async (item) =>
            {
                try
                {
                    if (item == null)
                        return;
                    await (((IGenericDownloader)item)?.Stop()).ConfigureAwait(false);
                    ((IGenericDownloader)item).fileInfo.fileURL.Clear();
                    ((IGenericDownloader)item).status = mediaStatus.newDownload;
                }
                catch (Exception)
                {
                }
            }, item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloading ||
                                ((IGenericDownloader)item)?.status == mediaStatus.newDownload ||
                                ((IGenericDownloader)item)?.status == mediaStatus.starting ||
                                ((IGenericDownloader)item)?.status == mediaStatus.recording ||
                                ((IGenericDownloader)item)?.status == mediaStatus.encoding ||
                                ((IGenericDownloader)item)?.status == mediaStatus.mergingVideoAndAudioStreams ||
                                ((IGenericDownloader)item)?.status == mediaStatus.scheduled ||
                                ((IGenericDownloader)item)?.status == mediaStatus.downloaded ||
                                item is TorrentDownloader ? false : true; });

            // Explorer's "/select," argument opens the folder with the file highlighted, while a
            // bare quoted path just opens that folder. The command is enabled whenever the item
            // has a non-empty localFilePath.
            openFolderCommand = new RelayCommand((item) =>
            {
                try
                {
                    string selectCommand="";
                    // The encoded file is chosen only when the item's status is encodingComplete
                    // and the file really exists. Otherwise the torrent or plain download paths
                    // below apply.
                    if (!String.IsNullOrEmpty(((IGenericDownloader)item)?.fileInfo.encodedFilePath)
                        && File.Exists(((IGenericDownloader)item)?.fileInfo.encodedFilePath)
                        && ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete)
                    {
                        selectCommand = "/select, \"" + ((IGenericDownloader)item)?.fileInfo.encodedFilePath+"\"";
                    }
                    else if (item is TorrentDownloader)
                    {
                        TorrentDownloader td = (TorrentDownloader)item;
                        // The first file of the torrent is highlighted when it exists on disk.
                        // Otherwise the save folder is opened, and localFilePath is used when
                        // there is no manager.
                        var firstFile = td.manager?.Files.FirstOrDefault();
                        var firstFileFullPath = firstFile?.FullPath;

                        if (firstFileFullPath != null && File.Exists(firstFileFullPath))
                            selectCommand = "/select, \"" + firstFileFullPath + "\"";
                        else
                            selectCommand = "\"" + (td.manager?.SavePath ?? td.fileInfo.localFilePath) + "\"";
                    }
                    else
                    {
                        // A localFilePath that points to a directory is opened as a folder. If the
                        // path does not exist, GetAttributes throws, the catch ends the command,
                        // and Explorer is not started.
                        FileAttributes attr = System.IO.File.GetAttributes(((IGenericDownloader)item)?.fileInfo?.localFilePath);
                        if (attr.HasFlag(FileAttributes.Directory))
                            selectCommand = "\"" + ((IGenericDownloader)item)?.fileInfo?.localFilePath + "\"";
                        else
                            selectCommand = "/select, \"" + ((IGenericDownloader)item)?.fileInfo?.localFilePath + "\"";
                    }
                    if (!string.IsNullOrEmpty(selectCommand))
                        System.Diagnostics.Process.Start("explorer", selectCommand);
                }
                catch (Exception)
                {
                }
            }, item => { return ((IGenericDownloader)item)?.fileInfo?.localFilePath?.Length > 0; });
            // Cancel aborts. No keeps the files on disk but still removes the item and its temp
            // files (a recording has none: its file is the result). Yes also deletes the
            // downloaded and encoded files.
            deleteFromDescargas = new RelayCommand(async (item) => 
            {
                try
                {
                    MessageBoxResult msgres =  MessageBox.Show(Properties.Resources.AlsoDeleteFileFromDisk,Properties.Resources.DeleteFile,MessageBoxButton.YesNoCancel, MessageBoxImage.Question,MessageBoxResult.Cancel);
                    if(msgres==MessageBoxResult.Cancel)
                        return;
                   // Only running items are stopped, and Stop is awaited before temp files are
                   // cleared or files are deleted.
                   if (((IGenericDownloader)item)?.status == mediaStatus.downloading ||
                    ((IGenericDownloader)item)?.status == mediaStatus.recording ||
                    ((IGenericDownloader)item)?.status == mediaStatus.encoding ||
                    ((IGenericDownloader)item)?.status == mediaStatus.seeding)
                    {
                        await ((IGenericDownloader)item)?.Stop();
                    }

                    // Skipped for VLCDownloader, as the existing comment explains.
                    if (!(item is VLCDownloader))
                        (item as IGenericDownloader)?.ClearTempFiles();

                    if (msgres==MessageBoxResult.Yes)
                    {
                        try 
                        {
                            // Each deletion checks for the file first, and one shared catch covers
                            // both. If the first delete throws, the encoded file is kept, but the
                            // item is still removed below.
                            if(File.Exists(((IGenericDownloader)item)?.fileInfo.localFilePath))
                                File.Delete(((IGenericDownloader)item)?.fileInfo.localFilePath);
                            if (File.Exists(((IGenericDownloader)item)?.fileInfo.encodedFilePath))
                                File.Delete(((IGenericDownloader)item)?.fileInfo.encodedFilePath);
                        }
                        catch (Exception) { }
                    }

                    // Reached for both Yes and No, so the item leaves the list whether or not its
                    // files stay on disk.
                    descargas.Remove(item as IGenericDownloader);
              
                }
                catch (Exception)
                {
                }
            });
            sendToResizeVideoConverter = new RelayCommand((x) =>
            {
                try
                {
                    var selectedItem = (IGenericDownloader)x;
                    // Sends the single localFilePath rather than an array, as does the splitter
                    // and meme command below.
                    getObjectByTypeFromTabs()?.resizeVideo.Execute(selectedItem.fileInfo.localFilePath);
                }
                catch (Exception) { }
            }, item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloaded || ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete; });
            sendToResizeVideoSplitter = new RelayCommand((x) =>
            {
                try
                {
                    var selectedItem = (IGenericDownloader)x;
                    getObjectByTypeFromTabs()?.splitFiles.Execute(selectedItem.fileInfo.localFilePath);
                }
                catch (Exception) { }
            }, item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloaded || ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete; });
            sendToMakeMemeGenerator = new RelayCommand((x) =>
            {
                try
                {
                    var selectedItem = (IGenericDownloader)x;
                    getObjectByTypeFromTabs()?.makeMeme.Execute(selectedItem.fileInfo.localFilePath);
                }
                catch (Exception) { }
            }, item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloaded || ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete; });
            // The target folder must be non-empty and must exist, or the command returns without
            // copying. With UIOption.AllDialogs the Windows copy dialogs handle progress and
            // overwrite questions. If the user cancels, CopyFile throws
            // OperationCanceledException, which is discarded here.
            copyToFile = new RelayCommand((x) =>
            {
                try
                {
                    if (x == null) return;
                    var selectedItem = (IGenericDownloader)x;
                    string pathToCopy = StorageManager.Open_SelectFolderDialog();
                    if (String.IsNullOrEmpty(pathToCopy)) return;
                    if (!System.IO.Directory.Exists(pathToCopy)) return;
                    Microsoft.VisualBasic.FileIO.FileSystem.CopyFile(selectedItem.fileInfo.localFilePath, Path.Combine(pathToCopy, Path.GetFileName(selectedItem.fileInfo.localFilePath)), Microsoft.VisualBasic.FileIO.UIOption.AllDialogs);
                }
                catch (Exception)
                {
                }
            }, item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloaded || ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete; });
            sendToMultipleFormatConverter = new RelayCommand((x) =>
            {
                try
                {
                    var selectedItem = (IGenericDownloader)x;
                    getObjectByTypeFromTabs()?.multiformatConverter.Execute(new string[] { selectedItem.fileInfo.localFilePath });
                }
                catch (Exception) { }
            }, item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloaded || ((IGenericDownloader)item)?.status == mediaStatus.encodingComplete; });

            // Casting is enabled for every status except scheduled, starting and newDownload, so
            // an item must have begun before it can be cast.
            castTo = new RelayCommand(showCastDialog, item => { return ((IGenericDownloader)item)?.status != mediaStatus.scheduled &&
                                                                       ((IGenericDownloader)item)?.status != mediaStatus.starting &&
                                                                       ((IGenericDownloader)item)?.status != mediaStatus.newDownload; });

            // The timer is disabled first so no new download starts. The one-second wait covers a
            // full tick interval before the active ones are stopped. Resume re-enables the timer
            // and starts again the downloads that Pause all stopped (a stopped recording is finished).
            pauseAll = new RelayCommand(async (x) =>
            {
                // Switching the timer off also flips which of pauseAll and resumeAll can execute.
                downloadsTimer.IsEnabled = false;
                await Task.Delay(1000);
                pauseAllDownloads();
            }, (x) => { return downloadsTimer.IsEnabled; });
            resumeAll = new RelayCommand((x) =>
            {
                downloadsTimer.IsEnabled = true;
                foreach (IGenericDownloader d in pausedDownloads)
                {
                    // Items removed from the list while paused, or already restarted in some other
                    // way, are skipped. Start is not awaited, so all listed items are restarted at
                    // once before the list is cleared.
                    if (descargas.Contains(d) && (d.status == mediaStatus.paused || d.status == mediaStatus.stopped))
                        d.Start();
                }
                pausedDownloads.Clear();
            }, (x) => { return !downloadsTimer.IsEnabled; });
            // Enabled only while the item is downloading, starting, recording or seeding. The
            // dialog's opened and closing handlers are empty.
            showDownloadSettings = new RelayCommand(new Action<object>(async (item) =>
            {
                try
                {
                    var dv = new aTubeCatcher.Views.DownloadSettings((IGenericDownloader)item);
                    await DialogHost.Show(dv, "MainWindowRootDialog",
                              delegate (object sender, DialogOpenedEventArgs args)
                              {
                              },
                              delegate (object sender, DialogClosingEventArgs args)
                              {
                              });
                }
                catch (Exception)
                {
                }
            }), item => { return ((IGenericDownloader)item)?.status == mediaStatus.downloading ||
                                                                          ((IGenericDownloader)item)?.status == mediaStatus.starting ||
                                                                          ((IGenericDownloader)item)?.status == mediaStatus.recording ||
                                                                          ((IGenericDownloader)item)?.status == mediaStatus.seeding; });
        }
        /// <summary>
        /// A single CastWindow is kept in MainWindow.castingDlg and reused. Each call replaces its
        /// media object and puts it back into device-finder mode before it is shown.
        /// </summary>
        private async void showCastDialog(object state)
        {
            try
            {
                if (MainWindow.castingDlg is null)
                    MainWindow.castingDlg = new CastWindow();
                MainWindow.castingDlg.mediaObject = state;
                MainWindow.castingDlg.dialogMode = CastingDialogMode.DeviceFinder;
                await DialogHost.Show(MainWindow.castingDlg, "MainWindowRootDialog");
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// The history dialog's result is treated as a link only when it is a string. Any other
        /// result, including closing the dialog, does nothing.
        /// </summary>
        public async void showHistoryDialog(object state)
        {
            try
            {
                var hist = await DialogHost.Show(new aTubeCatcher.Views.LinkHistoryView(), "RootDialog");
                if (hist is string)
                    downloadByUrl.Execute(hist);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counts items whose status is encoding. Any exception makes it return 0, which the tick
        /// then reads as no active conversions.
        /// </summary>
        private int countActiveConversions()
        {
            try
            {
                int convs = 0;
                foreach (IGenericDownloader d in descargas)
                {
                    if (d.status == mediaStatus.encoding)
                        convs += 1;
                }
                return convs;
            }
            catch (Exception)
            {
                return 0;
            }
        }


        /// <summary>
        /// True only when the list holds more than two items and at least one of them is
        /// unfinished. For example, three items that are all downloaded give false, and two items
        /// that are still downloading also give false, because the count check fails first.
        /// </summary>
        private bool getDownloadsControlVisibility()
        {
            bool visible = false;
            if (descargas.Count > 2)
            {
                foreach (IGenericDownloader d in descargas)
                {
                    if (d.status != mediaStatus.downloaded && d.status != mediaStatus.encodingComplete)
                    {
                        visible = true;
                        break;
                    }
                }
            }
            return visible;
        }

        /// <summary>
        /// Stops only items that are downloading or recording and records each one for resumeAll.
        /// Stop is not awaited, so the loop does not wait for any of them to finish stopping.
        /// </summary>
        private void pauseAllDownloads()
        {
            try
            {
                foreach (IGenericDownloader d in descargas)
                {
                    if (d.status == mediaStatus.downloading || d.status == mediaStatus.recording)
                    {
                        d.Stop();
                        pausedDownloads.Add(d);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Counts starting as well as downloading and recording. The tick marks an item as starting
        /// before its task runs, so the next tick already counts it against the limit.
        /// </summary>
        private int countActiveDownloads()
        {
            try
            {
                int dls = 0;
                foreach (IGenericDownloader d in descargas)
                {
                    if (d.status == mediaStatus.downloading || d.status == mediaStatus.recording || d.status == mediaStatus.starting)
                        dls += 1;
                }
                return dls;
            }
                catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// All of the work runs on a thread-pool thread, and each dialog step is marshalled to the
        /// UI thread through Dispatcher.Invoke. Each line of the file is passed to downloadVideo in
        /// order, and the next line waits until the Task returned through Invoke completes. Empty
        /// lines are passed on as they are.
        /// </summary>
        public async Task loadTxtFile(object parametro)
        {
            await Task.Run(async () =>
            {
                try
                {
                    // A .txt path given by the caller (command line) is read as it is; otherwise the
                    // user picks the file, in a dialog shown on the UI thread.
                    string txtFile = parametro as string;
                    Microsoft.Win32.OpenFileDialog openFileDialog = Application.Current.Dispatcher.Invoke(() => new Microsoft.Win32.OpenFileDialog());
                    openFileDialog.Filter = Properties.Resources.Files + " TXT (*.txt) |*.txt";
                    // When a path was given, the dialog is never shown because the check stops at
                    // the first operand.
                    if (!string.IsNullOrEmpty(txtFile) || Application.Current.Dispatcher.Invoke(() => openFileDialog.ShowDialog() == true))
                    {
                        string[] lines = System.IO.File.ReadAllLines(string.IsNullOrEmpty(txtFile) ? openFileDialog.FileName : txtFile);
                        if (lines != null)
                        {
                            foreach (string link in lines)
                            {
                                await Application.Current.Dispatcher.Invoke(async () =>
                                {
                                    await downloadVideo(link, defaultSavePath).ConfigureAwait(false);
                                }).ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// The torrent dialog returns DownloadUserSettings whose remoteUrl may hold several links,
        /// one per line separated by CRLF. Each link becomes its own download with the dialog's
        /// folder, seeding choice and rate limits. Any other dialog result, such as cancelling,
        /// adds nothing.
        /// </summary>
        public async Task loadTorrentFile(object parametro)
        {
            try
            {
                var genericDialogResult = await MaterialDesignThemes.Wpf.DialogHost.Show( new aTubeCatcher.ViewModels.DownloadTorrentDialog(parametro as string) ,"MainWindowRootDialog");

                if (genericDialogResult is DownloadUserSettings)
                {
                    var settings = (DownloadUserSettings)genericDialogResult;

                    if (!string.IsNullOrEmpty(settings.remoteUrl))
                    {
                        string[] lines = settings.remoteUrl.Split("\r\n");

                        lines?.ToList()?.ForEach(
                            async (link) =>
                            {
                            await downloadExecute(new DownloadUserSettings
                            {
                                remoteUrl = link,
                                savePath = settings.savePath,
                                seedAfter = settings.seedAfter,
                                noCheckForLinkOnUI = true,
                                maxDownloadRate = settings.maxDownloadRate,
                                maxUploadRate = settings.maxUploadRate
                            }).ConfigureAwait(false);
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Switches the main window to the tab that holds the DownloaderView, so a new download is
        /// visible as it is added. It stops at the first such tab.
        /// </summary>
        public void recallDownloaderView()
        {
            try
            {
                var main = ((App)System.Windows.Application.Current)?.appMainWindow;
                if (main != null)
                {
                    foreach (var ap in (main.DataContext as MainWindowViewModel).appItems)
                    {
                        if (ap.Content is DownloaderView)
                        {
                            var mw = (main.DataContext as MainWindowViewModel);
                            if (mw != null)
                            {
                                mw.SelectedItem = ap;
                                break;
                            }
                        }
                    }
                }
            }
            catch(Exception) { }
        }
        /// <summary>
        /// Routes a request by URL scheme. http and https go through downloadVideo, a magnet link
        /// becomes a TorrentDownloader, and an existing local file ending in .torrent becomes a
        /// TorrentDownloader built from that file. Any other scheme, or a file with another
        /// extension, is ignored. Parameters that are not DownloadUserSettings are ignored too.
        /// </summary>
        private async Task downloadExecute(object parametro)
        {
            string url;

            try
            {
                if (!(parametro is DownloadUserSettings))
                    return;

                recallDownloaderView(); //bring the downloader view to first plane

                var settings = ((DownloadUserSettings)parametro);
                url = settings.remoteUrl;

                if (!settings.noCheckForLinkOnUI)
                {
                    // Returning inside this lambda leaves only the lambda. downloadExecute then
                    // goes on with url still empty, new Uri throws, and the outer catch ends the
                    // call without adding anything.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        urlToDownload = "";
                        if (String.IsNullOrEmpty(url))
                        {
                            string urlClipboard = null;
                            if (System.Windows.Clipboard.ContainsText())
                                urlClipboard = System.Windows.Clipboard.GetText();

                            // Clipboard text is offered only when it is a well-formed absolute
                            // URI. Anything else is treated as no link, and the user is told to
                            // enter one.
                            if (!Uri.IsWellFormedUriString(urlClipboard, UriKind.Absolute))
                                urlClipboard = null;

                            if (!string.IsNullOrEmpty(urlClipboard))
                            {
                                if (System.Windows.MessageBox.Show(Properties.Resources.YouForgotToenterALinkButUseLinkInYourClipBoard + "\n\n\n" + urlClipboard,
                                    Properties.Resources.MissingURLInput, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    url = urlClipboard;
                                }
                                else { return; }
                            }
                            else
                            {
                                System.Windows.MessageBox.Show(Properties.Resources.YouForgotToEnterALinkOrUrl, Properties.Resources.MissingURLInput, MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                            }
                        }
                    }
                     );
                }
                // A plain local path such as a .torrent file on disk also parses here and gets the
                // file scheme, which the last branch relies on. For that branch, File.Exists is
                // checked on the raw string as given.
                var uri = new Uri(url);
                if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                {
                    await downloadVideo(url, settings.savePath, settings).ConfigureAwait(false);
                    return;
                }
                else if (string.Equals(uri.Scheme, "magnet", StringComparison.OrdinalIgnoreCase))
                {
                    if (mainTorrentController == null)
                        mainTorrentController = new TorrentController(defaultSavePath);
                    TorrentDownloader td = new TorrentDownloader(ref mainTorrentController);
                    td.fileInfo = new MediaInfo
                    {
                        thumbnailUrl = "pack://application:,,,/Assets/Images/torrentfile.png",
                        title = "New Torrent Download",
                        Type = Download_MediaType.Torrent,
                        magnetLink = url,
                        speedLimit = settings.maxDownloadRate * 125000L,
                        uploadSpeedLimit = settings.maxUploadRate * 125000L,
                        localFilePath = settings.savePath
                    };
                    td.seedAfterDownload = settings.seedAfter;
                
                    descargas.Add(td);
                    // The status is set to downloading before Start, so the tick's newDownload
                    // scan never picks this item up a second time.
                    td.status = mediaStatus.downloading;
                    await td.Start();
                }
                else if (uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase) && File.Exists(url))
                {
                    if (mainTorrentController == null)
                        mainTorrentController = new TorrentController(defaultSavePath);
                    if (Path.GetExtension(url).Equals(".torrent", StringComparison.OrdinalIgnoreCase))
                    {
                        TorrentDownloader td = new TorrentDownloader(ref mainTorrentController);
                        td.fileInfo = new MediaInfo
                        {
                            thumbnailUrl = "pack://application:,,,/Assets/Images/torrentfile.png",
                            title = Path.GetFileNameWithoutExtension(url),
                            Type = Download_MediaType.Torrent,
                            speedLimit = settings.maxDownloadRate * 125000L,
                            uploadSpeedLimit = settings.maxUploadRate * 125000L,
                            torrentFile=url,
                            localFilePath = settings.savePath
                        };
                        td.seedAfterDownload = settings.seedAfter;
                        descargas.Add(td);
                        td.status = mediaStatus.downloading;
                        await td.Start();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs once a second on the UI thread. First it refreshes the playback command state and
        /// the controls' visibility. Then, while active downloads are below the limit, it starts at
        /// most one newDownload item per tick because of the break statements. Finally it may start
        /// one conversion.
        /// </summary>
        private void DownloadsTimer_Elapsed(object sender, object e)
        {
            lock (lockForTimer)
            {
                playbackFile?.RaiseCanExecuteChanged();
                downloadsControlVisibility = getDownloadsControlVisibility();


                // For example, with SimultaneousDownloads set to 3 and two items active, one new
                // item is claimed this tick. On the next tick it counts as starting, the total is
                // 3, and no more items start.
                if (countActiveDownloads() < Properties.Settings.Default.SimultaneousDownloads)
                {
                    foreach (IGenericDownloader dl in descargas)
                    {
                        if (dl is TorrentDownloader)
                        {
                            if (dl.status == mediaStatus.newDownload)
                            {
                                // The status changes on the UI thread before the task is queued.
                                // This keeps the next tick from claiming the same item and makes
                                // it count toward the active limit.
                                dl.status = mediaStatus.starting;
                                Task.Run(async () =>
                                {
                                    await dl.Start().ConfigureAwait(false);
                                });
                                break;
                            }
                        }
                        else
                        {
                            if (dl.status == mediaStatus.newDownload)
                            {
                                dl.status = mediaStatus.starting;
                                Task.Run(async () =>
                                {
                                    // An item with no resolved URLs, such as one that was reset,
                                    // restored or scheduled, is extracted again first. If it still
                                    // has none, it becomes scheduled when it carries a
                                    // scheduledTime and error otherwise.
                                    if (dl.fileInfo.fileURL.Count() < 1)
                                        await GetMediaInfoUrls(dl.fileInfo);
                                    if (dl.fileInfo.fileURL.Count() < 1)
                                    {
                                        if (!string.IsNullOrEmpty(dl.fileInfo.scheduledTime))
                                        {
                                            if (GalneLioFileUtils.GetSecondsUntilEvent(dl.fileInfo.scheduledTime) < 0)
                                            {
                                                // A scheduled time already in the past is moved to
                                                // 60 seconds from now, written as Unix seconds, so
                                                // the item is tried again in a minute instead of at
                                                // once.
                                                dl.fileInfo.scheduledTime = DateTimeOffset.UtcNow.AddSeconds(60).ToUnixTimeSeconds().ToString();
                                            }
                                            dl.status = mediaStatus.scheduled;
                                        }
                                        else
                                            dl.status = mediaStatus.error;
                                    }
                                    else
                                        await dl.Start().ConfigureAwait(false);
                                });
                                break;
                            }
                            else if (dl.status == mediaStatus.scheduled && !string.IsNullOrEmpty(dl.fileInfo.scheduledTime))
                            {
                                if (GalneLioFileUtils.GetSecondsUntilEvent(dl.fileInfo.scheduledTime) < 0)
                                {
                                    dl.status = mediaStatus.newDownload;
                                }
                                else
                                {
                                    // Until its time comes, a WebDownloader is asked to refresh
                                    // its status text on each tick.
                                    if (dl is WebDownloader)
                                        ((WebDownloader)dl)?.ForceUpdateStatusText();
                                }
                            }
                        }
                    }
                }
                // Conversions start only below SimultaneousConversions. The first downloaded item
                // that has an output profile is taken; items without one stay downloaded.
                if (countActiveConversions() < Properties.Settings.Default.SimultaneousConversions)
                {
                    // Only WebDownloader and VLCDownloader items are encoded. A downloaded torrent
                    // with a profile is picked but not encoded, and it stays first in line on
                    // every later tick.
                    foreach (IGenericDownloader dl in descargas.Where(x => x.status == mediaStatus.downloaded && x.fileInfo.outputProfile != null).
                                                                    ToList().
                                                                    Take(1))
                    {
                        if (dl.fileInfo.outputProfile != null)
                        {
                            if (dl is WebDownloader)
                            {
                                ((WebDownloader)dl).Encode();
                                break;
                            }
                            else if (dl is VLCDownloader)
                            {
                                ((VLCDownloader)dl).Encode();
                                break;
                            }

                        }
                    }

                }
            }
        }

        /// <summary>
        /// Extracts the links of one item again and uses only the first result. A format is chosen
        /// in this order. First comes the first format whose hasVideo and hasAudio are both true,
        /// which also sets the index. Next comes the site's defaultFormatId split on "+" (for
        /// example "a+b" gives two ids). Last comes the first format that contains both video and
        /// audio and has an id. In the last two cases selectedIndexFileURL keeps whatever value the
        /// extractor gave it.
        /// </summary>
        public async Task GetMediaInfoUrls(MediaInfo mi)
        {
            try
            {
                var minfo = await new GeneralExtractor(new CancellationTokenSource()).extractVideoAsync(mi.originalURL, false);
                if (minfo?.Count > 0)
                {
                    //Check if we have at least one format with audio and video (youtube and other caches)
                    bool foundAtLeastOne = false;
                    for (int i = 0; i < minfo[0].fileURL.Count; i++)
                    {
                        if (minfo[0].fileURL[i].quality.hasVideo && minfo[0].fileURL[i].quality.hasAudio)
                        {
                            minfo[0].selectedFormats = new string[] { minfo[0].fileURL[i].quality.formatId };
                            minfo[0].selectedIndexFileURL = i;
                            foundAtLeastOne = true;
                            break;
                        }
                    }
                    //We haven't a default merge of video+audio ser by site
                    if (!foundAtLeastOne)
                    {
                        //Set Default format for youtube and other sites
                        if (!string.IsNullOrEmpty(minfo[0].defaultFormatId))
                        {
                            minfo[0].selectedFormats = minfo[0].defaultFormatId.Split("+");
                        }
                        //use select list
                        if (minfo[0].selectedFormats == null)
                        {
                            foreach (MediaUrl mu in minfo[0].fileURL)
                            {
                                if (MediaQuality.containsVideo(mu.quality) && MediaQuality.containsAudio(mu.quality) && !string.IsNullOrEmpty(mu.quality.formatId))
                                {
                                    minfo[0].selectedFormats = new string[] { mu.quality.formatId };
                                    break;
                                }
                            }
                        }
                    }
                    mi.cookies = minfo[0].cookies;
                    mi.author = minfo[0].author;
                    mi.title = minfo[0].title;
                    // A scheduled item holds only its folder until now: its file is named from the
                    // title, as downloadVideo names a new download.
                    if (Directory.Exists(mi.localFilePath))
                        mi.localFilePath = StorageManager.getUniqueFileName(Path.Combine(mi.localFilePath, StorageManager.getValidFileNameFromTitle(mi.title, mi.localFilePath)) + ".part");
                    // A thumbnail the item already has is kept, and the extracted one only fills
                    // an empty value.
                    mi.thumbnailUrl ??= minfo[0].thumbnailUrl;
                    // After this, fileURL is no longer empty when extraction succeeded, which is
                    // what the tick checks before it calls Start.
                    mi.fileURL = minfo[0].fileURL;
                    mi.selectedFormats = minfo[0].selectedFormats;
                    mi.defaultFormatId = minfo[0].defaultFormatId;
                    mi.selectedIndexFileURL = minfo[0].selectedIndexFileURL;
                }
            }
            catch (Exception)
            {
            }
        }
        //MAIN METHOD TO CALL FROM TOP WINDOW TO INSERT NEW ITEM INTO DOWNLOADS
        public void InsertMediaInfoInDescargas(MediaInfo mi)
        {
            if (mi == null)
                return;
            try
            {
                Application.Current?.Dispatcher?.Invoke(
                    () =>
                    {
                        WebDownloader wd = new WebDownloader();
                        wd.DownloadComplete += DownloaderViewModel_DownloadComplete;
                        wd.fileInfo = mi;
                        if (wd.fileInfo.scheduledTime != null)
                            wd.status = mediaStatus.scheduled;
                        descargas.Add(wd);
                    });
            }
            catch (Exception)
            {
            }
        }




        /// <summary>
        /// Returns -1 when the progress dialog was cancelled or nothing was found, -3 when the
        /// playlist selection dialog was closed without a choice, and 0 otherwise. Each result
        /// becomes a WebDownloader, or a VLCDownloader for a live stream. The first result with
        /// formats sets a reference (format ids, quality, folder, speed limit, profile, subtitle
        /// language, live extension), and later results copy it.
        /// </summary>
        private async Task<int> downloadVideo(string strUrl, string outputDirectory, DownloadUserSettings fullUserSettings = new DownloadUserSettings())
        {
            ProgressDialog progressDialog = new ProgressDialog();
            CancellationTokenSource cts = new CancellationTokenSource();
            progressDialog.cancelToken = cts;
            // The progress dialog shares its cancellation token with the extractor, so cancelling
            // it stops the extraction and makes the method return -1.
            Application.Current?.Dispatcher?.Invoke(() =>
                DialogHost.Show(progressDialog, "RootDialog"));

            var myMediaInfoObjects = await new GeneralExtractor(cts).extractVideoAsync(strUrl, false);
            progressDialog.Close();
            if (cts.IsCancellationRequested)
                return -1;
            if (myMediaInfoObjects == null || myMediaInfoObjects?.Count() == 0)
            {
                MessageBox.Show(Properties.Resources.ErrorUnableToRetrieveUrl + "\r\n\r\n(" + strUrl + ")\r\n\r\n" + Properties.Resources.PleaseCheckYourLinkAndConnection + "\nhttp://www.mediatool.example", Properties.Resources.UnableToGetDownloadLinks, MessageBoxButton.OK, MessageBoxImage.Information);
                return -1;
            }

            if (myMediaInfoObjects.Count > 1)
            {
                object selection = await DialogHost.Show(new DownloadsDialogSelectFromList(myMediaInfoObjects), "RootDialog", ExtendedOpenedEventHandler, ExtendedClosingEventHandler);
                if (selection == null)
                    return -3;
        
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {

                    // If the selection cannot be read as a list of MediaInfo, the cast throws and
                    // the full extracted list is kept.
                    myMediaInfoObjects = ((System.Collections.IList)selection).Cast<MediaInfo>().ToList();
                }
                catch (Exception) { }
                Mouse.OverrideCursor = null;
            }

            MediaQuality referenceSourceFormat = null;
            string[] referenceSourceFormatIds = null;
            VideoConversionProfile referenceOutputprofile = null;
            string referenceLanguage = String.Empty;
            string referencePath = "";
            long referenceSpeedLimit = 0L;
            // Set again from the first live item the user confirms, so later live items take the
            // same extension.
            string referenceLiveFileFormat = ".ts";
      

            foreach (MediaInfo mi in myMediaInfoObjects)
            {
                
                IGenericDownloader downloader ;
                if (mi.isLiveStream)
                {
                    downloader = new VLCDownloader();
                   ((VLCDownloader)downloader).DownloadComplete += DownloaderViewModel_DownloadComplete;
                }
                else
                {
                    downloader = new WebDownloader();
                   ((WebDownloader)downloader).DownloadComplete += DownloaderViewModel_DownloadComplete;
                }
                if (myMediaInfoObjects.Count > 1)
                    mi.isFromPlaylist = true;

                downloader.fileInfo = mi;
                if (mi != null)
                {
                    if (Uri.IsWellFormedUriString(mi.thumbnailUrl, UriKind.RelativeOrAbsolute))
                    {
                        System.Windows.Media.Imaging.BitmapImage bmi = GalneLioFileUtils.LoadImageFromUrl(mi.thumbnailUrl);
                        if (bmi != null)
                            mi.thumbnailSource = bmi;
                    }
                    
                    if (mi.scheduledTime != null)
                        downloader.status = mediaStatus.scheduled;
                    // The file name comes from the title, with ".part" added for a normal download
                    // or the live extension for a live stream. getUniqueFileName then keeps it
                    // from colliding with an existing file.
                    mi.localFilePath = Path.Combine(outputDirectory, StorageManager.getValidFileNameFromTitle(mi.title, outputDirectory));
                    if (mi.isLiveStream)
                    {
                        if (string.IsNullOrEmpty(referenceLiveFileFormat))
                            mi.localFilePath = mi.localFilePath + ".ts";
                        else
                            mi.localFilePath = mi.localFilePath + referenceLiveFileFormat;
                    }
                    else
                        mi.localFilePath = mi.localFilePath + ".part";
                    mi.localFilePath = StorageManager.getUniqueFileName(mi.localFilePath);
                    // A profile with neither profileXml nor profilePath leaves outputProfile as
                    // the extractor set it, while no profile at all clears it.
                    if (fullUserSettings.encodingProfile != null)
                    {
                        if (fullUserSettings.encodingProfile.profileXml != null || !String.IsNullOrEmpty(fullUserSettings.encodingProfile.profilePath))
                            mi.outputProfile = fullUserSettings.encodingProfile;
                    }
                    else
                    {
                        mi.outputProfile = null;
                    }
                    if (mi.fileURL.Count() > 0)
                    {
                        if (referenceSourceFormat == null)
                        {
                            object dialogResult = true;
                            // The format dialog is skipped when the DontShowDownloadsDialog
                            // setting is on or the caller asked for silent mode. dialogResult then
                            // stays true, and the format is picked automatically below.
                            if (!Properties.Settings.Default.DontShowDownloadsDialog && !fullUserSettings.forceAutoSelectAndSilent)
                            {
                                dialogResult = await DialogHost.Show(new DownloadsDialog(mi), "RootDialog", ExtendedOpenedEventHandler, ExtendedClosingEventHandler);
                            }
                            else
                            {
                                if (mi.outputProfile != null)
                                {
                                    mi.deleteSrcAfterConvert = fullUserSettings.forceDeleteSourceFileAfterConversion;
                                    // For a profile whose name contains MP3 or MP2, the first
                                    // audio-only format with an id is chosen, so no video has to
                                    // be downloaded. Otherwise the first format with both video
                                    // and audio is chosen.
                                    if (mi.outputProfile.profileName.Contains("MP3") || mi.outputProfile.profileName.Contains("MP2"))
                                    {
                                        foreach (MediaUrl mu in mi.fileURL)
                                        {
                                            if (!MediaQuality.containsVideo(mu.quality) && MediaQuality.containsAudio(mu.quality) && !string.IsNullOrEmpty(mu.quality.formatId))
                                            {
                                                mi.selectedFormats = new string[] { mu.quality.formatId };
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (MediaUrl mu in mi.fileURL)
                                    {
                                        if (MediaQuality.containsVideo(mu.quality) && MediaQuality.containsAudio(mu.quality) && !string.IsNullOrEmpty(mu.quality.formatId))
                                        {
                                            mi.selectedFormats = new string[] { mu.quality.formatId };
                                            break;
                                        }
                                    }
                                }
                            }
                            // A null dialog result stops the loop, and no further items are added.
                            // Items already inserted stay in the list.
                            if (dialogResult == null) //cancela another downloads
                                break;
                            // Only a true result records the reference. A false result leaves it
                            // unset, so the next result with formats opens the dialog again.
                            if ((bool)dialogResult)
                            {
                                referenceSourceFormatIds = mi.selectedFormats;
                                referenceSourceFormat = mi.fileURL[mi.selectedIndexFileURL].quality;
                                referencePath = Path.GetDirectoryName(mi.localFilePath);
                                referenceSpeedLimit = mi.speedLimit;
                                referenceOutputprofile = mi.outputProfile;
                                if(mi.isLiveStream)
                                    referenceLiveFileFormat = Path.GetExtension(mi.localFilePath);
                                referenceLanguage = mi.subtitles.selectedItem.language;
                            }
                        }
                        else
                        {
                            // The reference format ids are reused only if every one of them exists
                            // in this item's formats. For example, with reference ids "a" and "b",
                            // an item that has only "a" falls back to its own defaultFormatId.
                            if (referenceSourceFormatIds != null && referenceSourceFormatIds.Length > 0)
                            {
                                bool thereIsAmatchForReferenceMediaUrl = true;
                                foreach (string id in referenceSourceFormatIds)
                                {
                                    thereIsAmatchForReferenceMediaUrl &= MediaInfo.GetMediaUrlByFormatId(mi.fileURL, id) != null;
                                }

                                if (thereIsAmatchForReferenceMediaUrl)
                                {
                                    mi.selectedFormats = referenceSourceFormatIds;
                                }
                                else
                                {//We have to use default as our reference source format is not a match for this media in the list
                                    if (!string.IsNullOrEmpty(mi.defaultFormatId))
                                    {
                                        mi.selectedFormats = mi.defaultFormatId.Split("+");
                                    }
                                }
                                    

                            }
                            if (mi.selectedFormats == null)
                            {
                                //use select list
                                foreach (MediaUrl mu in mi.fileURL)
                                {
                                    if (MediaQuality.containsVideo(mu.quality) && MediaQuality.containsAudio(mu.quality) && !string.IsNullOrEmpty(mu.quality.formatId))
                                    {
                                        mi.selectedFormats = new string[] { mu.quality.formatId };
                                        break;
                                    }
                                }
                            }
                            // The quality shown for this item is matched to the reference by
                            // getSelectedFormatIndex. Speed limit, output profile and, when
                            // subtitles exist, the subtitle language are copied from the first
                            // item.
                            mi.selectedIndexFileURL = getSelectedFormatIndex(ref mi.fileURL, ref referenceSourceFormat);
                            mi.speedLimit = referenceSpeedLimit;
                            mi.outputProfile = referenceOutputprofile;
                            if(mi.subtitles.items!=null && !string.IsNullOrEmpty(referenceLanguage))
                                mi.subtitles.selectedItem = SubtitleManager.GetSubtitleItem(referenceLanguage, ref mi.subtitles.items);
                        }
                        // A subtitle file is planned only when the chosen subtitle has both an
                        // extension and a URL. It sits next to the media file with the subtitle's
                        // extension and gets a unique name of its own.
                        if (!string.IsNullOrEmpty(mi.subtitles.selectedItem.extension) && !string.IsNullOrEmpty(mi.subtitles.selectedItem.url))
                        {
                            mi.subtitles.localfile = Path.ChangeExtension(mi.localFilePath, mi.subtitles.selectedItem.extension);
                            mi.subtitles.localfile = StorageManager.getUniqueFileName(mi.subtitles.localfile);
                        }
                    }
                    // The folder chosen for the first item moves every item's file, and its
                    // subtitle file, into that folder and keeps only their file names.
                    if (!string.IsNullOrEmpty(referencePath))
                    {
                        mi.localFilePath = Path.Combine(referencePath, Path.GetFileName(mi.localFilePath));
                        if (!string.IsNullOrEmpty(mi.subtitles.localfile))
                            mi.subtitles.localfile = Path.Combine(referencePath, Path.GetFileName(mi.subtitles.localfile));
                    }

                    // The link is written to the history before the item joins the list, so the
                    // history holds the final local path.
                    await LinkHistoryViewModel.writeNewItemToLinkHistoryFile(new LinkHistoryItem() { url = downloader.fileInfo.originalURL, localPath = downloader.fileInfo.localFilePath, title = downloader.fileInfo.title, date = DateTime.Now });

                    descargas.Insert(0,downloader);
                }
            }
            return 0;
        }

        /// <summary>
        /// Looks first for a format with the same quality name as the reference, then for one with
        /// the same height and width, and otherwise returns 0. For example, if no name matches but
        /// the format at index 2 has the reference's height and width, the result is 2. A null
        /// reference throws inside the try and also gives 0.
        /// </summary>
        private int getSelectedFormatIndex(ref ObservableCollection<MediaUrl> urls, ref MediaQuality referenceFormat)
        {
            try
            {
                int currentIndex = 0;
                foreach (MediaUrl mu in urls)
                {
                    if (mu.quality.name.Equals(referenceFormat.name))
                        return currentIndex;
                    currentIndex++;
                }
                currentIndex = 0;
                foreach (MediaUrl mu in urls)
                {
                    if (mu.quality.height == referenceFormat.height && mu.quality.width == referenceFormat.width)
                        return currentIndex;
                    currentIndex++;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }
        /// <summary>
        /// Raised by web and live downloaders when they finish. The refresh lets the filter hide a
        /// finished item and updates the badge count.
        /// </summary>
        private void DownloaderViewModel_DownloadComplete(object sender, EventArgs e)
        {
            refreshFilter(null);
        }

        /// <summary>
        /// Passed to DialogHost.Show by the download and reset dialogs. It only writes a line to
        /// the console.
        /// </summary>
        private void ExtendedOpenedEventHandler(object sender, DialogOpenedEventArgs eventargs)
        {
            Console.WriteLine("You could intercept the open and affect the dialog using eventArgs. Session.");
        }

        private void ExtendedClosingEventHandler(object sender, DialogClosingEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Builds a menu item with a 16 by 16 icon that is bound to the given command and
        /// parameter.
        /// </summary>
        private MenuItem getMenuItem(PackIconKind iconKind, string menuHeader, ICommand command, object commandParameter)
        {
            MenuItem menuItem = new MenuItem();
            menuItem.Header = menuHeader;
            MaterialDesignThemes.Wpf.PackIcon icon = new MaterialDesignThemes.Wpf.PackIcon();
            icon.Width = 16;
            icon.Kind = iconKind;
            icon.Height = 16;
            menuItem.Icon = icon;
            menuItem.Command = command;
            menuItem.CommandParameter = commandParameter;
            return menuItem;
        }
        /// <summary>
        /// Built once in the constructor and reused for every item. All command parameters start as
        /// null and are filled by showMenu before the menu opens. The Close entry has no command,
        /// so clicking it just closes the menu.
        /// </summary>
        private ContextMenu getNewMenu()
        {
            try
            {
                ContextMenu cm = new ContextMenu();
                cm.Placement = PlacementMode.Bottom;
                cm.Items.Add(getMenuItem(PackIconKind.PlayCircleOutline, Properties.Resources.Start, startDownload, null));
                cm.Items.Add(getMenuItem(PackIconKind.StopCircleOutline, Properties.Resources.Stop, stopDownload, null));
                cm.Items.Add(getMenuItem(PackIconKind.DeleteOutline, Properties.Resources.Delete, deleteFromDescargas, null));
                cm.Items.Add(getMenuItem(PackIconKind.BugReplay, Properties.Resources.ResetAndRestartDownload, resetAndRestartDownload, null));
                cm.Items.Add(getMenuItem(PackIconKind.SettingsOutline, Properties.Resources.Settings, showDownloadSettings, null));
                cm.Items.Add(new Separator());
                cm.Items.Add(getMenuItem(PackIconKind.FolderOutline, Properties.Resources.OpenFolder, openFolderCommand, null));
                cm.Items.Add(new Separator());
                cm.Items.Add(getMenuItem(PackIconKind.Bookmark, Properties.Resources.CastTo, castTo, null));
                cm.Items.Add(getMenuItem(PackIconKind.OpenInNew, Properties.Resources.ShareWithMyMobile, ShareFileWithQR, null));
                cm.Items.Add(getMenuItem(PackIconKind.ContentCopy, Properties.Resources.CopyTo, copyToFile, null));
                cm.Items.Add(getMenuItem(PackIconKind.MusicNoteOutline, Properties.Resources.ConvertToMP3, sendToMP3Converter, null));
                cm.Items.Add(getMenuItem(PackIconKind.VideoSwitchOutline, Properties.Resources.ResizeCutOrTrim, sendToResizeVideoConverter, null));
                cm.Items.Add(getMenuItem(PackIconKind.EmoticonOutline, Properties.Resources.MakeMeme, sendToMakeMemeGenerator, null));
                cm.Items.Add(getMenuItem(PackIconKind.VideoMoeMinus, Properties.Resources.SplitInFragments, sendToResizeVideoSplitter, null));
                cm.Items.Add(getMenuItem(PackIconKind.TransformationOutline, Properties.Resources.ConvertToOtherFormat, sendToMultipleFormatConverter, null));
                cm.Items.Add(new Separator());
                cm.Items.Add(getMenuItem(PackIconKind.Close, Properties.Resources.Close, null, null));

                return cm;
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Takes the downloader from the Tag of the Button or Card that was clicked and sets it as
        /// the parameter of every menu item. Separators are skipped by the exact type check. Mouse
        /// placement replaces the Bottom placement set when the menu was built.
        /// </summary>
        private void showMenu(object x)
        {
            try
            {
                if (popupMenu != null)
                {
                    object businessItem = null;
                    popupMenu.Placement = PlacementMode.Mouse;

                    Button btn = x as Button;
                    if (btn != null)
                    {
                        businessItem = btn.Tag;
                        popupMenu.PlacementTarget = btn;
                    }
                    else
                    {
                        var card = x as MaterialDesignThemes.Wpf.Card;
                        if (card != null)
                        {
                            popupMenu.PlacementTarget = card;
                            businessItem = card.Tag;
                        }
                    }
                    foreach (object item in popupMenu.Items)
                    {
                        if (item.GetType() == typeof(MenuItem))
                        {
                            ((MenuItem)item).CommandParameter = businessItem;
                        }
                    }
                }
                // If the menu was never built, popupMenu is null here and the exception is thrown
                // again to the caller.
                popupMenu.IsOpen = true;
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Returns a new delegate on each call that raises PropertyChanged with the arguments
        /// MutateVerbose passes in.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            // Ref. https://codereview.stackexchange.com/questions/75572/an-inotifypropertychanged-for-viewmodel-c-sharp
            return new Action<PropertyChangedEventArgs>((args) => { PropertyChanged?.Invoke(this, args); });
        }

        /// <summary>
        /// The reset dialog's integer result picks the action. A result of 1 removes finished
        /// items: those that are encodingComplete, or downloaded with no output profile. Items
        /// still waiting to convert stay. A result of 2 stops running items and then empties the
        /// list. Any other value, or a result that is not an int, changes nothing.
        /// </summary>
        public async Task resetDownloadsList()
        {
            try
            {
                var dialogResult = await DialogHost.Show(new aTubeCatcher.Views.ResetDownloadsListView(), "RootDialog", ExtendedOpenedEventHandler, ExtendedClosingEventHandler);
                int choice = 0;
                try
                {
                    choice = ((int)dialogResult);
                }
                catch (Exception) { }
                if (choice == 1)
                {
                    lock (descargas)
                    {
                        //not affecting downloading or requested items
                        foreach (var di in descargas.Where(x=> (x.status == mediaStatus.encodingComplete || (x.status == mediaStatus.downloaded && x.fileInfo.outputProfile==null))).ToArray())
                        {
                                try
                                {
                                    descargas.Remove(di);
                                }
                                catch (Exception)
                                {
                                }
                        }
                    }
                }
                else if (choice == 2)
                {
                    foreach (var di in descargas)
                    {
                        if (di.status == mediaStatus.downloading ||
                            di.status == mediaStatus.encoding ||
                            di.status == mediaStatus.recording)
                            await di?.Stop();
                    } 
                    // The half-second wait comes after the stops and before the clear.
                    await Task.Delay(500);
                    lock (descargas)
                    {
                        descargas.Clear();
                    }
                   
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Checks for the file that SaveDownloadsList writes. That file is deleted when the list is
        /// saved empty, so in that case this returns false at the next start.
        /// </summary>
        public bool CheckIfLastSessionFileExists() 
        {
            string fileDescargas = Path.Combine(StorageManager.getAppDataFolder(), Properties.Settings.Default.DownloadsListDefaultFileName);
            return File.Exists(fileDescargas);
        }
        /// <summary>
        /// Restores the saved list. Completion handlers are attached again for each restored web
        /// and live item, and torrents get the shared controller. An item saved while active goes
        /// back to the queue (one saved while converting is converted again). Cancellation stops
        /// adding, which leaves a partial list.
        /// </summary>
        public async Task LoadDownloadsList(CancellationTokenSource cts)
        {
            try
            {
                string fileDescargas = Path.Combine(StorageManager.getAppDataFolder(), Properties.Settings.Default.DownloadsListDefaultFileName);
                if (!File.Exists(fileDescargas))
                    return;
                // The whole list is decrypted and deserialized before any item is added. A missing
                // file adds nothing, and an exception while reading adds nothing.
                var dl = await aTubeCatcher.JsonCryptoHelper.DecryptAndDeserializeFromFileAsync<ObservableCollection<IGenericDownloader>>(fileDescargas);

                if (dl != null)
                {
                    foreach (var d in dl)
                    {
                        if (cts.IsCancellationRequested)
                            return;
                        if (d.status == mediaStatus.encoding)
                            d.status = mediaStatus.downloaded;
                        else if (d.status == mediaStatus.starting || d.status == mediaStatus.downloading || d.status == mediaStatus.recording ||
                                 d.status == mediaStatus.seeding || d.status == mediaStatus.mergingVideoAndAudioStreams ||
                                 d.status == mediaStatus.inserting_subtitles || d.status == mediaStatus.copying)
                            d.status = mediaStatus.newDownload;
                        if (d is WebDownloader)
                        {
                            ((WebDownloader)d).DownloadComplete += DownloaderViewModel_DownloadComplete;
                        }
                        else if (d is VLCDownloader)
                        {
                            ((VLCDownloader)d).DownloadComplete += DownloaderViewModel_DownloadComplete;
                        }
                        else if (d is TorrentDownloader && mainTorrentController == null)
                        {
                            mainTorrentController = new TorrentController(defaultSavePath);
                        }
                        descargas.Add(d);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// An empty list deletes the saved file instead of writing an empty one. Otherwise the
        /// whole collection is serialized, encrypted and written, and any failure is discarded,
        /// which leaves the earlier file as it was.
        /// </summary>
        public async Task SaveDownloadsList()
        {
            try
            {
                string fileDescargas = Path.Combine(StorageManager.getAppDataFolder(), Properties.Settings.Default.DownloadsListDefaultFileName);
                if (descargas.Count() == 0)
                {
                    if (File.Exists(fileDescargas))
                        File.Delete(fileDescargas);
                    return;
                }
                await aTubeCatcher.JsonCryptoHelper.SerializeAndEncryptToFileAsync(descargas, fileDescargas);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies the current MyLibraryPath setting into defaultSavePath on the calling thread.
        /// </summary>
        void reloadDefaultSavePath()
        {
            defaultSavePath = Properties.Settings.Default.MyLibraryPath;
        }
    }
}
