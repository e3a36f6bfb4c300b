/*
 * Keeps a cached copy of each channel's mixer settings in parallel arrays of 66 slots, indexed by
 * the byte value of an EightSeriesSignals channel. The constructor subscribes to MidiController
 * events, and most handlers write the matching slot and then raise this model's own event. The
 * Request methods go the other way and send requested changes to the MidiController. Link types
 * live in the LinkedStateManager passed in, whose LinkedChannels array this class replaces. When
 * the connection drops, SetToDefaults clears the core arrays and raises arm, mute, solo and on/off
 * events with false.
 */
using System;
using SuperWingman.MidiCommunication;
using SuperWingman.Utilities;
using SuperWingman.Views.MetaDataBar;

namespace SuperWingman.Models.ChannelSettingsModel
{
    public class EightSeriesChannelSettingsModel : IChannelSettingsModel
    {
        public bool AutoAFLBus { get; set; } = true;
        public bool AutoPFLChannel { get; set; } = true;

        /// <summary>
        /// Both the source of the device events handled below and the target of every Request
        /// method.
        /// </summary>
        private readonly MidiController _midiComm;

        private bool _verboseLogging;

        /// <summary>
        /// All per-channel arrays are sized 66 in the constructor and indexed by (byte)channel. A
        /// channel whose byte value is 66 or more throws IndexOutOfRangeException.
        /// </summary>
        private ushort[] _trim;
        private ushort[] _pan;
        private ushort[] _fader;
        /// <summary>
        /// Null means no range has been reported for the channel yet; GetTrimMin and GetTrimMax
        /// then return their built-in defaults.
        /// </summary>
        private int?[] _trimMin;
        private int?[] _trimMax;
        private bool[] _armed;
        private bool[] _mute;
        private bool[] _solo;
        private bool[] _onOff;
        private bool[] _limiter;
        private bool[] _phase;
        private uint[] _delay;
        private bool[] _lowcutEnable;
        private uint[] _lowcutFrequency;
        private InputSource[] _source;
        private bool[] _phantom;
        private bool[] _isoPre;
        /// <summary>
        /// GetLinkType, SetLinkType and the arm and mute requests go through this instance. The
        /// fader and trim requests and HandleArm use the static LinkedStateManager.Instance
        /// instead.
        /// </summary>
        public LinkedStateManager LinkedStateManager { get; private set; }

        public event EventHandler<ChannelSettingsUpdateArg<bool>> SoloStatusChange;
        public event EventHandler<LinkTypeEventArgs> LinkTypeChange;
        public event EventHandler<ChannelEventArg> LinkChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> ArmStatusChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> MuteStatusChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> OnOffStatusChange;
        public event EventHandler<ChannelEventArg> FaderLevelChange;
        public event EventHandler<ChannelEventArg> TrimLevelChange;
        public event EventHandler<TrimRangeEventArgs> TrimRangeChanged;
        public event EventHandler<ChannelEventArg> PanChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> PhaseChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> LimiterChange;
        public event EventHandler<ChannelSettingsUpdateArg<uint>> DelayChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> ISOChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> LowcutEnableChange;
        public event EventHandler<ChannelSettingsUpdateArg<uint>> LowcutFrequencyChange;
        public event EventHandler<ChannelSettingsUpdateArg<InputSource>> SourceChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> PhantomChange;

        public EightSeriesChannelSettingsModel(MidiController m, LinkedStateManager linkedStateManager)
        {
            // The same length 66 is repeated in SetToDefaults, so both places must change together
            // with the array sizes.
            var arrLength = 66;
            // The manager's link array is replaced here, so any link types it held before this
            // model was built are dropped.
            linkedStateManager.LinkedChannels = new LinkType[arrLength];
            LinkedStateManager = linkedStateManager;

            _trim = new ushort[arrLength];
            _pan = new ushort[arrLength];
            _fader = new ushort[arrLength];
            _trimMax = new int?[arrLength];
            _trimMin = new int?[arrLength];
            _armed = new bool[arrLength];
            _mute = new bool[arrLength];
            _solo = new bool[arrLength];
            _onOff = new bool[arrLength];
            _limiter = new bool[arrLength];
            _phase = new bool[arrLength];
            _delay = new uint[arrLength];
            _lowcutEnable = new bool[arrLength];
            _lowcutFrequency = new uint[arrLength];
            _source = new InputSource[arrLength];
            _phantom = new bool[arrLength];
            _isoPre = new bool[arrLength];

            // The arrays are allocated before any handler is attached, so a device event arriving
            // right after subscription finds every slot ready.
            _midiComm = m;
            _midiComm.ChannelSettingStatusEvent += OnDeviceSettingsUpdateRecieved;
            _midiComm.ConnectionStatusUpdated += OnConnectionStatusUpdated;
            _midiComm.LeftRightArmStatusEvent += ReadOnlySettingUpdated;
            _midiComm.FaderChangeEvent += OnDeviceFaderUpdated;
            _midiComm.TrimChangeEvent += OnDeviceTrimUpdated;
            _midiComm.PanChangeEvent += OnDevicePanUpdated;
            _midiComm.TrimRangeChange += TrimRangeChange;
            _midiComm.LimiterChange += OnLimiterChange;
            _midiComm.PhaseChange += OnPhaseChange;
            _midiComm.DelayChange += OnDelayChange;
            _midiComm.ISOChange += OnISOChange;
            _midiComm.LowcutEnableChange += OnLowcutEnableChange;
            _midiComm.LowcutFrequencyChange += OnLowcutFrequencyChange;
            _midiComm.SourceChange += OnSourceChange;
            _midiComm.PhantomChange += OnPhantomChange;
            _midiComm.LinkTypeChange += OnLinkTypeChange;
            _midiComm.MuteChange += OnMuteChange;
            _midiComm.ArmChange += OnArmChange;
            _midiComm.ChannelPowerChange += OnChannelPowerChange;
        }

        public ushort GetTrim(EightSeriesSignals chan)
        {
            return _trim[(byte)chan];
        }

        public ushort GetFader(EightSeriesSignals chan)
        {
            return _fader[(byte) chan];
        }

        public ushort GetPan(EightSeriesSignals chan)
        {
            return _pan[(byte)chan];
        }

        /// <summary>
        /// Before any TrimRangeChange for the channel, or after SetToDefaults nulls the slot again,
        /// this returns 120. Once a range with Min 60 arrives, it returns 60.
        /// </summary>
        public int GetTrimMin(EightSeriesSignals chan)
        {
            int ret = 12*10; // 12db

            var byteCh = (byte)chan;
            if (_trimMin[byteCh] != null)
            {
                ret = _trimMin[byteCh].Value;
            }

            return ret;
        }

        /// <summary>
        /// Falls back to 760 in the same way that GetTrimMin falls back to 120.
        /// </summary>
        public int GetTrimMax(EightSeriesSignals chan)
        {
            var byteCh = (byte)chan;
            int ret = 760;

            if (_trimMax[byteCh] != null)
                ret = _trimMax[byteCh].Value;

            return ret;
        }

        public LinkType GetLinkType(EightSeriesSignals chan)
        {
            return LinkedStateManager.GetChannelLinkType(chan);
        }

        public void SetLinkType(EightSeriesSignals ch_in, LinkType val)
        {
            LinkedStateManager.SetChannelLinkType(ch_in, val);
        }

        public bool GetArmed(EightSeriesSignals chan)
        {
            bool ret = false;
            var byteCh = (byte)chan;
            ret = _armed[byteCh];

            return ret;
        }

        /// <summary>
        /// Writes only the cache: unlike the device handlers, it raises no ArmStatusChange and
        /// sends nothing to the device.
        /// </summary>
        public void SetArmed(EightSeriesSignals chan, bool val)
        {
            var byteCh = (byte)chan;
            _armed[byteCh] = val;
        }

        public bool GetMute(EightSeriesSignals chan)
        {
            bool ret = false;
            var byteCh = (byte)chan;
            ret = _mute[byteCh];

            return ret;
        }

        public bool GetSolo(EightSeriesSignals chan)
        {
            bool ret = false;
            var byteCh = (byte)chan;
            ret = _solo[byteCh];

            return ret;
        }

        /// <summary>
        /// Like SetArmed, this changes only the cache; HandleSolo calls it before raising
        /// SoloStatusChange.
        /// </summary>
        public void SetSolo(EightSeriesSignals chan, bool val)
        {
            var byteCh = (byte)chan;
            _solo[byteCh] = val;
        }

        public bool GetOnOff(EightSeriesSignals chan)
        {
            var byteCh = (byte)chan;
            return _onOff[byteCh];
        }

        public bool GetLimiter(EightSeriesSignals actualChannel)
        {
            return _limiter[(byte)actualChannel];
        }

        public bool GetPhase(EightSeriesSignals actualChannel)
        {
            return _phase[(byte)actualChannel];
        }

        public uint GetDelay(EightSeriesSignals actualChannel)
        {
            return _delay[(byte)actualChannel];
        }

        public bool GetLowcutEnable(EightSeriesSignals actualChannel)
        {
            return _lowcutEnable[(byte)actualChannel];
        }

        public uint GetLowcutFrequency(EightSeriesSignals actualChannel)
        {
            return _lowcutFrequency[(byte)actualChannel];
        }

        public InputSource GetSource(EightSeriesSignals actualChannel)
        {
            return _source[(byte)actualChannel];
        }

        public bool GetPhantom(EightSeriesSignals actualChannel)
        {
            return _phantom[(byte)actualChannel];
        }

        public bool GetISO(EightSeriesSignals actualChannel)
        {
            return _isoPre[(byte)actualChannel];
        }

        /// <summary>
        /// Mute, arm, solo and on/off notes share one event. Masking with 0xF8 clears the low three
        /// bits, which GetChannel later reads as the channel's position within its bank of eight.
        /// For example, a command byte whose low bits are 5 becomes the same byte with those bits
        /// zero. It reaches a handler only if that value equals one of the four base commands;
        /// anything else is ignored.
        /// </summary>
        public void OnDeviceSettingsUpdateRecieved(object sender, MidiNoteOnArgs args)
        {
            MCUCommands c = args.Command;

            var commandNoChannel = (MCUCommands)((byte)c & 0xF8);

            switch (commandNoChannel)
            {
                case MCUCommands.MuteBase:
                    HandleMute(args);
                    break;
                case MCUCommands.ArmBase:
                    HandleArm(args);
                    break;
                case MCUCommands.SoloBase:
                    HandleSolo(args);
                    break;
                case MCUCommands.OnOffBase:
                    HandleOnOff(args);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles only the left, right, bus one and bus two arm notes. Each writes that bus's
        /// _armed slot and raises ArmStatusChange tagged BusOrOutput_asActual; other commands are
        /// ignored.
        /// </summary>
        public void ReadOnlySettingUpdated(object sender, MidiNoteOnArgs e)
        {
            if (e.Command == MCUCommands.LeftArm)
            {
                _armed[(int) EightSeriesSignals.BusL] = e.Pressed;
                ArmStatusChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(EightSeriesSignals.BusL, SignalType.BusOrOutput_asActual, e.Pressed));
            }
            else if (e.Command == MCUCommands.RightArm)
            {
                _armed[(int) EightSeriesSignals.BusR] = e.Pressed;
                ArmStatusChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(EightSeriesSignals.BusR, SignalType.BusOrOutput_asActual, e.Pressed));
            }
            else if (e.Command == MCUCommands.BusOneArm)
            {
                _armed[(int)EightSeriesSignals.Bus1] = e.Pressed;
                ArmStatusChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(EightSeriesSignals.Bus1, SignalType.BusOrOutput_asActual, e.Pressed));
            }
            else if (e.Command == MCUCommands.BusTwoArm)
            {
                _armed[(int)EightSeriesSignals.Bus2] = e.Pressed;
                ArmStatusChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(EightSeriesSignals.Bus2, SignalType.BusOrOutput_asActual, e.Pressed));
            }
        }

        /// <summary>
        /// FaderLevelChangeRequest also calls this to mirror a value onto a linked partner channel,
        /// so both device updates and local updates pass through here.
        /// </summary>
        public void OnDeviceFaderUpdated(object sender, ChannelEventArg e)
        {
            _fader[(byte) e.Channel] = e.FaderValue;
            FaderLevelChange?.Invoke(this, e);
        }

        /// <summary>
        /// A trim value arrives in two 7-bit parts. A message with Pressed false stores the low
        /// seven bits and resets the high part. A later message with Pressed true places its seven
        /// bits above them and raises the combined value: low part 5 then high part 3 give 5 | (3
        /// &lt;&lt; 7) = 389. The low part must come first, since the high-part message reuses
        /// whatever low bits are already stored.
        /// </summary>
        public void OnDeviceTrimUpdated(object sender, ChannelEventArg e)
        {
            if (e.Pressed)
            {
                var coarse = (ushort)(e.FaderValue & 0x007f);
                _trim[(byte)e.Channel] = (ushort)((_trim[(byte)e.Channel] & 0x007f) | (coarse << 7));
                TrimLevelChange?.Invoke(this, new ChannelEventArg(e.Channel, e.SignalType, e.Pressed, e.MidiChannel, _trim[(byte)e.Channel], false, false));
            }
            else
            {
                // No event is raised here; TrimLevelChange fires only once the high part completes
                // the value.
                _trim[(byte)e.Channel] = (ushort)(e.FaderValue & 0x007f);
            }
        }

        public void OnDevicePanUpdated(object sender, ChannelEventArg e)
        {
            _pan[(byte)e.Channel] = e.FaderValue;
            PanChange?.Invoke(this, e);
        }

        /// <summary>
        /// The link type is stored in LinkedStateManager before LinkTypeChange fires, so a listener
        /// that calls GetLinkType sees the new value.
        /// </summary>
        public void OnLinkTypeChange(object sender, LinkTypeEventArgs e)
        {
            SetLinkType(e.Channel, e.LinkType);
            LinkTypeChange?.Invoke(this, e);
        }

        /// <summary>
        /// Storing non-null values here replaces the 120 and 760 fallbacks used by GetTrimMin and
        /// GetTrimMax.
        /// </summary>
        public void TrimRangeChange(object sender, TrimRangeEventArgs e)
        {
            _trimMin[(byte)e.Channel] = e.Min;
            _trimMax[(byte)e.Channel] = e.Max;

            TrimRangeChanged?.Invoke(this, e);
        }

        private void OnLimiterChange(object sender, ChannelEventArg e)
        {
            _limiter[(byte)e.Channel] = e.Pressed;
            LimiterChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed));
        }

        private void OnPhaseChange(object sender, ChannelEventArg e)
        {
            _phase[(byte)e.Channel] = e.Pressed;
            PhaseChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed));
        }

        private void OnDelayChange(object sender, ChannelEventArg e)
        {
            _delay[(byte)e.Channel] = e.Value;
            DelayChange?.Invoke(this, new ChannelSettingsUpdateArg<uint>(e.Channel, e.SignalType, e.Value));
        }

        private void OnISOChange(object sender, ChannelEventArg e)
        {
            _isoPre[(byte)e.Channel] = e.Pressed;
            ISOChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed));
        }

        private void OnLowcutEnableChange(object sender, ChannelEventArg e)
        {
            _lowcutEnable[(byte)e.Channel] = e.Pressed;
            LowcutEnableChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed));
        }

        private void OnLowcutFrequencyChange(object sender, ChannelEventArg e)
        {
            _lowcutFrequency[(byte)e.Channel] = e.Value;
            LowcutFrequencyChange?.Invoke(this, new ChannelSettingsUpdateArg<uint>(e.Channel, e.SignalType, e.Value));
        }

        /// <summary>
        /// The raw value is cast through int to InputSource; a number with no named member is kept
        /// as that number.
        /// </summary>
        private void OnSourceChange(object sender, ChannelEventArg e)
        {
            _source[(byte)e.Channel] = (InputSource)(int)e.Value;
            SourceChange?.Invoke(this, new ChannelSettingsUpdateArg<InputSource>(e.Channel, e.SignalType, (InputSource)(int)e.Value));
        }

        private void OnPhantomChange(object sender, ChannelEventArg e)
        {
            _phantom[(byte)e.Channel] = e.Pressed;
            PhantomChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed));
        }

        /// <summary>
        /// Rebuilds a flat index from two parts: the low three bits of the command, which give the
        /// position within a bank of eight, plus eight times the channel number from the message.
        /// For example, low bits 3 on channel 2 give 3 + 16 = 19.
        /// MidiBankHelper.FromMidiBankChannel_unknown then turns that index into the channel and
        /// its signal type.
        /// </summary>
        private EightSeriesSignals GetChannel(MCUCommands command, int channel, out SignalType signalType)
        {
            return MidiBankHelper.FromMidiBankChannel_unknown((EightSeriesSignals)((((byte)command) & (byte)(0x07)) + 8 * channel), out signalType);
        }

        /// <summary>
        /// Only NotConnected and NoMidiConnections reset the cache; other statuses leave it
        /// unchanged.
        /// </summary>
        private void OnConnectionStatusUpdated(object sender, ConnectStatusArgs e)
        {
            if (e.Status == ConnectionStatus.NotConnected || e.Status == ConnectionStatus.NoMidiConnections)
            {
                SetToDefaults();
            }
        }

        /// <summary>
        /// Clears trim, pan, fader, trim range, link type, arm, mute, solo and on/off. The limiter,
        /// phase, delay, low cut, source, phantom and ISO values keep their last contents.
        /// </summary>
        private void SetToDefaults()
        {
            var arrLength = 66;

            Array.Clear(_trim, 0, arrLength);
            Array.Clear(_pan, 0, arrLength);
            Array.Clear(_fader, 0, arrLength);
            Array.Clear(_trimMax, 0, arrLength);
            Array.Clear(_trimMin, 0, arrLength);
            LinkedStateManager.LinkedChannels = new LinkType[arrLength];
            Array.Clear(_armed, 0, arrLength);
            Array.Clear(_mute, 0, arrLength);
            Array.Clear(_solo, 0, arrLength);
            Array.Clear(_onOff, 0, arrLength);

            // Enum.GetValues returns members sorted by value, and the loop stops at NumChannels,
            // so only members ordered before it get reset events. A single shared args object
            // carrying false and Reusable_asActual goes to all four events.
            foreach (EightSeriesSignals c in Enum.GetValues(typeof(EightSeriesSignals)))
            {
                if (c == EightSeriesSignals.NumChannels)
                {
                    break;
                }

                var myArgs = new ChannelSettingsUpdateArg<bool>(c, SignalType.Reusable_asActual, false);
                ArmStatusChange?.Invoke(this, myArgs);
                MuteStatusChange?.Invoke(this, myArgs);
                SoloStatusChange?.Invoke(this, myArgs);
                OnOffStatusChange?.Invoke(this, myArgs);
            }
        }

        public void HandleMute(MidiNoteOnArgs args)
        {
            EightSeriesSignals params_chan;
            SignalType params_signalType;

            params_chan = GetChannel(args.Command, args.Channel, out params_signalType);

            _mute[(byte)params_chan] = args.Pressed;

            MuteStatusChange(this, new ChannelSettingsUpdateArg<bool>(params_chan, params_signalType, args.Pressed));
        }

        /// <summary>
        /// The signal type is chosen by index: a channel byte below 32, such as 5, is tagged
        /// Channel_asActual, and one of 32 or more, such as 40, is tagged BusOrOutput_asActual.
        /// OnChannelPowerChange and OnArmChange below use the same split.
        /// </summary>
        private void OnMuteChange(object sender, ChannelEventArg e)
        {
            var channel = e.Channel;
            _mute[(byte)channel] = e.Pressed;
            var signalType = (byte)channel < 32 ? SignalType.Channel_asActual : SignalType.BusOrOutput_asActual;
            MuteStatusChange(this, new ChannelSettingsUpdateArg<bool>(channel, signalType, e.Pressed));
        }

        private void OnChannelPowerChange(object sender, ChannelEventArg e)
        {
            var channel = e.Channel;
            _onOff[(byte)channel] = e.Pressed;
            var signalType = (byte)channel < 32 ? SignalType.Channel_asActual : SignalType.BusOrOutput_asActual;
            OnOffStatusChange(this, new ChannelSettingsUpdateArg<bool>(channel, signalType, e.Pressed));
        }

        private void OnArmChange(object sender, ChannelEventArg e)
        {
            var channel = e.Channel;
            _armed[(byte)channel] = e.Pressed;
            var signalType = (byte)channel < 32 ? SignalType.Channel_asActual : SignalType.BusOrOutput_asActual;
            ArmStatusChange(this, new ChannelSettingsUpdateArg<bool>(channel, signalType, e.Pressed));
        }

        /// <summary>
        /// In the Outputs meter group, only decoded indices 0 and 1 are used; they become BusL and
        /// BusR. Any other index returns before any state change or event. The arm state is written
        /// through LinkedStateManager.Instance, and this method leaves _armed untouched.
        /// </summary>
        public void HandleArm(MidiNoteOnArgs args)
        {
            EightSeriesSignals params_chan;
            SignalType params_signalType;

            if (MidiBankHelper.MeterGroup == TelneMex.MeterGroup.Outputs)
            {
                params_chan = (EightSeriesSignals)((((byte)args.Command) & (byte)(0x07)) + 8 * args.Channel);

                switch ((byte)params_chan)
                {
                    case 0:
                        params_chan = EightSeriesSignals.BusL;
                        break;
                    case 1:
                        params_chan = EightSeriesSignals.BusR;
                        break;
                    default:
                        return;
                }

                params_signalType = SignalType.BusOrOutput_asActual;

                Utilities.LinkedStateManager.Instance.BusesViewModel.SetBusArmed(params_chan, args.Pressed);
            }
            else
            {
                params_chan = GetChannel(args.Command, args.Channel, out params_signalType);

                Utilities.LinkedStateManager.Instance.SetArmed(params_chan, args.Pressed);
            }

            ArmStatusChange(this, new ChannelSettingsUpdateArg<bool>(params_chan, params_signalType, args.Pressed));
        }

        public void HandleSolo(MidiNoteOnArgs args)
        {
            EightSeriesSignals params_chan;
            SignalType params_signalType;

            params_chan = GetChannel(args.Command, args.Channel, out params_signalType);

            SetSolo(params_chan, args.Pressed);

            SoloStatusChange(this, new ChannelSettingsUpdateArg<bool>(params_chan, params_signalType, args.Pressed));
        }

        public void HandleOnOff(MidiNoteOnArgs args)
        {
            EightSeriesSignals params_chan;
            SignalType params_signalType;

            params_chan = GetChannel(args.Command, args.Channel, out params_signalType);

            _onOff[(byte)params_chan] = args.Pressed;

            OnOffStatusChange(this, new ChannelSettingsUpdateArg<bool>(params_chan, params_signalType, args.Pressed));
        }

        /// <summary>
        /// Only forwards the request to the device; _solo changes only through SetSolo, called from
        /// HandleSolo.
        /// </summary>
        public void SoloStatusChangeRequest(object sender, ChannelEventArg chan)
        {
            _midiComm.OnSoloUpdate((byte)chan.Channel, chan.SignalType, chan.Pressed, chan.MidiChannel);
        }

        /// <summary>
        /// IsOutput decides which of the two MidiController link calls receives the request.
        /// </summary>
        public void LinkStatusChangeRequest(object sender, ChannelEventArg chan)
        {
            if (chan.IsOutput)
            {
                _midiComm.OnLinkUpdate_output((byte)chan.Channel, chan.SignalType, chan.Pressed, chan.MidiChannel);
            }
            else
            {
                _midiComm.OnLinkUpdate_bus((byte)chan.Channel, chan.SignalType, chan.Pressed, chan.MidiChannel);
            }
        }

        public void LinkTypeStatusChangeRequest(object sender, LinkTypeEventArgs chan)
        {
            _midiComm.OnLinkTypeChange(chan.Channel, chan.SignalType, chan.LinkType);
        }

        /// <summary>
        /// A channel for which IsLinkedAndEven_unknown is true is skipped, and nothing is sent;
        /// every other channel is forwarded. MuteStatusChangeRequest applies the same check.
        /// </summary>
        public void ArmStatusChangeRequest(object sender, ChannelEventArg chan)
        {
            var isLinkedAndEven = LinkedStateManager.IsLinkedAndEven_unknown(chan.Channel);
            if (!isLinkedAndEven)
            {
                _midiComm.OnArmUpdate((byte)chan.Channel, chan.SignalType, chan.Pressed, chan.MidiChannel);
            }
        }

        public void MuteStatusChangeRequest(object sender, ChannelEventArg chan)
        {
            var isLinkedAndEven = LinkedStateManager.IsLinkedAndEven_unknown(chan.Channel);
            if (!isLinkedAndEven)
            {
                _midiComm.OnMuteUpdate((byte)chan.Channel, chan.SignalType, chan.Pressed, chan.MidiChannel);
            }
        }

        /// <summary>
        /// The device is updated first. Then, if IsLinkedAndOdd_unknown holds, the same value is
        /// applied locally to the channel whose byte is one higher, through OnDeviceFaderUpdated.
        /// That call writes the partner's _fader slot and raises FaderLevelChange for it.
        /// </summary>
        public void FaderLevelChangeRequest(object sender, ChannelEventArg chan)
        {
            _midiComm.SetFaderValue((byte)chan.Channel, chan.SignalType, chan.FaderValue);
            var isLinkedAndOdd = LinkedStateManager.Instance.IsLinkedAndOdd_unknown(chan.Channel);
            if (isLinkedAndOdd)
            {
                var faderVal = chan.FaderValue;
                var actualSlaveChannel = (EightSeriesSignals)((byte)chan.Channel + 1);
                OnDeviceFaderUpdated(this, new ChannelEventArg(actualSlaveChannel, chan.SignalType, chan.Pressed, chan.MidiChannel, faderVal, chan.IsOutput, isLocalUpdate: true));
            }
        }

        public void DelayTimeChangeRequest(object sender, ChannelEventArg chan)
        {
            _midiComm.SetDelayValue((byte)chan.Channel, chan.SignalType, chan.Value);
        }

        /// <summary>
        /// Uses the same mirroring as FaderLevelChangeRequest but checks IsLinkedAndOdd_ch. The
        /// partner receives only a TrimLevelChange event; its _trim slot is not written here.
        /// </summary>
        public void TrimLevelChangeRequest(object sender, ChannelEventArg chan)
        {
            _midiComm.SetTrimValue((byte)chan.Channel, chan.SignalType, chan.FaderValue);
            var isLinkedAndOdd = LinkedStateManager.Instance.IsLinkedAndOdd_ch(chan.Channel);
            if(isLinkedAndOdd)
            {
                var faderVal = chan.FaderValue;
                var actualSlaveChannel = (EightSeriesSignals)((byte)chan.Channel + 1);
                TrimLevelChange?.Invoke(this, new ChannelEventArg(actualSlaveChannel, chan.SignalType, chan.Pressed, chan.MidiChannel, faderVal, false, isLocalUpdate: true));
            }
        }

        /// <summary>
        /// Only forwards the request; _pan is written only by OnDevicePanUpdated.
        /// </summary>
        public void PanLevelChangeRequest(object sender, ChannelEventArg chan)
        {
            _midiComm.SetPanValue((byte)chan.Channel, chan.SignalType, chan.FaderValue);
        }
    }
}
