/*
 * Turns a state name into a USBState by matching it against each enum member's name, and holds the
 * title and message text for the no-USB and USB-not-MIDI prompts.
 */
using System;
using System.Linq;

namespace SuperWingman.USBDetection
{
	public static class USBWatcher
	{
		public static USBState GetStateFromString(string S)
		{
			foreach (USBState obj in Enum.GetValues(typeof(USBState)).Cast<USBState>())
			{
				if (obj.ToString() == S)
				{
					return obj;
				}
			}
			// Any string without an exact, case-sensitive match, including null, falls back to
			// other.
			return USBState.other;
		}

		public const string NoUSBMsg = "No USB Connection Detected.\nPlease verify that the tablet is connected to the device's USB A port and the device is turned on.";
		public const string NoUSBTitle = "No USB Connection";
		public const string NoMidiTitle = "USB needs to be set to MIDI";
		public const string NoMidiMsg = "Please verify that Android's USB type is set to MIDI.\nSwipe down from top of screen and select the USB box and Touch for more options. Select MIDI.";
	}
}
