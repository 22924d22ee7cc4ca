// Stand-in for the MaterialDesignThemes.MahApps library: MaterialDesignAssist.SetMahApps, which gives
// the MahApps controls the accent colour of a Material Design theme.
using System.Windows;
using MaterialDesignThemes.Wpf;

namespace MaterialDesignThemes.MahApps
{
    public static class MaterialDesignAssist
    {
        /// <summary>
        /// Writes MahApps.Brushes.Accent (the theme's primary mid colour), the one MahApps brush the
        /// ToggleSwitch stand-in reads.
        /// </summary>
        public static void SetMahApps(ResourceDictionary resourceDictionary, Theme theme, BaseTheme baseTheme)
        {
            resourceDictionary["MahApps.Brushes.Accent"] = PaletteHelper.Brush(theme.PrimaryMid.Color);
        }
    }
}
