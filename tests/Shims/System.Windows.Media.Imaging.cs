// Test-side shim: WPF's bitmap types. They decode nothing: a BitmapImage keeps its source and a
// decoder has no frames, so thumbnails and icons come out empty in the tests.
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { OnLoad }

    public enum BitmapCreateOptions { None = 0, IgnoreImageCache = 4 }

    public abstract class BitmapSource : ImageSource
    {
        public int PixelWidth { get; }
    }

    public class BitmapImage : BitmapSource
    {
        public Uri UriSource { get; set; }
        public Stream StreamSource { get; set; }
        public int DecodePixelWidth { get; set; }
        public BitmapCacheOption CacheOption { get; set; }
        public BitmapCreateOptions CreateOptions { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public abstract class BitmapFrame : BitmapSource
    {
        public static BitmapFrame Create(BitmapSource source) => null;
    }

    public class BitmapDecoder
    {
        public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();
        public static BitmapDecoder Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption) => new BitmapDecoder();
    }

    public class JpegBitmapEncoder
    {
        public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();
        public void Save(Stream stream) { }
    }
}
