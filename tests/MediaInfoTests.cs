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
            string file = Path.Combine(Tools.NewFolder(), "download.bin");
            Tools.MakeMedia(ffmpegArguments + " \"" + file + "\"");

            Assert.Equal(Path.ChangeExtension(file, extension), MediaInfo.detectFileExtension(file));
        }
    }
}
