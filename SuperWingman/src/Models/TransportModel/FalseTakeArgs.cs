/*
 * Event data that holds a take handle number, which can be changed after construction.
 */
using System;

namespace SuperWingman.Models.TransportModel
{
    public class FalseTakeArgs : EventArgs
    {
        public FalseTakeArgs(uint takeHandle)
        {
            this.TakeHandle = takeHandle;
        }

        public uint TakeHandle { get; set; }
    }
}
