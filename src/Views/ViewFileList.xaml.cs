/*
 * Lists the files a download produced and keeps their names and sizes current. The constructor
 * takes a downloader as state, copies its title and URL, and fills the list according to the
 * downloader's type. Web and VLC downloads list whichever of the local, encoded and subtitle files
 * exist, and torrents list every file of the torrent manager. setWatchers then attaches a
 * FileSystemWatcher to each listed file whose folder exists, and the watcher events update the
 * matching row's Size or FilePath. The control is its own DataContext, so bindings read Title,
 * Url, the collection and the command directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace aTubeCatcher.Views
{
    /// <summary>
    /// Lógica de interacción para ViewFileList.xaml
    /// </summary>
    public partial class ViewFileList : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// One row per file. FilePath and Size raise change notifications, so watcher updates reach
        /// the bound list.
        /// </summary>
        public ObservableCollection<YourObject> FilesObjectCollection { get; set; }
        /// <summary>
        /// Kept after construction so the temp-files checkbox can ask a web downloader for its temp
        /// files.
        /// </summary>
        private IGenericDownloader downloader;

        //Title centro
        private string _title;
        public string Title
        {
            get => _title;
            set => this.MutateVerbose(ref _title, value, RaisePropertyChanged());
        }

        private string _sourceUrl;
        public string Url
        {
            get => _sourceUrl;
            set => this.MutateVerbose(ref _sourceUrl, value, RaisePropertyChanged());
        }

        public RelayCommand ShowFileInExplorer { get; set; }


        #region PropertyChanged Event
        public event PropertyChangedEventHandler PropertyChanged;
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return (args) => this.PropertyChanged?.Invoke(this, args);
        }
        #endregion PropertyChanged Event
        public ViewFileList(Object state)
        {
            InitializeComponent();
            this.FilesObjectCollection = new ObservableCollection<YourObject>();
            this.DataContext = this;
            // Any state that is not a downloader throws on this cast. A null state passes and
            // leaves the title, URL and list empty.
            this.downloader = (IGenericDownloader)state;

            if (downloader != null)
            {
                this.Title = downloader.fileInfo.title;
                this.Url = downloader.fileInfo.originalURL;
            }

            if (downloader is WebDownloader)
            {
                loadFilesFromWebDownloader(downloader as WebDownloader);
                downloader.fileInfo.PropertyChanged += Downloader_PropertyChanged;
            }
            if (downloader is VLCDownloader)
            {
                loadFilesFromVLCDownloader(downloader as VLCDownloader);
                downloader.fileInfo.PropertyChanged += Downloader_PropertyChanged;
            }
            if (downloader is TorrentDownloader)
            {
                loadFilesFromTorrentDownloader(downloader as TorrentDownloader);
            }

            // Selects the file in Explorer. The launch runs on a worker task, and its errors are
            // swallowed.
            this.ShowFileInExplorer = new RelayCommand((obj) =>
            {
                try
                {
                    var item = obj as YourObject;
                    Task.Run(() =>
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                            {
                                Process.Start("Explorer", "/select, \"" + item.FilePath + "\"");
                            }
                        }
                        catch (Exception)
                        {
                            
                        }
                    });
                }
                catch (Exception)
                {
                    
                }
            }, (obj) =>
            {
                // Returns false when the parameter is not a YourObject (the null access is
                // caught), when the path is empty, or when the file no longer exists. A deleted
                // file therefore disables the command for its row.
                bool result = false;
                try
                {
                    var item = obj as YourObject;
                    result = !string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath);
                }
                catch (Exception)
                {
                    
                }
                return result;
            });

            // Watchers can only be attached after the rows are loaded, because each one is built
            // from a row's path.
            setWatchers();
        }


        private void loadFilesFromTorrentDownloader(TorrentDownloader td)
        {
            try
            {
                if (td != null)
                {
                    var files = td.manager.Files;
                    foreach (var torrentFile in files)
                    {
                        // Every torrent file is listed with Progress 100 and the length the
                        // torrent manager reports.
                        this.FilesObjectCollection.Add(new YourObject { FilePath = torrentFile.FullPath, Progress = 100, Size = torrentFile.Length });
                    }
                }
            }
            catch (Exception)
            {
                
            }
    }

    private void loadFilesFromWebDownloader(WebDownloader wd)
        {
            // Clearing first means a repeated load does not duplicate rows.
            this.FilesObjectCollection.Clear();

            // File.Exists returns false for a null or empty path, so a missing local, encoded or
            // subtitle path just adds no row.
            if (File.Exists(wd.fileInfo.localFilePath))
            {
                this.FilesObjectCollection.Add(new YourObject { FilePath = wd.fileInfo.localFilePath, Progress = 100, Size = new FileInfo(wd.fileInfo.localFilePath).Length });
            }
            if (File.Exists(wd.fileInfo.encodedFilePath))
            {
                this.FilesObjectCollection.Add(new YourObject { FilePath = wd.fileInfo.encodedFilePath, Progress = 100, Size = new FileInfo(wd.fileInfo.encodedFilePath).Length });
            }
            if (File.Exists(wd.fileInfo.subtitles.localfile))
            {
                this.FilesObjectCollection.Add(new YourObject { FilePath = wd.fileInfo.subtitles.localfile, Progress = 100, Size = new FileInfo(wd.fileInfo.subtitles.localfile).Length });
            }
        }

        private void loadFilesFromVLCDownloader(VLCDownloader vlcDownloader)
        {
            this.FilesObjectCollection.Clear();

            if (File.Exists(vlcDownloader.fileInfo.localFilePath))
            {
                this.FilesObjectCollection.Add(new YourObject { FilePath = vlcDownloader.fileInfo.localFilePath, Progress = 100, Size = new FileInfo(vlcDownloader.fileInfo.localFilePath).Length });
            }
            if (File.Exists(vlcDownloader.fileInfo.encodedFilePath))
            {
                this.FilesObjectCollection.Add(new YourObject { FilePath = vlcDownloader.fileInfo.encodedFilePath, Progress = 100, Size = new FileInfo(vlcDownloader.fileInfo.encodedFilePath).Length });
            }
            if (File.Exists(vlcDownloader.fileInfo.subtitles.localfile))
            {
                this.FilesObjectCollection.Add(new YourObject { FilePath = vlcDownloader.fileInfo.subtitles.localfile, Progress = 100, Size = new FileInfo(vlcDownloader.fileInfo.subtitles.localfile).Length });
            }
        }

        private void Downloader_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Attaches one FileSystemWatcher per row that lacks one and whose folder exists; rows
        /// added later, such as temp files, get none unless this is called again.
        /// </summary>
        public void setWatchers()
        {
            try
            {
                foreach (var item in this.FilesObjectCollection)
                {
                    // The null check makes repeated calls attach watchers only to rows that have
                    // none yet.
                    if (item.watcher == null && Directory.Exists(Path.GetDirectoryName(item.FilePath)))
                    {
                        item.watcher = new FileSystemWatcher();
                        item.watcher.Path = Path.GetDirectoryName(item.FilePath);
                        // The filter is the exact file name, so each watcher reports only its own
                        // file.
                        item.watcher.Filter = Path.GetFileName(item.FilePath);
                        // Size lets growth of a file raise Changed, and FileName lets renames and
                        // deletions be seen.
                        item.watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
                        // Deletions go to OnChanged as well, which acts only on Changed, so a
                        // deleted file's row stays in the list.
                        item.watcher.Changed += OnChanged;
                        item.watcher.Deleted += OnChanged;
                        item.watcher.Renamed += Watcher_Renamed;
                        item.watcher.EnableRaisingEvents = true;
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Runs on a watcher's thread. It finds the row by a case-sensitive match on the old full
        /// path and moves the watcher's filter to the new name. For example, a.part renamed to
        /// a.mp4 updates both the row's path and the filter to a.mp4.
        /// </summary>
        private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                foreach (var item in this.FilesObjectCollection)
                {
                    if(item.FilePath == e.OldFullPath)
                    {
                        item.FilePath = e.FullPath;
                        item.watcher.Filter = Path.GetFileName(e.FullPath);
                        break;
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (e.ChangeType == WatcherChangeTypes.Changed)
                {
                    foreach (var item in this.FilesObjectCollection)
                    {
                        if (item.FilePath == e.FullPath)
                        {
                            // If the file vanished between the event and this read,
                            // FileInfo.Length throws, and the error is caught.
                            item.Size = new FileInfo(item.FilePath).Length;
                            break;
                        }
                    }
                }
                
            }
            catch (Exception)
            {
                
            }
        }

        private void includeTempFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.includeTempFiles.IsChecked.GetValueOrDefault())
                {
                    // Disabling the checkbox once it is checked means the temp files can be added
                    // only once per view.
                    this.includeTempFiles.IsEnabled = false;
                    if (this.downloader is WebDownloader)
                    {
                        // Only web downloaders supply temp files; for other downloader types,
                        // checking the box adds nothing.
                        var files = (this.downloader as WebDownloader).GetTempFiles();

                        if (files != null)
                        {
                            foreach (var item in files)
                            {
                                if (!string.IsNullOrEmpty(item) && File.Exists(item))
                                {
                                    this.FilesObjectCollection.Add(new YourObject { FilePath = item, Progress = 100, Size = new FileInfo(item).Length });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }
    }

    /// <summary>
    /// Row model for one listed file. Progress is a plain property with no change notification, so
    /// only FilePath and Size updates refresh the view.
    /// </summary>
    public class YourObject : INotifyPropertyChanged
    {
        private string _FilePath;
        private long _size;

        public string FilePath
        {
            get => _FilePath;
            set => this.MutateVerbose(ref _FilePath, value, RaisePropertyChanged());
        }
        public int Progress { get; set; }
        public long Size
        {
            get => _size;
            set => this.MutateVerbose(ref _size, value, RaisePropertyChanged());
        }

        /// <summary>
        /// Set by setWatchers. The row keeps it so a rename can move its filter to the new file
        /// name.
        /// </summary>
        public FileSystemWatcher watcher { get; set; }

        #region PropertyChanged Event
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return (args) => this.PropertyChanged?.Invoke(this, args);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion PropertyChanged Event
    }
}
