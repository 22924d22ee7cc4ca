// Stand-in for the MonoTorrent library's bencoding reader (used here only to read .torrent files).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MonoTorrent.BEncoding
{
    /// <summary>
    /// Reads bencoded data into plain values: long for integers, byte[] for strings,
    /// List&lt;object&gt; for lists and Dictionary&lt;string, object&gt; for dictionaries (keys
    /// decoded as UTF-8). Malformed input throws InvalidDataException.
    /// </summary>
    internal sealed class BEncodedReader
    {
        private readonly byte[] _data;
        private int _position;

        public BEncodedReader(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// Reads the top-level dictionary and also returns the raw bytes of the value under
        /// rawKey (empty when the key is absent), e.g. the "info" dictionary whose SHA1 is the
        /// torrent's info hash.
        /// </summary>
        public Dictionary<string, object> ReadDictionary(string rawKey, out byte[] rawValue)
        {
            rawValue = Array.Empty<byte>();
            Expect((byte)'d');
            Dictionary<string, object> result = new Dictionary<string, object>();
            while (Peek() != (byte)'e')
            {
                string key = Encoding.UTF8.GetString(ReadString());
                int start = _position;
                object value = ReadValue();
                if (key == rawKey)
                {
                    rawValue = _data.AsSpan(start, _position - start).ToArray();
                }
                // Keys are accepted in any order here, and a repeated key keeps its last value;
                // MonoTorrent's strict decoding rejects keys out of sorted order.
                result[key] = value;
            }
            _position++;
            return result;
        }

        private object ReadValue()
        {
            byte first = Peek();
            switch (first)
            {
                case (byte)'i':
                    return ReadInteger();
                case (byte)'l':
                    _position++;
                    List<object> list = new List<object>();
                    while (Peek() != (byte)'e')
                    {
                        list.Add(ReadValue());
                    }
                    _position++;
                    return list;
                case (byte)'d':
                    return ReadDictionary(string.Empty, out _);
                default:
                    if (first >= (byte)'0' && first <= (byte)'9')
                    {
                        return ReadString();
                    }
                    // Malformed data throws InvalidDataException in this stub, where MonoTorrent
                    // throws its own BEncodingException.
                    throw new InvalidDataException($"Unexpected byte '{(char)first}' at offset {_position}.");
            }
        }

        private long ReadInteger()
        {
            Expect((byte)'i');
            int end = IndexOf((byte)'e');
            string text = Encoding.ASCII.GetString(_data, _position, end - _position);
            if (!long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out long value))
            {
                throw new InvalidDataException($"Bad integer '{text}' at offset {_position}.");
            }
            _position = end + 1;
            return value;
        }

        private byte[] ReadString()
        {
            int colon = IndexOf((byte)':');
            string text = Encoding.ASCII.GetString(_data, _position, colon - _position);
            if (!int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int length)
                || colon + 1 + length > _data.Length)
            {
                throw new InvalidDataException($"Bad string length '{text}' at offset {_position}.");
            }
            byte[] value = _data.AsSpan(colon + 1, length).ToArray();
            _position = colon + 1 + length;
            return value;
        }

        private byte Peek()
        {
            if (_position >= _data.Length)
            {
                throw new InvalidDataException("Unexpected end of bencoded data.");
            }
            return _data[_position];
        }

        private void Expect(byte expected)
        {
            if (Peek() != expected)
            {
                throw new InvalidDataException($"Expected '{(char)expected}' at offset {_position}.");
            }
            _position++;
        }

        private int IndexOf(byte value)
        {
            int index = Array.IndexOf(_data, value, _position);
            if (index < 0)
            {
                throw new InvalidDataException("Unexpected end of bencoded data.");
            }
            return index;
        }
    }
}
