/*
 * Event data reporting whether a lock is now enabled or disabled.
 */
using System;

namespace SuperWingman.Views.TranportControls
{
    public class LockStatusArgs : EventArgs
    {
        public LockStatusArgs(bool lockEnabled)
        {
            LockEnabled = lockEnabled;
        }

        public bool LockEnabled { get; }
    }
}
