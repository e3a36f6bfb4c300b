namespace SuperWingman.MidiCommunication
{
	internal static class SysExId
	{
		/// <summary>
		/// A three-byte manufacturer ID whose first byte is 0x00; only the last two bytes are
		/// stored here.
		/// </summary>
		public static readonly byte[] Mackie = new byte[] { 0x00, 0x66 };
		/// <summary>
		/// Used after ExtendedIdMarker, so the full ID on the wire is 00 02 2B.
		/// </summary>
		public static readonly byte[] RenveVex = new byte[] { 0x02, 0x2b };
		
		// Universal ID's
		public const byte ExtendedIdMarker = 0x00;
		public const byte UniversalNonRealTime = 0x7E;
		public const byte UniversalRealTime = 0x7F;
	}

	public static class TelneMex
	{
		/// <summary>
		/// Needs at least 5 bytes: F0, 00, the two ID bytes and the category; the message number is
		/// not checked.
		/// </summary>
		public static bool IsConnectionMessage(System.Collections.Generic.IReadOnlyList<byte> message)
		{
			bool isValidConnectionMessage = false;

			// The Count check comes first so the indexing that follows can never go out of range.
			if (message.Count >= 5 
				&& message[0] == MidiConstants.STATUS_SYSTEM_EXCLUSIVE
				&& message[1] == SysExId.ExtendedIdMarker
				&& message[2] == SysExId.RenveVex[0]
				&& message[3] == SysExId.RenveVex[1]
				&& message[4] == (byte)Category.Connection)
			{
				isValidConnectionMessage = true;
			}

			return isValidConnectionMessage;
		}

		/// <summary>
		/// Sent in byte 4 of every message using this manufacturer ID.
		/// </summary>
		public enum Category : byte
		{
			Connection = 0x00,          // Connection handshake messages
			Info = 0x01,                // Info messages (timecode, transport state, status)
			Meters = 0x02,              // Meter data messages
			TakeList = 0x03,            // File system / remote control related messages
			SoundReports = 0x04,        // Sound Reports file sync (bidirectional)
			Test = 0x05,                // Test-related messages
			ListMenu = 0x06,            // Show a menu of items on the remote device (i.e. file selector)
			Routing = 0x07,             // Configure Eight Series I/O routing
			CL16 = 0x20,                // CL16 related messages
			/// <summary>
			/// Max and Reserved share 0x7F, the largest value a 7-bit data byte can hold.
			/// </summary>
			Max = 0x7F,                 // End of defined categories
			Reserved = 0x7F             // Reserved 
		}

		/// <summary>
		/// Sent in byte 5 of a Connection category message; [Host] marks messages this app sends
		/// and [8Series] marks messages the device sends.
		/// </summary>
		public enum ConnectionMessage : byte
		{
			Request = 0x00,                 // [Host]: Initial Connection Request
			Confirmation = 0x01,            // [8Series]: Connection completed
			Disconnect = 0x02,              // [8Series]: Disconnect message
			GetDeviceInfo = 0x03,           // [Host]: Request JSON-formatted device info
			Deviceinfo = 0x04,              // [8Series]: Device info
			/// <summary>
			/// Answered by AuthenticationChallengeSink with a ChallengeResponse.
			/// </summary>
			AuthChallenge = 0x05,           // [8Series]: Connection Authentication Challenge
			ChallengeResponse = 0x06,       // [Host]: Challenge Response
			Ping = 0x07,                    // [8Series]: Connection ping (Heartbeat)
			IdentifyRequest = 0x08,         // [Host]: Connect to specific network device
			PasswordRequest = 0x09,         // [8Series]: Request a password for file transfer
			PasswordResponse = 0x0a,        // [Host]: Response to password request
			PasswordFailed = 0x0b,          // [8Series]: Password is incorrect
			FileTransferModeChange = 0x0c,  // [8Series]: Enter/Exit SoundReports file transfer mode
			RequestFileTransferMode = 0x0d, // [Host]: Request that the device enter file transfer mode
		}

		public enum ConnectionFailureReason : byte
		{
			Unknown = 0x00,             // Unknown failure (Deprecated)
			ChallengeFailed = 0x01,     // Authentication challenge failed
			UnsupportedClient = 0x02,   // Unsupported connected host
			UnsupportedProtocol = 0x03, // Unsupported protocol version
			Max = 0x7F,                 // End of defined failure reasons
			Reserved = 0x7F             // Reserved
		}

		public enum DisconnectionReason : byte
		{
			Unknown = 0x00,             // Unknown disconnection reason (Deprecated)
			UnsupportedDevice = 0x01,   // Unsupported device
			Max = 0x7F,                 // End of defined disconnection reasons
			Reserved = 0x7F             // Reserved
		}

		public enum DeviceInfoFormat
		{
			JSON = 0x00,        // JSON-formatted device info
			Unsupported = 0x7F  // Unsupported device info format
		}

		public const byte ClientId_Unknown = 0x0;
		public const byte ClientId_SD_Remote = 0x01;
		/// <summary>
		/// Byte 6 of a Confirmation message; ConnectionConfirmationSink only tests for
		/// ConnectionSuccess.
		/// </summary>
		public const byte ConnectionSuccess = 0x00;
		public const byte ConnectionFailed = 0x01;

		public enum TakeListMessage : byte
		{
			ListChanged = 0x00,         // [8Series]: Fully Invalidate list cache
			GetListInfo = 0x01,         // [Host]: Request information about current take list
			ListInfo = 0x02,            // [8Series]: Number of items in take list, time of last change

			GetTakeHandles = 0x03,      // [Host]: Request take handles
			TakeHandles = 0x04,         // [8Series]: Packed array of file identifiers

			GetTakeInfo = 0x05,         // [Host]: Requests information on specific takes in the list
			UpdateTake = 0x06,          // [8Series]: Updated information on a specific take

			GetTrackName = 0x07,        // [Host]: Request cached track names

			UpdateRecordTake = 0x08,    // [8Series]: Update to currently recording take info

			UpdateTrackName = 0x09,     // [8Series]: Updated information on a specific track name

			UpdateError = 0x0a,         // [8Series]: Error getting or updating take data

			PlayTake = 0x0b,            // [Host]: Request playback of a specific take. (Play range also possible)

			FalseTake = 0x0c,           // [8Series]: False Take marker set or cleared for a take

			TakeDeleted = 0x0d          // [8Series]: Take Deleted from physical media (but may still be in list)
		};

		public enum InfoMessage : byte
		{
			Timecode = 0x00,        // 8-way byte: hrs (0-23), mins (0-59), secs (0-59), frames (0-59), fps (24,25,29.97,30), running (0,1)
			TransportState = 0x01,  // 4-way byte: state (stop/play/record/pause), pad (0), pad (0), pad (0). This is sent by the unit to the remote.
			Status = 0x02,          // [8Series]: remaining media, remaining time, bitfield (recording, slate trig, disk 1 mounted, disk 2 mounted, overwrite warn, automixer on, etc.)
			TrimRange = 0x03,       // [8Series]: Trim min/max limits
			LinkType = 0x04         // [8Series]: Powered Port A Link Type
		};

		/// <summary>
		/// These are bit flags, so several may be set in one byte; every value fits in the 7 data
		/// bits.
		/// </summary>
		[System.Flags]
		public enum MeterFlags : byte
		{
			None = 0,
			PreFadeLimiterActive = 1,
			PostFadeLimiterActive = 2,
			PreFadeClipped = 4,
			/// <summary>
			/// The Peak, RMS and AutoMix TopBit flags each look like the carried bit 7 of a meter
			/// value that cannot fit in a data byte.
			/// </summary>
			PeakTopBit = 8,
			RMSTopBit = 16,
			AutoMixTopBit = 32,
			PostFadeClipped = 64
		}

		/// <summary>
		/// L and R come first, so numbered bus n is at value n + 1.
		/// </summary>
		public enum Bus : byte
		{
			L = 0,
			R = 1,
			_1 = 2,
			_2 = 3,
			_3 = 4,
			_4 = 5,
			_5 = 6,
			_6 = 7,
			_7 = 8,
			_8 = 9,
			_9 = 10,
			_10 = 11,
			HpL = 12,
			HpR = 13,
			/// <summary>
			/// A count, not a bus; it is also the number of valid values before it.
			/// </summary>
			NumBuses = 14
		}

		public enum ChannelToBusRoute : byte
		{
			Unrouted = 0,
			Prefader = 1,
			Postfader = 2,
			PostSend = 3
		}

		/// <summary>
		/// Laid out like Bus: X n is at value n + 1.
		/// </summary>
		public enum AnalogOutput : byte
		{
			L = 0,
			R = 1,
			X1 = 2,
			X2 = 3,
			X3 = 4,
			X4 = 5,
			X5 = 6,
			X6 = 7,
			X7 = 8,
			X8 = 9,
			X9 = 10,
			X10 = 11,
			/// <summary>
			/// A count, not an output.
			/// </summary>
			NumAnalogOutputs = 12
		}

		public enum AnalogOutputSource : byte
		{
			Silence = 0,
			Channel = 1,
			Bus = 2,
			ComReturn = 3
		}

		public enum ComReturn : byte
		{
			Com1 = 0,
			Com2 = 1,
			Ret1 = 2,
			Ret2 = 3,
			Ret3 = 4,
			Ret4 = 5,
			Ret5 = 6,
			Ret6 = 7,
			/// <summary>
			/// A count, not a source.
			/// </summary>
			NumComReturns = 8
		}

		public enum SoundReportsMessage : byte
		{
			FieldChanged = 0x00,	// [8Series]: Sound Reports file field changed

			FullUpdate = 0x01,		// [Host]: Request full state info (reports, metadata, status, etc.)

			CreateReport = 0x02,	// [Host]: Create a new report UID

			StatusMessage = 0x03,	// [8Series]: Overall status/info of the Sound Reports subsystem 

			RequestStatus = 0x04,	// [Host]: Request Sound Reports Status (both directions, ACK / NAK based?? or just request / receive) - Reports?

			ACK = 0x05,				// ACK (Requires a header V1 and a reference to the last packet number sent)

			NAK = 0x06,				// NAK (Requires a reference to the last packet number sent / received successfully)

			Header = 0x07,			// Packet Header V1 (conveys info about an upcomming transfer including packets and MD5 sums)

			/// <summary>
			/// Up to 1024 bytes of file data, carried in 7-bit form on the wire.
			/// </summary>
			Data = 0x08,			// Data Packet V1 (This is where we transfer up to 1024 bytes of file data)
		};

		public enum RoutingMessage : byte
		{
			UpdateChannelSource = 0x00,             // The source selected for a channel was updated
			UpdateChannelPhantom = 0x01,            // The phantom power state was changed for a channel
			ChannelSourceRestricted = 0x02,         // The source selection for a channel was changed to a different, restricted source
			UpdateChannelToBusRoute = 0x03,         // The connection route for a channel to a bus is updated
			UpdateBusToBusRoute = 0x04,             // The connection route for a bus to a bus is updated
			UpdateComReturnToBusRoute = 0x05,       // The connection route for a com/return to a bus is updated
			CycleChannelToBusRoute = 0x06,          // Moves the connection route from a channel to a bus to the next valid route type
			CycleBusToBusRoute = 0x07,              // Moves the connection route from a bus to a bus to the next valid route type
			CycleComReturnToBusRoute = 0x08,        // Moves the connection route from a com/return to a bus to the next valid route type
			UpdateAnalogOuputRoute = 0x09,          // The output routing fo a given analog output was changed
			CycleAnalogOutputRoute = 0x0A,          // Changes the routing for a given analog output to the next available source
			UpdateAesOutputRoute = 0x0B,            // The AES output routing for a given aes output was changed
			CycleAesOutputRoute = 0x0C,             // Changes the routing for a given aes output to the next available source
			UpdateDanteOutputRoute = 0x0D,          // The Dante output routing for a given dante output was changed
			CycleDanteOutputRoute = 0x0E,           // Changes the routing for a given dante output to the next available source
			UpdateUsbOutputRoute = 0x0F,            // The USB output routing for a given USB output was changed
			CycleUsbOutputRoute = 0x10              // Changes the routing for a given USB output to the next available source
		};

		public enum MeterMessage : byte
		{
			Update = 0x00,          // Audio Meter data
			RequestGroup = 0x01     // Setup Meter Data for Groups of Channels
		};

		public enum MeterGroup : byte
		{
			None = 0x00,    // No current group selection
			/// <summary>
			/// Channel numbers in these group names start at 1.
			/// </summary>
			Chan1_8 = 0x01,     // Channels 1-8 (1-indexed, inclusive, e.g. 1-8 = 8 channels)
			Chan9_16 = 0x02,    // Channels 9-16 (1-indexed, inclusive, e.g. 9-16 = 8 channels)
			Chan17_24 = 0x03,   // Channels 17-24 (1-indexed, inclusive, e.g. 17-24 = 8 channels)
			Chan25_32 = 0x04,   // Channels 25-32 (1-indexed, inclusive, e.g. 25-32 = 8 channels)
			Chan1_16 = 0x05,    // Channels 1-16 (1-indexed, inclusive, e.g. 1-16 = 16 channels)
			Chan17_32 = 0x06,   // Channels 17-32 (1-indexed, inclusive, e.g. 17-32 = 16 channels)
			Chan1_32 = 0x07,    // Channels 1-32
			Returns = 0x08,     // Returns 1-8
			Buses = 0x09,       // Busses L, R, 1-8, HPL, HPR
			Outputs = 0x0A,     // Analog Outputs 1-10, L, R
			CL12 = 0x0B,        // 8-Way for 12-channel CL console. Channels 1-8, Buses 1-4, Returns 1-4
			CL12_AUTOMIX = 0x0C,    // 8-Way for 12-channel CL console automixer input meter
			CL12_DUGAN = 0x0D,  // 8-Way for 12-channel CL console automixer output (Dugan) meter
			CL16 = 0x0E,        // 16-Way combined offampmeter phantom and pk meters
			CL16Channel = 0x0F,     // 16-Way just the channel offampmeter phantom peak meter
			CL16Bus = 0x10,     // 16-way Bus PK reduction meter phased bus
			CL16BusSendOnFaders = 0x11, // 16-way - Bus SIG reduction meter phased bus
			Chan5_12 = 0x12,    // Channels 5-12 (1-indexed, inclusive, e.g. 5-12 = 8 channels)
			Chan13_20 = 0x13,   // Channels 13-20 (1-indexed, inclusive, e.g. 13-20 = 8 channels)
			Chan5_20 = 0x14,    // Channels 5-20 (1-indexed, inclusive, e.g. 5-20 = 16 channels)
			BusesOutputs833 = 0x15, // Busses 1-8, LR, OUT 1-8, LR | 20 channels total

			/// <summary>
			/// A count; every valid group is below this value.
			/// </summary>
			NumGroups = 0x16, // # of total defined groups
		};

		public enum CL16Message : byte
		{
			SetChanStripSetting = 0x04,
			SetGlobalSetting = 0x05,
		}
	}

	internal static class FileDumpId
	{
		public const byte Request = 0x00;
		public const byte Header = 0x01;
		public const byte DataPacket = 0x02;
		/// <summary>
		/// Each of these is a four-character tag.
		/// </summary>
		public static readonly string BinaryFile = "BIN ";
		public static readonly string TextFile = "TEXT";
	}
}
