/*
 * Chooses a sink for each incoming system exclusive message from its manufacturer ID and from the
 * category and message bytes at positions 4 and 5. Until a connection exists, only connection
 * messages are accepted. Chunks too short to identify are kept in _buffer and joined with the next
 * chunk, and once a sink is chosen the whole buffered message is appended to it. A message that
 * cannot be matched sets _unsupportedMessage, which blocks every further match until the handler
 * calls Reset.
 */
using System.Collections.Generic;
using System;
using SuperWingman.MidiCommunication.MidiMessageHandlers.SysExSinks;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    public class SystemExclusiveSinkFactory : ISystemExclusiveSinkFactory
    {
        readonly MidiController _controller;

        /// <summary>
        /// Holds the leading bytes of a message whose header was incomplete when it arrived. It is
        /// filled by the first chunk and extended by later ones while _receivingSysEx is set.
        /// </summary>
        readonly List<byte> _buffer = new List<byte>();
        bool _receivingSysEx;
        readonly IMidiOutputPort _outputPort;

        // if we get a sysex message that we don't understand
        // don't take action on any other sysex messages that come in, we haven't been able
        // to handle this one, and won't notice the next one that *does* match.
        bool _unsupportedMessage;

        public SystemExclusiveSinkFactory(MidiController controller)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            // The controller must also implement IMidiOutputPort, which is passed to the Mackie
            // sinks; otherwise construction fails with ArgumentNullException.
            IMidiOutputPort outputPort = controller as IMidiOutputPort ?? throw new ArgumentNullException(nameof(outputPort));
            _outputPort = outputPort;
        }

        /// <summary>
        /// Returns null for null or empty input, and whenever no sink can be chosen yet or at all.
        /// </summary>
        public ISystemExclusiveSink CreateSink(IReadOnlyList<byte> data)
        {
            ISystemExclusiveSink sink = null;

            if ((data != null) && (data.Count > 0))
                sink = SinkForData(data);

            return sink;
        }


        private ISystemExclusiveSink SinkForData(IReadOnlyList<byte> data)
        {
            // Once a message has been marked unsupported, every later chunk is ignored until
            // Reset, so its continuation bytes are never mistaken for a new header.
            if (_unsupportedMessage) return null;

            // if we haven't established a connection, we can't accept anything other than connection messages...
            if (!_controller.IsConnected && !TelneMex.IsConnectionMessage(data)) {
                SetUnsupportedMessage();
                return null;
            }

            ISystemExclusiveSink sink = null;
            IReadOnlyList<byte> messageQueue = data;

            // While a split message is in progress, the new chunk is appended to the earlier bytes
            // and the whole buffer is matched. For example, F0 00 arriving alone is buffered, and
            // the next chunk supplies bytes 2 onward.
            if (_receivingSysEx) {
                _buffer.AddRange(data);
                messageQueue = _buffer;
            }

            // A queue that does not start with 0xF0 cannot begin a message, so partial state is
            // cleared and no sink is chosen.
            if (messageQueue[0] != 0xF0)
                Reset();
            else {
                _receivingSysEx = true;
                // A lone 0xF0 byte is not enough to choose a sink; it falls through and is
                // buffered.
                if (messageQueue.Count >= 2) {
                    // A 0x00 after 0xF0 introduces a three-byte manufacturer ID, so bytes 2 and 3
                    // are compared, which needs at least four bytes.
                    if (messageQueue[1] == 0x00) {
                        if (messageQueue.Count >= 4) {
                            // The ID is read from messageQueue, so a header split across
                            // chunks is matched once the joined bytes hold it whole.
                            if ((messageQueue[2] == SysExId.RenveVex[0]) && (messageQueue[3] == SysExId.RenveVex[1])) {
                                sink = CreateRenveVexSink(messageQueue);
                            }
                            else if ((messageQueue[2] == SysExId.Mackie[0]) && (messageQueue[3] == SysExId.Mackie[1])) {
                                sink = CreateMackieSink(messageQueue);
                            }
                            else
                                SetUnsupportedMessage();
                        }
                    }
                    else if (messageQueue[1] == 0x7E) {
                        // 0x7E is the MIDI universal non-real-time ID; like any one-byte
                        // manufacturer ID, it has no sink here.
                        SetUnsupportedMessage();
                    }
                    else
                        SetUnsupportedMessage();
                }
            }

            // The sink receives the full message so far, including earlier buffered chunks, and
            // the buffer is then cleared because later chunks go straight to the sink. Otherwise,
            // when nothing is buffered and the message is not unsupported, these bytes are stored
            // to be joined with the next chunk.
            if (sink != null) {
                sink.Append(messageQueue);
                Reset();
            }
            else if ((_buffer.Count == 0) && (!_unsupportedMessage))
                _buffer.AddRange(messageQueue);

            return sink;
        }

        /// <summary>
        /// Also called by the handler after a message completes or is cancelled. It is the only
        /// place that clears the unsupported flag, so matching resumes only after it runs.
        /// </summary>
        public void Reset()
        {
            _receivingSysEx = false;
            _unsupportedMessage = false;
            _buffer.Clear();
        }

        /// <summary>
        /// Unlike Reset, this sets the block and drops the buffered header, so later chunks of the
        /// same message are neither buffered nor matched.
        /// </summary>
        private void SetUnsupportedMessage()
        {
            _unsupportedMessage = true;
            _receivingSysEx = false;
            _buffer.Clear();
        }

        private ISystemExclusiveSink CreateMackieSink(IReadOnlyList<byte> data)
        {
            ISystemExclusiveSink sink = null;

            // Only byte 5 selects the Mackie sink, and an unknown value marks the message
            // unsupported. With fewer than six bytes, null is returned without that mark, so the
            // bytes stay buffered for the next chunk.
            if (data.Count >= 6) {
                switch (data[5]) {
                    case 0x00: // device challenge
                        sink = new MCUDeviceQuerySink(_outputPort);
                        break;
                    case 0x02:
                        sink = new MCUHostReplySink(_outputPort);
                        break;
                    default:
                        SetUnsupportedMessage();
                        break;
                }
            }

            return sink;
        }

        private ISystemExclusiveSink CreateRenveVexSink(IReadOnlyList<byte> data)
        {
            ISystemExclusiveSink sink = null;

            // Too short to hold the category at byte 4 and the message type at byte 5. Returning
            // here skips the unsupported mark at the end, so the caller keeps buffering.
            if (data.Count < 6)
                return null;

            // Byte 4 selects the category and byte 5 the message within it. Any pair without a
            // sink, including every Test and ListMenu message, ends at the SetUnsupportedMessage
            // call below.
            var sysExId = (TelneMex.Category)data[4];

            switch (sysExId) {
                case TelneMex.Category.Meters:
                    // there is only one meter update message
                    if (data[5] == 0x00)
                        sink = new SysExMeterSink(_controller.PassMeterEvent, _controller.MeterGroup);
                    break;
                case TelneMex.Category.Connection:
                    switch ((TelneMex.ConnectionMessage)data[5]) {
                        case TelneMex.ConnectionMessage.Deviceinfo:
                            sink = new DeviceInfoSink(_controller);
                            break;
                        case TelneMex.ConnectionMessage.AuthChallenge:
                            sink = new AuthenticationChallengeSink(_controller);
                            break;
                        case TelneMex.ConnectionMessage.Confirmation:
                            sink = new ConnectionConfirmationSink(_controller);
                            break;
                        case TelneMex.ConnectionMessage.PasswordRequest:
                            sink = new ConnectionPasswordRequest(_controller);
                            break;
                        case TelneMex.ConnectionMessage.PasswordFailed:
                            sink = new ConnectionPasswordFailed(_controller);
                            break;
                        case TelneMex.ConnectionMessage.FileTransferModeChange:
                            sink = new FileTransferModeChanged(_controller);
                            break;
                        case TelneMex.ConnectionMessage.RequestFileTransferMode:
                            sink = new RequestFileTransferMode(_controller);
                            break;
                        default:
                            sink = null;
                            break;
                    }
                    break;
                case TelneMex.Category.Info:
                    switch ((TelneMex.InfoMessage)data[5]) {
                        case TelneMex.InfoMessage.Timecode:
                            sink = new TimecodeDataSink(_controller);
                            break;
                        case TelneMex.InfoMessage.TransportState:
                            sink = new TransportStateSink(_controller);
                            break;
                        case TelneMex.InfoMessage.Status:
                            sink = new StatusUpdateSink(_controller);
                            break;
                        case TelneMex.InfoMessage.TrimRange:
                            sink = new TrimRangUpdateSink(_controller);
                            break;
                        case TelneMex.InfoMessage.LinkType:
                            sink = new LinkTypeUpdateSink(_controller);
                            break;
                        default:
                            sink = null;
                            break;
                    }
                    break;
                case TelneMex.Category.TakeList:
                    // ListChanged and ListInfo share one sink type. The five update kinds are
                    // passed through so that TakeUpdateSink parses by kind.
                    var msgType = (TelneMex.TakeListMessage)data[5];

                    switch (msgType) {
                        case TelneMex.TakeListMessage.UpdateTake:
                        case TelneMex.TakeListMessage.UpdateRecordTake:
                        case TelneMex.TakeListMessage.UpdateTrackName:
                        case TelneMex.TakeListMessage.UpdateError:
                        case TelneMex.TakeListMessage.TakeDeleted:
                            sink = new TakeUpdateSink(_controller, msgType);
                            break;
                        case TelneMex.TakeListMessage.ListChanged:
                        case TelneMex.TakeListMessage.ListInfo:
                            sink = new TakeListInfoSink(_controller);
                            break;
                        case TelneMex.TakeListMessage.TakeHandles:
                            sink = new TakeListHandlesSink(_controller);
                            break;
                        default:
                            // error
                            break;
                    }
                    break;
                case TelneMex.Category.SoundReports:
                    switch ((TelneMex.SoundReportsMessage)data[5]) {
                        case TelneMex.SoundReportsMessage.FieldChanged:
                            sink = new SoundReportFieldSink(_controller);
                            break;
                        case TelneMex.SoundReportsMessage.StatusMessage:
                            sink = new SoundReportStatusSink(_controller);
                            break;
                        case TelneMex.SoundReportsMessage.Header:
                            sink = new SoundReportHeaderSink(_controller);
                            break;
                        case TelneMex.SoundReportsMessage.Data:
                            sink = new SoundReportDataSink(_controller);
                            break;
                    }
                    break;
                // All ten routing updates go to one RoutingSink; other routing message bytes leave
                // sink null.
                case TelneMex.Category.Routing:
                    switch ((TelneMex.RoutingMessage)data[5]) {
                        case TelneMex.RoutingMessage.UpdateChannelSource:
                        case TelneMex.RoutingMessage.UpdateChannelPhantom:
                        case TelneMex.RoutingMessage.ChannelSourceRestricted:
                        case TelneMex.RoutingMessage.UpdateChannelToBusRoute:
                        case TelneMex.RoutingMessage.UpdateBusToBusRoute:
                        case TelneMex.RoutingMessage.UpdateComReturnToBusRoute:
                        case TelneMex.RoutingMessage.UpdateAnalogOuputRoute:
                        case TelneMex.RoutingMessage.UpdateAesOutputRoute:
                        case TelneMex.RoutingMessage.UpdateDanteOutputRoute:
                        case TelneMex.RoutingMessage.UpdateUsbOutputRoute:
                            // we don't differentiate these for now
                            sink = new RoutingSink(_controller);
                            break;
                    }
                    break;
                // Only message 0x04 in this category has a sink.
                case TelneMex.Category.CL16:
                    if (data[5] == 0x04)
                        sink = new CL16ChannelSettingsSink(_controller);
                    break;
                case TelneMex.Category.Test:
                    break;
                case TelneMex.Category.ListMenu:
                    break;
            }

            // A null here marks the message unsupported, so its remaining chunks are ignored until
            // Reset.
            if (sink == null)
                SetUnsupportedMessage();

            return sink;
        }
    }
}
