/*
 * Turns a number of seconds, given as a double or an int, into a TimeSpan string in the constant c
 * format. Any other type, a null value or a failure gives an empty string.
 */
using System.Windows.Data;
using System.Globalization;

namespace aTubeCatcher
{
    class DoubleToTimeFormatedString : IValueConverter
    {
        
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            
            try
            {

                TimeSpan tmp;
                if (value.GetType() == typeof(double))
                {
                    // The cast truncates fractional seconds: 75.9 becomes 75 seconds, shown as
                    // 00:01:15.
                    tmp = new TimeSpan(0, 0, (int)(double)value);
                    return tmp.ToString("c");
                }
                else if (value.GetType() == typeof(int))
                {
                    tmp = new TimeSpan(0, 0, (int)value);
                    return tmp.ToString("c");
                }                
            }
            catch(Exception E)
            {

            }
            return "";

           
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
