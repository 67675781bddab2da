// Stand-in for the FFImageLoading.Svg.Forms package: SvgCachedImage keeps its Source, ErrorPlaceholder and Transformations; nothing is rendered.
using System.Collections.Generic;
using Xamarin.Forms;

namespace FFImageLoading.Svg.Forms
{
    /// <summary>An SVG image view. Sources are strings such as "resource://Assembly.Folder.file.svg",
    /// turned into an ImageSource by Xamarin.Forms (the original text stays in UriImageSource.Uri.OriginalString).</summary>
    public class SvgCachedImage : Image
    {
        public static readonly BindableProperty ErrorPlaceholderProperty =
            BindableProperty.Create(nameof(ErrorPlaceholder), typeof(ImageSource), typeof(SvgCachedImage));

        public static readonly BindableProperty TransformationsProperty =
            BindableProperty.Create(nameof(Transformations), typeof(List<object>), typeof(SvgCachedImage),
                defaultValueCreator: _ => new List<object>());

        /// <summary>Image shown when Source fails to load.</summary>
        public ImageSource ErrorPlaceholder
        {
            get => (ImageSource)GetValue(ErrorPlaceholderProperty);
            set => SetValue(ErrorPlaceholderProperty, value);
        }

        /// <summary>Transformations applied to the image, in order (XAML adds them).</summary>
        public List<object> Transformations
        {
            get => (List<object>)GetValue(TransformationsProperty);
            set => SetValue(TransformationsProperty, value);
        }
    }
}
