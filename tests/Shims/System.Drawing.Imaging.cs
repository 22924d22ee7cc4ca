// Test-side shim: the GDI+ image formats the linked files name.
namespace System.Drawing.Imaging
{
    public sealed class ImageFormat
    {
        public static ImageFormat Jpeg { get; } = new ImageFormat();
        public static ImageFormat Png { get; } = new ImageFormat();
    }
}
