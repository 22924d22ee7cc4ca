using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace aTubeCatcher.Tests
{
    public class ExtractorTests
    {
        [Fact]
        public async Task ExtractVideoAsync_finds_the_media_link_of_a_page_through_yt_dlp()
        {
            Tools.LinkPythonAndYtDlp();
            using var server = new LoopbackServer();
            server.Serve("/watch/page.html", "<html><head><title>Clip page</title></head><body><video src=\"/media/clip.mp4\"></video></body></html>");
            string page = server.Url("/watch/page.html");

            // As DownloaderViewModel asks for a link typed or pasted by the user.
            var found = await new GeneralExtractor(new CancellationTokenSource()).extractVideoAsync(page, false);

            MediaInfo info = Assert.Single(found);
            Assert.Equal(page, info.originalURL);
            // The page's relative src must come back as an absolute link on the same server, found
            // through the item's default format id.
            Assert.Equal(server.Url("/media/clip.mp4"), MediaInfo.GetMediaUrlByFormatId(info.fileURL, info.defaultFormatId)?.sourceUrl);
        }

        [Fact]
        public async Task ExtractVideoAsync_without_a_token_source_returns_what_it_found()
        {
            Tools.LinkPythonAndYtDlp();
            using var server = new LoopbackServer();
            server.Serve("/watch/page.html", "<html><head><title>Clip page</title></head><body><video src=\"/media/clip.mp4\"></video></body></html>");

            // With no token source given, extraction must still finish and return what it found.
            var found = await new GeneralExtractor().extractVideoAsync(server.Url("/watch/page.html"), false);

            Assert.Single(found);
        }

        [Fact]
        public void GetJSONValVar_reads_a_value_to_its_last_character()
        {
            // A second key follows the value, so taking any character past the closing quote, or
            // dropping one before it, fails the match.
            Assert.Equal("Clip title", new YouTubeHandler().getJSONValVar("title", "{\"title\":\"Clip title\",\"length\":\"12\"}"));
        }
    }
}
