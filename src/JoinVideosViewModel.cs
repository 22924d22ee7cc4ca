/*
 * Backs a dialog that collects media files to join into one output file. The selectFile command
 * takes paths from its parameter or from a file dialog. It probes each file in parallel on the
 * thread pool, attaches a thumbnail, and adds the result to fileList on the dispatcher while
 * summing totalLength. Once every probe finishes, files whose audio track count differs from the
 * most frequent count are removed. Each change to fileList re-evaluates runConverter, which closes
 * the dialog with one join task built from the list as it stands, the chosen folder and the chosen
 * format.
 */
using aTubeCatcher.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Input;
using System.IO;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;

namespace aTubeCatcher
{
    class JoinVideosViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<MyLibraryItem> fileList { get; set; }
        public RelayCommand selectFile { get; set; }
        
        public RelayCommand runConverter { get; set; }

        private string _defaultSavePath = null;

        public string defaultSavePath
        {
            get { return _defaultSavePath; }
            set { this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged()); }
        }

        private string _hintMessage = null;

        public string hintMessage
        {
            get { return _hintMessage; }
            set { this.MutateVerbose(ref _hintMessage, value, RaisePropertyChanged()); }
        }

        private string _outputFormat = null;

        public string outputFormat
        {
            get { return _outputFormat; }
            set { this.MutateVerbose(ref _outputFormat, value, RaisePropertyChanged()); }
        }

        private TimeSpan _totalLength;

        /// <summary>
        /// Running sum of the lengths of the files in fileList; it grows with each add and shrinks
        /// with each removal in selectFile.
        /// </summary>
        public TimeSpan totalLength
        {
            get { return _totalLength; }
            set { this.MutateVerbose(ref _totalLength, value, RaisePropertyChanged()); }
        }

        public RelayCommand showChangeFolderDialog { get; set; }

        public JoinVideosViewModel()
        {
            // The output folder starts from the library path in settings; the folder command
            // replaces it only when the dialog returns a non-empty name, so cancelling keeps the
            // previous path.
            defaultSavePath = Properties.Settings.Default.MyLibraryPath;
            showChangeFolderDialog = new RelayCommand((x) =>
            {
                string folderName = StorageManager.Open_SelectFolderDialog(defaultSavePath);
                if (!string.IsNullOrEmpty(folderName))
                {
                    defaultSavePath = folderName;
                }
            });

            //default value
            totalLength = new TimeSpan();
            fileList = new ObservableCollection<MyLibraryItem>();
            // This token is handed to every thumbnail load that selectFile starts.
            CancellationTokenSource canceltoken = new CancellationTokenSource();
            hintMessage = Properties.Resources.ClickButtonToAddFilesToJoin;

            //button, that shows the select file dialog
            selectFile = new RelayCommand(async (x) =>
            {
                // A non-null parameter must be a string array of paths, otherwise the file dialog
                // is shown; a null dialog result skips loading entirely.
                List<string> files = (x != null) ? ((string[])x).ToList() : StorageManager.showGetFilesDialog()?.ToList();
                if (files != null)
                {
                    List<Task> taskList = new List<Task>();
                    Mouse.OverrideCursor = Cursors.Wait;
                    files.ForEach(item =>
                    {
                        taskList.Add(Task.Run(async () =>
                        {
                            MyLibraryItem libitem = await new VideoConverter().getVideoInformation(item).ConfigureAwait(false);
                            libitem.title = Path.GetFileName(item);
                            libitem.localFilePath = item;
                            // The id is the position in this selection plus one, so the third
                            // selected file gets 3. Tasks finish in any order, so fileList order
                            // can differ from id order, and a path selected twice gets the id of
                            // its first occurrence.
                            libitem.id = files.IndexOf(item) + 1;
                            // Files without a video track get a fixed audio-file image; Freeze
                            // lets that bitmap, built on a pool thread, be used on the UI thread.
                            if (libitem.videoTrackCount >= 1)
                            {
                                await ThumbnailGenerator.loadThumbnail(canceltoken.Token, libitem).ConfigureAwait(false);
                            }
                            else
                            {
                                BitmapImage tmpimg = new BitmapImage();
                                tmpimg.BeginInit();
                                tmpimg.UriSource = new Uri("pack://application:,,,/aTubeCatcher;component/Assets/images/audiofile.png");
                                tmpimg.CacheOption = BitmapCacheOption.OnLoad;
                                tmpimg.EndInit();
                                tmpimg.Freeze();
                                libitem.thumbnailSource = tmpimg;
                            }
                            // The collection is bound to the UI, so items are added on the
                            // dispatcher thread even though the work above runs on the thread
                            // pool; the total is summed there too, one file at a time.
                            Application.Current?.Dispatcher?.Invoke(() => {
                                fileList.Add(libitem);
                                totalLength += libitem.length;
                            });
                        }));
                    });

                    // Waiting here makes the track check below see every new file; it also covers
                    // files from earlier selections, since fileList is never cleared.
                    await Task.WhenAll(taskList);
                    //make sure, that all files have the same number of audio tracks
                    MyLibraryItem mostCommonItem = fileList.GroupBy(x => x.audioTrackCount).OrderByDescending(g => g.Count()).FirstOrDefault()?.First();
                    if (mostCommonItem != null)
                    {
                        int mostCommonFormat = mostCommonItem.audioTrackCount;
                        for (int i = 0; i < fileList.Count; i++)
                        {
                            if (mostCommonFormat != fileList[i].audioTrackCount)
                            {
                                MessageBox.Show(Resources.AllFilesMustContainSameAudioAndVideoTracks + "\n\n" + fileList[i].localFilePath, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                // Each mismatched file is reported with its path, and its length
                                // is subtracted to keep totalLength matching the list; i--
                                // revisits the index the next item shifted into.
                                totalLength -= fileList[i].length;
                                fileList.Remove(fileList[i]);
                                i--;
                            }
                        }
                    }
                    // The wait cursor is set and cleared only when files were supplied.
                    Mouse.OverrideCursor = null;
                }

                // The hint switches once the list holds any file and is never set back.
                if (fileList.Count > 0)
                {
                    hintMessage = Properties.Resources.DragAndDropFilesToOrder;
                }
            });

            // Executable only with two or more files; it closes the enclosing DialogHost and
            // passes the task list as the close parameter.
            runConverter = new RelayCommand((x) =>
            {
                var converterTasks = getVideoConverterTask();
                DialogHost.CloseDialogCommand.Execute(converterTasks, null);
            }, (x) => { return fileList.Count() > 1; });

            //when file selection changed
            fileList.CollectionChanged += FileList_CollectionChanged;
        }
        /// <summary>
        /// Every add or remove re-queries runConverter's CanExecute on the dispatcher; any
        /// exception raised while doing so is ignored.
        /// </summary>
        private void FileList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() => {
                    runConverter.RaiseCanExecuteChanged();
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null below two files, otherwise a one-element list holding a waiting join task.
        /// </summary>
        private List<VideoConverterTask> getVideoConverterTask()
        {
            if (fileList.Count < 2)
            {
                return null;
            }
            VideoConverterTask item = new VideoConverterTask();
            List<MyLibraryItem> items= new List<MyLibraryItem>();
            // The view moves fileList into the order shown after each drag, so the list as it
            // stands is joined in that order.
            foreach(var orderedItem in fileList)
            {
               items.Add(orderedItem);
            }
            item.inputFilesEx = items;
            // The lowercased format is also used as the extension of the default output name, and
            // the first file's thumbnail becomes the preview.
            item.outputFileExtension = outputFormat.ToLower();
            item.mediaPreview = items[0].thumbnailSource;
            item.outputFile = StorageManager.getUniqueFileName(Path.Combine(defaultSavePath, "My Mixed Video." + item.outputFileExtension));
            item.conversionArguments = item.getJoinerArguments();
            item.status = VideoConverterTask.VideoConverterStatus.waiting;
            return new List<VideoConverterTask>() { item };
        }

        /// <summary>
        /// Builds the callback that each property setter passes to MutateVerbose; it raises
        /// PropertyChanged with this view model as the sender.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return (args) => PropertyChanged?.Invoke(this, args);
        }
    }
}
