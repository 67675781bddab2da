/*
 * Start, centre or end alignment values, stored as ints 0 to 2.
 */
namespace EvleVia.ImgCropper{
    public enum BitmapAlignment : int
    {
        Start = 0,
        Center = 1,
        End = 2
    }
}
