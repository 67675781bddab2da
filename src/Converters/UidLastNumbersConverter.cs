/*
 * One-way converter that keeps only the tail of a UID behind "...", also used directly through the
 * static ConvertValue.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace EvleVia.Converters
{
    /// <summary>
    /// Shortens a UID to its last digits: the parameter gives how many (3 when not given).
    /// </summary>
    public class UidLastNumbersConverter : IValueConverter
    {
        public static string ConvertValue(string uid, int lastNumbers = 3)
        {
            // Null, empty or short UIDs come back unchanged. Example with 3: "123" stays "123" and
            // "12345" becomes "...345".
            if (string.IsNullOrEmpty(uid) || uid.Length <= lastNumbers)
                return uid;
            return "..." + uid.Substring(uid.Length - lastNumbers);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A string parameter such as "5" is parsed with the invariant culture; a value that is
            // not a string becomes null and comes back as null.
            return parameter == null ? ConvertValue(value as string) : ConvertValue(value as string, System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
