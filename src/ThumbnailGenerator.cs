/*
 * Supplies a bindable thumbnail for a local media file. loadThumbnail skips audio extensions and
 * missing files, takes the image from ThumbnailCache when one is recorded, and otherwise asks
 * VideoConverter to render a 160 by 90 frame into a cache path and loads that. Every image is
 * decoded at 160 pixels wide and frozen. saveThumbnailToCache goes the other way, encoding the
 * current image as JPEG bytes for ThumbnailCache.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;

using System.Windows.Media.Imaging;
using System.IO;
using System.Threading;
using MaterialDesignThemes.Wpf;


namespace aTubeCatcher
{
    public class ThumbnailGenerator : INotifyPropertyChanged
    {
        private BitmapImage _imageSource;

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Raises PropertyChanged for the given name. Setters pass literal names, so renaming a
        /// property means updating its string too.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _localFilePath;
        public BitmapImage thumbnailSource
        {
            get
            {
                return _imageSource;
            }

            set
            {
                _imageSource = value;
                OnPropertyChanged("thumbnailSource");
            }
        }

        public string localFilePath
        {
            get
            {

                return _localFilePath;
            }
            set
            {
                _localFilePath = value;
                OnPropertyChanged("localFilePath");

            }
        }

        public static async Task loadThumbnail(CancellationToken token, ThumbnailGenerator instance)
        {
            if (instance.localFilePath != null)
            {
                // The extension is lowercased before the lookup, so .MP3 and .mp3 are treated
                // alike. A file with no extension yields an empty string here.
                if (!StorageManager.audioExtensions.Contains(System.IO.Path.GetExtension(instance.localFilePath).ToLower()))
                {
                    
                    if (File.Exists(instance.localFilePath))
                    {

                        BitmapImage img = getThumbnailFromCache(instance.localFilePath);
                        if (img == null)
                        {
                            if (img == null)
                            {
                                img = await generateThumbnail(instance.localFilePath);
                            }
                        }
                        // When neither the cache nor generation yields an image, the current
                        // thumbnail is left as it was.
                        if (img != null)
                        {
                            instance.thumbnailSource = img;
                        }
                    }
                }
            }
        }

        static BitmapImage getThumbnailFromCache(string filePath)
        {
            // Returns null when the cache reports no path, so the caller falls through to
            // generation.
            string cachePath = ThumbnailCache.getElementByFilePathAsUri(filePath, false);
            if (!string.IsNullOrEmpty(cachePath))
            {
                return FileToBitmap(cachePath);
            }
            return null;
        }

        static BitmapImage FileToBitmap(string uri)
        {
            try
            {
                if (!string.IsNullOrEmpty(uri))
                {
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // The URI must be absolute. A relative path throws here, and the catch returns
                    // null.
                    bitmap.UriSource = new Uri(uri, UriKind.Absolute);
                    // Only the width is set, so WPF keeps the aspect ratio when it chooses the
                    // decoded height.
                    bitmap.DecodePixelWidth = 160;
                    // Bypasses WPF's image cache, so a file rewritten at the same cache path is
                    // read again instead of being served from memory.
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only, which WPF requires before an image
                    // created on one thread can be used on another.
                    bitmap.Freeze();
                    return bitmap;

                }

            }
            catch (Exception e)
            {

            }
            return null;
        }
        static async Task<BitmapImage> generateThumbnail(string filePath)
        {
            try
            {

                var thumbnailFile = ThumbnailCache.getElementByFilePathAsUri(filePath, true);
                // Asks for a 160 by 90 frame written to the cache path. The image is loaded only
                // when the call reports success.
                if (await VideoConverter.GetThumbnailInternalToFile(filePath, thumbnailFile, 160, 90))
                {
                    return FileToBitmap(thumbnailFile);
                }
            }
            catch (Exception E)
            {
                Console.WriteLine("Excepción en loadThumbnails: " + E.Message);
            }
            return null;
        }


        public static async Task saveThumbnailToCache(ThumbnailGenerator instance)
        {
            try
            {
                if (instance._imageSource == null)
                {
                    return;
                }
                // If encoding fails, the helper returns null and ToArray throws. The outer catch
                // then skips the save silently.
                using var memStream = GethumbnailSourceAsMemoryStream(ref instance._imageSource);
                await ThumbnailCache.addEntry(instance.localFilePath, memStream.ToArray());
            }
            catch (Exception E) { }
        }

        public static MemoryStream GethumbnailSourceAsMemoryStream(ref BitmapImage _thumbnailSource)
        {
            var memStream = StreamManager.GetStream();
            try
            {
                JpegBitmapEncoder encoder = new();
                encoder.Frames.Add(BitmapFrame.Create(_thumbnailSource));
                encoder.Save(memStream);
                // Rewinds to the start so a reader sees the JPEG from its first byte.
                memStream.Seek(0, SeekOrigin.Begin);

            }
            catch (Exception E)
            {
                memStream = null;
            }
            return memStream;
        }
    }
}
