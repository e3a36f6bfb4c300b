/*
 * Carries one routing change as event data: the destination Bus, a source of generic type T and a
 * route value of type V. All three are set in the constructor and have setters private to the
 * class. An empty OutputInformation class sits alongside it.
 */
using System;
using SuperWingman.MidiCommunication;
using static SuperWingman.MidiCommunication.TelneMex;

namespace SuperWingman.Models.Buses
{
    public class BusRoutingEventArgs<T, V> : EventArgs
    {
        public BusRoutingEventArgs(Bus destinationBus, T source, V routeValue)
        {
            Destination = destinationBus;
            Source = source;
            RouteValue = routeValue;
        }

        public Bus Destination { get; private set; }

        public T Source { get; private set; }

        public V RouteValue { get; private set; }
    }

    class OutputInformation
    {
        public OutputInformation()
        {
        }
    }
}
