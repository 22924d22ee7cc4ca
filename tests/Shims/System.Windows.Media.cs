// Test-side shim: the WPF colour, brush and image base types that the linked files touch.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        /// <summary>
        /// Alpha is accepted but dropped; only R, G and B are kept, so nothing in the tests can
        /// depend on transparency.
        /// </summary>
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { R = r, G = g, B = b };
        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(0xFF, r, g, b);
    }

    public static class Colors
    {
        public static Color White => Color.FromRgb(0xFF, 0xFF, 0xFF);
    }

    public class Freezable
    {
        /// <summary>
        /// Freeze does nothing here, so brushes and images stay mutable in tests.
        /// </summary>
        public void Freeze() { }
    }

    public abstract class Brush : Freezable { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; }
    }

    public abstract class ImageSource : Freezable { }
}
