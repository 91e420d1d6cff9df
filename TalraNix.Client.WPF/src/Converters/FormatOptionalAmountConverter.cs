/*
 * Shows a bound value as an optional amount by coercing it to a double and passing it to the
 * price-adjust display helper; binding back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using TalraNix.Client.WPF.Helpers;

namespace TalraNix.Client.WPF.Converters
{
    public class FormatOptionalAmountConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double num = 0;
            if (value != null)
            {
                // A failed conversion is swallowed, so the helper receives 0, the same as for
                // null.
                try { num = System.Convert.ToDouble(value); }
                catch { }
            }
            return PriceAdjustDisplayHelper.FormatOptionalAmount(num);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
