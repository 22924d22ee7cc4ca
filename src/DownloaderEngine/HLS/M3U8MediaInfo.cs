/*
 * Holds one alternate media rendition's attributes as raw strings. URI starts empty and the other
 * properties start null until assigned.
 */
using System;

namespace aTubeCatcher.DownloaderEngine.HLS
{
    public class M3U8MediaInfo
    {
        public string Type { get; set; }
        public string GroupId { get; set; }
        public string Language { get; set; }
        public string Name { get; set; }
        public string AutoSelect { get; set; }
        public string Default { get; set; }
        public string URI { get; set; } = "";
        public string Channels { get; set; }
    }
}
