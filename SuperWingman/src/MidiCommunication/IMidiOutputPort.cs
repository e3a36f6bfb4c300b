/*
 * Sends raw MIDI bytes; the analyzer suppression covers the unvalidated data argument.
 */
using System.Diagnostics.CodeAnalysis;

namespace SuperWingman.MidiCommunication
{
    public interface IMidiOutputPort
    {
        [SuppressMessage( category: "Microsoft.Design", checkId: "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0" )]
        void Send( byte[] data );
    }
}
