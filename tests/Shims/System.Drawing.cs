// Test-side shim: GDI+ images, which .NET gives only on Windows. An image keeps the encoded bytes it
// was read from and writes them back on Save; drawing draws nothing.
using System.IO;

namespace System.Drawing
{
    public class Image
    {
        private byte[] encoded = Array.Empty<byte>();

        /// <summary>Reads from the stream's current position.</summary>
        public static Image FromStream(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return new Bitmap(0, 0) { encoded = copy.ToArray() };
        }

        public static Bitmap FromHbitmap(IntPtr hbitmap) => new Bitmap(0, 0);

        public void Save(string filename, Imaging.ImageFormat format) => File.WriteAllBytes(filename, encoded);

    }

    public class Bitmap : Image
    {
        public Bitmap(int width, int height) { }

        public IntPtr GetHbitmap() => IntPtr.Zero;
    }

    public abstract class Brush { }

    public static class Brushes
    {
        public static Brush Black { get; } = new SolidBrush();

        private sealed class SolidBrush : Brush { }
    }

    public sealed class Graphics : IDisposable
    {
        public static Graphics FromImage(Image image) => new Graphics();

        public void FillRectangle(Brush brush, Rectangle rect) { }

        public void Dispose() { }
    }
}
