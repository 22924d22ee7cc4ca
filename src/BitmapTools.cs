using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace aTubeCatcher
{
    public static class BitmapTools
    {
        /// <summary>
        /// Turns a GDI+ picture (the QR code) into a WPF bitmap: encodes it as BMP into
        /// memory and decodes that. OnLoad reads the whole stream during EndInit, and the result is
        /// frozen, so it no longer depends on the stream or on the thread that made it.
        /// </summary>
        public static BitmapImage BitmapToImageSource(System.Drawing.Image bitmap)
        {
            using (MemoryStream stream = StreamManager.GetStream())
            {
                bitmap.Save(stream, ImageFormat.Bmp);
                stream.Seek(0, SeekOrigin.Begin);
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                if (bitmapImage.CanFreeze)
                    bitmapImage.Freeze();
                return bitmapImage;
            }
        }
    }
}
