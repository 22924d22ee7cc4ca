using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using aTubeCatcher;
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
        /// <summary>QRShareFile.GenerateHash: SHA-256 of the path's UTF-8 text, lower-case hex.</summary>
        private static string HashOf(string path)
        {
            var text = new StringBuilder();
            foreach (byte b in SHA256.HashData(Encoding.UTF8.GetBytes(path)))
                text.Append(b.ToString("x2"));
            return text.ToString();
        }

        [Fact]
        public async Task ServesTheFileUnderItsHashReportsProgressAndStops()
        {
            string folder = Path.Combine(Path.GetTempPath(), "qrshare-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "clip.mp4");
            byte[] content = new byte[300_000];
            new Random(7).NextBytes(content);
            File.WriteAllBytes(file, content);

            // Started as QRShareFile_Loaded starts it: the path's hash, a progress handler and the
            // prefix http://ip:port/ with a port the OS picked.
            string hash = HashOf(file);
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
                var watch = Stopwatch.StartNew();
                while (!percents.Contains(100) && watch.Elapsed < TimeSpan.FromSeconds(5))
                    await Task.Delay(20);
                int[] reported = percents.ToArray();
                Assert.Equal(100, reported.Last());
                Assert.True(reported.SequenceEqual(reported.OrderBy(p => p)), "progress went backwards: " + string.Join(",", reported));

                // A link with another file's hash gets an error status and no file.
                using HttpResponseMessage other = await http.GetAsync($"http://127.0.0.1:{port}/api/file/{HashOf(file + ".other")}");
                Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
            }
            finally
            {
                // The dialog stops it from both its OK button and Unloaded.
                server.StopServer();
                server.StopServer();
            }

            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync($"http://127.0.0.1:{port}/api/file/{hash}"));
            Directory.Delete(folder, true);
        }
    }
}
