/*
 * Event arguments for a track name change, identified by take number and track number.
 */
using System;

namespace SuperWingman.Models.TakeListModel
{
    public class TakeTrackNameUpdateArgs : EventArgs
    {
        public TakeTrackNameUpdateArgs( uint which, byte track, string name )
        {
            Which = which;
            Track = track;
            // A null name becomes an empty string, so listeners never read null from Name.
            if ( name == null )
            {
                Name = String.Empty;
            }
            else
            {
                Name = name;
            }
        }
        public uint     Which { get; }
        public byte     Track { get; }
        public string   Name { get; }
    }
}
