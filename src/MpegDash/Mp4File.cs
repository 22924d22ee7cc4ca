/*
 * Holds a file path for MP4 media. The derived init type adds no members, so it only marks the
 * path as an initialization file.
 */
using System.IO;

namespace aTubeCatcher.MpegDash
{
    public class Mp4File
    {
        readonly string path;

        public Mp4File(string path)
        {

            this.path = path;

        }

        public string Path
        {

            get
            {
                return path;
            }

        }
    }

    public class Mp4InitFile : Mp4File
    {

        public Mp4InitFile(string path) : base(path) { }

    }
}
