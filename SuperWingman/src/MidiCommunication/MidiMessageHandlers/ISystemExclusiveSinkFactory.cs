/*
 * Creates an ISystemExclusiveSink from incoming message bytes, and can be reset between uses.
 */
using System.Collections.Generic;
using Commons.Music.Midi;
using Xamarin.Forms;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    public interface ISystemExclusiveSinkFactory
    {
        ISystemExclusiveSink CreateSink(IReadOnlyList<byte> data);
        void Reset();
    }
}
