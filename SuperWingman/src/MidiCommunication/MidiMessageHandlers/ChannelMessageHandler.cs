/*
 * Decodes three-byte MIDI channel voice messages into switch, fader, trim and pan events for
 * subscribers. Handle switches on the upper nibble of the status byte, and the lower nibble is the
 * MIDI channel, used either as a bank of eight or as the fader number. Note-on becomes a switch
 * event, control change becomes a trim or pan event chosen by controller number, and pitch bend
 * becomes a 14 bit fader event. Other listed types are accepted without raising anything.
 */
using System.Collections.Generic;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal sealed class ChannelMessageHandler : MidiMessageHandlerBase
    {
        public event System.EventHandler<SuperWingman.Views.MetaDataBar.MidiNoteOnArgs> SwitchEventRecieved;
        public event System.EventHandler<SuperWingman.Models.ChannelSettingsModel.ChannelEventArg> FaderEventRecieved;
        public event System.EventHandler<SuperWingman.Models.ChannelSettingsModel.ChannelEventArg> TrimEventRecieved;
        public event System.EventHandler<SuperWingman.Models.ChannelSettingsModel.ChannelEventArg> PanEventRecieved;
        
        
        protected override bool Handle(IReadOnlyList<byte> data)
        {
            bool messageHandled = false;
            // Messages shorter than three bytes return false, so they count as not handled.
            if (data.Count < 3)
            {
                return messageHandled;
            }
            switch (data[0] & 0xf0)
            {
                case 0x90:
                  {
                      // data[1] is cast to an MCUCommands value, a velocity of zero means
                      // released, and the channel nibble is passed along.
                      SwitchEventRecieved(this, new Views.MetaDataBar.MidiNoteOnArgs((MCUCommands)data[1], data[2] != 0, data[0] & 0xf, Models.ChannelSettingsModel.SignalType.Reusable_asMIDIBank));
                    messageHandled = true;
                    break;
                  }
                case 0x80:
                case 0xA0:
                case 0xC0:
                case 0xD0:
                    {
                        messageHandled = true;
                        break;
                    }
                case 0xB0:
                    {
                        byte whichBank = (byte)(data[0] & 0xf); //This is the bank in channels that was touched. (Banks of 8)

                        //These are for signals other than a Mackie Command
                        if (data[1] >= 24 && data[1] < 32) //Trim Settings
                        {
                            // The controller number picks the slot within a bank of eight:
                            // controller 26 on MIDI channel 2 gives 26 - 24 + 2 * 8 = 18.
                            Models.EightSeriesSignals signal = (Models.EightSeriesSignals)(byte)(data[1] - 24 + (whichBank * 8));
                            TrimEventRecieved(this, new Models.ChannelSettingsModel.ChannelEventArg(Utilities.MidiBankHelper.FromMidiBankChannel_unknown(signal), Models.ChannelSettingsModel.SignalType.Reusable_asActual, true, whichBank, data[2]));
                        }
                        else if (data[1] >= 56 && data[1] < 64) //Trim Settings
                        {
                            // Controllers 56-63 use the same mapping but pass false where
                            // controllers 24-31 pass true.
                            Models.EightSeriesSignals signal = (Models.EightSeriesSignals)(byte)(data[1] - 56 + (whichBank * 8));
                            TrimEventRecieved(this, new Models.ChannelSettingsModel.ChannelEventArg(Utilities.MidiBankHelper.FromMidiBankChannel_unknown(signal), Models.ChannelSettingsModel.SignalType.Reusable_asActual, false, whichBank, data[2]));
                        }
                        else if (data[1] >= 16 && data[1] <= 24) //Pan Settings
                        {
                            // The trim branch is tested first, so controller 24 never reaches this
                            // branch, and controllers 16-23 map like trim with an offset of 16.
                            Models.EightSeriesSignals signal = (Models.EightSeriesSignals)(byte)(data[1] - 16 + (whichBank * 8));
                            PanEventRecieved(this, new Models.ChannelSettingsModel.ChannelEventArg(Utilities.MidiBankHelper.FromMidiBankChannel_unknown(signal), Models.ChannelSettingsModel.SignalType.Reusable_asActual, false, whichBank, data[2]));
                        }

                        // Control changes outside these ranges are still reported as handled.
                        messageHandled = true;
                        break;
                    }
                case 0xE0:
                    {
                        // Pitchwheel...
                        Models.EightSeriesSignals signal = (Models.EightSeriesSignals)(byte)((byte)data[0] & 0xf);
                        // Pitch bend sends the LSB first, so data[2] is the MSB: bytes 0x00 and
                        // 0x40 give 0x40 << 7 = 8192.
                        ushort value = MidiDataConverter.To14BitValue(data[2], data[1]);


                        Models.EightSeriesSignals foundSignal = Utilities.MidiBankHelper.FromMidiBankChannel_unknown(signal);

                        FaderEventRecieved(this, new Models.ChannelSettingsModel.ChannelEventArg(foundSignal, Models.ChannelSettingsModel.SignalType.Reusable_asActual, false, 0, value));
                        messageHandled = true;
                        break;
                    }
            }
            return messageHandled;
        }
    }
}
