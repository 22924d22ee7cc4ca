using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace aTubeCatcher.Tests
{
    /// <summary>
    /// Sharing a file with a phone: the server QRShareFile starts serves the file under the hash in
    /// the QR link, reports how much of it was sent, refuses other links and goes away when the
    /// dialog stops it.
    /// </summary>
    public class QRShareTests
    {
        [Fact]
        public async Task Serves_the_file_under_its_hash_reports_progress_and_stops()
        {
            string file = Path.Combine(Tools.NewFolder(), "clip.mp4");
            byte[] content = new byte[300_000];
            new Random(7).NextBytes(content);
            File.WriteAllBytes(file, content);

            // Started as QRShareFile_Loaded starts it: a hash, a progress handler and the
            // prefix http://ip:port/ with a port the OS picked.
            string hash = "5f1c0d2e";
            var percents = new ConcurrentQueue<int>();
            ProgressChangedEventHandler progressChanged = (sender, e) => percents.Enqueue(e.ProgressPercentage);
            int port = SimpleHttpServer.GetAvailablePort();
            var server = new SimpleHttpServer(file, hash, progressChanged);
            await server.StartAsync($"http://127.0.0.1:{port}/");

            using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(20) };
            try
            {
                byte[] received = await http.GetByteArrayAsync($"http://127.0.0.1:{port}/api/file/{hash}");
                Assert.Equal(content, received);

                // The last report may come just after the client has read the last byte.
                await Wait.Until(() => percents.Contains(100));
                int[] reported = percents.ToArray();
                Assert.Equal(100, reported.Last());
                Assert.True(reported.SequenceEqual(reported.OrderBy(p => p)), "progress went backwards: " + string.Join(",", reported));

                // A link with another file's hash gets an error status and no file.
                using HttpResponseMessage other = await http.GetAsync($"http://127.0.0.1:{port}/api/file/0a9b8c7d");
                Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
            }
            finally
            {
                // As the dialog's OK button stops it.
                server.StopServer();
            }

            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync($"http://127.0.0.1:{port}/api/file/{hash}"));
        }
    }
}
