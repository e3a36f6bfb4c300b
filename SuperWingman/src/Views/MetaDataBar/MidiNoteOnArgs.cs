/*
 * Carries immutable event arguments for a MIDI note-on: the MCU command, whether it was pressed,
 * the channel and the signal type, all set once in the constructor.
 */
using System;
using SuperWingman.MidiCommunication;
using SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Views.MetaDataBar
{
    public class MidiNoteOnArgs : EventArgs
    {
        public MidiNoteOnArgs(MCUCommands which, bool pressed, int channel, SignalType signalType)
        {
            Command = which;
            Pressed = pressed;
            Channel = channel;
            SignalType = signalType;
        }

        public MCUCommands Command { get; }
        public bool Pressed { get;  }
        public int Channel { get; }
        public SignalType SignalType { get; }
    }
}
