using System;
using System.Collections.Generic;

namespace SuperWingman.Models.TakeListModel
{
    /// <summary>
    /// Keeps takes newest first, so index 0 is always the current take and older takes follow in
    /// arrival order.
    /// </summary>
    public class TakeList
    {
        public TakeList()
        {
            // Handle 0 equals NEXT_TAKE_HANDLE, which is how lookups reach the staged take.
            NextTake = new Take( 0, _MaxTracks );
        }

        /// <summary>
        /// Update max tracks count, affects future takes
        /// </summary>
        /// <param name="newMaxTracks">the new value for max tracks</param>
        public void UpdateMaxTracks(int newMaxTracks)
        {
            // Existing takes keep the track count they were built with; only takes created after
            // this call use the new value.
            _MaxTracks = newMaxTracks;
        }

        /// <summary>
        /// Get the next take (the staged take that the firmware will use when tracks start recording and create a new take)
        /// </summary>
        public Take NextTake { get; private set; }

        /// <summary>
        /// Get the current take (the most recent take at the front of the take list)
        /// </summary>
        public Take CurrentTake
        {
            get
            {
                if( Takes.Count > 0)
                {
                    return Takes[0];
                }
                return null;
            }
            private set
            {
                // Setting inserts at the front rather than replacing, so the previous current take
                // stays in the list behind it.
                Takes.Insert( 0, value );
            }
        }

        /// <summary>
        /// Set the current take from firmware notification or on start recording
        /// </summary>
        /// <param name="handle">the handle of the current take</param>
        /// <returns>the current take</returns>
        public Take MakeCurrentTake( uint handle )
        {
            CurrentTake = new Take( handle, _MaxTracks );
            return CurrentTake;
        }

        /// <summary>
        /// Get a take (in the take list or the current take)
        /// </summary>
        /// <param name="handle">the take handle</param>
        /// <returns>the take if it is in the take list or current take</returns>
        public Take GetTakeByHandle(uint handle)
        {
            // Checked before the list so handle 0 never matches a listed take, even if one was
            // made with handle 0.
            if(handle == NEXT_TAKE_HANDLE)
            {
                return NextTake;
            }

            if(Takes.Count == 0)
            {
                return null;
            }
            else if( CurrentTake != null && CurrentTake.TakeHandle == handle)
            {
                return CurrentTake;
            }
            else
            {
                // Returns null when no take has the handle; if handles repeat, the newest match
                // wins.
                return Takes.Find( x => x.TakeHandle == handle );
            }
        }

        /// <summary>
        /// Clears the take list, optionally resetting the next take
        /// </summary>
        public void Clear( bool clearNext = false)
        {
            // A fresh list replaces the old one, so any caller holding the previous Takes
            // reference keeps the old contents.
            Takes = new List<Take>();
            if( clearNext )
            {
                NextTake = new Take( 0, _MaxTracks );
            }
        }

        /// <summary>
        /// Removes take from take list
        /// </summary>
        /// <param name="handle">the take handle</param>
        /// <returns>true if there was a take with the handle in the take list</returns>
        public bool RemoveTakeByHandle(uint handle)
        {
            // The staged take is not in Takes and cannot be removed; callers get false.
            if(handle == NEXT_TAKE_HANDLE )
            {
                return false;
            }

            Take take = GetTakeByHandle( handle );

            // Remove uses the same instance found by lookup, so only the newest take with that
            // handle is removed.
            return (take != null && Takes.Remove( take ));
        }

        // public to implement some take/parameter getters that don't have firmware setters
        public List<Take> Takes = new List<Take>();

        /// <summary>
        /// Not enforced here; the list grows without limit unless callers trim it.
        /// </summary>
        public const int MAX_TAKES = 52;
        public const uint NEXT_TAKE_HANDLE = 0;

        private int _MaxTracks = 36;
    }

    public class TakeListHandlesRecievedArgs : EventArgs
    {
        public TakeListHandlesRecievedArgs( uint start, uint count, List<uint> handles)
        {
            _handles = handles ?? throw new ArgumentNullException( nameof(handles) );
            Start = start;
            Count = count;
        }

        public uint Start { get; }
        public uint Count { get; }
        public IReadOnlyList<uint> Handles { get { return _handles; } }

        private List<uint> _handles;
    }
}
