using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace aTubeCatcher.Tests
{
    /// <summary>
    /// A small HTTP/1.1 server on 127.0.0.1 with a port the OS picks. It serves the bytes set per
    /// path (GET, with single "bytes=a-b" ranges), answers 404 otherwise, closes each
    /// connection after its response, and keeps every request line with its Range header.
    /// </summary>
    sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port; Url reads the real port from LocalEndpoint after
        /// Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly ConcurrentDictionary<string, Func<byte[]>> routes = new ConcurrentDictionary<string, Func<byte[]>>();
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        /// <summary>
        /// Handler tasks enqueue at the same time, hence the concurrent queue; Range is null when a
        /// request had no Range header.
        /// </summary>
        public ConcurrentQueue<(string Path, string Range)> Requests { get; } = new ConcurrentQueue<(string, string)>();

        public LoopbackServer()
        {
            listener.Start();
            _ = Task.Run(AcceptLoop);
        }

        public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{path}";

        public void Serve(string path, byte[] content) => routes[path] = () => content;

        public void Serve(string path, string text) => Serve(path, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// The factory runs on every request, so a route can return different bytes on each fetch.
        /// </summary>
        public void Serve(string path, Func<byte[]> content) => routes[path] = content;

        /// <summary>Serves each file of the folder under the prefix, e.g. "/high/" + "seg0.ts".</summary>
        public void ServeFolder(string prefix, string folder)
        {
            foreach (string file in Directory.GetFiles(folder))
                Serve(prefix + Path.GetFileName(file), File.ReadAllBytes(file));
        }

        async Task AcceptLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // Cancelling stop or stopping the listener makes this throw; any exception
                    // ends the loop.
                    client = await listener.AcceptTcpClientAsync(stop.Token);
                }
                catch (Exception)
                {
                    return;
                }
                // Each connection runs on its own task so a slow client does not hold up the next
                // accept.
                _ = Task.Run(() => Handle(client));
            }
        }

        void Handle(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    // leaveOpen keeps the NetworkStream open for the response once reading is
                    // done; request bodies are never read.
                    var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    string range = null;
                    string line;
                    // The headers end at the blank line; a closed connection returns null and ends
                    // the loop too.
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        // 6 is the length of "Range:"; the header name is matched without regard
                        // to case.
                        if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                            range = line.Substring(6).Trim();
                    }
                    string path = requestLine.Length > 1 ? requestLine[1] : "/";
                    Requests.Enqueue((path, range));

                    if (!routes.TryGetValue(path, out Func<byte[]> content))
                    {
                        Write(stream, "404 Not Found", "", Array.Empty<byte>(), 0, 0);
                        return;
                    }
                    byte[] body = content();
                    long from = 0, to = body.Length - 1;
                    // Both bounds are required, e.g. "bytes=100-199" on a 1000-byte body sends 100
                    // bytes with "Content-Range: bytes 100-199/1000".
                    if (range != null && range.StartsWith("bytes="))
                    {
                        string[] bounds = range.Substring(6).Split('-');
                        from = long.Parse(bounds[0]);
                        to = long.Parse(bounds[1]);
                        Write(stream, "206 Partial Content", $"Content-Range: bytes {from}-{to}/{body.Length}\r\n", body, from, to - from + 1);
                    }
                    else
                    {
                        Write(stream, "200 OK", "", body, 0, body.Length);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        static void Write(Stream stream, string status, string headers, byte[] body, long offset, long count)
        {
            // Content-Length is the count actually sent, not the body length. With Connection:
            // close and the client disposed after one response, every request needs a new
            // connection.
            byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {count}\r\nAccept-Ranges: bytes\r\n{headers}Connection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, (int)offset, (int)count);
            stream.Flush();
        }

        public void Dispose()
        {
            // Cancel comes before Stop so the accept loop sees cancellation when the pending
            // accept fails.
            stop.Cancel();
            listener.Stop();
        }
    }
}
