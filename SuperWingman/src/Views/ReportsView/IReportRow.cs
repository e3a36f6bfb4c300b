/*
 * Contract for a sound report row that names its field, exposes a FieldEdited event, and can be
 * enabled, reset and resized.
 */
namespace SuperWingman.Views.ReportsView
{
    using System;
    using SuperWingman.Models.SoundReportsModel;

    public interface IReportRow
    {
        /// <summary>
        /// Gets the field.
        /// </summary>
        SoundReportFields Field { get; }

        event EventHandler<SoundReportFieldArgs> FieldEdited;

        void Enable(bool enable);
        void SetDefault();
        double Height { get; set; }
    }
}
