/*
 * Draws a thin rounded bar as a Frame whose background and border colours come from app resources
 * looked up by key. The bindable HasShadow value is copied onto that inner Frame whenever it
 * changes.
 */
using EvleVia.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Controls
{
    public class SeparatorBar : ContentView
    {
        /// <summary>
        /// HasShadow defaults to false, one-way, and only reaches the screen through the
        /// OnPropertyChanged override below.
        /// </summary>
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(
        propertyName: "HasShadow",
        returnType: typeof(bool),
        declaringType: typeof(SeparatorBar),
        defaultValue: false,
        defaultBindingMode: BindingMode.OneWay);
        public bool HasShadow
        {
            get { return (bool)GetValue(HasShadowProperty); }
            set { SetValue(HasShadowProperty, value); }
        }
        public SeparatorBar()
        {
            // Colours are read once here, so a bar already built keeps the colours it had at
            // construction.
            var frame = new Frame()
            {
                Margin = new Thickness(0, 0),
                Padding = new Thickness(2, 5),
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HasShadow = false,
                BackgroundColor = (Color)ResourcesHelpers.GetResourceValue("SeparatorColor"),
                BorderColor = (Color)ResourcesHelpers.GetResourceValue("SeparatorBorderColor"),
                CornerRadius = 5
            };
            Content = frame;
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // The Frame starts with HasShadow false, matching the property default, so only later
            // changes need copying; the cast assumes Content is still the Frame built in the
            // constructor.
            if (propertyName == HasShadowProperty.PropertyName)
            {
                (Content as Frame).HasShadow = HasShadow;
            }
        }
    }
}
