/*
 * Report field that stores a date and resets it to the current local time when cleared.
 */
using System;

namespace SuperWingman.Models.SoundReportsModel
{
    public class DateField : IReportField
    {
        public DateTime FieldValue { get; set; }
        public ReportFieldType FieldType { get; } = ReportFieldType.DateField;

        public void Clear()
        {
            FieldValue = DateTime.Now;
        }
    }
}
