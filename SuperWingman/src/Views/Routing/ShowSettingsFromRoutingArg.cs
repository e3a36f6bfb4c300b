using System;
using SuperWingman.Models;

namespace SuperWingman.Views.Routing
{
    public class ShowSettingsFromRoutingArg : EventArgs
    {
        /// <summary>
        /// Carries the routing group and signal whose settings a tap in the routing view opens.
        /// </summary>
        public ShowSettingsFromRoutingArg(RoutingGroups destinationGroup, EightSeriesSignals signal)
        {
            DestinationGroup = destinationGroup;
            Signal = signal;
        }

        public RoutingGroups DestinationGroup { get; }
        public EightSeriesSignals Signal { get; }
    }
}
