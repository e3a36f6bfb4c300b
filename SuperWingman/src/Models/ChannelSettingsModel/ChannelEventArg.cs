/*
 * Event data for channel signals. ChannelEventArg holds either a button or fader reading or a
 * single raw value, depending on which constructor built it. ChannelSettingsUpdateArg<T> carries
 * one typed setting value for a channel and signal type.
 */
using SuperWingman.MidiCommunication;
using System;

namespace SuperWingman.Models.ChannelSettingsModel
{
    public class ChannelEventArg : EventArgs
    {
        #region Constructors
        public ChannelEventArg(EightSeriesSignals chan, SignalType signalType, bool pressed, byte midiChannel = 0, UInt16 faderValue = 0, bool isOutput = false, bool isLocalUpdate = false)
        {
            Channel = chan;
            SignalType = signalType;
            Pressed = pressed;
            MidiChannel = midiChannel;
            FaderValue = faderValue;
            IsOutput = isOutput;
            IsLocalUpdate = isLocalUpdate;
        }

        /// <summary>
        /// Only Channel, SignalType and Value are set here. Pressed, IsOutput and IsLocalUpdate
        /// stay false, and MidiChannel and FaderValue stay 0.
        /// </summary>
        public ChannelEventArg(EightSeriesSignals channel, SignalType signalType, UInt32 value)
        {
            Channel = channel;
            SignalType = signalType;
            Value = value;
        }
        #endregion
        #region Public Interface
        /// <summary>
        /// This is the only settable property here, so a handler can retag the signal type after
        /// construction.
        /// </summary>
        public SignalType SignalType { get; set; }
        public EightSeriesSignals Channel { get; }
        public bool IsOutput { get; }
        public bool Pressed { get; }
        public Byte MidiChannel { get; }
        public UInt16 FaderValue { get; }
        public UInt32 Value { get; }
        public bool IsLocalUpdate { get; }
        #endregion
    }

    public class ChannelSettingsUpdateArg<T> : EventArgs
    {
        #region Constructors
        /// <summary>
        /// IsOutput stays false with this constructor; use the four-argument overload to mark an
        /// output.
        /// </summary>
        public ChannelSettingsUpdateArg(EightSeriesSignals chan, SignalType signalType, T value)
        {
            Channel = chan;
            SignalType = signalType;
            Value = value;
        }

        public ChannelSettingsUpdateArg(EightSeriesSignals chan, SignalType signalType, T value, bool isOut)
        {
            Channel = chan;
            SignalType = signalType;
            Value = value;
            IsOutput = isOut;
        }

        #endregion
        #region Public Interface
        public SignalType SignalType { get; }
        public EightSeriesSignals Channel { get; }
        public Boolean IsOutput { get; }
        public T Value { get; }
        #endregion
    }
}
