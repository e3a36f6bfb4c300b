using System;
using System.Diagnostics;
using SuperWingman.MidiCommunication.MidiMessageHandlers;

namespace SuperWingman.MidiCommunication
{
	/// <summary>
	/// Splits a raw MIDI byte stream into whole messages, keeping state across calls so a message
	/// may span several ReceiveData calls.
	/// </summary>
	internal class MidiFramer
	{
		private readonly IMidiMessageHandler MessageHandler;
		private byte[] Buffer;
		private Stopwatch Stopwatch;
		private int Count;
		private byte RunningStatus;
		private int Needed;
		private bool InSysEx;
		bool Log = false;

		internal MidiFramer(IMidiMessageHandler messageHandler)
		{
			if (messageHandler == null)
			{
				throw new ArgumentNullException(nameof(messageHandler));
			}
			MessageHandler = messageHandler;
			// Three bytes hold the largest channel or system common message; SysEx is passed as a
			// slice of the caller's array instead.
			Buffer = new byte[3];
			Stopwatch = new Stopwatch();
		}

		/// <summary>
		/// SysEx segments handed to the handler point into msg, so the handler must use or copy
		/// them before this call returns.
		/// </summary>
		public void ReceiveData(byte[] msg, int offset, int count, long timestamp)
		{
			try
			{

				if (Log)
				{
					if (!Stopwatch.IsRunning)
					{
						Stopwatch.Start();
					}
					else
					{
						Stopwatch.ElapsedMilliseconds.ToString();
						Stopwatch.Restart();
					}
				}

				// Must keep these so we can send MIDI Real Time messages that come in the middle of a SysEx
				// message in one go.
				int SysExStart = (InSysEx ? offset : -1);
				for (int i = 0; i < count; ++i, offset++)
				{
					// This is the next byte of data.
					byte msgByte = msg[offset];
					// Promotes the byte to int so it can be compared with the status ranges below.
					int status = msgByte & 0xFF;
					if (status >= 0x80) // Is it a status (command) byte?
					{
						if (status < 0xF0) // Is it a channel voice message?
						{
							// Running status lets later data bytes with no status byte reuse this
							// one.
							RunningStatus = msgByte;
							Count = 1;
							// Needed counts the data bytes still missing; Count starts at 1
							// because slot 0 is kept for the status byte.
							Needed = MidiConstants.GetBytesPerMessage(RunningStatus) - 1;
						}
						else if (status < 0xF8) // Is it a 0xF0-0xF7 message?
						{
							// System messages cancel running status, so data bytes after them are
							// dropped until a new channel status arrives.
							RunningStatus = 0;
							if ((byte)status == MidiConstants.STATUS_SYSTEM_EXCLUSIVE) // SysEx start?
							{
								InSysEx = true;
								SysExStart = offset;
							}
							else if ((byte)status == MidiConstants.STATUS_END_SYSEX) // SysEx end?
							{
								if (InSysEx)
								{
									// The segment runs from the SysEx start or the last resume
									// point through F7 inclusive.
									MessageHandler.HandleMessage(new ArraySegment<byte>(msg, SysExStart, offset - SysExStart + 1));
									InSysEx = false;
									SysExStart = -1;
								}
							}
							else // 0xF1-0xF6
							{
								// System common messages are held in Buffer but never sent,
								// because RunningStatus is 0 and the data-byte path is skipped.
								Buffer[0] = msgByte;
								Count = 1;
								Needed = MidiConstants.GetBytesPerMessage(msgByte) - 1;
							}
						}
						else // 0xF8-0xFF
						{
							// Realtime bytes may arrive inside SysEx, so the SysEx bytes before
							// them are sent first to keep the order.
							if (InSysEx && offset - SysExStart > 0)
							{
								MessageHandler.HandleMessage(new ArraySegment<byte>(msg, SysExStart, offset - SysExStart));
							}
							if (InSysEx)
							{
								// Indicate sysex is resumed by the next byte (i.e. after the realtime message we're about to process).
								SysExStart = offset + 1;
							}
							MessageHandler.HandleMessage(new ArraySegment<byte>(msg, offset, 1));
							// Pretend message ended with a SysEx End if the realtime message was a MIDI reset message.
							// Done after the call to process the realtime message above since because the last segment (i.e. the sysex without the reset)
							// must be processed before the reset which we are about to do.
							if (msg[offset] == 0xFF)
							{
								// This is responsible for both resetting the framer if the message stream
								// is junk and for resetting the stream in the same way as if the host sent a
								// Reset message.
								InSysEx = false;
								// After a reset any later data bytes are ignored until a new
								// status byte arrives.
								SysExStart = -1;
							}
						}
					}
					else // Data byte
					{
						// Add it to buffer if this is a normal message, not SysEx message.
						if (!InSysEx && RunningStatus != 0)
						{
							// Data bytes inside SysEx are not buffered; they are sent later as
							// part of the SysEx slice.
							Buffer[Count++] = msgByte;
							if (--Needed == 0)
							{
								// Send the message.
								Buffer[0] = RunningStatus;
								// Buffer is reused, so the segment is only valid during this call.
								MessageHandler.HandleMessage(new ArraySegment<byte>(Buffer, 0, Count));
								// Running status never applies to 0xF0=SYSEX, 0xF7=SYSEX_END, or 0xF1,0xF2,0xf3,0xF4,0xF5,0xF6
								Needed = MidiConstants.GetBytesPerMessage(Buffer[0]) - 1;
								// Resets for the next message under running status, where only
								// data bytes follow.
								Count = 1;
							}
						}
					}
				}
				// If we got to the end of a Sysex segment and haven't handled it, handle it now.
				if (SysExStart >= 0 && SysExStart < offset)
				{
					// Sends the partial SysEx at the end of this chunk; InSysEx stays set so the
					// next chunk goes on from its first byte.
					MessageHandler.HandleMessage(new ArraySegment<byte>(msg, SysExStart, offset - SysExStart));
				}
			}
			catch (Exception e)
			{
				// Errors are reported and swallowed, so a bad chunk does not stop later input; the
				// framer state may be left part-way through a message.
				Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
			}
		}
	}
}
