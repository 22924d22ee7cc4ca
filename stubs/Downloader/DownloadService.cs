// Stand-in for the Downloader library's download engine (DownloadService): a small HTTP downloader over HttpClient.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Downloader
{
    /// <summary>
    /// Fetches one package into its file as a single sequential stream (the chunking settings of
    /// DownloadConfiguration are stored but not used). A package that already has bytes on disk is
    /// resumed with a Range request; a failed transfer is tried again MaxTryAgainOnFailure times.
    /// The DownloadFileTaskAsync tasks never fault: failures and cancellation are reported through
    /// DownloadFileCompleted (Error, and Cancelled for a cancellation).
    /// </summary>
    public class DownloadService
    {
        private static readonly TimeSpan RetryPause = TimeSpan.FromMilliseconds(500);

        private readonly DownloadConfiguration _configuration;
        private readonly object _sync = new object();
        private CancellationTokenSource? _cancellation;

        public DownloadService(DownloadConfiguration configuration)
        {
            _configuration = configuration;
            Package = new DownloadPackage();
        }

        /// <summary>Raised once per run, when the server has answered, with the size of the whole file.</summary>
        public event EventHandler<DownloadStartedEventArgs>? DownloadStarted;

        public event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;

        /// <summary>The one stream is the one chunk, so this is raised with the same values as DownloadProgressChanged.</summary>
        public event EventHandler<DownloadProgressChangedEventArgs>? ChunkDownloadProgressChanged;

        /// <summary>Raised at the end of every run; UserState is the package.</summary>
        public event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;

        /// <summary>The package that DownloadFileTaskAsync(address, fileName) fills and fetches; a new service starts with an empty one.</summary>
        public DownloadPackage Package { get; }

        public DownloadStatus Status { get; private set; } = DownloadStatus.None;

        /// <summary>Always false: this downloader has no pause, a stopped run is cancelled (see IsCancelled).</summary>
        public bool IsPaused => false;

        /// <summary>True from CancelAsync (or a cancelled token) until the next run starts.</summary>
        public bool IsCancelled { get; private set; }

        /// <summary>Fetches address into fileName from the start, replacing what the file holds.</summary>
        public Task DownloadFileTaskAsync(string address, string fileName)
        {
            Package.Urls = new[] { address };
            Package.FileName = fileName;
            return RunAsync(Package, false, CancellationToken.None);
        }

        /// <summary>Fetches the package, resuming from the bytes already in its file unless it is complete.</summary>
        public Task DownloadFileTaskAsync(DownloadPackage package, CancellationToken cancellationToken = default)
        {
            return RunAsync(package, !package.IsSaveComplete, cancellationToken);
        }

        /// <summary>Stops the running transfer; the run then ends with Cancelled set.</summary>
        public void CancelAsync()
        {
            lock (_sync)
            {
                if (_cancellation != null)
                {
                    IsCancelled = true;
                    _cancellation.Cancel();
                }
            }
        }

        /// <summary>Stops any running transfer. Files on disk are left as they are.</summary>
        public void Clear()
        {
            CancelAsync();
        }

        private async Task RunAsync(DownloadPackage package, bool resume, CancellationToken cancellationToken)
        {
            CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            lock (_sync)
            {
                _cancellation = cancellation;
                IsCancelled = false;
                Status = DownloadStatus.Running;
            }
            package.Status = DownloadStatus.Running;
            package.IsSaveComplete = false;
            package.IsSaving = true;

            RunState run = new RunState();
            Exception? error = null;
            bool cancelled = false;
            int failures = 0;
            CancellationToken token = cancellation.Token;
            while (true)
            {
                try
                {
                    await TransferAsync(package, resume || run.FileWritten, run, token).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (token.IsCancellationRequested)
                {
                    error = ex;
                    cancelled = true;
                    break;
                }
                catch (Exception ex)
                {
                    if (failures >= _configuration.MaxTryAgainOnFailure)
                    {
                        error = ex;
                        break;
                    }
                    failures++;
                }

                try
                {
                    await Task.Delay(RetryPause, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    error = ex;
                    cancelled = true;
                    break;
                }
            }

            DownloadStatus result = error == null ? DownloadStatus.Completed : cancelled ? DownloadStatus.Stopped : DownloadStatus.Failed;
            package.IsSaving = false;
            package.IsSaveComplete = error == null;
            package.Status = result;
            lock (_sync)
            {
                _cancellation = null;
                Status = result;
                IsCancelled = cancelled;
            }
            cancellation.Dispose();

            DownloadFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, package));
        }

        /// <summary>One request and its body; throws on any failure.</summary>
        private async Task TransferAsync(DownloadPackage package, bool resume, RunState run, CancellationToken token)
        {
            long offset = 0;
            if (resume && File.Exists(package.FileName))
            {
                offset = new FileInfo(package.FileName).Length;
            }

            using HttpClient client = CreateClient();
            using HttpRequestMessage request = CreateRequest(package.Urls[0], offset);
            using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);

            if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable
                && response.Content.Headers.ContentRange?.Length == offset)
            {
                // The file on disk already holds every byte the server has.
                ReportStarted(run, offset);
                return;
            }
            response.EnsureSuccessStatusCode();

            // A server that ignores the Range header sends the whole file again, which then
            // replaces what is on disk.
            ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
            bool append = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent && range?.From == offset;
            if (!append)
            {
                offset = 0;
            }
            long? length = response.Content.Headers.ContentLength;
            long total;
            if (append)
            {
                total = range?.Length ?? (length.HasValue ? offset + length.Value : 0);
            }
            else
            {
                total = length ?? 0;
            }
            ReportStarted(run, total);

            using Stream body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using FileStream file = new FileStream(package.FileName, append ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.Read);
            run.FileWritten = true;
            if (append)
            {
                file.SetLength(offset);
                file.Position = offset;
            }

            long received = offset;
            byte[] buffer = new byte[_configuration.BufferBlockSize];
            while (true)
            {
                long blockStart = Stopwatch.GetTimestamp();
                int read = await ReadBlockAsync(body, buffer, token).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                received += read;
                await ThrottleAsync(read, blockStart, token).ConfigureAwait(false);
                ReportProgress(run, read, received);
            }
            await file.FlushAsync(token).ConfigureAwait(false);

            if (total > 0 && received < total)
            {
                throw new IOException($"The connection closed after {received} of {total} bytes.");
            }
        }

        private HttpClient CreateClient()
        {
            RequestConfiguration settings = _configuration.RequestConfiguration;
            HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = settings.AutomaticDecompression,
                UseDefaultCredentials = settings.UseDefaultCredentials,
                CookieContainer = settings.CookieContainer!
            };
            if (settings.Proxy != null)
            {
                handler.Proxy = settings.Proxy;
            }
            return new HttpClient(handler, true);
        }

        private HttpRequestMessage CreateRequest(string address, long offset)
        {
            RequestConfiguration settings = _configuration.RequestConfiguration;
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, address)
            {
                Version = settings.ProtocolVersion,
                VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
            };

            foreach (string? name in settings.Headers.AllKeys)
            {
                request.Headers.TryAddWithoutValidation(name, settings.Headers[name]);
            }
            SetHeader(request, "Accept", settings.Accept);
            SetHeader(request, "User-Agent", settings.UserAgent);
            SetHeader(request, "Referer", settings.Referer);
            request.Headers.ConnectionClose = !settings.KeepAlive;
            if (offset > 0)
            {
                request.Headers.Range = new RangeHeaderValue(offset, null);
            }
            return request;
        }

        private static void SetHeader(HttpRequestMessage request, string name, string? value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                request.Headers.Remove(name);
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }

        private async Task<int> ReadBlockAsync(Stream body, byte[] buffer, CancellationToken token)
        {
            int timeout = _configuration.Timeout;
            using CancellationTokenSource blockCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            blockCancellation.CancelAfter(timeout);
            try
            {
                return await body.ReadAsync(buffer, blockCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new TimeoutException($"No data arrived within {timeout} ms.");
            }
        }

        /// <summary>Waits so that this block, read and wait together, takes at least bytes / MaximumBytesPerSecond.</summary>
        private async Task ThrottleAsync(int bytes, long blockStart, CancellationToken token)
        {
            long limit = _configuration.MaximumBytesPerSecond;
            if (limit <= 0)
            {
                return;
            }
            TimeSpan wanted = TimeSpan.FromSeconds((double)bytes / limit);
            TimeSpan spent = Stopwatch.GetElapsedTime(blockStart);
            if (wanted > spent)
            {
                await Task.Delay(wanted - spent, token).ConfigureAwait(false);
            }
        }

        private void ReportStarted(RunState run, long total)
        {
            if (!run.Started)
            {
                run.Started = true;
                DownloadStarted?.Invoke(this, new DownloadStartedEventArgs(total));
            }
        }

        private void ReportProgress(RunState run, int bytes, long received)
        {
            run.Bytes += bytes;
            run.WindowBytes += bytes;
            double now = run.Clock.Elapsed.TotalSeconds;
            double window = now - run.WindowStart;
            // The current speed is that of the last whole second; before the first second has
            // passed it is that of the time so far.
            if (window >= 1)
            {
                run.Speed = run.WindowBytes / window;
                run.HasSpeed = true;
                run.WindowStart = now;
                run.WindowBytes = 0;
            }
            double speed = run.HasSpeed ? run.Speed : (window > 0 ? run.WindowBytes / window : 0);
            double average = now > 0 ? run.Bytes / now : 0;

            DownloadProgressChangedEventArgs args = new DownloadProgressChangedEventArgs(bytes, received, speed, average);
            ChunkDownloadProgressChanged?.Invoke(this, args);
            DownloadProgressChanged?.Invoke(this, args);
        }

        /// <summary>What one call of DownloadFileTaskAsync has done so far, across its retries.</summary>
        private sealed class RunState
        {
            public readonly Stopwatch Clock = Stopwatch.StartNew();
            public bool Started;
            public bool FileWritten;
            public long Bytes;
            public long WindowBytes;
            public double WindowStart;
            public double Speed;
            public bool HasSpeed;
        }
    }
}
