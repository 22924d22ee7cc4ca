// Stand-in for the ControlzEx library: ThemeManager.Current.ChangeThemeBaseColor, which switches an
// application's MahApps theme between its light and dark base.
using System.Windows;

namespace ControlzEx.Theming
{
    public class ThemeManager
    {
        private ThemeManager()
        {
        }

        public static ThemeManager Current { get; } = new ThemeManager();

        /// <summary>
        /// Nothing to switch here: the MahApps stand-ins read no base-colour brushes (the dark and
        /// light colours come from PaletteHelper.SetTheme).
        /// </summary>
        public void ChangeThemeBaseColor(Application app, string baseColor)
        {
        }
    }
}
