// Stand-in for the MaterialDesignThemes.Wpf library: PaletteHelper, which hands out the application's
// current theme and applies a theme by writing its brushes into the application resources.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// One theme object is current for the whole application: GetTheme returns that object itself
    /// (every PaletteHelper shares it), so a change made through any reference is applied by the next
    /// SetTheme. SetTheme makes the given theme current and writes the brushes that the program and
    /// these stand-ins read into Application.Current.Resources.
    /// </summary>
    public class PaletteHelper
    {
        private static Theme current = new Theme();

        public Theme GetTheme()
        {
            return current;
        }

        public void SetTheme(Theme theme)
        {
            current = theme;
            bool dark = theme.Base == BaseTheme.Dark;
            ResourceDictionary resources = Application.Current.Resources;
            resources["MaterialDesignPaper"] = Brush(dark ? Color.FromRgb(0x30, 0x30, 0x30) : Color.FromRgb(0xFA, 0xFA, 0xFA));
            resources["MaterialDesignCardBackground"] = Brush(dark ? Color.FromRgb(0x42, 0x42, 0x42) : Colors.White);
            resources["MaterialDesignBody"] = Brush(dark ? Colors.White : Color.FromArgb(0xDD, 0, 0, 0));
            resources["MaterialDesignDivider"] = Brush(dark ? Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1F, 0, 0, 0));
            resources["SecondaryHueMidBrush"] = Brush(theme.SecondaryMid.Color);
            resources["SecondaryHueMidForegroundBrush"] = Brush(theme.SecondaryMid.Foreground);
        }

        internal static SolidColorBrush Brush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
