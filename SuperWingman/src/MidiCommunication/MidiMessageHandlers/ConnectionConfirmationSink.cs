using System;
using System.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    /// <summary>
    /// 
    /// Connection messages have the following general format.
    /// Byte
    /// 0       0xF0 SysEx status byte indicates the start of a SysEx message 
    /// 1       0x00 SysEx extended ID marker 
    /// 2-3     0x02 0x2B Manufacturer ID
    /// 4       Message Category
    /// 5       Message
    /// 6-10    Message data    
    /// 
    /// Connection confirmation
    /// 0       0xF0 SysEX status byte 
    /// 1       0x00 SysEx extended ID marker 
    /// 2-3     0x02 0x2B Manufacturer ID
    /// 4       TelneMex.ConnectionCategory.Connection
    /// 5       ConnectionMessage.Confirmation
    /// 6       0x00 Connection success indication
    /// </summary>
    internal sealed class ConnectionConfirmationSink : SystemExclusiveSinkBase
	{
		private readonly MidiController _controller;
		public ConnectionConfirmationSink(MidiController controller)
		{
			if (controller == null)
			{
				throw new ArgumentNullException(nameof(controller));
			}
			_controller = controller;
		}

		protected override void OnDataAppended()
		{
			CheckComplete();
		}

		private void CheckComplete()
		{
			if (Data[Data.Count - 1] != MidiConstants.STATUS_END_SYSEX)
			{
				// Not a complete message yet
				return;
			}
			int successindicator = 6;
			// Message byte 6 has to exist before it is read.
			if (Data.Count <= successindicator)
			{
				return;
			}
			// Any value other than ConnectionSuccess is reported as a failure.
			_controller.OnConnectionConfirmation(Data[successindicator] == TelneMex.ConnectionSuccess);
		}
	}
}
