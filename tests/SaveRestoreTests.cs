using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace aTubeCatcher.Tests
{
    public class SaveRestoreTests
    {
        [Fact]
        public async Task Downloads_list_is_written_encrypted_and_read_back_with_its_items()
        {
            // localFilePath is set so the round trip can be checked for it and its property name
            // can be looked for in the raw file.
            var info = new MediaInfo { title = "Holiday clip", originalURL = "https://example.org/watch?v=1", localFilePath = "/media/Holiday clip.mp4" };
            info.fileURL = new ObservableCollection<MediaUrl> { new MediaUrl { sourceUrl = "https://example.org/media/1.mp4", quality = new MediaQuality { formatId = "18" } } };
            var list = new ObservableCollection<IGenericDownloader> { new WebDownloader { fileInfo = info, status = mediaStatus.downloaded } };
            string file = Path.Combine(Tools.NewFolder(), "downloads.dat");

            // As DownloaderViewModel.SaveDownloadsList and LoadDownloadsList do.
            await JsonCryptoHelper.SerializeAndEncryptToFileAsync(list, file);
            var restored = await JsonCryptoHelper.DecryptAndDeserializeFromFileAsync<ObservableCollection<IGenericDownloader>>(file);

            // The list is restored as the interface collection, so the item can only come back as
            // a WebDownloader if the saved data records the concrete type.
            var item = Assert.IsType<WebDownloader>(Assert.Single(restored));
            Assert.Equal(mediaStatus.downloaded, item.status);
            Assert.Equal("Holiday clip", item.fileInfo.title);
            Assert.Equal("https://example.org/watch?v=1", item.fileInfo.originalURL);
            Assert.Equal("https://example.org/media/1.mp4", Assert.Single(item.fileInfo.fileURL).sourceUrl);
            Assert.Equal("/media/Holiday clip.mp4", item.fileInfo.localFilePath);
            // Neither a value nor a property name appears in the raw bytes, so the file is not
            // plain JSON text.
            string onDisk = Encoding.UTF8.GetString(File.ReadAllBytes(file));
            Assert.DoesNotContain("Holiday clip", onDisk);
            Assert.DoesNotContain("localFilePath", onDisk);
        }
    }
}
