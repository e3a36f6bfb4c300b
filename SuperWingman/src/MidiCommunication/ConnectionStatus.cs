/*
 * States of the MIDI link, including the case of no MIDI connections.
 */
namespace SuperWingman.MidiCommunication {
    public enum ConnectionStatus {
        NotConnected,
        Connected,
        Connecting,
        NoMidiConnections
    }
}
