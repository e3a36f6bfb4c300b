/*
 * Parses a completed CL16 SysEx packet that carries one channel, bus or output setting, and passes
 * the decoded value to the MidiController. The base class collects bytes and calls OnDataAppended
 * after each append, and nothing happens until the last byte is the SysEx end byte. After the six
 * header bytes, the payload holds a channel or bus index, a three-character ASCII key and the
 * value bytes. The key chooses which controller callback runs and how the index is mapped.
 * Booleans come from the last payload byte, numbers from a two-byte 14 bit pair, and names from
 * the remaining bytes read as text.
 */
using System;
using System.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
	/// <summary>
	/// Handle receiving information about the CL16
	/// </summary>
   // 0xF0: SysEx status byte, indicates the start of a SysEx message
       //0x00: SysEx extended ID marker
       //0x02: Mfg ID byte #1 (0x00 0x02 0x2B)
       //0x2B: Mfg ID byte #2 (0x00 0x02 0x2B)

       //Message Type Category = 0x20; all CL12/16/20 message types are within this category - always the first byte
    internal class CL16ChannelSettingsSink : SystemExclusiveSinkBase
	{
		private readonly MidiController _controller;
		public CL16ChannelSettingsSink(MidiController controller)
		{
			_controller = controller;
		}

		/// <summary>
		/// Runs on every append, so the check below has to cope with partial messages and simply
		/// return until the end byte arrives.
		/// </summary>
		protected override void OnDataAppended()
		{
			CheckComplete();
		}

		private void CheckComplete()
		{
			// Data may still be growing across several framer segments, and only the SysEx end
			// byte marks the packet as ready to parse.
			if (Data[Data.Count - 1] != MidiConstants.STATUS_END_SYSEX)
			{
				// Not a complete message yet
				return;
			}
			// Bytes 0-5 are the SysEx start, the extended ID marker, two manufacturer ID bytes,
			// the category and the message, so the payload starts at index 6.
			int startpos = 6;
			int lastpos = Data.Count - 1;
			// Counts payload bytes without the trailing end byte: a 14-byte packet has lastpos 13
			// and 7 payload bytes at indexes 6 to 12.
			int validdatabytes = lastpos - startpos;
			// We expect at least 1 byte of data?
			if (validdatabytes < 1)
			{
				return;
			}
			// Payload layout: index 0 is the channel or bus index, indexes 1-3 are the key, and
			// index 4 onwards is the value. At least four bytes (the index plus the key) are
			// needed before the key can be read, hence the length check below.
			byte[] paramdatabytes = Data.Skip(startpos).Take(validdatabytes).ToArray();

            // Just because we have a valid packet doesn't mean this is read to be used.
            if (paramdatabytes.Length <= 3)
            {
                return;
            }

			// The raw index is cast straight to the enum, and each case decides how to map it:
			// FromMidiBankChannel_raw, the bus/output helper, or no mapping at all for
			// channel-only keys.
			Models.EightSeriesSignals channel = (Models.EightSeriesSignals)paramdatabytes[0];

            // Three bytes such as "PHI" or "LCF" form the dispatch key that is matched against the
            // case labels below.
            string displayKey = System.Text.Encoding.UTF8.GetString(paramdatabytes.Skip(1).Take(3).ToArray());
            
			switch (displayKey)
            {
                // Boolean keys read only the last payload byte, and BitConverter.ToBoolean treats
                // any nonzero byte as true, so 0x01 and 0x7F both mean on.
                case "PHI":
                        { _controller.OnPhaseChange(Utilities.MidiBankHelper.FromMidiBankChannel_raw(channel), Models.ChannelSettingsModel.SignalType.Reusable_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break; }
                case "LIM":
                        { _controller.OnLimiterChange(Utilities.MidiBankHelper.FromMidiBankChannel_raw(channel), Models.ChannelSettingsModel.SignalType.Reusable_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break; }
                case "LCE":
                        { _controller.OnLowcutEnableChange(Utilities.MidiBankHelper.FromMidiBankChannel_raw(channel), Models.ChannelSettingsModel.SignalType.Reusable_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break; }
                // Numeric keys expect payload bytes 4 and 5 as LSB then MSB, so index 1 of the
                // trimmed array is passed as msb: LSB 0x10 and MSB 0x01 give 1 << 7 | 16 = 144.
                case "LCF":
                        { paramdatabytes = paramdatabytes.Skip(4).Take(2).ToArray(); _controller.OnLowcutFrequencyChange(Utilities.MidiBankHelper.FromMidiBankChannel_raw(channel), Models.ChannelSettingsModel.SignalType.Reusable_asActual, MidiDataConverter.To14BitValue(paramdatabytes[1], paramdatabytes[0])); break; }
                case "DLY":
                        { paramdatabytes = paramdatabytes.Skip(4).Take(2).ToArray(); _controller.OnDelayChange(Utilities.MidiBankHelper.FromMidiBankChannel_raw(channel), Models.ChannelSettingsModel.SignalType.Reusable_asActual, MidiDataConverter.To14BitValue(paramdatabytes[1], paramdatabytes[0])); break; }
                case "ISO":
                        {_controller.OnISOChange(Utilities.MidiBankHelper.FromMidiBankChannel_raw(channel), Models.ChannelSettingsModel.SignalType.Reusable_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break; };
                // Name keys treat every byte after the key as ASCII text, and they skip the
                // callback when no name bytes follow the key.
                case "BNM":
                        {
                            paramdatabytes = paramdatabytes.Skip(4).ToArray();
                            if (paramdatabytes.Length == 0)
                                break;
                            string busName = System.Text.Encoding.ASCII.GetString(paramdatabytes, 0, paramdatabytes.Length);
                            _controller.OnBusNameChange(Utilities.MidiBankHelper.FromMidiBankChannel_busesAndOutputs(channel), Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, busName);
                            break;
                        }
                // Output keys pass true to the bus/output helper to select the output mapping
                // instead of the bus one, as do ODL, AOL, OSM, OPM and ORM.
                case "ONM":
                        {
                            string outputName = string.Empty;
                            paramdatabytes = paramdatabytes.Skip(4).ToArray();
                            if (paramdatabytes.Length == 0)
                                break;
                            outputName = System.Text.Encoding.ASCII.GetString(paramdatabytes, 0, paramdatabytes.Length);
                            _controller.OnOutputNameChange(Utilities.MidiBankHelper.FromMidiBankChannel_busesAndOutputs(channel, true), Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, outputName);
                            break;
                        }
                case "ODL":
                        { paramdatabytes = paramdatabytes.Skip(4).Take(2).ToArray(); _controller.OnOutputDelayChange(Utilities.MidiBankHelper.FromMidiBankChannel_busesAndOutputs(channel, true), Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, MidiDataConverter.To14BitValue(paramdatabytes[1], paramdatabytes[0])); break; }
                case "BLM":
                        { _controller.OnBusLimiterEnableChange(Utilities.MidiBankHelper.FromMidiBankChannel_busesAndOutputs(channel), Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break; }
                case "BML":
                        { _controller.OnLinkChange_bus(Utilities.MidiBankHelper.FromMidiBankChannel_busesAndOutputs(channel), Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break; }
                case "AOL":
                            { _controller.OnLinkChange_output(Utilities.MidiBankHelper.FromMidiBankChannel_busesAndOutputs(channel, true), Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break; }
                case "LNK":
                        { _controller.OnLinkChange_ch(Utilities.MidiBankHelper.FromMidiBankChannel_busesAndOutputs(channel), Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break; }
                case "OSM":
                        { _controller.OnOutputStopMuteChange(Utilities.MidiBankHelper.FromMidiBankChannel_busesAndOutputs(channel, true), Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break; }
                case "OPM":
                        {   _controller.OnOutputPlayMuteChange(Utilities.MidiBankHelper.FromMidiBankChannel_busesAndOutputs(channel, true), Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break; }
                case "ORM":
                        {
                            _controller.OnOutputRecordMuteChange(Utilities.MidiBankHelper.FromMidiBankChannel_busesAndOutputs(channel, true), Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0)); break;
                        }
                // Arm, power and channel mute apply only to indexes 0-31. Larger indexes are
                // dropped, and the index is passed on without bank mapping.
                case "CRA":
                    {

                        bool arm = BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0);

                        if ((byte)channel > 31) //Bus armed?
                            break;

                        _controller.OnArmChange(channel, Models.ChannelSettingsModel.SignalType.Channel_asActual, arm);
                        break;
                    }
                case "OFF":
                    {


                        bool power = BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0);

                        if ((byte)channel > 31) //Bus Power off?
                            break;

                        _controller.OnChannelPowerChange(channel, Models.ChannelSettingsModel.SignalType.Channel_asActual, power);
                        break;
                    }
                case "CMU":
                    { 

                        bool mute = BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0);

                        if ((byte)channel > 31) //Bus muted?
                            break;


                        _controller.OnMuteChange(channel, Models.ChannelSettingsModel.SignalType.Channel_asActual, mute); break;
                    }
                // Bus and output mute translate the index through the helpers below, and they drop
                // the message when a helper returns the NumChannels marker.
                case "BMU":
                    { 

                        Models.EightSeriesSignals busSignal = GetSignalForBus((byte)channel);
                        bool mute = BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0);

                        if (busSignal == Models.EightSeriesSignals.NumChannels)
                            break;

                        _controller.OnMuteChange(busSignal, Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, mute); break;
                    }
                case "OMU":
                    { 

                        Models.EightSeriesSignals outSignal = GetSignalForAnalogOut((byte)channel);
                        bool mute = BitConverter.ToBoolean(new byte[1] { paramdatabytes.Last() }, 0);

                        if (outSignal == Models.EightSeriesSignals.NumChannels)
                            break;

                        _controller.OnMuteChange(outSignal, Models.ChannelSettingsModel.SignalType.BusOrOutput_asActual, mute); break;
                    }
                // Unrecognised keys are only written to the console, and no callback runs.
                default:
                    Console.WriteLine("Key " + displayKey + " not handled");
                    break;
            };
		}
        /// <summary>
        /// Maps a bus index to a signal. Indexes 14 and 15 give BusL and BusR, and indexes 0-9 map
        /// to enum value 34 plus the index, so bus 3 gives 37. Any other value returns NumChannels
        /// as a not-found marker.
        /// </summary>
        private Models.EightSeriesSignals GetSignalForBus(int bus)
        {
            Models.EightSeriesSignals found = Models.EightSeriesSignals.NumChannels;

            if (bus == 14)
                found = Models.EightSeriesSignals.BusL;
            else if (bus == 15)
                found = Models.EightSeriesSignals.BusR;
            else if (bus >= 0 && bus < 10) //0-9
                found = (Models.EightSeriesSignals)34 + (byte)bus;

            return found;
        }

        /// <summary>
        /// Uses the same scheme for analog outputs. Indexes 14 and 15 give OutL and OutR, and
        /// indexes 0-9 map to enum value 46 plus the index, so output 2 gives 48. Other values
        /// return NumChannels.
        /// </summary>
        private Models.EightSeriesSignals GetSignalForAnalogOut(int analogOut)
        {
            Models.EightSeriesSignals found = Models.EightSeriesSignals.NumChannels;

            if (analogOut == 14)
                found = Models.EightSeriesSignals.OutL;
            else if (analogOut == 15)
                found = Models.EightSeriesSignals.OutR;
            else if (analogOut >= 0 && analogOut < 10) //0-9
                found = (Models.EightSeriesSignals)46 + (byte)analogOut;

            return found;
        }
    }
}
