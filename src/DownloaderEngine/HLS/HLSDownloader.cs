/*
 * Records an HLS stream to one local video file by parsing M3U8 playlists, downloading their media
 * segments to temporary files and joining them. RecordStreamAsync fetches the first playlist and
 * keeps taking the highest-bandwidth variant until it reaches a playlist with segments. It then
 * downloads segments two at a time with retries, while a timer re-reads live playlists and appends
 * new segments to the shared list under a lock. When the end list, the time limit or VOD content
 * stops the loop, the segment files are concatenated into a .ts file, which ffmpeg remuxes into
 * the destination file. A semaphore serializes the recorded-time and byte counters that concurrent
 * segment tasks update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Globalization;

namespace aTubeCatcher.DownloaderEngine.HLS
{
    /// <summary>
    /// One instance drives one recording at a time: RecordedTime, downloadedBytes and GetTempFiles
    /// are overwritten by each RecordStreamAsync call.
    /// </summary>
    public class HLSDownloader
    {
        /// <summary>
        /// Receives the running total of RecordedTime after each finished segment;
        /// Progress&lt;T&gt; posts its handlers to the synchronization context captured when the
        /// field is initialized.
        /// </summary>
        public Progress<double> progressRecordedTime = new Progress<double>();
        /// <summary>
        /// Reports the byte count of each finished segment, not a running total; the running total
        /// is kept in downloadedBytes.
        /// </summary>
        public Progress<long> downloadedByteCount = new Progress<long>();
        /// <summary>
        /// Reports each segment response's Content-Length, or -1 when the server sends none, so it
        /// describes one segment rather than the whole recording.
        /// </summary>
        public Progress<long> totalbytesToDownload = new Progress<long>();
        /// <summary>
        /// Sum in seconds of the EXTINF durations of segments fully written so far; reset to 0 at
        /// the start of RecordStreamAsync and compared there against the time limit.
        /// </summary>
        public double RecordedTime;
        /// <summary>
        /// Running byte total across all segments, added to under the same semaphore as
        /// RecordedTime.
        /// </summary>
        public long downloadedBytes;

        /// <summary>
        /// Single-permit semaphore so that two segment tasks finishing together do not lose an
        /// update to RecordedTime or downloadedBytes.
        /// </summary>
        private SemaphoreSlim semaphoreRecordedTimeCounter = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Returns the temporary file paths of the current recording; RecordStreamAsync assigns the
        /// implementation once the init section, if any, is downloaded.
        /// </summary>
        public delegate string[] GetTempFilesDelegate();
        //Implementing a property with a delegate
        public GetTempFilesDelegate GetTempFiles { get; set; }


        /// <summary>
        /// Drops variants with no URI, then sorts by numeric BANDWIDTH descending and breaks ties
        /// by width times height descending. For example, two variants at 3000000 with 1280x720 and
        /// 1920x1080 give 921600 and 2073600 pixels, so the 1080 one wins. A null resolution makes
        /// the product null, which sorts last. int.Parse throws when a variant has no or a
        /// non-numeric BANDWIDTH, and an empty list yields null.
        /// </summary>
        private M3U8StreamInfo GetHighestQualityStreamWithAudio(List<M3U8StreamInfo> streamInfos)
        {
            return streamInfos
                .Where(stream => stream.Uri != null)
                .Select(stream => new
                {
                    Stream = stream,
                    Bandwidth = int.Parse(stream.Bandwidth),
                    Resolution = ParseResolution(stream.Resolution)
                })
                .OrderByDescending(stream => stream.Bandwidth)
                .ThenByDescending(stream => stream.Resolution?.Item1 * stream.Resolution?.Item2)
                .Select(stream => stream.Stream)
                .FirstOrDefault();
        }
        /// <summary>
        /// "1920x1080" gives (1920, 1080); null, "1920", "1920x" or non-numeric parts give null,
        /// which the caller treats as having no resolution.
        /// </summary>
        private (int Width, int Height)? ParseResolution(string resolution)
        {
            var dimensions = resolution?.Split('x');
            if (dimensions != null && dimensions.Length == 2 && int.TryParse(dimensions[0], out var width) && int.TryParse(dimensions[1], out var height))
            {
                return (width, height);
            }
            return null;
        }

        /// <summary>
        /// A null result means the playlist lists no variants. RecordStreamAsync takes that as
        /// having reached a media playlist, or as having run out of variants to try.
        /// </summary>
        private M3U8StreamInfo ProcessStreamInfos(M3U8Playlist masterPlaylist)
        {
            M3U8StreamInfo m3U8StreamInfo = null;
            if (masterPlaylist.StreamInfos?.Count() > 0)
            {
                 m3U8StreamInfo = GetHighestQualityStreamWithAudio(masterPlaylist.StreamInfos);
            }

            return m3U8StreamInfo;
        }

        /// <summary>
        /// Resolves the media playlist, starts the refresh timer for live content, downloads
        /// segments until an exit condition holds, then joins them. Any
        /// maxSecondsToRecordForLiveStreams of zero or below, such as the default -1, means no time
        /// limit.
        /// </summary>
        public async Task RecordStreamAsync(MediaUrl mediaUrl, string destFile, CancellationTokenSource cts, double maxSecondsToRecordForLiveStreams = -1)
        {
            // Get initial playlist file
            RecordedTime = 0;

            // The playlist URL is used as given; it may be an http(s) or file URI, as
            // ReadContentFromUri decides.
            var currentPlaylistUrl = mediaUrl.sourceUrl;
            // Every temporary segment file and the joined .ts file are written next to the
            // destination file.
            var localPath = Path.GetDirectoryName(destFile);
            // The dot is removed so the random name can be embedded in the temporary file names;
            // it ties all temporary files of this run together.
            var randomFileName = Path.GetRandomFileName().Replace(".", "");
            M3U8Playlist mediaPlaylist = null;


            //Get all the segments from the playlist
            var playlist = await ParseM3U8File(currentPlaylistUrl);
            // Null here means the first URL already points to a media playlist rather than a
            // master list.
            var m3U8StreamInfo = ProcessStreamInfos(playlist);


            // Holds the same object as playlist, so removing a tried variant below also removes it
            // from playlist.StreamInfos; the fallback then picks the next best remaining one.
            var moreAvailableFormats = playlist;
            string currentPlaylistUrlInLoop = currentPlaylistUrl;

            // Without this assignment a direct media playlist would leave mediaPlaylist null and
            // stop at the check below.
            if (m3U8StreamInfo == null)
            {
                mediaPlaylist = playlist;
            }

            // Follows variant URIs until a playlist without variants is reached, which also
            // handles master lists that point to further master lists. When a chosen variant
            // yields neither variants nor segments (including a failed fetch, which parses as
            // empty), the next best variant of the top-level list is tried. For example, variants
            // at 5M and 3M: 5M is removed and fetched; if empty, 3M is taken. Once none remain,
            // the empty playlist ends the loop.
            while (m3U8StreamInfo != null)
            {
                // A variant from a nested master list is not in the top-level list, so nothing is
                // removed for it.
                if (moreAvailableFormats.StreamInfos.Contains(m3U8StreamInfo))
                {
                    moreAvailableFormats.StreamInfos.Remove(m3U8StreamInfo);
                }
                // Kept after the loop because the refresh timer re-fetches exactly this URL.
                currentPlaylistUrlInLoop = m3U8StreamInfo.Uri;
                mediaPlaylist = await ParseM3U8File(currentPlaylistUrlInLoop);
                m3U8StreamInfo = ProcessStreamInfos(mediaPlaylist);
                if (m3U8StreamInfo == null && mediaPlaylist != null && mediaPlaylist.MediaSegments?.Count() == 0)
                {
                    m3U8StreamInfo = ProcessStreamInfos(moreAvailableFormats);
                    Console.WriteLine("Retry on playlist: " + currentPlaylistUrlInLoop);
                }
            };

            // An empty or failed playlist ends the method without creating files or starting the
            // timer.
            if (mediaPlaylist == null || mediaPlaylist.MediaSegments?.Count() == 0)
            {
                Console.WriteLine("Failed to parse the playlist file / No media segments found in the playlist");
                return;
            }

            // A destination given as a bare file name has no directory part, so nothing is
            // recorded.
            if (string.IsNullOrEmpty(localPath))
            {
                Console.WriteLine("Local path is not specified");
                return;
            }

            if (!Directory.Exists(localPath))
            {
                Directory.CreateDirectory(localPath);
            }

            // Timer callback: re-fetches the media playlist URL and appends segments not seen
            // before to the shared mediaPlaylist. It is async void, so every exception is caught
            // here; an escaping one would end the process from the thread pool. A failed fetch
            // parses as an empty playlist and adds nothing.
            async void updatePlaylist(object state)
            {
                try
                {
                    M3U8Playlist currentPlaylist = await ParseM3U8File(currentPlaylistUrlInLoop);

                    // Resolves to the instance method of the same name below, not to this local
                    // function, because of the explicit this.
                    if (this.updatePlaylist(ref mediaPlaylist, ref currentPlaylist))
                    {
                        Console.WriteLine("Playlist updated");
                    }
                    else
                    {
                        Console.WriteLine("Playlist unchanged");
                    }

                }
                catch (Exception)
                {
                }
            }

            // Half the target duration in milliseconds, truncated to whole seconds before scaling:
            // TargetDuration 6 gives 3000, 5 gives 2.5 truncated to 2 and so 2000, and 1.5 gives
            // 0.
            int period = (Int32)((mediaPlaylist.TargetDuration) * 0.5m) * 1000;

            // Clamps to one second, which also covers a playlist without #EXT-X-TARGETDURATION,
            // whose duration stays at its default.
            if (period < 1000)
            {
                period = 1000;
            }

            Timer timer = null;
            // Only finished VOD content, with both an end list and type VOD, skips refreshing. A
            // due time of 0 makes the first refresh run at once.
            if (!(mediaPlaylist.HasXEndListPresent && mediaPlaylist.Type.Equals("VOD")))
            {
                timer = new Timer(updatePlaylist, null, 0, period);
            }




            // At most this many segment downloads run at the same time.
            int maxConcurrentDownloads = 2;
            // Declared outside the loops so each pass of the outer loop resumes at the first
            // segment the timer added since the previous pass.
            var currentSegmentNumber = 0;

            // Start downloading media segments and save them in temp location
            // Save here the relative file path
            var downloadTasks = new List<Task>();

            // The init section is fetched first and awaited. Passing no playlist keeps it from
            // being prefixed to itself, and every later segment task finds the file complete when
            // it copies it in.
            if (mediaPlaylist.XMap != null)
            {
                mediaPlaylist.XMap.localFilePath = Path.Combine(localPath, "File_" + randomFileName + "_init.ts");
                await DownloadSegment(mediaPlaylist.XMap, cts.Token, null, mediaUrl);
            }

            // Builds an array of length segment count + 3: index 0 holds the init path or null,
            // 1..n hold each segment's local path (null until scheduled), then destFile, and the
            // last slot stays null. For example, 4 segments give [init, s1, s2, s3, s4, dest,
            // null]. If the list grows between sizing and copying, the exception is swallowed and
            // a partly filled array is returned.
            String[] getFilesDelegateMethod()
            {
                string[] temp_files = new string[mediaPlaylist.MediaSegments.Count + 1 + 1 + 1];
                //Add temp files to the array
                try
                {
                    if (!string.IsNullOrEmpty(mediaPlaylist.XMap?.localFilePath))
                    {
                        temp_files[0] = mediaPlaylist.XMap?.localFilePath;
                    }

                    var i = 1;
                    foreach (var segment in mediaPlaylist.MediaSegments)
                    {
                        temp_files[i] = segment.localFilePath;
                        i++;
                    }

                    temp_files[i] = destFile;
                }
                catch (Exception)
                {

                }


                return temp_files;
            }
            // Until this assignment, GetTempFiles still returns whatever an earlier call set, if
            // anything.
            GetTempFiles = getFilesDelegateMethod;


            // Each pass downloads every segment not yet taken, waits for them, pauses one second
            // and then checks whether the recording is over.
            while (true)
            {
                if (cts.Token.IsCancellationRequested)
                {
                    Console.WriteLine("Download cancelled");
                    break;
                }

                // The loop condition rereads Count on every step, so segments the timer appends
                // during this pass are picked up in the same pass.
                for (; currentSegmentNumber < mediaPlaylist.MediaSegments.Count; currentSegmentNumber++)
                {
                    if (cts.Token.IsCancellationRequested)
                    {
                        Console.WriteLine("Download cancelled");
                        break;
                    }


                    M3U8MediaSegment segment;
                    // The timer callback may be calling Add on this list at the same moment, so
                    // the element is read under the same lock the merge uses.
                    lock (mediaPlaylist.MediaSegments)
                    {
                        segment = mediaPlaylist.MediaSegments[currentSegmentNumber];
                    }
                    // Numbered from 1 in playlist order; for example, the third segment becomes
                    // aTube_Segment_<random>_3.ts. The path is set before the task starts because
                    // the task writes to it and JoinMediaSegments later reads it.
                    segment.localFilePath = Path.Combine(localPath, $"aTube_Segment_{randomFileName}_{currentSegmentNumber + 1}.ts");

                    // The playlist is passed so its init section, when present, is copied to the
                    // start of each segment file.
                    var downloadTask = DownloadSegment(segment, cts.Token, mediaPlaylist, mediaUrl);
                    downloadTasks.Add(downloadTask);
                    Console.WriteLine($"Task {currentSegmentNumber + 1} added to the list {downloadTask.Status}");

                    if (cts.Token.IsCancellationRequested)
                    {
                        Console.WriteLine("Download cancelled");
                        break;
                    }

                    // Throttles to two downloads in flight: once two are pending, one must finish
                    // before the next is scheduled. The outer await rethrows the exception of a
                    // segment whose three attempts all failed, leaving RecordStreamAsync with the
                    // timer still running and the segments unjoined.
                    if (downloadTasks.Count >= maxConcurrentDownloads)
                    {
                        // Wait for any task to complete; a segment that failed every attempt
                        // ends the recording with its error
                        await await Task.WhenAny(downloadTasks);

                        // Remove the completed task from the list; a failed one stays until awaited
                        downloadTasks.RemoveAll(t => t.IsCompletedSuccessfully);
                    }

                    // RecordedTime counts only finished segments, so one or two segments already
                    // in flight can carry the recording past the limit.
                    if (maxSecondsToRecordForLiveStreams > 0)
                    {
                        if (RecordedTime >= maxSecondsToRecordForLiveStreams)
                        {
                            // Setting the end flag lets the exit check after the pass end the
                            // outer loop even for live content.
                            mediaPlaylist.HasXEndListPresent = true;
                            Console.WriteLine("Max recording time reached");
                            break;
                        }
                    }
                }

                // Waits for the downloads still in flight; a segment that failed all attempts
                // makes this throw.
                await Task.WhenAll(downloadTasks);

                // The pause gives the refresh timer a chance to append new live segments before
                // the next pass.
                await Task.Delay(1000);

                // Finished VOD content stops the loop, and so does an end list once the segments the
                // timer added with it are taken or the time limit is reached; otherwise it waits for
                // more live segments.
                if (mediaPlaylist.HasXEndListPresent && (currentSegmentNumber >= mediaPlaylist.MediaSegments.Count || (maxSecondsToRecordForLiveStreams > 0 && RecordedTime >= maxSecondsToRecordForLiveStreams)) || mediaPlaylist.Type.Equals("VOD"))
                {
                    // Without this break, live content keeps polling for new segments.
                    break;
                }
            }
            // Stops later timer callbacks, but a refresh already running can still add segments
            // after this, which JoinMediaSegments allows for.
            timer?.Change(Timeout.Infinite, Timeout.Infinite);

            // Joins into aTube_Stream_<random>.ts beside the destination, which ffmpeg then
            // remuxes into destFile.
            await JoinMediaSegments(mediaPlaylist, Path.Combine(localPath, "aTube_Stream_" + randomFileName + ".ts"), destFile);

        }

        /// <summary>
        /// Appends the segment files in list order to one intermediate file, deleting each segment
        /// once copied, then runs ffmpeg to remux it into destinationFile. The intermediate file is
        /// deleted only if the result has a video or audio track, and the init file is deleted at
        /// the end. The init section is not written separately here because each segment file
        /// already starts with it.
        /// </summary>
        private async Task JoinMediaSegments(M3U8Playlist playlist, string outputFilePath, string destinationFile)
        {
            await using (FileStream fs = File.Open(outputFilePath, FileMode.OpenOrCreate))
            {
                // A copy taken under the list's lock: a playlist refresh still in flight may add
                // segments while these are joined.
                M3U8MediaSegment[] segments;
                lock (playlist.MediaSegments)
                    segments = playlist.MediaSegments.ToArray();
                // List order is download order, because refreshes only ever append segments.
                foreach (var segment in segments)
                {
                    if (segment.localFilePath == null)
                    {
                        // Segments the playlist refresh added after the recording stopped (time
                        // limit reached) were never fetched: the recording ends before them.
                        Console.WriteLine("Local file path is not specified for one or more media segments");
                        break;
                    }

                    await using (FileStream sourceSegmentFile = File.OpenRead(segment.localFilePath))
                    {
                        await sourceSegmentFile.CopyToAsync(fs);
                        sourceSegmentFile.Close();
                    }

                    // Marks the segment as copied into the intermediate file before its temporary
                    // file is removed.
                    segment.fileProcessed = true;
                    // Deleting right after copying keeps only one extra copy of each segment on
                    // disk at a time.
                    File.Delete(segment.localFilePath);

                }
            }


            //Convert the file to mkv
            var videoConverter = new VideoConverter();

            // "-c copy" copies the streams without re-encoding into a Matroska container, and "-y"
            // overwrites an existing destination file.
            string ffmpegArgs = $" -i \"{outputFilePath}\" -c copy -f Matroska \"{destinationFile}\" -y ";
            await videoConverter.executeFFMPEG(ffmpegArgs);


            // If the probe finds no video and no audio track, the intermediate .ts file is kept
            // rather than deleted.
            var outputFile = await videoConverter.getVideoInformation(destinationFile);
            if (outputFile != null)
            {
                if (outputFile.videoTrackCount > 0 || outputFile.audioTrackCount > 0)
                {
                    if (File.Exists(outputFilePath))
                    {
                        File.Delete(outputFilePath);
                    }
                    Console.WriteLine("File " + outputFile.localFilePath + " was processed successfully");
                }
            }
            //Check if the playlist contains a map file and delete it after it was appended to the stream
            if (playlist.XMap != null && File.Exists(playlist.XMap.localFilePath))
            {
                // The init section was copied into each segment file, so its own file is no longer
                // needed.
                File.Delete(playlist.XMap.localFilePath);
            }

        }

        /// <summary>
        /// Copies the whole downloaded init file into destinationStream at its current position. A
        /// null argument or a missing file skips the copy silently, and any copy error is rethrown
        /// as an ApplicationException that keeps the original as inner exception.
        /// </summary>
        private async Task InsertInitFile(M3U8MediaSegment mapSegment, Stream destinationStream)
        {

            try
            {
                if (mapSegment != null && destinationStream != null)
                {
                    if (File.Exists(mapSegment.localFilePath))
                    {
                        // FileShare.Read lets the two concurrent segment tasks read the init file
                        // at the same time.
                        using (FileStream sourceStream = new FileStream(mapSegment.localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // Copy the file content to the destination stream
                            await sourceStream.CopyToAsync(destinationStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("An error occurred while copying the file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs one segment download on the thread pool with up to three attempts five seconds
        /// apart. The token only keeps the work from starting if it is already cancelled; the HTTP
        /// request and the copy do not observe it. The returned task faults after the last failed
        /// attempt.
        /// </summary>
        public Task DownloadSegment(M3U8MediaSegment currentSegment, CancellationToken ct, M3U8Playlist playlist = null, MediaUrl mediaUrl = null)
        {
            return Task.Run(async () =>
            {

                // Each attempt builds a new handler and client, so headers and cookies are set
                // again from mediaUrl on every try.
                await RetryOnFault(async () =>
                {
                    // Proxy use follows the application settings, the same ones read for other web
                    // downloads.
                    using (HttpMessageHandler handler = new HttpClientHandler
                    {
                        AllowAutoRedirect = true,
                        UseCookies = true,
                        UseDefaultCredentials = false,
                        AutomaticDecompression =
                        DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
                        Proxy = WebDownloader.GetProxy(),
                        UseProxy = aTubeCatcher.Properties.Settings.Default.UseProxyServer
                    })
                    using (var client = new HttpClient(handler))
                    {



                        // Start downloading the file
                        if (mediaUrl != null)
                        {
                            // Each header name in the collection is looked up for its value; a
                            // header the client rejects is skipped because TryAddWithoutValidation
                            // just returns false.
                            if (mediaUrl.http_headers != null)
                            {
                                foreach (string header in mediaUrl.http_headers)
                                {
                                    string headerValue = mediaUrl.http_headers[header];
                                    client.DefaultRequestHeaders?.TryAddWithoutValidation(header, headerValue);
                                }
                            }

                            if (!string.IsNullOrEmpty(mediaUrl.cookies))
                            {
                                // The cookie string is sent as a raw Cookie header, separate from
                                // the handler's own cookie container.
                                client.DefaultRequestHeaders?.TryAddWithoutValidation("Cookie", mediaUrl.cookies);
                            }
                        }



                        // The configured User-Agent applies only when mediaUrl's headers did not
                        // supply one.
                        if (client.DefaultRequestHeaders?.Contains("User-Agent") == false)
                        {
                            client.DefaultRequestHeaders?.Add("User-Agent", aTubeCatcher.Properties.Settings.Default.UserAgent);
                        }


                        Console.WriteLine($"Segment Byte Range : {currentSegment.ByteRangeOffset} - {currentSegment.ByteRangeOffset + currentSegment.ByteRangeLength - 1}");

                        // An explicit length asks for bytes offset..offset+length-1, so offset 200
                        // with length 1000 gives "bytes=200-1199". Only an offset asks for the
                        // rest of the file from there, and neither requests the whole resource.
                        if (currentSegment.ByteRangeLength > 0)
                        {
                            client.DefaultRequestHeaders.Range = new RangeHeaderValue(currentSegment.ByteRangeOffset, currentSegment.ByteRangeOffset + currentSegment.ByteRangeLength - 1);
                        }
                        else if (currentSegment.ByteRangeOffset > 0)
                        {
                            client.DefaultRequestHeaders.Range = new RangeHeaderValue(currentSegment.ByteRangeOffset, null);
                        }
                        else
                        {
                            client.DefaultRequestHeaders.Range = null;
                        }


                        using (var response = await client.GetAsync(currentSegment.Uri))
                        {
                            // A non-2xx status throws here, which counts as a failed attempt for
                            // RetryOnFault; a 206 partial response passes.
                            response.EnsureSuccessStatusCode();

                            var contentLength = response.Content.Headers.ContentLength;
                            var totalBytes = contentLength ?? -1L;
                            ((IProgress<long>)totalbytesToDownload).Report(totalBytes);

                            using (var contentStream = await response.Content.ReadAsStreamAsync())
                            {
                                // Create the output file stream
                                using (var fileStream = new FileStream(currentSegment.localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    object error = null;
                                    long bytes_sum = 0;
                                    try
                                    {
                                        //Check if there is an initalization file and prepend it to the video stream.
                                        if (playlist != null && playlist?.XMap != null)
                                        {
                                            // With an init section, each segment file holds the
                                            // init bytes followed by the segment's own bytes.
                                            await InsertInitFile(playlist.XMap, fileStream);
                                        }
                                        using (var memory = MemoryPool<byte>.Shared)
                                        {
                                            // Rent returns a block of at least 1 MiB, and
                                            // ReadAsync may fill all of it, which can be more than
                                            // requested.
                                            IMemoryOwner<byte> memOwner = memory.Rent(1024 * 1024);

                                            int bytesRead;
                                            while ((bytesRead = await contentStream.ReadAsync(memOwner.Memory)) > 0)
                                            {
                                                bytes_sum += bytesRead;
                                                await fileStream.WriteAsync(memOwner.Memory.Slice(0, bytesRead));

                                            }

                                            // zero out your buffer memory
                                            Span<byte> buffer = memOwner.Memory.Span;
                                            // The buffer is wiped before the block goes out of
                                            // scope.
                                            buffer.Clear();
                                        }
                                        // Counters change only after the whole body is written, so
                                        // RecordedTime never includes a partly downloaded segment.
                                        await semaphoreRecordedTimeCounter.WaitAsync();
                                        RecordedTime += currentSegment.Duration;
                                        ((IProgress<double>)progressRecordedTime).Report(this.RecordedTime);
                                        downloadedBytes += bytes_sum;
                                        ((IProgress<long>)downloadedByteCount).Report(bytes_sum);
                                        semaphoreRecordedTimeCounter.Release();

                                        Console.WriteLine($"Recorded Time: {TimeSpan.FromSeconds(RecordedTime)}");





                                    }
                                    catch (Exception e)
                                    {
                                        // The exception is held back so the file stream is closed
                                        // before it propagates, leaving no open handle when a
                                        // retry recreates the file.
                                        error = e;
                                    }
                                    finally
                                    {
                                        await fileStream.DisposeAsync();
                                    }

                                    if (error != null)
                                    {
                                        var err = error as Exception;
                                        if (err != null)
                                        {
                                            // Rethrows with the original stack trace, so
                                            // RetryOnFault sees the real failure.
                                            ExceptionDispatchInfo.Capture(err).Throw();
                                        }
                                        else
                                        {
                                            throw (Exception)error;
                                        }
                                    }


                                }

                            }
                            Console.WriteLine("Downloaded: " + currentSegment.localFilePath + " ");
                        }
                    }

                    // The value is only there to fit the generic RetryOnFault signature; callers
                    // ignore it.
                    return true;
                }, 3, async () =>
                {
                    // wait 5 sec if function throws 
                    await Task.Delay(5000);
                });
            }, ct);
        }

        /// <summary>
        /// Calls function up to maxTries times and returns its first successful result. After a
        /// failure other than the last it awaits retryWhen and tries again, and the last failure is
        /// rethrown. With maxTries 3 and a 5-second delay, three failures cost two 5-second waits
        /// before the throw. The default value is returned only when maxTries is 0 or less.
        /// </summary>
        private async Task<T> RetryOnFault<T>(Func<Task<T>> function, int maxTries, Func<Task> retryWhen)
        {
            for (int i = 0; i < maxTries; i++)
            {
                try
                {
                    return await function().ConfigureAwait(false);
                }
                catch
                {
                    if (i == maxTries - 1)
                    {
                        throw;
                    }
                }
                await retryWhen().ConfigureAwait(false);
            }
            return default(T);
        }

        private async Task<string> ReadContentFromUri(string uri)
        {
            // The checks are case-sensitive prefix tests: "http" covers both http and https, while
            // an upper-case scheme falls through to unsupported.
            if (uri.StartsWith("http"))
            {
                // HTTP(S) request
                return await ReadHttpContent(uri);
            }
            else if (uri.StartsWith("file"))
            {
                // File
                return await ReadFileContent(uri);
            }
            else
            {
                Console.WriteLine("Unsupported protocol");
                // An empty string parses as a playlist with no lines, which callers treat as
                // having no variants or segments.
                return string.Empty;
            }
        }

        /// <summary>
        /// Fetches with a plain HttpClient, so none of mediaUrl's headers, cookies or proxy
        /// settings used for segments apply to playlist requests. A non-success status or an
        /// exception is logged and yields an empty string instead of throwing.
        /// </summary>
        private async Task<string> ReadHttpContent(string uri)
        {
            using var httpClient = new HttpClient();

            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(uri);

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
                else
                {
                    Console.WriteLine($"Failed to retrieve HTTP content. Status code: {response.StatusCode}");
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while fetching HTTP content: " + ex.Message);
                return string.Empty;
            }

        }

        private async Task<string> ReadFileContent(string uri)
        {
            try
            {
                // Turns a file URI into a local path; an invalid URI or unreadable file ends up as
                // an empty string via the catch.
                string filePath = new Uri(uri).LocalPath;
                return await File.ReadAllTextAsync(filePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while reading file content: " + ex.Message);
                return string.Empty;
            }

        }
        private static string[] ConvertStringLinesToArray(string inputString)
        {
            // Splits on both LF and CRLF endings, and RemoveEmptyEntries drops blank lines, so the
            // parser never sees empty strings.
            return inputString.Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Merges a refreshed playlist into the one being recorded: each segment whose URI is not
        /// already present is appended in the refreshed order. For example, a list holding s1..s3
        /// and a refresh listing s2..s5 becomes s1..s5. The end flag is only ever set, never
        /// cleared. Returns true if any segment was added; neither ref parameter is reassigned.
        /// </summary>
        private Boolean updatePlaylist(ref M3U8Playlist currentPlaylist, ref M3U8Playlist newPlaylist)
        {
            Boolean updatedSegments = false;

            foreach (var segment in newPlaylist.MediaSegments)
            {
                // Checked and added under one lock: timer callbacks can overlap.
                lock (currentPlaylist.MediaSegments)
                {
                    if (currentPlaylist.MediaSegments.FirstOrDefault(x => x.Uri.Equals(segment.Uri)) == null)
                    {
                        currentPlaylist.MediaSegments.Add(segment);
                        updatedSegments = true;
                    }
                }
            }

            // Once the refreshed playlist has an end list, the recording loop can finish after the
            // appended segments are taken.
            if (newPlaylist.HasXEndListPresent)
            {
                currentPlaylist.HasXEndListPresent = newPlaylist.HasXEndListPresent;
            }

            return updatedSegments;
        }

        /// <summary>
        /// Single pass over the lines as a small state machine. #EXTINF opens a segment that the
        /// next URI line completes and adds. #EXT-X-STREAM-INF adds a variant whose URI is the next
        /// such line when no segment is open. Relative URIs are resolved against filePath. A fetch
        /// failure gives an empty playlist rather than an exception.
        /// </summary>
        private async Task<M3U8Playlist> ParseM3U8File(string filePath)
        {
            string[] inputLines = ConvertStringLinesToArray(await ReadContentFromUri(filePath));

            var playlist = new M3U8Playlist();
            M3U8MediaSegment currentSegment = null;
            M3U8StreamInfo currentStreamInfo = null;
            M3U8MediaInfo currentMediaInfo = null;

            // Numbering starts from #EXT-X-MEDIA-SEQUENCE, or from 0 when the tag is absent.
            decimal mediaSequence = 0; // Initialize the media sequence variable



            foreach (var line in inputLines)
            {
                // The #EXTM3U header line carries nothing to store and is skipped.
                if (!line.StartsWith("#EXTM3U"))
                {
                    if (line.StartsWith("#EXT-X-VERSION:"))
                    {
                        playlist.Version = line.Substring("#EXT-X-VERSION:".Length);
                    }
                    else if (line.StartsWith("#EXT-X-STREAM-INF:"))
                    {
                        currentStreamInfo = ParseStreamInfo(line);
                        playlist.StreamInfos.Add(currentStreamInfo);
                    }
                    else if (line.StartsWith("#EXT-X-PLAYLIST-TYPE:"))
                    {
                        playlist.Type = line.Substring("#EXT-X-PLAYLIST-TYPE:".Length);
                    }
                    else if (line.StartsWith("#EXT-X-BYTERANGE:"))
                    {
                        // A byte range that comes before any #EXTINF has no segment to attach to
                        // and is ignored.
                        if (currentSegment != null)
                        {
                            // "1000@200" gives length 1000 and offset 200; without "@" the range
                            // starts right after the previous segment's range (0 for the first).
                            var byteRange = line.Substring("#EXT-X-BYTERANGE:".Length).Split('@');
                            currentSegment.ByteRangeLength = int.Parse(byteRange[0]);
                            // For example, a previous segment at offset 200 with length 1000 makes
                            // a bare "500" start at 1200.
                            currentSegment.ByteRangeOffset = byteRange.Length > 1 ? int.Parse(byteRange[1]) : playlist.MediaSegments.Select(s => s.ByteRangeOffset + s.ByteRangeLength).LastOrDefault();
                            Console.WriteLine($"Byte Range : {currentSegment.ByteRangeOffset} - {currentSegment.ByteRangeOffset + currentSegment.ByteRangeLength - 1}");

                        }
                    }
                    else if (line.StartsWith("#EXT-X-MEDIA:"))
                    {
                        currentMediaInfo = ParseMediaInfo(line);
                        playlist.MediaInfos.Add(currentMediaInfo);
                    }
                    else if (line.StartsWith("#EXT-X-ENDLIST"))
                    {
                        playlist.HasXEndListPresent = true;
                    }
                    else if (line.StartsWith("#EXT-X-MAP:"))
                    {
                        // With more than one #EXT-X-MAP, only the last one is kept.
                        playlist.XMap = ParseXMap(line, filePath);
                    }
                    else if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE:"))
                    {
                        // A value that fails to parse sets mediaSequence to 0, since TryParse
                        // writes the default on failure.
                        decimal.TryParse(line.Substring("#EXT-X-MEDIA-SEQUENCE:".Length), NumberStyles.Number, CultureInfo.InvariantCulture, out mediaSequence);
                    }
                    else if (line.StartsWith("#EXT-X-TARGETDURATION:"))
                    {
                        var target = line.Substring("#EXT-X-TARGETDURATION:".Length);

                        // Parsed with the current culture, and a malformed value throws out of the
                        // whole parse.
                        playlist.TargetDuration = decimal.Parse(target);
                    }
                    else if (line.StartsWith("#EXTINF:"))
                    {
                        currentSegment = new M3U8MediaSegment();
                        // "#EXTINF:9.009,Title" gives 9.009 seconds; the invariant culture keeps
                        // '.' as the decimal separator on any system locale.
                        var extinfValue = line.Substring("#EXTINF:".Length).Split(',')[0];
                        currentSegment.Duration = double.Parse(extinfValue, CultureInfo.InvariantCulture);
                    }
                    else if (line.StartsWith("#")) // Other tags
                    {

                        // "#EXT-X-KEY:METHOD=NONE" gives name "EXT-X-KEY" and value "METHOD=NONE".
                        // A value containing ':' keeps only the text up to that second colon, and
                        // tags seen while no segment is open are dropped.
                        var tagParts = line.Substring(1).Split(':');
                        var tagName = tagParts[0];
                        var tagValue = tagParts.Length > 1 ? tagParts[1] : "";

                        if (currentSegment != null)
                        {
                            currentSegment.Tags.Add(tagName, tagValue);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(line)) // Segment URI or stream URI
                    {
                        // A URI line completes the open segment; without one it becomes the URI of
                        // the latest variant, and with neither it is ignored.
                        if (currentSegment != null)
                        {
                            // A relative line is resolved against the playlist's own location,
                            // while an absolute one is kept as it is.
                            currentSegment.Uri = CombineUris(filePath, line);
                            if (currentStreamInfo != null)
                            {
                                // Records the bandwidth of the last variant seen before this
                                // segment, if any.
                                currentSegment.Tags["STREAM-INF"] = currentStreamInfo.Bandwidth;
                            }

                            // Numbers increase by one per segment: a media sequence of 100 gives
                            // 100, 101, 102 and so on.
                            currentSegment.MediaSequence = mediaSequence++; // Assign the current media sequence number
                            playlist.MediaSegments.Add(currentSegment);
                            // Closing the segment keeps a later URI line from overwriting it and
                            // lets such a line reach a variant instead.
                            currentSegment = null;
                        }
                        else if (currentStreamInfo != null)
                        {
                            currentStreamInfo.Uri = CombineUris(filePath, line);
                        }
                    }
                }
            }

            return playlist;
        }

        /// <summary>
        /// An absolute uri replaces the base entirely, and a relative one is resolved against the
        /// base's directory. An empty base returns uri unchanged, and a base that is not absolute
        /// makes the Uri constructor throw.
        /// </summary>
        private string CombineUris(string baseAddress, string uri)
        {
            if (!string.IsNullOrEmpty(baseAddress))
            {
                return new Uri(new Uri(baseAddress), uri).ToString();
            }
            return uri;
        }

        /// <summary>
        /// Reads KEY=value attributes of #EXT-X-MAP into a segment. Quoted values may contain
        /// commas and lose their quotes, and the URI is resolved against the playlist location. For
        /// example, URI="init.mp4",BYTERANGE="720@0" gives a resolved URI and length 720, with the
        /// offset left at its default. A key repeated in one line makes Dictionary.Add throw.
        /// </summary>
        private M3U8MediaSegment ParseXMap(string line, string filePath)
        {
            var segmentMap = new M3U8MediaSegment();
            var mapContent = line.Substring("#EXT-X-MAP:".Length);



            // Parse key-value pairs
            var keyValuePattern = @"([A-Z-]+)=(""[^""]*""|[^,]*)";
            var matches = Regex.Matches(mapContent, keyValuePattern);
            var keyValuePairs = new Dictionary<string, string>();

            foreach (Match match in matches)
            {
                var key = match.Groups[1].Value;
                var value = match.Groups[2].Value.Trim('"');
                keyValuePairs.Add(key, value);
            }



            // Process key-value pairs
            foreach (var kvp in keyValuePairs)
            {
                switch (kvp.Key)
                {
                    case "URI":
                        segmentMap.Uri = CombineUris(filePath, kvp.Value);
                        break;
                    case "BYTERANGE":
                        int length = 0;
                        int offset = 0;

                        if (kvp.Value != null)
                        {
                            var byteRangeArray = kvp.Value.Trim('"').Split('@');
                            length = int.Parse(byteRangeArray[0]);

                            if (byteRangeArray.Length > 1)
                            {
                                offset = int.Parse(byteRangeArray[1]);
                            }

                        }


                        // A length of 0 sets no range, so the whole init resource is fetched; an
                        // offset of 0 is left at the segment's default.
                        if (length > 0)
                        {
                            segmentMap.ByteRangeLength = length;
                            if (offset > 0)
                            {
                                segmentMap.ByteRangeOffset = offset;
                            }
                            Console.WriteLine($"Byte Range Length: {length}");
                        }
                        else
                        {
                            Console.WriteLine($"Byte Range Length: Not specified");
                        }
                        break;
                }
            }

            return segmentMap;
        }

        /// <summary>
        /// Stores recognized #EXT-X-STREAM-INF attributes as raw strings; BANDWIDTH and RESOLUTION
        /// are only parsed later when variants are ranked. Keys are matched whole, so
        /// AVERAGE-BANDWIDTH is a key of its own and does not overwrite BANDWIDTH. Unrecognized
        /// attributes are ignored, and a repeated key throws.
        /// </summary>
        private M3U8StreamInfo ParseStreamInfo(string line)
        {
            var streamInfo = new M3U8StreamInfo();

            var streamInfoContent = line.Substring("#EXT-X-STREAM-INF:".Length);
            var keyValuePattern = @"([A-Z-]+)=(""[^""]*""|[^,]*)";
            var matches = Regex.Matches(streamInfoContent, keyValuePattern);
            var keyValuePairs = new Dictionary<string, string>();

            foreach (Match match in matches)
            {
                var key = match.Groups[1].Value;
                var value = match.Groups[2].Value.Trim('"');
                keyValuePairs.Add(key, value);
            }

            foreach (var kvp in keyValuePairs)
            {
                switch (kvp.Key)
                {

                    case "BANDWIDTH":
                        streamInfo.Bandwidth = kvp.Value;
                        break;
                    case "RESOLUTION":
                        streamInfo.Resolution = kvp.Value;
                        break;
                    case "CODECS":
                        streamInfo.Codecs = kvp.Value;
                        break;
                    case "AUDIO":
                        streamInfo.Audio = kvp.Value;
                        break;
                    case "SUBTITLES":
                        streamInfo.Subtitles = kvp.Value;
                        break;
                    case "FRAME-RATE":
                        streamInfo.Frame_Rate = kvp.Value;
                        break;
                    case "CLOSED-CAPTIONS":
                        streamInfo.ClosedCaptions = kvp.Value;
                        break;

                }
            }

            return streamInfo;
        }

        /// <summary>
        /// Same attribute pattern as the other parsers, but values are assigned while matching, so
        /// a repeated key overwrites instead of throwing. The URI is stored as written, without
        /// resolving it against the playlist location.
        /// </summary>
        private M3U8MediaInfo ParseMediaInfo(string line)
        {
            var mediaInfo = new M3U8MediaInfo();

            var mediaInfoContent = line.Substring("#EXT-X-MEDIA:".Length);
            var keyValuePattern = @"([A-Z-]+)=(""[^""]*""|[^,]*)";
            var matches = Regex.Matches(mediaInfoContent, keyValuePattern);

            foreach (Match match in matches)
            {
                var key = match.Groups[1].Value;
                var value = match.Groups[2].Value.Trim('"');

                switch (key)
                {
                    case "TYPE":
                        mediaInfo.Type = value;
                        break;
                    case "GROUP-ID":
                        mediaInfo.GroupId = value;
                        break;
                    case "LANGUAGE":
                        mediaInfo.Language = value;
                        break;
                    case "NAME":
                        mediaInfo.Name = value;
                        break;
                    case "AUTOSELECT":
                        mediaInfo.AutoSelect = value;
                        break;
                    case "DEFAULT":
                        mediaInfo.Default = value;
                        break;
                    case "URI":
                        mediaInfo.URI = value;
                        break;
                    case "CHANNELS":
                        mediaInfo.Channels = value;
                        break;

                }
            }

            return mediaInfo;
        }
    }
}
