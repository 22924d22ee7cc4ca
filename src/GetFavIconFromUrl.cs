using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace aTubeCatcher
{
    /// <summary>
    /// Fetches the small icon a web site shows in browser tabs.
    /// </summary>
    public class GetFavIconFromUrl
    {
        private static readonly Regex LinkTagRegex = new Regex("<link\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RelRegex = new Regex("\\brel\\s*=\\s*[\"']?([^\"'>]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex HrefRegex = new Regex("\\bhref\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Icons already looked up, per site (scheme and host): the items of one playlist share
        /// their site's icon, so it is fetched once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<ImageSource>>> IconsBySite = new ConcurrentDictionary<string, Lazy<Task<ImageSource>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The icon of the site that url belongs to: /favicon.ico at the site's root, else the one
        /// the page declares with &lt;link rel="icon"&gt; (or "shortcut icon", "apple-touch-icon").
        /// The image is frozen, so it can cross threads. Null when the site has none or cannot be
        /// reached.
        /// </summary>
        public async Task<ImageSource> getIcon(string url)
        {
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri pageUri) ||
                    (pageUri.Scheme != Uri.UriSchemeHttp && pageUri.Scheme != Uri.UriSchemeHttps))
                    return null;

                string site = pageUri.GetLeftPart(UriPartial.Authority);
                Lazy<Task<ImageSource>> lookup = IconsBySite.GetOrAdd(site, _ => new Lazy<Task<ImageSource>>(() => Task.Run(() => FetchIcon(pageUri))));
                ImageSource icon = await lookup.Value.ConfigureAwait(false);
                if (icon == null)
                {
                    // A site that could not be reached is asked again next time.
                    IconsBySite.TryRemove(new KeyValuePair<string, Lazy<Task<ImageSource>>>(site, lookup));
                }
                return icon;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static ImageSource FetchIcon(Uri pageUri)
        {
            ImageSource icon = DecodeIcon(GalneLioFileUtils.GetFileFromUrl(new Uri(pageUri, "/favicon.ico").AbsoluteUri));
            if (icon != null)
                return icon;
            Uri declared = FindDeclaredIcon(pageUri);
            return declared != null ? DecodeIcon(GalneLioFileUtils.GetFileFromUrl(declared.AbsoluteUri)) : null;
        }

        /// <summary>
        /// Reads the head of the page and returns the absolute address of its first icon link.
        /// </summary>
        private static Uri FindDeclaredIcon(Uri pageUri)
        {
            byte[] page = GalneLioFileUtils.GetFileFromUrl(pageUri.AbsoluteUri);
            if (page == null || page.Length == 0)
                return null;
            string html = Encoding.UTF8.GetString(page);
            int headEnd = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            if (headEnd > 0)
                html = html.Substring(0, headEnd);

            Uri appleIcon = null;
            foreach (Match link in LinkTagRegex.Matches(html))
            {
                Match rel = RelRegex.Match(link.Value);
                Match href = HrefRegex.Match(link.Value);
                if (!rel.Success || !href.Success)
                    continue;
                string relValue = " " + rel.Groups[1].Value.ToLowerInvariant() + " ";
                string hrefValue = System.Net.WebUtility.HtmlDecode(href.Groups[1].Success ? href.Groups[1].Value : href.Groups[2].Success ? href.Groups[2].Value : href.Groups[3].Value).Trim();
                if (string.IsNullOrEmpty(hrefValue) || !Uri.TryCreate(pageUri, hrefValue, out Uri iconUri))
                    continue;
                if (relValue.Contains(" icon "))
                    return iconUri;
                if (appleIcon == null && relValue.Contains("apple-touch-icon"))
                    appleIcon = iconUri;
            }
            return appleIcon;
        }

        /// <summary>
        /// Decodes ICO, PNG, GIF, JPEG or BMP bytes; the largest frame of an .ico is used. SVG and
        /// anything else give null.
        /// </summary>
        private static ImageSource DecodeIcon(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;
            try
            {
                using (var stream = new MemoryStream(data))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    BitmapFrame best = null;
                    foreach (BitmapFrame frame in decoder.Frames)
                    {
                        if (best == null || frame.PixelWidth > best.PixelWidth)
                            best = frame;
                    }
                    if (best == null)
                        return null;
                    if (best.CanFreeze)
                        best.Freeze();
                    return best;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
