/*
 * Event arguments naming which parameter of a take changed, by take handle.
 */
using System;

using Newtonsoft.Json.Linq;

namespace SuperWingman.Models.TakeListModel
{ 
    public class TakeParameterChangeArgs: EventArgs
    {
        public TakeParameterChangeArgs( uint handle, TakeParameters param )
        {
            // Track names are per channel, so TrackName must use the overload with an index;
            // otherwise TrackNameIndex would silently stay 0.
            if(param == TakeParameters.TrackName)
            {
                throw new Exception( "Track param requires channel index" );
            }

            TakeHandle = handle;
            TakeParameter = param;
        }

        /// <summary>
        /// Any parameter may be passed with an index here.
        /// </summary>
        public TakeParameterChangeArgs( uint handle, TakeParameters param1, int param2 )
        {
            TakeHandle = handle;
            TakeParameter = param1;
            TrackNameIndex = param2;
        }
        public uint             TakeHandle { get; }
        public TakeParameters   TakeParameter { get; }
        public int              TrackNameIndex { get; }
    }
}
