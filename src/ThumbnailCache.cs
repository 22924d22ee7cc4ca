using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace aTubeCatcher
{
    /// <summary>
    /// JPEG thumbnails of media files, kept in the cache folder under a name derived from the
    /// media file's full path.
    /// </summary>
    public static class ThumbnailCache
    {
        private static string GetCachePath(string mediaPath)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(mediaPath)));
            return Path.Combine(StorageManager.getCacheTempFolder(), Convert.ToHexString(hash) + ".jpg");
        }

        /// <summary>
        /// Absolute path of the cached thumbnail of mediaPath; null when there is none, unless
        /// create is true: then the path where the thumbnail is to be written.
        /// </summary>
        public static string getElementByFilePathAsUri(string mediaPath, bool create)
        {
            string cachePath = GetCachePath(mediaPath);
            return create || File.Exists(cachePath) ? cachePath : null;
        }

        /// <summary>
        /// Stores the JPEG bytes as the thumbnail of mediaPath, replacing any earlier one.
        /// </summary>
        public static Task addEntry(string mediaPath, byte[] jpeg)
        {
            return File.WriteAllBytesAsync(GetCachePath(mediaPath), jpeg);
        }
    }
}
