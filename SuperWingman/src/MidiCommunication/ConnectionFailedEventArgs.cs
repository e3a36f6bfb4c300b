namespace SuperWingman.MidiCommunication
{
    /// <summary>
    /// Event arguments for the ConnectionFailed event in IEightSeriesMidiController.
    /// </summary>
    public class ConnectionFailedEventArgs
    {
        /// <summary>
        /// Create ConnectionFailedEventArgs, with reason for failure.
        /// </summary>
        /// <param name="reason">Why the connection failed</param>
        public ConnectionFailedEventArgs(ConnectionFailureReason reason)
        {
            // Does not derive from EventArgs, so it cannot be used as the argument type of a
            // standard EventHandler.
            Reason = reason;
        }

        /// <summary>
        /// The reason the connection failed.
        /// </summary>
        public ConnectionFailureReason Reason { get; }
    }
}
