/*
 * Delegate type for handlers receiving a sender and TouchActionEventArgs.
 */
namespace TouchTracking
{
    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);
}
