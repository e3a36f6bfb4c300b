/*
 * Event data for a digital output routing change: the output type and index, plus a source and
 * route value whose types the caller picks through S and RV.
 */
using System;

namespace SuperWingman.Models.DigitalOutputs
{
    public class DigitalOutputRoutingEventArgs<S, RV> : EventArgs
    {
        public DigitalOutputRoutingEventArgs(DigitalOutputType type, UInt32 output, S source, RV routeValue)
        {
            Type = type;
            Output = output;
            Source = source;
            RouteValue = routeValue;
        }

        public DigitalOutputType Type { get; private set; }
        public UInt32 Output { get; private set; }
        public S Source { get; private set; }
        public RV RouteValue { get; private set; }
    }
}
