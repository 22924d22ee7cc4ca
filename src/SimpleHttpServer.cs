using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace aTubeCatcher
{
    /// <summary>
    /// Serves one file on the local network, so a phone that scanned its link can download it:
    /// GET (or HEAD) /api/file/{hash} answers with the file's bytes, single byte ranges included;
    /// any other path gets 404. Progress of each transfer, in percent of the file, goes to the
    /// handler given to the constructor.
    ///
    /// A plain TCP listener speaks the little HTTP this needs: HttpListener on Windows may only
    /// listen on addresses other than localhost after an administrator has reserved the URL, and
    /// the phone has to reach the LAN address.
    /// </summary>
    public class SimpleHttpServer
    {
        private const int MaxHeaderBytes = 16 * 1024;
        private const int BufferSize = 64 * 1024;

        private readonly string filePath;
        private readonly string hash;
        private readonly ProgressChangedEventHandler progress;
        private readonly object sync = new object();
        private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        private TcpListener listener;
        private CancellationTokenSource stopToken;

        public SimpleHttpServer(string filePath, string hash, ProgressChangedEventHandler progress)
        {
            this.filePath = filePath;
            this.hash = hash;
            this.progress = progress;
        }

        /// <summary>
        /// A TCP port that is free right now on every interface.
        /// </summary>
        public static int GetAvailablePort()
        {
            var probe = new TcpListener(IPAddress.Any, 0);
            probe.Start();
            try
            {
                return ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            finally
            {
                probe.Stop();
            }
        }

        /// <summary>
        /// Starts listening on the address and port of prefix ("http://192.168.1.20:50123/"; a
        /// host name listens on every interface). The returned task completes once the server
        /// accepts connections; requests are then served in the background until StopServer.
        /// Calling it again while running changes nothing.
        /// </summary>
        public Task StartAsync(string prefix)
        {
            try
            {
                if (!Uri.TryCreate(prefix, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttp)
                    throw new ArgumentException("Expected a prefix such as http://address:port/", nameof(prefix));

                IPAddress address;
                if (!IPAddress.TryParse(uri.Host.Trim('[', ']'), out address))
                    address = IPAddress.Any;

                TcpListener newListener;
                CancellationTokenSource newToken;
                lock (sync)
                {
                    if (listener != null)
                        return Task.CompletedTask;
                    newListener = new TcpListener(address, uri.Port);
                    newListener.Start();
                    newToken = new CancellationTokenSource();
                    listener = newListener;
                    stopToken = newToken;
                }
                _ = Task.Run(() => AcceptLoop(newListener, newToken.Token));
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// Stops listening and breaks off transfers in progress. Safe to call more than once.
        /// </summary>
        public void StopServer()
        {
            TcpListener oldListener;
            CancellationTokenSource oldToken;
            TcpClient[] openClients;
            lock (sync)
            {
                oldListener = listener;
                oldToken = stopToken;
                listener = null;
                stopToken = null;
                openClients = new TcpClient[clients.Count];
                clients.CopyTo(openClients);
                clients.Clear();
            }
            try { oldToken?.Cancel(); } catch (Exception) { }
            try { oldListener?.Stop(); } catch (Exception) { }
            foreach (TcpClient client in openClients)
            {
                try { client.Close(); } catch (Exception) { }
            }
            oldToken?.Dispose();
        }

        private async Task AcceptLoop(TcpListener activeListener, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await activeListener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Stopped, or the listener failed: either way no more connections.
                    return;
                }
                lock (sync)
                {
                    if (token.IsCancellationRequested)
                    {
                        client.Close();
                        return;
                    }
                    clients.Add(client);
                }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ServeClient(client, token).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // A phone that goes away mid-transfer is not an error of the server.
                    }
                    finally
                    {
                        lock (sync)
                        {
                            clients.Remove(client);
                        }
                        try
                        {
                            // Ends the response with FIN rather than a reset, so the phone reads
                            // all of it.
                            client.Client.Shutdown(SocketShutdown.Send);
                        }
                        catch (Exception)
                        {
                        }
                        client.Close();
                    }
                });
            }
        }

        private async Task ServeClient(TcpClient client, CancellationToken token)
        {
            client.NoDelay = true;
            NetworkStream stream = client.GetStream();
            string header;
            using (var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                headerTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                header = await ReadHeader(stream, headerTimeout.Token).ConfigureAwait(false);
            }
            if (header == null)
                return;

            string[] lines = header.Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 3 || !requestLine[2].StartsWith("HTTP/", StringComparison.Ordinal))
            {
                await WriteStatus(stream, 400, "Bad Request", token).ConfigureAwait(false);
                return;
            }
            string method = requestLine[0];
            string path = requestLine[1];
            int query = path.IndexOfAny(new[] { '?', '#' });
            if (query >= 0)
                path = path.Substring(0, query);
            path = Uri.UnescapeDataString(path);

            string rangeHeader = null;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0 && lines[i].Substring(0, colon).Trim().Equals("Range", StringComparison.OrdinalIgnoreCase))
                    rangeHeader = lines[i].Substring(colon + 1).Trim();
            }

            bool isHead = method == "HEAD";
            if (method != "GET" && !isHead)
            {
                await WriteStatus(stream, 405, "Method Not Allowed", token, "Allow: GET, HEAD\r\n").ConfigureAwait(false);
                return;
            }
            if (string.IsNullOrEmpty(hash) || !path.Equals("/api/file/" + hash, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                await WriteStatus(stream, 404, "Not Found", token).ConfigureAwait(false);
                return;
            }

            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, BufferSize, true))
            {
                long length = file.Length;
                long start = 0;
                long end = length - 1;
                bool partial = false;
                if (rangeHeader != null && length > 0)
                {
                    if (!TryParseRange(rangeHeader, length, out start, out end))
                    {
                        await WriteStatus(stream, 416, "Range Not Satisfiable", token, "Content-Range: bytes */" + length + "\r\n").ConfigureAwait(false);
                        return;
                    }
                    partial = true;
                }
                long count = length == 0 ? 0 : end - start + 1;

                var response = new StringBuilder();
                response.Append(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
                response.Append("Content-Type: application/octet-stream\r\n");
                response.Append("Content-Length: ").Append(count).Append("\r\n");
                if (partial)
                    response.Append("Content-Range: bytes ").Append(start).Append('-').Append(end).Append('/').Append(length).Append("\r\n");
                response.Append("Accept-Ranges: bytes\r\n");
                response.Append("Content-Disposition: ").Append(ContentDisposition(Path.GetFileName(filePath))).Append("\r\n");
                response.Append("Cache-Control: no-store\r\n");
                response.Append("Connection: close\r\n\r\n");
                byte[] head = Encoding.ASCII.GetBytes(response.ToString());
                await stream.WriteAsync(head, 0, head.Length, token).ConfigureAwait(false);
                if (isHead)
                    return;

                file.Seek(start, SeekOrigin.Begin);
                byte[] buffer = new byte[BufferSize];
                long sent = 0;
                int lastPercent = -1;
                if (length == 0)
                    ReportProgress(100, ref lastPercent);
                while (sent < count)
                {
                    int read = await file.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count - sent), token).ConfigureAwait(false);
                    if (read <= 0)
                        break;
                    await stream.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    sent += read;
                    // Percent of the whole file reached, so a resumed range ends at 100 too.
                    ReportProgress((int)((start + sent) * 100 / length), ref lastPercent);
                }
                await stream.FlushAsync(token).ConfigureAwait(false);
            }
        }

        private void ReportProgress(int percent, ref int lastPercent)
        {
            if (percent == lastPercent)
                return;
            lastPercent = percent;
            try
            {
                progress?.Invoke(this, new ProgressChangedEventArgs(percent, filePath));
            }
            catch (Exception)
            {
                // The display's trouble must not break the transfer.
            }
        }

        /// <summary>
        /// Reads up to the blank line that ends the request head; null when the client closes,
        /// sends too much or takes too long.
        /// </summary>
        private static async Task<string> ReadHeader(NetworkStream stream, CancellationToken token)
        {
            var received = new List<byte>(1024);
            byte[] one = new byte[1024];
            try
            {
                while (received.Count < MaxHeaderBytes)
                {
                    int read = await stream.ReadAsync(one, 0, one.Length, token).ConfigureAwait(false);
                    if (read <= 0)
                        return null;
                    for (int i = 0; i < read; i++)
                        received.Add(one[i]);
                    int n = received.Count;
                    for (int i = Math.Max(3, n - read); i < n; i++)
                    {
                        if (received[i - 3] == '\r' && received[i - 2] == '\n' && received[i - 1] == '\r' && received[i] == '\n')
                            return Encoding.ASCII.GetString(received.GetRange(0, i - 3).ToArray());
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            return null;
        }

        /// <summary>
        /// One range of "bytes=a-b", "bytes=a-" or "bytes=-n" inside a file of the given length.
        /// </summary>
        private static bool TryParseRange(string value, long length, out long start, out long end)
        {
            start = 0;
            end = length - 1;
            if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                return false;
            string spec = value.Substring(6).Split(',')[0].Trim();
            int dash = spec.IndexOf('-');
            if (dash < 0)
                return false;
            string first = spec.Substring(0, dash).Trim();
            string last = spec.Substring(dash + 1).Trim();
            if (first.Length == 0)
            {
                if (!long.TryParse(last, out long suffix) || suffix <= 0)
                    return false;
                start = Math.Max(0, length - suffix);
                return true;
            }
            if (!long.TryParse(first, out start) || start < 0 || start >= length)
                return false;
            if (last.Length > 0)
            {
                if (!long.TryParse(last, out long requestedEnd) || requestedEnd < start)
                    return false;
                end = Math.Min(requestedEnd, length - 1);
            }
            return true;
        }

        /// <summary>
        /// attachment; filename="..." with an ASCII fallback, plus the UTF-8 form for other names.
        /// </summary>
        private static string ContentDisposition(string fileName)
        {
            var ascii = new StringBuilder();
            foreach (char c in fileName)
                ascii.Append(c >= 32 && c < 127 && c != '"' && c != '\\' ? c : '_');
            return "attachment; filename=\"" + ascii + "\"; filename*=UTF-8''" + Uri.EscapeDataString(fileName);
        }

        private static async Task WriteStatus(NetworkStream stream, int code, string reason, CancellationToken token, string extraHeaders = "")
        {
            byte[] body = Encoding.UTF8.GetBytes(code + " " + reason);
            string head = "HTTP/1.1 " + code + " " + reason + "\r\n" + extraHeaders +
                          "Content-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(headBytes, 0, headBytes.Length, token).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
        }
    }
}
