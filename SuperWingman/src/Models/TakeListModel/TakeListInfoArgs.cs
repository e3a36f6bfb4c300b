/*
 * Event arguments that carry a take count as an unsigned value.
 */
using System;

namespace SuperWingman.Models.TakeListModel
{
    public class TakeListInfoArgs : EventArgs
    {
        public TakeListInfoArgs( uint count )
        {
            Count = count;
        }
        
        public uint Count { get; }
    }
}
