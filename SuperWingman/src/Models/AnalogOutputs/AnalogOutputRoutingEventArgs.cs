/*
 * Event arguments carrying an analog output, its AnalogOutputSource, and a source and route value
 * of caller-chosen types S and RV; all four are set once in the constructor and are read-only
 * outside the class.
 */
using System;
using static SuperWingman.MidiCommunication.TelneMex;


namespace SuperWingman.Models.AnalogOutputs
{
    public class AnalogOutputRoutingEventArgs<S,RV> : System.EventArgs
    {
        public AnalogOutputRoutingEventArgs(AnalogOutput output, AnalogOutputSource outputSource, S source, RV routeValue)
        {
            this.Output = output;
            this.OutputSource = outputSource;
            this.Source = source;
            this.RouteValue = routeValue;
        }

        public AnalogOutput Output { get; private set; }

        public AnalogOutputSource OutputSource { get; private set; }

        public S Source { get; private set; }

        public RV RouteValue { get; private set; }

    }
}
