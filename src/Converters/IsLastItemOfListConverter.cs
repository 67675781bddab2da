using System;
using System.Globalization;
using System.Collections;
using Xamarin.Forms;

namespace EvleVia.Converters
{
    /// <summary>
    /// True when the item is the last one of the list given as parameter.
    /// </summary>
    public class IsLastItemOfListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return parameter is IList list && list.Count > 0 && Equals(list[list.Count - 1], value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
