/*
 * Maps a bound bool to "是" when true and "否" otherwise, and maps text back to true only when it
 * equals "是" exactly.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TalraNix.Client.WPF.Converters
{
    public class BoolToYesNoConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return boolValue ? "是" : "否";
            }
            // Null and any non-bool value fall through to "否".
            return "否";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string strValue)
            {
                return strValue == "是";
            }
            return false;
        }
    }
}
