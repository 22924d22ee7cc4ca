// Stand-in for the Downloader library's request settings (RequestConfiguration).
using System;
using System.Net;

namespace Downloader
{
    /// <summary>
    /// What DownloadService puts on every HTTP request: headers, cookies, user agent, referer,
    /// proxy, credentials, protocol version and decompression.
    /// </summary>
    public class RequestConfiguration
    {
        public string? Accept { get; set; }

        public CookieContainer? CookieContainer { get; set; }

        /// <summary>Extra request headers; Accept, UserAgent and Referer set below take precedence over the same names here.</summary>
        public WebHeaderCollection Headers { get; set; } = new WebHeaderCollection();

        public string? UserAgent { get; set; }

        public string? Referer { get; set; }

        public Version ProtocolVersion { get; set; } = HttpVersion.Version11;

        public bool KeepAlive { get; set; } = true;

        public bool UseDefaultCredentials { get; set; }

        /// <summary>Null uses the system's default proxy.</summary>
        public IWebProxy? Proxy { get; set; }

        public DecompressionMethods AutomaticDecompression { get; set; } = DecompressionMethods.None;
    }
}
