using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MonoTorrent.Client;
using Xunit;

namespace aTubeCatcher.Tests
{
    public class TorrentTests
    {
        /// <summary>
        /// 32 base32 characters encode a 20-byte info hash, a form the btih field of a magnet link
        /// can take.
        /// </summary>
        const string Base32Hash = "AERUKZ4JVPG66AJDIVTYTK6N54ASGRLH";

        /// <summary>A single-file .torrent (one piece), bencoded.</summary>
        static byte[] TorrentFile(string name, byte[] content)
        {
            byte[] Text(string s) => Encoding.UTF8.GetBytes(s);
            // Bencoded keys must be in sorted order. "pieces" holds one 20-byte SHA-1 because
            // content up to 16384 bytes, such as the 1000 used here, fits in a single piece.
            byte[] info = Text($"d6:lengthi{content.Length}e4:name{name.Length}:{name}12:piece lengthi16384e6:pieces20:")
                .Concat(SHA1.HashData(content)).Concat(Text("e")).ToArray();
            // The info dictionary is wrapped as {"info": ...}; there is no announce key, so the
            // torrent names no tracker.
            return Text("d4:info").Concat(info).Concat(Text("e")).ToArray();
        }

        static TorrentDownloader Downloader(ref TorrentController controller, MediaInfo info)
        {
            // As DownloaderViewModel adds a torrent: status downloading, then Start.
            var downloader = new TorrentDownloader(ref controller) { fileInfo = info };
            downloader.status = mediaStatus.downloading;
            return downloader;
        }

        [Fact]
        public async Task Torrent_file_and_magnet_link_are_added_under_the_chosen_folder_and_follow_their_manager()
        {
            string folder = Tools.NewFolder();
            var controller = new TorrentController(folder);
            string magnetFolder = Path.Combine(folder, "magnet");
            // dn=Some+Show is expected to become the title "Some Show", with '+' read as a space.
            var magnet = Downloader(ref controller, new MediaInfo { Type = Download_MediaType.Torrent, magnetLink = $"magnet:?xt=urn:btih:{Base32Hash}&dn=Some+Show", localFilePath = magnetFolder });
            string torrentPath = Path.Combine(folder, "clip.torrent");
            File.WriteAllBytes(torrentPath, TorrentFile("clip.bin", new byte[1000]));
            var file = Downloader(ref controller, new MediaInfo { Type = Download_MediaType.Torrent, torrentFile = torrentPath, localFilePath = folder });

            // A magnet link waits for its metadata (which the engine stand-in never gets) inside Start.
            Task magnetStart = magnet.Start();
            // magnetStart stays pending; the engine holding one torrent shows the magnet was added
            // before the file torrent starts.
            Assert.True(await Wait.Until(() => controller.getEngineInstance().Torrents.Count == 1));
            await file.Start();

            var engine = controller.getEngineInstance().Torrents;
            // The magnet's Start has not returned, so its manager is taken from the engine as the
            // one that is not the file's.
            TorrentManager magnetManager = engine.Single(m => m != file.manager);
            Assert.Equal(magnetFolder, magnetManager.SavePath);
            Assert.Equal("Some Show", magnet.fileInfo.title);
            Assert.Equal(mediaStatus.downloading, magnet.status);
            Assert.Contains(file.manager, engine);
            Assert.Equal(folder, file.manager.SavePath);
            Assert.Equal(mediaStatus.downloading, file.status);

            // The manager is stopped directly, not through the downloader, so this checks that
            // status follows the manager's own state changes.
            await file.manager.StopAsync();
            Assert.Equal(mediaStatus.stopped, file.status);
            await magnet.Stop();
            // Stop must release the magnet's pending Start; the timeout makes the test fail
            // instead of hanging.
            await magnetStart.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(mediaStatus.stopped, magnet.status);
            Assert.DoesNotContain(magnetManager, controller.getEngineInstance().Torrents);
        }

        [Fact]
        public async Task A_torrent_the_engine_has_stopped_leaves_the_engine_on_stop_and_is_added_afresh_on_start()
        {
            string folder = Tools.NewFolder();
            var controller = new TorrentController(folder);
            string torrentPath = Path.Combine(folder, "clip.torrent");
            File.WriteAllBytes(torrentPath, TorrentFile("clip.bin", new byte[1000]));
            var file = Downloader(ref controller, new MediaInfo { Type = Download_MediaType.Torrent, torrentFile = torrentPath, localFilePath = folder });
            await file.Start();
            TorrentManager first = file.manager;
            // The engine stops the torrent first; the downloader's Stop must still remove it, and
            // the next Start must build a new manager.
            await first.StopAsync();

            await file.Stop();
            Assert.DoesNotContain(first, controller.getEngineInstance().Torrents);
            await file.Start();

            Assert.NotSame(first, file.manager);
            Assert.Equal(mediaStatus.downloading, file.status);
        }

        [Fact]
        public void Top10Listener_keeps_a_write_that_comes_before_any_line()
        {
            var listener = new Top10Listener(10);
            var output = new StringWriter();

            // A Write with no WriteLine before it must still be exported, ended by a newline.
            listener.Write("Peers: 3");
            listener.ExportTo(output);

            Assert.Equal("Peers: 3" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public async Task A_torrent_file_that_does_not_exist_starts_nothing()
        {
            var controller = new TorrentController(Tools.NewFolder());
            // Two separate new folders, so the torrent path can never exist.
            var missing = Downloader(ref controller, new MediaInfo { Type = Download_MediaType.Torrent, torrentFile = Path.Combine(Tools.NewFolder(), "gone.torrent"), localFilePath = Tools.NewFolder() });

            await missing.Start();

            Assert.Equal(mediaStatus.error, missing.status);
            Assert.Null(missing.manager);
            Assert.Empty(controller.getEngineInstance().Torrents);
        }
    }
}
