// Stand-in for the Downloader library's download package (DownloadPackage) and its status enum.
namespace Downloader
{
    public enum DownloadStatus
    {
        None,
        Running,
        Stopped,
        Completed,
        Failed
    }

    /// <summary>
    /// One file to fetch: where from, where to, and how far it got. Handing the same package to
    /// DownloadService again resumes it from the bytes already in FileName.
    /// </summary>
    public class DownloadPackage
    {
        /// <summary>The addresses of the file; the stand-in fetches from the first one.</summary>
        public string[] Urls { get; set; } = System.Array.Empty<string>();

        public string FileName { get; set; } = string.Empty;

        public DownloadStatus Status { get; set; } = DownloadStatus.None;

        /// <summary>True while a transfer writes to FileName.</summary>
        public bool IsSaving { get; set; }

        /// <summary>True only once FileName holds the complete file.</summary>
        public bool IsSaveComplete { get; set; }
    }
}
