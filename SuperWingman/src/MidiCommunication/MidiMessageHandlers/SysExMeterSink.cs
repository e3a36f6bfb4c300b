/*
 * Decodes meter reports for one configured meter group and raises MetersUpdated with the result. A
 * message is used only when it ends in 0xF7, its group byte at index 6 equals the group given to
 * the constructor, and it holds exactly the number of four-byte meter records that group expects.
 * A first pass labels each record with a signal, the first two always being the left and right
 * bus. A second pass fills the peak, RMS, auto-mix and flag values from the bytes after the group
 * byte.
 */
using System;
using System.Linq;
using SuperWingman.Meters;
using SuperWingman.Models;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal sealed class SysExMeterSink : SystemExclusiveSinkBase
    {
        public delegate void MeterUpdateDelegate(object o, MeterUpdateArgs args);

        /// <summary>
        /// The constructor subscribes its handler here, so the event has at least that subscriber
        /// whenever DoMeterUpdate raises it.
        /// </summary>
        public event EventHandler<MeterUpdateArgs> MetersUpdated;

        private readonly TelneMex.MeterGroup _meterGroup;

        /// <summary>
        /// meterGroup fixes the one group this instance accepts and ignores reports for any other
        /// group, so each group needs its own instance. Chan1_32 is used when no group is given.
        /// </summary>
        public SysExMeterSink(EventHandler<MeterUpdateArgs> meterUpdate, TelneMex.MeterGroup meterGroup = TelneMex.MeterGroup.Chan1_32)
        {
            if (meterUpdate == null)
            {
                throw new ArgumentNullException(nameof(meterUpdate));
            }

            MetersUpdated += meterUpdate;

            _meterGroup = meterGroup;
        }

        protected override void OnDataAppended()
        {
            DoMeterUpdate();

        }

        private void DoMeterUpdate()
        {
            // Meter Report is complete
            if (Data[Data.Count - 1] != 247)
                return;

            var start = 6;

            if (Data.Count <= start)
                return;

            // A group byte of 0x00 is never accepted.
            if (Data[start] == 0x00)
                return;

            if (Data[start] != (byte)_meterGroup)
                return;

            start++;

            // Each meter takes four bytes after the group byte, and the terminator is excluded. A
            // 48-byte Chan1_8 report gives (48 - 7 - 1) / 4 = 10. Integer division discards up to
            // three stray bytes, but the exact-count check below still applies.
            var cnt = (Data.Count - start - 1) / 4;
            int expected = 0;

            // Expected counts include the two bus meters: 8 channels plus L and R give 10, 16
            // channels give 18, and 32 give 34.
            switch (_meterGroup)
            {
                case TelneMex.MeterGroup.Chan1_8:
                case TelneMex.MeterGroup.Chan9_16:
                case TelneMex.MeterGroup.Chan17_24:
                case TelneMex.MeterGroup.Chan25_32:
                case TelneMex.MeterGroup.Chan5_12:
                case TelneMex.MeterGroup.Chan13_20:
                    expected = 10;
                    break;
                case TelneMex.MeterGroup.Chan1_16:
                case TelneMex.MeterGroup.Chan17_32:
                case TelneMex.MeterGroup.Chan5_20:
                    expected = 18;
                    break;
                case TelneMex.MeterGroup.Chan1_32:
                    expected = 34;
                    break;
                case TelneMex.MeterGroup.Returns:
                    expected = 10;
                    break;
                case TelneMex.MeterGroup.BusesOutputs833:
                case TelneMex.MeterGroup.Buses:
                    expected = 12;
                    break;
                case TelneMex.MeterGroup.Outputs:
                    expected = 14;
                    break;
                case TelneMex.MeterGroup.CL12:
                case TelneMex.MeterGroup.CL12_AUTOMIX:
                case TelneMex.MeterGroup.CL12_DUGAN:
                case TelneMex.MeterGroup.CL16:
                case TelneMex.MeterGroup.CL16Channel:
                case TelneMex.MeterGroup.CL16Bus:
                case TelneMex.MeterGroup.CL16BusSendOnFaders:
                    //do nothing for CL12 or CL16 because we should not have this code here.
                    return;
                // Groups with no count here return without raising the event, as the CL12 and CL16
                // groups do.
                default:
                    return;
            }

            // Any count other than the expected one drops the whole report, so a truncated or
            // padded message raises no event.
            if (cnt != expected)
            {
                return;
            }

            var ret = new MeterUpdateArgs(cnt);

            // Will always have L and R
            // First Byte
            if (cnt >= 2)
            {
                ret.ChannelMeters[0].Channel = EightSeriesSignals.BusL;
                ret.ChannelMeters[1].Channel = EightSeriesSignals.BusR;
            }

            // Each channel group labels meters 2 onward with consecutive signals, starting from a
            // fixed offset equal to the signal of its first channel. In Chan9_16, meter 2 gets
            // signal 8 and meter 9 gets signal 15. Chan5_20 starts at 4, Chan17_32 at 16, Returns
            // at 58 and Outputs at 44.
            switch (_meterGroup)
            {
                case TelneMex.MeterGroup.Chan1_8:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)signal;
                            meter++;
                            signal++;
                        }
                    }
                    break;
                case TelneMex.MeterGroup.Chan9_16:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 8);
                            meter++;
                            signal++;
                        }
                    }
                    break;
                case TelneMex.MeterGroup.Chan17_24:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 16);
                            meter++;
                            signal++;
                        }
                    }
                    break;

                case TelneMex.MeterGroup.Chan25_32:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 24);
                            meter++;
                            signal++;
                        }
                    }
                    break;

                case TelneMex.MeterGroup.Chan5_12:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 4);
                            meter++;
                            signal++;
                        }
                    }
                    break;

                case TelneMex.MeterGroup.Chan13_20:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 12);
                            meter++;
                            signal++;
                        }
                    }
                    break;

                case TelneMex.MeterGroup.Chan1_16:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 0);
                            meter++;
                            signal++;
                        }
                    }
                    break;

                case TelneMex.MeterGroup.Chan5_20:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 4);
                            meter++;
                            signal++;
                        }
                    }
                    break;
                case TelneMex.MeterGroup.Chan17_32:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 16);
                            meter++;
                            signal++;
                        }
                    }
                    break;
                case TelneMex.MeterGroup.Chan1_32:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 0);
                            meter++;
                            signal++;
                        }
                    }
                    break;
                case TelneMex.MeterGroup.Returns:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 58);
                            meter++;
                            signal++;
                        }
                    }
                    break;

                case TelneMex.MeterGroup.Buses:
                    {
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(meter + 32);
                            meter++;
                            signal++;
                        }
                    }
                    break;

                // Lists its ten labels explicitly; with the two bus meters this matches the
                // expected count of 12.
                case TelneMex.MeterGroup.BusesOutputs833:
                    ret.ChannelMeters[2].Channel = EightSeriesSignals.Bus1;
                    ret.ChannelMeters[3].Channel = EightSeriesSignals.Bus2;
                    ret.ChannelMeters[4].Channel = EightSeriesSignals.Bus3;
                    ret.ChannelMeters[5].Channel = EightSeriesSignals.Bus4;
                    ret.ChannelMeters[6].Channel = EightSeriesSignals.OutL;
                    ret.ChannelMeters[7].Channel = EightSeriesSignals.OutR;
                    ret.ChannelMeters[8].Channel = EightSeriesSignals.X1;
                    ret.ChannelMeters[9].Channel = EightSeriesSignals.X2;
                    ret.ChannelMeters[10].Channel = EightSeriesSignals.X3;
                    ret.ChannelMeters[11].Channel = EightSeriesSignals.X4;
                    break;

                case TelneMex.MeterGroup.Outputs:
                    {
                        // Go from "Bus2" to "ComRet" when we are outputs...
                        byte meter = 2, signal = 0;
                        while (meter < cnt)
                        {
                            ret.ChannelMeters[meter].Channel = (EightSeriesSignals)(signal + 44);
                            meter++;
                            signal++;
                        }
                    }
                    break;
            }

            // Now loop again and actually gather the data...
            for (int i = 0; i < cnt; ++i)
            {
                ret.ChannelMeters[i].Peak = Data[start++];
                ret.ChannelMeters[i].RMS = Data[start++];
                ret.ChannelMeters[i].AutoMix = Data[start++];

                var flags = (TelneMex.MeterFlags)Data[start++];

                ret.ChannelMeters[i].PreFadeLimited = flags.HasFlag(TelneMex.MeterFlags.PreFadeLimiterActive);
                ret.ChannelMeters[i].PostFadeLimited = flags.HasFlag(TelneMex.MeterFlags.PostFadeLimiterActive);
                // Clipped is set when either the pre-fade or the post-fade clip flag is present.
                ret.ChannelMeters[i].Clipped = (flags.HasFlag(TelneMex.MeterFlags.PreFadeClipped) || flags.HasFlag(TelneMex.MeterFlags.PostFadeClipped));

                // MIDI data bytes carry only seven bits, so the top bit of each level travels in
                // the flags byte and is ORed back here as 0x80. A peak byte of 0x7F with
                // PeakTopBit set becomes 0xFF.
                byte top = (0x01 << 7);
                if (flags.HasFlag(TelneMex.MeterFlags.PeakTopBit))
                {
                    ret.ChannelMeters[i].Peak |= top;
                }

                if (flags.HasFlag(TelneMex.MeterFlags.RMSTopBit))
                {
                    ret.ChannelMeters[i].RMS |= top;
                }

                if (flags.HasFlag(TelneMex.MeterFlags.AutoMixTopBit))
                {
                    ret.ChannelMeters[i].AutoMix |= top;
                }
            }

            // Subscribers run before DoMeterUpdate returns, each receiving the fully labelled and
            // filled arguments.
            MetersUpdated.Invoke(this, ret);
        }
    }
}
