// Stand-in for the Sharpnado.Shadows package: Shadows wraps its content and keeps its corner radius and shades; no shadow is drawn.
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Sharpnado.Shades
{
    /// <summary>One shadow: blur, opacity, offset and color.</summary>
    public class Shade : BindableObject
    {
        public static readonly BindableProperty BlurRadiusProperty =
            BindableProperty.Create(nameof(BlurRadius), typeof(double), typeof(Shade), 0d);

        public static readonly BindableProperty OpacityProperty =
            BindableProperty.Create(nameof(Opacity), typeof(double), typeof(Shade), 1d);

        public static readonly BindableProperty OffsetProperty =
            BindableProperty.Create(nameof(Offset), typeof(Point), typeof(Shade), default(Point));

        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create(nameof(Color), typeof(Color), typeof(Shade), Color.Black);

        public double BlurRadius
        {
            get => (double)GetValue(BlurRadiusProperty);
            set => SetValue(BlurRadiusProperty, value);
        }

        public double Opacity
        {
            get => (double)GetValue(OpacityProperty);
            set => SetValue(OpacityProperty, value);
        }

        public Point Offset
        {
            get => (Point)GetValue(OffsetProperty);
            set => SetValue(OffsetProperty, value);
        }

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }
    }

    /// <summary>A set of shades filled once (in XAML) and not changed afterwards.</summary>
    public class ImmutableShades : List<Shade>
    {
    }

    /// <summary>A ContentView casting shades around its content.</summary>
    public class Shadows : ContentView
    {
        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.Create(nameof(CornerRadius), typeof(int), typeof(Shadows), 0);

        public static readonly BindableProperty ShadesProperty =
            BindableProperty.Create(nameof(Shades), typeof(IEnumerable<Shade>), typeof(Shadows), Enumerable.Empty<Shade>(),
                propertyChanged: (b, o, n) => ((Shadows)b).PassBindingContext());

        public int CornerRadius
        {
            get => (int)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public IEnumerable<Shade> Shades
        {
            get => (IEnumerable<Shade>)GetValue(ShadesProperty);
            set => SetValue(ShadesProperty, value);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            PassBindingContext();
        }

        /// <summary>Shades bind against the view's BindingContext.</summary>
        void PassBindingContext()
        {
            foreach (var shade in Shades ?? Enumerable.Empty<Shade>())
                SetInheritedBindingContext(shade, BindingContext);
        }
    }
}
