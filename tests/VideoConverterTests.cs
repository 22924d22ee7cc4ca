using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace aTubeCatcher.Tests
{
    public class VideoConverterTests
    {
        public VideoConverterTests()
        {
            Tools.LinkFfmpeg();
            // The program reads its MP3 profiles from "profiles\MP3" beside the exe: one file name here.
            Tools.LinkResource(@"profiles\MP3", Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), "profiles", "MP3"));
        }

        [Fact]
        public async Task Bundled_MP3_profile_converts_a_clip_to_an_audio_only_MP3_of_the_same_length()
        {
            string folder = Tools.NewFolder();
            string source = Path.Combine(folder, "clip.mp4");
            Tools.MakeMedia($"-f lavfi -i testsrc=s=160x90:d=4.5 -f lavfi -i sine=d=4.5 -c:v mpeg4 -c:a aac \"{source}\"");
            string output = Path.Combine(folder, "clip.mp3");

            VideoConversionProfile profile = await VideoConverter.GetMP3DefaultConversionProfileAsync();
            var converter = new VideoConverter();
            var exited = new TaskCompletionSource();
            // Every caller listens to progress: the converter raises it without a null check.
            converter.FFmpegProgress += progress => { };
            converter.FFMpegExited += () => exited.TrySetResult();
            await converter.convertVideo(source, output, profile);
            await exited.Task.WaitAsync(TimeSpan.FromSeconds(60));

            MyLibraryItem info = await new VideoConverter().getVideoInformation(output);
            Assert.Equal(1, info.audioTrackCount);
            Assert.Equal(0, info.videoTrackCount);
            Assert.InRange(info.length.TotalSeconds, 3.5, 5.5);
        }

        [Fact]
        public void Profile_options_follow_the_video_audio_custom_and_target_rules()
        {
            string Options(string video, string audio, string parameters, string target)
            {
                string file = Path.Combine(Tools.NewFolder(), "test.apf2");
                File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><Template><Name>Test</Name>" +
                    $"<Parameters>{parameters}</Parameters><VideoSettings>{video}</VideoSettings><AudioSettings>{audio}</AudioSettings>" +
                    $"<FileSettings><FileFormat>mp4</FileFormat><SizeLimit></SizeLimit><SpecificTarget>{target}</SpecificTarget></FileSettings></Template>");
                return new VideoConversionProfile(file).getConversorParemeters();
            }
            const string noVideo = "<RemoveVideo>1</RemoveVideo>";
            const string noAudio = "<RemoveAudio>1</RemoveAudio>";

            // Video: set values become options, "Auto" ones are left out; variable bit rate replaces the bit rate.
            string video = Options("<RemoveVideo>0</RemoveVideo><VideoBitRate>800</VideoBitRate><Resolution>320x240</Resolution>" +
                "<Aspect>Auto</Aspect><Codec>libx264</Codec><FrameRate>25</FrameRate><PixelFormat>yuv420p</PixelFormat>", noAudio, "", "None");
            Assert.Contains(" -vb 800k -s 320x240 -vcodec libx264 -r 25 -pix_fmt yuv420p", video);
            Assert.DoesNotContain("-aspect", video);
            Assert.Contains(" -an ", video);
            string variable = Options("<RemoveVideo>0</RemoveVideo><Use_VariableBitRate>1</Use_VariableBitRate><VideoBitRate>800</VideoBitRate>", noAudio, "", "None");
            Assert.Contains("-qscale 0", variable);
            Assert.DoesNotContain("-vb", variable);

            // Audio: stereo/mono become channel counts, kbit/s become bit/s, a bit rate that is no number is skipped.
            string audio = Options(noVideo, "<RemoveAudio>0</RemoveAudio><Channels>stereo</Channels><BitRate>192</BitRate>" +
                "<Codec>libmp3lame</Codec><Sampling>44100</Sampling>", "", "None");
            Assert.StartsWith(" -vn  -ac 2 -ab 192000 -acodec libmp3lame -ar 44100", audio);
            string mono = Options(noVideo, "<RemoveAudio>0</RemoveAudio><Channels>Mono</Channels><BitRate>high</BitRate>", "", "None");
            Assert.Contains(" -ac 1", mono);
            Assert.DoesNotContain("-ab", mono);

            // Custom parameters follow, with "-threads max" made the processor count; the container comes last.
            string custom = Options(noVideo, noAudio, "-preset fast -threads max", "Custom");
            Assert.EndsWith($" -preset fast -threads {Environment.ProcessorCount} -f mp4", custom);

            // A specific target other than "custom" takes the place of the file options (here "-f mp4").
            Assert.Equal($" -vn  -an  -threads {Environment.ProcessorCount} -target pal-dvd", Options(noVideo, noAudio, "-threads max", "pal-dvd"));
        }

        // The library's thumbnails and the previews go through GetThumbnailInternal(ToFile), which sets
        // ProcessStartInfo.LoadUserProfile, a Windows-only property that throws here; the chroma-key
        // preview's getThumbNailFromVideo runs the same one-frame capture.
        [Fact]
        public async Task Thumbnail_is_a_frame_of_the_clip_at_the_asked_size()
        {
            string clip = Path.Combine(Tools.NewFolder(), "clip.mp4");
            Tools.MakeMedia($"-f lavfi -i testsrc=s=320x240:d=3 -c:v mpeg4 \"{clip}\"");
            string frame = Path.ChangeExtension(clip, ".png");

            System.Drawing.Image image = await new VideoConverter().getThumbNailFromVideo(clip, "96x54");
            image.Save(frame, System.Drawing.Imaging.ImageFormat.Png);

            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(frame)[..4]);
            Assert.Equal((96, 54), (Tools.Probe(frame).Width, Tools.Probe(frame).Height));
        }

        [Fact]
        public async Task Thumbnail_to_file_takes_a_clip_whose_name_has_braces()
        {
            string clip = Path.Combine(Tools.NewFolder(), "clip {live}.mp4");
            Tools.MakeMedia($"-f lavfi -i testsrc=s=320x240:d=3 -c:v mpeg4 \"{clip}\"");
            string frame = Path.ChangeExtension(clip, ".png");

            Assert.True(await new VideoConverter().getThumbNailFromVideoToFile(clip, "96x54", outputFile: frame));
        }

        // StreamPump copies the encoder's output into memory. Buffered in-memory streams complete
        // each read and write at once and run their callbacks inline.
        [Fact]
        public void Pump_copies_streams_that_complete_at_once_whole()
        {
            byte[] data = new byte[32 * 1024 * 1024];
            new Random(1).NextBytes(data);
            var output = new MemoryStream();
            using (var pump = new StreamPump(new BufferedStream(new MemoryStream(data)), new BufferedStream(output), 1024))
            {
                pump.Pump(null);
                Assert.True(pump.Wait(60000));
                pump.Output.Flush();
            }
            Assert.Equal(data, output.ToArray());
        }
    }
}
