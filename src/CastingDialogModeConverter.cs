/*
 * Shows a bound element only when the bound CastingDialogMode equals the mode passed as the
 * converter parameter, and collapses it otherwise. Converting back passes the value through
 * unchanged.
 */
using aTubeCatcher.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace aTubeCatcher
{
    internal class CastingDialogModeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Both casts throw when the value or the parameter is null or is not a
            // CastingDialogMode.
            if ((CastingDialogMode)parameter == (CastingDialogMode)value)
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
