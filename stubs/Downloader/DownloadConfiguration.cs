// Stand-in for the Downloader library's download settings (DownloadConfiguration).
namespace Downloader
{
    /// <summary>
    /// Settings read by DownloadService. The service reads them on every block, so a change made
    /// while a download runs (for example MaximumBytesPerSecond) takes effect at once.
    /// </summary>
    public class DownloadConfiguration
    {
        /// <summary>
        /// Stored only: this stand-in always fetches a file as one sequential stream and never
        /// splits it into parallel chunks.
        /// </summary>
        public bool ParallelDownload { get; set; }

        /// <summary>Stored only, see ParallelDownload.</summary>
        public int ParallelCount { get; set; } = 1;

        /// <summary>Stored only, see ParallelDownload.</summary>
        public int ChunkCount { get; set; } = 1;

        /// <summary>Stored only, see ParallelDownload.</summary>
        public long MinimumSizeOfChunking { get; set; }

        /// <summary>Size in bytes of one read from the response stream.</summary>
        public int BufferBlockSize { get; set; } = 8000;

        /// <summary>How many times a failed transfer is tried again, each time resuming from the bytes on disk.</summary>
        public int MaxTryAgainOnFailure { get; set; }

        /// <summary>Timeout in milliseconds for one block read.</summary>
        public int Timeout { get; set; } = 1000;

        /// <summary>Speed limit in bytes per second; zero or less means unlimited.</summary>
        public long MaximumBytesPerSecond { get; set; }

        public RequestConfiguration RequestConfiguration { get; set; } = new RequestConfiguration();
    }
}
