/*
 * Event data for a link-type change: the channel, its SignalType and the new LinkType, fixed at
 * construction. The channel settings model raises it after storing the type.
 */
using System;

namespace SuperWingman.Models.ChannelSettingsModel
{
    public class LinkTypeEventArgs : EventArgs
    {
        public LinkTypeEventArgs(EightSeriesSignals channel, SignalType signalType, LinkType linkType)
        {
            Channel = channel;
            SignalType = signalType;
            LinkType = linkType;
        }

        public EightSeriesSignals Channel { get; private set; }

        public SignalType SignalType { get; private set; }

        public LinkType LinkType { get; private set; }
    }
}
