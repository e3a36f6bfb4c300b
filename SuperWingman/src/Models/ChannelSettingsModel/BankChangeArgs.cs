/*
 * Event data carrying the number of presses that made a bank change.
 */
using System;

namespace SuperWingman.Models.ChannelSettingsModel
{
    public class BankChangeArgs : EventArgs
    {
        public BankChangeArgs(int numberOfPresses)
        {
            NumberOfPresses = numberOfPresses;
        }

        public int NumberOfPresses { get; }
    }
}
