using System;

namespace BtMinersInTray
{
    /// <summary>
    /// Event data naming the keep-alive condition that was hit.
    /// </summary>
    public class KeepAliveHitEventArgs : EventArgs
    {
        internal KeepAliveConditions Condition { get; private set; }

        internal KeepAliveHitEventArgs(KeepAliveConditions condition)
        {
            Condition = condition;
        }
    }
}
