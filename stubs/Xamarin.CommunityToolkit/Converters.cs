// Stand-in for the Xamarin.CommunityToolkit package: the value converters the XAML uses through
// the toolkit's XML namespace.
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.Converters")]

namespace Xamarin.CommunityToolkit.Converters
{
    /// <summary>
    /// True when the value is a non-empty string, or any other non-null value. Usable as a
    /// markup extension: <c>Converter={xct:IsNotNullOrEmptyConverter}</c>.
    /// </summary>
    public class IsNotNullOrEmptyConverter : IValueConverter, IMarkupExtension<IValueConverter>
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is string text ? !string.IsNullOrEmpty(text) : value != null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException("IsNotNullOrEmptyConverter converts one way only.");

        public IValueConverter ProvideValue(IServiceProvider serviceProvider) => this;

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => this;
    }
}
