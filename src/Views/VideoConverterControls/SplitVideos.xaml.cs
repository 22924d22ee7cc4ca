/*
 * View model behind a dialog that splits one audio or video file into equal time parts. selectFile
 * takes a path or a file list, or else asks through an open-file dialog; loadFile then probes the
 * media length, caps the part length and builds the part list with thumbnails through
 * processFragments. fragmentsNumber and fragmentSize recompute each other from the length. Once a
 * file is loaded, each such recalculation restarts an 800 ms timer that asks whether to rebuild
 * the list. runConverter turns each part into a VideoConverterTask and closes the dialog with that
 * list as its result.
 */
using aTubeCatcher.Properties;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Windows.Media;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;


namespace aTubeCatcher.Views.VideoConverterControls
{
    class SplitVideoViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Media details of the loaded file; null until loadFile has probed it, and the calculate
        /// methods return early while it is null.
        /// </summary>
        private MyLibraryItem workingFileEx = null;
        private System.Timers.Timer tmrNotifyChanges = null;
        /// <summary>
        /// Set while the refresh prompt is on screen, so timer ticks in that time do not open a
        /// second prompt.
        /// </summary>
        private bool notificationOpen = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<VideoAudioRange> fragmentList { get; set; }
        private FileInfo _workingFile;
        public FileInfo workingFile
        {
            get { return _workingFile; }
            set { this.MutateVerbose(ref _workingFile, value, RaisePropertyChanged()); }
        }

        public RelayCommand selectFile { get; set; }
        public RelayCommand runConverter { get; set; }


        private string _defaultSavePath;
        public string defaultSavePath
        {
            get { return _defaultSavePath; }
            set { this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged()); }
        }

        private double _maxFragmentSize;
        public double maxFragmentSize
        {
            get { return _maxFragmentSize; }
            set
            {
                this.MutateVerbose(ref _maxFragmentSize, value, RaisePropertyChanged());
            }
        }

        private double _fragmentsNumber;
        public double fragmentsNumber
        {
            get { return _fragmentsNumber; }
            // The setter always recomputes the size, even when the value is unchanged. Both
            // setters cascade: with a 10 s file, setting 4 parts gives size Math.Floor(10/4)=2,
            // which sets fragmentSize and recomputes the count as Math.Floor(10/2)=5, so the count
            // ends at 5. The chain stops once a recomputed value equals the current one.
            set
            {
                this.MutateVerbose(ref _fragmentsNumber, value, RaisePropertyChanged());
                calculateFragmentSize();
            }
        }

        private double _fragmentSize;
        public double fragmentSize
        {
            get { return _fragmentSize; }
            set
            {
                this.MutateVerbose(ref _fragmentSize, value, RaisePropertyChanged());
                calculateFragmentsNumber();
            }
        }

        private string _hintMessage;
        public string hintMessage
        {
            get { return _hintMessage; }
            set { this.MutateVerbose(ref _hintMessage, value, RaisePropertyChanged()); }
        }

        private string _outputFormat;
        public string outputFormat
        {
            get { return _outputFormat; }
            set { this.MutateVerbose(ref _outputFormat, value, RaisePropertyChanged()); }
        }

        private bool _transcode;
        public bool transcode
        {
            get { return _transcode; }
            set { this.MutateVerbose(ref _transcode, value, RaisePropertyChanged()); }
        }

        public RelayCommand showChangeFolderDialog { get; set; }
        public RelayCommand refreshItems { get; set; }

        public SplitVideoViewModel()
        {
            // These run before workingFileEx exists, so the calculate methods return at once and
            // never touch refreshItems, which is still null here.
            maxFragmentSize = 1;
            fragmentsNumber = 2;
            fragmentSize = 1;
            fragmentList = new ObservableCollection<VideoAudioRange>();
            transcode = false;
            defaultSavePath = Settings.Default.MyLibraryPath;

            showChangeFolderDialog = new RelayCommand(x =>
            {
                string Dest = StorageManager.Open_SelectFolderDialog(defaultSavePath);
                if (!string.IsNullOrEmpty(Dest))
                {
                    defaultSavePath = Dest;
                }
            }, null);

            hintMessage = Properties.Resources.ClickButtonToAddFilesToJoin;


            // Accepts a path string, or a string array from which the first existing file is
            // taken; if neither gives a path, the open-file dialog is shown. A string path that
            // does not exist does not bring up the dialog, and the command then does nothing.
            selectFile = new RelayCommand(x =>
            {
                string filePath = "";


                if (x != null)
                {
                    if (x.GetType() == typeof(string))
                    {
                        string f = (string)x;
                        if (!string.IsNullOrEmpty(f))
                        {
                            filePath = f;
                        }
                    }
                    else
                    {
                        string[] files = x as string[];
                        if (files != null)
                        {
                            foreach (string f in files)
                            {
                                if ((!string.IsNullOrEmpty(f) && File.Exists(f)))
                                {
                                    filePath = f;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(filePath))
                {
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.Multiselect = false;

                    string supportedExtensions = "*.mp4;*.flv;*.mov;*.mpg;*.wmv;*.webm;*.ts;*.avi;*.mp2;*.mp3;*.mkv;*.m4a;*.mov;*.3gp;*.3g2;*.f4v;*.flac;*.wav;*.ogg;*.avi;*.aac;*.asf;*.wma;*.vob";
                    dlg.Filter = $"{Properties.Resources.VideoAndAudioFiles} ({supportedExtensions})|{supportedExtensions}|{Properties.Resources.AllFiles} (*.*)|*.*";
                    // Cancelling the dialog leaves the current file and parts as they are.
                    if (dlg.ShowDialog() == true)
                    {
                        filePath = dlg.FileName;
                    }
                    else
                    {
                        return;
                    }
                }


                if ((!string.IsNullOrEmpty(filePath) && File.Exists(filePath)))
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    workingFile = new FileInfo(filePath);
                    // loadFile is started without being awaited, so the command returns while
                    // probing and thumbnail generation go on.
                    loadFile(workingFile.FullName).ConfigureAwait(false);
                    Mouse.OverrideCursor = null;
                }

            }, x =>
            {
                return true;
            });

            // Rebuilds the part list from the current count and size, and is enabled only while
            // hasValidValues holds.
            refreshItems = new RelayCommand(async x =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                await processFragments();
                Mouse.OverrideCursor = null;

            }, x => (hasValidValues(x)));

            // If getVideoConverterTask returns null because no file is set or it is gone, the
            // dialog closes with a null result.
            runConverter = new RelayCommand(x =>
            {
                List<VideoConverterTask> result = getVideoConverterTask();
                DialogHost.CloseDialogCommand.Execute(result, null);
            }, x => fragmentList?.Count > 1);

            defaultSavePath = Settings.Default.MyLibraryPath;
            fragmentList.CollectionChanged += FragmentList_CollectionChanged;
        }


        /// <summary>
        /// Elapsed runs on a thread-pool thread; disabling the timer first means each countdown
        /// leads to one prompt.
        /// </summary>
        private void TmrNotifyChanges_Elapsed(object sender, ElapsedEventArgs e)
        {
            tmrNotifyChanges.Enabled = false;
            notifyChanges();
        }

        private void notifyChanges()
        {
            // No prompt while the part length exceeds maxFragmentSize (half the length, rounded
            // up) or while another prompt is open.
            if (fragmentSize > maxFragmentSize || notificationOpen)
            {
                return;
            }
            notificationOpen = true;
            // Invoke returns once the lambda reaches its first await, which is after the modal
            // message box has been answered. notificationOpen is therefore cleared after the
            // reply, while a chosen refresh may still be running.
            Application.Current?.Dispatcher?.Invoke(async () =>
            {
                if (System.Windows.MessageBox.Show(Application.Current.MainWindow, Properties.Resources.ParametersChangedDoYouWantToRefresh, "", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    await processFragments();
                    Mouse.OverrideCursor = null;
                }
            });

            notificationOpen = false;
        }

        private async Task loadFile(string file)
        {
            // The old timer is removed before recalculating, so changes made while loading do not
            // prompt; resetTimerToNotifyChanges ignores a null timer.
            tmrNotifyChanges?.Dispose();
            tmrNotifyChanges = null;
            var converter = new VideoConverter();
            workingFileEx = await converter.getVideoInformation(file);
            try
            {
                if (workingFileEx.length.TotalSeconds > 0)
                {
                    // Caps part length at half the media length, rounded up: 125 s gives 63. A
                    // null probe result throws here, the exception is swallowed and the previous
                    // cap stays.
                    maxFragmentSize = Math.Ceiling(workingFileEx.length.TotalSeconds / 2.0);
                }
            }
            catch (Exception ex)
            {
            }
            // Output defaults to the source file's folder each time a file is loaded.
            defaultSavePath = workingFile.DirectoryName;
            await processFragments();
            // A new System.Timers.Timer starts disabled, so only later edits, through
            // resetTimerToNotifyChanges, start the countdown.
            tmrNotifyChanges = new System.Timers.Timer(800);
            tmrNotifyChanges.Elapsed += TmrNotifyChanges_Elapsed;
        }

        /// <summary>
        /// The run button is re-evaluated only when the list holds more than one part.
        /// </summary>
        private void FragmentList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (fragmentList.Count > 1)
            {
                runConverter.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Part i starts at i × fragmentSize and ends one second before the next part starts. The
        /// last part also gets the remainder of the length divided by the count, plus that missing
        /// second. With 100 s and 3 parts: size 33, remainder 1, parts 0–32, 33–65 and 66–100, the
        /// last one 34 s long.
        /// </summary>
        private async Task processFragments()
        {
            if (workingFileEx != null)
            {
                double fragmentRemainder = workingFileEx.length.TotalSeconds % fragmentsNumber;
                calculateFragmentSize();
                fragmentList.Clear();
                for (int i = 0; i < fragmentsNumber; i++)
                {
                    VideoAudioRange range = new VideoAudioRange();
                    range.from = i * fragmentSize;
                    range.to = ((i + 1) * fragmentSize) - 1;
                    range.length = fragmentSize;
                    range.id = i + 1;

                    if ((i + 1) == fragmentsNumber)
                    {
                        range.to = range.to + fragmentRemainder;
                        range.to = range.to + 1;
                        range.length = range.length + fragmentRemainder;
                    }

                    if (workingFileEx.videoTrackCount >= 1)
                    {
                        // The 160×90 preview is taken one second into the part, not at its first
                        // frame. A null image leaves the thumbnail unset.
                        using var thumbImage = await VideoConverter.GetThumbnailInternal(workingFile.FullName, 160, 90, range.from + 1, "");
                        if (thumbImage != null)
                        {
                            try
                            {
                                // The image is copied through a BMP stream and decoded with
                                // OnLoad, so the stream can be disposed at once; freezing lets the
                                // frame be used off the thread that made it.
                                using var bitmap = new System.Drawing.Bitmap(thumbImage);
                                using MemoryStream thumbmemoryStream = StreamManager.GetStream();
                                bitmap.Save(thumbmemoryStream, ImageFormat.Bmp);
                                thumbmemoryStream.Seek(0, SeekOrigin.Begin);

                                BitmapFrame frame = BitmapDecoder.Create(thumbmemoryStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                                range.thumbnail = frame;
                                if (range.thumbnail.CanFreeze)
                                {
                                    range.thumbnail.Freeze();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A decoding failure falls back to the packaged audio-file icon.
                                range.thumbnail = getDefaultBitmap();
                            }
                        }
                    }
                    else
                    {
                        // Files with no video track get the packaged audio-file icon.
                        range.thumbnail = getDefaultBitmap();
                    }

                    fragmentList.Add(range);
                }
            }
        }

        /// <summary>
        /// Decoded from the application's pack resource on each call, with OnLoad, so the returned
        /// frame already holds all its pixels.
        /// </summary>
        private BitmapFrame getDefaultBitmap()
        {
            return BitmapDecoder.Create(new Uri("pack://application:,,,/aTubeCatcher;component/Assets/images/audiofile.png"), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        }

        private void calculateFragmentsNumber()
        {
            if (workingFileEx == null)
            {
                return;
            }
            try
            {
                if (workingFileEx?.length is not null && workingFileEx?.length.TotalSeconds > 0)
                {
                    double newCount = Math.Floor(workingFileEx.length.TotalSeconds / fragmentSize);
                    if (newCount != fragmentsNumber)
                    {
                        fragmentsNumber = newCount;
                        resetTimerToNotifyChanges();
                        refreshItems.RaiseCanExecuteChanged();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Turning Enabled off and on restarts the full 800 ms countdown, so quick successive edits
        /// delay the prompt until they stop.
        /// </summary>
        private void resetTimerToNotifyChanges()
        {
            if (tmrNotifyChanges == null)
            {
                return;
            }
            tmrNotifyChanges.Enabled = false;
            tmrNotifyChanges.Enabled = true;
        }

        private void calculateFragmentSize()
        {
            if (workingFileEx == null)
            {
                return;
            }
            try
            {
                if (workingFileEx?.length is not null && workingFileEx?.length.TotalSeconds > 0)
                {
                    // Example: 100 s and 3 parts gives Math.Floor(33.33)=33. Assigning
                    // fragmentSize then calls calculateFragmentsNumber, which finds
                    // Math.Floor(100/33)=3 and stops.
                    double newSize = Math.Floor(workingFileEx.length.TotalSeconds / fragmentsNumber);
                    if (newSize != fragmentSize)
                    {
                        fragmentSize = newSize;
                        resetTimerToNotifyChanges();
                        refreshItems.RaiseCanExecuteChanged();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private List<VideoConverterTask> getVideoConverterTask()
        {
            if (workingFile == null)
            {
                return null;
            }
            if (!workingFile.Exists)
            {
                return null;
            }

            List<VideoConverterTask> result = new List<VideoConverterTask>();
            foreach (VideoAudioRange fragment in fragmentList)
            {
                var task = new VideoConverterTask();
                task.inputFilesEx = new List<MyLibraryItem> { new MyLibraryItem() };
                task.inputFilesEx[0].localFilePath = workingFile.FullName;
                task.inputFilesEx[0].seekStart = fragment.from;
                task.outputFileLength = fragment.length;
                // Output names put the part id between underscores. Part 2 of clip.mp4 becomes
                // clip_2_.mp4 in defaultSavePath, or clip_2_.mkv when transcoding with
                // outputFormat "mkv"; getUniqueFileName decides the final name.
                task.outputFile = StorageManager.getUniqueFileName(Path.Combine(defaultSavePath, Path.GetFileNameWithoutExtension(workingFile.FullName) + $"_{fragment.id}_" + (transcode ? "." + outputFormat : workingFile.Extension)));
                task.mediaPreview = fragment.thumbnail;
                task.status = VideoConverterTask.VideoConverterStatus.waiting;
                // Without transcoding, the source extension is used in upper case without its dot,
                // for example MP4.
                task.outputFileExtension = transcode ? outputFormat : workingFile.Extension.ToUpper().Replace(".", "");
                // Without transcoding, the streams are copied as they are with -codec copy; with
                // transcoding, the part is re-encoded with -crf 22.
                task.conversionArguments = " " + (transcode ? " -crf 22 " : " -codec copy -reset_timestamps 1 ") + " ";
                result.Add(task);
            }

            return result;
        }

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return (args) => PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// True only with a loaded file of positive length, at least 1 s per part and more than one
        /// part.
        /// </summary>
        private bool hasValidValues(object x)
        {
            if (workingFileEx == null)
            {
                return false;
            }
            else if (workingFileEx.length == null)
            {
                return false;
            }
            else if (fragmentSize >= 1 && fragmentsNumber > 1 && workingFileEx.length.TotalSeconds > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

}
