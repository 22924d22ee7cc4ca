// Stand-in for the MonoTorrent library's settings and their builders (EngineSettings, TorrentSettings).
using System.Collections.Generic;
using System.Net;

namespace MonoTorrent.Client
{
    /// <summary>Engine settings; the stand-in engine has no network side to apply them to, so they carry nothing.</summary>
    public sealed class EngineSettings
    {
    }

    public sealed class EngineSettingsBuilder
    {
        public string CacheDirectory { get; set; } = string.Empty;

        public bool AllowPortForwarding { get; set; }

        public bool AutoSaveLoadDhtCache { get; set; }

        public bool AutoSaveLoadFastResume { get; set; }

        public bool AutoSaveLoadMagnetLinkMetadata { get; set; }

        public Dictionary<string, IPEndPoint> ListenEndPoints { get; set; } = new Dictionary<string, IPEndPoint>();

        public IPEndPoint? DhtEndPoint { get; set; }

        public string HttpStreamingPrefix { get; set; } = string.Empty;

        public EngineSettings ToSettings()
        {
            return new EngineSettings();
        }
    }

    /// <summary>Per-torrent limits; rates are in bytes per second, 0 meaning unlimited.</summary>
    public sealed class TorrentSettings
    {
        internal TorrentSettings(int maximumConnections, int maximumDownloadRate, int maximumUploadRate)
        {
            MaximumConnections = maximumConnections;
            MaximumDownloadRate = maximumDownloadRate;
            MaximumUploadRate = maximumUploadRate;
        }

        public int MaximumConnections { get; }

        public int MaximumDownloadRate { get; }

        public int MaximumUploadRate { get; }
    }

    public sealed class TorrentSettingsBuilder
    {
        /// <summary>Starts from unlimited rates and no connection limit (0).</summary>
        public TorrentSettingsBuilder()
        {
        }

        /// <summary>Starts from the values of existing settings.</summary>
        public TorrentSettingsBuilder(TorrentSettings settings)
        {
            MaximumConnections = settings.MaximumConnections;
            MaximumDownloadRate = settings.MaximumDownloadRate;
            MaximumUploadRate = settings.MaximumUploadRate;
        }

        public int MaximumConnections { get; set; }

        public int MaximumDownloadRate { get; set; }

        public int MaximumUploadRate { get; set; }

        public TorrentSettings ToSettings()
        {
            return new TorrentSettings(MaximumConnections, MaximumDownloadRate, MaximumUploadRate);
        }
    }
}
