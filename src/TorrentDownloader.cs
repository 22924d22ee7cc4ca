using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MonoTorrent;
using MonoTorrent.Client;

namespace aTubeCatcher
{
    /// <summary>
    /// One torrent in the downloads list, from a magnet link (fileInfo.magnetLink) or a .torrent
    /// file (fileInfo.torrentFile), saved into the folder fileInfo.localFilePath. The shared
    /// TorrentController adds it to the engine; its status follows the manager: downloading while
    /// files are missing, then seeding when seedAfterDownload is set, else downloaded (and the
    /// torrent leaves the engine). The engine reports no byte progress here, so the bar is
    /// indeterminate while downloading.
    /// </summary>
    public class TorrentDownloader : StatusTracker, IGenericDownloader
    {
        private TorrentController torrentController;
        private TorrentManager _manager;
        private bool _seedAfterDownload;
        // Bumped by every Start and Stop: a Start whose number is no longer current when the
        // engine answers lets the answer go.
        private int generation;
        // True while a Start waits for the engine to add the torrent (a magnet link waits for its
        // metadata, which can take long or never come).
        private volatile bool addPending;
        private volatile bool stopRequested;

        public TorrentDownloader(ref TorrentController controller) : this()
        {
            torrentController = controller;
        }

        /// <summary>
        /// For restored lists: the controller is looked up when the download starts.
        /// </summary>
        public TorrentDownloader()
        {
        }

        /// <summary>
        /// The engine's handle of this torrent; null until the first Start has added it.
        /// </summary>
        public TorrentManager manager
        {
            get { return _manager; }
        }

        /// <summary>
        /// Keep sharing after the download completes. Clearing it while seeding ends the seeding
        /// and marks the item downloaded.
        /// </summary>
        public bool seedAfterDownload
        {
            get { return _seedAfterDownload; }
            set
            {
                bool wasSeeding = _seedAfterDownload && status == mediaStatus.seeding;
                _seedAfterDownload = value;
                if (wasSeeding && !value && _manager != null)
                {
                    Task.Run(FinishWithoutSeeding);
                }
            }
        }

        #region IGenericDownloaderFunctions

        /// <summary>
        /// Adds the torrent to the engine, or restarts it when the engine still holds it. Runs
        /// whatever the current status (the list sets downloading before calling it). A .torrent
        /// path that does not exist, an unparsable link or a failing engine gives error.
        /// </summary>
        public async Task Start()
        {
            if (fileInfo == null)
                return;
            // A second Start while the first one still waits for the engine changes nothing.
            if (addPending)
                return;
            int run = Interlocked.Increment(ref generation);
            stopRequested = false;
            try
            {
                TorrentManager current = _manager;
                if (current != null && EngineHolds(current))
                {
                    status = mediaStatus.downloading;
                    isIndeterminateProgress = true;
                    Attach(current);
                    if (current.State == TorrentState.Stopped)
                        await current.StartAsync().ConfigureAwait(false);
                    UpdateStatusFromManager();
                    return;
                }

                bool isMagnet = !string.IsNullOrEmpty(fileInfo.magnetLink);
                string remoteUrl = isMagnet ? fileInfo.magnetLink : fileInfo.torrentFile;
                if (string.IsNullOrEmpty(remoteUrl) || (!isMagnet && !File.Exists(remoteUrl)))
                {
                    isIndeterminateProgress = false;
                    status = mediaStatus.error;
                    return;
                }
                if (isMagnet)
                {
                    SetTitleFromMagnetLink(remoteUrl);
                }

                status = mediaStatus.downloading;
                isIndeterminateProgress = true;
                if (torrentController == null)
                    torrentController = FindSharedController();

                var settings = new DownloadUserSettings
                {
                    remoteUrl = remoteUrl,
                    savePath = fileInfo.localFilePath,
                    maxDownloadRate = fileInfo.speedLimit,
                    maxUploadRate = fileInfo.uploadSpeedLimit
                };
                addPending = true;
                TorrentManager added = isMagnet
                    ? await torrentController.newDownloadFromMagnetLink(settings).ConfigureAwait(false)
                    : await torrentController.newDownloadFromTorrentFile(settings).ConfigureAwait(false);
                if (run != Volatile.Read(ref generation))
                {
                    // Stopped while the engine was adding it: Stop has dealt with the status, this
                    // takes the torrent out again.
                    if (added != null && !ReferenceEquals(added, _manager))
                        await Unregister(added).ConfigureAwait(false);
                    return;
                }
                addPending = false;
                if (added == null)
                {
                    isIndeterminateProgress = false;
                    status = mediaStatus.error;
                    return;
                }

                Attach(added);
                // An equal torrent already in the engine comes back as it is, possibly stopped.
                if (added.State == TorrentState.Stopped)
                    await added.StartAsync().ConfigureAwait(false);
                if (isMagnet)
                    SetTitleFromFiles(added);
                UpdateStatusFromManager();
            }
            catch (Exception)
            {
                if (run == Volatile.Read(ref generation))
                {
                    isIndeterminateProgress = false;
                    status = mediaStatus.error;
                }
            }
            finally
            {
                if (run == Volatile.Read(ref generation))
                    addPending = false;
            }
        }

        /// <summary>
        /// Stops the torrent and takes it out of the engine (TorrentController.unregisterTorrent);
        /// a later Start adds it again and the engine picks up the pieces already on disk. Also
        /// stops a magnet link still waiting for its metadata. Ends as downloaded when every file
        /// is complete, else stopped.
        /// </summary>
        public async Task Stop()
        {
            stopRequested = true;
            Interlocked.Increment(ref generation);
            bool wasAdding = addPending;
            addPending = false;
            TorrentManager current = _manager;
            if (current == null && wasAdding)
                current = FindManagerOfMagnetLink();
            if (current != null)
            {
                status = mediaStatus.stopping;
                try
                {
                    await Unregister(current).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
            SetStoppedStatus();
        }

        /// <summary>
        /// Deletes the files of the torrent that are still incomplete, once it is not running.
        /// Complete files are kept.
        /// </summary>
        public void ClearTempFiles()
        {
            TorrentManager current = _manager;
            if (current == null || (EngineHolds(current) && current.State != TorrentState.Stopped))
                return;
            foreach (string file in GetTempFiles())
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Files of the torrent that exist on disk but are not complete yet.
        /// </summary>
        public string[] GetTempFiles()
        {
            try
            {
                return (_manager?.Files ?? Enumerable.Empty<ITorrentManagerFile>())
                    .Where(f => !string.IsNullOrEmpty(f.FullPath) && File.Exists(f.FullPath) && !IsComplete(f))
                    .Select(f => f.FullPath)
                    .ToArray();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        #endregion

        /// <summary>
        /// Path of the largest file of the torrent that is complete on disk, for playing or
        /// sharing; null when none is.
        /// </summary>
        public string GetBiggestCompletedFile()
        {
            try
            {
                return _manager?.Files?
                    .Where(f => !string.IsNullOrEmpty(f.FullPath) && IsComplete(f))
                    .OrderByDescending(f => f.Length)
                    .Select(f => f.FullPath)
                    .FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Complete means present on disk with the length the torrent declares. Empty files need
        /// nothing downloaded.
        /// </summary>
        private static bool IsComplete(ITorrentManagerFile file)
        {
            if (file.Length == 0)
                return true;
            return File.Exists(file.FullPath) && new FileInfo(file.FullPath).Length == file.Length;
        }

        private bool AllFilesComplete(TorrentManager current)
        {
            try
            {
                var files = current?.Files?.ToList();
                return files != null && files.Count > 0 && files.All(IsComplete);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Attach(TorrentManager current)
        {
            TorrentManager previous = _manager;
            if (previous != null)
                previous.TorrentStateChanged -= Manager_TorrentStateChanged;
            _manager = current;
            // Removed first, so attaching the same manager twice keeps one handler.
            current.TorrentStateChanged -= Manager_TorrentStateChanged;
            current.TorrentStateChanged += Manager_TorrentStateChanged;
        }

        private void Manager_TorrentStateChanged(object sender, TorrentStateChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _manager))
                return;
            UpdateStatusFromManager();
        }

        /// <summary>
        /// Maps the manager's state to the item's status: running with files missing is
        /// downloading; running with every file complete is seeding, or downloaded (and the torrent
        /// leaves the engine) without seedAfterDownload; stopped by the engine is downloaded or
        /// stopped depending on the files.
        /// </summary>
        private void UpdateStatusFromManager()
        {
            TorrentManager current = _manager;
            if (current == null || stopRequested)
                return;
            bool complete = AllFilesComplete(current);
            if (current.State == TorrentState.Stopped)
            {
                if (!addPending)
                    SetStoppedStatus();
                return;
            }
            if (!complete)
            {
                isIndeterminateProgress = true;
                status = mediaStatus.downloading;
                return;
            }
            isIndeterminateProgress = false;
            getPercent = 1;
            if (seedAfterDownload)
            {
                status = mediaStatus.seeding;
            }
            else
            {
                Task.Run(FinishWithoutSeeding);
            }
        }

        /// <summary>
        /// Ends a complete torrent: out of the engine, status downloaded.
        /// </summary>
        private async Task FinishWithoutSeeding()
        {
            TorrentManager current = _manager;
            if (current == null)
                return;
            try
            {
                await Unregister(current).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            isIndeterminateProgress = false;
            getPercent = 1;
            status = mediaStatus.downloaded;
        }

        private void SetStoppedStatus()
        {
            isIndeterminateProgress = false;
            if (AllFilesComplete(_manager))
            {
                getPercent = 1;
                status = mediaStatus.downloaded;
            }
            else
            {
                status = mediaStatus.stopped;
            }
        }

        /// <summary>
        /// Hands the torrent to TorrentController.unregisterTorrent, which stops it and removes it
        /// from the engine in the background, and waits (up to 10 s) until the engine has let go,
        /// so that a following Start adds it afresh. A torrent the engine had already stopped is
        /// only dropped from the controller's list; Start then restarts it in place.
        /// </summary>
        private async Task Unregister(TorrentManager current)
        {
            current.TorrentStateChanged -= Manager_TorrentStateChanged;
            if (torrentController == null)
            {
                await current.StopAsync().ConfigureAwait(false);
                return;
            }
            bool wasRunning = current.State != TorrentState.Stopped;
            TorrentManager toRemove = current;
            torrentController.unregisterTorrent(ref toRemove);
            if (!wasRunning)
                return;
            for (int i = 0; i < 100 && EngineHolds(current); i++)
            {
                await Task.Delay(100).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The engine's manager of this item's magnet link, found by its info hash (xt=urn:btih:,
        /// hex or base32), while the controller has not handed it over yet.
        /// </summary>
        private TorrentManager FindManagerOfMagnetLink()
        {
            try
            {
                string hash = MagnetInfoHashHex(fileInfo?.magnetLink);
                if (hash == null || torrentController == null)
                    return null;
                return torrentController.getEngineInstance().Torrents
                    .FirstOrDefault(m => string.Equals(m.InfoHashes?.V1OrV2?.ToHex(), hash, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string MagnetInfoHashHex(string magnetLink)
        {
            if (string.IsNullOrEmpty(magnetLink))
                return null;
            Match match = Regex.Match(magnetLink, "xt=urn:btih:([A-Za-z0-9]+)", RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;
            string value = match.Groups[1].Value;
            if (value.Length == 40)
                return value;
            if (value.Length != 32)
                return null;
            // Base32 (RFC 4648) of the 20-byte hash.
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var bytes = new List<byte>(20);
            int buffer = 0;
            int bits = 0;
            foreach (char c in value.ToUpperInvariant())
            {
                int index = alphabet.IndexOf(c);
                if (index < 0)
                    return null;
                buffer = (buffer << 5) | index;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)((buffer >> bits) & 0xFF));
                }
            }
            return Convert.ToHexString(bytes.ToArray());
        }

        private bool EngineHolds(TorrentManager current)
        {
            try
            {
                return torrentController != null && torrentController.getEngineInstance().Torrents.Contains(current);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A magnet link's "dn" (display name), when it has one, names the item until the files
        /// are known.
        /// </summary>
        private void SetTitleFromMagnetLink(string magnetLink)
        {
            try
            {
                int query = magnetLink.IndexOf('?');
                if (query < 0)
                    return;
                string displayName = HttpUtility.ParseQueryString(magnetLink.Substring(query + 1))["dn"];
                if (!string.IsNullOrWhiteSpace(displayName))
                    fileInfo.title = displayName.Trim();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Once a magnet link's metadata is in, the item is named after its single file, or after
        /// the folder that holds its files.
        /// </summary>
        private void SetTitleFromFiles(TorrentManager current)
        {
            try
            {
                var files = current.Files?.ToList();
                if (files == null || files.Count == 0)
                    return;
                if (files.Count == 1)
                {
                    fileInfo.title = Path.GetFileName(files[0].FullPath);
                    return;
                }
                string savePath = current.SavePath ?? fileInfo.localFilePath ?? string.Empty;
                string relative = Path.GetRelativePath(savePath, files[0].FullPath);
                string topFolder = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (!string.IsNullOrEmpty(topFolder) && topFolder != ".." && files.All(f => Path.GetRelativePath(savePath, f.FullPath).StartsWith(topFolder)))
                    fileInfo.title = topFolder;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The downloader tab's controller (the one made last, TorrentController.Current), so that
        /// every torrent shares one engine; a controller of its own only when there is none yet.
        /// </summary>
        private static TorrentController FindSharedController()
        {
            return TorrentController.Current ?? new TorrentController();
        }
    }
}
