/*
 * Prepares folders and one process-wide MonoTorrent ClientEngine, then adds torrents from magnet
 * links, .torrent files or saved metadata, and removes them. The constructor takes download and
 * cache paths from settings, falling back to defaults that it saves back. It also registers
 * shutdown on process exit and on unhandled exceptions, and sets up the engine to be built lazily.
 * The engine, the manager list and the listener are static, so each new controller replaces them
 * for every instance. Shutdown stops each manager before disposing the engine.
 */
using MonoTorrent;
using MonoTorrent.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace aTubeCatcher
{
    public class TorrentController
    {
        /// <summary>
        /// Set only when the saved downloads path is missing or absent on disk.
        /// </summary>
        public string basePath = null;
        public string downloadsPath = null;
        public string cachePath = null;
        public string torrentsPath = null;
        /// <summary>
        /// True once the engine has been set up, which comes before it is built; Shutdown sets it
        /// back to false.
        /// </summary>
        public bool engineStarted = false;

        /// <summary>
        /// Null until CreateEngineInstance runs. The ClientEngine itself is built on the first
        /// access to Value.
        /// </summary>
        private static Lazy<ClientEngine> engine = null;
        /// <summary>
        /// Holds managers added through the two newDownload methods and removed by
        /// unregisterTorrent; loadTorrentFiles adds managers only to the engine.
        /// </summary>
        static List<TorrentManager> torrents;
        static Top10Listener Listener;

        /// <summary>
        /// The controller made last: the engine is static, so its engine is the one that runs.
        /// TorrentDownloader items restored without a controller share it.
        /// </summary>
        public static TorrentController Current { get; private set; }

        public TorrentController(string defaultBasePath = "")
        {
            #region base path for torrent downloads

            // A saved path counts only if the directory exists. Otherwise the base is the argument
            // when it exists, or else the current directory, and TorrentDownloads is appended; for
            // example C:\data gives C:\data\TorrentDownloads.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.DefaultTorrentDownloadsPath)
            && Directory.Exists(Properties.Settings.Default.DefaultTorrentDownloadsPath))
            {
                downloadsPath = Properties.Settings.Default.DefaultTorrentDownloadsPath;
            }
            else
            {
                if (defaultBasePath.Length > 0 && Directory.Exists(defaultBasePath))
                    basePath = defaultBasePath;
                else
                    basePath = Environment.CurrentDirectory;

                downloadsPath = Path.Combine(basePath, "TorrentDownloads");
                // The path is saved before the directory is created, so the setting keeps it even
                // when creation fails.
                Properties.Settings.Default.DefaultTorrentDownloadsPath = downloadsPath;
                Properties.Settings.Default.Save();

                if (!Directory.Exists(downloadsPath))
                {
                    try
                    {
                        Directory.CreateDirectory(downloadsPath);
                    }
                    catch (Exception ex)
                    {
                        // The fallback under the current directory is not created here.
                        downloadsPath = Path.Combine(Environment.CurrentDirectory, "TorrentDownloads");
                    }
                }
            }
            #endregion

            // Each constructor replaces the static list and listener, so managers tracked by an
            // earlier controller drop out of torrents.
            torrents = new List<TorrentManager>();
            Listener = new Top10Listener(10);

            #region cachepath
            if (!string.IsNullOrEmpty(Properties.Settings.Default.TorrentCacheDirectory)
            && Directory.Exists(Properties.Settings.Default.TorrentCacheDirectory))
            {
                cachePath = Properties.Settings.Default.TorrentCacheDirectory;
            }
            else
            {
                // The default cache sits under the downloads folder, for example
                // C:\data\TorrentDownloads\Cache, and saved metadata goes under its metadata
                // subfolder.
                cachePath = Path.Combine(downloadsPath, "Cache");
                Properties.Settings.Default.TorrentCacheDirectory = cachePath;
                Properties.Settings.Default.Save();
            }
            #endregion


            torrentsPath = Path.Combine(cachePath, "metadata");
            if (!Directory.Exists(cachePath))
            {
                // Failures to create either folder are swallowed and leave the path unchanged.
                try
                {
                    Directory.CreateDirectory(cachePath);
                }
                catch (Exception ex)
                {
                }
            }

            if (!Directory.Exists(torrentsPath))
            {
                try
                {
                    Directory.CreateDirectory(torrentsPath);
                }
                catch (Exception ex)
                {
                }
            }


            // Each constructor adds its own handlers. Wait blocks exit until Shutdown ends,
            // including its final two-second delay, and errors are swallowed.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler((object? sender, EventArgs e) =>
                {
                    try
                    {
                        Shutdown().Wait();
                    }
                    catch (Exception ex)
                    {
                    }
                });

            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((sender, e) =>
                {
                    Shutdown().Wait();
                });
            // The engine is set up before Current is published, so a caller reaching Current finds
            // an engine ready to build.
            CreateEngineInstance();
            Current = this;
        }

        public async Task<TorrentManager?> newDownloadFromMagnetLink(DownloadUserSettings settings)
        {
            MagnetLink ml;
            // A link that fails to parse leaves ml null, and the method returns null.
            MagnetLink.TryParse(settings.remoteUrl, out ml);
            if (ml != null)
            {
                TorrentSettingsBuilder builder = new TorrentSettingsBuilder
                {
                    MaximumConnections = 60, // Limit to a particular number of peers.
                    MaximumDownloadRate = (int)settings.maxDownloadRate, // Limit to a particular downspeed.
                    MaximumUploadRate = (int)settings.maxUploadRate // Limit to a particular upspeed.
                };

                // The manager is added in streaming mode with a limit of 60 connections and the
                // given rates cast to int.
                TorrentManager manager = await engine.Value.AddStreamingAsync(ml, settings.savePath, builder.ToSettings());
                torrents.Add(manager);
                manager.PeersFound += Manager_PeersFound;
                manager.TorrentStateChanged += Manager_TorrentStateChanged;
                await manager.StartAsync();
                // Start comes first, since metadata is fetched from peers. The task therefore
                // completes only once the torrent's details are known.
                await manager.WaitForMetadataAsync();
                return manager;
            }
            return null;
        }

        private void Manager_TorrentStateChanged(object? sender, TorrentStateChangedEventArgs e)
        {
        }

        public async Task<TorrentManager?> newDownloadFromTorrentFile(DownloadUserSettings settings)
        {
            string url = settings.remoteUrl;
            // remoteUrl must be a path to an existing local file; anything else returns null.
            if (File.Exists(url))
            {
                try
                {
                    Torrent tor = null;
                    TorrentManager manager = null;

                    Torrent.TryLoad(url, out tor);
                    if (tor != null)
                    {
                        //check if torrent already in list and if it is return it from there
                        foreach (TorrentManager m in engine.Value.Torrents)
                        {
                            if (m.Torrent?.SHA1.Equals(tor.SHA1) == true)
                                return m;
                        }

                        TorrentSettingsBuilder builder = new TorrentSettingsBuilder
                        {
                            MaximumConnections = 60, // Limit to a particular number of peers.
                            MaximumDownloadRate = (int)settings.maxDownloadRate, // Limit to a particular downspeed.
                            MaximumUploadRate = (int)settings.maxUploadRate // Limit to a particular upspeed.
                        };
                        // The engine's torrents are not tracked here; only managers added through
                        // this controller enter the list and get PeersFound.
                        manager = await engine.Value.AddAsync(tor, settings.savePath, builder.ToSettings());

                        if (manager != null)
                        {
                            torrents.Add(manager);
                            manager.PeersFound += Manager_PeersFound;
                            await manager.StartAsync();
                        }
                    }

                    // An exception anywhere above is swallowed, and the method returns null.
                    return manager;
                }
                catch (Exception ex)
                {
                }
            }
            return null;
        }

        public async Task loadTorrentFiles()
        {
            if (engine == null)
                return;

            // Each .torrent file in the metadata folder is added with downloadsPath as the save
            // location. A file that cannot be added is reported on the console and skipped.
            foreach (string file in Directory.GetFiles(torrentsPath))
            {
                if (file!= null && file.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        TorrentSettingsBuilder builder = new TorrentSettingsBuilder
                        {
                            MaximumConnections = 60, // Limit to a particular number of peers.
                        };
                        TorrentManager manager = await engine.Value.AddAsync(file, downloadsPath, builder.ToSettings());
                        Console.WriteLine(manager.InfoHashes.V1OrV2.ToHex());
                    }
                    catch (Exception e)
                    {
                        Console.Write("Couldn't decode {0}: ", file);
                        Console.WriteLine(e.Message);
                        continue;
                    }
                }
            }

            // Every manager in the engine, including ones added earlier by other methods, gets
            // logging handlers and is started.
            foreach (TorrentManager manager in engine.Value.Torrents)
            {
                manager.PeerConnected += (object? o, PeerConnectedEventArgs e) =>
                {
                    lock (Listener)
                        Listener.WriteLine($"Connection succeeded: {e.Peer.Uri}");
                };
                manager.ConnectionAttemptFailed += delegate (object? o, ConnectionAttemptFailedEventArgs e)
                {
                    lock (Listener)
                        Listener.WriteLine($"Connection failed: {e.Peer.ConnectionUri} - {e.Reason}");
                };
                manager.PieceHashed += delegate (object? o, PieceHashedEventArgs e)
                {
                    lock (Listener)
                        Listener.WriteLine($"Piece Hashed: {e.PieceIndex} - {(e.HashPassed ? "Pass" : "Fail")}");
                };
                manager.TorrentStateChanged += delegate (object? o, TorrentStateChangedEventArgs e)
                {
                    lock (Listener)
                        Listener.WriteLine($"OldState: {e.OldState} NewState: {e.NewState}");
                };
                manager.TrackerManager.AnnounceComplete += (sender, e) =>
                {
                    Listener.WriteLine($"{e.Successful}: {e.Tracker}");
                };

                await manager.StartAsync();
            }
        }
        /// <summary>
        /// A running torrent is stopped and then removed from the engine; a stopped one is only
        /// removed.
        /// </summary>
        public void unregisterTorrent(ref TorrentManager torrent)
        {
            try
            {
                if (torrent == null)
                    return;

                if (torrent.State != MonoTorrent.Client.TorrentState.Stopped)
                {
                    // A ref parameter cannot be captured in a lambda, so the manager is copied to
                    // a local first.
                    TorrentManager runningTorrent = torrent;
                    // The stop and removal run in the background, so the call returns before the
                    // torrent has stopped.
                    Task.Run(async () => { 
                        await runningTorrent.StopAsync();
                        await engine.Value.RemoveAsync(runningTorrent);
                    });
                }
                else
                {
                    engine.Value.RemoveAsync(torrent);
                }
                // The manager leaves the list at once, whether or not the engine has finished
                // removing it.
                torrents.Remove(torrent);
            }
            catch (Exception ex)
            {
            }
        }

        public void CreateEngineInstance()
        {
            engineStarted = true;

            // The streaming prefix binds to loopback on this fixed port, so only this machine can
            // reach it.
            var httpPort = 55125;

            // The same configured port serves IPv4 and IPv6 peers and IPv4 DHT. The AutoSaveLoad
            // options keep DHT, fast-resume and magnet metadata in the cache folder.
            var settingBuilder = new EngineSettingsBuilder
            {
                CacheDirectory = cachePath,
                AllowPortForwarding = Properties.Settings.Default.AllowPortForwarding,
                AutoSaveLoadDhtCache = true,
                AutoSaveLoadFastResume = true,
                AutoSaveLoadMagnetLinkMetadata = true,
                ListenEndPoints = new Dictionary<string, System.Net.IPEndPoint> {
                    { "ipv4", new System.Net.IPEndPoint (System.Net.IPAddress.Any, Properties.Settings.Default.TorrentListeningPort) },
                    { "ipv6", new System.Net.IPEndPoint (System.Net.IPAddress.IPv6Any, Properties.Settings.Default.TorrentListeningPort) }
                },
                DhtEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, Properties.Settings.Default.TorrentListeningPort),
                HttpStreamingPrefix = $"http://127.0.0.1:{httpPort}/",
            };

            // The settings are fixed now, but the engine is built only on the first access to
            // Value.
            engine = new Lazy<ClientEngine>(() => {
                return new ClientEngine(settingBuilder.ToSettings());
            });
        }

        /// <summary>
        /// The first call builds the engine if nothing has built it yet.
        /// </summary>
        public ClientEngine getEngineInstance()
        {
            return engine.Value;
        }

        private static void Manager_PeersFound(object? sender, PeersAddedEventArgs e)
        {
        }

        private static void AppendSeparator(StringBuilder sb)
        {
            AppendFormat(sb, "");
            AppendFormat(sb, "- - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
            AppendFormat(sb, "");
        }

        /// <summary>
        /// A params argument with no values arrives as an empty array, not null, so calls like
        /// those in AppendSeparator take the AppendFormat path; braces in str would then be read as
        /// format items.
        /// </summary>
        private static void AppendFormat(StringBuilder sb, string str, params object?[]? formatting)
        {
            if (formatting != null)
                sb.AppendFormat(str, formatting);
            else
                sb.Append(str);
            sb.AppendLine();
        }

        private async Task Shutdown()
        {
            try
            {
                // The flag is cleared first, so it reads false while managers are still stopping.
                engineStarted = false;
                if (engine != null)
                {
                    // Reading Value here builds the engine if nothing has built it yet, only for
                    // it to be disposed below.
                    foreach (TorrentManager manager in engine.Value.Torrents)
                    {
                        // We need to cleanly stop the TorrentManager and then cleanly dispose the ClientEngine.
                        // TorrentManager.StopAsync() will send the Stopped message to any open connections, and
                        // will also flush any data which was cached in memory to the disk. Waiting for TorrentManager.StopAsync()
                        // to complete ensures we don't try to dispose of the ClientEngine before all of this cleanup work is done.
                        Task stoppingTask = manager.StopAsync();

                        // Checks the state at least every 250 ms until the manager reports
                        // Stopped. A failed stop throws out of WhenAll into the catch below,
                        // skipping the remaining managers and the engine disposal.
                        while (manager.State != MonoTorrent.Client.TorrentState.Stopped)
                        {
                            await Task.WhenAll(stoppingTask, Task.Delay(250));
                        }

                        // We await the stoppingTask to ensure any exceptions are observed.
                        await stoppingTask;
                    }

                    engine.Value.Dispose();
                }

                // The task ends only after a further 2000 ms, which the exit handlers' Wait also
                // sits through.
                await Task.Delay(2000).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
