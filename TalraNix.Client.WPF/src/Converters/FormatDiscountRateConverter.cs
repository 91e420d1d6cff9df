/*
 * Formats a bound value as a discount rate by coercing it to a double and handing it to the shared
 * price-adjust display helper; binding back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using TalraNix.Client.WPF.Helpers;

namespace TalraNix.Client.WPF.Converters
{
    public class FormatDiscountRateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double rate = 0;
            if (value != null)
            {
                // Null or unconvertible input leaves the rate at 0 instead of failing the binding.
                try { rate = System.Convert.ToDouble(value); }
                catch { }
            }
            return PriceAdjustDisplayHelper.FormatDiscountRate(rate);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
