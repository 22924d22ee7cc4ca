// Stand-in for the ControlzEx library: ThemeManager.Current.ChangeThemeBaseColor, which switches an
// application's MahApps theme between its light and dark base.
using System;
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class ThemeManager
    {
        private ThemeManager()
        {
        }

        public static ThemeManager Current { get; } = new ThemeManager();

        /// <summary>
        /// "Dark" or "Light": writes the base's MahApps.Brushes.ThemeBackground and ThemeForeground
        /// into the application's resources.
        /// </summary>
        public void ChangeThemeBaseColor(Application app, string baseColor)
        {
            Color background;
            Color foreground;
            if (baseColor == "Dark")
            {
                background = Color.FromRgb(0x25, 0x25, 0x25);
                foreground = Colors.White;
            }
            else if (baseColor == "Light")
            {
                background = Colors.White;
                foreground = Colors.Black;
            }
            else
            {
                throw new ArgumentException($"Unknown base color '{baseColor}'; expected \"Dark\" or \"Light\".", nameof(baseColor));
            }
            app.Resources["MahApps.Brushes.ThemeBackground"] = Frozen(background);
            app.Resources["MahApps.Brushes.ThemeForeground"] = Frozen(foreground);
        }

        private static SolidColorBrush Frozen(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
