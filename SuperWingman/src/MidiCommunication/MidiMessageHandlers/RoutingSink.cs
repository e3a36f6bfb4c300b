/*
 * Decodes a complete routing system-exclusive message and forwards it to one of the controller's
 * routing callbacks. Once the last appended byte is 0xF7, the bytes from index 5 onward form a
 * buffer whose first byte selects the message kind, and each kind reads its own fields from the
 * bytes after it. Output-route kinds are dispatched a second time, on a source-type byte, to
 * helpers that choose between the analog callback and the digital one. GetDigitalOutputType maps
 * the message kind to AES, Dante or USB.
 */
using System;
using System.Linq;
using System.Text;
using SuperWingman.Models;
using SuperWingman.Models.DigitalOutputs;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal class RoutingSink : SystemExclusiveSinkBase
    {
        private readonly MidiController _controller;

        public RoutingSink(MidiController controller)
        {
            _controller = controller;
        }

        protected override void OnDataAppended()
        {
            CheckComplete();
        }

        private void CheckComplete()
        {
            if (Data[Data.Count - 1] != 247)
                return;

            // Index 5 holds the message kind, so buff[0] is Data[5] and buff[1] is Data[6]. The
            // buffer still ends with the 0xF7 byte.
            var start = 5;
            var length = Data.Count - start;

            if (length < 1)
                return;

            var buff = Data.Skip(start).Take(length).ToArray();

            // Availible operations
            var routingMessage = (TelneMex.RoutingMessage)buff[0];

            // Destination
            // Decreasing by 1 because MidiController will reinsert it
            var dest = (EightSeriesSignals)(byte)(buff[1] - 1);

            // dest is computed for every kind but used only by the source and phantom cases. A
            // wire value of 1 becomes signal 0, and a value of 0 wraps to 255 through the byte
            // cast.
            switch (routingMessage)
            {
                case TelneMex.RoutingMessage.UpdateChannelSource:
                    // Combines Data[8] and Data[7], passed in that order, through
                    // MidiDataConverter.To14BitValue to get the source index.
                    var index = MidiDataConverter.To14BitValue(buff[3], buff[2]);
                    _controller.OnSourceChange(dest, ChannelSettingsModel.SignalType.Channel_asActual, index);
                    break;

                case TelneMex.RoutingMessage.UpdateChannelPhantom:
                    // BitConverter.ToBoolean yields true for any nonzero byte, so Data[7] values
                    // of 1 and 127 both turn phantom power on.
                    var value = BitConverter.ToBoolean(new byte[] { buff[2] }, 0);
                    _controller.OnPhantomChange(dest, ChannelSettingsModel.SignalType.Channel_asActual, value);
                    break;

                case TelneMex.RoutingMessage.ChannelSourceRestricted:
                    // Drops the kind byte. Together with the next step, which removes the trailing
                    // 0xF7, this leaves an ASCII string covering Data[6] up to the byte before the
                    // terminator.
                    buff = buff.Skip(1).ToArray();
                    // remove sendID from the buffer
                    buff = buff.Take(buff.Length - 1).ToArray();
                    var soundReportIndex = Encoding.ASCII.GetString(buff.ToArray());

                    _controller.OnChannelSourceRestrictedReceived(soundReportIndex);
                    break;

                case TelneMex.RoutingMessage.UpdateChannelToBusRoute:
                case TelneMex.RoutingMessage.UpdateBusToBusRoute:
                case TelneMex.RoutingMessage.UpdateComReturnToBusRoute:
                    // Drops the kind byte and the trailing 0xF7. buff[0] is then Data[6] (the
                    // source bus), buff[1] is Data[7] (the destination) and buff[2] is Data[8]
                    // (the route value).
                    buff = buff.Skip(1).Take(buff.Length - 2).ToArray();

                    //skip one and remove the last one
                    var src = (TelneMex.Bus)buff[0];

                    var route = (TelneMex.ChannelToBusRoute)buff[2];


                    // Only an exact 0x01 counts as routed in the bus-to-bus and com-return cases.
                    // The channel case instead passes the raw byte as a ChannelToBusRoute.
                    var route2 = (buff[2] == 0x01 ? true : false);

                    if (routingMessage == TelneMex.RoutingMessage.UpdateChannelToBusRoute)
                    {
                        // Uses the same minus-one adjustment as dest, so a destination byte of 5
                        // becomes signal 4.
                        var destChannel = (EightSeriesSignals)(byte)(buff[1] - 1);

                        _controller.OnUpdateChannelToBusRoute(src, destChannel, route);
                    }
                    else if (routingMessage == TelneMex.RoutingMessage.UpdateBusToBusRoute)
                    {

                        var destBus = (TelneMex.Bus)buff[1];
                        _controller.OnUpdateBusToBusRoute(src, destBus, route2);
                    }
                    else
                    {
                        var retSource = (TelneMex.ComReturn)buff[1];
                        _controller.OnUpdateComReturnToBusRoute(src, retSource, route2);
                    }
                    break;

                case TelneMex.RoutingMessage.UpdateAnalogOuputRoute:
                case TelneMex.RoutingMessage.UpdateAesOutputRoute:
                case TelneMex.RoutingMessage.UpdateDanteOutputRoute:
                case TelneMex.RoutingMessage.UpdateUsbOutputRoute:
                    // Uses the same trimming as the bus routes. buff[0] is the output number
                    // (Data[6]), buff[1] the source type (Data[7]), buff[2] the source (Data[8])
                    // and buff[3] the route value (Data[9]).
                    buff = buff.Skip(1).Take(buff.Length - 2).ToArray();

                    var destOutput = buff[0];

                    var sourceType = (TelneMex.AnalogOutputSource)buff[1];

                    // A source type outside the four handled values leaves the message
                    // unforwarded. For bus and com-return sources, only an exact 0x01 in buff[3]
                    // counts as routed.
                    switch (sourceType)
                    {
                        case TelneMex.AnalogOutputSource.Silence:
                            DoSilenceOutputRouteUpdate(routingMessage, destOutput);
                            break;
                        case TelneMex.AnalogOutputSource.Channel:
                            var sourceChannel = (EightSeriesSignals)(byte)(buff[2] - 1);
                            var chanRoute = (TelneMex.ChannelToBusRoute)buff[3];
                            DoChannelOutputRouteUpdate(routingMessage, destOutput, sourceChannel, chanRoute);
                            break;
                        case TelneMex.AnalogOutputSource.Bus:
                            var bus = (TelneMex.Bus)buff[2];
                            var busRoute = (buff[3] == 0x01 ? true : false);
                            DoBusOutputRouteUpdate(routingMessage, destOutput, bus, busRoute);
                            break;
                        case TelneMex.AnalogOutputSource.ComReturn:
                            var comReturn = (TelneMex.ComReturn)buff[2];
                            var comRetRoute = (buff[3] == 0x01 ? true : false);
                            // Com returns whose numeric value is 8 or higher are dropped instead
                            // of forwarded.
                            if ((byte)comReturn < 8)
                                DoComReturnOutputUpdate(routingMessage, destOutput, comReturn, comRetRoute);
                            break;
                    }
                    break;
                default:
                    // Unknown kinds are only written to the console; no controller callback runs.
                    Console.WriteLine(buff);
                    break;
            }
        }

        /// <summary>
        /// Maps a digital-output message kind to its output family. Any other kind, including the
        /// analog one, gives NumTypes, but the helpers call this only from their digital cases.
        /// </summary>
        private DigitalOutputType GetDigitalOutputType(TelneMex.RoutingMessage msg)
        {
            switch (msg)
            {
                case TelneMex.RoutingMessage.UpdateAesOutputRoute:
                    return DigitalOutputType.AES;
                case TelneMex.RoutingMessage.UpdateDanteOutputRoute:
                    return DigitalOutputType.Dante;
                case TelneMex.RoutingMessage.UpdateUsbOutputRoute:
                    return DigitalOutputType.USB;
                default:
                    return DigitalOutputType.NumTypes;
            }
        }

        /// <summary>
        /// Each Do...Update helper splits on the message kind. The analog kind casts the output
        /// byte to an AnalogOutput and calls the analog callback. The AES, Dante and USB kinds pass
        /// the raw byte, with the digital family, to the digital callback.
        /// </summary>
        private void DoSilenceOutputRouteUpdate(TelneMex.RoutingMessage msg, byte dest)
        {
            switch (msg)
            {
                case TelneMex.RoutingMessage.UpdateAnalogOuputRoute:
                    _controller.OnUpdateAnalogOutpuSilenceRoute((TelneMex.AnalogOutput)dest, TelneMex.AnalogOutputSource.Silence);
                    break;

                case TelneMex.RoutingMessage.UpdateAesOutputRoute:
                case TelneMex.RoutingMessage.UpdateDanteOutputRoute:
                case TelneMex.RoutingMessage.UpdateUsbOutputRoute:
                    _controller.OnUpdateDigitalOutpuSilenceRoute(GetDigitalOutputType(msg), dest);
                    break;
            }
        }

        private void DoChannelOutputRouteUpdate(TelneMex.RoutingMessage msg, byte dest, EightSeriesSignals channel, TelneMex.ChannelToBusRoute route)
        {
            switch (msg)
            {
                case TelneMex.RoutingMessage.UpdateAnalogOuputRoute:
                    _controller.OnUpdateAnalogOutputChannelRoute((TelneMex.AnalogOutput)dest, TelneMex.AnalogOutputSource.Channel
                        , channel, route);
                    break;

                case TelneMex.RoutingMessage.UpdateAesOutputRoute:
                case TelneMex.RoutingMessage.UpdateDanteOutputRoute:
                case TelneMex.RoutingMessage.UpdateUsbOutputRoute:
                    _controller.OnUpdateDigitalOutputChannelRoute(GetDigitalOutputType(msg), dest, channel, route);
                    break;
            }
        }

        private void DoBusOutputRouteUpdate(TelneMex.RoutingMessage msg, byte dest, TelneMex.Bus bus, bool route)
        {
            switch (msg)
            {
                case TelneMex.RoutingMessage.UpdateAnalogOuputRoute:
                    _controller.OnUpdateAnalogOutputBusRoute((TelneMex.AnalogOutput)dest, TelneMex.AnalogOutputSource.Bus,
                        bus, route);
                    break;

                case TelneMex.RoutingMessage.UpdateAesOutputRoute:
                case TelneMex.RoutingMessage.UpdateDanteOutputRoute:
                case TelneMex.RoutingMessage.UpdateUsbOutputRoute:
                    _controller.OnUpdateDigitalOutputBusRoute(GetDigitalOutputType(msg), dest, bus, route);
                    break;
            }
        }

        private void DoComReturnOutputUpdate(TelneMex.RoutingMessage msg, byte dest, TelneMex.ComReturn comReturn, bool route)
        {
            switch (msg)
            {
                case TelneMex.RoutingMessage.UpdateAnalogOuputRoute:
                    _controller.OnUpdateAnalogOutputComReturnRoute((TelneMex.AnalogOutput)dest,
                        TelneMex.AnalogOutputSource.ComReturn, comReturn, route);
                    break;

                case TelneMex.RoutingMessage.UpdateAesOutputRoute:
                case TelneMex.RoutingMessage.UpdateDanteOutputRoute:
                case TelneMex.RoutingMessage.UpdateUsbOutputRoute:
                    _controller.OnUpdateDigitalOutputComReturnRoute(GetDigitalOutputType(msg), dest, comReturn, route);
                    break;
            }
        }
    }
}
