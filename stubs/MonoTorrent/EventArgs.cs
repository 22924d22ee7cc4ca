// Stand-in for the MonoTorrent library's event arguments and the peer types they carry.
using System;

namespace MonoTorrent
{
    /// <summary>A peer as known before connecting to it.</summary>
    public sealed class PeerInfo
    {
        /// <summary>
        /// Nothing here sets ConnectionUri, so it stays null; MonoTorrent fills it with the peer's
        /// address.
        /// </summary>
        public Uri ConnectionUri { get; }
    }
}

namespace MonoTorrent.Client
{
    /// <summary>A connected peer.</summary>
    public sealed class PeerId
    {
        public Uri Uri { get; }
    }

    /// <summary>
    /// MonoTorrent names more failure reasons than Unknown.
    /// </summary>
    public enum ConnectionFailureReason
    {
        Unknown
    }

    public sealed class TorrentStateChangedEventArgs : EventArgs
    {
        internal TorrentStateChangedEventArgs(TorrentState oldState, TorrentState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public TorrentState OldState { get; }

        public TorrentState NewState { get; }
    }

    public sealed class PeersAddedEventArgs : EventArgs
    {
    }

    public sealed class PeerConnectedEventArgs : EventArgs
    {
        public PeerId Peer { get; }
    }

    public sealed class ConnectionAttemptFailedEventArgs : EventArgs
    {
        public PeerInfo Peer { get; }

        public ConnectionFailureReason Reason { get; }
    }

    public sealed class PieceHashedEventArgs : EventArgs
    {
        public int PieceIndex { get; }

        public bool HashPassed { get; }
    }

    public sealed class AnnounceResponseEventArgs : EventArgs
    {
        /// <summary>The tracker's announce address.</summary>
        public Uri Tracker { get; }

        public bool Successful { get; }
    }
}
