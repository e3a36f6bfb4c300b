/*
 * Event argument types for sound report changes: a base type names the changed field, two
 * subclasses add a date or integer value for that field, and a separate header type carries the
 * report length and name. A listener can read Field from either subclass and then downcast to get
 * the value.
 */
using System;

namespace SuperWingman.Models.SoundReportsModel
{
    public class SoundReportFieldArgs : EventArgs
    {
        public SoundReportFieldArgs(SoundReportFields field)
        {
            Field = field;
        }

        public SoundReportFields Field { get; } 
    }
    
    public class SoundReportDateArgs : SoundReportFieldArgs
    {
        public SoundReportDateArgs(SoundReportFields field, DateTime dateValue) : base(field)
        {
            DateValue = dateValue;
        }

        public DateTime DateValue { get; } 
    }

    public class SoundReportHeaderArgs : EventArgs
    {
        /// <summary>
        /// Both values are fixed at construction and exposed read-only.
        /// </summary>
        public SoundReportHeaderArgs( uint reportLength, string reportName )
        {
            ReportLength = reportLength;
            ReportName   = reportName;
        }
        public uint ReportLength { get; }
        public string ReportName { get; }
    }

    public class SoundReportIntArgs : SoundReportFieldArgs
    {
        public SoundReportIntArgs(SoundReportFields field, int content) : base(field)
        {
            Content = content;
        }

        public int Content { get; } 
    }
}
