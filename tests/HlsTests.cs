using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using aTubeCatcher.DownloaderEngine.HLS;
using Xunit;

namespace aTubeCatcher.Tests
{
    public class HlsTests
    {
        /// <summary>A VOD stream of one-second TS segments, seg0.ts ... with index.m3u8, made by ffmpeg.</summary>
        static string MakeStream(string size, int seconds)
        {
            string dir = Tools.NewFolder();
            // At r=10, -g 10 puts a keyframe every second, so -hls_time 1 cuts one-second
            // segments: d=2 gives seg0.ts and seg1.ts.
            Tools.MakeMedia($"-f lavfi -i testsrc=s={size}:r=10:d={seconds} -c:v mpeg2video -g 10 -f hls -hls_time 1 -hls_list_size 0 -hls_playlist_type vod " +
                $"-hls_segment_filename \"{dir}/seg%d.ts\" \"{dir}/index.m3u8\"");
            return dir;
        }

        static bool IsMatroska(string file) => File.ReadAllBytes(file).Take(4).SequenceEqual(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 });

        [Fact]
        public async Task RecordStreamAsync_records_the_highest_bandwidth_variant_into_matroska()
        {
            Tools.LinkFfmpeg();
            using var server = new LoopbackServer();
            server.ServeFolder("/low/", MakeStream("32x24", 2));
            server.ServeFolder("/high/", MakeStream("64x48", 2));
            server.Serve("/master.m3u8", "#EXTM3U\n" +
                "#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=64x48\nhigh/index.m3u8\n" +
                "#EXT-X-STREAM-INF:BANDWIDTH=200000,RESOLUTION=32x24\nlow/index.m3u8\n");
            string dest = Path.Combine(Tools.NewFolder(), "stream.mkv");

            // The segments are MPEG-TS, but the file written must be Matroska whatever the source
            // container.
            await new HLSDownloader().RecordStreamAsync(new MediaUrl { sourceUrl = server.Url("/master.m3u8") }, dest, new CancellationTokenSource());

            Assert.True(IsMatroska(dest));
            Assert.Equal(64, Tools.Probe(dest).Width);
            // Not one request under /low/, not even its playlist, shows the lower-bandwidth
            // variant was never opened.
            Assert.DoesNotContain(server.Requests, r => r.Path.StartsWith("/low/"));
        }

        [Fact]
        public async Task RecordStreamAsync_reads_byteranges_without_offset_one_after_another()
        {
            Tools.LinkFfmpeg();
            string dir = Tools.NewFolder();
            string whole = Path.Combine(dir, "whole.ts");
            Tools.MakeMedia($"-f lavfi -i testsrc=s=32x24:r=10:d=3 -c:v mpeg2video -g 10 -f mpegts \"{whole}\"");
            byte[] bytes = File.ReadAllBytes(whole);
            // One third of the file, rounded down to whole 188-byte TS packets; the last range
            // takes the rest. For 10000 bytes: 10000/188 = 53, 53/3 = 17, 17*188 = 3196, giving
            // lengths 3196, 3196 and 3608.
            int part = bytes.Length / 188 / 3 * 188;
            int[] lengths = { part, part, bytes.Length - 2 * part };
            using var server = new LoopbackServer();
            server.Serve("/whole.ts", bytes);
            var playlist = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:4\n#EXT-X-TARGETDURATION:1\n#EXT-X-PLAYLIST-TYPE:VOD\n");
            foreach (int length in lengths)
                playlist.Append($"#EXTINF:1.0,\n#EXT-X-BYTERANGE:{length}\nwhole.ts\n");
            server.Serve("/index.m3u8", playlist.Append("#EXT-X-ENDLIST\n").ToString());

            await new HLSDownloader().RecordStreamAsync(new MediaUrl { sourceUrl = server.Url("/index.m3u8") }, Path.Combine(dir, "stream.mkv"), new CancellationTokenSource());

            // Segments may be requested in any order, so the Range headers are compared after
            // sorting.
            Assert.Equal(new[] { $"bytes=0-{part - 1}", $"bytes={part}-{2 * part - 1}", $"bytes={2 * part}-{bytes.Length - 1}" },
                server.Requests.Where(r => r.Path == "/whole.ts").Select(r => r.Range).OrderBy(r => r.Length).ThenBy(r => r));
        }

        [Fact]
        public void Segment_line_keeps_the_decimal_point_where_the_culture_writes_a_comma()
        {
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo saved = CultureInfo.CurrentCulture;
            // CurrentCulture is per thread and is restored in finally, so other tests on this
            // thread keep their culture.
            CultureInfo.CurrentCulture = culture;
            try
            {
                // 4.04 is written as 4.0 with a point, not 4,0, even though the current culture
                // writes a comma.
                Assert.Equal("#EXTINF:4.0\nseg0.ts\n", new M3U8MediaSegment { Duration = 4.04, Uri = "seg0.ts" }.ToString());
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public async Task RecordStreamAsync_fails_with_the_error_of_a_segment_that_failed_every_attempt()
        {
            Tools.LinkFfmpeg();
            string dir = MakeStream("32x24", 3);
            // With seg0 gone, every attempt at the first segment fails, and that failure must
            // surface as HttpRequestException.
            File.Delete(Path.Combine(dir, "seg0.ts"));
            byte[] second = File.ReadAllBytes(Path.Combine(dir, "seg1.ts"));
            using var server = new LoopbackServer();
            server.ServeFolder("/", dir);
            // The second segment outlasts the three attempts (5 s apart) at the missing first one.
            server.Serve("/seg1.ts", () => { Thread.Sleep(12000); return second; });

            await Assert.ThrowsAsync<HttpRequestException>(() => new HLSDownloader().RecordStreamAsync(new MediaUrl { sourceUrl = server.Url("/index.m3u8") }, Path.Combine(Tools.NewFolder(), "stream.mkv"), new CancellationTokenSource()));
        }

        [Fact]
        public async Task RecordStreamAsync_fetches_the_last_live_segments_that_come_with_the_end_list()
        {
            Tools.LinkFfmpeg();
            string dir = MakeStream("32x24", 5);
            byte[] third = File.ReadAllBytes(Path.Combine(dir, "seg2.ts"));
            using var server = new LoopbackServer();
            server.ServeFolder("/live/", dir);
            // A slow third segment keeps the first pass busy while a refresh brings the last two
            // segments together with the end list.
            server.Serve("/live/seg2.ts", () => { Thread.Sleep(1500); return third; });
            DateTime? first = null;
            server.Serve("/live/playlist.m3u8", () =>
            {
                first ??= DateTime.UtcNow;
                // The first half second after the first request gives seg0 to seg2 without an end
                // list; later requests give seg0 to seg4 with #EXT-X-ENDLIST.
                int count = DateTime.UtcNow - first.Value < TimeSpan.FromSeconds(0.5) ? 3 : 5;
                var text = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:1\n");
                for (int i = 0; i < count; i++)
                    text.Append($"#EXTINF:1.0,\nseg{i}.ts\n");
                return Encoding.UTF8.GetBytes(text.Append(count == 5 ? "#EXT-X-ENDLIST\n" : "").ToString());
            });
            string dest = Path.Combine(Tools.NewFolder(), "live.mkv");

            await new HLSDownloader().RecordStreamAsync(new MediaUrl { sourceUrl = server.Url("/live/playlist.m3u8") }, dest, new CancellationTokenSource());

            // 4.5 to 5.5 s means all five one-second segments were recorded, including the two
            // that arrived only with the end list.
            Assert.InRange(Tools.Probe(dest).Seconds, 4.5, 5.5);
        }

        [Fact]
        public async Task WebDownloader_records_a_live_stream_until_its_time_limit()
        {
            Tools.LinkFfmpeg();
            string dir = MakeStream("32x24", 10);
            using var server = new LoopbackServer();
            server.ServeFolder("/live/", dir);
            // A live playlist: three segments at first and one more each second; it ends after ten.
            DateTime? first = null;
            server.Serve("/live/playlist.m3u8", () =>
            {
                first ??= DateTime.UtcNow;
                // Three segments, plus one per second since the first request, up to ten. At 2.4 s
                // that gives 3 + 2 = 5, and ten with the end list from 7 s on.
                int count = Math.Min(10, 3 + (int)(DateTime.UtcNow - first.Value).TotalSeconds);
                var text = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:1\n#EXT-X-MEDIA-SEQUENCE:0\n");
                for (int i = 0; i < count; i++)
                    text.Append($"#EXTINF:1.0,\nseg{i}.ts\n");
                return Encoding.UTF8.GetBytes(text.Append(count == 10 ? "#EXT-X-ENDLIST\n" : "").ToString());
            });
            string folder = Tools.NewFolder();
            // The 2000 ms limit must stop the recording long before the ten-second stream ends.
            var info = new MediaInfo { title = "live", localFilePath = Path.Combine(folder, "live.part"), maxLiveStreamRecordingTimeMs = 2000 };
            info.fileURL = new ObservableCollection<MediaUrl> { new MediaUrl { sourceUrl = server.Url("/live/playlist.m3u8"), quality = new MediaQuality { formatId = "hls" } } };
            info.selectedFormats = new[] { "hls" };
            var downloader = new WebDownloader { fileInfo = info };

            await downloader.Start();

            // The test waits for the downloaded status instead of taking Start's return as the end
            // of recording.
            Assert.True(await Wait.Until(() => downloader.status == mediaStatus.downloaded), "status " + downloader.status);
            Assert.True(IsMatroska(info.localFilePath));
            double seconds = Tools.Probe(info.localFilePath).Seconds;
            // At least the 2 s limit must be recorded, with some room for segments fetched after
            // it, yet well short of the full 10 s.
            Assert.InRange(seconds, 2, 5);
        }
    }
}
