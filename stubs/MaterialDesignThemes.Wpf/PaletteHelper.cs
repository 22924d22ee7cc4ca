// Stand-in for the MaterialDesignThemes.Wpf library: PaletteHelper, which hands out the application's
// current theme and applies a theme by writing its brushes into the application resources.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// One theme object is current for the whole application: GetTheme returns that object itself
    /// (every PaletteHelper shares it), so a change made through any reference is applied by the next
    /// SetTheme. SetTheme makes the given theme current and writes these brushes into
    /// Application.Current.Resources: MaterialDesignPaper, MaterialDesignCardBackground,
    /// MaterialDesignBody, MaterialDesignDivider, and PrimaryHue/SecondaryHue Light, Mid and Dark
    /// Brush with their ForegroundBrush.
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
            ResourceDictionary resources = Application.Current.Resources;
            resources["MaterialDesignPaper"] = Brush(ThemeColors.Paper(theme.Base));
            resources["MaterialDesignCardBackground"] = Brush(ThemeColors.CardBackground(theme.Base));
            resources["MaterialDesignBody"] = Brush(ThemeColors.Body(theme.Base));
            resources["MaterialDesignDivider"] = Brush(ThemeColors.Divider(theme.Base));
            WritePair(resources, "PrimaryHueLight", theme.PrimaryLight);
            WritePair(resources, "PrimaryHueMid", theme.PrimaryMid);
            WritePair(resources, "PrimaryHueDark", theme.PrimaryDark);
            WritePair(resources, "SecondaryHueLight", theme.SecondaryLight);
            WritePair(resources, "SecondaryHueMid", theme.SecondaryMid);
            WritePair(resources, "SecondaryHueDark", theme.SecondaryDark);
        }

        private static void WritePair(ResourceDictionary resources, string name, ColorPair pair)
        {
            resources[name + "Brush"] = Brush(pair.Color);
            resources[name + "ForegroundBrush"] = Brush(pair.Foreground);
        }

        internal static SolidColorBrush Brush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
