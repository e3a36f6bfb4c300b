using System;
using System.Collections.Generic;

namespace SuperWingman.MidiCommunication
{
	/// <summary>
	/// Converts MIDI data between 2x7 data bytes and 14 bit data. MIDI data bytes are represented as 8 bits with them
	/// already filtered so that the top bit is zero.
	/// </summary>
	internal static class MidiDataConverter
	{
		/// <summary>
		/// Converts 2x7 bit data bytes to a 14 bit value.
		/// </summary>
		/// <param name="msb">The 7 bit most significant data byte with the top bit already filtered out.</param>
		/// <param name="lsb">The 7 bit least significant data byte with the top bit already filtered out.</param>
		/// <returns>Returns the resulting 14 bit value stored in an unsigned 16 bit value.</returns>
		internal static ushort To14BitValue(byte msb, byte lsb)
		{
			// Ensure the top bit is zero just in case it wasn't already filtered.
			unchecked
			{
				msb &= (byte)0x7f;
				lsb &= (byte)0x7f;
			}
			// Shifting the 7 high bits up by 7 and ORing in the low 7 bits gives a value in
			// 0..16383; msb 0x40 with lsb 0x01 gives 8193.
			return (ushort)(lsb | msb << 7);
		}

		/// <summary>
		/// Splits a 14 bit value into 2x7 bit data bytes.
		/// </summary>
		/// <param name="bits14">The value as an unsigned 32 bit value to allow conversion from floating point etc.</param>
		/// <param name="msb">The most significant bits stored in a 7 bit data byte.</param>
		/// <param name="lsb">The least significant bits stored in a 7 bit data byte.</param>
		internal static void DataBytesFrom14Bits(uint bits14, out byte msb, out byte lsb)
		{
			// Clamp the value to 14 bits first.
			bits14 &= Max14BitValue;
			// Keeps only the low 7 bits; for 8193 this gives lsb 1 and msb 64.
			lsb = (byte)(bits14 & 0b1111111);
			// After the 14-bit mask, the shift leaves at most 7 bits, so msb is always 0..127.
			msb = (byte)(bits14 >> 7);
		}

		/// <summary>
		/// Packs 8 bit bytes into 7 bit data bytes. Each group of up to 7 bytes is preceded by a byte holding their top bits.
		/// </summary>
		/// <param name="input">The input bytes to pack.</param>
		internal static List<byte> SwizzleTo7Bits(IList<byte> input)
		{
			// Output length is input length plus one header byte per group of up to 7, so 8 input
			// bytes become 10.
			List<byte> result = new List<byte>();
			int index = 0;
			int remaining = input.Count;
			while (remaining != 0)
			{
				// Always do a maximum of 7 at a time.
				int numbytes = Math.Min(remaining, 7);
				// A placeholder for the group's top-bit byte, filled in as each data byte is
				// copied.
				result.Add(0);
				int topbyteindex = result.Count - 1;
				// The first byte of a group maps to bit 6 and the seventh to bit 0, so the header
				// stays 7-bit clean.
				byte bit = 0b1000000;
				while (numbytes-- != 0)
				{
					byte byt = input[index++];
					remaining--;
					if ((byt & 0b10000000) != 0)
					{
						// The stripped top bit of the input byte is recorded in the header at this
						// byte's position.
						result[topbyteindex] |= bit;
					}
					result.Add((byte)(byt & 0b01111111));
					bit >>= 1;
				}
			}
			return result;
		}

		/// <summary>
		/// Unpacks 7 bit data bytes, where each group of up to 7 bytes is preceded by a byte holding their top bits, into 8 bit bytes.
		/// </summary>
		/// <param name="input">The input bytes to unpack.</param>
		internal static List<byte> SwizzleTo8Bits(IList<byte> input)
		{
			// An empty input returns an empty list; a trailing header with no data bytes adds
			// nothing.
			List<byte> result = new List<byte>();
			int index = 0;
			int remaining = input.Count;
			while (remaining != 0)
			{
				// The first byte of every group is the header of top bits, never data.
				byte topBits = input[index++];
				remaining--;
				// Always do a maximum of 7 at a time.
				int numbytes = Math.Min(remaining, 7);
				byte bit = 0b1000000;
				while (numbytes-- != 0)
				{
					result.Add((byte)(input[index++] & 0b01111111));
					remaining--;
					// The bits are the same order in the top byte so we use the same bit mask as for the main byte.
					if ((topBits & bit) != 0)
					{
						// Restores bit 7 on the byte just added, undoing what SwizzleTo7Bits
						// stripped.
						result[result.Count - 1] |= 0b10000000;
					}
					bit >>= 1;
				}
			}
			return result;
		}

		// Max value for 14 bits = 2^14 - 1
		internal const uint Max14BitValue = 16383u;
		/// <summary>
		/// Largest value a single MIDI data byte can carry.
		/// </summary>
		internal const byte Max7BitValue = 127;

	}
	
}
