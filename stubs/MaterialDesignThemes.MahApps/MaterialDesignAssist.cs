// Stand-in for the MaterialDesignThemes.MahApps library: MaterialDesignAssist.SetMahApps, which gives
// the MahApps controls the accent and base colours of a Material Design theme.
using System.Windows;
using MaterialDesignThemes.Wpf;

namespace MaterialDesignThemes.MahApps
{
    public static class MaterialDesignAssist
    {
        /// <summary>
        /// Writes MahApps.Brushes.Accent and MahApps.Brushes.Highlight (the theme's primary mid and
        /// dark colours), MahApps.Brushes.IdealForeground (text on the accent), and
        /// MahApps.Brushes.ThemeBackground / ThemeForeground (paper and body colours of the base).
        /// </summary>
        public static void SetMahApps(ResourceDictionary resourceDictionary, Theme theme, BaseTheme baseTheme)
        {
            resourceDictionary["MahApps.Brushes.Accent"] = PaletteHelper.Brush(theme.PrimaryMid.Color);
            resourceDictionary["MahApps.Brushes.Highlight"] = PaletteHelper.Brush(theme.PrimaryDark.Color);
            resourceDictionary["MahApps.Brushes.IdealForeground"] = PaletteHelper.Brush(theme.PrimaryMid.Foreground);
            resourceDictionary["MahApps.Brushes.ThemeBackground"] = PaletteHelper.Brush(ThemeColors.Paper(baseTheme));
            resourceDictionary["MahApps.Brushes.ThemeForeground"] = PaletteHelper.Brush(ThemeColors.Body(baseTheme));
        }
    }
}
