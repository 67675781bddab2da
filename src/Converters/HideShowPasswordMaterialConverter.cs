using System;
using System.Globalization;
using XF.Material.Forms.UI;
using Xamarin.Forms;

namespace EvleVia.Converters
{
    /// <summary>
    /// HidePass true gives a password field, false a plain text field.
    /// </summary>
    public class HideShowPasswordMaterialConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? MaterialTextFieldInputType.Password : MaterialTextFieldInputType.Text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
