/*
 * Drives one ffmpeg job through VideoConverter and exposes its state to the UI. Start checks that
 * inputs, a profile or raw arguments, and an output path are set, then builds the command line and
 * launches the encoder without waiting. FFmpegProgress then keeps status at running and updates
 * the percentage and text. FFMpegExited marks the job completed or failed by checking the output
 * file. The status setter maps states to text and an icon, and most commands' enabled tests read
 * status. getJoinerArguments separately builds filter arguments that concatenate several inputs
 * into one stream.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows;
using System.Windows.Media;

namespace aTubeCatcher
{

    public class VideoConverterTask : INotifyPropertyChanged
    {
        public enum VideoConverterStatus
        {
            standby,
            waiting,
            starting,
            running,
            failed,
            unknownerror,
            stopped,
            paused,
            completed,
            verified
        };


        public VideoConverterTask()
        {
            outputFile = "";


            // Moving from the default standby to waiting is a change, so the setter shows
            // Waiting... with the Clock icon from the start.
            status = VideoConverterStatus.waiting;

            ShareWithMyMobileDevice = new RelayCommand(x => { _ = showShareWithMyMobileDeviceDialog(x); }, x => { return status == VideoConverterStatus.completed || status == VideoConverterStatus.verified; });
            CastToDevice = new RelayCommand(x => { showCastDialog(x); }, x => { return status == VideoConverterStatus.completed || status == VideoConverterStatus.verified; });

            playbackOutputfile = new RelayCommand(x => { try { Process.Start("Explorer", "\"" + outputFile + "\""); } catch (Exception e) { } }, x => { return status == VideoConverterStatus.completed || status == VideoConverterStatus.verified; });
            // Start is offered in every state except starting, running, completed, verified and
            // unknownerror, so a failed or stopped job can be run again.
            runConverter = new RelayCommand(x => { Start(); }, x => { return status == VideoConverterStatus.waiting || status == VideoConverterStatus.standby || status == VideoConverterStatus.stopped || status == VideoConverterStatus.paused || status == VideoConverterStatus.failed; });
            stopConverter = new RelayCommand(x => { Stop(); }, x => { return status == VideoConverterStatus.running; });


            openFolderAndSelectFile = new RelayCommand(x =>
            {
                try
                {
                    // Uses the command parameter, not this instance, so the view must pass the
                    // task itself.
                    string path = ((VideoConverterTask)x)?.outputFile;
                    // An existing file is selected in Explorer, while a missing one opens only its
                    // containing folder.
                    if (File.Exists(path))
                    {
                        Process.Start("explorer", "/select, \"" + path + "\"");
                    }
                    else
                    {
                        Process.Start("explorer", "\"" + Path.GetDirectoryName(path) + "\"");
                    }
                }
                catch (Exception E) { }

            }, delegate { return true; }
            );

        }


        async private Task showShareWithMyMobileDeviceDialog(object x)
        {
            try
            {
                // Passes the command parameter to the QR view and shows it in the dialog host
                // named VideoConverterRootDialog. Failures are swallowed.
                await MaterialDesignThemes.Wpf.DialogHost.Show(new Views.QRShareFile(x), "VideoConverterRootDialog");
            }
            catch (Exception e)
            {
            }
        }


        private async void showCastDialog(object? state)
        {
            try
            {
                // One cast window is shared through MainWindow and created only on first use.
                // Later calls reuse it.
                if (MainWindow.castingDlg is null)
                {
                    MainWindow.castingDlg = new CastWindow();

                }
                MainWindow.castingDlg.mediaObject = state;

                // The media and mode are reset before each show, so the reused window always opens
                // in device-finder mode for this item.
                MainWindow.castingDlg.dialogMode = CastingDialogMode.DeviceFinder;
                await MaterialDesignThemes.Wpf.DialogHost.Show(MainWindow.castingDlg, "MainWindowRootDialog");
            }
            catch (Exception e)
            {
            }

        }


        /// <summary>
        /// Set on each Start and cleared on exit. Stop uses it to cancel, and when it is null Stop
        /// only changes status.
        /// </summary>
        VideoConverter encoder;
        private string _statusIcon;

        public List<MyLibraryItem> inputFilesEx { get; set; }

        public string outputFileExtension { get; set; }
        public double outputFileLength { get; set; }
        public string statusIcon
        {
            get { return _statusIcon; }
            set
            {
                if (this.MutateVerbose(ref _statusIcon, value, RaisePropertyChanged()))
                    ;
            }
        }


        public RelayCommand ShareWithMyMobileDevice { get; set; }
        public RelayCommand CastToDevice { get; set; }

        public Models.AppItem RelatedAppItem { get; set; } = null;

        private VideoConverterStatus _status;
        public VideoConverterStatus status
        {
            get { return _status; }
            set
            {

                // Text and icon change only on a real transition. starting, paused, standby and
                // unknownerror keep whatever was shown before.
                if (this.MutateVerbose(ref _status, value, RaisePropertyChanged()))
                {
                    switch (value)
                    {
                        case VideoConverterStatus.waiting:

                            statusText = Properties.Resources.Waiting + "...";
                            statusIcon = "Clock";
                            break;
                        case VideoConverterStatus.running:
                            statusText = Properties.Resources.Encoding;
                            statusIcon = "Rotate3dVariant";
                            break;

                        case VideoConverterStatus.completed:

                            // Forces the bar to 100, the same 0 to 100 scale that
                            // setEncodingStatusText uses.
                            percentProgress = 100;
                            statusText = Properties.Resources.Finished;
                            // Only completed adds a notification to the related item. verified
                            // reaches the same finished text, icon and percentage without one.
                            RelatedAppItem?.AddNewNotification();
                            statusIcon = "TickCircle";
                            break;
                        case VideoConverterStatus.verified:

                            percentProgress = 100;
                            statusText = Properties.Resources.Finished;
                            statusIcon = "TickCircle";
                            break;
                        case VideoConverterStatus.stopped:
                            statusText = Properties.Resources.Stopped;
                            statusIcon = "TimerSandFull";
                            break;
                        case VideoConverterStatus.failed:
                            statusText = Properties.Resources.Failed;
                            statusIcon = "ClockWarning";
                            break;

                        default:
                            break;
                    }
                }

            }
        }

        private double _percentProgress;
        public double percentProgress
        {
            get { return _percentProgress; }
            set
            {
                if (this.MutateVerbose(ref _percentProgress, value, RaisePropertyChanged()))
                    ;
            }
        }

        public VideoConversionProfile conversionProfile { get; set; }
        public string conversionArguments { get; set; }

        public string outputFile { get; set; }


        public RelayCommand playbackOutputfile { get; set; }

        public RelayCommand runConverter { get; set; }

        public RelayCommand stopConverter { get; set; }

        public ImageSource mediaPreview { get; set; }

        private string _statusText;
        public string statusText
        {
            get { return _statusText; }
            set
            {
                if (this.MutateVerbose(ref _statusText, value, RaisePropertyChanged()))
                    ;
            }
        }

        public RelayCommand openFolderAndSelectFile { get; set; }

        public void Stop()
        {
            // Cancels the encoder if there is one, then marks the job stopped, which also enables
            // Start again.
            encoder?.CancelEncoding();

            status = VideoConverterStatus.stopped;

        }

        public void Start()
        {



            // Any missing prerequisite returns silently and leaves status unchanged.
            if (inputFilesEx == null)
            {
                return;
            }

            if (inputFilesEx.Count < 1)
            {
                return;
            }

            // Either a profile or raw arguments is enough. When both are set, the profile wins
            // below.
            if (conversionProfile == null && conversionArguments == null)
            {
                return;
            }

            if (outputFile == null)
            {
                return;
            }

            status = VideoConverterStatus.starting;
            encoder = new VideoConverter();
            encoder.FFmpegProgress += Encoder_FFmpegProgress;
            encoder.FFMpegExited += Encoder_FFMpegExited;


            if (inputFilesEx.Count >= 1)
            {
                var args = "";
                for (int i = 0; i < inputFilesEx.Count; i++)
                {
                    string currentEntryArg = "";
                    // Options placed before -i apply to that input only. For example, seekStart 5
                    // and maxLength 10 give -accurate_seek -ss 5.00s -t 10.00s -i followed by the
                    // quoted path.
                    if (inputFilesEx[i].seekStart > 0)
                    {
                        // The en culture keeps a dot as the decimal separator. The f format then
                        // prints that culture's default two decimals, so 12.3456 rounds to 12.346
                        // and prints as 12.35.
                        currentEntryArg += " -accurate_seek -ss " + Math.Round(inputFilesEx[i].seekStart, 3).ToString("f", System.Globalization.CultureInfo.GetCultureInfo("en")) + "s";
                    }
                    if (inputFilesEx[i].maxLength > 0)
                    {
                        currentEntryArg += " -t " + Math.Round(inputFilesEx[i].maxLength, 3).ToString("f", System.Globalization.CultureInfo.GetCultureInfo("en")) + "s";
                    }

                    args += $" {currentEntryArg} -i \"{inputFilesEx[i].localFilePath}\"";
                }
                if (conversionProfile == null)
                {
                    args += (conversionArguments);
                }
                else
                {
                    // Profile parameters are appended after all inputs, so they act as output
                    // options.
                    args += conversionProfile.getConversorParemeters();

                }

                if (outputFileLength > 0)
                {

                    // Placed after the inputs, this -t limits the output duration rather than any
                    // input.
                    args += " -t " + Math.Round(outputFileLength, 3).ToString("f", System.Globalization.CultureInfo.GetCultureInfo("en")) + "s";
                }
                args += " -y \"" + outputFile + "\"";
                // The task is not awaited, so Start returns while ffmpeg runs. The outcome arrives
                // only through the progress and exit handlers.
                encoder.executeFFMPEG(args, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds a filter_complex that concatenates all inputs, with input 0 as the reference.
        /// Fewer than two inputs give an empty string.
        /// </summary>
        public string getJoinerArguments()
        {

            if (inputFilesEx == null)
            {
                return "";
            }

            if (inputFilesEx?.Count < 2)
            {
                return "";
            }

            var concatFilter = "";
            var lastOutputLabel = "0:v";
            var concatArgs = "";
            int inputIndex = 1;
            string prevLabel;


            var joinArgs = "";

            joinArgs += " -filter_complex ";
            // Input 0 decides the mode. With no video track, only audio is joined: three inputs
            // give [0:a][1:a][2:a]concat=n=3:v=0:a=1:unsafe=1[outa] -map [outa]. unsafe=1 lets
            // concat accept segments whose formats differ.
            if (inputFilesEx[0].videoTrackCount == 0)
            {

                for (inputIndex = 0; inputIndex < inputFilesEx.Count; inputIndex++)
                {
                    joinArgs += ($"[{inputIndex}:a]");
                }
                concatArgs += ($"concat=n={inputFilesEx.Count}:v=0:a=1:unsafe=1[outa]");
                joinArgs += concatArgs + " -map [outa]";


            }
            else
            {

                string currentLabel = "";
                bool hasNoAudioStreams = false;
                foreach (MyLibraryItem item in inputFilesEx)
                {
                    // A single input without audio drops audio for the whole join, since concat
                    // needs the same set of streams in every segment.
                    if (item.audioTrackCount == 0)
                    {
                        hasNoAudioStreams = true;
                        break;
                    }


                }
                // inputIndex is still 1 here, so input 0 is never rewritten; only later inputs are
                // adapted to it.
                while (inputIndex < inputFilesEx.Count)
                {


                    currentLabel = $"{inputIndex}:v";
                    if (inputFilesEx[0].Width != inputFilesEx[inputIndex].Width || inputFilesEx[0].Height != inputFilesEx[inputIndex].Height)
                    {
                        prevLabel = lastOutputLabel + "0";
                        // scale2ref sizes this input to the reference and re-emits the reference
                        // under a new label. For input 1 this gives [1:v][0:v]scale2ref[v1][0:v0],
                        // and later mismatches chain the reference as 0:v00 and so on.
                        concatFilter += ($"[{currentLabel}][{lastOutputLabel}]scale2ref[v{inputIndex}][{prevLabel}];");
                        lastOutputLabel = prevLabel;
                        currentLabel = $"v{inputIndex}";

                    }


                    if (inputFilesEx[0].SAR != inputFilesEx[inputIndex].SAR)
                    {


                        // Applies the first input's sample aspect ratio, rewritten from the 1:1
                        // style to 1/1. The label grows by the index, so v1 becomes v11.
                        concatFilter += ($"[{currentLabel}]setsar={inputFilesEx[0].SAR.Replace(":", "/")}[{currentLabel + (inputIndex.ToString())}];");
                        currentLabel += inputIndex.ToString();




                    }

                    if (inputFilesEx[0].DAR != inputFilesEx[inputIndex].DAR)
                    {


                        // Does the same for the display aspect ratio, so after both steps v1 would
                        // become v111.
                        concatFilter += ($"[{currentLabel}]setdar={inputFilesEx[0].DAR.Replace(":", "/")}[{currentLabel + (inputIndex.ToString())}];");
                        currentLabel += inputIndex.ToString();



                    }
                    concatArgs += $"[{currentLabel}]";

                    if (!hasNoAudioStreams)
                    {
                        concatArgs += ($"[{inputIndex}:a]");
                    }

                    inputIndex++;
                }
                concatArgs += $"concat=n={inputFilesEx.Count}:v=1:a={(!hasNoAudioStreams ? 1 : 0)}:unsafe=1[outv]";

                if (!hasNoAudioStreams)
                {
                    concatArgs += ("[outa]");
                }


                // The reference video goes first, followed by its audio unless audio was dropped,
                // then the adapted inputs. Two matching inputs with audio give
                // [0:v][0:a][1:v][1:a]concat=n=2:v=1:a=1:unsafe=1[outv][outa].
                concatFilter += $"[{lastOutputLabel}]{(hasNoAudioStreams ? "" : "[0:a]")}" + (concatArgs);

                // The encoding settings crf 22 and 24 frames per second are fixed for every video
                // join.
                joinArgs += concatFilter + " -map [outv] " + (hasNoAudioStreams ? "" : "-map [outa]") + " -crf 22 -r 24 ";
            }



            return joinArgs;
        }

        private void Encoder_FFMpegExited()
        {
            encoder = null;
            // Success is judged from the output alone: the file must exist and be non-empty. An
            // ffmpeg run that leaves a 0-byte file counts as failed.
            if (System.IO.File.Exists(outputFile) && new FileInfo(outputFile).Length > 0)
            {
                status = VideoConverterStatus.completed;
                try
                {
                    // The refresh is marshalled to the UI dispatcher with Invoke, which blocks
                    // until it runs. Only the playback command is refreshed here.
                    Application.Current.Dispatcher.Invoke(
                    new Action(() => { playbackOutputfile.RaiseCanExecuteChanged(); }));
                }
                catch (Exception e) { }


            }
            else
            {
                status = VideoConverterStatus.failed;
            }
        }

        private void Encoder_FFmpegProgress(transcodeProgress progress)
        {
            // Every progress report sets running, which changes the text only on an actual
            // transition. Setting status before the text lets the percentage overwrite the plain
            // Encoding label.
            status = VideoConverterStatus.running;
            setEncodingStatusText(ref progress);


        }

        private void setEncodingStatusText(ref transcodeProgress encodingProgress)
        {
            if (encodingProgress != null)
            {

                // The progress is scaled by 100: a returned 0.456 becomes 45.6, shown floored as
                // 45%.
                percentProgress = encodingProgress.getPercentProgress() * 100;
                statusText = Properties.Resources.Encoding + $": {Math.Floor(percentProgress)}% ";




            }

        }
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

    }
}
