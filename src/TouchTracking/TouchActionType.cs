/*
 * Touch action kinds; values run Entered 0 to Cancelled 5, not declaration order.
 */
namespace TouchTracking
{
    public enum TouchActionType
    {
        Cancelled = 5,
        Entered = 0,
        Exited = 4,
        Moved = 2,
        Pressed = 1,
        Released = 3
    }
}
