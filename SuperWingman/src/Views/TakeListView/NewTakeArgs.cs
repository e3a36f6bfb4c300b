/*
 * Two immutable event-argument types each carry a take handle set in the constructor. One adds an
 * IsPlay flag that defaults to false; the other adds a Gone flag that the caller supplies.
 */
using System;

namespace SuperWingman.Views.TakeListView
{
    public class NewTakeSelectedArgs: EventArgs
    {
        public NewTakeSelectedArgs(uint newHandle, bool isPlay= false)
        {
            NewHandle = newHandle;
            IsPlay = isPlay;
        }
        public uint NewHandle { get; }
        public bool IsPlay { get; }
    }

    public class TakeDeletedArgs : EventArgs
    {
        public TakeDeletedArgs(uint handle, bool gone)
        {
            Handle = handle;
            Gone = gone;
        }
        public uint Handle { get; }
        public bool Gone { get; }
    }
}
