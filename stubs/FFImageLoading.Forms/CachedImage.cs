// Stand-in for the FFImageLoading.Forms package: CachedImage is a plain Xamarin.Forms Image (Source, Aspect); nothing is cached or drawn.
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    /// <summary>An image view; Source and Aspect come from Image.</summary>
    public class CachedImage : Image
    {
    }
}
