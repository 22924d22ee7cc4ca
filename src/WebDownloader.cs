/*
 * Downloads a media item's selected formats over HTTP through the Downloader library's
 * DownloadService, then turns the results into one finished file and can convert it with ffmpeg.
 * Start sets the status to downloading, makes a new cancellation source and runs RunDownloader
 * together with CheckForSubtitles on a background task. RunDownloader builds one DownloadPackage
 * per selected format, downloads each in its own task, records HLS playlists through
 * HLSDownloader, and then calls processDownloadedFile. processDownloadedFile sorts the files by
 * track content, merges a separate video and audio file, waits for subtitles, fixes the extension
 * and may burn subtitles in. The status, the byte counters and the downloads list are shared by
 * these steps and the event handlers; Stop cancels the shared token, and Encode or a restart after
 * a failed conversion runs the converter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Downloader;
using System.Text.RegularExpressions;
using aTubeCatcher.DownloaderEngine.HLS;
using static System.Text.RegularExpressions.Regex;
using System.Diagnostics;
using aTubeCatcher.Properties;
using static aTubeCatcher.MediaInfo;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Documents;

namespace aTubeCatcher
{
    /// <summary>
    /// Implements IGenericDownloader through Start, Stop, ClearTempFiles and GetTempFiles, and
    /// reports progress by writing status, bytesReceived, bytesToReceive and the time fields from
    /// its event handlers and callbacks.
    /// </summary>
    public class WebDownloader : StatusTracker, IGenericDownloader, INotifyPropertyChanged
    {
        /// <summary>
        /// Cap checked by getDownloadServiceAvailable: with 2, a call made while two listed
        /// services report Running gets null instead of a new service.
        /// </summary>
        private const int MAX_DOWNLOADSERVICES = 2;

        /// <summary>
        /// Created on first use by a merge or a conversion and then reused, so handlers attached to
        /// it stay attached between runs.
        /// </summary>
        private VideoConverter _videoEncoder;
        /// <summary>
        /// Lets one RunDownloader body run at a time; a second run blocks on Wait until the first
        /// releases it, either on the early stopped return or after processing.
        /// </summary>
        private SemaphoreSlim semaphoreRunDownloader = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the += updates of the byte counters made from service events and HLS callbacks on
        /// different threads; without it, concurrent read-modify-write steps could lose increments.
        /// </summary>
        private SemaphoreSlim semaphoreBytecounterUpdates = new SemaphoreSlim (1, 1);
        /// <summary>
        /// Keeps the wait for pending package saves in processDownloadedFile to one caller at a
        /// time.
        /// </summary>
        private SemaphoreSlim semaphoreDownloadedFilesProcessor = new SemaphoreSlim(1,1);
        /// <summary>
        /// Bytes per second used as MaximumBytesPerSecond when fileInfo.speedLimit is not above
        /// zero.
        /// </summary>
        public long speedLimit;
        private System.Timers.Timer _timer;
        private HLSDownloader _hlsdownloader;
        /// <summary>
        /// Rebuilt on every RunDownloader call and then patched with the selected URL's headers and
        /// cookies.
        /// </summary>
        public DownloadConfiguration downloaderConfiguration{get;set;}
        /// <summary>
        /// One entry per file to fetch, pairing the MediaUrl with the DownloadPackage that holds
        /// its resume state and target file name; null until the first run builds it.
        /// </summary>
        private List<(MediaUrl urlInfo,DownloadPackage package)> downloads;
        private List<DownloadService> downloadServices;
        /// <summary>
        /// A new source is made by each Start; Stop cancels it, which ends the transfers and HLS
        /// recording and keeps processDownloadedFile from running.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Holds the background work started by Start; Start does not await it, so Start returns
        /// while the download goes on.
        /// </summary>
        private Task DownloaderTask;

        /// <summary>
        /// Returns null when proxy use is off. When it is on but ProxyServer is not a valid URI,
        /// the Uri constructor throws, the setting is turned off and saved, and this and later
        /// calls return null.
        /// </summary>
        public static IWebProxy GetProxy()
        {
            IWebProxy? proxy = null;
            if (Settings.Default.UseProxyServer)
            {
                try
                {
                    proxy = new WebProxy(new Uri(Settings.Default.ProxyServer));
                }
                catch(Exception ex)
                {
                    Settings.Default.UseProxyServer=false;
                    Settings.Default.Save();
                }
            }
            return proxy;
        }

        #region DownloaderEngineConfiguration
        //Downloader Configuration
        private DownloadConfiguration GetDownloadConfiguration()
        {
            // A per-item limit above zero overrides the downloader-wide one, e.g.
            // fileInfo.speedLimit 0 with speedLimit 500000 gives 500000 bytes per second, and
            // fileInfo.speedLimit 200000 gives 200000.
            long bytesPerSecond = (fileInfo.speedLimit > 0) ? fileInfo.speedLimit : speedLimit;

            // Takes a fifth of the available memory in megabytes, e.g. 4000 MB gives 800; if the
            // counter can't be read, the value stays 0.
            int bufferBlockSize = 0;
            try
            {
                using (PerformanceCounter memoryCounter = new PerformanceCounter("Memory", "Available MBytes"))
                {
                    bufferBlockSize = (int)(memoryCounter.NextValue() * 0.2);
                }
            }
            catch (Exception ex)
            {
                // Do nothing
            }
            // The floor of 8 covers both a failed counter and low memory, e.g. 30 MB gives 6,
            // which is raised to 8.
            if (bufferBlockSize < 8)
            {
                bufferBlockSize = 8;
            }

            // Parallel download is on only when ParallelDownloads exceeds 1, and the same count
            // sets both parallel connections and chunk count, so with 4 a file is split into four
            // chunks fetched at once. Each call builds a new cookie container and header
            // collection, so no request state carries over from an earlier run.
            return new DownloadConfiguration()
            {
                // usually, hosts support max to 8000 bytes, default values is 8000
                ParallelDownload = (Settings.Default.ParallelDownloads > 1) ? true : false,
                ParallelCount = Settings.Default.ParallelDownloads,
                BufferBlockSize = 8000,
                ChunkCount = Settings.Default.ParallelDownloads,
                MaxTryAgainOnFailure = Settings.Default.MaxRetries,
                Timeout = Settings.Default.DefaultTimeoutTime,                                   // timeout (millisecond) per stream block reader
                MaximumBytesPerSecond = bytesPerSecond,
                MinimumSizeOfChunking = 1024 * 4,
                RequestConfiguration =
                {
                    Accept = "*/*",
                    // your custom cookies container
                    CookieContainer = new CookieContainer(),
                    // your custom headers
                    Headers = new WebHeaderCollection(),
                    // your custom user agent or your role!

                    UserAgent = Settings.Default.UserAgent,

                    ProtocolVersion = HttpVersion.Version11, // Default value is HTTP 1.1
                    KeepAlive = true,
                    UseDefaultCredentials = false,
                    Proxy = GetProxy(),
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
                }
            };
        }

        /// <summary>
        /// Each service is wired to this instance's handlers, so progress from all parallel
        /// packages adds into the same counters and completion of any package reaches
        /// OnDownloadFileCompleted.
        /// </summary>
        private DownloadService CreateDownloadService(DownloadConfiguration config)
        {
            DownloadService downloadService = new DownloadService(config);

            downloadService.ChunkDownloadProgressChanged += OnChunkDownloadProgressChanged;
            downloadService.DownloadProgressChanged += OnDownloadProgressChanged;
            downloadService.DownloadFileCompleted += OnDownloadFileCompleted;
            downloadService.DownloadStarted += ThisDownloadService_DownloadStarted;
            return downloadService;
        }
        #endregion
        /// <summary>
        /// Adds each package's total size to bytesToReceive, so two packages of 30 MB and 5 MB give
        /// an expected total of 35 MB; any exception here is swallowed.
        /// </summary>
        private void ThisDownloadService_DownloadStarted(object? sender, DownloadStartedEventArgs e)
        {
            try
            {
                semaphoreBytecounterUpdates.Wait();
                bytesToReceive += e.TotalBytesToReceive;
                semaphoreBytecounterUpdates.Release();
            }
            catch (Exception ex)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Clears the speed for every finished package; only a failure that was not a cancellation
        /// marks the item as error, so a Stop does not end in the error state.
        /// </summary>
        private void OnDownloadFileCompleted(object? sender, AsyncCompletedEventArgs e)
        {
            bytesPerSecond = 0;
            if (!e.Cancelled && e.Error != null)
            {
                status = mediaStatus.error;
            }
        }
        #region DownloaderImplementation
        /// <summary>
        /// Builds or reuses the package list, prepares the configuration, downloads every package
        /// in its own task and, when none faulted and no cancellation was requested, runs
        /// processDownloadedFile before releasing the run semaphore.
        /// </summary>
        private async Task RunDownloader()
        {
            semaphoreRunDownloader.Wait();
            // The download list is built once and kept, so a restart resumes the same packages and
            // temp file names instead of creating new ones. Links extracted afresh (reset and
            // restart) replace it, and its partial files are deleted.
            if (downloads!=null && !fileInfo.fileURL.Contains(downloads[0].urlInfo))
            {
                ClearTempFiles();
                downloads=null;
            }
            if (downloads==null)
            {
                downloads= new List<(MediaUrl, DownloadPackage)> ();
                // Each selected format id is looked up in the URL list, and ids with no match are
                // skipped. The first package uses localFilePath as it is, later ones get their
                // index appended, e.g. a path P gives P, P2, P3, and each is then made unique on
                // disk.
                if (fileInfo.selectedFormats!=null)
                {
                    int index=1;
                    foreach (string sel_format in fileInfo.selectedFormats)
                    {
                        MediaUrl selUrl=MediaInfo.GetMediaUrlByFormatId(this.fileInfo.fileURL,sel_format);
                        if(selUrl!=null)
                        {
                            DownloadPackage download_package=new DownloadPackage();
                            download_package.Urls = new string[1] { selUrl.sourceUrl };
                            download_package.FileName = fileInfo.localFilePath;
                            if (index>1)
                                download_package.FileName+=index.ToString();
                            download_package.FileName=StorageManager.getUniqueFileName(download_package.FileName);
                            index++;
                            downloads.Add((selUrl,download_package));
                        }
                    }

                }

                // When no format was selected or none matched, one package uses the selected URL,
                // falling back to index 0 when selectedIndexFileURL is out of range, e.g. -1 or
                // equal to Count.
                if (downloads.Count<1)
                {
                    DownloadPackage package = new DownloadPackage();
                    package.Urls = new string[1] { fileInfo.fileURL[((fileInfo.selectedIndexFileURL >= 0 && fileInfo.selectedIndexFileURL < fileInfo.fileURL.Count) ? fileInfo.selectedIndexFileURL : 0)].sourceUrl };
                    package.FileName = fileInfo.localFilePath;
                    downloads.Add((fileInfo.fileURL[((fileInfo.selectedIndexFileURL >= 0 && fileInfo.selectedIndexFileURL < fileInfo.fileURL.Count) ? fileInfo.selectedIndexFileURL : 0)],package));
                }

            } 

            // Rebuilt on resumes as well, so proxy, speed and retry settings are read again on
            // each run.
            downloaderConfiguration = GetDownloadConfiguration();
            // The selected URL's header collection replaces the default one, and User-Agent and
            // Referer found in it also set the dedicated properties; cookies go into a Cookie
            // header on whichever collection is current. With selectedIndexFileURL outside the
            // list the indexer throws, and the empty catch keeps the defaults from
            // GetDownloadConfiguration.
            try
            {
                //apply the headers and cookies of the selected url
                if (fileInfo.fileURL[fileInfo.selectedIndexFileURL].http_headers!=null)
                {
                    downloaderConfiguration.RequestConfiguration.Headers=fileInfo.fileURL[fileInfo.selectedIndexFileURL].http_headers;
                    if (downloaderConfiguration.RequestConfiguration.Headers.AllKeys.Contains("User-Agent"))
                    {
                        downloaderConfiguration.RequestConfiguration.UserAgent=downloaderConfiguration.RequestConfiguration.Headers["User-Agent"];
                    }   
                    if (downloaderConfiguration.RequestConfiguration.Headers.AllKeys.Contains("Referer"))
                    {
                        downloaderConfiguration.RequestConfiguration.Referer=downloaderConfiguration.RequestConfiguration.Headers["Referer"];
                    }
                }
                if (!string.IsNullOrEmpty(fileInfo.fileURL[fileInfo.selectedIndexFileURL].cookies))
                {
                    downloaderConfiguration.RequestConfiguration.Headers.Add("Cookie",fileInfo.fileURL[fileInfo.selectedIndexFileURL].cookies);
                }
            }
            catch(Exception ex)
            {

            }
            // Reset on each run; getDownloadServiceAvailable counts the running services in this
            // list.
            downloadServices = new List<DownloadService>();
            // A Stop that arrived while the list was built leaves the status stopping, paused or
            // stopped, and the run ends here with no service started; the run semaphore has to be
            // released on this path or the next run would block.
            if (status == mediaStatus.stopping || status == mediaStatus.paused || status == mediaStatus.stopped)
            {
                semaphoreRunDownloader.Release();
                return;
            }


            //Restrict the number of concurrent downloads per host. There were problems, that slave downloaders were failing due to to many subsequent downloads by youtube-dl or yt-dlp (throttled)
            var concurrencySemaphore = new SemaphoreSlim(3);
            List<Task> tasks = new List<Task>();

            // One task per package. The loop exits at once for a package that is running,
            // completed or saved, which skips finished files on a resume; otherwise a new service
            // downloads it while holding one of the three slots of the concurrency semaphore.
            downloads.ForEach((package) =>
            {
                Task task = Task.Run(async () =>
                {
                    while (true) 
                    {
                        if (package.package.Status == DownloadStatus.Running || package.package.Status == DownloadStatus.Completed || package.package.IsSaveComplete)
                        {
                            break;
                        }
                        DownloadService? downloadService = CreateDownloadService(this.downloaderConfiguration);
                        if (downloadService != null)
                        {
                            // Wait until a concurrency slot is available
                            await concurrencySemaphore.WaitAsync();
                            // Cancelling the source created by Start ends this transfer.
                            await downloadService!.DownloadFileTaskAsync(package.package, cancellationTokenSource.Token);
                            // Release the concurrency slot
                            concurrencySemaphore.Release();
                            // A downloaded body that starts with the HLS playlist signature is a
                            // live playlist, not media: the recorder then writes the stream into
                            // the same file name, the item is marked as recording, and progress is
                            // shown as indeterminate.
                            if (checkForStreaming(package.package.FileName) == streamType.HLS)
                            {
                                status = mediaStatus.recording;
                                _hlsdownloader = new HLSDownloader();

                                // Sizes reported by the recorder are added under the same
                                // semaphore as the HTTP events, since the callbacks can arrive on
                                // other threads.
                                _hlsdownloader.totalbytesToDownload.ProgressChanged += (s, e) =>
                                {
                                    try
                                    {
                                        semaphoreBytecounterUpdates.Wait();
                                        bytesToReceive += e;
                                        semaphoreBytecounterUpdates.Release();
                                    }
                                    catch (Exception ex)
                                    {
                                        //Do nothing
                                    }
                                };

                                // The recorder reports seconds and the tracker stores
                                // milliseconds, e.g. 12.5 becomes 12500.
                                _hlsdownloader.progressRecordedTime.ProgressChanged += (s, e) =>
                                {
                                    recordedTimeMs = Convert.ToInt64(e * 1000);
                                };

                                _hlsdownloader.downloadedByteCount.ProgressChanged += (s, e) =>
                                {
                                    bytesReceived += e;
                                };
                                isIndeterminateProgress = true;
                                // The limit is passed in seconds, e.g. a
                                // maxLiveStreamRecordingTimeMs of 600000 gives 600.0; the recorder
                                // receives the same cancellation source, so Stop reaches the
                                // recording too.
                                await _hlsdownloader.RecordStreamAsync(package.urlInfo, package.package.FileName, cancellationTokenSource, fileInfo.maxLiveStreamRecordingTimeMs / 1000.0);
                                // Clearing the field drops the recorder's files from GetTempFiles
                                // once recording has ended.
                                _hlsdownloader = null;
                                isIndeterminateProgress=false;
                            }

                            downloadService = null;
                            break;
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                });
                tasks.Add(task);
            });





            // Processing starts only when every package task ended without fault and no
            // cancellation was requested. ContinueWith with an async lambda returns a task of a
            // task; Unwrap makes this await wait for processDownloadedFile itself and not just for
            // its start.
            await Task.WhenAll(tasks).ContinueWith(async t =>
                {
                    if (!t.IsFaulted && !cancellationTokenSource.IsCancellationRequested)
                    {
                        await processDownloadedFile();
                    }
                }
           , TaskScheduler.Default).Unwrap();

                // Released only after processing, so a new run can't rebuild the package list
                // while files are merged or moved.
                semaphoreRunDownloader.Release();
                if (cancellationTokenSource!=null)
                {
                    // On a normal end the received count is set to the expected total, so progress
                    // reads complete even if the events counted fewer bytes; after a cancel the
                    // partial count stays.
                    if(!cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        bytesReceived=bytesToReceive;
                    }
                }


                resetByteCounter();


        }

        /// <summary>
        /// Counts the listed services whose status is Running and creates a new one, adding it to
        /// the list, only while that count is below MAX_DOWNLOADSERVICES; otherwise it returns
        /// null, so a caller must handle null. The inner lock on the same list re-enters the
        /// monitor the thread already holds.
        /// </summary>
        private DownloadService getDownloadServiceAvailable()
        {
            int activeCount = 0;
            DownloadService? returnDownloadService = null;
            lock (downloadServices)
            {
                foreach (DownloadService downloadService in downloadServices)
                {
                    if (downloadService.Status == DownloadStatus.Running)
                    {
                        activeCount++;
                    }
                }
                if (activeCount < MAX_DOWNLOADSERVICES)
                {
                    returnDownloadService = CreateDownloadService(downloaderConfiguration);
                    lock (downloadServices)
                    {
                        downloadServices.Add(returnDownloadService);
                    }
                }
            }
            return returnDownloadService;
        }

        /// <summary>
        /// Polls each package once a second until it stops saving, and returns with nothing
        /// processed if any package did not save completely. It then classifies the files, merges
        /// or selects one result, waits for subtitles, fixes the extension, may burn subtitles in,
        /// and marks the item downloaded.
        /// </summary>
        private async Task processDownloadedFile()
        {
            semaphoreDownloadedFilesProcessor.Wait();
            foreach((MediaUrl urlInfo, DownloadPackage package) item in downloads )
            {
                await Task.Run(async () =>
                    {
                        while (item.package.IsSaving)
                        {
                            await Task.Delay(1000);
                        }
                    }).ConfigureAwait(false);
                // One incomplete package stops processing of all of them, since the merge needs
                // every part; the semaphore is released on this early return as well.
                if (!item.package.IsSaveComplete)
                {
                    semaphoreDownloadedFilesProcessor.Release();
                    return;
                }

            }
            semaphoreDownloadedFilesProcessor.Release();
            // An item already marked downloaded or switch_downloader is not processed a second
            // time.
            if ( status == mediaStatus.downloaded || status == mediaStatus.switch_downloader)
            {
                return;
            }

            //Merging file if there is both audio and video and file got selected as AUDIOONLY or VIDEOONLY
            isIndeterminateProgress=true;
            if (_videoEncoder==null)
                _videoEncoder=new VideoConverter();

            // Each file is classified by its track counts as video only, audio only or both; a
            // file with neither track lands in no list.
            List<MyLibraryItem> videoFiles = new List<MyLibraryItem>();
            List<MyLibraryItem> audioFiles = new List<MyLibraryItem>();
            List<MyLibraryItem> videoWtihAudioFiles = new List<MyLibraryItem>();
            foreach ((MediaUrl urlInfo, DownloadPackage package) item in this.downloads)
            {
                MyLibraryItem videoInfo =await _videoEncoder.getVideoInformation(item.package.FileName);
                videoInfo.localFilePath=item.package.FileName;
                if (videoInfo.videoTrackCount>0 && videoInfo.audioTrackCount==0)
                {
                    videoFiles.Add(videoInfo);
                }
                else if(videoInfo.audioTrackCount>0 && videoInfo.videoTrackCount==0)
                {
                    audioFiles.Add(videoInfo);
                }
                else if(videoInfo.audioTrackCount>0 && videoInfo.videoTrackCount>0)
                {
                    videoWtihAudioFiles.Add(videoInfo);
                }
                

            }
            string ffmpegArguments;
            string tempFileName;
            // A file that already has both tracks wins and becomes the result, even when separate
            // video and audio files exist; the first video and first audio file are merged only
            // when no file has both.
            if (videoWtihAudioFiles.Count>0)
            {
                this.fileInfo.localFilePath=videoWtihAudioFiles[0].localFilePath;
            }
            else if (videoFiles.Count>0 && audioFiles.Count>0)
            {
                status = mediaStatus.mergingVideoAndAudioStreams;
                // The first pass copies the first video stream of input 0 and the first audio
                // stream of input 1 without re-encoding into a random name with .mp4 in the
                // video's folder.
                ffmpegArguments = " -i \"" + videoFiles[0].localFilePath + "\"";
                ffmpegArguments += " -i \"" + audioFiles[0].localFilePath + "\"";
                ffmpegArguments += " -map 0:v:0 -map 1:a:0 -c:v copy -c:a copy ";
                //The merged file gets a temp filename 
                // Get the directory path of the input path
                string tempPath = videoFiles[0].localFilePath;
                // Generate a random file name
                string randomFileName = System.IO.Path.GetRandomFileName();
                // Combine the directory path with the random file name
                string targetExtension=".mp4";
                tempFileName=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(tempPath), randomFileName);
                tempFileName = System.IO.Path.ChangeExtension(tempFileName, targetExtension);
                //Make sure that the file name is unique since actually the filename of one of the original files will be used for the merged file
                fileInfo.localFilePath=StorageManager.getUniqueFileName(System.IO.Path.ChangeExtension(fileInfo.localFilePath, targetExtension));
                ffmpegArguments += " -threads 0 -y \"" + tempFileName + "\"";
                await _videoEncoder.executeFFMPEG(ffmpegArguments,false);
                MyLibraryItem mergedVideoInfo=await _videoEncoder.getVideoInformation(tempFileName);
                // When the copy pass produced no tracks, the streams are joined again through a
                // concat filter, which re-encodes; the output name stays the same, since the
                // extension is taken from tempFileName itself.
                if (mergedVideoInfo.audioTrackCount==0 && mergedVideoInfo.videoTrackCount==0)
                {
                    //Try to merge the audio and video streams with the filters
                    targetExtension=System.IO.Path.GetExtension(tempFileName);
                    tempFileName=System.IO.Path.ChangeExtension(tempFileName,targetExtension);
                    ffmpegArguments = " -i \"" + videoFiles[0].localFilePath + "\"";
                    ffmpegArguments += " -i \"" + audioFiles[0].localFilePath + "\"";
                    ffmpegArguments += " -filter_complex \"[0:v:0][1:a:0]concat=n=1:v=1:a=1[outv][outa]\" -map \"[outv]\" -map \"[outa]\" ";
                    ffmpegArguments += " -threads 0 -y \"" + tempFileName + "\"";
                    await _videoEncoder.executeFFMPEG(ffmpegArguments,false);
                    mergedVideoInfo=await _videoEncoder.getVideoInformation(tempFileName);
                }
                // With both tracks present, the two source files are deleted. Otherwise the video
                // file stays the result, and the audio is kept beside it under a unique name with
                // an Audio_ prefix, using the corrected extension when one is detected, e.g.
                // Audio_song.m4a.
                if (mergedVideoInfo.videoTrackCount>0 && mergedVideoInfo.audioTrackCount>0)
                {
                    File.Delete(videoFiles[0].localFilePath);
                    File.Delete(audioFiles[0].localFilePath);
                }
                else
                {
                    //Theere is no embedded audio, use the downloaded audio file as separate file in the library
                    if (File.Exists(this.fileInfo.localFilePath))
                    {
                        File.Delete(this.fileInfo.localFilePath);
                    }
                    // The failed merge output must not replace the video below.
                    File.Delete(tempFileName);
                    this.fileInfo.localFilePath=videoFiles[0].localFilePath;
                    string audioFileName=MediaInfo.detectFileExtension(audioFiles[0].localFilePath);
                    if (string.IsNullOrEmpty(audioFileName))
                        audioFileName=audioFiles[0].localFilePath;
                    audioFileName=StorageManager.getUniqueFileName(Path.Combine(Path.GetDirectoryName(audioFileName),"Audio_" + Path.GetFileName(audioFileName)));
                    File.Move(audioFiles[0].localFilePath,audioFileName,true);
                }
                // The temp file is still present only after a successful merge, since the failure
                // branch deletes it; the thumbnail is cached before the merged file is moved onto
                // the unique target path.
                if (File.Exists(tempFileName))
                {
                    await ThumbnailGenerator.saveThumbnailToCache(fileInfo);
                    File.Move(tempFileName,fileInfo.localFilePath,true);
                }

            }
            else if (videoFiles.Count>0)
            {
                this.fileInfo.localFilePath=videoFiles[0].localFilePath;
            }
            else if (audioFiles.Count>0)
            {
                this.fileInfo.localFilePath=audioFiles[0].localFilePath;
            }
            //If Subtitles are set to insert into video then we need to wait till subtitles have finished to download before continuing
            if (!string.IsNullOrEmpty(fileInfo.subtitles.localfile))
            {
                int timeOut=0;
                while(fileInfo.subtitles.isDownloading)
                {
                    await Task.Delay(1000);
                    timeOut++;
                    if (timeOut>15)
                    {
                        break;
                    }
                }
            }
            //Check if file format and file extension match and use known extension otherwise
            string newFileName=MediaInfo.detectFileExtension(this.fileInfo.localFilePath);
            if (!string.IsNullOrEmpty(newFileName))
            {
                tempFileName=this.fileInfo.localFilePath;
                this.fileInfo.localFilePath=newFileName;
                this.fileInfo.localFilePath=newFileName;
                await ThumbnailGenerator.saveThumbnailToCache(fileInfo);
                //insert subtitles if desired
                bool _insertSubtitles=false;
                // Subtitles are burned in only when insertion is on, the subtitle file exists, no
                // output profile is set, since runVideoConverter adds them during conversion in
                // that case, and the source has a video stream; .Result blocks this thread on the
                // media probe.
                if (!string.IsNullOrEmpty(fileInfo.subtitles.localfile) && fileInfo.subtitles.insertIntoVideo && this.fileInfo.outputProfile==null && System.IO.File.Exists(fileInfo.subtitles.localfile) && _videoEncoder.getVideoInformation(tempFileName).Result.videoTrackCount>0)// Only weriter to VIDEo Stream if there is a video stream
                {
                    _insertSubtitles=true;
                }
                if (_insertSubtitles)
                {
                    status = mediaStatus.inserting_subtitles;
                    await VideoConverter.BurnSubtitlesInvideo(tempFileName,newFileName,fileInfo.subtitles.localfile);
                    // If the burned output has no video track, the original is moved over it, so
                    // an audio-only result still ends up at the new name.
                    if (_videoEncoder.getVideoInformation(newFileName).Result.videoTrackCount>0)
                    {
                        File.Delete(tempFileName);
                    }
                    else //fall back for audio only
                    {
                        status = mediaStatus.copying;
                        File.Move(tempFileName,newFileName,true);
                    }
                }
                else
                {
                    status = mediaStatus.copying;
                    File.Move(tempFileName,newFileName,true);         
                }
            }
            // Every path that got past the save checks ends here as downloaded, including the case
            // where no file matched any list.
            isIndeterminateProgress=false;
            status = mediaStatus.downloaded;
        }

        #region VIDEOCONVERTERFUNCTIONS
        //Video conversion

 

        private async void runVideoConverter()
        {
            // Being async void, callers can't await it; the outcome arrives through status, which
            // is set here only on failure and otherwise by _videoEncoder_FFMpegExited.
            status = mediaStatus.encoding;

                // Without an output profile there is nothing to convert to, so the item goes
                // straight to conversionFailed, a status from which Start runs the converter
                // again.
                if (fileInfo.outputProfile == null)
                {
                    status = mediaStatus.conversionFailed;
                    return;
                }

  
                try
                {
                    // Conversion runs in the background; its end is reported through the
                    // FFMpegExited handler, and an error inside the task reaches the catch below.
                    await Task.Run(async () =>
                    {
                        String fileFormat = fileInfo.outputProfile.getProfileFormat();
                        if (!string.IsNullOrEmpty(fileFormat))
                        {
                            if (_videoEncoder==null)
                                _videoEncoder = new VideoConverter();

                            // The encoded path is the source path with the profile's format as its
                            // extension, made unique on disk, e.g. clip.webm with format mp4 gives
                            // clip.mp4 or a unique variant of it.
                            this.fileInfo.encodedFilePath = StorageManager.getUniqueFileName(System.IO.Path.ChangeExtension(fileInfo.localFilePath, fileFormat));
                            SubtitlesInfo? subtitleInfo = null;
                            // Subtitles are passed to the encoder only when insertion is on, the
                            // subtitle file exists and the source has a video stream; null means
                            // none are added.
                            if (fileInfo.subtitles.insertIntoVideo && !string.IsNullOrEmpty(fileInfo.subtitles.localfile) && System.IO.File.Exists(fileInfo.subtitles.localfile) && _videoEncoder.getVideoInformation(fileInfo.localFilePath).Result.videoTrackCount>0)// Only weriter to VIDEo Stream if there is a video stream
                            {
                                subtitleInfo = fileInfo.subtitles;
                            }
                            // The encoder is reused, so earlier runs' handlers are removed before
                            // they are attached.
                            _videoEncoder.FFmpegProgress -= new VideoConverter.reportTranscodingProgress(_videoEncoder_FFmpegProgress);
                            _videoEncoder.FFMpegExited -= new VideoConverter.reportFFMpegExited(_videoEncoder_FFMpegExited);
                            _videoEncoder.FFmpegProgress += new VideoConverter.reportTranscodingProgress(_videoEncoder_FFmpegProgress);
                            _videoEncoder.FFMpegExited += new VideoConverter.reportFFMpegExited(_videoEncoder_FFMpegExited);
                            // Completion is not handled after this await; the result is decided in
                            // the exit handler once ffmpeg ends.
                            await _videoEncoder.convertVideo(fileInfo.localFilePath, fileInfo.encodedFilePath, fileInfo.outputProfile, "", subtitleInfo).ConfigureAwait(false);
                        }
                        else
                        {
                            status = mediaStatus.conversionFailed;
                        }
                    });


                }
                catch (Exception ex)
                {
                    status = mediaStatus.conversionFailed;
                }
        }


        /// <summary>
        /// Decides the conversion result: unless the item was cancelled or is already complete, a
        /// non-empty output with a readable positive duration counts as success. Every other
        /// outcome deletes the partial output, clears encodedFilePath and sets conversionFailed,
        /// which also replaces encodingCanceled.
        /// </summary>
        private async void _videoEncoder_FFMpegExited()
        {

            if (status != mediaStatus.encodingCanceled && status != mediaStatus.encodingComplete)
            {
                if (File.Exists(fileInfo.encodedFilePath) && new FileInfo(fileInfo.encodedFilePath).Length>0)
                {
                    double durationInSeconds = 0;
                    try
                    {
                        TimeSpan videoDuration = await VideoConverter.getVideoDuration(fileInfo.encodedFilePath);
                        durationInSeconds = videoDuration.TotalSeconds;
                    }
                    catch (Exception ex)
                    {
                        // Ignore exception
                    }

                    if (durationInSeconds > 0)
                    {
                        // The position is set to the total last reported by the progress handler,
                        // so at completion position and duration are equal.
                        currentTimePosition = this.durationInSeconds;
                        status = mediaStatus.encodingComplete;
                        //Delete source file after conversion
                        if (fileInfo.deleteSrcAfterConvert)
                        {
                            File.Delete(fileInfo.localFilePath);
                            fileInfo.deleteSrcAfterConvert = false;
                            fileInfo.localFilePath = fileInfo.encodedFilePath;
                            fileInfo.encodedFilePath = "";
                        }
                    }
                    else
                    {
                        status = mediaStatus.conversionFailed;
                    }
                }
            }

            if (status!=mediaStatus.encodingComplete)
            {
                if (File.Exists(fileInfo.encodedFilePath))
                {
                    File.Delete(fileInfo.encodedFilePath);
                }

                fileInfo.encodedFilePath = string.Empty;
                status = mediaStatus.conversionFailed;
            }


        }

        /// <summary>
        /// Keeps the latest position and total reported by ffmpeg; the exit handler reads
        /// durationInSeconds back when a conversion succeeds.
        /// </summary>
        private void _videoEncoder_FFmpegProgress(transcodeProgress progress)
        {
            currentTimePosition = progress.currentTimePosition;
            durationInSeconds = progress.durationInSeconds;
        }

        #endregion




        #endregion

        /// <summary>
        /// Starts the conversion without waiting for it; the result shows up through status.
        /// </summary>
        public void Encode()
        {
            runVideoConverter();
        }

        /// <summary>
        /// Reads at most the first seven bytes, so a missing file or one shorter than seven bytes
        /// is None. Seven bytes matching the first fixed signature mean HLS and six matching the
        /// second mean DASH; RunDownloader acts only on HLS.
        /// </summary>
        private streamType checkForStreaming(string filePath)
        {
            streamType filetype = streamType.None;
            if (File.Exists(filePath))
            {
                byte[] header = new byte[7];
                FileStream fs = File.OpenRead(filePath);
                fs.Seek(0, SeekOrigin.Begin);
                var bytesRead = fs.Read(header, 0, 7);
                fs.Close();
                if (bytesRead >= 7)
                {
                    if (((header[0] == 0x23) && (header[1] == 0x45) &&
                         (header[2] == 0x58) && (header[3] == 0x54) &&
                         (header[4] == 0x4D) && (header[5] == 0x33) &&
                         (header[6] == 0x55)))
                    {
                        filetype = streamType.HLS;
                    }
                    else if (((header[0] == 0x3c) && (header[1] == 0x3f) &&
                         (header[2] == 0x78) && (header[3] == 0x6d) &&
                         (header[4] == 0x6c) && (header[5] == 0x20)))
                    {
                        filetype = streamType.DASH;
                    }
                }
            }
            return filetype;
        }


        /// <summary>
        ///     Progressive donwload event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDownloadProgressChanged(object sender, Downloader.DownloadProgressChangedEventArgs e)
        {
            // ProgressedByteSize is the amount added since the previous event, so summing it
            // across all packages gives the combined count, e.g. events of 8000 and 16000 bytes
            // add 24000.
            try
            {
                semaphoreBytecounterUpdates.Wait();
                bytesReceived += e.ProgressedByteSize;
                semaphoreBytecounterUpdates.Release();
            }
            catch (Exception ex)
            {
                //Do nothing
            }
            // The speed is overwritten, not summed, so with two parallel packages it shows
            // whichever reported last.
            bytesPerSecond = (long)e.AverageBytesPerSecondSpeed;
        }
        /// <summary>
        ///     Chunking donwload event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnChunkDownloadProgressChanged(object sender, Downloader.DownloadProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Fetches the subtitle only when a target path and a URL are set and the file does not
        /// exist yet, so a resumed download does not fetch it again. isDownloading is set before
        /// the fetch and cleared after it for processDownloadedFile to poll; a null result or an
        /// error writes nothing but still clears the flag.
        /// </summary>
        private async Task CheckForSubtitles()
        {
            try
            {
                if (!string.IsNullOrEmpty(fileInfo.subtitles.localfile) && !string.IsNullOrEmpty(fileInfo.subtitles.selectedItem.url) && !System.IO.File.Exists(fileInfo.subtitles.localfile))
                {
                    fileInfo.subtitles.isDownloading = true;
                    await Task.Run(() => {
                        try
                        {
                            byte[] fileBytes = GalneLioFileUtils.GetFileFromUrl(fileInfo.subtitles.selectedItem.url);
                            if (fileBytes != null)
                            {
                                File.WriteAllBytes(fileInfo.subtitles.localfile, fileBytes);
                            }
                        } catch (Exception ex)
                        {
                            //Do nothing
                        }
                    });

                    fileInfo.subtitles.isDownloading = false;

                }
            } catch (Exception ex)
            {
                //Do Nothing
            }

        }

        #region IGenericDownloaderFunctions
        /// <summary>
        /// A cancelled encode or failed conversion restarts only the converter. Otherwise, unless
        /// already downloading, an empty URL list returns the item to newDownload; else the item is
        /// marked downloading and the work starts in the background, with the subtitle task awaited
        /// last so the background work ends only after both.
        /// </summary>
        public async Task Start()
        {
            if (status == mediaStatus.encodingCanceled || status == mediaStatus.conversionFailed)
            {
                runVideoConverter();
            }
            else if (status != mediaStatus.downloading)
            {
                if (fileInfo.fileURL == null || fileInfo.fileURL.Count < 1)
                {
                    status = mediaStatus.newDownload;
                    return;
                }

                status = mediaStatus.downloading;
                cancellationTokenSource = new CancellationTokenSource();
                DownloaderTask = Task.Run(async () => {
                    // Subtitles are fetched alongside the download: processDownloadedFile waits for them.
                    Task subtitlesTask = CheckForSubtitles();
                    await RunDownloader().ConfigureAwait(false);
                    await subtitlesTask.ConfigureAwait(false);
                }, cancellationTokenSource.Token); 

            }
        }

        /// <summary>
        /// During encoding or merging only the ffmpeg work is cancelled, and the exit handler later
        /// turns encodingCanceled into conversionFailed. Otherwise the token is cancelled and the
        /// item goes through stopping to paused; a further Stop while paused does nothing.
        /// </summary>
        public async Task Stop()
        {

            if (status == mediaStatus.encoding || status == mediaStatus.mergingVideoAndAudioStreams)
            {                
                status = mediaStatus.encodingCanceled;
                _videoEncoder?.CancelEncoding();
            }
            else if (status != mediaStatus.paused)
            {
                status = mediaStatus.stopping;
                if (_timer != null)
                {
                    _timer.Enabled = false;
                }
                if(cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                }
                status = mediaStatus.paused;
            }
        }

        /// <summary>
        /// Deletes every package file on disk, finished or partial; an error such as a locked file
        /// ends the loop silently, so later files may remain.
        /// </summary>
        public void ClearTempFiles()
        {
            try
            {
                if (downloads == null)
                {
                    return;
                }
                foreach ((MediaUrl urlInfo, DownloadPackage package) item in this.downloads)
                {
                    if (File.Exists(item.package.FileName))
                    {
                        File.Delete(item.package.FileName);
                    }
                }



            }
            catch (Exception ex)
            {
                //Do nothing
            }
        }
        /// <summary>
        /// Returns null before the first run. The array has one slot more than the package count,
        /// and that slot stays null when the recorder has no files; with recorder files it is
        /// resized to packages plus recorder files, e.g. 2 packages and 3 recorder files give 5
        /// entries.
        /// </summary>
        public string[] GetTempFiles()
        {
            if (this.downloads == null)
            {
                return null;
            }
            string[] tempFiles=new string[this.downloads.Count+1];
            for(int index=0;index<this.downloads.Count;index++)
            {
                tempFiles[index]=this.downloads[index].package.FileName;
            }
            //If there are additional temp files from the HLSdownloader add them to the temp fle array
            string[] HLSTempFiles=_hlsdownloader?.GetTempFiles();
            if (HLSTempFiles!=null)
            {
                Array.Resize(ref tempFiles, this.downloads.Count+HLSTempFiles.Length);
                HLSTempFiles.CopyTo(tempFiles,this.downloads.Count);
            }
            return tempFiles;
        }
        #endregion
    }
}
