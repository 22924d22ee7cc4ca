using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dragablz;
using Egorozh.ColorPicker.Dialog;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using aTubeCatcher.Properties;
namespace aTubeCatcher
{
    /// <summary>
    /// Class ReplaceChromaKeyViewModel.
    /// Implements the <see cref="System.ComponentModel.INotifyPropertyChanged" />
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    internal class ReplaceChromaKeyViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The video file extensions
        /// </summary>
        private const string _videoExtensions = "*.mp4;*.flv;*.mov;*.mpg;*.wmv;*.webm;*.ts;*.avi;*.mkv;*.mov;*.3gp;*.3g2;*.f4v;*.avi;*.asf;*.vob";

        /// <summary>
        /// The image file extensions
        /// </summary>
        private const string _imageExtensions = "*.jpg;*.jfif;*.wmf;*.jpeg;*.png;*.svg;*.webp;*.bmp;*.img;*.jif;*.jfi;*.gif;*.jpe;*.tiff;*.ppm";

        private MyLibraryItem workingFileEx;
        private System.Drawing.Image unmodifiedImage;
        /// <summary>
        /// The blend
        /// </summary>
        private double _blend;

        /// <summary>
        /// The tolerance
        /// </summary>
        private double _tolerance;

        /// <summary>
        /// The output extension
        /// </summary>
        private string _outputExtension;

        /// <summary>
        /// The default save path
        /// </summary>
        private string _defaultSavePath;

        /// <summary>
        /// The working file
        /// </summary>
        private FileInfo _workingFile;
        /// <summary>
        /// The working replace file
        /// </summary>
        private FileInfo _workingReplaceFile;
        /// <summary>
        /// The start position
        /// </summary>
        private double _startPosition;
        /// <summary>
        /// The start time text
        /// </summary>
        private TimeSpan _startTimeText;
        /// <summary>
        /// The end time text
        /// </summary>
        private TimeSpan _endTimeText;
        /// <summary>
        /// The replace with image
        /// </summary>
        private System.Windows.Media.ImageSource _replaceWithImage;
        /// <summary>
        /// The colorkey
        /// </summary>
        private System.Windows.Media.Color _Colorkey;
        /// <summary>
        /// The colorbrush
        /// </summary>
        private SolidColorBrush _Colorbrush;

        /// <summary>
        /// Gets or sets the colorbrush.
        /// </summary>
        /// <value>
        /// The colorbrush.
        /// </value>
        public SolidColorBrush Colorbrush
        {
            get => _Colorbrush;
            set => this.MutateVerbose(ref _Colorbrush, value, RaisePropertyChanged());
        }

        /// <summary>
        /// The start image
        /// </summary>
        private System.Windows.Media.ImageSource _startImage;

        /// <summary>
        /// The working fileduration
        /// </summary>
        private TimeSpan _workingFileduration;

        /// <summary>
        /// The output format
        /// </summary>
        private string _outputFormat;

        /// <summary>
        /// The transcode
        /// </summary>
        private bool _transcode;

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Gets or sets the blend.
        /// </summary>
        /// <value>
        /// The blend.
        /// </value>
        public double blend
        {
            get { return _blend; }
            // Every change to a preview setting restarts the 500 ms timer. The preview is
            // therefore rendered only after the user has paused, not on every slider tick.
            set { this.MutateVerbose(ref _blend, value, RaisePropertyChanged()); this.resetTimer(); }
        }
        /// <summary>
        /// Gets or sets the tolerance.
        /// </summary>
        /// <value>
        /// The tolerance.
        /// </value>
        public double tolerance
        {
            get { return _tolerance; }
            set { this.MutateVerbose(ref _tolerance, value, RaisePropertyChanged()); this.resetTimer(); }
        }
        /// <summary>
        /// Gets or sets the output extension.
        /// </summary>
        /// <value>
        /// The output extension.
        /// </value>
        public string outputExtension
        {
            get { return _outputExtension; }
            set { this.MutateVerbose(ref _outputExtension, value, RaisePropertyChanged()); }
        }
        /// <summary>
        /// Gets or sets the default save path.
        /// </summary>
        /// <value>
        /// The default save path.
        /// </value>
        public string defaultSavePath
        {
            get { return _defaultSavePath; }
            set { this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// Gets or sets the working file.
        /// </summary>
        /// <value>
        /// The working file.
        /// </value>
        public FileInfo workingFile
        {
            get { return _workingFile; }
            set { this.MutateVerbose(ref _workingFile, value, RaisePropertyChanged()); }
        }
        /// <summary>
        /// Gets or sets the working replace file.
        /// </summary>
        /// <value>
        /// The working replace file.
        /// </value>
        public FileInfo workingReplaceFile
        {
            get { return _workingReplaceFile; }
            set { this.MutateVerbose(ref _workingReplaceFile, value, RaisePropertyChanged()); }
        }
        /// <summary>
        /// Gets or sets the start position.
        /// </summary>
        /// <value>
        /// The start position.
        /// </value>
        public double startPosition
        {
            get { return _startPosition; }
            // The slider value is converted to whole seconds for the time label, so 12.6 shows as
            // 00:00:13.
            set { this.MutateVerbose(ref _startPosition, value, RaisePropertyChanged()); this.startTimeText = new TimeSpan(0, 0, Convert.ToInt32(value)); this.resetTimer(); }
        }
        /// <summary>
        /// Gets or sets the start time text.
        /// </summary>
        /// <value>
        /// The start time text.
        /// </value>
        public TimeSpan startTimeText
        {
            get { return _startTimeText; }
            set { this.MutateVerbose(ref _startTimeText, value, RaisePropertyChanged()); }
        }
        /// <summary>
        /// Gets or sets the end time text.
        /// </summary>
        /// <value>
        /// The end time text.
        /// </value>
        public TimeSpan endTimeText
        {
            get { return _endTimeText; }
            set { this.MutateVerbose(ref _endTimeText, value, RaisePropertyChanged()); }
        }

        /// <summary>
        /// Gets or sets the run converter.
        /// </summary>
        /// <value>
        /// The run converter.
        /// </value>
        public RelayCommand runConverter { get; set; }

        /// <summary>
        /// Gets or sets the replace with image.
        /// </summary>
        /// <value>
        /// The replace with image.
        /// </value>
        public System.Windows.Media.ImageSource replaceWithImage
        {
            get => _replaceWithImage;
            set => this.MutateVerbose(ref _replaceWithImage, value, RaisePropertyChanged());
        }

        /// <summary>
        /// Gets or sets the select color.
        /// </summary>
        /// <value>
        /// The select color.
        /// </value>
        public RelayCommand selectColor { get; set; }
        /// <summary>
        /// Gets or sets the colorkey.
        /// </summary>
        /// <value>
        /// The colorkey.
        /// </value>
        public System.Windows.Media.Color Colorkey
        {
            get => _Colorkey;
            set
            {
                this.MutateVerbose(ref _Colorkey, value, RaisePropertyChanged());
                Colorbrush = new SolidColorBrush(value);
                this.resetTimer();
            }
        }

        /// <summary>
        /// Gets or sets the start image.
        /// </summary>
        /// <value>
        /// The start image.
        /// </value>
        public System.Windows.Media.ImageSource startImage
        {
            get => _startImage;
            set => this.MutateVerbose(ref _startImage, value, RaisePropertyChanged());
        }
        /// <summary>
        /// Gets or sets the duration of the working file.
        /// </summary>
        /// <value>
        /// The duration of the working file.
        /// </value>
        public TimeSpan workingFileduration
        {
            get => _workingFileduration;
            set => this.MutateVerbose(ref _workingFileduration, value, RaisePropertyChanged());
        }

        /// <summary>
        /// Gets or sets the select file.
        /// </summary>
        /// <value>
        /// The select file.
        /// </value>
        public RelayCommand selectFile { get; set; }
        /// <summary>
        /// Gets or sets the select replace file.
        /// </summary>
        /// <value>
        /// The select replace file.
        /// </value>
        public RelayCommand selectReplaceFile { get; set; }

        /// <summary>
        /// Gets or sets the output format.
        /// </summary>
        /// <value>
        /// The output format.
        /// </value>
        public string outputFormat
        {
            get => _outputFormat;
            set => this.MutateVerbose(ref _outputFormat, value, RaisePropertyChanged());
        }

        /// <summary>
        /// Gets or sets a value indicating whether to transcode.
        /// </summary>
        /// <value>
        ///   <c>true</c> if transcode; otherwise, <c>false</c>.
        /// </value>
        public bool transcode
        {
            get => _transcode;
            set => this.MutateVerbose(ref _transcode, value, RaisePropertyChanged());
        }
        /// <summary>
        /// Gets or sets the show change folder dialog.
        /// </summary>
        /// <value>
        /// The show change folder dialog.
        /// </value>
        public RelayCommand showChangeFolderDialog { get; set; }
        /// <summary>
        /// The start position timer
        /// </summary>
        private System.Timers.Timer startPosTimer = new(500);

        /// <summary>
        /// Initializes a new instance of the <see cref="ReplaceChromaKeyViewModel"/> class.
        /// </summary>
        public ReplaceChromaKeyViewModel()
        {
            // The defaults are set through the properties. Each setter also restarts the preview
            // timer, which has no effect here because no file has been chosen yet.
            Colorkey = System.Windows.Media.Color.FromRgb(2, 215, 0);
            blend = 0.2;
            tolerance = 0.3;
            startPosTimer.Elapsed += StartPosTimer_Elapsed;
            defaultSavePath = Settings.Default.MyLibraryPath;

            showChangeFolderDialog = new RelayCommand((x) =>
            {
                var folderSelect = StorageManager.Open_SelectFolderDialog(defaultSavePath);
                if (!string.IsNullOrEmpty(folderSelect))
                {
                    defaultSavePath = folderSelect;
                }
            }, null);


            this.selectColor = new RelayCommand(_ =>
            {
                try
                {
                    var colorPicker = new ColorPickerDialog
                    {
                        Owner = null,
                        Color = Colorkey,
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255))
                    };

                    if (colorPicker.ShowDialog() == true)
                    {
                        Colorkey = colorPicker.Color;
                    }
                }
                catch (Exception)
                {
                }
            },
            null);

            selectReplaceFile = new RelayCommand(async (x) =>
            {
                try
                {
                    OpenFileDialog openFileDialog = new OpenFileDialog
                    {
                        Multiselect = false,
                        Filter = $"{Properties.Resources.ImageAndVideoFiles} ({_videoExtensions};{_imageExtensions})|{_videoExtensions};{_imageExtensions}|{Properties.Resources.AllFiles} (*.*)|*.*",
                        CheckFileExists = true
                    };
                    if ((bool)openFileDialog.ShowDialog() & File.Exists(openFileDialog.FileName))
                    {
                        workingReplaceFile = new System.IO.FileInfo(openFileDialog.FileName);
                        // If loading throws, the catch resets the cursor and the command state
                        // as well and shows the error.
                        Mouse.OverrideCursor = Cursors.Wait;
                        await loadReplaceWithFile();
                        await processPreview();
                        // The convert command can run only once both files are set, so its enabled
                        // state is refreshed here.
                        runConverter.RaiseCanExecuteChanged();
                        Mouse.OverrideCursor = null;
                    }
                }
                catch (Exception ex)
                {
                    runConverter.RaiseCanExecuteChanged();
                    Mouse.OverrideCursor = null;
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }, (x) => this.workingFile != null);

            selectFile = new RelayCommand((x) =>
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Multiselect = false,
                    Filter = $"{Properties.Resources.VideoFiles} ({_videoExtensions})|{_videoExtensions}|{Properties.Resources.AllFiles} (*.*)|*.*",
                    CheckFileExists = true
                };
                if ((bool)openFileDialog.ShowDialog() & File.Exists(openFileDialog.FileName))
                {
                    startPosTimer.Enabled = false;
                    workingFile = new System.IO.FileInfo(openFileDialog.FileName);
                    Mouse.OverrideCursor = Cursors.Wait;
                    // Loading is started without being awaited, so the cursor resets at once and
                    // the duration appears later. The timer is disabled beforehand so no preview
                    // starts for the previous file.
                    loadFile(workingFile.FullName).ConfigureAwait(false);
                    Mouse.OverrideCursor = null;
                }
            }, (x) => true);


            this.runConverter = new RelayCommand((x) =>
            {
                var tasksToAdd = getVideoConverterTask();
                // The task list is returned as the dialog result, so the code that opened the
                // dialog receives and queues it. A null result means the working file is missing.
                DialogHost.CloseDialogCommand.Execute(tasksToAdd, null);
            }, (x) => this.workingFile != null && this.workingReplaceFile != null && this.workingFileEx != null);
        }

        /// <summary>
        /// Loads the file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>Task.</returns>
        private async Task loadFile(string file)
        {
            VideoConverter vc = new VideoConverter();
            // Until the new file's information is read, the convert command stays disabled.
            workingFileEx = null;
            workingFileEx = await vc.getVideoInformation(file);
            workingFileduration = workingFileEx.length;
            // Output goes by default to the folder of the source video, replacing the library path
            // set in the constructor.
            defaultSavePath = workingFile.DirectoryName;
            startPosition = 0;
            runConverter.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Loads the with file.
        /// </summary>
        /// <returns>Task.</returns>
        private async Task loadReplaceWithFile()
        {
            if (workingReplaceFile == null)
            {
                return;
            }
            try
            {
                System.Drawing.Image prev = await new VideoConverter().getThumbNailFromVideo(this.workingReplaceFile.FullName, "160x90", 0, "", true);
                // GetTempFileName creates an empty .tmp file. Changing the extension gives a
                // different path, so the .tmp file itself is deleted with the .jpg below.
                string tmpThumb = Path.ChangeExtension(Path.GetTempFileName(), ".jpg");
                prev.Save(tmpThumb);
                // Read all the bytes out of the photo we just created
                var bytes = File.ReadAllBytes(tmpThumb);
                // Create a MemoryStream of those bytes
                var ms = new MemoryStream(bytes);
                // Use that stream to create the image
                replaceWithImage = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                // Freezing lets the image be shared across threads. OnLoad reads the whole stream
                // at once, so the temporary file can be deleted afterwards.
                replaceWithImage.Freeze();
                if (File.Exists(tmpThumb))
                {
                    File.Delete(tmpThumb);
                }
                File.Delete(Path.ChangeExtension(tmpThumb, ".tmp"));
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Processes the preview.
        /// </summary>
        /// <returns>Task.</returns>
        private async Task processPreview()
        {
            if (this.workingFile != null)
            {
                System.Drawing.Image prev = await new VideoConverter().getThumbNailFromVideo(this.workingFile.FullName, "400x225", startPosition, "", false);

                if (workingReplaceFile != null)
                {
                    string tmpOutputFile = Path.ChangeExtension(Path.GetTempFileName(), ".jpg");
                    string inputBackgroundImage = Path.ChangeExtension(Path.GetTempFileName(), ".jpg");
                    prev.Save(inputBackgroundImage);
                    // The key colour is written as six hex digits, RR GG BB, so the colour picked
                    // as (2, 215, 0) becomes 0x02D700. Alpha is not passed to the filter.
                    string ffmpegarg = $" -i \"{inputBackgroundImage}\" -i \"{workingReplaceFile.FullName}\" " +
                       $"-filter_complex \"[1:v][0:v]scale2ref[1v][0v];[0v]" +
                    $"colorkey=0x{Colorkey.R.ToString("X2") + Colorkey.G.ToString("X2") + Colorkey.B.ToString("X2")}:{Math.Round(tolerance, 2).ToString("f", CultureInfo.GetCultureInfo("en"))}:{Math.Round(blend, 2).ToString("f", CultureInfo.GetCultureInfo("en"))}" +
                    $"[ckout];" +
                    $"[1v][ckout]overlay" +
                    $"[out]\" -vframes 1 -map \"[out]\"  ";
                    ffmpegarg += $"-y \"{tmpOutputFile}\"";
                    await new VideoConverter().executeFFMPEG(ffmpegarg, false);
                    try
                    {
                        // The event comes from a timer thread, so the image is created on the UI
                        // thread. Freezing it keeps it usable across threads.
                        Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            this.startImage = BitmapDecoder.Create(new MemoryStream(File.ReadAllBytes(tmpOutputFile)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                            this.startImage.Freeze();
                        });
                    }
                    catch (Exception ex)
                    {
                    }

                    // Temporary frame files are deleted after each preview, together with the
                    // empty .tmp files GetTempFileName made for their names, so repeated previews
                    // do not leave files behind.
                    if (File.Exists(tmpOutputFile))
                    {
                        File.Delete(tmpOutputFile);
                    }
                    if (File.Exists(inputBackgroundImage))
                    {
                        File.Delete(inputBackgroundImage);
                    }
                    File.Delete(Path.ChangeExtension(tmpOutputFile, ".tmp"));
                    File.Delete(Path.ChangeExtension(inputBackgroundImage, ".tmp"));
                }
                else
                {
                    // With no replacement chosen, the unmodified frame is shown as it is.
                    MemoryStream ms = new MemoryStream();
                    prev.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Seek(0, SeekOrigin.Begin);
                    try
                    {
                        Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            this.startImage = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                            this.startImage.Freeze();
                        });
                    }
                    catch (Exception ex)
                    {
                    }
                }

            }
        }

        private void resetTimer()
        {
            if (startPosTimer != null)
            {
                // Turning the timer off and back on restarts its full interval instead of keeping
                // the old countdown.
                startPosTimer.Enabled = false;
                startPosTimer.Enabled = true;
            }
        }
        /// <summary>
        /// Starts the position timer elapsed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        private void StartPosTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped first so it fires only once per pause. The preview runs on a
            // timer thread and is not awaited, so exceptions from it are not observed here.
            startPosTimer.Enabled = false;
            processPreview().ConfigureAwait(false);
        }
        /// <summary>
        /// Sets the start thumbnail.
        /// </summary>
        /// <returns>Task.</returns>
        private async Task setStartThumbnail()
        {
            if (this.workingFile != null && this.workingFile.Exists)
            {
                unmodifiedImage = await new VideoConverter().getThumbNailFromVideo(this.workingFile.FullName, "400x225", startPosition, "", false);
                if (unmodifiedImage != null)
                {
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        this.startImage = ImageToBitmapImage(unmodifiedImage);
                    });
                }
            }
        }
        /// <summary>
        /// Images to bitmap image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>BitmapImage.</returns>
        private System.Windows.Media.Imaging.BitmapImage ImageToBitmapImage(System.Drawing.Image image)
        {
            using (var memory = new MemoryStream())
            {
                image.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Seek(0, SeekOrigin.Begin);

                var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad reads the data completely in EndInit, so disposing the stream afterwards
                // leaves the bitmap intact.
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memory;
                bitmapImage.EndInit();

                return bitmapImage;
            }
        }
        /// <summary>
        /// Gets the video converter task.
        /// </summary>
        /// <returns>List&lt;VideoConverterTask&gt;.</returns>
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
            VideoConverterTask task = new VideoConverterTask();

            int i = 0;
            var maps = "";
            var audioFilters = "";
            // Each audio track of the working file is copied through the filter graph under its
            // own label, so a file with 2 tracks gives [a0] and [a1], each mapped to the output.
            // With no tracks, no audio is mapped.
            while (i < workingFileEx.audioTrackCount)
            {
                audioFilters += $";[0:a:{i}]acopy[a{i}]";
                maps += $" -map \"[a{i}]\" ";
                i++;
            }

            string setDar = string.IsNullOrEmpty(workingFileEx.DAR) ? "" : $"setdar={workingFileEx.DAR.Replace(":", "/")}";
            string setSar = string.IsNullOrEmpty(workingFileEx.SAR) ? "" : $"setsar={workingFileEx.SAR.Replace(":", "/")}";
            string aspectFix = setDar;
            if (!string.IsNullOrEmpty(aspectFix))
            {
                aspectFix += ",";
            }
            aspectFix += setSar;


            // Still images get "-loop 1" so the replacement lasts as long as the video. The
            // extension test is a substring search over the pattern list, so "png" or "jp" would
            // also match.
            string ffmpegarg = $"{(_imageExtensions.Contains(Path.GetExtension(workingReplaceFile.FullName).ToLower()) ? " -loop 1" : "")} -i \"{workingReplaceFile.FullName}\" " +
            $"-filter_complex \"[1:v][0:v]scale2ref[1v][0v];{(string.IsNullOrEmpty(aspectFix) ? "" : $"[1v]{aspectFix}[1vv];")}[0v]setpts=PTS-STARTPTS[00v];[00v]" +
            $"colorkey=0x{Colorkey.R.ToString("X2") + Colorkey.G.ToString("X2") + Colorkey.B.ToString("X2")}:{Math.Round(tolerance, 2).ToString("f", CultureInfo.GetCultureInfo("en"))}:{Math.Round(blend, 2).ToString("f", CultureInfo.GetCultureInfo("en"))}" +
            $"[ckout];" +
            $"[{(string.IsNullOrEmpty(aspectFix) ? "1v" : "1vv")}]setpts=PTS-STARTPTS[11v];[11v][ckout]overlay=eof_action=endall" +
            $"[out]{audioFilters}\" -map \"[out]\" {maps} -crf 22 ";
            task.inputFilesEx = new List<MyLibraryItem>();
            task.inputFilesEx.Add(new MyLibraryItem());
            task.inputFilesEx[0].localFilePath = workingFile.FullName;

            task.outputFileExtension = outputExtension;
            task.mediaPreview = startImage;
            task.conversionArguments = ffmpegarg;
            // A unique name is requested in the chosen folder, so repeated jobs do not overwrite
            // earlier results.
            task.outputFile = StorageManager.getUniqueFileName(Path.Combine(defaultSavePath, "My Chromakey Replacement." + outputExtension.ToLower()));
            task.status = VideoConverterTask.VideoConverterStatus.waiting;

            return new List<VideoConverterTask>() { task };
        }

        /// <summary>
        /// Raises the property changed.
        /// </summary>
        /// <returns>Action&lt;PropertyChangedEventArgs&gt;.</returns>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            // A fresh delegate is returned on each call so MutateVerbose can raise the event with
            // this view model as sender.
            return args => this.PropertyChanged?.Invoke(this, args);
        }
    }
}
