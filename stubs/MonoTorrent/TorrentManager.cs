// Stand-in for the MonoTorrent library's per-torrent manager (TorrentManager, TorrentState, ITrackerManager).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MonoTorrent.Client
{
    public enum TorrentState
    {
        Stopped,
        /// <summary>Started; this stand-in has no peers, so no data arrives, nor a magnet link's metadata.</summary>
        Downloading
    }

    public interface ITrackerManager
    {
        event EventHandler<AnnounceResponseEventArgs>? AnnounceComplete;
    }

    /// <summary>
    /// One torrent in the engine: where it is saved, its files and settings, and whether it is
    /// started. This stand-in connects to no tracker or peer and transfers no data, so the peer,
    /// piece and announce events are declared but never raised.
    /// </summary>
    public sealed class TorrentManager
    {
        private readonly object _sync = new object();
        private TaskCompletionSource? _stopped;

        internal TorrentManager(Torrent? torrent, InfoHashes infoHashes, string savePath, TorrentSettings settings)
        {
            Torrent = torrent;
            InfoHashes = infoHashes;
            SavePath = savePath;
            Settings = settings;
            TrackerManager = new NoTrackers();

            List<ITorrentManagerFile> files = new List<ITorrentManagerFile>();
            if (torrent != null)
            {
                // A multi-file torrent's files lie in a folder named after the torrent.
                string root = torrent.IsMultiFile ? Path.Combine(savePath, torrent.Name) : savePath;
                foreach ((string[] parts, long length) in torrent.Files)
                {
                    files.Add(new TorrentManagerFile(Path.Combine(new[] { root }.Concat(parts).ToArray()), length));
                }
            }
            Files = files.AsReadOnly();
        }

#pragma warning disable CS0067 // declared for the program's handlers; nothing in this stand-in raises them
        public event EventHandler<PeersAddedEventArgs>? PeersFound;

        public event EventHandler<PeerConnectedEventArgs>? PeerConnected;

        public event EventHandler<ConnectionAttemptFailedEventArgs>? ConnectionAttemptFailed;

        public event EventHandler<PieceHashedEventArgs>? PieceHashed;
#pragma warning restore CS0067

        public event EventHandler<TorrentStateChangedEventArgs>? TorrentStateChanged;

        /// <summary>The torrent's files; empty for a magnet link, whose metadata never arrives here.</summary>
        public IList<ITorrentManagerFile> Files { get; }

        public InfoHashes InfoHashes { get; }

        public string SavePath { get; }

        public TorrentSettings Settings { get; private set; }

        public TorrentState State { get; private set; } = TorrentState.Stopped;

        /// <summary>The metadata; null for a torrent added from a magnet link.</summary>
        public Torrent? Torrent { get; }

        public ITrackerManager TrackerManager { get; }

        public Task StartAsync()
        {
            ChangeState(TorrentState.Downloading);
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            ChangeState(TorrentState.Stopped);
            return Task.CompletedTask;
        }

        public Task UpdateSettingsAsync(TorrentSettings settings)
        {
            Settings = settings;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The metadata would come from peers, which this stand-in has none of, so the wait ends
        /// when the torrent is stopped.
        /// </summary>
        public Task WaitForMetadataAsync()
        {
            lock (_sync)
            {
                if (State == TorrentState.Stopped)
                {
                    return Task.CompletedTask;
                }
                _stopped ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                return _stopped.Task;
            }
        }

        private void ChangeState(TorrentState newState)
        {
            TorrentState oldState;
            TaskCompletionSource? stopped = null;
            lock (_sync)
            {
                oldState = State;
                if (oldState == newState)
                {
                    return;
                }
                State = newState;
                if (newState == TorrentState.Stopped)
                {
                    stopped = _stopped;
                    _stopped = null;
                }
            }
            stopped?.TrySetResult();
            TorrentStateChanged?.Invoke(this, new TorrentStateChangedEventArgs(oldState, newState));
        }

        private sealed class TorrentManagerFile : ITorrentManagerFile
        {
            public TorrentManagerFile(string fullPath, long length)
            {
                FullPath = fullPath;
                Length = length;
            }

            public string FullPath { get; }

            public long Length { get; }
        }

        private sealed class NoTrackers : ITrackerManager
        {
#pragma warning disable CS0067 // no tracker is ever contacted
            public event EventHandler<AnnounceResponseEventArgs>? AnnounceComplete;
#pragma warning restore CS0067
        }
    }
}
