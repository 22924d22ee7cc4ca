using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using MonoTorrent;
using MonoTorrent.Client;

namespace aTubeCatcher
{
    /// <summary>
    /// One torrent in the downloads list, from a magnet link (fileInfo.magnetLink) or a .torrent
    /// file (fileInfo.torrentFile), saved into the folder fileInfo.localFilePath. Its status follows
    /// the manager: downloading, then seeding when seedAfterDownload is set, else downloaded.
    /// </summary>
    public class TorrentDownloader : StatusTracker, IGenericDownloader
    {
        private TorrentController torrentController;
        private bool _seedAfterDownload;

        public TorrentDownloader(ref TorrentController controller) : this()
        {
            torrentController = controller;
        }

        /// <summary>
        /// For restored lists: Start uses the shared controller.
        /// </summary>
        public TorrentDownloader()
        {
        }

        /// <summary>
        /// The engine's handle of this torrent; null until Start has added it.
        /// </summary>
        public TorrentManager manager { get; private set; }

        /// <summary>
        /// Clearing it while seeding ends the seeding.
        /// </summary>
        public bool seedAfterDownload
        {
            get { return _seedAfterDownload; }
            set
            {
                _seedAfterDownload = value;
                if (!value && status == mediaStatus.seeding && manager != null)
                    Task.Run(FinishWithoutSeeding);
            }
        }

        /// <summary>
        /// Adds the torrent through the controller, whatever the current status. A magnet link
        /// waits here for its metadata.
        /// </summary>
        public async Task Start()
        {
            bool isMagnet = !string.IsNullOrEmpty(fileInfo.magnetLink);
            if (isMagnet)
                fileInfo.title = HttpUtility.ParseQueryString(fileInfo.magnetLink.Substring(fileInfo.magnetLink.IndexOf('?') + 1))["dn"] ?? fileInfo.title;
            status = mediaStatus.downloading;
            isIndeterminateProgress = true;
            torrentController ??= TorrentController.Current;
            var settings = new DownloadUserSettings
            {
                remoteUrl = isMagnet ? fileInfo.magnetLink : fileInfo.torrentFile,
                savePath = fileInfo.localFilePath,
                maxDownloadRate = fileInfo.speedLimit,
                maxUploadRate = fileInfo.uploadSpeedLimit
            };
            TorrentManager added;
            try
            {
                added = isMagnet
                    ? await torrentController.newDownloadFromMagnetLink(settings).ConfigureAwait(false)
                    : await torrentController.newDownloadFromTorrentFile(settings).ConfigureAwait(false);
            }
            catch (Exception)
            {
                added = null;
            }
            if (added == null)
            {
                isIndeterminateProgress = false;
                status = mediaStatus.error;
                return;
            }
            // Stopped while waiting for the metadata: Stop has set the status.
            if (status != mediaStatus.downloading)
            {
                torrentController.unregisterTorrent(ref added);
                return;
            }
            manager = added;
            added.TorrentStateChanged += Manager_TorrentStateChanged;
            // A torrent the engine already held comes back as it is, possibly stopped.
            if (added.State == TorrentState.Stopped)
                await added.StartAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Takes the torrent out of the engine (also a magnet link still waiting for its
        /// metadata); a later Start adds it again. Ends as downloaded when every file is complete.
        /// </summary>
        public async Task Stop()
        {
            TorrentManager current = manager ?? torrentController?.getEngineInstance().Torrents
                .FirstOrDefault(m => MagnetLink.TryParse(fileInfo.magnetLink, out MagnetLink link) && m.InfoHashes.V1OrV2.Equals(link.InfoHashes.V1OrV2));
            if (current != null)
            {
                status = mediaStatus.stopping;
                await Unregister(current).ConfigureAwait(false);
            }
            isIndeterminateProgress = false;
            status = AllFilesComplete() ? mediaStatus.downloaded : mediaStatus.stopped;
        }

        /// <summary>
        /// Deletes the torrent's files that are not complete.
        /// </summary>
        public void ClearTempFiles()
        {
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
        /// The torrent's files that are on disk but not complete.
        /// </summary>
        public string[] GetTempFiles()
        {
            return manager?.Files.Where(f => File.Exists(f.FullPath) && !IsComplete(f)).Select(f => f.FullPath).ToArray()
                ?? Array.Empty<string>();
        }

        /// <summary>
        /// The largest complete file of the torrent; null when there is none.
        /// </summary>
        public string GetBiggestCompletedFile()
        {
            return manager?.Files.Where(IsComplete).OrderByDescending(f => f.Length).Select(f => f.FullPath).FirstOrDefault();
        }

        private static bool IsComplete(ITorrentManagerFile file)
        {
            return File.Exists(file.FullPath) && new FileInfo(file.FullPath).Length == file.Length;
        }

        private bool AllFilesComplete()
        {
            return manager != null && manager.Files.Count > 0 && manager.Files.All(IsComplete);
        }

        private void Manager_TorrentStateChanged(object sender, TorrentStateChangedEventArgs e)
        {
            bool running = e.NewState != TorrentState.Stopped;
            if (!AllFilesComplete())
            {
                isIndeterminateProgress = running;
                status = running ? mediaStatus.downloading : mediaStatus.stopped;
            }
            else if (running && seedAfterDownload)
            {
                isIndeterminateProgress = false;
                getPercent = 1;
                status = mediaStatus.seeding;
            }
            else if (running)
            {
                Task.Run(FinishWithoutSeeding);
            }
            else
            {
                // Stopped by the engine's shutdown, which is still going through its torrents:
                // the torrent stays in the engine.
                isIndeterminateProgress = false;
                getPercent = 1;
                status = mediaStatus.downloaded;
            }
        }

        private async Task FinishWithoutSeeding()
        {
            await Unregister(manager).ConfigureAwait(false);
            isIndeterminateProgress = false;
            getPercent = 1;
            status = mediaStatus.downloaded;
        }

        /// <summary>
        /// unregisterTorrent removes the torrent in the background, stopping it first when it runs;
        /// this waits (up to 10 s) for the engine to let it go, so that a following Start adds it
        /// afresh.
        /// </summary>
        private async Task Unregister(TorrentManager current)
        {
            current.TorrentStateChanged -= Manager_TorrentStateChanged;
            torrentController.unregisterTorrent(ref current);
            for (int i = 0; i < 100 && torrentController.getEngineInstance().Torrents.Contains(current); i++)
                await Task.Delay(100).ConfigureAwait(false);
        }
    }
}
