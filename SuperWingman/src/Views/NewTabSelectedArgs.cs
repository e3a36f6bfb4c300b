/*
 * Event data carrying the Tabs value that has just been selected.
 */
using System;

namespace SuperWingman.Views
{
    public class NewTabSelectedArgs : EventArgs
    {
        public NewTabSelectedArgs(Tabs selectedTab)
        {
            SelectedTab = selectedTab;
        }

        public Tabs SelectedTab { get; }
    }
}
