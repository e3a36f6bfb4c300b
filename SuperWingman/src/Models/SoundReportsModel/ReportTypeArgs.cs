/*
 * Event arguments that carry a report email type to listeners.
 */
using System;

namespace SuperWingman.Models.SoundReportsModel
{
    public class ReportTypeArgs : EventArgs
    {
        public ReportTypeArgs( ReportEmailType reportType )
        {
            ReportType = reportType;
        }

        public ReportTypeArgs( int selectedIndex )
        {
            // The index is cast directly, so index 2 becomes enum value 2, and undefined values
            // are not rejected.
            ReportType = (ReportEmailType)selectedIndex;
        }

        public ReportEmailType ReportType { get; }
    }
}
