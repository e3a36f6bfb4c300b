/*
 * Contract for the sound report feature and its field keys. ReportFields maps each
 * SoundReportFields key to an IReportField whose FieldType gives the kind of value it holds. The
 * app sends field edits and output toggles in through handler methods. The model answers with
 * field updates, UI alerts, editing permission changes, and the start and end of report
 * generation, all through events.
 */
using System;
using System.Collections.Generic;
using SuperWingman.Views;
using Xamarin.Forms;

namespace SuperWingman.Models.SoundReportsModel
{
    /// <summary>
    /// Roll is 0 and the rest count up, so ToneLevel is 23.
    /// </summary>
    public enum SoundReportFields
    {
        Roll = 0,
        Date,
        Session,
        Producer,
        Director,
        Job,
        Location,
        SoundMixer,
        Phone,
        Email,
        Client,
        BoomOp,
        ProdCo,
        ProdCoPhone,
        Microphone,
        Comment,
        Media,
        FileTypeSSD,
        FileTypeSD1,
        FiletypeSD2,
        SampleRate,
        FrameRate,
        BitDepth,
        ToneLevel
    }

    /// <summary>
    /// A single report value; Clear resets it whatever its FieldType.
    /// </summary>
    public interface IReportField
    {
        ReportFieldType FieldType { get; }
        void Clear();
    }

    public interface ISoundReportModel
    {
        // UI Alerts
        event EventHandler<AlertArgs> SendUIAlert;

        //message from model to controller
        event EventHandler<SoundReportFieldArgs> ReportFieldUpdated;
        event EventHandler AllowEditingUpdated;

        event EventHandler GeneratingReport;
        event EventHandler GenerationComplete;

        void OnCreateReport(object sender, EventArgs e);
        void ReportFieldUpdatedByApp(object sender, SoundReportFieldArgs e);

        void OnSSDToggled(object sender, ToggledEventArgs e);
        void OnSD1Toggled(object sender, ToggledEventArgs e);
        void OnSD2Toggled(object sender, ToggledEventArgs e);
        void OnCSVToggled(object sender, ToggledEventArgs e);
        void OnParentToggled(object sender, ToggledEventArgs e);
        void OnZipToggled(object sender, ToggledEventArgs e);
        void OnPDFToggled(object sender, ToggledEventArgs e);

        Dictionary<SoundReportFields, IReportField> ReportFields { get; }
        bool AllowEditing { get; }
    }

    /// <summary>
    /// Outcome of report generation: Success is 0, and the failure values are split by cause.
    /// </summary>
    public enum SoundReportStatus
    {
        Success = 0,
        InProgress,
        FailedNoTakes,
        FailedWP,
        Failed,
        AllFilesSent
    }
    
}
