/*
 * Universal non-realtime SysEx sub-IDs for a file dump and its handshake replies: EOF, wait,
 * cancel, NAK and ACK.
 */
namespace SuperWingman.MidiCommunication
{
	internal static class UniversalNonRTSysExCode
	{
		public const byte FileDump = 0x07;
		public const byte EOF = 0x7B;
		public const byte Wait = 0x7C;
		public const byte Cancel = 0x7D;
		public const byte NAK = 0x7E;
		public const byte ACK = 0x7F;
	}
}
