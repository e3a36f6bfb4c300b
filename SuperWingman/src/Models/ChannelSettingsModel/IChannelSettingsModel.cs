/*
 * Defines every input source a channel can use, and the contract for the model that holds
 * per-channel mixer state. The model reports each change through its own event, with
 * ChannelSettingsUpdateArg<T> for typed values and ChannelEventArg or dedicated argument types for
 * the rest. UI change requests come in through methods with the (sender, args) event-handler
 * signature, so each can be attached straight to a matching view event with +=. Current values are
 * read back through synchronous getters keyed by EightSeriesSignals.
 */
using System;
using Xamarin.Forms;

using SuperWingman.ViewModels;
using SuperWingman.Views;

namespace SuperWingman.Models.ChannelSettingsModel {
    /// <summary>
    /// Selectable channel inputs in a fixed order; the values count up from None = 0, so Mic1 is 1,
    /// Line1 is 17, Dante1 is 43 and DX16_16 is 118.
    /// </summary>
    public enum InputSource {
        None,
        Mic1,
        Mic2,
        Mic3,
        Mic4,
        Mic5,
        Mic6,
        Mic7,
        Mic8,
        Mic9,
        Mic10,
        Mic11,
        Mic12,
        Mic13,
        Mic14,
        Mic15,
        Mic16,
        Line1,
        Line2,
        Line3,
        Line4,
        Line5,
        Line6,
        Line7,
        Line8,
        Line9,
        Line10,
        Line11,
        Line12,
        Line13,
        Line14,
        Line15,
        Line16,
        AES3_1,
        AES3_2,
        AES3_5,
        AES3_6,
        AES42_1,
        AES42_2,
        AES42_5,
        AES42_6,
        USB1,
        USB2,
        Dante1,
        Dante2,
        Dante3,
        Dante4,
        Dante5,
        Dante6,
        Dante7,
        Dante8,
        Dante9,
        Dante10,
        Dante11,
        Dante12,
        Dante13,
        Dante14,
        Dante15,
        Dante16,
        Dante17,
        Dante18,
        Dante19,
        Dante20,
        Dante21,
        Dante22,
        Dante23,
        Dante24,
        Dante25,
        Dante26,
        Dante27,
        Dante28,
        Dante29,
        Dante30,
        Dante31,
        Dante32,
        Return1,
        Return2,
        Return3,
        Return4,
        Return5,
        Return6,
        XLAES1,
        XLAES2,
        XLAES3,
        XLAES4,
        XLAES5,
        XLAES6,
        XLAES7,
        XLAES8,
        SL6_1,
        SL6_2,
        SL6_3,
        SL6_4,
        SL6_5,
        SL6_6,
        SL2_1,
        SL2_2,
        SL2_3,
        SL2_4,
        SL2_5,
        SL2_6,
        SL2_7,
        SL2_8,
        DX16_1,
        DX16_2,
        DX16_3,
        DX16_4,
        DX16_5,
        DX16_6,
        DX16_7,
        DX16_8,
        DX16_9,
        DX16_10,
        DX16_11,
        DX16_12,
        DX16_13,
        DX16_14,
        DX16_15,
        DX16_16,
        /// <summary>
        /// Sentinel after the last source, equal to 119, the number of entries before it including
        /// None; it must stay last for that count to hold when sources are added.
        /// </summary>
        NUM_INPUT_SOURCES
    }


    public interface IChannelSettingsModel {
        /// <summary>
        /// T in ChannelSettingsUpdateArg&lt;T&gt; matches the setting: bool for switches such as
        /// on/off, solo, mute, phase, limiter, ISO, lowcut enable and phantom, and uint for delay
        /// and lowcut frequency.
        /// </summary>
        event EventHandler<ChannelSettingsUpdateArg<bool>> OnOffStatusChange;
        event EventHandler<ChannelSettingsUpdateArg<bool>> SoloStatusChange;

        /// <summary>
        /// Link state is reported in two parts: the link mode through LinkTypeChange and the link
        /// itself through LinkChange.
        /// </summary>
        event EventHandler<LinkTypeEventArgs> LinkTypeChange;
        event EventHandler<ChannelEventArg> LinkChange;
        event EventHandler<ChannelSettingsUpdateArg<bool>> ArmStatusChange;
        event EventHandler<ChannelSettingsUpdateArg<bool>> MuteStatusChange;
        /// <summary>
        /// Fader, pan and trim level changes use plain ChannelEventArg rather than a typed update,
        /// and trim range changes have an event of their own.
        /// </summary>
        event EventHandler<ChannelEventArg> FaderLevelChange;
        event EventHandler<ChannelEventArg> PanChange;
        event EventHandler<ChannelEventArg> TrimLevelChange;
        event EventHandler<TrimRangeEventArgs> TrimRangeChanged;
        event EventHandler<ChannelSettingsUpdateArg<bool>> PhaseChange;
        event EventHandler<ChannelSettingsUpdateArg<bool>> LimiterChange;

        event EventHandler<ChannelSettingsUpdateArg<uint>> DelayChange;
        event EventHandler<ChannelSettingsUpdateArg<bool>> ISOChange;
        event EventHandler<ChannelSettingsUpdateArg<bool>> LowcutEnableChange;
        event EventHandler<ChannelSettingsUpdateArg<uint>> LowcutFrequencyChange;
        /// <summary>
        /// The source change carries an InputSource value, not a number.
        /// </summary>
        event EventHandler<ChannelSettingsUpdateArg<InputSource>> SourceChange;
        event EventHandler<ChannelSettingsUpdateArg<bool>> PhantomChange;

        /// <summary>
        /// Only solo, arm, link, link type, mute, fader, delay, trim and pan can be requested here;
        /// on/off, limiter, phase, lowcut, source, phantom and ISO have getters and change events
        /// but no request method.
        /// </summary>
        void SoloStatusChangeRequest(object sender, ChannelEventArg chan);
        void ArmStatusChangeRequest(object sender, ChannelEventArg chan);
        void LinkStatusChangeRequest(object sender, ChannelEventArg chan);
        void LinkTypeStatusChangeRequest(object sender, LinkTypeEventArgs chan);

        void MuteStatusChangeRequest(object sender, ChannelEventArg chan);
        void FaderLevelChangeRequest(object sender, ChannelEventArg chan);
        void DelayTimeChangeRequest(object sender, ChannelEventArg chan);
        void TrimLevelChangeRequest(object sender, ChannelEventArg chan);
        void PanLevelChangeRequest(object sender, ChannelEventArg chan);

        /// <summary>
        /// Trim, fader and pan come back as ushort, while trim limits come back as int.
        /// </summary>
        ushort GetTrim(EightSeriesSignals chan);
        ushort GetFader(EightSeriesSignals chan);
        ushort GetPan(EightSeriesSignals chan);
        int GetTrimMin(EightSeriesSignals chan);
        int GetTrimMax(EightSeriesSignals chan);

        LinkType GetLinkType(EightSeriesSignals chan);
        /// <summary>
        /// SetLinkType, SetSolo and SetArmed take a channel and a value directly, rather than the
        /// (sender, args) form used by the request handlers.
        /// </summary>
        void SetLinkType(EightSeriesSignals ch, LinkType val);

        bool GetArmed(EightSeriesSignals chan);
        bool GetMute(EightSeriesSignals chan);
        bool GetSolo(EightSeriesSignals chan);
        bool GetOnOff(EightSeriesSignals chan);
        bool GetLimiter(EightSeriesSignals actualChannel);
        uint GetDelay(EightSeriesSignals actualChannel);
        bool GetPhase(EightSeriesSignals actualChannel);
        bool GetLowcutEnable(EightSeriesSignals actualChannel);
        uint GetLowcutFrequency(EightSeriesSignals actualChannel);
        InputSource GetSource(EightSeriesSignals actualChannel);
        bool GetPhantom(EightSeriesSignals actualChannel);
        bool GetISO(EightSeriesSignals actualChannel);
        void SetSolo(EightSeriesSignals chan, bool val);
        void SetArmed(EightSeriesSignals chan, bool val);

        /// <summary>
        /// Global auto-AFL and auto-PFL switches, the only properties in this interface that have
        /// setters.
        /// </summary>
        bool AutoAFLBus { get; set; }
        bool AutoPFLChannel { get; set; }
    }
}
