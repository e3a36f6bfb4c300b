/*
 * Turns a complete system-exclusive message into a link-type change. Byte 6 becomes the
 * destination signal and byte 7 the link type, and both go to the controller with the signal kind
 * fixed to Channel_asActual.
 */
using System;
using SuperWingman.Models;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal class LinkTypeUpdateSink : SystemExclusiveSinkBase
    {
        private readonly MidiController _controller;

        public LinkTypeUpdateSink(MidiController controller)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        }

        protected override void OnDataAppended()
        {
            CheckComplete();
        }

        private void CheckComplete()
        {
            if (Data[Data.Count - 1] != 247)
                return;

            var i = 6;

            if (Data.Count <= i)
                return;

            // Unlike RoutingSink, this cast uses the destination byte as received, with no
            // minus-one adjustment.
            var destination = (EightSeriesSignals)Data[i++];

            if (Data.Count <= i)
                return;

            var soundReportIndex = (ChannelSettingsModel.LinkType)Data[i];

            // controller doesn't know Src vs Chan, so pass Chan_asActual
            _controller.OnLinkTypeChange(destination, ChannelSettingsModel.SignalType.Channel_asActual,
                                            soundReportIndex);

        }
    }
}
