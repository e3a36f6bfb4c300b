/*
 * Byte codes for control-surface messages: per-channel bases for mute, solo, arm and on/off, plus
 * fixed transport, bank and bus arm or solo codes.
 */
namespace SuperWingman.MidiCommunication
{
	public enum MCUCommands: byte
	{
		MuteBase = 0x10,
		SoloBase = 0x08,
		ArmBase = 0x00,
		TransportButtonBase = 0x58,
        OnOffBase = 0x70,

        Record = 0x5F,
        Stop = 0x5D,
        Play = 0x5E,
        Rewind = 0x5B,
        FastForward = 0x5C,

        BankLeft = 0x2E,
        BankRight = 0x2F,

        LeftArm = 0x78,
        RightArm = 0x79,
        BusOneArm = 0x7A,
        BusTwoArm = 0x7B,
        BusLSolo = 0x7C,
        BusRSolo = 0x7D,
	}
}
