/*
 * Contract for transport control: it exposes the current TransportState, takes button presses
 * through OnSetTransport, and reports display status and state changes as separate events.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using SuperWingman.MidiCommunication;
using SuperWingman.MidiCommunication.MidiPackets;
using SuperWingman.MidiCommunication.MidiMessageHandlers;


namespace SuperWingman.Models.TransportModel
{
    public interface ITransportModel
    {
        TransportState TransportState { get; }

        event EventHandler<TransportStatusArgs> TransportDisplayStatusUpdated;
        event EventHandler<TransportStatusArgs> TransportStateChanged;

        void OnSetTransport( object sender, TransportButtonArgs e );
    }
}
