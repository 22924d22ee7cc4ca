// Stand-in for the MaterialDesignThemes.Wpf library: the theme model (Theme, ColorPair, BaseTheme) and
// the extension methods that set its base and its primary and secondary colours.
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public enum BaseTheme
    {
        Light,
        Dark,
    }

    /// <summary>A colour and the colour of text drawn on it; with no foreground, black or white is
    /// chosen by the colour's brightness.</summary>
    public readonly struct ColorPair
    {
        public ColorPair(Color color, Color? foregroundColor)
        {
            Color = color;
            ForegroundColor = foregroundColor;
        }

        public Color Color { get; }

        public Color? ForegroundColor { get; }

        internal Color Foreground
        {
            get { return ForegroundColor ?? ThemeColors.ContrastingText(Color); }
        }
    }

    public class Theme
    {
        internal BaseTheme Base { get; set; } = BaseTheme.Light;

        public ColorPair PrimaryLight { get; set; }

        public ColorPair PrimaryMid { get; set; }

        public ColorPair PrimaryDark { get; set; }

        public ColorPair SecondaryLight { get; set; }

        public ColorPair SecondaryMid { get; set; }

        public ColorPair SecondaryDark { get; set; }
    }

    public static class ThemeExtensions
    {
        public static void SetBaseTheme(this Theme theme, BaseTheme baseTheme)
        {
            theme.Base = baseTheme;
        }

        /// <summary>The colour becomes the mid shade; the light and dark shades are mixed from it.</summary>
        public static void SetPrimaryColor(this Theme theme, Color color)
        {
            theme.PrimaryLight = new ColorPair(ThemeColors.Lighter(color), null);
            theme.PrimaryMid = new ColorPair(color, null);
            theme.PrimaryDark = new ColorPair(ThemeColors.Darker(color), null);
        }

        public static void SetSecondaryColor(this Theme theme, Color color)
        {
            theme.SecondaryLight = new ColorPair(ThemeColors.Lighter(color), null);
            theme.SecondaryMid = new ColorPair(color, null);
            theme.SecondaryDark = new ColorPair(ThemeColors.Darker(color), null);
        }
    }

    /// <summary>The base colours of the light and dark themes and the shade arithmetic.</summary>
    internal static class ThemeColors
    {
        internal static Color Paper(BaseTheme baseTheme)
        {
            return baseTheme == BaseTheme.Dark ? Color.FromRgb(0x30, 0x30, 0x30) : Color.FromRgb(0xFA, 0xFA, 0xFA);
        }

        internal static Color CardBackground(BaseTheme baseTheme)
        {
            return baseTheme == BaseTheme.Dark ? Color.FromRgb(0x42, 0x42, 0x42) : Color.FromRgb(0xFF, 0xFF, 0xFF);
        }

        internal static Color Body(BaseTheme baseTheme)
        {
            return baseTheme == BaseTheme.Dark ? Color.FromRgb(0xFF, 0xFF, 0xFF) : Color.FromArgb(0xDD, 0x00, 0x00, 0x00);
        }

        internal static Color Divider(BaseTheme baseTheme)
        {
            return baseTheme == BaseTheme.Dark ? Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1F, 0x00, 0x00, 0x00);
        }

        internal static Color Lighter(Color color)
        {
            return Mix(color, Colors.White, 0.35);
        }

        internal static Color Darker(Color color)
        {
            return Mix(color, Colors.Black, 0.3);
        }

        internal static Color ContrastingText(Color color)
        {
            double brightness = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
            return brightness > 0.6 ? Colors.Black : Colors.White;
        }

        private static Color Mix(Color color, Color other, double share)
        {
            return Color.FromArgb(color.A,
                (byte)(color.R + (other.R - color.R) * share),
                (byte)(color.G + (other.G - color.G) * share),
                (byte)(color.B + (other.B - color.B) * share));
        }
    }
}
