// Stand-in for the MonoTorrent library's torrent metadata types (Torrent, InfoHash, InfoHashes, ITorrentManagerFile).
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using MonoTorrent.BEncoding;

namespace MonoTorrent
{
    /// <summary>A 20-byte (SHA1) info hash; two hashes are equal when their bytes are.</summary>
    public sealed class InfoHash
    {
        private readonly byte[] _bytes;

        internal InfoHash(byte[] bytes)
        {
            _bytes = bytes;
        }

        public string ToHex()
        {
            return Convert.ToHexString(_bytes);
        }

        public override bool Equals(object? obj)
        {
            return obj is InfoHash other && _bytes.AsSpan().SequenceEqual(other._bytes);
        }

        public override int GetHashCode()
        {
            return BitConverter.ToInt32(_bytes, 0);
        }
    }

    /// <summary>The hashes that identify a torrent. Only version 1 (SHA1) hashes are read by this stand-in.</summary>
    public sealed class InfoHashes
    {
        internal InfoHashes(InfoHash v1)
        {
            V1OrV2 = v1;
        }

        public InfoHash V1OrV2 { get; }
    }

    /// <summary>One file of a torrent as it lies (or will lie) on disk.</summary>
    public interface ITorrentManagerFile
    {
        string FullPath { get; }

        long Length { get; }
    }

    /// <summary>The metadata of a .torrent file: name, files with their lengths, and info hash.</summary>
    public sealed class Torrent
    {
        private Torrent(string name, bool isMultiFile, IList<(string[] Path, long Length)> files, InfoHash infoHash)
        {
            Name = name;
            IsMultiFile = isMultiFile;
            Files = files;
            InfoHashes = new InfoHashes(infoHash);
        }

        /// <summary>The info hash: SHA1 of the bencoded info dictionary.</summary>
        public InfoHash SHA1 => InfoHashes.V1OrV2;

        internal string Name { get; }

        internal bool IsMultiFile { get; }

        /// <summary>Each file's path inside the torrent (its folder parts and name) and length.</summary>
        internal IList<(string[] Path, long Length)> Files { get; }

        internal InfoHashes InfoHashes { get; }

        /// <summary>Reads a .torrent file; false when it cannot be read or is not a valid torrent.</summary>
        public static bool TryLoad(string path, [NotNullWhen(true)] out Torrent? torrent)
        {
            try
            {
                torrent = Load(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                torrent = null;
            }
            return torrent != null;
        }

        private static Torrent Load(byte[] data)
        {
            Dictionary<string, object> root = new BEncodedReader(data).ReadDictionary("info", out byte[] rawInfo);
            Dictionary<string, object> info = (Dictionary<string, object>)root["info"];
            string name = Text(info["name"]);

            List<(string[] Path, long Length)> files = new List<(string[] Path, long Length)>();
            bool isMultiFile = info.ContainsKey("files");
            if (isMultiFile)
            {
                foreach (object entry in (List<object>)info["files"])
                {
                    Dictionary<string, object> file = (Dictionary<string, object>)entry;
                    string[] parts = ((List<object>)file["path"]).Select(Text).ToArray();
                    files.Add((parts, (long)file["length"]));
                }
            }
            else
            {
                files.Add((new[] { name }, (long)info["length"]));
            }

            return new Torrent(name, isMultiFile, files, new InfoHash(System.Security.Cryptography.SHA1.HashData(rawInfo)));
        }

        private static string Text(object value)
        {
            return Encoding.UTF8.GetString((byte[])value);
        }
    }
}
