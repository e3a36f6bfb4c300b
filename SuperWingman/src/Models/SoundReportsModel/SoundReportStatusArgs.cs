/*
 * Event data for a report status from the SDR, turning its raw drive and status bytes into enum
 * values.
 */
using System;

namespace SuperWingman.Models.SoundReportsModel
{
    public class SoundReportStatusArgs : EventArgs
    {
        public SoundReportStatusArgs(byte drive, byte status)
        {
            // Plain casts with no range check, so an unknown byte becomes an unnamed enum value.
            Status = (SoundReportStatus)status;
            Drive = (ScorpioDrives)drive;
        }

        public SoundReportStatus Status { get; }
        public ScorpioDrives Drive { get; }
    }
}
