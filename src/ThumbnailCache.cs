using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace aTubeCatcher
{
    /// <summary>
    /// JPEG thumbnails of media files, kept in the cache folder under a name derived from the
    /// media file's full path. A thumbnail older than its media file counts as missing.
    /// </summary>
    public static class ThumbnailCache
    {
        /// <summary>
        /// Cache file for a media path: the SHA-256 of the full, lower-cased path, in hex, plus
        /// ".jpg", directly in the cache folder (so the settings' cache cleaning removes it).
        /// </summary>
        private static string GetCachePath(string mediaPath)
        {
            string fullPath = Path.GetFullPath(mediaPath);
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(fullPath.ToLowerInvariant()));
            return Path.Combine(StorageManager.getCacheTempFolder(), Convert.ToHexString(hash).ToLowerInvariant() + ".jpg");
        }

        /// <summary>
        /// Absolute path of the cached thumbnail of mediaPath. When there is none (or it is older
        /// than the media file) this gives null, unless create is true: then the path where the
        /// thumbnail is to be written is returned.
        /// </summary>
        public static string getElementByFilePathAsUri(string mediaPath, bool create)
        {
            try
            {
                if (string.IsNullOrEmpty(mediaPath))
                    return null;
                string cachePath = GetCachePath(mediaPath);
                if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
                {
                    bool stale = File.Exists(mediaPath) && File.GetLastWriteTimeUtc(mediaPath) > File.GetLastWriteTimeUtc(cachePath);
                    if (!stale)
                        return cachePath;
                }
                return create ? cachePath : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the JPEG bytes as the thumbnail of mediaPath, replacing any earlier one. Empty
        /// data is ignored.
        /// </summary>
        public static async Task addEntry(string mediaPath, byte[] jpeg)
        {
            if (string.IsNullOrEmpty(mediaPath) || jpeg == null || jpeg.Length == 0)
                return;
            string cachePath = GetCachePath(mediaPath);
            // Written beside the target first, so a reader never sees half a picture.
            string tempPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(tempPath, jpeg).ConfigureAwait(false);
                File.Move(tempPath, cachePath, true);
            }
            finally
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }
    }
}
