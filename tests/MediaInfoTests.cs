using System.IO;
using Xunit;

namespace aTubeCatcher.Tests
{
    public class MediaInfoTests
    {
        [Theory]
        [InlineData("-f lavfi -i sine=d=0.1 -f wav", ".wav")]
        [InlineData("-f lavfi -i testsrc=s=32x32:d=0.1 -c:v mpeg4 -f matroska", ".webm")]
        // Matroska and WebM share the EBML header, which the program names .webm.
        public void DetectFileExtension_names_the_container_from_its_header(string ffmpegArguments, string extension)
        {
            // The .bin name carries no hint of the container, so only the header can decide; the
            // expected result is the same path with just the extension changed.
            string file = Path.Combine(Tools.NewFolder(), "download.bin");
            Tools.MakeMedia(ffmpegArguments + " \"" + file + "\"");

            Assert.Equal(Path.ChangeExtension(file, extension), MediaInfo.detectFileExtension(file));
        }

        [Fact]
        public void DetectFileExtension_keeps_the_name_of_a_file_whose_header_it_does_not_know()
        {
            string file = Path.Combine(Tools.NewFolder(), "sound.au");
            Tools.MakeMedia("-f lavfi -i sine=d=0.1 -f au \"" + file + "\"");

            // An .au header is not one the method recognises, so it returns an empty string rather
            // than a renamed path or the file's own path.
            Assert.Equal("", MediaInfo.detectFileExtension(file));
        }
    }
}
