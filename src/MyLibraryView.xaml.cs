/*
 * Keeps a searchable list of the media files in the library folder named by the MyLibraryPath
 * setting, and offers bindable commands to play, delete, copy, cast or share those files or hand
 * them to the video converter tab. loadFiles fills archivosLibreria newest first with default
 * pictures, then starts background thumbnail generation and points a FileSystemWatcher at the
 * folder. The watcher handlers then add, rename or remove entries as files change on disk,
 * marshalling list changes to the UI thread. The default collection view filters by searchText
 * once typing has paused for one second. A change of the MyLibraryPath setting clears the list and
 * rescans the new folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;
using aTubeCatcher.Models;

namespace aTubeCatcher
{
    /// <summary>
    /// Each command that forwards files looks up the converter tab's view model afresh on every
    /// call, so nothing here holds a reference to another tab.
    /// </summary>
    internal class MyLibraryViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced with a new source on every loadFiles and startFileProcessor call; thumbnail
        /// jobs started by the watcher handlers read whichever source is current.
        /// </summary>
        private CancellationTokenSource cancelToken;
        /// <summary>
        /// Built once at the end of the constructor and reused; showMenu rewrites its command
        /// parameters on every opening.
        /// </summary>
        private ContextMenu popupMenu;
        private string _defaultSavePath;
        private string _searchText;
        /// <summary>
        /// Bound list of library entries; the watcher handlers reach it through the dispatcher or
        /// uiContext rather than from their own threads.
        /// </summary>
        public ObservableCollection<MyLibraryItem> archivosLibreria { get; set; }
        /// <summary>
        /// Recreated only when the library path changes; see setFileSystemWatcher.
        /// </summary>
        System.IO.FileSystemWatcher fsw;
        public event PropertyChangedEventHandler PropertyChanged;

        public string defaultSavePath
        {
            get { return this._defaultSavePath; }
            set { this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged()); }
        }

        public string searchText
        {
            get => _searchText;
            set
            {
                // The debounce timer restarts only when MutateVerbose returns true for the new
                // text.
                if (this.MutateVerbose(ref _searchText, value, RaisePropertyChanged()))
                {
                    setSearchUpdateTimer();
                }
            }
        }
        public RelayCommand castTo { get; set; }
        public RelayCommand reloadFiles { get; set; }
        public RelayCommand sendToMP3Converter { get; set; }
        public RelayCommand sendToMakeMemeGenerator { get; set; }
        public RelayCommand copyFilesTo { get; set; }
        public RelayCommand sendToResizeVideoConverter { get; set; }
        public RelayCommand sendToResizeVideoSplitter { get; set; }
        public RelayCommand sendToVideoJoiner { get; set; }
        public RelayCommand openFolderCommand { get; set; }
        public RelayCommand deleteSelectedFiles { get; set; }
        public RelayCommand sendToMultiConverter { get; set; }
        public RelayCommand convertToSelectedFiles { get; set; }
        public RelayCommand playbackFile { get; set; }
        public RelayCommand ShowContextMenu { get; set; }
        public RelayCommand ShareFileByQR { get; set; } 
        public RelayCommand deleteSelectedFile { get; set; }

        /// <summary>
        /// Walks the main window's tabs and returns the DataContext of the first tab whose content
        /// is a VideoConverterView. It returns null when there is no main window, no such tab, or
        /// when anything along the way throws, such as a DataContext of another type.
        /// </summary>
        private ViewModels.VideoConverterViewModel? getObjectByTypeFromTabs()
        {
            try
            {
                var mainWindow = (Application.Current as App)?.appMainWindow;
                if (mainWindow != null)
                {
                    foreach (AppItem item in (mainWindow.DataContext as ViewModels.MainWindowViewModel).appItems)
                    {
                        if (item.Content is VideoConverterView)
                        {
                            return (item.Content as UserControl).DataContext as ViewModels.VideoConverterViewModel;
                        }
                    }
                }
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Shared by every instance and compared by reference in Fsw_Changed to tell whether an
        /// entry still lacks a real thumbnail; each constructor call reloads both.
        /// </summary>
        private static BitmapImage audioDefaultPicture;
        private static BitmapImage videoDefaultPicture;
        /// <summary>
        /// Captured from the constructing thread; the watcher handlers Send list changes to it so
        /// they run on that thread.
        /// </summary>
        private SynchronizationContext? uiContext = SynchronizationContext.Current;
        /// <summary>
        /// reloadFiles can execute only while this timer is not enabled.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer tmrInit = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// ViewModel
        /// </summary>
        public MyLibraryViewModel()
        {
            // The path is set before loadFiles runs at the end of the constructor, because the
            // scan and the watcher both read it.
            defaultSavePath = Properties.Settings.Default.MyLibraryPath;
            archivosLibreria = new ObservableCollection<MyLibraryItem>();
            // Routes setting changes to Default_PropertyChanged, which reacts only to
            // MyLibraryPath.
            Properties.Settings.Default.PropertyChanged += Default_PropertyChanged;

            tmrInit.Interval = new TimeSpan(0, 0, 2);
            tmrInit.Tick += TmrInit_Tick;

            // Must run before loadFiles, since addLibraryFile assigns these pictures to every new
            // entry.
            loadDefaultBitmaps();

            ShowContextMenu = new RelayCommand(x => showMenu(x));
            this.deleteSelectedFile = new RelayCommand(x => deleteFile(x));
            // Opens the QR sharing view for the item's path on the main window's root dialog host;
            // a parameter that is not a MyLibraryItem does nothing.
            ShareFileByQR = new RelayCommand(x =>
            {
                try
                {
                    var item = x as MyLibraryItem;
                    if (item != null)
                    {
                        MaterialDesignThemes.Wpf.DialogHost.Show(new Views.QRShareFile(item.localFilePath), "MainWindowRootDialog");
                    }
                }
                catch (Exception) { }
            });
            // Runs on the thread pool. It starts the configured media player if that path exists,
            // otherwise Explorer, which opens the file with its associated program. The path is
            // quoted so that spaces survive, and the badge is cleared only after the start
            // succeeded. A failed cast or start is swallowed.
            playbackFile = new RelayCommand(x =>
            {
                Task.Run(() =>
                {
                    try
                    {
                        var selectedItem = (MyLibraryItem)x;
                        var exeName = "Explorer";
                        if (!string.IsNullOrEmpty(Properties.Settings.Default.DefaultMediaPlayerPath))
                        {
                            if (File.Exists(Properties.Settings.Default.DefaultMediaPlayerPath))
                            {
                                exeName = Properties.Settings.Default.DefaultMediaPlayerPath;
                            }
                        }
                        System.Diagnostics.Process.Start(exeName, "\"" + selectedItem.localFilePath + "\"");
                        selectedItem.badgeFlag = false;
                    }
                    catch (Exception) { }
                });
            });
            // Expects the list of selected MyLibraryItem objects, which may be empty. Their paths
            // are copied in order into an array, so three selected items become a three-element
            // array passed to the converter's multiformatConverter command.
            convertToSelectedFiles = new RelayCommand(x =>
            {
                try
                {
                    if (x == null) return;
                    var selectedItems = ((IList)x).Cast<MyLibraryItem>();
                    var filesArray = new string[selectedItems.Count()];
                    for (int i = 0; i < selectedItems.Count(); i++)
                    {
                        filesArray[i] = (selectedItems.ElementAt(i)).localFilePath;
                    }
                    getObjectByTypeFromTabs()?.multiformatConverter?.Execute(filesArray);
                }
                catch (Exception) { }
            });
            copyFilesTo = new RelayCommand(x =>
            {
                try
                {
                    if (x == null) return;
                    // Accepts either one MyLibraryItem, checked by exact type, or a list of them;
                    // a single item is wrapped in a one-element list so that one loop serves both
                    // cases.
                    var selectedItems = (!x.GetType().Equals(typeof(MyLibraryItem))) ? ((IList)x).Cast<MyLibraryItem>() : new List<MyLibraryItem>() { (MyLibraryItem)x }.Cast<MyLibraryItem>();

                    // An empty result, as when the dialog is cancelled, or a folder that does not
                    // exist ends the command with nothing copied.
                    var selectedFolder = StorageManager.Open_SelectFolderDialog("");
                    if (String.IsNullOrEmpty(selectedFolder)) return;
                    if (!Directory.Exists(selectedFolder)) return;
                    foreach (MyLibraryItem item in selectedItems)
                    {
                        // Each file keeps its name in the target folder, and the Windows copy
                        // dialogs handle progress and overwrite prompts. Cancelling one of them
                        // throws, and the outer catch then skips the remaining files.
                        Microsoft.VisualBasic.FileIO.FileSystem.CopyFile(item.localFilePath, Path.Combine(selectedFolder, Path.GetFileName(item.localFilePath)), Microsoft.VisualBasic.FileIO.UIOption.AllDialogs);
                    }
                }
                catch (Exception) { }
            });
            openFolderCommand = new RelayCommand(item =>
            {
                try
                {
                    // The /select switch opens the containing folder with the file highlighted.
                    System.Diagnostics.Process.Start("explorer", "/select, \"" + ((MyLibraryItem)item)?.localFilePath + "\"");
                }
                catch (Exception) { }
            });
            // Wraps the single item's path in a one-element array for convertToMP3.
            sendToMP3Converter = new RelayCommand(x =>
            {
                try
                { getObjectByTypeFromTabs()?.convertToMP3?.Execute(new string[] { ((MyLibraryItem)x).localFilePath }); }
                catch (Exception) { }
            });
            sendToMultiConverter = new RelayCommand(x =>
            {
                try
                { getObjectByTypeFromTabs()?.multiformatConverter?.Execute(new string[] { ((MyLibraryItem)x).localFilePath }); }
                catch (Exception) { }
            });
            // Asks for confirmation and shows the number of selected files, with No as the default
            // button; only Yes goes on. Files are deleted from disk only, and Fsw_Deleted removes
            // their entries when the watcher reports the deletions. The first delete that throws
            // stops the rest.
            deleteSelectedFiles = new RelayCommand(x =>
            {
                try
                {
                    if (x == null) return;
                    var selectedItems = ((IList)x).Cast<MyLibraryItem>();
                    var result = MessageBox.Show(Properties.Resources.AlsoDeleteFileFromDisk + $"\n\n{selectedItems.Count()} " + Properties.Resources.Files, Properties.Resources.DeleteFile, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.No);
                    if (result != MessageBoxResult.Yes) return;
                    var filesArray = new string[selectedItems.Count()];
                    for (int i = 0; i < selectedItems.Count(); i++)
                    {
                        filesArray[i] = (selectedItems.ElementAt(i)).localFilePath;
                    }
                    foreach (string fileName in filesArray) { File.Delete(fileName); }
                }
                catch (Exception) { }
            });
            // Collects the selected paths in selection order and passes them as one array to
            // joinFiles.
            sendToVideoJoiner = new RelayCommand(x =>
            {
                try
                {
                    if (x == null) return;
                    var selectedItems = ((IList)x).Cast<MyLibraryItem>();
                    var filesArray = new string[selectedItems.Count()];
                    for (int i = 0; i < selectedItems.Count(); i++)
                    {
                        filesArray[i] = (selectedItems.ElementAt(i)).localFilePath;
                    }
                    getObjectByTypeFromTabs()?.joinFiles?.Execute(filesArray);
                }
                catch (Exception) { }
            });
            // Unlike the converter commands, the meme, resize and split commands receive a single
            // path string rather than an array.
            sendToMakeMemeGenerator = new RelayCommand(x =>
            {
                try
                { getObjectByTypeFromTabs()?.makeMeme?.Execute(((MyLibraryItem)x).localFilePath); } catch (Exception) { }
            });
            sendToResizeVideoConverter = new RelayCommand(x =>
            {
                try
                { getObjectByTypeFromTabs()?.resizeVideo?.Execute(((MyLibraryItem)x).localFilePath); }
                catch (Exception) { }
            });
            sendToResizeVideoSplitter = new RelayCommand(x =>
            {
                try
                { getObjectByTypeFromTabs()?.splitFiles?.Execute(((MyLibraryItem)x).localFilePath); }
                catch (Exception) { }
            });
            // Sets a wait cursor, empties the list and rescans; loadFiles clears the cursor when
            // it finishes.
            reloadFiles = new RelayCommand(
                obj =>
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    archivosLibreria.Clear();
                    loadFiles();
                },
                obj => !tmrInit.IsEnabled
            );
            // The filter is attached to the default view, so every binding that uses that view
            // shows only the entries UserFilter accepts.
            ICollectionView view = CollectionViewSource.GetDefaultView(archivosLibreria);
            if (view != null)
            {
                view.Filter = UserFilter;
            }
            // The first scan runs synchronously on the constructing thread.
            loadFiles();

            // castTo is always executable. The menu is built last because getNewMenu reads the
            // command properties, and building it earlier would capture null commands.
            castTo = new RelayCommand(showCastDialog, item => true);
            popupMenu = getNewMenu();
        }

        private void ArchivosLibreria_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Reuses one CastWindow stored on MainWindow, creating it on first use, and resets its
        /// media object and mode before every showing. The await completes when the dialog closes,
        /// and any failure is swallowed here.
        /// </summary>
        private async void showCastDialog(object state)
        {
            try
            {
                if (MainWindow.castingDlg == null)
                {
                    MainWindow.castingDlg = new CastWindow();
                }
                MainWindow.castingDlg.mediaObject = state;
                MainWindow.castingDlg.dialogMode = CastingDialogMode.DeviceFinder;

                await MaterialDesignThemes.Wpf.DialogHost.Show(MainWindow.castingDlg, "MainWindowRootDialog");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Created on first use by setSearchUpdateTimer and kept for the view model's lifetime.
        /// </summary>
        private System.Timers.Timer timerForReloadThumbnailsFilter;
        /// <summary>
        /// Debounces the search. Stop followed by Start restarts the one-second countdown, and
        /// AutoReset false makes it fire once. For example, keystrokes at 0, 0.3 and 0.6 seconds
        /// give a single refresh at about 1.6 seconds.
        /// </summary>
        private void setSearchUpdateTimer()
        {
            try
            {
                if (timerForReloadThumbnailsFilter == null)
                {
                    timerForReloadThumbnailsFilter = new System.Timers.Timer(1000);
                    timerForReloadThumbnailsFilter.Elapsed += TimerForReloadThumbnailsFilter_Elapsed;
                    timerForReloadThumbnailsFilter.AutoReset = false;
                }
                timerForReloadThumbnailsFilter.Stop();
                timerForReloadThumbnailsFilter.Start();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, which is why the refresh is queued on the
        /// dispatcher.
        /// </summary>
        private void TimerForReloadThumbnailsFilter_Elapsed(object sender, ElapsedEventArgs e)
        {
            reloadThumbnailsListFilter();
        }

        private void reloadThumbnailsListFilter()
        {
            // Refresh runs UserFilter again for every entry; the wait cursor covers that pass.
            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                CollectionViewSource.GetDefaultView(archivosLibreria).Refresh();
                Mouse.OverrideCursor = null;
            });
        }
        /// <summary>
        /// An empty search shows every entry. Otherwise an entry is shown when its title contains
        /// the text, ignoring case, so "song" matches "My Song.mp3". An entry that is not a
        /// MyLibraryItem, or whose title is null, throws and is hidden.
        /// </summary>
        private bool UserFilter(object item)
        {
            try
            {
                if (String.IsNullOrEmpty(searchText))
                    return true;
                else
                    return ((item as MyLibraryItem).title.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception) { }
            return false;
        }

        private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Updating defaultSavePath before reloading makes the rescan and the watcher use the
            // new folder.
            if (e.PropertyName == "MyLibraryPath")
            {
                defaultSavePath = Properties.Settings.Default.MyLibraryPath;
                reloadFiles.Execute(null);
            }
        }

        /// <summary>
        /// Runs a full scan on the thread pool with a fresh token; loadFiles replaces that token
        /// again when it starts.
        /// </summary>
        private void startFileProcessor()
        {
            cancelToken = new CancellationTokenSource();
            Task.Run(() => { loadFiles(); });
        }

        /// <summary>
        /// OnLoad reads each image completely at EndInit, and Freeze makes the bitmaps usable from
        /// the thread-pool threads that generate thumbnails.
        /// </summary>
        private void loadDefaultBitmaps()
        {
            audioDefaultPicture = new BitmapImage();
            audioDefaultPicture.BeginInit();
            audioDefaultPicture.UriSource = new Uri("pack://application:,,,/aTubeCatcher;component/Assets/images/audiofile.png");
            audioDefaultPicture.CacheOption = BitmapCacheOption.OnLoad;
            audioDefaultPicture.EndInit();
            audioDefaultPicture.Freeze();

            videoDefaultPicture = new BitmapImage();
            videoDefaultPicture.BeginInit();
            videoDefaultPicture.UriSource = new Uri("pack://application:,,,/aTubeCatcher;component/Assets/images/moviefile.png");
            videoDefaultPicture.CacheOption = BitmapCacheOption.OnLoad;
            videoDefaultPicture.EndInit();
            videoDefaultPicture.Freeze();
        }

        private void TmrInit_Tick(object? sender, EventArgs e)
        {
        }

        /// <summary>
        /// Keeps the current watcher when the path is unchanged; otherwise the old watcher is
        /// switched off and disposed before a new one watches libPath. With default settings the
        /// new watcher sees only files directly in that folder, not in its subfolders. A path the
        /// watcher rejects ends in the catch.
        /// </summary>
        private void setFileSystemWatcher(string libPath)
        {
            try
            {
                if (fsw != null)
                {
                    if (libPath.Equals(fsw.Path)) return;
                    fsw.EnableRaisingEvents = false;
                    fsw.Dispose();
                }
                fsw = new FileSystemWatcher(libPath);
                fsw.Renamed += Fsw_Renamed;
                fsw.Deleted += Fsw_Deleted;
                fsw.Created += Fsw_Created;
                fsw.Changed += Fsw_Changed;
                fsw.EnableRaisingEvents = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Takes a snapshot of the list on the UI thread, then removes the first entry whose path
        /// equals the deleted path, also on the UI thread. Its badge is cleared before removal, and
        /// paths not in the list are ignored.
        /// </summary>
        private void Fsw_Deleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                foreach (var archivo in Application.Current?.Dispatcher?.Invoke(() => archivosLibreria.ToList()))
                {
                    if (archivo.localFilePath == e.FullPath)
                    {
                        Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            if (archivo.badgeFlag)
                            {
                                archivo.badgeFlag = false;
                            }
                            archivosLibreria.Remove(archivo);
                        });
                        break;
                    }
                }
            }
            catch (Exception) { }
        }

        private void Fsw_Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                // Folders renamed inside the library are ignored.
                if (Directory.Exists(e.FullPath))
                {
                    return;
                }

                var vExtensions = "*.mp4;*.flv;*.mov;*.mpg;*.wmv;*.webm;*.ts;*.avi;*.mp2;*.mp3;*.mkv;*.m4a;*.mov;*.3gp;*.3g2;*.f4v;*.flac;*.wav;*.ogg;*.avi;*.aac;*.asf;*.wma;*.vob";
                // The test looks for the lowercased extension inside the pattern string, so ".mp4"
                // passes because "*.mp4;" contains it.
                if (vExtensions.Contains(Path.GetExtension(e.Name).ToLower()))
                {
                    // The old full path is rebuilt from the new path's folder and OldName, then
                    // matched against a snapshot of the list.
                    IEnumerable<MyLibraryItem> archivo = Application.Current?.Dispatcher?.Invoke(() => archivosLibreria.ToList()).Where(archivo => archivo.localFilePath == Path.Combine(Path.GetDirectoryName(e.FullPath), e.OldName));
                    if (archivo.Count() > 0)
                    {
                        var renamedItem = archivo.First();
                        if (renamedItem != null)
                        {
                            // A listed file keeps its entry and its thumbnail; only the path and
                            // the title change.
                            renamedItem.localFilePath = e.FullPath;
                            renamedItem.title = e.Name;
                        }
                    }
                    else
                    {
                        // A rename with no matching entry counts as a new file. For example,
                        // "clip.tmp" renamed to "clip.mp4" was never listed, so clip.mp4 is
                        // inserted at the top with a badge on the UI thread. Its thumbnail load is
                        // started without being awaited.
                        uiContext.Send(state =>
                        {
                            var newItem = addLibraryFile(e.FullPath, 0, true);
                            ThumbnailGenerator.loadThumbnail(cancelToken.Token, newItem).ConfigureAwait(false);
                        }, null);
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine("Error en Fsw_Renamed(object sender, RenamedEventArgs e):" + ex.Message); }
            // Logs every rename that is not of a folder, whether or not it changed the list.
            Console.WriteLine("Renamed File: " + e.FullPath.ToString());
        }
        /// <summary>
        /// Items whose thumbnail Fsw_Changed is generating; used on the UI thread only.
        /// </summary>
        private readonly HashSet<MyLibraryItem> thumbnailsLoading = new HashSet<MyLibraryItem>();

        /// <summary>
        /// A listed file that is still being written (a recording, a download, a conversion) gets
        /// its thumbnail once its writer has closed it: until then the open fails and it keeps the
        /// default picture, and one attempt at a time is made.
        /// </summary>
        private void Fsw_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Send returns once the async lambda reaches its first incomplete await, and the
                // rest of the lambda then continues on the UI context, so thumbnailsLoading is
                // only touched there.
                uiContext.Send(async state =>
                {
                    var archivo = archivosLibreria.FirstOrDefault(x => x.localFilePath == e.FullPath);
                    // Only an entry still showing one of the shared default pictures is processed.
                    // HashSet.Add returns false when the entry is already being processed, so
                    // overlapping events for the same file start no second attempt.
                    if (archivo != null && (archivo.thumbnailSource == audioDefaultPicture || archivo.thumbnailSource == videoDefaultPicture) && thumbnailsLoading.Add(archivo))
                    {
                        try
                        {
                            // Opening with FileShare.Read fails while another process holds the
                            // file with write access. The throw is caught, the entry keeps its
                            // default picture, and a later event can try again.
                            File.Open(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read).Dispose();
                            await ThumbnailGenerator.loadThumbnail(cancelToken.Token, archivo);
                        }
                        catch (Exception) { }
                        // Reached after both success and failure, so a later event for the same
                        // file is not blocked.
                        thumbnailsLoading.Remove(archivo);
                    }
                }, null);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// A media file created in the library folder goes to the top of the list with a badge, as
        /// a file renamed into a media name does in Fsw_Renamed; its thumbnail comes as in Fsw_Changed.
        /// </summary>
        private void Fsw_Created(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Folders created in the library are ignored.
                if (Directory.Exists(e.FullPath)) return;
                var vExtensions = "*.mp4;*.flv;*.mov;*.mpg;*.wmv;*.webm;*.ts;*.avi;*.mp2;*.mp3;*.mkv;*.m4a;*.mov;*.3gp;*.3g2;*.f4v;*.flac;*.wav;*.ogg;*.avi;*.aac;*.asf;*.wma;*.vob";
                if (Path.HasExtension(e.FullPath) && vExtensions.Contains(Path.GetExtension(e.FullPath).ToLower()))
                {
                    uiContext.Send(state =>
                    {
                        // Skips a path that is already listed, for example one added by a rename
                        // or by a scan.
                        if (!archivosLibreria.Any(x => x.localFilePath == e.FullPath))
                        {
                            addLibraryFile(e.FullPath, 0, true);
                        }
                    }, null);
                    // Calls Fsw_Changed directly so that a thumbnail attempt is made even when no
                    // change event follows the creation.
                    Fsw_Changed(sender, e);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Dismisses the library tab's notifications, rescans the folder into the list, starts
        /// thumbnail generation in the background and watches the folder. Single throws when zero
        /// or several tabs hold the library; that is caught and the scan still runs.
        /// </summary>
        private void loadFiles()
        {
            try
            {
                (((Application.Current as App)?.appMainWindow?.DataContext) as ViewModels.MainWindowViewModel)
                    ?.appItems
                    ?.Where(
                        x => x.Content is MyLibrary
                    )
                    ?.Single()
                    ?.DismissAllNotifications();
            }
            catch (Exception) { }

            // Each scan gets a new token, which the background thumbnail pass and later
            // watcher-triggered loads use.
            cancelToken = new CancellationTokenSource();
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            // A null or missing folder adds nothing, but the watcher call and the cursor reset
            // below still run.
            if (defaultSavePath != null)
            {
                if (Directory.Exists(defaultSavePath))
                {
                    var vExtensions = "*.mp4;*.flv;*.mov;*.mpg;*.wmv;*.webm;*.ts;*.avi;*.mp2;*.mp3;*.mkv;*.m4a;*.mov;*.3gp;*.3g2;*.f4v;*.flac;*.wav;*.ogg;*.avi;*.aac;*.asf;*.wma;*.vob";
                    // Only files directly in the folder are listed, kept by the same extension
                    // test as Fsw_Renamed, and ordered newest creation time first. A file that
                    // fails to add is skipped on its own without stopping the scan.
                    foreach (var d in Directory.EnumerateFiles(defaultSavePath, "*.*").AsParallel().Where(x => Path.HasExtension(x) && vExtensions.Contains(Path.GetExtension(x).ToLower())).OrderByDescending(d => new FileInfo(d).CreationTime))
                    {
                        try { addLibraryFile(d); } catch (Exception) { }
                    }
                    // Thumbnails start only after every entry has been added, on a background
                    // task, so the list appears at once with default pictures.
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            if (archivosLibreria != null)
                            {
                                if (archivosLibreria.Count > 0)
                                {
                                    var po = new ParallelOptions();
                                    // Thumbnail generation runs over a copy of the list, taken on
                                    // the UI thread, at most four items at a time, and stops
                                    // being scheduled when the token is cancelled.
                                    po.MaxDegreeOfParallelism = 4;
                                    po.CancellationToken = cancelToken.Token;
                                    Parallel.ForEach(Application.Current?.Dispatcher?.Invoke(() => archivosLibreria.ToList()), po, x =>
                                    {
                                        ThumbnailGenerator.loadThumbnail(cancelToken.Token, x).Wait();
                                    });
                                }
                            }
                        }
                        catch (Exception) { }
                    });
                }
            }
            setFileSystemWatcher(defaultSavePath);
            // Clears the wait cursor set by reloadFiles.
            Mouse.OverrideCursor = null;
            stopwatch.Stop();
        }

        /// <summary>
        /// The default position of -1 appends to the list, and 0 puts the entry at the top. The
        /// picture is the audio default when the extension is in StorageManager.audioExtensions,
        /// otherwise the video default. The entry is returned even if the insert throws and it
        /// never reaches the list.
        /// </summary>
        private MyLibraryItem addLibraryFile(string stringFilePath, int position = -1, bool badge = false)
        {
            var ext = Path.GetExtension(stringFilePath).ToLower();
            var newItem = new MyLibraryItem
            {
                localFilePath = stringFilePath,
                title = Path.GetFileName(stringFilePath),
                thumbnailSource = StorageManager.audioExtensions.Contains(ext) ? audioDefaultPicture : videoDefaultPicture,
            };
            // Badged entries are linked to the library tab's AppItem; if that lookup throws, the
            // badge is still set without the link.
            if (badge)
            {
                try
                {
                    newItem.RelatedAppItem = (((Application.Current as App)?.appMainWindow
                        ?.DataContext) as ViewModels.MainWindowViewModel)
                        ?.appItems
                        ?.Where(x => x.Content is MyLibrary)
                        ?.Single();
                }
                catch (Exception) { }
                newItem.badgeFlag = badge;
            }
            try
            {
                if (position > -1)
                {
                    archivosLibreria.Insert(position, newItem);
                }
                else
                {
                    archivosLibreria.Add(newItem);
                }
            }
            catch (Exception) { }
            return newItem;
        }

        /// <summary>
        /// Builds one menu entry with a 16 by 16 icon; showMenu later replaces the command
        /// parameter.
        /// </summary>
        private MenuItem getMenuItem(PackIconKind iconKind, string menuHeader, System.Windows.Input.ICommand command, object commandParameter)
        {
            var menuItem = new MenuItem();
            menuItem.Header = menuHeader;
            menuItem.Icon = new PackIcon
            {
                Width = 16,
                Kind = iconKind,
                Height = 16,
            };
            menuItem.Command = command;
            menuItem.CommandParameter = commandParameter;
            return menuItem;
        }

        /// <summary>
        /// Every command parameter starts as null and is filled in by showMenu. The Close entry has
        /// no command, so choosing it only closes the menu. Returns null if building fails.
        /// </summary>
        private ContextMenu getNewMenu()
        {
            try
            {
                var menu = new ContextMenu
                {
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                };
                menu.Items.Add(getMenuItem(PackIconKind.Cast, Properties.Resources.CastTo, castTo, null));
                menu.Items.Add(getMenuItem(PackIconKind.Cellphone, Properties.Resources.ShareWithMyMobile, ShareFileByQR, null));
                menu.Items.Add(getMenuItem(PackIconKind.FolderOpenOutline, Properties.Resources.OpenFolder, openFolderCommand, null));
                menu.Items.Add(getMenuItem(PackIconKind.FileRemoveOutline, Properties.Resources.DeleteFile, deleteSelectedFile, null));
                menu.Items.Add(getMenuItem(PackIconKind.ContentCopy, Properties.Resources.CopyTo, copyFilesTo, null));
                menu.Items.Add(new Separator());
                menu.Items.Add(getMenuItem(PackIconKind.ScissorsCuttingOutline, Properties.Resources.ResizeCutOrTrim, sendToResizeVideoConverter, null));
                menu.Items.Add(getMenuItem(PackIconKind.ContentCutOutline, Properties.Resources.SplitInFragments, sendToResizeVideoSplitter, null));
                menu.Items.Add(getMenuItem(PackIconKind.MusicNoteSwapOutline, Properties.Resources.ConvertToMP3, sendToMP3Converter, null));
                menu.Items.Add(getMenuItem(PackIconKind.Pencil, Properties.Resources.MakeMeme, sendToMakeMemeGenerator, null));
                menu.Items.Add(getMenuItem(PackIconKind.FormatAnnotationPlus, Properties.Resources.ConvertToOtherFormat, sendToMultiConverter, null));
                menu.Items.Add(new Separator());
                menu.Items.Add(getMenuItem(PackIconKind.Close, Properties.Resources.Close, null, null));
                return menu;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// x is the button that was pressed, and its Tag carries the item. The exact type check
        /// skips separators and gives every menu entry the Tag as its parameter. The menu then
        /// opens below the button. Unlike most handlers here, exceptions are rethrown to the
        /// caller.
        /// </summary>
        private void showMenu(object x)
        {
            try
            {
                if (popupMenu != null)
                {
                    popupMenu.PlacementTarget = (UIElement)x;
                    foreach (var mi in popupMenu.Items)
                    {
                        if (mi.GetType() == typeof(MenuItem))
                        {
                            ((MenuItem)mi).CommandParameter = ((Button)x).Tag;
                        }
                    }
                }
                popupMenu.IsOpen = true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asks for confirmation with No as the default button and deletes the file from disk only
        /// on Yes. The entry leaves the list when Fsw_Deleted reports the deletion.
        /// </summary>
        private void deleteFile(object sender)
        {
            try
            {
                var result = MessageBox.Show(Properties.Resources.AlsoDeleteFileFromDisk, Properties.Resources.DeleteFile, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.No);
                if (result == MessageBoxResult.Yes)
                {
                    var itemForRemove = (MyLibraryItem)sender;
                    if (itemForRemove != null)
                    {
                        try
                        {
                            File.Delete(itemForRemove.localFilePath);
                        }
                        catch (Exception) { }
                    }
                }

            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns a delegate that raises PropertyChanged with this view model as sender; the
        /// property setters hand it to MutateVerbose.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }
    }
}
