using System;

namespace SuperWingman.MidiCommunication
{
    /// <summary>
    /// Event arguments for the Fader event in IEightSeriesMidiController.
    /// </summary>
    public class FaderEventArgs : EventArgs
    {
        /// <summary>
        /// Create FaderEventArgs by passing in a new value.
        /// </summary>
        /// <param name="newValue">The new level of the fader</param>
        public FaderEventArgs(double newValue)
        {
            // The value is passed through unchanged; no range is enforced here.
            this.NewValue = newValue;
        }

        /// <summary>
        /// Get the new level recieved by the MIDI fader press.
        /// </summary>
        public double NewValue { get; }
    }
}
