using System;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// The site's /favicon.ico (its largest frame), frozen so it can cross threads; null when
        /// the site has none or cannot be reached.
        /// </summary>
        public async Task<ImageSource> getIcon(string url)
        {
            try
            {
                byte[] data = GalneLioFileUtils.GetFileFromUrl(new Uri(new Uri(url), "/favicon.ico").AbsoluteUri);
                using (var stream = new MemoryStream(data))
                {
                    BitmapFrame icon = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames.MaxBy(f => f.PixelWidth);
                    icon.Freeze();
                    return icon;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
