/*
 * Builds the mobile sound-report tab: one row per entry in the report model's field dictionary,
 * switches choosing which file sets and formats go into a report, and a button to create it. Edits
 * and switch changes leave through this view's events, which the constructor wires straight to the
 * report model's handlers. Values coming back from the device arrive through ReportFieldUpdated
 * and are written into the matching row. The model's AllowEditing flag enables or disables the
 * rows and switches, and the transport state separately enables the report button only while
 * stopped.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Models.SoundReportsModel;
using SuperWingman.Models.TransportModel;

namespace SuperWingman.Views.ReportsView
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportsTabMobile : ContentView
    {
        readonly ITransportModel _transportModel;
        readonly ISoundReportModel _ReportModel;

        /// <summary>
        /// Label text and entry width for each report field. Every key in the model's ReportFields
        /// must appear here, or the Dictionary indexer in the constructor throws
        /// KeyNotFoundException. CurrentSelection rows use only the label and ignore the width.
        /// </summary>
        static readonly Dictionary<SoundReportFields, (string label, int entryWidth)> reportRowInfo =
            new Dictionary<SoundReportFields, (string label, int entryWidth)> {
                {SoundReportFields.Session, ("Session:", 30) },
                {SoundReportFields.Producer, ("Producer:", 30) },
                {SoundReportFields.Director, ("Director:", 30) },
                {SoundReportFields.Job, ("Job:", 20)},
                {SoundReportFields.Date, ("Date:", 30) },
                {SoundReportFields.Location, ("Location:", 32) },
                {SoundReportFields.SoundMixer, ("Sound Mixer:", 30) },
                {SoundReportFields.Phone, ("Phone:", 25) },
                {SoundReportFields.Email, ("Email:", 40) },
                {SoundReportFields.Client, ("Client:", 30) },
                {SoundReportFields.BoomOp, ("Boom Operator:", 30) },
                {SoundReportFields.ProdCo, ("Prod Company:", 30) },
                {SoundReportFields.ProdCoPhone, ("Prod Co. Phone:", 25) },
                {SoundReportFields.Microphone, ("Microphone:", 32) },
                {SoundReportFields.Comment, ("Comment:", 32) },
                {SoundReportFields.Roll, ("Roll:", 32) },
                {SoundReportFields.Media, ("Media:", 30) },
                {SoundReportFields.FileTypeSSD, ("File Type (SSD):", 30) },
                {SoundReportFields.FileTypeSD1, ("File Type (SD1):", 30) },
                {SoundReportFields.FiletypeSD2, ("File Type (SD2):", 30) },
                {SoundReportFields.SampleRate, ("Sample Rate:", 30) },
                {SoundReportFields.FrameRate, ("Frame Rate:", 30) },
                {SoundReportFields.BitDepth, ("Bit Depth:", 30) },
                {SoundReportFields.ToneLevel, ("Tone Level:", 30) }
            };

        /// <summary>
        /// InitializeComponent must run first so that ReportRows and the switches exist. Each
        /// private event is subscribed to the model here, so the Invoke calls below always have a
        /// handler.
        /// </summary>
        public ReportsTabMobile(ISoundReportModel reportModel, ITransportModel transport)
        {
            InitializeComponent();
            _ReportModel = reportModel;
            _ReportModel.ReportFieldUpdated += OnReportFieldUpdated;
            _ReportModel.AllowEditingUpdated += OnAllowEditingUpdated;
            FieldUpdated += _ReportModel.ReportFieldUpdatedByApp;
            CreateReport += _ReportModel.OnCreateReport;
            SSDToggled += _ReportModel.OnSSDToggled;
            SD1Toggled += _ReportModel.OnSD1Toggled;
            SD2Toggled += _ReportModel.OnSD2Toggled;
            CSVToggled += _ReportModel.OnCSVToggled;
            ParentToggled += _ReportModel.OnParentToggled;
            PDFToggled += _ReportModel.OnPDFToggled;
            ZipToggled += _ReportModel.OnZipToggled;

            // Each key in ReportFields yields one row, so OnReportFieldUpdated can stop at the
            // first row whose Field matches.
            foreach (var report in _ReportModel.ReportFields)
            {
                IReportRow row;
                // The date type falls to the default ReportRow here; OnReportFieldUpdated
                // handles DateField rows as either DateCell or ReportRow.
                switch (report.Value.FieldType)
                {
                    case ReportFieldType.StringField:
                        // Session is the only string field that gets an EditableSelector.
                        // OnReportFieldUpdated relies on this when it casts a Session row to
                        // EditableSelector.
                        if (report.Key == SoundReportFields.Session)
                            row = new EditableSelector(reportRowInfo[report.Key].label, report.Key, reportRowInfo[report.Key].entryWidth);
                        else
                            row = new ReportRow(reportRowInfo[report.Key].label, report.Key, reportRowInfo[report.Key].entryWidth);
                        break;
                    case ReportFieldType.IndexField:
                        row = new CurrentSelection(reportRowInfo[report.Key].label, report.Key);
                        break;
                    default:
                        row = new ReportRow(reportRowInfo[report.Key].label, report.Key, reportRowInfo[report.Key].entryWidth);
                        break;
                }

                // A row that is not a ViewCell is dropped without a height or edit handler, so it
                // never reaches ReportRows.
                if (row is ViewCell cell)
                {
                    row.Height = 40;
                    row.FieldEdited += EditorCompletedSendUpdate;
                    ReportRows.Add(cell);
                }              
            }
           
            // These run after every row has been added, so defaults and the editable state reach
            // each row.
            SetUIDefualts();
            SetEditable();

            _transportModel = transport;
            // This is subscribed last, so the transport state can later override the report button
            // that SetEditable has just set.
            _transportModel.TransportStateChanged += _transportModel_TransportStateChanged;
        }

        /// <summary>
        /// Called on transport changes, this writes ReportButton.IsEnabled, as SetEditable also
        /// does, so whichever of the two runs last decides the button's state.
        /// </summary>
        void _transportModel_TransportStateChanged(object sender, TransportStatusArgs e) => HandleTransportStateChanged(e.TransportState);

        /// <summary>
        ///   This will only listen for status updates for the "Report" button.
        /// </summary>
        void HandleTransportStateChanged(TransportState state) => ReportButton.IsEnabled = state.IsStopped();

        /// <summary>
        ///  Reset all the fields to their defaults
        /// </summary>
        void SetUIDefualts()
        {
            // Each entry is cast back to IReportRow, which holds because only IReportRow instances
            // were added in the constructor.
            foreach (ViewCell row in ReportRows)
                (row as IReportRow).SetDefault();

            PDFSwitch.IsToggled = false;
            SSDSwitch.IsToggled = false;
            SD1Switch.IsToggled = false;
            SD2Switch.IsToggled = false;
            CSVSwitch.IsToggled = false;
            PDFSwitch.IsToggled = false;
            ParentSwitch.IsToggled = false;
            // Every output switch has just been turned off, so EnableZip disables the zip switch
            // and label.
            EnableZip();
        }


        void OnAllowEditingUpdated(object sender, EventArgs args) => SetEditable();


        /// <summary>
        ///  Check if fields should be editable
        /// </summary>
        void SetEditable()
        {
            // The same AllowEditing value goes to every row, switch and the report button.
            foreach (ViewCell row in ReportRows)
                (row as IReportRow).Enable(_ReportModel.AllowEditing);

            SSDSwitch.IsEnabled = _ReportModel.AllowEditing;
            SD1Switch.IsEnabled = _ReportModel.AllowEditing;
            SD2Switch.IsEnabled = _ReportModel.AllowEditing;
            CSVSwitch.IsEnabled = _ReportModel.AllowEditing;
            ParentSwitch.IsEnabled = _ReportModel.AllowEditing;
            PDFSwitch.IsEnabled = _ReportModel.AllowEditing;
            ReportButton.IsEnabled = _ReportModel.AllowEditing;
            // EnableZip sets both the zip switch and its label from CSV/PDF. The next line then
            // sets ZipSwitch from AllowEditing alone, while ZipLabel keeps the CSV/PDF result.
            EnableZip();
            ZipSwitch.IsEnabled = _ReportModel.AllowEditing;
        }

        /// <summary>
        /// Sync a report field with the one on the device
        /// </summary>

        void OnReportFieldUpdated(object sender, SoundReportFieldArgs args)
        {
            // A row is updated only if its Field equals the field named in the args.
            foreach (IReportRow row in ReportRows)
            {
                if (args.Field == row.Field)
                {
                    // The new value is read from the model's dictionary, not carried in the args.
                    var rf = _ReportModel.ReportFields[args.Field];
                    switch (rf.FieldType)
                    {
                        case ReportFieldType.IndexField:
                            if (row is CurrentSelection selector)
                            {
                                // The flag is raised only around this one SelectedIndex
                                // assignment, which marks that change as coming from the device.
                                selector.UpdateFromDevice = true;
                                selector.SelectedIndex = (rf as IndexField).Index;
                                selector.UpdateFromDevice = false;
                            }
                            break;
                        case ReportFieldType.StringField:
                            if (row.Field == SoundReportFields.Session)
                            {
                                (row as EditableSelector).Content = (rf as StringField).FieldValue;
                            }
                            else
                                (row as ReportRow).Content = (rf as StringField).FieldValue;
                            break;
                        case ReportFieldType.DateField:
                            // A DateCell takes the value itself. A plain ReportRow shows it as
                            // text through the value's default ToString.
                            if (row is DateCell dateCell)
                                dateCell.DateValue = (rf as DateField).FieldValue;
                            else if (row is ReportRow dateRow)
                                dateRow.Content = (rf as DateField).FieldValue.ToString();
                            break;
                    }
                    // Each field has only one row, so the search stops after the first match.
                    break;
                }
            }
        }

        /// <summary>
        /// Event for entry has been updated and needs to send to app
        /// </summary>
        public event EventHandler<SoundReportFieldArgs> FieldUpdated;
        /// <summary>
        /// Row edits are forwarded unchanged, with this view as the sender, to the model's
        /// ReportFieldUpdatedByApp.
        /// </summary>
        void EditorCompletedSendUpdate(object sender, SoundReportFieldArgs e) => FieldUpdated.Invoke(this, e); 
        

        void SetThumbColor(Switch sw, bool onOff) {
        }

        /// <summary>
        /// Create report event for tabhost
        /// </summary>
        event EventHandler CreateReport;
        /// <summary>
        /// The button press goes to the model's OnCreateReport with this view as the sender.
        /// </summary>
        void CreateReportPressed(object sender, EventArgs args) => CreateReport.Invoke(this, args);


        /// <summary>
        /// Saving files switch event
        /// </summary>
        event EventHandler<ToggledEventArgs> SSDToggled;
        /// <summary>
        /// Each toggle handler passes the switch's ToggledEventArgs unchanged to the matching model
        /// handler.
        /// </summary>
        void OnSSDToggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            SSDToggled.Invoke(this, e);
        }

        event EventHandler<ToggledEventArgs> SD1Toggled;
        /// <summary>
        /// Forwards the SD1 switch change to the model's OnSD1Toggled.
        /// </summary>
        void OnSD1Toggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            SD1Toggled.Invoke(this, e);
        }

        event EventHandler<ToggledEventArgs> SD2Toggled;
        /// <summary>
        /// Forwards the SD2 switch change to the model's OnSD2Toggled.
        /// </summary>
        void OnSD2Toggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            SD2Toggled.Invoke(this, e);
        }

        event EventHandler<ToggledEventArgs> CSVToggled;
        /// <summary>
        /// CSV output affects zip availability, so EnableZip runs after the model has been told.
        /// </summary>
        void OnCSVToggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);

            CSVToggled.Invoke(this, e);
            EnableZip();
        }

        event EventHandler<ToggledEventArgs> PDFToggled;
        /// <summary>
        /// PDF output affects zip availability too, so EnableZip runs after forwarding, as with
        /// CSV.
        /// </summary>
        void OnPDFToggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);

            PDFToggled.Invoke(this, e);
            EnableZip();
        }

        event EventHandler<ToggledEventArgs> ParentToggled;
        /// <summary>
        /// Forwards the parent switch change to the model's OnParentToggled.
        /// </summary>
        void OnParentToggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            ParentToggled.Invoke(this, e);
        }

        event EventHandler<ToggledEventArgs> ZipToggled;
        /// <summary>
        /// Forwards the zip switch change to the model's OnZipToggled.
        /// </summary>
        void OnZipToggled(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            ZipToggled.Invoke(this, e);
        }

        void EnableZip()
        {
            // With CSV on and PDF off, on is true and zip is enabled. With both off, on is false,
            // and the zip switch and label are disabled.
            var on = CSVSwitch.IsToggled || PDFSwitch.IsToggled;
            ZipSwitch.IsEnabled = on;
            ZipLabel.IsEnabled = on;
        }

    }
}
