// Stand-in for the Downloader library's event arguments (DownloadStartedEventArgs, DownloadProgressChangedEventArgs).
using System;

namespace Downloader
{
    public class DownloadStartedEventArgs : EventArgs
    {
        internal DownloadStartedEventArgs(long totalBytesToReceive)
        {
            TotalBytesToReceive = totalBytesToReceive;
        }

        /// <summary>Size of the whole file; 0 when the server does not tell it.</summary>
        public long TotalBytesToReceive { get; }
    }

    /// <summary>
    /// Named like System.Net.DownloadProgressChangedEventArgs; callers that import both namespaces
    /// qualify it as Downloader.DownloadProgressChangedEventArgs.
    /// </summary>
    public class DownloadProgressChangedEventArgs : EventArgs
    {
        internal DownloadProgressChangedEventArgs(long progressedByteSize, long receivedBytesSize, double bytesPerSecondSpeed, double averageBytesPerSecondSpeed)
        {
            ProgressedByteSize = progressedByteSize;
            ReceivedBytesSize = receivedBytesSize;
            BytesPerSecondSpeed = bytesPerSecondSpeed;
            AverageBytesPerSecondSpeed = averageBytesPerSecondSpeed;
        }

        /// <summary>Bytes received since the previous progress event.</summary>
        public long ProgressedByteSize { get; }

        /// <summary>Bytes of the file on disk so far, including those of earlier, resumed runs.</summary>
        public long ReceivedBytesSize { get; }

        /// <summary>Current speed, measured over the last second or so.</summary>
        public double BytesPerSecondSpeed { get; }

        /// <summary>Average speed since this run started.</summary>
        public double AverageBytesPerSecondSpeed { get; }
    }
}
