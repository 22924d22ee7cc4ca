// Stand-in for the MonoTorrent library's magnet link parser (MagnetLink).
using System;

namespace MonoTorrent
{
    /// <summary>A magnet link's info hash (xt=urn:btih:...).</summary>
    public sealed class MagnetLink
    {
        private const string HashPrefix = "urn:btih:";
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        private MagnetLink(InfoHashes infoHashes)
        {
            InfoHashes = infoHashes;
        }

        public InfoHashes InfoHashes { get; }

        /// <summary>
        /// Parses "magnet:?xt=urn:btih:HASH..."; HASH is 40 hex digits or 32 base32
        /// characters. False when the text is not a magnet link with such a hash.
        /// </summary>
        public static bool TryParse(string uri, out MagnetLink? magnetLink)
        {
            magnetLink = null;
            if (string.IsNullOrEmpty(uri) || !uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            InfoHash? hash = null;
            foreach (string pair in uri.Substring("magnet:?".Length).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                string key = pair.Substring(0, equals);
                string value = Uri.UnescapeDataString(pair.Substring(equals + 1));
                // Only xt is read, and only its first btih hash; MonoTorrent's MagnetLink also
                // keeps the dn name and tr trackers.
                if (key == "xt" && hash == null && value.StartsWith(HashPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    hash = ParseHash(value.Substring(HashPrefix.Length));
                }
            }

            if (hash == null)
            {
                return false;
            }
            magnetLink = new MagnetLink(new InfoHashes(hash));
            return true;
        }

        private static InfoHash? ParseHash(string text)
        {
            if (text.Length == 40)
            {
                try
                {
                    return new InfoHash(Convert.FromHexString(text));
                }
                catch (FormatException)
                {
                    return null;
                }
            }
            if (text.Length == 32)
            {
                // 32 characters of 5 bits each are the 160 bits of the hash.
                byte[] bytes = new byte[20];
                int bitCount = 0;
                int buffer = 0;
                int index = 0;
                foreach (char c in text.ToUpperInvariant())
                {
                    int digit = Base32Alphabet.IndexOf(c);
                    if (digit < 0)
                    {
                        return null;
                    }
                    buffer = (buffer << 5) | digit;
                    bitCount += 5;
                    if (bitCount >= 8)
                    {
                        bitCount -= 8;
                        bytes[index++] = (byte)(buffer >> bitCount);
                        buffer &= (1 << bitCount) - 1;
                    }
                }
                return new InfoHash(bytes);
            }
            return null;
        }
    }
}
