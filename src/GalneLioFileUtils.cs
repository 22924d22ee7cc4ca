using System;
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace aTubeCatcher
{
    /// <summary>
    /// Small file and time helpers: fetching a file over HTTP, loading a picture from a link, and
    /// reading the Unix-seconds text that scheduled downloads carry.
    /// </summary>
    public static class GalneLioFileUtils
    {
        /// <summary>
        /// Downloads the resource into memory with the configured user agent and proxy. Blocks the
        /// calling thread. Null when the server answers with an error or cannot be reached.
        /// </summary>
        public static byte[] GetFileFromUrl(string url)
        {
            try
            {
                using (var client = new HttpClient(new HttpClientHandler { Proxy = WebDownloader.GetProxy(), UseProxy = Properties.Settings.Default.UseProxyServer }))
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Properties.Settings.Default.UserAgent);
                    return client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Seconds from now until the moment given in Unix seconds (MediaInfo.scheduledTime):
        /// negative once it has passed, and -1 for text that is not a number.
        /// </summary>
        public static long GetSecondsUntilEvent(string unixSeconds)
        {
            return long.TryParse(unixSeconds, out long eventSeconds) ? eventSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds() : -1;
        }

        /// <summary>
        /// Time left until the moment, as "hh:mm:ss" or "d.hh:mm:ss"; "00:00:00" once it has passed
        /// and "" when the text is not a number.
        /// </summary>
        public static string GetStringTimeUntilEvent(string unixSeconds)
        {
            if (!long.TryParse(unixSeconds, out _))
                return "";
            return TimeSpan.FromSeconds(Math.Max(0, GetSecondsUntilEvent(unixSeconds))).ToString();
        }

        /// <summary>
        /// Loads a picture from a web link (fetched with GetFileFromUrl), a pack:// resource or a
        /// local file, frozen so it can be handed to the UI from any thread; null on failure.
        /// </summary>
        public static BitmapImage LoadImageFromUrl(string url)
        {
            try
            {
                var uri = new Uri(url, UriKind.RelativeOrAbsolute);
                byte[] data = uri.IsAbsoluteUri && uri.Scheme.StartsWith("http") ? GetFileFromUrl(url) : null;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (data != null)
                    image.StreamSource = new MemoryStream(data);
                else
                    image.UriSource = uri;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
