/*
 * Event data that names one channel of a take, identified by its take handle, together with the
 * channel's signal type.
 */
using System;

using SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Models.TakeListModel
{
    public class ChannelNameArgs : EventArgs
    {
        public ChannelNameArgs( uint takeHandle, EightSeriesSignals channel, SignalType signalType, string name )
        {
            Channel = channel;
            SignalType = signalType;
            Name = name;
            TakeHandle = takeHandle;
        }

        public uint TakeHandle { get; }
        public SignalType SignalType { get; }
        public EightSeriesSignals Channel { get; }
        public string Name { get; }
    }
}
