using System;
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
    /// GET /api/file/{hash} answers with the file's bytes, anything else gets 404. Progress of each
    /// transfer, in percent of the file, goes to the handler given to the constructor.
    ///
    /// A plain TCP listener speaks the little HTTP this needs: HttpListener on Windows may only
    /// listen on addresses other than localhost after an administrator has reserved the URL, and
    /// the phone has to reach the LAN address.
    /// </summary>
    public class SimpleHttpServer
    {
        private readonly string filePath;
        private readonly string hash;
        private readonly ProgressChangedEventHandler progress;
        private readonly CancellationTokenSource stopToken = new CancellationTokenSource();
        private TcpListener listener;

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
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Listens on the address and port of prefix ("http://192.168.1.20:50123/"; a host name
        /// listens on every interface). Requests are served in the background until StopServer.
        /// </summary>
        public Task StartAsync(string prefix)
        {
            var uri = new Uri(prefix);
            if (!IPAddress.TryParse(uri.Host, out IPAddress address))
                address = IPAddress.Any;
            listener = new TcpListener(address, uri.Port);
            listener.Start();
            TcpListener activeListener = listener;
            Task.Run(() => AcceptLoop(activeListener));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops listening and breaks off transfers in progress. Safe to call more than once.
        /// </summary>
        public void StopServer()
        {
            stopToken.Cancel();
            listener?.Stop();
        }

        private async Task AcceptLoop(TcpListener activeListener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await activeListener.AcceptTcpClientAsync(stopToken.Token);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Serve(client);
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    CancellationToken token = stopToken.Token;
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] request = ((await reader.ReadLineAsync(token)) ?? "").Split(' ');
                    // The request's headers are not needed.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync(token)))
                    {
                    }
                    if (request.Length < 2 || request[0] != "GET" || request[1] != "/api/file/" + hash || !File.Exists(filePath))
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), token);
                        return;
                    }
                    using (FileStream file = File.OpenRead(filePath))
                    {
                        long length = file.Length;
                        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: " + length + "\r\nConnection: close\r\n\r\n"), token);
                        byte[] buffer = new byte[81920];
                        long sent = 0;
                        int read, lastPercent = -1;
                        while ((read = await file.ReadAsync(buffer, token)) > 0)
                        {
                            await stream.WriteAsync(buffer.AsMemory(0, read), token);
                            sent += read;
                            int percent = (int)(sent * 100 / length);
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                progress?.Invoke(this, new ProgressChangedEventArgs(percent, null));
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A phone that goes away mid-transfer, or StopServer.
                }
            }
        }
    }
}
