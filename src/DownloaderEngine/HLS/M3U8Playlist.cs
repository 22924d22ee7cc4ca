/*
 * Models a parsed M3U8 playlist and rebuilds text from it. The text is the header, then the
 * version line, then every stream entry, then every media segment. Type, XMap, TargetDuration, the
 * end-list flag and MediaInfos are not written. A null Version still yields "#EXT-X-VERSION:"
 * because string concatenation treats null as empty.
 */
using System.Collections.Generic;

namespace aTubeCatcher.DownloaderEngine.HLS
{
    
    public class M3U8Playlist
    {
         
        public string Type { get; set; } = "";

        public string Version { get; set; }

        public M3U8MediaSegment XMap { get; set; }

        public bool HasXEndListPresent { get; set; }
        public decimal TargetDuration { get; set; }

        public List<M3U8MediaSegment> MediaSegments { get; } = new List<M3U8MediaSegment> { };
    
        public List<M3U8StreamInfo> StreamInfos { get; } = new List<M3U8StreamInfo> { }; 

        public List<M3U8MediaInfo> MediaInfos { get; } = new List<M3U8MediaInfo> { };

        public override string ToString()
        {
            var pl = "#EXTM3U\n";

            pl += "#EXT-X-VERSION:" + this.Version + "\n";

            foreach (var si in StreamInfos)
            {
                pl += si.ToString();
            }

            foreach (var ms in MediaSegments)
            {
                pl += ms.ToString();
            }

            return pl;
        }
    }
}
