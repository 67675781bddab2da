/*
 * One-way converter that turns a nullable bool into a plain bool for bindings.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace EvleVia.Converters
{
    /// <summary>
    /// A missing value (null) reads as false.
    /// </summary>
    public class BoolNullableToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The pattern matches only a boxed true, so null, false and any non-bool value all
            // give false.
            return value is true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
