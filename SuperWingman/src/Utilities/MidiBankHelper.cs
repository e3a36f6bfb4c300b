/*
 * Keeps one shared, static view state (mixer model, bank, meter group, bus/output mode) and uses
 * it to translate signal numbers between absolute channel, bus and output identities and positions
 * relative to the current bank. UpdateState turns the displayed tab into a bank and meter group.
 * The From… and To… methods then read that state to shift channel numbers or to look bus and
 * output signals up in per-model tables. Assignments through the MeterGroup, Bank and BusesOrOuts
 * setters are dropped while IsLoadingInBackground is true, so UpdateConnectionStatus(Connected) or
 * SetBackgroundLoading(false) has to run before UpdateState can take effect. The EnsureChannel
 * methods pick a conversion from a SignalType tag.
 */
using SuperWingman.Models;
using Xamarin.Forms.Internals;
using SuperWingman.Models.ChannelSettingsModel;
using static SuperWingman.Models.EightSeriesSignals;
using Model = SuperWingman.Models.Connection.ModelID;
using static SuperWingman.MidiCommunication.TelneMex;
using static SuperWingman.Views.Tabs;
using static SuperWingman.Views.Buses.BusesViewType;
using Bank = SuperWingman.Models.ChannelSettingsModel.EightSeriesChannelBanks;
using static SuperWingman.App;

namespace SuperWingman.Utilities
{
    /// <summary>
    /// Every member is static, so the whole app shares a single bank context, and every conversion
    /// result depends on the last UpdateState call that was allowed through.
    /// </summary>
    public class MidiBankHelper
    {
        private static bool _verboseLogging = false;
        private static bool _verboseLogging_state = false;

        /// <summary>
        /// Starts true, so assignments to the three gated setters are dropped until a Connected
        /// status arrives or SetBackgroundLoading(false) is called.
        /// </summary>
        public static bool IsLoadingInBackground { get; private set; } = true;

        public static bool SingleViewMode { get; set; }

        /// <summary>
        /// Chooses the offset table in both channel directions; ToMidiBankChannel_ch reads only
        /// this value and ignores Bank.
        /// </summary>
        static MeterGroup _meterGroup;
        public static MeterGroup MeterGroup
        {
            get => _meterGroup;
            set
            {
                if (IsLoadingInBackground)
                {
                    return;
                }
                _meterGroup = value;
            }
        }

        public static bool MeterGroupValid { get; set; } = true;

        private static Bank _bank;
        /// <summary>
        /// Gated like MeterGroup; while loading in the background a write leaves the previous bank
        /// in place without any error.
        /// </summary>
        public static Bank Bank
        {
            get => _bank;
            set
            {
                if (IsLoadingInBackground)
                {
                    return;
                }
                _bank = value;
            }
        }
        /// <summary>
        /// None means channel mode; Bus or Output sends the _raw and _unknown conversions through
        /// the bus and output tables instead of the channel offsets.
        /// </summary>
        static Views.Buses.BusesViewType _busesOrOuts;
        public static Views.Buses.BusesViewType BusesOrOuts
        {
            get => _busesOrOuts;
            set
            {
                if (IsLoadingInBackground)
                {
                    return;
                }
                _busesOrOuts = value;
            }
        }
        /// <summary>
        /// Writes the backing field directly, so it works even while IsLoadingInBackground is true,
        /// unlike the BusesOrOuts setter.
        /// </summary>
        public static void ForceBusesOrOuts(Views.Buses.BusesViewType busesOrOuts)
        {
            _busesOrOuts = busesOrOuts;
        }

        /// <summary>
        /// Not gated, so UpdateState records the model even while loading; only the _833 value
        /// changes the bus and output mapping tables.
        /// </summary>
        public static Model Model { get; set; }

        /// <summary>
        /// Bank goes through its gated setter but _busesOrOuts is written directly, so during
        /// background loading the view type is reset to None while the bank keeps its old value.
        /// </summary>
        public static void ClearState()
        {
            Bank = Bank._1;
            _busesOrOuts = Views.Buses.BusesViewType.None;
            SingleViewMode = false;
        }

        /// <summary>
        /// Sets Model first, then the bank context for the tab. Tabs without a case leave Bank,
        /// MeterGroup and BusesOrOuts unchanged.
        /// </summary>
        public static void UpdateState(Views.Tabs _currentContentDisplayed, Model model)
        {
            switch (model)
            {
                // Any model other than _833 or _888 is stored as Scorpio.
                case Model._833: Model = Model._833; break;
                case Model._888: Model = Model._888; break;
                default: Model = Model.Scorpio; break;
            }

            // Every channel tab sets BusesOrOuts to None, so later _unknown conversions use
            // channel offsets; only the Outputs and Buses tabs switch to the lookup tables.
            switch (_currentContentDisplayed)
            {
                case _1_8:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank._1;
                    MeterGroup = MeterGroup.Chan1_8;
                    break;
                case _5_12:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank.Plugin833;
                    MeterGroup = MeterGroup.Chan5_12;
                    break;
                case _9_16:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank._2;
                    MeterGroup = MeterGroup.Chan9_16;
                    break;
                case _13_20:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank.Plugin888;
                    MeterGroup = MeterGroup.Chan13_20;
                    break;
                case _17_24:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank._3;
                    MeterGroup = MeterGroup.Chan17_24;
                    break;
                case _25_32:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank._4;
                    MeterGroup = MeterGroup.Chan25_32;
                    break;
                // Bank _1 with Chan1_16 makes FromMidiBankChannel_ch return channels unchanged,
                // while _17_32 (Bank _2, Chan17_32) adds 16: position 3 becomes 19.
                case _1_16:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank._1;
                    MeterGroup = MeterGroup.Chan1_16;
                    break;
                case _17_32:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank._2;
                    MeterGroup = MeterGroup.Chan17_32;
                    break;
                // Bank Plugin888 has no case of its own in FromMidiBankChannel_ch, so this tab's
                // offset of +4 comes from the Chan5_20 meter group.
                case _5_20:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank.Plugin888;
                    MeterGroup = MeterGroup.Chan5_20;
                    break;
                case _1_32:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank._1;
                    MeterGroup = MeterGroup.Chan1_32;
                    break;
                case Returns:
                    BusesOrOuts = Views.Buses.BusesViewType.None;
                    Bank = Bank._1;
                    MeterGroup = MeterGroup.Returns;
                    break;
                case Outputs:
                    BusesOrOuts = Views.Buses.BusesViewType.Output;
                    Bank = Bank._1;
                    // The 833 shares one meter group for buses and outputs, matching its single
                    // combined table in the bus and output conversions.
                    MeterGroup = model == Model._833
                        ? MeterGroup.BusesOutputs833 : MeterGroup.Outputs;
                    break;
                case Views.Tabs.Buses:
                    BusesOrOuts = Views.Buses.BusesViewType.Bus;
                    Bank = Bank._1;
                    MeterGroup = model == Model._833
                        ? MeterGroup.BusesOutputs833 : MeterGroup.Buses;
                    break;
            }
        }

        /// <summary>
        /// Turning loading off does not replay assignments dropped earlier; UpdateState has to run
        /// again afterwards.
        /// </summary>
        public static void SetBackgroundLoading(bool val) => IsLoadingInBackground = val;
        /// <summary>
        /// Any status other than Connected turns background loading back on and freezes the gated
        /// state.
        /// </summary>
        public static void UpdateConnectionStatus(MidiCommunication.ConnectionStatus newStatus)
        {
            if (newStatus == MidiCommunication.ConnectionStatus.Connected)
            {
                SetBackgroundLoading(false);
            }
            else
            {
                SetBackgroundLoading(true);
            }
        }

        /// <summary>
        /// Both assignments go through gated setters and have no effect while loading; only
        /// SingleViewMode is always reset.
        /// </summary>
        public static void InitForChMode()
        {
            Bank = Bank._1;
            BusesOrOuts = Views.Buses.BusesViewType.None;
            SingleViewMode = false;
        }

        /// <summary>
        /// Unlike ClearState, this sets the view type through the gated setter, so it does nothing
        /// before a connection is reported.
        /// </summary>
        public static void InitForBusMode ()
        {
            Bank = Bank._1;
            BusesOrOuts = Views.Buses.BusesViewType.Bus;
            SingleViewMode = false;
        }

        #region from
        /// <summary>
        /// Turns a bank-relative channel into an absolute one by adding an offset. For the 16-wide
        /// groups only Bank decides the offset; otherwise Bank is checked first and the meter group
        /// is used only for Bank _1, Plugin888 and other banks without a case.
        /// </summary>
        public static EightSeriesSignals FromMidiBankChannel_ch(EightSeriesSignals channel)
        {
            // In the 16-channel layouts, Bank _2 adds 16 and every other bank, including the
            // plugin banks, leaves the value alone.
            if (MeterGroup == MeterGroup.Chan1_16 || MeterGroup == MeterGroup.Chan17_32)
            {
                switch (Bank)
                {
                    case Bank._1:
                        return channel;
                    case Bank._2:
                        return channel + 16; // assume each bank contains 16 channels
                    default:
                        return channel;
                }
            }

            // Bank beats meter group here: Bank _2 always adds 8, even if MeterGroup says
            // Chan13_20.
            switch (Bank)
            {
                case Bank._2:
                    return channel + 8;
                case Bank._3:
                    return channel + 16;
                case Bank._4:
                    return channel + 24;
                // Plugin833 is the 5–12 tab. Positions below 4 move up 8 and the rest stay put: 2
                // becomes 10, 5 stays 5. ToMidiBankChannel_ch's fallback turns 10 back into 2, so
                // the pair round-trips.
                case Bank.Plugin833:
                    if ((byte)channel < 4)
                    {
                        return channel + 8;
                    }
                    return channel;
                // Reached for Bank _1, Plugin888 and any other unlisted bank; Chan13_20 adds 12
                // (position 1 becomes 13) and groups such as Chan1_32 or Returns pass through.
                default:
                    switch (MeterGroup)
                    {
                        case MeterGroup.Chan1_8:
                            return channel;
                        case MeterGroup.Chan9_16:
                            return channel + 8;
                        case MeterGroup.Chan17_24:
                            return channel + 16;
                        case MeterGroup.Chan25_32:
                            return channel + 24;
                        case MeterGroup.Chan1_16:
                            return channel;
                        case MeterGroup.Chan17_32:
                            return channel + 16;
                        case MeterGroup.Chan13_20:
                            return channel + 12;
                        case MeterGroup.Chan5_20:
                            return channel + 4;
                        default:
                            return channel;
                    }
            }
        }

        /// <summary>
        /// The inverse of FromMidiBankChannel_ch, driven only by MeterGroup. Subtracting from a
        /// value already smaller than the offset is not guarded, so the caller must pass a channel
        /// that lies inside the current group.
        /// </summary>
        public static EightSeriesSignals ToMidiBankChannel_ch(EightSeriesSignals channel)
        {
            switch (MeterGroup)
            {
                case MeterGroup.Chan1_8:
                    return channel;
                case MeterGroup.Chan9_16:
                    return channel - 8;
                case MeterGroup.Chan17_24:
                    return channel - 16;
                case MeterGroup.Chan25_32:
                    return channel - 24;
                case MeterGroup.Chan1_16:
                    return channel;
                case MeterGroup.Chan17_32:
                    return channel - 16;
                case MeterGroup.Chan13_20:
                    return channel - 12;
                case MeterGroup.Chan5_20:
                    return channel - 4;
                // Used by groups with no fixed offset (Chan5_12, Chan1_32, Returns, bus and output
                // groups). It folds the value into an 8-channel window by taking off the largest
                // offset of 24, 16 or 8 that fits: 30 becomes 6 and 10 becomes 2; values of 32 and
                // above lose only 24.
                default:
                    if ((byte)channel >= 24)
                    {
                        return channel - 24;
                    }
                    else if ((byte)channel >= 16)
                    {
                        return channel - 16;
                    }
                    else if ((byte)channel >= 8)
                    {
                        return channel - 8;
                    }
                    else
                        return channel;
            }
        }

        /// <summary>
        /// Channels are left as they are in channel mode; only bus and output signals are
        /// translated to their table position.
        /// </summary>
        public static EightSeriesSignals ToMidiBankChannel_raw(EightSeriesSignals channel)
        {
            if (BusesOrOuts != Views.Buses.BusesViewType.None)
            {
                return ToMidiBankChannel_busesAndOutputs(channel);
            }
            else
                return channel;
        }

        /// <summary>
        /// Picks the conversion for a signal whose kind is known only from the current view: the
        /// table lookup in bus or output mode, channel offsets otherwise.
        /// </summary>
        public static EightSeriesSignals ToMidiBankChannel_unknown(EightSeriesSignals channel)
        {
            if (BusesOrOuts != Views.Buses.BusesViewType.None)
            {
                return ToMidiBankChannel_busesAndOutputs(channel); // becomes actual bus or output
            }

            return ToMidiBankChannel_ch(channel); // becomes actual ch
        }

        /// <summary>
        /// Reverse of ToMidiBankChannel_unknown with the same choice based on BusesOrOuts.
        /// </summary>
        public static EightSeriesSignals FromMidiBankChannel_unknown(EightSeriesSignals channel)
        {
            if (BusesOrOuts != Views.Buses.BusesViewType.None)
            {
                return FromMidiBankChannel_busesAndOutputs(channel);
            }
            return FromMidiBankChannel_ch(channel);
        }

        /// <summary>
        /// FromMidiBankChannel_raw = Converts the channel into the correct channel.
        /// </summary>
        /// <returns>The bank channel raw.</returns>
        /// <param name="channel">Channel.</param>
        public static EightSeriesSignals FromMidiBankChannel_raw(EightSeriesSignals channel)
        {
            if (BusesOrOuts != Views.Buses.BusesViewType.None)
            {
                return FromMidiBankChannel_busesAndOutputs(channel);
            }

            return channel;
        }

        /// <summary>
        /// A byte overload of the enum version; the value is cast to EightSeriesSignals only for
        /// the table lookup and cast back.
        /// </summary>
        public static byte FromMidiBankChannel_raw(byte channel)
        {
            if (BusesOrOuts != Views.Buses.BusesViewType.None)
            {
                return (byte)FromMidiBankChannel_busesAndOutputs((EightSeriesSignals)channel);
            }
            return channel;
        }

        /// <summary>
        /// Also reports through signalType which reading was applied, so callers can tag the result
        /// as an actual channel or an actual bus or output.
        /// </summary>
        public static EightSeriesSignals FromMidiBankChannel_unknown(EightSeriesSignals channel, out SignalType signalType)
        {
            if (BusesOrOuts != Views.Buses.BusesViewType.None)
            {
                signalType = SignalType.BusOrOutput_asActual;
                return FromMidiBankChannel_busesAndOutputs(channel);
            }
            signalType = SignalType.Channel_asActual;
            return FromMidiBankChannel_ch(channel);
        }

        /// <summary>
        /// A byte overload of ToMidiBankChannel_unknown that round-trips through the enum cast; it
        /// uses the same offsets and tables.
        /// </summary>
        public static byte ToMidiBankChannel_unknown(byte channel)
        {
            if (BusesOrOuts != Views.Buses.BusesViewType.None)
            {
                return (byte)ToMidiBankChannel_busesAndOutputs((EightSeriesSignals)channel);
            }

            return (byte)ToMidiBankChannel_ch((EightSeriesSignals)channel);
        }

        public static byte FromMidiBankChannel_unknown(byte channel)
        {
            if (BusesOrOuts != Views.Buses.BusesViewType.None)
            {
                return (byte)FromMidiBankChannel_busesAndOutputs((EightSeriesSignals)channel);
            }
            return (byte)FromMidiBankChannel_ch((EightSeriesSignals)channel);
        }

        #endregion from

        #region busesOrOuts Patch
        /// <summary>
        /// Takes the output/bus choice as an argument instead of reading BusesOrOuts. On the 833
        /// the flag is ignored, because one table covers buses 1–4, OutL/OutR and X1–X4.
        /// </summary>
        public static EightSeriesSignals FromMidiBankChannel_busesAndOutputs(EightSeriesSignals channel, bool isOutput)
        {
            // 833 layout: 1–4 Bus1–Bus4, 5–6 OutL/OutR, 7–10 X1–X4, 15–16 BusL/BusR; 11–14 have no
            // entry and fall through to HpL.
            if (Model == Model._833)
            {
                switch (channel)
                {
                    case _1: return Bus1;
                    case _2: return Bus2;
                    case _3: return Bus3;
                    case _4: return Bus4;
                    case _5: return OutL;
                    case _6: return OutR;
                    case _7: return X1;
                    case _8: return X2;
                    case _9: return X3;
                    case _10: return X4;
                    case _15: return BusL;
                    case _16: return BusR;
                }
            }
            else if (isOutput)
            {
                // Compares by numeric value through byte casts; positions 1–12 map to OutL, OutR
                // and X1–X10, and anything else reaches HpL.
                switch ((byte)channel)
                {
                    case (byte)_1: return OutL;
                    case (byte)_2: return OutR;
                    case (byte)_3: return X1;
                    case (byte)_4: return X2;
                    case (byte)_5: return X3;
                    case (byte)_6: return X4;
                    case (byte)_7: return X5;
                    case (byte)_8: return X6;
                    case (byte)_9: return X7;
                    case (byte)_10: return X8;
                    case (byte)_11: return X9;
                    case (byte)_12: return X10;
                }
            }
            else
            {
                switch (channel)
                {
                    case _1: return Bus1;
                    case _2: return Bus2;
                    case _3: return Bus3;
                    case _4: return Bus4;
                    case _5: return Bus5;
                    case _6: return Bus6;
                    case _7: return Bus7;
                    case _8: return Bus8;
                    case _9: return Bus9;
                    case _10: return Bus10;
                    case _15: return BusL;
                    case _16: return BusR;
                }
            }
            // HpL is the result for any position that has no table entry, so callers have to
            // handle it as an out-of-table marker.
            return HpL; // ideally shouldn't happen
        }

        /// <summary>
        /// The same tables as the overload above, except that on non-833 models the current
        /// BusesOrOuts chooses between the output and bus tables.
        /// </summary>
        public static EightSeriesSignals FromMidiBankChannel_busesAndOutputs(EightSeriesSignals channel)
        {
            if (Model == Model._833)
            {
                switch (channel)
                {
                    case _1: return Bus1;
                    case _2: return Bus2;
                    case _3: return Bus3;
                    case _4: return Bus4;
                    case _5: return OutL;
                    case _6: return OutR;
                    case _7: return X1;
                    case _8: return X2;
                    case _9: return X3;
                    case _10: return X4;
                    case _15: return BusL;
                    case _16: return BusR;
                }
            }
            else
            {
                // None uses the bus table, so EnsureChannel_isActual on a BusOrOutput_asMIDIBank
                // value in channel mode gives bus identities.
                switch (BusesOrOuts)
                {
                    // View type values other than Output, None and Bus return _1 instead of the
                    // HpL used for unmapped positions.
                    default: return _1; // ideally shouldn't happen
                    case Views.Buses.BusesViewType.Output:
                        switch (channel)
                        {
                            case _1: return OutL;
                            case _2: return OutR;
                            case _3: return X1;
                            case _4: return X2;
                            case _5: return X3;
                            case _6: return X4;
                            case _7: return X5;
                            case _8: return X6;
                            case _9: return X7;
                            case _10: return X8;
                            case _11: return X9;
                            case _12: return X10;
                        }
                        break;
                    case Views.Buses.BusesViewType.None:
                    case Views.Buses.BusesViewType.Bus:
                        switch (channel)
                        {
                            case _1: return Bus1;
                            case _2: return Bus2;
                            case _3: return Bus3;
                            case _4: return Bus4;
                            case _5: return Bus5;
                            case _6: return Bus6;
                            case _7: return Bus7;
                            case _8: return Bus8;
                            case _9: return Bus9;
                            case _10: return Bus10;
                            case _15: return BusL;
                            case _16: return BusR;
                        }
                        break;
                }
            }

            // Reached when the position has no entry in the selected table, for example 11 in bus
            // mode.
            return HpL;
        }

        /// <summary>
        /// The inverse table lookup: absolute bus or output signals become bank positions. Signals
        /// not found in the selected table return _1, so they cannot be told apart from a real
        /// position 1.
        /// </summary>
        public static EightSeriesSignals ToMidiBankChannel_busesAndOutputs(EightSeriesSignals channel)
        {
            if (Model == Model._833)
            {
                switch (channel)
                {
                    case Bus1: return _1;
                    case Bus2: return _2;
                    case Bus3: return _3;
                    case Bus4: return _4;
                    case OutL: return _5;
                    case OutR: return _6;
                    case X1: return _7;
                    case X2: return _8;
                    case X3: return _9;
                    case X4: return _10;
                    case BusL: return _15;
                    case BusR: return _16;
                }
            }
            else
            {
                // Unlike the From direction, this switch has no default, so unlisted view types
                // also end at _1.
                switch (BusesOrOuts)
                {
                    case Views.Buses.BusesViewType.Output:
                        switch (channel)
                        {
                            case OutL: return _1;
                            case OutR: return _2;
                            case X1: return _3;
                            case X2: return _4;
                            case X3: return _5;
                            case X4: return _6;
                            case X5: return _7;
                            case X6: return _8;
                            case X7: return _9;
                            case X8: return _10;
                            case X9: return _11;
                            case X10: return _12;
                            // BusL and BusR are accepted in output mode and mapped to 15 and 16,
                            // but the reverse output table has no entries for 15 and 16, so they
                            // come back as HpL.
                            case BusL: return _15;
                            case BusR: return _16;
                        }
                        break;
                    case Views.Buses.BusesViewType.None:
                    case Views.Buses.BusesViewType.Bus:
                        switch (channel)
                        {
                            case Bus1: return _1;
                            case Bus2: return _2;
                            case Bus3: return _3;
                            case Bus4: return _4;
                            case Bus5: return _5;
                            case Bus6: return _6;
                            case Bus7: return _7;
                            case Bus8: return _8;
                            case Bus9: return _9;
                            case Bus10: return _10;
                            case BusL: return _15;
                            case BusR: return _16;
                        }
                        break;
                }
            }
            return _1; // ideally shouldn't happen
        }

        #endregion busesOrOuts Patch

        /// <summary>
        /// True only for the three asMIDIBank tags; SignalIsNotMidiBank is its exact complement.
        /// </summary>
        public static bool SignalIsMidiBank(SignalType signalType)
        {
            return signalType == SignalType.Reusable_asMIDIBank
                || signalType == SignalType.Channel_asMIDIBank
                || signalType == SignalType.BusOrOutput_asMIDIBank;
        }

        public static bool SignalIsNotMidiBank(SignalType signalType)
        {
            return signalType != SignalType.Reusable_asMIDIBank
                && signalType != SignalType.Channel_asMIDIBank
                && signalType != SignalType.BusOrOutput_asMIDIBank;
        }

        /// <summary>
        /// Converts to bank-relative only when the tag says the value is actual. Values already
        /// tagged asMIDIBank, and tags not listed, are returned unchanged.
        /// </summary>
        public static byte EnsureChannel_isMIDIBank(byte chan, SignalType signalType)
        {
            switch (signalType)
            {
                case SignalType.Channel_asActual:
                    chan = (byte)MidiBankHelper.ToMidiBankChannel_ch((EightSeriesSignals)chan);
                    break;
                case SignalType.BusOrOutput_asActual:
                    chan = (byte)MidiBankHelper.ToMidiBankChannel_busesAndOutputs((EightSeriesSignals)chan);
                    break;
                // Reusable values go through the _unknown conversion, so the result depends on
                // BusesOrOuts at the time of the call.
                case SignalType.Reusable_asActual:
                    chan = (byte)MidiBankHelper.ToMidiBankChannel_unknown((EightSeriesSignals)chan);
                    break;
            }
            return chan;
        }

        /// <summary>
        /// Like EnsureChannel_isMIDIBank but without the Channel_asActual case, so actual channel
        /// numbers keep their absolute value, in line with the other _raw conversions.
        /// </summary>
        public static byte EnsureChannel_isMIDIBank_raw(byte chan, SignalType signalType)
        {
            switch (signalType)
            {
                case SignalType.BusOrOutput_asActual:
                    chan = (byte)MidiBankHelper.ToMidiBankChannel_busesAndOutputs((EightSeriesSignals)chan);
                    break;
                case SignalType.Reusable_asActual:
                    chan = (byte)MidiBankHelper.ToMidiBankChannel_unknown((EightSeriesSignals)chan);
                    break;
            }
            return chan;
        }

        /// <summary>
        /// The reverse of EnsureChannel_isMIDIBank: only asMIDIBank tags trigger a conversion, and
        /// asActual values pass through.
        /// </summary>
        public static byte EnsureChannel_isActual(byte chan, SignalType signalType)
        {
            switch (signalType)
            {
                case SignalType.Channel_asMIDIBank:
                    chan = (byte)MidiBankHelper.FromMidiBankChannel_ch((EightSeriesSignals)chan);
                    break;
                case SignalType.BusOrOutput_asMIDIBank:
                    chan = (byte)MidiBankHelper.FromMidiBankChannel_busesAndOutputs((EightSeriesSignals)chan);
                    break;
                case SignalType.Reusable_asMIDIBank:
                    chan = (byte)MidiBankHelper.FromMidiBankChannel_unknown((EightSeriesSignals)chan);
                    break;
            }
            return chan;
        }

        /// <summary>
        /// Enum overload with the same three cases as the byte version, but with no casts.
        /// </summary>
        public static EightSeriesSignals EnsureChannel_isMIDIBank(EightSeriesSignals chan, SignalType signalType)
        {
            switch (signalType)
            {
                case SignalType.Channel_asActual:
                    chan = MidiBankHelper.ToMidiBankChannel_ch(chan);
                    break;
                case SignalType.BusOrOutput_asActual:
                    chan = MidiBankHelper.ToMidiBankChannel_busesAndOutputs(chan);
                    break;
                case SignalType.Reusable_asActual:
                    chan = MidiBankHelper.ToMidiBankChannel_unknown(chan);
                    break;
            }
            return chan;
        }

        /// <summary>
        /// Enum overload of EnsureChannel_isActual; the bus and output case reads BusesOrOuts, so
        /// in channel mode it uses the bus table.
        /// </summary>
        public static EightSeriesSignals EnsureChannel_isActual(EightSeriesSignals chan, SignalType signalType)
        {
            switch (signalType)
            {
                case SignalType.Channel_asMIDIBank:
                    chan = MidiBankHelper.FromMidiBankChannel_ch(chan);
                    break;
                case SignalType.BusOrOutput_asMIDIBank:
                    chan = MidiBankHelper.FromMidiBankChannel_busesAndOutputs(chan);
                    break;
                case SignalType.Reusable_asMIDIBank:
                    chan = MidiBankHelper.FromMidiBankChannel_unknown(chan);
                    break;
            }
            return chan;
        }

    }
}
