/*
 * Represents one media segment and writes it back out as playlist text. Uri, Duration and Tags
 * appear in that text, while the byte range, sequence, local path and processed flag do not.
 */
using System.Collections.Generic;
using System.Globalization;

namespace aTubeCatcher.DownloaderEngine.HLS
{
    public class M3U8MediaSegment
    {
        public string Uri { get; set; }

        //not playlist parameter
        public string localFilePath { get; set; }

        public  int ByteRangeLength { get; set; }

        public int ByteRangeOffset { get; set; }

        public decimal MediaSequence { get; set; }

        //not playlist parameter
        public bool fileProcessed { get; set; }
        public double Duration { get; set; }

        public Dictionary<string, string> Tags { get; } = new Dictionary<string, string> { };

        public override string ToString()
        {
            // Duration is written with one decimal using the invariant culture, so 6.04 becomes
            // "6.0" whatever the machine's locale.
            var result = "#EXTINF:" + this.Duration.ToString("0.0", CultureInfo.InvariantCulture) + ",";
            foreach (var key in this.Tags)
            {
                result += key.Key + "=\"" + key.Value + "\",";
            }

            // Strips the trailing comma, so with no tags the line is "#EXTINF:6.0" and with tag
            // TITLE=a it is "#EXTINF:6.0,TITLE=\"a\"".
            result = result.TrimEnd(',') + "\n";
            result += this.Uri + "\n";
            return result;
        }
    }
}
