using System;

namespace SuperWingman.MidiCommunication
{
    /// <summary>
    /// A class which represents the changing of connection status, including the new status.
    /// </summary>
    public class ConnectStatusArgs : EventArgs
    {
        /// <summary>
        /// Create ConnectStatusArgs, notifying subscribers as to the new status.
        /// </summary>
        /// <param name="status">The new status</param>
        public ConnectStatusArgs(ConnectionStatus status)
        {
            // The status is set only here and cannot change afterwards, so every subscriber sees
            // the same value.
            this.Status = status;
        }

        /// <summary>
        /// The new connection status of the application.
        /// </summary>
        public ConnectionStatus Status { get; }

    }
}
