using System;

namespace TouchTracking
{
    /// <summary>
    /// Arguments of a TouchActionEventHandler event.
    /// </summary>
    public class TouchActionEventArgs : EventArgs
    {
    }
}
