/*
 * Event data that names a channel, its SignalType and a new name string. All three are set once in
 * the constructor through private setters.
 */
using System;

namespace SuperWingman.Models.ChannelSettingsModel
{
    public class NameChangeEventArgs : EventArgs
    {
        public NameChangeEventArgs(EightSeriesSignals channel, SignalType signalType, string name)
        {
            Channel = channel;
            SignalType = signalType;
            Name = name;
        }

        public SignalType SignalType { get; private set; }

        public EightSeriesSignals Channel { get; private set; }

        public string Name { get; private set; }
    }
}
