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

    /// <summary>A colour and the colour of text drawn on it.</summary>
    public readonly struct ColorPair
    {
        public ColorPair(Color color, Color foregroundColor)
        {
            Color = color;
            Foreground = foregroundColor;
        }

        public Color Color { get; }

        internal Color Foreground { get; }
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

    /// <summary>The light, mid and dark shades all take the colour given.</summary>
    public static class ThemeExtensions
    {
        public static void SetBaseTheme(this Theme theme, BaseTheme baseTheme)
        {
            theme.Base = baseTheme;
        }

        public static void SetPrimaryColor(this Theme theme, Color color)
        {
            theme.PrimaryLight = theme.PrimaryMid = theme.PrimaryDark = new ColorPair(color, Colors.White);
        }

        public static void SetSecondaryColor(this Theme theme, Color color)
        {
            theme.SecondaryLight = theme.SecondaryMid = theme.SecondaryDark = new ColorPair(color, Colors.White);
        }
    }
}
