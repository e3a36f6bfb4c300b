/*
 * SysEx sub-codes for the device and host connection handshake (codes 0 to 4), a version request
 * and reply, going offline, and two Logic Control model IDs.
 */
namespace SuperWingman.MidiCommunication
{
	internal static class MCUSysExCode
	{
		public const byte DeviceQuery = 0;
		public const byte HostQuery = 1;
		public const byte HostConnectionReply = 2;
		public const byte HostConnectionConfirmation = 3;
		public const byte HostConnectionError = 4;
		public const byte VersionRequest = 19;
		public const byte VersionReply = 20;
		public const byte GoOffline = 127;

		public const byte LogicControlModelId = 16;
		public const byte LogicControlXTModelId = 17;
	}
}
