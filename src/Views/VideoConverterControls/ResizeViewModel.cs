/*
 * Drives a dialog that trims one media file between a start and an end second and can crop or
 * transcode it, producing a converter task. selectFile picks the file, then loadFile reads its
 * size and duration and resets the trim and crop values. Changing the start, the end or any crop
 * value restarts a 500 ms timer. When that timer elapses, its handler renders a preview thumbnail
 * and assigns it through the dispatcher. runConverter builds the task from the current values and
 * closes the dialog host with it.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace aTubeCatcher.Views.VideoConverterControls;

using static aTubeCatcher.Properties.Resources;

class ResizeViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Selected source file; null until selectFile finds an existing path, and while it is null the
    /// task builder returns null and the thumbnail methods do nothing.
    /// </summary>
    private FileInfo? _workingFile;

    public FileInfo? workingFile
    {
        get => _workingFile;
        set => this.MutateVerbose(ref _workingFile, value, RaisePropertyChanged());
    }

    private double _startPosition;

    public double startPosition
    {
        get => _startPosition;
        // Besides storing the seconds, the setter updates the shown time and restarts the start
        // timer, so a slider drag renders one thumbnail 500 ms after the last change.
        set
        {
            this.MutateVerbose(ref _startPosition, value, RaisePropertyChanged());
            // Convert.ToInt32 rounds to the nearest second with halves going to even: 12.6 gives
            // 00:00:13 and 12.5 gives 00:00:12.
            startTimeText = new TimeSpan(0, 0, System.Convert.ToInt32(value));
            // Disabling and re-enabling resets the countdown of a timer that is already running.
            startPosTimer.Enabled = false;
            startPosTimer.Enabled = true;
        }
    }

    private double _videoHeight;
    public double videoHeight
    {
        get => _videoHeight;
        set => this.MutateVerbose(ref _videoHeight, value, RaisePropertyChanged());
    }

    private double _videoWidth;
    public double videoWidth
    {
        get => _videoWidth;
        set => this.MutateVerbose(ref _videoWidth, value, RaisePropertyChanged());
    }
    private string? _outputFormat;
    public string? outputFormat
    {
        get => _outputFormat;
        set => this.MutateVerbose(ref _outputFormat, value, RaisePropertyChanged());
    }

    private bool _transcode;
    public bool transcode
    {
        get => _transcode;
        set => this.MutateVerbose(ref _transcode, value, RaisePropertyChanged());
    }


    private bool _showCropControls;

    public bool showCropControls
    {
        get => _showCropControls;
        // Toggling crop mode restarts both timers because getVideoCropArguments returns nothing
        // while it is off, so both previews must be redrawn.
        set
        {
            this.MutateVerbose(ref _showCropControls, value, RaisePropertyChanged());
            startPosTimer.Enabled = false;
            startPosTimer.Enabled = true;

            stopPosTimer.Enabled = false;
            stopPosTimer.Enabled = true;
        }
    }

    /// <summary>
    /// Upper bound for the horizontal crop controls; loadFile sets it to the width minus one and
    /// leaves it unchanged for videos two pixels wide or less.
    /// </summary>
    private int _maxHorizontalCrop;

    public int maxHorizontalCrop
    {
        get => _maxHorizontalCrop;
        set => this.MutateVerbose(ref _maxHorizontalCrop, value, RaisePropertyChanged());
    }

    private int _maxVerticalCrop;

    public int maxVerticalCrop
    {
        get => _maxVerticalCrop;
        set => this.MutateVerbose(ref _maxVerticalCrop, value, RaisePropertyChanged());
    }

    private int _leftCrop;
    public int leftCrop
    {
        get => _leftCrop;
        // Each crop edge restarts both timers because the same crop applies to the start and end
        // previews.
        set
        {
            this.MutateVerbose(ref _leftCrop, value, RaisePropertyChanged());
            startPosTimer.Enabled = false;
            startPosTimer.Enabled = true;

            stopPosTimer.Enabled = false;
            stopPosTimer.Enabled = true;
        }
    }

    private int _rightCrop;
    public int rightCrop
    {
        get => _rightCrop;
        set
        {
            this.MutateVerbose(ref _rightCrop, value, RaisePropertyChanged());
            startPosTimer.Enabled = false;
            startPosTimer.Enabled = true;

            stopPosTimer.Enabled = false;
            stopPosTimer.Enabled = true;
        }
    }

    private int _topCrop;
    public int topCrop
    {
        get => _topCrop;
        set
        {
            this.MutateVerbose(ref _topCrop, value, RaisePropertyChanged());
            startPosTimer.Enabled = false;
            startPosTimer.Enabled = true;

            stopPosTimer.Enabled = false;
            stopPosTimer.Enabled = true;
        }
    }

    private int _bottomCrop;
    public int bottomCrop
    {
        get => _bottomCrop;
        set
        {
            this.MutateVerbose(ref _bottomCrop, value, RaisePropertyChanged());
            startPosTimer.Enabled = false;
            startPosTimer.Enabled = true;

            stopPosTimer.Enabled = false;
            stopPosTimer.Enabled = true;
        }
    }

    private double _endPosition;

    public double endPosition
    {
        get => _endPosition;
        // Updates endTimeText with the same rounding as startPosition and restarts only the end
        // timer.
        set
        {
            this.MutateVerbose(ref _endPosition, value, RaisePropertyChanged());
            endTimeText = new TimeSpan(0, 0, System.Convert.ToInt32(value));
            stopPosTimer.Enabled = false;
            stopPosTimer.Enabled = true;
        }
    }

    private TimeSpan _startTimeText;

    public TimeSpan startTimeText
    {
        get => _startTimeText;
        set => this.MutateVerbose(ref _startTimeText, value, RaisePropertyChanged());
    }

    private TimeSpan _endTimeText;

    public TimeSpan endTimeText
    {
        get => _endTimeText;
        set => this.MutateVerbose(ref _endTimeText, value, RaisePropertyChanged());
    }

    private TimeSpan _workingFileduration;

    public TimeSpan workingFileduration
    {
        get => _workingFileduration;
        set => this.MutateVerbose(ref _workingFileduration, value, RaisePropertyChanged());
    }

    public RelayCommand cancelAndClose { get; set; }

    public RelayCommand runConverter { get; set; }

    /// <summary>
    /// Debounce timers with a 500 ms interval that start disabled; only the setters start them, and
    /// each Elapsed handler disables its timer so one render runs per burst of changes.
    /// </summary>
    private System.Timers.Timer startPosTimer = new System.Timers.Timer(500);
    private System.Timers.Timer stopPosTimer = new System.Timers.Timer(500);



    /// <summary>
    /// Also becomes the finished task's mediaPreview.
    /// </summary>
    private ImageSource _startImage;

    public ImageSource startImage
    {
        get => _startImage;
        set => this.MutateVerbose(ref _startImage, value, RaisePropertyChanged());
    }

    private ImageSource _endImage;

    public ImageSource endImage
    {
        get => _endImage;
        set => this.MutateVerbose(ref _endImage, value, RaisePropertyChanged());
    }

    public RelayCommand selectFile { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    private string? _defaultSavePath;

    public string? defaultSavePath
    {
        get => _defaultSavePath;
        set => this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged());
    }

    public RelayCommand showChangeFolderDialog { get; set; }

    public ResizeViewModel()
    {
        // The current folder is kept when the folder dialog returns nothing, for example on
        // cancel.
        showChangeFolderDialog = new RelayCommand(x =>
        {
            var dirPath = StorageManager.Open_SelectFolderDialog(defaultSavePath);
            if (!string.IsNullOrEmpty(dirPath))
            {
                defaultSavePath = dirPath;
            }
        }, null);

        // Elapsed fires on a thread-pool thread, which is why the thumbnail methods marshal their
        // results through the dispatcher.
        startPosTimer.Elapsed += StartPosTimer_Elapsed;
        stopPosTimer.Elapsed += StopPosTimer_Elapsed;

        selectFile = new RelayCommand(x =>
           {
               // A non-empty string argument is used as the path directly; null, an empty string
               // or any other type, such as a string array, opens the file dialog instead.
               string? path = "";
               if (x != null && x.GetType() == typeof(string))
               {
                   var val = (string?)x;
                   if (!string.IsNullOrEmpty(val))
                   {
                       path = val;
                   }
               }

               if (string.IsNullOrEmpty(path))
               {
                   // Configure open file dialog box
                   var dialog = new OpenFileDialog();
                   dialog.Multiselect = false;
                   // The filter is built from description and pattern pairs separated by bars: one
                   // entry for the listed media extensions and one for all files.
                   dialog.Filter = $"{VideoAndAudioFiles} ({"*.mp4;*.flv;*.mov;*.mpg;*.wmv;*.webm;*.ts;*.avi;*.mp2;*.mp3;*.mkv;*.m4a;*.mov;*.3gp;*.3g2;*.f4v;*.flac;*.wav;*.ogg;*.avi;*.aac;*.asf;*.wma;*.vob"})|" +
                       $"{"*.mp4;*.flv;*.mov;*.mpg;*.wmv;*.webm;*.ts;*.avi;*.mp2;*.mp3;*.mkv;*.m4a;*.mov;*.3gp;*.3g2;*.f4v;*.flac;*.wav;*.ogg;*.avi;*.aac;*.asf;*.wma;*.vob"}|{AllFiles} (*.*)|*.*";
                   // Show open file dialog box
                   if (dialog.ShowDialog() == true)
                   {
                       // Process open file dialog box input
                       path = dialog.FileName;
                   }
                   else
                   {
                       // Cancelling the dialog leaves the current file and all settings untouched.
                       return;
                   }
               }

               if (!string.IsNullOrEmpty(path))
               {
                   // A path that does not exist is ignored without any message.
                   if (System.IO.File.Exists(path))
                   {
                       System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
                       workingFile = new FileInfo(path);

                       // loadFile is started without awaiting, so its property updates after the
                       // media query may arrive after the cursor has been restored.
                       loadFile(workingFile.FullName).ConfigureAwait(false);

                       System.Windows.Input.Mouse.OverrideCursor = null;
                   }
               }
           },
       x =>
       {
           return true;
       });

        runConverter = new RelayCommand(x =>
        {
            // The list is null when no existing file is selected; the list or null is handed to
            // the dialog host as the close parameter.
            var task = getVideoConverterTask();
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(task, null);
        },
        x =>
        {
            // Conversion is enabled only once the end position exceeds one second; a 0.8 s clip
            // never enables it.
            return endPosition > 1;
        });

        defaultSavePath = Properties.Settings.Default.MyLibraryPath;
    }

    private void StopPosTimer_Elapsed(object? sender, ElapsedEventArgs? e)
    {
        stopPosTimer.Enabled = false;
        _ = setEndThumbnail().ConfigureAwait(false);
    }

    private void StartPosTimer_Elapsed(object? sender, ElapsedEventArgs? e)
    {
        startPosTimer.Enabled = false;
        _ = setStartThumbnail().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a one-item task list from the current settings, or returns null when no file is
    /// selected or it has vanished from disk.
    /// </summary>
    private List<VideoConverterTask>? getVideoConverterTask()
    {
        if (workingFile == null)
        {
            return null;
        }

        if (!workingFile.Exists)
        {
            return null;
        }

        VideoConverterTask defaultItem = new VideoConverterTask();
        defaultItem.inputFilesEx = new List<MyLibraryItem>();

        defaultItem.inputFilesEx.Add(new MyLibraryItem());
        defaultItem.inputFilesEx[0].localFilePath = workingFile.FullName;
        defaultItem.inputFilesEx[0].seekStart = startPosition;
        // This is a length, not an end time: a start of 10 and an end of 70 give 60 seconds.
        defaultItem.inputFilesEx[0].maxLength = endPosition - startPosition;

        // Without transcoding, the source extension is kept, uppercased and without its dot, so
        // ".mp4" becomes "MP4".
        defaultItem.outputFileExtension = transcode ? outputFormat : workingFile.Extension.ToUpper().Replace(".", "");

        defaultItem.mediaPreview = startImage;

        // The crop branch takes priority over transcoding and carries its own -crf 22; a crop
        // total of zero falls through to the other branches.
        if (showCropControls && (leftCrop + rightCrop + topCrop + bottomCrop) > 0)
        {
            defaultItem.conversionArguments = getVideoCropArguments();
        }
        else if (transcode)
        {
            defaultItem.conversionArguments = "  -reset_timestamps 1 -crf 22 ";
        }
        else
        {
            //Avoids double transcoding.
            defaultItem.conversionArguments = $" -codec copy -reset_timestamps 1 ";
        }

        // The output keeps the source base name with either the chosen format or the original
        // extension, inside defaultSavePath. For example, clip.mov with outputFormat mp4 becomes
        // clip.mp4 before getUniqueFileName is applied.
        defaultItem.outputFile = StorageManager.getUniqueFileName(Path.Combine(defaultSavePath,
            Path.GetFileNameWithoutExtension(workingFile.FullName) + (transcode ? "." + outputFormat : workingFile.Extension)));

        defaultItem.status = VideoConverterTask.VideoConverterStatus.waiting;
        return new List<VideoConverterTask> { defaultItem };
    }

    /// <summary>
    /// Returns an empty string unless crop mode is on and at least one edge is positive; the
    /// thumbnails use the same string, so the previews match the output.
    /// </summary>
    private string getVideoCropArguments()
    {
        string conversionArguments = "";
        if (topCrop > 0 || bottomCrop > 0 || leftCrop > 0 || rightCrop > 0)
        {
            if (showCropControls)
            {
                // The crop filter takes width:height:x:y. With left 10, right 20, top 5 and bottom
                // 0 it yields crop=in_w-30:in_h-5:10:5, which drops 30 columns and 5 rows, keeping
                // the region whose top-left corner is at (10,5).
                conversionArguments = $" -filter_complex crop=in_w-{(leftCrop + rightCrop)}:in_h-{(topCrop + bottomCrop)}:{leftCrop}:{topCrop} -crf 22 ";
            }
        }
        return conversionArguments;
    }

    /// <summary>
    /// Reads dimensions and duration, then sets the trim range to the whole file and clears all
    /// crops; any failure is swallowed and leaves the previous values in place.
    /// </summary>
    private async Task loadFile(string file)
    {
        try
        {
            var vc = new VideoConverter();
            var data = await vc.getVideoInformation(file);
            videoHeight = data.Height;
            videoWidth = data.Width;
            if (videoWidth > 2)
            {
                // Flooring and subtracting one keeps at least one pixel: a video 1920 pixels wide
                // allows crops up to 1919.
                maxHorizontalCrop = (int)(Math.Floor(videoWidth) - 1);
            }

            if (videoHeight > 2)
            {
                maxVerticalCrop = (int)(Math.Floor(videoHeight) - 1);
            }

            workingFileduration = data.length;
            // These assignments go through their setters, so both preview timers restart and the
            // thumbnails show the newly loaded file.
            endPosition = workingFileduration.TotalSeconds;
            leftCrop = 0;
            rightCrop = 0;
            topCrop = 0;
            bottomCrop = 0;
            startPosition = 0;
            // Output defaults to the source's folder; the null-forgiving access relies on
            // selectFile setting workingFile before the call.
            defaultSavePath = workingFile!.DirectoryName;
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Renders a 300 by 200 frame at the start position, cropped the way the output would be.
    /// </summary>
    private async Task setStartThumbnail()
    {
        if (workingFile != null)
        {
            if (workingFile.Exists)
            {
                using var image = await aTubeCatcher.VideoConverter.GetThumbnailInternal(workingFile.FullName, 300, 200, startPosition,
                    getVideoCropArguments());
                if (image != null)
                {
                    // Invoke blocks until the conversion runs on the UI thread, so the image is
                    // converted there before the using declaration disposes it.
                    Application.Current?.Dispatcher?.Invoke(new Action(() =>
                    {
                        startImage = ImageToBitmapImage(image);
                    }));
                }
            }
        }
    }

    /// <summary>
    /// Same as setStartThumbnail but at the end position, filling endImage.
    /// </summary>
    private async Task setEndThumbnail()
    {
        if (workingFile != null)
        {
            if (workingFile.Exists)
            {
                using var image = await aTubeCatcher.VideoConverter.GetThumbnailInternal(workingFile.FullName, 300, 200, endPosition,
                    getVideoCropArguments());
                if (image != null)
                {
                    Application.Current?.Dispatcher?.Invoke(new Action(() =>
                    {
                        endImage = ImageToBitmapImage(image);
                    }));
                }
            }
        }
    }

    /// <summary>
    /// Turns a GDI image into a WPF BitmapImage by copying it into a Bitmap and saving it as BMP
    /// into a stream from StreamManager.
    /// </summary>
    BitmapImage ImageToBitmapImage(System.Drawing.Image image)
    {
        using var ms = StreamManager.GetStream();
        using (var bitmap = new System.Drawing.Bitmap(image)) bitmap.Save(ms,
            ImageFormat.Bmp);
        ms.Seek(0, SeekOrigin.Begin);
        BitmapImage bitmapImage = new BitmapImage();

        bitmapImage.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the bitmap stays usable after the
        // using declaration disposes the stream.
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.StreamSource = ms;
        bitmapImage.EndInit();

        return bitmapImage;
    }

    /// <summary>
    /// Gives MutateVerbose a callback that raises PropertyChanged with this instance as the sender.
    /// </summary>
    private Action<PropertyChangedEventArgs> RaisePropertyChanged()
    {
        return args => this.PropertyChanged?.Invoke(this, args);
    }
}
