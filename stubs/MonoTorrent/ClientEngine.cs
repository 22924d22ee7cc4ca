// Stand-in for the MonoTorrent library's engine (ClientEngine): it keeps the torrents added to it and transfers nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MonoTorrent.Client
{
    public sealed class ClientEngine : IDisposable
    {
        private readonly List<TorrentManager> _torrents = new List<TorrentManager>();

        public ClientEngine(EngineSettings settings)
        {
        }

        /// <summary>A snapshot of the managers added and not removed.</summary>
        public IList<TorrentManager> Torrents
        {
            get
            {
                lock (_torrents)
                {
                    return new List<TorrentManager>(_torrents).AsReadOnly();
                }
            }
        }

        public Task<TorrentManager> AddAsync(Torrent torrent, string saveDirectory, TorrentSettings settings)
        {
            return Task.FromResult(Add(new TorrentManager(torrent, torrent.InfoHashes, saveDirectory, settings)));
        }

        /// <summary>Loads the .torrent file at metadataPath; throws InvalidDataException when it cannot be read.</summary>
        public Task<TorrentManager> AddAsync(string metadataPath, string saveDirectory, TorrentSettings settings)
        {
            if (!Torrent.TryLoad(metadataPath, out Torrent? torrent))
            {
                throw new InvalidDataException($"'{metadataPath}' is not a readable torrent file.");
            }
            return AddAsync(torrent, saveDirectory, settings);
        }

        /// <summary>Adds a torrent known only by its magnet link: it has no metadata and no files.</summary>
        public Task<TorrentManager> AddStreamingAsync(MagnetLink magnetLink, string saveDirectory, TorrentSettings settings)
        {
            return Task.FromResult(Add(new TorrentManager(null, magnetLink.InfoHashes, saveDirectory, settings)));
        }

        public Task<bool> RemoveAsync(TorrentManager manager)
        {
            lock (_torrents)
            {
                return Task.FromResult(_torrents.Remove(manager));
            }
        }

        public void Dispose()
        {
            lock (_torrents)
            {
                _torrents.Clear();
            }
        }

        private TorrentManager Add(TorrentManager manager)
        {
            lock (_torrents)
            {
                _torrents.Add(manager);
            }
            return manager;
        }
    }
}
