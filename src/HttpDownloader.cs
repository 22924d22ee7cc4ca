/*
 * Downloads one media item over HTTP with the Downloader library's DownloadService, and can
 * convert the result with VideoConverter. Start sets up the configuration and service on first
 * use, later resumes a stopped transfer, or reruns conversion after an encode was cancelled or
 * failed. Stop cancels whichever of the transfer or the encoding is running. Progress, size and
 * completion arrive through event handlers that write the inherited status, byte and time fields.
 * A finished download gets the extension detected for it before its status becomes downloaded, and
 * Encode starts conversion as a separate step.
 */
using Downloader;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace aTubeCatcher
{
    /// <summary>
    /// Wraps a Downloader DownloadService for one media item. A new service is built only when none
    /// exists, and a paused, cancelled or failed one resumes from the package saved when it was
    /// created.
    /// </summary>
    public class HttpDownloader: StatusTracker, IGenericDownloader
    {
        /// <summary>
        /// Rebuilt from the current settings on every SetupDownload, so a settings change takes
        /// effect only for a newly created service.
        /// </summary>
        public DownloadConfiguration downloaderConfiguration { get; set; }
        /// <summary>
        /// Created on the first conversion and then reused, which is why runVideoConverter detaches
        /// its handlers before attaching them again.
        /// </summary>
        private VideoConverter _videoEncoder = null;
        /// <summary>
        /// Null until the first Start. Start uses it to choose between setting up a new transfer
        /// and resuming an existing one.
        /// </summary>
        private volatile DownloadService thisDownloadService = null;
        /// <summary>
        /// Fallback limit in bytes per second, used only when the item has no positive limit of its
        /// own; zero leaves the transfer unlimited.
        /// </summary>
        public long speedLimit = 0;
        /// <summary>
        /// The package of the current service, passed back to DownloadFileTaskAsync when a paused,
        /// cancelled or failed transfer resumes.
        /// </summary>
        DownloadPackage backupDownloadPackage = null;
        /// <summary>
        /// Null until the first SetupDownload, then filled once; later setups keep the list as it
        /// is.
        /// </summary>
        List<MediaUrl> downloads;

        /// <summary>
        /// A positive per-item limit wins over the instance value. For example, fileInfo.speedLimit
        /// 0 with speedLimit 500000 gives 500000, and fileInfo.speedLimit 200000 gives 200000.
        /// </summary>
        private DownloadConfiguration GetDownloadConfiguration()
        {
            long speedLimitToUse = fileInfo.speedLimit > 0 ? fileInfo.speedLimit : speedLimit;

            return new DownloadConfiguration()
            {
                ParallelDownload = (Properties.Settings.Default.ParallelDownloads > 1),
                ParallelCount = Properties.Settings.Default.ParallelDownloads,
                BufferBlockSize = 8192, // usually, hosts support max to 8000 bytes, default values is 8000
                ChunkCount = 4, // file parts to download, default value is 1
                MaxTryAgainOnFailure = Properties.Settings.Default.MaxRetries, // the maximum number of times to fail
                Timeout = Properties.Settings.Default.DefaultTimeoutTime,// timeout (millisecond) per stream block reader, default values is 1000
                MaximumBytesPerSecond = speedLimitToUse, // download speed limit, zero means unlimited
                MinimumSizeOfChunking = 1024*4, // minimum file size for download in parallel, default values is 1024
                RequestConfiguration = // config and customize request headers
                {
                    Accept = "*/*",
                    CookieContainer = new System.Net.CookieContainer(),
                    Headers = new WebHeaderCollection(),
                    UserAgent = Properties.Settings.Default.UserAgent,
                    ProtocolVersion = HttpVersion.Version11, // Default value is HttpVersion.Version11, you can also set it to HttpVersion.Version10
                    KeepAlive = true, // Default value is true
                    UseDefaultCredentials = false,
                }
            };
        }

        /// <summary>
        /// Each new service needs these handlers attached, because received size, speed, total size
        /// and completion reach this object only through them.
        /// </summary>
        private DownloadService CreateDownloadService(DownloadConfiguration config)
        {
            DownloadService ds = new DownloadService(config);
            ds.ChunkDownloadProgressChanged += this.OnChunkDownloadProgressChanged;
            ds.DownloadProgressChanged += this.OnDownloadProgressChanged;
            ds.DownloadFileCompleted += this.OnDownloadFileCompleted;
            ds.DownloadStarted += ThisDownloadService_DownloadStarted;
            return ds;
        }

        /// <summary>
        /// Builds a fresh configuration and service, keeps its package, resets the byte counters
        /// and starts the transfer from the selected source URL to localFilePath.
        /// </summary>
        private async Task SetupDownload()
        {
            if (downloads == null)
            {
                downloads = new List<MediaUrl>();
                // Formats whose lookup returns null are left out, so the list can be shorter than
                // selectedFormats.
                foreach (string fId in fileInfo.selectedFormats)
                {
                    MediaUrl src = MediaInfo.GetMediaUrlByFormatId(this.fileInfo.fileURL, fId);
                    if (src != null)
                    {
                        downloads.Add(src);
                    }
                }
            }

            this.downloaderConfiguration = this.GetDownloadConfiguration();
            this.thisDownloadService = this.CreateDownloadService(downloaderConfiguration);
            // The package reference is kept so that Start can resume this same transfer after a
            // pause, a cancel or a failure.
            this.backupDownloadPackage = this.thisDownloadService.Package;
            // The counters are reset before the transfer starts, so progress from an earlier
            // attempt does not carry over.
            this.resetByteCounter();

            // The transfer task is not awaited, so SetupDownload returns once the request is under
            // way; its outcome arrives in OnDownloadFileCompleted.
            this.thisDownloadService
                .DownloadFileTaskAsync(fileInfo.fileURL[fileInfo.selectedIndexFileURL].sourceUrl, this.fileInfo.localFilePath)
                .ConfigureAwait(false);

        }

        /// <summary>
        /// The total size becomes known only once the server has answered, so it is stored when the
        /// transfer starts.
        /// </summary>
        private void ThisDownloadService_DownloadStarted(object? sender, DownloadStartedEventArgs e)
        {
            bytesToReceive = e.TotalBytesToReceive;
        }

        /// <summary>
        /// Speed is cleared for every outcome. A cancelled transfer leaves the status as Stop sets
        /// it, an error sets error, and success goes on to extension detection and renaming.
        /// </summary>
        private async void OnDownloadFileCompleted(object? sender, AsyncCompletedEventArgs e)
        {
            bytesPerSecond = 0;

            if (e.Cancelled)
                return;

            if (e.Error != null)
            {
                status = mediaStatus.error;
                return;
            }

            checkForStreaming(fileInfo.localFilePath);
            await processDownloadedFile(); // task for finding the correct file extension and moving the file
        }

        /// <summary>
        /// The file is renamed only when another extension was detected; either way the status
        /// becomes downloaded.
        /// </summary>
        private async Task processDownloadedFile()
        {
            // download completed - detect the file extension and move the file
            string newFileName = MediaInfo.detectFileExtension(fileInfo.localFilePath);
            if (!string.IsNullOrEmpty(newFileName))
            {
                string tmpFileName = fileInfo.localFilePath;
                // From here on fileInfo carries the new path, while the file itself stays at
                // tmpFileName until the move below.
                fileInfo.localFilePath = newFileName;
                fileInfo.localFilePath = newFileName;

                await ThumbnailGenerator.saveThumbnailToCache(fileInfo);
                // The overwrite flag replaces a file that already exists under the new name.
                File.Move(tmpFileName, newFileName, true);
            }
            status = mediaStatus.downloaded;
        }

        /// <summary>
        /// Conversion runs on the thread pool. The task is awaited, so the catch block also takes
        /// errors inside it; the encoder's end is reported through FFMpegExited.
        /// </summary>
        private async void runVideoConverter()
        {
            // Without a profile there is no target format, so conversion fails at once and no
            // encoder is created.
            if (fileInfo.outputProfile == null)
            {
                status = mediaStatus.conversionFailed;
                return;
            }

            try
            {
                await Task.Run(async () =>
                {
                    string profileFormat = fileInfo.outputProfile.getProfileFormat();
                    if (!string.IsNullOrEmpty(profileFormat))
                    {
                        if (_videoEncoder == null)
                            _videoEncoder = new VideoConverter();

                        // The encoder is reused, so earlier runs' handlers are removed before they
                        // are attached.
                        _videoEncoder.FFmpegProgress -= _videoEncoder_FFmpegProgress;
                        _videoEncoder.FFMpegExited -= _videoEncoder_FFMpegExited;
                        _videoEncoder.FFmpegProgress += _videoEncoder_FFmpegProgress;
                        _videoEncoder.FFMpegExited += _videoEncoder_FFMpegExited;
                        status = mediaStatus.encoding;

                        // The source path takes the profile's format as its extension and is then
                        // made unique. For example, clip.webm with profile format mp4 gives a name
                        // based on clip.mp4.
                        fileInfo.encodedFilePath = StorageManager.getUniqueFileName(Path.ChangeExtension(fileInfo.localFilePath, profileFormat));
                        await _videoEncoder.convertVideo(fileInfo.localFilePath, fileInfo.encodedFilePath, fileInfo.outputProfile);
                    }
                    else
                        status = mediaStatus.conversionFailed;
                });
            }
            catch (Exception ex)
            {
                status = mediaStatus.conversionFailed;
            }
        }

        /// <summary>
        /// Success needs an output file that exists, is not empty and has a readable duration above
        /// zero. Any other outcome ends as conversionFailed, and a cancel that left the output
        /// empty or absent also ends as conversionFailed.
        /// </summary>
        private async void _videoEncoder_FFMpegExited()
        {
            double duration_new = 0;
            if (File.Exists(fileInfo.encodedFilePath) && new FileInfo(fileInfo.encodedFilePath).Length > 0)
            {
                // A cancel that left output behind keeps the encodingCanceled status and leaves
                // both files in place.
                if (status == mediaStatus.encodingCanceled)
                    return;

                // A duration that cannot be read leaves duration_new at 0, which counts as a
                // failed conversion.
                try
                {
                    TimeSpan encodedDuration = await VideoConverter.getVideoDuration(fileInfo.encodedFilePath);
                    duration_new = encodedDuration.TotalSeconds;
                }
                catch (Exception ex)
                {
                }

                if (duration_new > 0)
                {
                    // Position is set to the full duration that the last progress report gave, so
                    // progress reads as complete.
                    currentTimePosition = durationInSeconds;
                    status = mediaStatus.encodingComplete;

                    if (fileInfo.deleteSrcAfterConvert)
                    {
                        // The source is removed only after a verified conversion, and the item
                        // then points at the encoded file.
                        File.Delete(fileInfo.localFilePath);
                        fileInfo.localFilePath = fileInfo.encodedFilePath;
                    }
                }
                else
                    status = mediaStatus.conversionFailed;
            }
            else
            {
                // An empty output is deleted and the path cleared, so a later run starts without a
                // leftover file.
                if (File.Exists(fileInfo.encodedFilePath))
                    File.Delete(fileInfo.encodedFilePath);

                fileInfo.encodedFilePath = string.Empty;

                status = mediaStatus.conversionFailed;
            }
        }

        /// <summary>
        /// Stores the encoder's latest position and total duration; the duration stored here is the
        /// one FFMpegExited copies into the position on success.
        /// </summary>
        private void _videoEncoder_FFmpegProgress(transcodeProgress progress)
        {
            currentTimePosition = progress.currentTimePosition;
            durationInSeconds = progress.durationInSeconds;
        }

        /// <summary>
        /// runVideoConverter is async void, so Encode returns before conversion ends and the result
        /// appears only through status.
        /// </summary>
        public void Encode()
        {
            runVideoConverter();
        }

        /// <summary>
        /// Gives HLS when the file begins with the playlist marker. A missing file or one shorter
        /// than 7 bytes gives None.
        /// </summary>
        streamType checkForStreaming(string filePath)
        {
            streamType result = streamType.None;

            // HLS playlists start with the 7 bytes "#EXTM3U"
            if (System.IO.File.Exists(filePath))
            {
                Byte[] fileHeader = new Byte[7];

                // Read data from the file using a FileStream object
                System.IO.FileStream fStream = System.IO.File.OpenRead(filePath);
                fStream.Seek(0, SeekOrigin.Begin);
                // Read may return fewer bytes than asked for, so the byte count is checked before
                // the header is compared.
                int readBytes = fStream.Read(fileHeader, 0, 7);
                fStream.Close();

                if (readBytes >= 7)
                {
                    if(  //   #EXTM3U
                         fileHeader[0] == 0x23
                      && fileHeader[1] == 0x45
                      && fileHeader[2] == 0x58
                      && fileHeader[3] == 0x54
                      && fileHeader[4] == 0x4D
                      && fileHeader[5] == 0x33
                      && fileHeader[6] == 0x55
                    )
                    {
                        result = streamType.HLS;
                    }
                }
            }

            return result;
        }

        private void OnDownloadProgressChanged(object? sender, Downloader.DownloadProgressChangedEventArgs e)
        {
            // The library reports speed as a double; the cast to long drops the fraction.
            bytesPerSecond = (long)e.BytesPerSecondSpeed;
            bytesReceived = e.ReceivedBytesSize;
        }

        private void OnChunkDownloadProgressChanged(object? sender, Downloader.DownloadProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Fetches the selected subtitle file in the background, and only when both the local path
        /// and the URL are set and the file is not already on disk. Errors raised while starting,
        /// such as a null subtitles object or a malformed URL, are swallowed.
        /// </summary>
        private void checkForSubtitles()
        {
            try
            {
                if (!string.IsNullOrEmpty(fileInfo.subtitles.localfile)
                && !string.IsNullOrEmpty(fileInfo.subtitles.selectedItem.url)
                && !File.Exists(fileInfo.subtitles.localfile))
                {
                    WebClient myWebClient = new WebClient();
                    myWebClient.DownloadFileAsync(new Uri(fileInfo.subtitles.selectedItem.url), fileInfo.subtitles.localfile);
                }
            }
            catch (Exception ex)
            {
            }
        }

        public async Task Start()
        {
            // After an encode was cancelled or failed, Start reruns the conversion instead of the
            // download.
            if (status == mediaStatus.encodingCanceled || status == mediaStatus.conversionFailed)
                runVideoConverter();
            else
            {
                // A second Start during a transfer changes nothing.
                if (status != mediaStatus.downloading)
                {
                    status = mediaStatus.downloading;

                    // The first Start fetches subtitles and sets up a new service; later ones
                    // reuse the existing service.
                    if (thisDownloadService == null)
                    {
                        checkForSubtitles();
                        await SetupDownload();
                    }
                    else
                    {
                        // Resumes only when the service is paused, cancelled or failed. The resume
                        // is not awaited.
                        if (thisDownloadService.IsPaused || thisDownloadService.IsCancelled || thisDownloadService.Status == DownloadStatus.Failed)
                        {
                            if (backupDownloadPackage != null)
                            {
                                thisDownloadService?.DownloadFileTaskAsync(backupDownloadPackage);
                            }
                        }
                    }
                }
            }
        }

        public async Task Stop()
        {
            // During encoding, the encodingCanceled status is set before cancelling, so
            // FFMpegExited sees it and keeps the files.
            if (status == mediaStatus.encoding)
            {
                status = mediaStatus.encodingCanceled;
                _videoEncoder?.CancelEncoding();
            }
            else
            {
                // An already paused item is left alone. Otherwise the status passes through
                // stopping to paused, and the cancelled transfer's completion handler returns
                // early without changing it.
                if (status != mediaStatus.paused)
                {
                    status = mediaStatus.stopping;
                    await Task.Run(() =>
                    {
                        thisDownloadService?.CancelAsync();
                    }).ConfigureAwait(false);
                    status = mediaStatus.paused;
                }
            }
        }

        /// <summary>
        /// Does nothing before the first Start; an exception from clearing the service is
        /// swallowed.
        /// </summary>
        public void ClearTempFiles()
        {
            try
            {
                thisDownloadService?.Clear();
            }
            catch (Exception ex)
            {
            }
        }

        public string[]? GetTempFiles()
        {
            return null;
        }
    }
}
