/*
 * Formats a byte count, boxed as a long, as text in B, KB, MB or GB for WPF bindings. Converting
 * back is not supported and always returns an empty string.
 */
using System;

namespace aTubeCatcher
{
    public class ByteNumberToText : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            return ConvertValue(value);



        }

        public object ConvertValue(object value)
        {

            string text = "";
            try
            {
                // Unboxing needs an exactly boxed long. A boxed int or a null value throws here,
                // and the catch leaves the text empty.
                long fileSize = (long)value;
                if (fileSize >= 1073741824)
                {
                    // The 00.00 format pads to at least two integer digits, so 1536 bytes become
                    // 1.5 KB, written 01.50 KB. Separators follow the thread culture, not the
                    // culture argument.
                    text = String.Format("{0:00.00} GB", fileSize / 1073741824.0);
                }
                else if (fileSize >= 1048576)
                {
                    text = String.Format("{0:00.00} MB", fileSize / 1048576.0);
                }
                else if (fileSize >= 1024)
                {
                    text = String.Format("{0:00.00} KB", fileSize / 1024.0);
                }
                else
                {
                    text = fileSize.ToString() + " B";
                }
            }
            catch (Exception e) { }


            return text;

        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return "";
        }
    }
}
