using System;
using System.Globalization;
using System.IO;
using System.Net;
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
        /// calling thread (callers run it off the UI thread). Returns null when the server answers
        /// with an error or cannot be reached; a local path or file:// link is read from disk.
        /// </summary>
        public static byte[] GetFileFromUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                    return null;
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                    return null;
                if (uri.IsFile)
                    return File.Exists(uri.LocalPath) ? File.ReadAllBytes(uri.LocalPath) : null;
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    return null;

                var handler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
                };
                IWebProxy proxy = WebDownloader.GetProxy();
                if (proxy != null)
                {
                    handler.Proxy = proxy;
                    handler.UseProxy = true;
                }
                using (var client = new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(30) })
                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    string userAgent = Properties.Settings.Default.UserAgent;
                    if (!string.IsNullOrEmpty(userAgent))
                        request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                    using (HttpResponseMessage response = client.Send(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (!response.IsSuccessStatusCode)
                            return null;
                        using (Stream body = response.Content.ReadAsStream())
                        using (var buffer = new MemoryStream())
                        {
                            body.CopyTo(buffer);
                            return buffer.ToArray();
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads Unix seconds written as a whole or decimal number; false for anything else.
        /// </summary>
        private static bool TryParseUnixSeconds(string unixSeconds, out long seconds)
        {
            seconds = 0;
            if (string.IsNullOrWhiteSpace(unixSeconds))
                return false;
            if (long.TryParse(unixSeconds.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                return true;
            if (double.TryParse(unixSeconds.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && !double.IsNaN(value) && !double.IsInfinity(value))
            {
                seconds = (long)Math.Floor(value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Seconds from now until the moment given in Unix seconds (the form of
        /// MediaInfo.scheduledTime): positive while it is ahead, negative once it has passed.
        /// Text that is not a number counts as passed (-1), so such an item is not held back.
        /// </summary>
        public static long GetSecondsUntilEvent(string unixSeconds)
        {
            if (!TryParseUnixSeconds(unixSeconds, out long eventSeconds))
                return -1;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            try
            {
                return checked(eventSeconds - now);
            }
            catch (OverflowException)
            {
                return eventSeconds > now ? long.MaxValue : long.MinValue;
            }
        }

        /// <summary>
        /// Time left until the moment, as "hh:mm:ss" or "Nd hh:mm:ss" beyond a day; "00:00:00"
        /// once it has passed and "" when the text is not a number.
        /// </summary>
        public static string GetStringTimeUntilEvent(string unixSeconds)
        {
            if (!TryParseUnixSeconds(unixSeconds, out _))
                return "";
            long seconds = GetSecondsUntilEvent(unixSeconds);
            if (seconds <= 0)
                return "00:00:00";
            // TimeSpan holds about 29,000 years of seconds, so larger values are capped.
            TimeSpan left = TimeSpan.FromSeconds(Math.Min(seconds, (long)TimeSpan.MaxValue.TotalSeconds - 1));
            string clock = left.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
            return left.Days > 0 ? left.Days.ToString(CultureInfo.InvariantCulture) + "d " + clock : clock;
        }

        /// <summary>
        /// Loads a picture from a web link, a pack:// resource or a local file. The bitmap is read
        /// completely and frozen, so it can be handed to the UI from any thread. Returns null when
        /// the link is empty, unreachable or not a picture.
        /// </summary>
        public static BitmapImage LoadImageFromUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out Uri uri))
                    return null;

                var image = new BitmapImage();
                if (uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    byte[] data = GetFileFromUrl(url);
                    if (data == null || data.Length == 0)
                        return null;
                    using (var stream = new MemoryStream(data))
                    {
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.StreamSource = stream;
                        image.EndInit();
                    }
                }
                else
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = uri;
                    image.EndInit();
                }
                if (image.CanFreeze)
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
