/*
 * Turns a row's dictionary of amounts per payment method into the text for one payment column. The
 * column's method code is passed as ConverterParameter, and the shared Instance lets every binding
 * reuse one converter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace TalraNix.Client.WPF.Converters
{
    /// <summary>
    /// 订单各付款方式金额列：绑定 PayAmounts 字典，ConverterParameter 为付款方式编码。
    /// 没有该付款方式或金额为 0 时显示空白，否则保留两位小数。
    /// </summary>
    public class PayAmountConverter : IValueConverter
    {
        public static readonly IValueConverter Instance = new PayAmountConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not such a dictionary, a parameter that is not a string, or a
            // missing code all give "". Amounts whose magnitude is below 0.005 also show blank,
            // e.g. 0.004 and -0.004, while 12.5 shows "12.50".
            if (value is IDictionary<string, double> amounts && parameter is string code
                && amounts.TryGetValue(code, out double amount) && Math.Abs(amount) >= 0.005)
                return amount.ToString("F2");
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: DoNothing leaves the bound source unchanged.
            return Binding.DoNothing;
        }
    }
}
