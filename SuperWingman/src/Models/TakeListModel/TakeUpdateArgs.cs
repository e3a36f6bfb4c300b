/*
 * Event arguments carrying a JSON update for one take; a null update throws ArgumentNullException.
 */
using System;

using Newtonsoft.Json.Linq;

namespace SuperWingman.Models.TakeListModel
{
    public class TakeUpdateArgs : EventArgs
    {
        public TakeUpdateArgs( uint which, JObject update )
        {
            Update = update ?? throw new ArgumentNullException( nameof( update ) );
            Which = which;
        }

        public uint    Which { get; }
        public JObject Update { get; }
    }
}
