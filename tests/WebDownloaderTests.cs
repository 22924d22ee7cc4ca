using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace aTubeCatcher.Tests
{
    public class WebDownloaderTests
    {
        [Fact]
        public async Task Start_downloads_the_selected_format_and_its_subtitles_then_reports_downloaded()
        {
            Tools.LinkFfmpeg();
            string folder = Tools.NewFolder();
            string source = Path.Combine(folder, "source.mp4");
            // -shortest ends the file when the shorter stream ends, both being 1 second here.
            Tools.MakeMedia($"-f lavfi -i testsrc=s=64x48:d=1 -f lavfi -i sine=d=1 -c:v mpeg4 -c:a aac -shortest \"{source}\"");
            byte[] served = File.ReadAllBytes(source);
            using var server = new LoopbackServer();
            server.Serve("/media/clip", served);
            server.Serve("/subs/clip.vtt", "WEBVTT\n\n00:00.000 --> 00:01.000\nhello\n");

            // As DownloaderViewModel prepares an extracted item: a .part name in the folder, the
            // chosen format, and the subtitle file beside the media.
            var info = new MediaInfo { title = "clip", localFilePath = Path.Combine(folder, "clip.part") };
            // The .part name is replaced by the extension read from the downloaded header:
            // clip.part becomes clip.mp4.
            info.fileURL = new ObservableCollection<MediaUrl> { new MediaUrl { sourceUrl = server.Url("/media/clip"), quality = new MediaQuality { formatId = "18" } } };
            // selectedFormats names the formatId to fetch; "18" is the only entry offered.
            info.selectedFormats = new[] { "18" };
            info.subtitles.selectedItem = new SubtitleItem { language = "en", extension = "vtt", url = server.Url("/subs/clip.vtt") };
            info.subtitles.localfile = Path.Combine(folder, "clip.vtt");
            var downloader = new WebDownloader { fileInfo = info };
            bool subtitlesOnDiskAtCompletion = false;
            long bytesAtCompletion = -1;
            // The handler records the state at the moment of completion, since counters and files
            // can change after it.
            downloader.DownloadComplete += (s, e) =>
            {
                subtitlesOnDiskAtCompletion = File.Exists(info.subtitles.localfile);
                bytesAtCompletion = downloader.bytesReceived;
            };

            await downloader.Start();

            Assert.True(await Wait.Until(() => downloader.status == mediaStatus.downloaded), "status " + downloader.status);
            Assert.Equal(Path.Combine(folder, "clip.mp4"), info.localFilePath);
            // The file is byte-for-byte what was served: a single format is renamed, not
            // re-encoded.
            Assert.Equal(served, File.ReadAllBytes(info.localFilePath));
            // Post-processing ran inside the download: counters are still those of the transfer
            // and the subtitles (fetched alongside) are there for a conversion that follows.
            Assert.Equal(served.Length, bytesAtCompletion);
            Assert.True(subtitlesOnDiskAtCompletion);
        }

        [Fact]
        public async Task Separate_video_and_audio_are_merged_when_the_video_file_already_has_its_extension()
        {
            Tools.LinkFfmpeg();
            string sources = Tools.NewFolder();
            string video = Path.Combine(sources, "video.mp4"), audio = Path.Combine(sources, "audio.m4a");
            Tools.MakeMedia($"-f lavfi -i testsrc=s=64x48:d=1 -c:v mpeg4 \"{video}\"");
            Tools.MakeMedia($"-f lavfi -i sine=d=1 -c:a aac \"{audio}\"");
            using var server = new LoopbackServer();
            server.Serve("/video", File.ReadAllBytes(video));
            server.Serve("/audio", File.ReadAllBytes(audio));

            // The path already ends in .mp4, so the merge must happen even though no rename is
            // needed.
            var info = new MediaInfo { title = "clip", localFilePath = Path.Combine(Tools.NewFolder(), "clip.mp4") };
            info.fileURL = new ObservableCollection<MediaUrl>
            {
                new MediaUrl { sourceUrl = server.Url("/video"), quality = new MediaQuality { formatId = "137" } },
                new MediaUrl { sourceUrl = server.Url("/audio"), quality = new MediaQuality { formatId = "140" } }
            };
            info.selectedFormats = new[] { "137", "140" };
            var downloader = new WebDownloader { fileInfo = info };

            await downloader.Start();

            Assert.True(await Wait.Until(() => downloader.status == mediaStatus.downloaded), "status " + downloader.status);
            // One video track and one audio track show both downloads ended up merged in a single
            // file.
            MyLibraryItem merged = await new VideoConverter().getVideoInformation(info.localFilePath);
            Assert.Equal((1, 1), (merged.videoTrackCount, merged.audioTrackCount));
        }

        [Fact]
        public async Task Reset_and_restart_fetches_the_freshly_extracted_link_instead_of_the_expired_one()
        {
            Tools.LinkFfmpeg();
            string folder = Tools.NewFolder();
            string source = Path.Combine(folder, "source.mp4");
            Tools.MakeMedia($"-f lavfi -i testsrc=s=64x48:d=1 -c:v mpeg4 \"{source}\"");
            using var server = new LoopbackServer();
            server.Serve("/fresh/clip", File.ReadAllBytes(source));

            // The first link has expired: the server no longer serves it, so the first run fails.
            var info = new MediaInfo { title = "clip", localFilePath = Path.Combine(folder, "clip.part") };
            info.fileURL = new ObservableCollection<MediaUrl> { new MediaUrl { sourceUrl = server.Url("/expired/clip"), quality = new MediaQuality { formatId = "18" } } };
            info.selectedFormats = new[] { "18" };
            var downloader = new WebDownloader { fileInfo = info };
            await downloader.Start();
            Assert.True(await Wait.Until(() => downloader.status == mediaStatus.error), "status " + downloader.status);

            // As the reset command does, then the queue's fresh extraction and start.
            await downloader.Stop();
            // The old links are dropped before new ones arrive, so the restart cannot pick the
            // expired URL.
            info.fileURL.Clear();
            downloader.status = mediaStatus.newDownload;
            info.fileURL = new ObservableCollection<MediaUrl> { new MediaUrl { sourceUrl = server.Url("/fresh/clip"), quality = new MediaQuality { formatId = "18" } } };
            await downloader.Start();

            Assert.True(await Wait.Until(() => downloader.status == mediaStatus.downloaded), "status " + downloader.status);
            // A request for the fresh path shows the restart used the new link rather than a
            // stored one.
            Assert.Contains(server.Requests, request => request.Path == "/fresh/clip");
        }

        [Fact]
        public async Task Http_download_that_failed_is_fetched_by_the_next_start()
        {
            Tools.LinkFfmpeg();
            string folder = Tools.NewFolder();
            string source = Path.Combine(folder, "source.mp4");
            Tools.MakeMedia($"-f lavfi -i testsrc=s=64x48:d=1 -c:v mpeg4 \"{source}\"");
            using var server = new LoopbackServer();

            // The server does not serve the file yet, so the first run fails. The path already has
            // the file's extension, so the finished download keeps its name.
            var info = new MediaInfo { title = "clip", localFilePath = Path.Combine(folder, "clip.mp4") };
            info.fileURL = new ObservableCollection<MediaUrl> { new MediaUrl { sourceUrl = server.Url("/media/clip"), quality = new MediaQuality { formatId = "18" } } };
            info.selectedFormats = new[] { "18" };
            var downloader = new HttpDownloader { fileInfo = info };
            await downloader.Start();
            Assert.True(await Wait.Until(() => downloader.status == mediaStatus.error), "status " + downloader.status);

            // The file is served only now; the second Start runs straight from the error status,
            // with no reset.
            server.Serve("/media/clip", File.ReadAllBytes(source));
            await downloader.Start();

            Assert.True(await Wait.Until(() => downloader.status == mediaStatus.downloaded), "status " + downloader.status);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(folder, "clip.mp4")));
        }

        [Fact]
        public async Task Http_conversion_retried_after_a_failure_keeps_its_output()
        {
            Tools.LinkFfmpeg();
            // The MP3 profile is put under "profiles" beside the folder of App.AppBaseDir() before
            // the default profile is read.
            Tools.LinkResource(@"profiles\MP3", Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), "profiles", "MP3"));
            string source = Path.Combine(Tools.NewFolder(), "clip.mp4");
            // deleteSrcAfterConvert makes the exit handler delete a file; the test checks that a
            // retry does not delete the converted output.
            var info = new MediaInfo { title = "clip", localFilePath = source, deleteSrcAfterConvert = true, outputProfile = await VideoConverter.GetMP3DefaultConversionProfileAsync() };
            var downloader = new HttpDownloader { fileInfo = info };
            // The source is not there yet, so the first conversion fails.
            downloader.Encode();
            // Encode is not awaited; the failure is seen only through the status.
            Assert.True(await Wait.Until(() => downloader.status == mediaStatus.conversionFailed), "status " + downloader.status);

            // The source appears only now, so the Start that follows must retry the conversion
            // from conversionFailed.
            Tools.MakeMedia($"-f lavfi -i sine=d=1 -c:a aac \"{source}\"");
            await downloader.Start();

            Assert.True(await Wait.Until(() => downloader.status == mediaStatus.encodingComplete), "status " + downloader.status);
            // Time for a second run of the exit handler, which deleted the converted file.
            await Task.Delay(2000);
            // The file localFilePath names after conversion must still be there after any further
            // run of the exit handler.
            Assert.True(File.Exists(info.localFilePath), info.localFilePath);
        }
    }
}
