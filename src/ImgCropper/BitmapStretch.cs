/*
 * Stretch modes; AspectFit and AspectFill share Uniform's and UniformToFill's values.
 */
namespace EvleVia.ImgCropper{
    public enum BitmapStretch : int
    {
        None = 0,
        Fill = 1,
        Uniform = 2,
        AspectFit = 2,
        UniformToFill = 3,
        AspectFill = 3
    }
}
