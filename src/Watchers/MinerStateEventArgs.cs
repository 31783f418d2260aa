using System;

namespace BtMinersInTray.Watchers
{
    /// <summary>
    /// Event data carrying one ActionType, fixed at construction.
    /// </summary>
    public class MinerStateEventArgs : EventArgs
    {
        public ActionType EventAction { get; private set; }

        public MinerStateEventArgs(ActionType action)
        {
            EventAction = action;
        }
    }
}
