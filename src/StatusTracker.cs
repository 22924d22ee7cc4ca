/*
 * Holds the live progress of one media item and turns it into a bindable fraction and a localized
 * status line. The setters for bytes received and transfer rate recompute getPercent from the byte
 * counts. The setters for duration and playback position recompute it from time, and both paths
 * then rebuild statusProgress. The recorded-time and status setters rebuild the text directly.
 * Both paths write the shared getPercent, so whichever updated last decides its value. Setting
 * status also raises DownloadComplete or EncodingComplete for the matching states.
 */
using System;
using System.Text;
using System.ComponentModel;
namespace aTubeCatcher
{
    public class StatusTracker : INotifyPropertyChanged
    {
    
        private double _durationInSeconds;
        private double _currentTimePosition;
        private long _bytesReceived;
        private long _bytesToReceive;
        private long _bytesPerSecond;
        private long _recordedTimeInMs;
        private double _getPercent;
        private bool _isIndeterminateProgress;
        private mediaStatus _status;
        private string _statusProgress;
        private string _getStatus;

        /// <summary>
        /// Read by setStatusText for the scheduled time and for the recording limit.
        /// </summary>
        public MediaInfo fileInfo { get; set; } = null;

        /// <summary>
        /// Wraps PropertyChanged so MutateVerbose can raise it with this object as sender. The
        /// event is read when the callback runs, so handlers added later are still reached.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler DownloadComplete;
        public event EventHandler EncodingComplete;

        public double durationInSeconds
        {
            get { return _durationInSeconds; }
            set
            {
                // Only a change reported by MutateVerbose recomputes the time-based fraction and
                // the status text.
                if (this.MutateVerbose(ref _durationInSeconds, value, RaisePropertyChanged()))
                {
                    setConversionProgress();
                }
            }
        }

        public double currentTimePosition
        {
            get { return _currentTimePosition; }
            set
            {
                if (this.MutateVerbose(ref _currentTimePosition, value, RaisePropertyChanged()))
                {
                    setConversionProgress();
                }

            }
        }

        public long bytesToReceive
        {
            get { return _bytesToReceive; }
            set
            {
                // Unlike bytesReceived, a new total does not recompute getPercent. The ratio picks
                // it up on the next bytesReceived or bytesPerSecond change.
                this.MutateVerbose(ref _bytesToReceive, value, RaisePropertyChanged());
            }
        }



        public long recordedTimeMs
        {
            get { return _recordedTimeInMs; }
            set
            {
                // Refreshes the text so the recording case shows the new elapsed time.
                if (this.MutateVerbose(ref _recordedTimeInMs, value, RaisePropertyChanged()))
                {
                    setStatusText();
                }

            }
        }
        public long bytesPerSecond
        {
            get { return _bytesPerSecond; }
            set
            {
                if (this.MutateVerbose(ref _bytesPerSecond, value, RaisePropertyChanged()))
                {
                    // A rate change also recomputes the byte ratio and the text, so the line
                    // refreshes even when the byte count stays the same.
                    setBytePercentProgress();
                }

            }
        }

        public long bytesReceived
        {
            get { return _bytesReceived; }
            set
            {
                if (this.MutateVerbose(ref _bytesReceived, value, RaisePropertyChanged()))
                {
                    setBytePercentProgress();
                }


            }
        }

        public void resetByteCounter()
        {
            // Writes the fields directly, so no PropertyChanged fires. getPercent and
            // statusProgress keep their old values until a setter runs.
            _bytesReceived = 0; _bytesToReceive = 0; _bytesPerSecond = 0;


        }

        public void setBytePercentProgress()
        {

            // getPercent is a fraction from 0 to 1, not a percentage: 512 of 2048 bytes gives
            // 0.25. An unknown total of 0 gives 0 instead of dividing by zero.
            getPercent = bytesToReceive > 0 ? (double)decimal.Divide(bytesReceived, bytesToReceive) : 0;

            setStatusText();
        }
        public void setConversionProgress()
        {

            // Gives the same kind of fraction from time: 30 of 120 seconds gives 0.25, and a zero
            // duration gives 0.
            getPercent = durationInSeconds > 0 ? currentTimePosition / durationInSeconds : 0;

            setStatusText();
        }

        public double getPercent
        {
            get
            {
                return _getPercent;
            }
            set
            {
                if (this.MutateVerbose(ref _getPercent, value, RaisePropertyChanged()))
                    ;
            }
        }
        public bool isIndeterminateProgress
        {
            get
            {
                return _isIndeterminateProgress;
            }
            set
            {
                if (this.MutateVerbose(ref _isIndeterminateProgress, value, RaisePropertyChanged()))
                    ;
            }
        }

        public mediaStatus status
        {
            get { return _status; }
            set
            {
                if (this.MutateVerbose(ref _status, value, RaisePropertyChanged()))
                {
                    setStatusText();

                }
                // These checks sit outside the change test, so assigning downloaded or
                // encodingComplete again raises the event again even though nothing changed.
                if (value == mediaStatus.downloaded)
                {
                    // Handlers receive null event arguments.
                    DownloadComplete?.Invoke(this, null);
                }
                if (value == mediaStatus.encodingComplete)
                {
                    EncodingComplete?.Invoke(this, null);
                }
            }

        }

        /// <summary>
        /// Reads the string as Unix seconds and formats the result in local time. Null or
        /// non-numeric text gives an empty string.
        /// </summary>
        private static string GetScheduledTime(string epochTimeString)
        {
            if(long.TryParse(epochTimeString, out var epoch))
            {
                return DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime.ToString("dddd, MMMM dd, yyyy hh:mm tt");
            }
            return "";
        }

        /// <summary>
        /// Lets callers rebuild the text without changing any property. The scheduled line needs
        /// this because its time-until-event part depends on the clock rather than on state held
        /// here.
        /// </summary>
        public void ForceUpdateStatusText()
        {
            setStatusText();
        }

        /// <summary>
        /// Maps status to a localized line. Any status not listed falls to the default and shows
        /// three dots.
        /// </summary>
        private void setStatusText()
        {
            switch (status)
            {
                case mediaStatus.newDownload:

                    statusProgress = Properties.Resources.Waiting;
                    break;
                case mediaStatus.downloading:
                    statusProgress = Properties.Resources.Downloading;
                    break;
                case mediaStatus.starting:
                    statusProgress = Properties.Resources.StartingGettingDownloadLinks;
                    break;
                case mediaStatus.canceled:
                    statusProgress = Properties.Resources.DownloadCanceled;
                    break;
                case mediaStatus.scheduled:
                    // With no fileInfo, the scheduled time is formatted from null and shows as
                    // empty text.
                    statusProgress = Properties.Resources.ScheduledDownload + " @ " + GetScheduledTime(this.fileInfo?.scheduledTime) + " / " + GalneLioFileUtils.GetStringTimeUntilEvent(this.fileInfo?.scheduledTime);
                    break;
                case mediaStatus.encodingCanceled:
                    statusProgress = Properties.Resources.EncodingCanceled;
                    break;
                case mediaStatus.paused:
                    statusProgress = Properties.Resources.Paused;
                    break;
                case mediaStatus.stopping:
                    statusProgress = Properties.Resources.Stopping;
                    break;
                case mediaStatus.stopped:
                    statusProgress = Properties.Resources.Stopped;
                    break;
                case mediaStatus.downloaded:
                    statusProgress = Properties.Resources.Downloaded;
                    break;
                case mediaStatus.downloadFailed:
                    statusProgress = Properties.Resources.ServerError;
                    break;
                case mediaStatus.encoding:
                    // Recomputes the ratio instead of reading getPercent, because that field may
                    // hold a byte ratio. 30 of 120 seconds shows 25 percent in the P format, with
                    // culture-dependent digits.
                    if (durationInSeconds > 0)
                    {
                        statusProgress = Properties.Resources.Encoding + " " + (currentTimePosition / durationInSeconds).ToString("P");
                    }
                    else
                    {
                        statusProgress = Properties.Resources.Encoding;
                    }


                    break;

                case mediaStatus.conversionFailed:
                    statusProgress = Properties.Resources.DownloadedBut;
                    break;
                case mediaStatus.encodingComplete:
                    statusProgress = Properties.Resources.DownloadedAndEncoded;
                    break;
                case mediaStatus.mergingVideoAndAudioStreams:
                    statusProgress = Properties.Resources.MergingVideoAndAudioStreams;
                    break;
                case mediaStatus.inserting_subtitles:
                    statusProgress = Properties.Resources.InsertingSubtitles;
                    break;
                case mediaStatus.copying:
                    statusProgress = Properties.Resources.CopyingOrMovingFiles;
                    break;

                case mediaStatus.error:
                    statusProgress = Properties.Resources.Error;
                    break;
                case mediaStatus.recording:
                    try
                    {



                        // Elapsed time is shown as hh:mm:ss, so 3725000 ms reads 01:02:05. hh
                        // holds hours within a day, so whole days are dropped. The limit is
                        // appended only when fileInfo is set and its maximum is positive; a null
                        // fileInfo makes the lifted comparison false.
                        statusProgress = Properties.Resources.Recording + " " + (TimeSpan.FromMilliseconds(recordedTimeMs).ToString("hh\\:mm\\:ss")) + (fileInfo?.maxLiveStreamRecordingTimeMs > 0 ? " " + Properties.Resources.Of + " " + TimeSpan.FromMilliseconds(fileInfo.maxLiveStreamRecordingTimeMs).ToString("hh\\:mm\\:ss") : string.Empty);
                    }
                    catch (Exception ex)
                    {
                        // Any formatting failure falls back to the bare label.
                        statusProgress = Properties.Resources.Recording;
                    }

                    break;
                default:
                    statusProgress = "...";
                    break;
            }


        }

        public string statusProgress
        {
            get
            {
                return _statusProgress;
            }
            set
            {
                if (this.MutateVerbose(ref _statusProgress, value, RaisePropertyChanged()))
                    ;
            }
        }

        public string getStatus
        {
            get
            {
                return _getStatus;
            }
            set
            {
                if (this.MutateVerbose(ref _getStatus, value, RaisePropertyChanged()))
                    ;
            }
        }


    }
}
