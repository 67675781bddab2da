// Stand-in for the FFImageLoading.Transformations package: TintTransformation keeps the tint the XAML sets; nothing is drawn.
namespace FFImageLoading.Transformations
{
    /// <summary>Tints an image with HexColor; with EnableSolidColor every pixel takes that color.</summary>
    public class TintTransformation
    {
        public string HexColor { get; set; }

        public bool EnableSolidColor { get; set; }
    }
}
