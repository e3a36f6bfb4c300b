/*
 * Base for sinks that each collect one system exclusive message. Every Append adds the chunk to
 * the buffer and calls OnDataAppended, so subclasses re-check the buffer after each chunk and act
 * once it ends in 0xF7.
 */
using System.Collections.Generic;
using System.Text;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal abstract class SystemExclusiveSinkBase : ISystemExclusiveSink
    {
        // data in will be the whole buffer for a message, including the
        // F0 and F7 start and end codes.
        readonly List<byte> _data;

        protected abstract void OnDataAppended();

        public SystemExclusiveSinkBase()
        {
            _data = new List<byte>();
        }

        protected IReadOnlyList<byte> Data => _data;

        public void Append(IReadOnlyList<byte> data)
        {
            _data.AddRange(data);
            OnDataAppended();
        }


        /// <summary>
        /// Drops the collected bytes before OnCancel runs, so overrides see an empty Data.
        /// </summary>
        public void Cancel()
        {
            _data.Clear();
            OnCancel();
        }

        void ISystemExclusiveSink.DebugDumpData()
        {
            if (_data.Count > 0) {
                // Writes the buffer to the debug output as space-separated two-digit hex bytes.
                StringBuilder builder = new StringBuilder(this._data.Count * 2);
                foreach (byte b in _data)
                    builder.AppendFormat("{0:x2} ", b);
                System.Diagnostics.Debug.WriteLine(builder.ToString());
            }
        }

        protected virtual void OnCancel()
        {
        }
    }
}
