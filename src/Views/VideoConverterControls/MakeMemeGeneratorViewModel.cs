/*
 * Backs a dialog that cuts one clip from a video and burns upper-cased top and bottom caption text
 * into it for export. The file comes from the selectFile parameter or an open dialog, and loadFile
 * reads its duration and resets the start. Changes to startPosition, topText or bottomText restart
 * a 500 ms timer, so a captioned preview frame is rendered only once edits pause.
 * getEncoderDrawTextParameters feeds both that preview and the final ffmpeg arguments, so both use
 * the same scale and drawtext filter. runConverter builds a single VideoConverterTask and passes
 * it to DialogHost.CloseDialogCommand.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace aTubeCatcher.Views.VideoConverterControls
{
    internal class MakeMemeGeneratorViewModel : INotifyPropertyChanged
    {
        #region Private Member

        /// <summary>
        /// Frame last returned by VideoConverter.GetThumbnailInternal for the preview; it is
        /// converted into startImage on the UI thread.
        /// </summary>
        private Image unmodifiedImage = null;

        private FileInfo _workingFile;
        private double _startPosition;
        private double _endPosition;
        private TimeSpan _startTimeText;
        private TimeSpan _endTimeText;
        private TimeSpan _workingFileduration;
        private System.Windows.Media.ImageSource _startImage;
        private System.Windows.Media.ImageSource _endImage;
        private string _topText;
        private string _bottomText;
        private string _defaultSavePath;
        #endregion

        #region Public Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Public Events

        #region Public Properties

        public FileInfo workingFile { get => _workingFile; set => this.MutateVerbose(ref _workingFile, value, RaisePropertyChanged()); }

        /// <summary>
        /// Clip start in seconds; it is also the seek offset and the base of maxLength in the
        /// exported task.
        /// </summary>
        public double startPosition
        {
            get => _startPosition;

            set
            {
                // The setters treat MutateVerbose's result as "value changed", so the time text
                // and the timer below react only to a real change.
                if (this.MutateVerbose(ref _startPosition, value, RaisePropertyChanged()))
                {
                    // Convert.ToInt32 rounds to the nearest second, with halves going to the even
                    // number: 12.7 gives 00:00:13, while 2.5 gives 00:00:02.
                    startTimeText = new TimeSpan(0, 0, Convert.ToInt32(value));

                    // Turning the timer off and on restarts its 500 ms countdown, so a slider drag
                    // renders one preview after movement stops rather than one per step.
                    startPosTimer.Enabled = false;

                    startPosTimer.Enabled = true;
                }
            }
        }

        public double endPosition
        {
            get => _endPosition;
            set
            {
                if (this.MutateVerbose(ref _endPosition, value, RaisePropertyChanged()))
                {
                    // Uses the same rounding as the start, but the end does not restart any timer,
                    // so moving it does not refresh the preview.
                    endTimeText = new TimeSpan(0, 0, Convert.ToInt32(value));
                }
            }
        }

        public TimeSpan startTimeText { get => _startTimeText; set => this.MutateVerbose(ref _startTimeText, value, RaisePropertyChanged()); }
        public TimeSpan endTimeText { get => _endTimeText; set => this.MutateVerbose(ref _endTimeText, value, RaisePropertyChanged()); }
        public TimeSpan workingFileduration { get => _workingFileduration; set => this.MutateVerbose(ref _workingFileduration, value, RaisePropertyChanged()); }
        public RelayCommand cancelAndClose { get; set; }
        public RelayCommand runConverter { get; set; }
      
        public System.Windows.Media.ImageSource startImage { get => _startImage; set => this.MutateVerbose(ref _startImage, value, RaisePropertyChanged()); }

        public System.Windows.Media.ImageSource endImage { get => _endImage; set => this.MutateVerbose(ref _endImage, value, RaisePropertyChanged()); }

        public RelayCommand selectFile { get; set; }
        public string topText
        {
            get => _topText; set
            {
                if (this.MutateVerbose(ref _topText, value, RaisePropertyChanged()))
                {
                    // Caption edits restart the start-preview timer because the preview frame is
                    // rendered with the captions drawn onto it.
                    startPosTimer.Enabled = false;

                    startPosTimer.Enabled = true;
                }
            }
        }
        /// <summary>
        /// Compared in lower case to choose the GIF and JPG extras, and used as the extension of
        /// the output name.
        /// </summary>
        public string outputExtension { get; set; }

        public string bottomText
        {
            get => _bottomText; set
            {
                if (this.MutateVerbose(ref _bottomText, value, RaisePropertyChanged()))
                {
                    startPosTimer.Enabled = false;

                    startPosTimer.Enabled = true;
                }
            }
        }
        public string defaultSavePath { get => _defaultSavePath; set => this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged()); }

        public RelayCommand showChangeFolderDialog { get; set; }

        #endregion

        #region Private Member

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, and AutoReset stays at its default of true,
        /// so each handler switches its timer off to fire once per restart.
        /// </summary>
        private Timer startPosTimer = new Timer(500);
        private Timer stopPosTimer = new Timer(500);

        #endregion

        #region Public Constructors

        public MakeMemeGeneratorViewModel()
        {
            // The default clip spans 0 to 3 seconds until a file is loaded; the setter also fills
            // endTimeText.
            endPosition = 3;

            showChangeFolderDialog = new RelayCommand(x =>
           {
               var folder = StorageManager.Open_SelectFolderDialog(defaultSavePath);
               if (!string.IsNullOrEmpty(folder))
               {
                   defaultSavePath = folder;
               }
           }, null);
            startPosTimer.Elapsed += StartPosTimer_Elapsed;
            stopPosTimer.Elapsed += StopPosTimer_Elapsed;

            selectFile = new RelayCommand(x =>
            {
                string file = "";
                // A non-empty string parameter is taken as the path and skips the dialog; any
                // other parameter falls through to the dialog.
                if (x != null && x.GetType() == typeof(string))
                {
                    string f = (string)x;
                    if (!string.IsNullOrEmpty(f))
                    {
                        file = f;
                    }
                }

                if (string.IsNullOrEmpty(file))
                {
                    OpenFileDialog dialog = new()
                    {
                        Multiselect = false,
                        Filter = $"{Properties.Resources.VideoFiles} (*.mp4;*.flv;*.mov;*.mpg;*.wmv;*.webm;*.ts;*.avi;*.mkv;*.mov;*.3gp;*.3g2;*.f4v;*.avi;*.asf;*.vob)|*.mp4;*.flv;*.mov;*.mpg;*.wmv;*.webm;*.ts;*.avi;*.mkv;*.mov;*.3gp;*.3g2;*.f4v;*.avi;*.asf;*.vob|{Properties.Resources.AllFiles} (*.*)|*.*"
                    };

                    if (dialog.ShowDialog().GetValueOrDefault())
                    {
                        file = dialog.FileName;
                    }
                    else
                    {
                        // Cancelling the dialog leaves the current file and preview untouched.
                        return;
                    }
                }

                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    workingFile = new FileInfo(file);

                    // loadFile is started but not awaited, so the wait cursor is cleared as soon
                    // as loadFile reaches its first await.
                    loadFile(workingFile.FullName).ConfigureAwait(false);

                    Mouse.OverrideCursor = null;
                }


            }, x => true);

            runConverter = new RelayCommand(x =>
            {
                var taskList = getVideoConverterTask();



                DialogHost.CloseDialogCommand.Execute(taskList, null);
            }, x => (workingFileduration.TotalSeconds > 0));

            defaultSavePath = Properties.Settings.Default.MyLibraryPath;
        }

        private void StopPosTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            stopPosTimer.Enabled = false;
            setEndThumbnail().ConfigureAwait(false);
        }

        private void StartPosTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            startPosTimer.Enabled = false;

            setStartThumbnail().ConfigureAwait(false);
        }

        #endregion Public Constructors

        #region Private Methods

        /// <summary>
        /// Returns null when there is no file or it no longer exists; otherwise it returns a
        /// one-item list. With topText "hi" and gif, the arguments are " -r 10 -filter_complex
        /// scale=400x224,drawtext=...,split[a][b];[a]palettegen[p];[b][p]paletteuse".
        /// </summary>
        private List<VideoConverterTask> getVideoConverterTask()
        {
            // Continues the filter graph: the stream is split in two, one copy builds a palette
            // and the other is mapped through it.
            string convertParamAdditionalGif = ",split[a][b];[a]palettegen[p];[b][p]paletteuse";
            string convertParamAdditionalJpg = " -vframes 1 ";

            string convertParamTopBottomText = getEncoderDrawTextParameters();

            if (workingFile == null)
            {
                return null;
            }

            if (!workingFile.Exists)
            {
                return null;
            }
            VideoConverterTask task = new()
            {
                inputFilesEx = new List<MyLibraryItem>
                    {
                    new MyLibraryItem
                    {
                        // maxLength is the length from seekStart, so it is end minus start.
                        localFilePath = workingFile.FullName,
                        maxLength = endPosition - startPosition,
                        seekStart = startPosition
                    }
                    },
                outputFileExtension = outputExtension,
                mediaPreview = startImage,
                conversionArguments = $" -r 10 ",
            };

            if (!string.IsNullOrEmpty(convertParamTopBottomText))
            {
                task.conversionArguments += convertParamTopBottomText;
                // The palette suffix starts with a comma and extends the -filter_complex chain, so
                // it is added only when caption text produced that chain.
                task.conversionArguments += (outputExtension.ToLower().Equals("gif") ? convertParamAdditionalGif : "");
            }

            // For JPG, only one frame is written, taken at seekStart.
            task.conversionArguments += (outputExtension.ToLower().Equals("jpg") ? convertParamAdditionalJpg : "");

            // The output name is "My Meme" with the lower-cased extension in defaultSavePath,
            // passed through StorageManager.getUniqueFileName.
            task.outputFile = StorageManager.getUniqueFileName(System.IO.Path.Combine(defaultSavePath, $"My Meme.{outputExtension.ToLower()}"));
            task.status = VideoConverterTask.VideoConverterStatus.waiting;

            return new List<VideoConverterTask>([task]);
        }

        private async Task loadFile(string file)
        {
            workingFileduration = await VideoConverter.getVideoDuration(file);
            startPosition = 0.0;
            // The setter restarts the preview only on a change, so it is started here too.
            startPosTimer.Enabled = true;
            // After a load, the save folder defaults to the source file's own folder, replacing
            // the library path.
            defaultSavePath = workingFile.DirectoryName;
        }

        /// <summary>
        /// Each listed character gets a backslash prefix and then the character itself: the double
        /// quote gets a single backslash, and the others share one longer backslash run. Every
        /// other character is copied unchanged.
        /// </summary>
        private string escapeString(string input)
        {
            StringBuilder output = new StringBuilder();
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                switch (c)
                {
                    case '\\':
                        output.Append("\\\\\\\\\\\\\\");
                        break;
                    case '\'':
                        output.Append("\\\\\\\\\\\\\\");
                        break;
                    case '"':
                        output.Append('\\');     // anything needing an escape gets a \ in front
                        break;
                    case '%':
                        output.Append("\\\\\\\\\\\\\\");
                        break;
                    case '[':
                        output.Append("\\\\\\\\\\\\\\");
                        break;
                    case ']':
                        output.Append("\\\\\\\\\\\\\\");
                        break;
                    case ':':
                    case ';':
                    case ',':
                        output.Append("\\\\\\\\\\\\\\");
                        break;
                }
                output.Append(c);
            }
            return output.ToString();
        }

        /// <summary>
        /// Returns an empty string when neither caption has text, which leaves both the preview and
        /// the export without any -filter_complex.
        /// </summary>
        private string getEncoderDrawTextParameters()
        {
            string videoFilterParms = "";
            string top = "";
            string bottom = "";

            if (topText != null)
            {
                if (topText.Length > 0)
                {
                    // The length check runs before Trim, so a caption of only spaces still adds a
                    // drawtext filter with empty text.
                    String topTextU = escapeString(topText.ToUpper().Trim());
                    // Centered horizontally 20 pixels from the top, with a font one tenth of the
                    // frame height and a black border 3 pixels wide.
                    top = "drawtext=fontcolor=white:fontsize=(h/10):fontfile=c\\\\\\:/windows/fonts/impact.ttf:text=\"" + topTextU + "\":x=(w-text_w)/2:y=20:borderw=3:bordercolor=black:line_spacing=1";
                }
            }

            if (bottomText != null)
            {
                if (bottomText.Length > 0)
                {
                    String bottomTextU = escapeString(bottomText.ToUpper().Trim());
                    // Placed 30 pixels above the bottom edge, measured from the text's own height.
                    bottom = "drawtext=fontcolor=white:fontsize=(h/10):fontfile=c\\\\\\:/windows/fonts/impact.ttf:text=\"" + bottomTextU + "\":x=(w-text_w)/2:y=(h-text_h)-30:borderw=3:bordercolor=black:line_spacing=1";
                }
            }

            if (top.Length > 0 || bottom.Length > 0)
            {
                // Scaling comes first, so h and w in drawtext refer to the 400x224 frame: a font
                // of 224/10, about 22 pixels. Both captions are joined with a comma.
                videoFilterParms = "-filter_complex scale=400x224," + top + (top.Length > 0 && bottom.Length > 0 ? "," : "") + bottom;
            }

            return videoFilterParms;
        }


        private async Task setStartThumbnail()
        {
            if (workingFile != null)
            {
                if ((workingFile).Exists)
                {
                    // The thumbnail is taken at startPosition with the current caption filter, at
                    // the same size that the filter scales to.
                    unmodifiedImage = await VideoConverter.GetThumbnailInternal(workingFile.FullName, 400, 224, startPosition, getEncoderDrawTextParameters());

                    if (unmodifiedImage != null)
                    {
                        // The BitmapImage must be created and assigned on the UI thread; when
                        // Application.Current is null, nothing is shown.
                        Application.Current?.Dispatcher?.Invoke(() =>
{
    startImage = ImageToBitmapImage(unmodifiedImage);
});
                    }
                }
            }
        }

        private async Task setEndThumbnail()
        {

        }

        /// <summary>
        /// Copies the image into a new Bitmap, writes it as BMP into a pooled stream, and rewinds
        /// that stream so BitmapImage reads it from the start.
        /// </summary>
        private BitmapImage ImageToBitmapImage(Image image)
        {
            using var stream = StreamManager.GetStream();
            using (var bitmap = new Bitmap(image)) bitmap.Save(stream, ImageFormat.Bmp);
            stream.Seek(0, SeekOrigin.Begin);
            var bitmapimage = new BitmapImage();
            bitmapimage.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the stream can be disposed by the
            // using when the method returns.
            bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapimage.StreamSource = stream;
            bitmapimage.EndInit();
            return bitmapimage;
        }

        /// <summary>
        /// Builds the callback that MutateVerbose invokes with the event args for a changed
        /// property.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => { PropertyChanged?.Invoke(this, args); };
        }
        #endregion
    }
}
