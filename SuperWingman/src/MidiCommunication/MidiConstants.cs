/*
 * Shared constants for MIDI traffic: status-byte values and masks, control-change number ranges
 * for per-channel settings, three-letter parameter codes, and two length tables from which
 * GetBytesPerMessage works out the full length of a MIDI message from its status byte.
 */
namespace SuperWingman.MidiCommunication
{
    public static class MidiConstants
    {
        /// <summary>
        /// Lengths for channel commands 0x8 to 0xE, indexed by high nibble minus 8; e.g. program
        /// change 0xC_ is index 4, giving 2 bytes.
        /// </summary>
        public static readonly int[] CHANNEL_BYTE_LENGTHS = { 3, 3, 3, 3, 2, 2, 3 };

        /// <summary>
        /// Lengths for system messages 0xF0 to 0xFF, indexed by the low nibble.
        /// </summary>
        public static readonly int[] SYSTEM_BYTE_LENGTHS = { 1, 2, 3, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };

        public const int MAX_CHANNELS = 16;

        public const int CC_CHANNELS = 8;

        public const int FIRST_TRIM_CC = 24;
        public const int LAST_TRIM_CC = 32;

        public const int FIRST_FINE_TRIM_CC = 56;
        public const int LAST_FINE_TRIM_CC = 64;

        public const int FIRST_PAN_CC = 16;
        /// <summary>
        /// Evaluates to 16 + 8 = 24; each first/last pair here lies CC_CHANNELS (8) numbers apart.
        /// </summary>
        public const int LAST_PAN_CC = FIRST_PAN_CC + CC_CHANNELS;

        public const string LIMITER_ENABLE = "LIM";
        public const string PHASE_INVERT = "PHI";
        public const string LOWCUT_ENABLE = "LCE";
        public const string LOWCUT_FREQ = "LCF";
        public const string DELAY = "DLY";
        public const string ISO_ROUTING = "ISO";

        public const string BUS_NAME = "BNM";

        public const string OUT_NAME = "ONM";
        public const string OUTPUT_DELAY = "ODL";
        public const string BUS_LIMITER_ENABLE = "BLM";

        public const string OUTPUT_STOP_MUTE = "OSM";
        public const string OUTPUT_PLAY_MUTE = "OPM";
        public const string OUTPUT_REC_MUTE = "ORM";

        public const string BUS_MASTER_LINK = "BML";
        public const string ANALOG_OUT_LINK = "AOL";

        public const string LINKING = "LNK";

        public const string CHANNEL_ARM = "CRA";
        public const string CHANNEL_OFF = "OFF";
        public const string CHANNEL_MUTE = "CMU";

        public const string BUS_MUTE = "BMU";

        public const string ANALOG_OUT_MUTE = "OMU";

        /// <summary>
        /// Per the MIDI standard, the high nibble of a status byte is the command and the low
        /// nibble the channel.
        /// </summary>
        public const byte STATUS_COMMAND_MASK = 0xF0;
        public const byte STATUS_CHANNEL_MASK = 0x0F;

        /// <summary>
        /// Any byte with the top bit set is a status byte; lower values are data bytes.
        /// </summary>
        public const byte STATUS_BIT_MASK = 0x80;

        public const byte STATUS_NOTE_ON = 0x90;
        public const byte STATUS_NOTE_OFF = 0x80;

        public const byte STATUS_POLYPHONIC_AFTERTOUCH = 0xA0;
        public const byte STATUS_CONTROL_CHANGE = 0xB0;
        public const byte STATUS_PROGRAM_CHANGE = 0xC0;
        public const byte STATUS_CHANNEL_PRESSURE = 0xD0;
        public const byte STATUS_PITCH_BEND = 0xE0;

        public const byte STATUS_SYSTEM_EXCLUSIVE = 0xF0;

        public const byte STATUS_MIDI_TIME_CODE = 0xF1;
        public const byte STATUS_SONG_POSITION = 0xF2;
        public const byte STATUS_SONG_SELECT = 0xF3;
        public const byte STATUS_TUNE_REQUEST = 0xF6;
        public const byte STATUS_END_SYSEX = 0xF7;
        public const byte STATUS_TIMING_CLOCK = 0xF8;
        public const byte STATUS_START = 0xFA;
        public const byte STATUS_CONTINUE = 0xFB;
        public const byte STATUS_STOP = 0xFC;
        public const byte STATUS_ACTIVE_SENSING = 0xFE;
        public const byte STATUS_RESET = 0xFF;

        public static int GetBytesPerMessage(byte statusByte)
        {
            // Gives an int from 0 to 255 for the range checks and table indexing below.
            int statusInt = statusByte & 0xFF;
            if (statusInt >= STATUS_SYSTEM_EXCLUSIVE)
            {
                // E.g. 0xF2 takes index 2 and yields 3 bytes.
                return SYSTEM_BYTE_LENGTHS[statusInt & STATUS_CHANNEL_MASK];
            }
            else if (statusInt >= STATUS_BIT_MASK)
            {
                // E.g. 0xB3 (control change, channel 3): 0xB - 0x8 = 3, giving 3 bytes.
                return CHANNEL_BYTE_LENGTHS[(statusInt >> 4) - (STATUS_BIT_MASK >> 4)];
            }

            // Data bytes (below 0x80) do not start a message, so 0 is returned.
            return 0;
        }

    }
}
