/*
 * Turns a tracker's nullable transport-mode number into a bool for bindings, one way only;
 * DevicesViewModel calls the static ConvertValue directly, so code and bindings decide "on" the
 * same way.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace EvleVia.Converters
{
    /// <summary>
    /// Transport mode 1 is on; any other value or none is off.
    /// </summary>
    public class EvoTransportNumberToBoolConverter : IValueConverter
    {
        public static bool ConvertValue(int? transportMode)
        {
            return transportMode == 1;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a boxed int, such as a long or a string, becomes null through
            // the cast and reads as off.
            return ConvertValue(value as int?);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
