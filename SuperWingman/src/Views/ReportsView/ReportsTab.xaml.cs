/*
 * Builds a report-editing panel whose rows and export switches mirror an ISoundReportModel and
 * pass user edits back to it. The constructor subscribes to the model's field and
 * editing-permission events and wires this view's own events to the model's handlers. It then
 * builds one row per model field and applies defaults and editability. Row edits and switch
 * toggles are forwarded to the model through those events, while model updates are pushed into the
 * matching row. A transport model separately enables the report button only while the transport is
 * stopped.
 */
using System;
using System.Collections.Generic;
using SuperWingman.Graphics;
using SuperWingman.Models.SoundReportsModel;
using SuperWingman.Models.TransportModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.ReportsView
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportsTab : ContentView
    {
        private readonly ITransportModel _transportModel;

        /// <summary>
        /// Gives each field its row label and a number that is passed as the third constructor
        /// argument to ReportRow and EditableSelector; CurrentSelection rows use only the label. A
        /// field in the model with no entry here throws KeyNotFoundException in the constructor.
        /// </summary>
        private static readonly Dictionary<SoundReportFields, (string, int)> reportRowInfo =
            new Dictionary<SoundReportFields, (string, int)>
            {
                { SoundReportFields.Session, ("Session:", 30) },
                { SoundReportFields.Producer, ("Producer:", 30) },
                { SoundReportFields.Director, ("Director:", 30) },
                { SoundReportFields.Job, ("Job:", 20) },
                { SoundReportFields.Date, ("Date:", 30) },
                { SoundReportFields.Location, ("Location:", 32) },
                { SoundReportFields.SoundMixer, ("Sound Mixer:", 30) },
                { SoundReportFields.Phone, ("Phone:", 25) },
                { SoundReportFields.Email, ("Email:", 40) },
                { SoundReportFields.Client, ("Client:", 30) },
                { SoundReportFields.BoomOp, ("Boom Operator:", 30) },
                { SoundReportFields.ProdCo, ("Prod Company:", 30) },
                { SoundReportFields.ProdCoPhone, ("Prod Co. Phone:", 25) },
                { SoundReportFields.Microphone, ("Microphone:", 32) },
                { SoundReportFields.Comment, ("Comment:", 32) },
                { SoundReportFields.Roll, ("Roll:", 32) },
                { SoundReportFields.Media, ("Media:", 30) },
                { SoundReportFields.FileTypeSSD, ("File Type (SSD):", 30) },
                { SoundReportFields.FileTypeSD1, ("File Type (SD1):", 30) },
                { SoundReportFields.FiletypeSD2, ("File Type (SD2):", 30) },
                { SoundReportFields.SampleRate, ("Sample Rate:", 30) },
                { SoundReportFields.FrameRate, ("Frame Rate:", 30) },
                { SoundReportFields.BitDepth, ("Bit Depth:", 30) },
                { SoundReportFields.ToneLevel, ("Tone Level:", 30) }
            };

        private readonly ISoundReportModel _ReportModel;
        public ReportsTab(ISoundReportModel reportModel, ITransportModel transport)
        {
            InitializeComponent();
            _ReportModel = reportModel;
            _ReportModel.ReportFieldUpdated += OnReportFieldUpdated;
            _ReportModel.AllowEditingUpdated += OnAllowEditingUpdated;

            // These events are wired before any row or switch is touched, so the Invoke calls in
            // the forwarding handlers below have a subscriber and do not throw on a null delegate.
            FieldUpdated += _ReportModel.ReportFieldUpdatedByApp;
            CreateReport += _ReportModel.OnCreateReport;
            SSDToggled += _ReportModel.OnSSDToggled;
            SD1Toggled += _ReportModel.OnSD1Toggled;
            SD2Toggled += _ReportModel.OnSD2Toggled;
            CSVToggled += _ReportModel.OnCSVToggled;
            ParentToggled += _ReportModel.OnParentToggled;
            PDFToggled += _ReportModel.OnPDFToggled;
            ZipToggled += _ReportModel.OnZipToggled;

            // Row type follows the field type: index fields become CurrentSelection, the Session
            // string field becomes EditableSelector, and every other field, including dates,
            // becomes a plain ReportRow.
            foreach (var fieldKV in _ReportModel.ReportFields)
            {
                IReportRow cell;
                switch (fieldKV.Value.FieldType)
                {
                    case ReportFieldType.IndexField:
                        cell = new CurrentSelection(reportRowInfo[fieldKV.Key].Item1, fieldKV.Key);
                        break;
                    case ReportFieldType.StringField:
                        if (fieldKV.Key == SoundReportFields.Session)
                            cell = new EditableSelector(reportRowInfo[fieldKV.Key].Item1, fieldKV.Key, reportRowInfo[fieldKV.Key].Item2);
                        else 
                            cell = new ReportRow(reportRowInfo[fieldKV.Key].Item1, fieldKV.Key, reportRowInfo[fieldKV.Key].Item2);
                        break;
                    default:
                        cell = new ReportRow(reportRowInfo[fieldKV.Key].Item1, fieldKV.Key, reportRowInfo[fieldKV.Key].Item2);
                        break;
                }

                // Only rows that are also ViewCells are subscribed and added, so a row of any
                // other type would not be shown or forward edits.
                if (cell is ViewCell viewCell)
                {
                    cell.FieldEdited += EditorCompletedSendUpdate;
                    ReportRows.Add(viewCell);
                }
            }

            // Defaults run before SetEditable, so rows and switches start reset and are then
            // enabled or disabled by the model's AllowEditing.
            SetUIDefualts();
            SetEditable();

            _transportModel = transport;
            _transportModel.TransportStateChanged += _transportModel_TransportStateChanged;
        }

        private void _transportModel_TransportStateChanged(object sender, TransportStatusArgs e)
        {
            HandleTransportStateChanged(e.TransportState);
        }

        /// <summary>
        /// SetEditable also writes ReportButton.IsEnabled from AllowEditing, so whichever of the
        /// two runs last decides the button's state.
        /// </summary>
        void HandleTransportStateChanged(TransportState state)
        {
            ReportButton.IsEnabled = state.IsStopped();
        }

        /// <summary>
        /// Clears every row and turns all export switches off, then calls EnableZip; with CSV and
        /// PDF both off, the zip switch and its label end up disabled.
        /// </summary>
        private void SetUIDefualts()
        {
            foreach (var cell in ReportRows)
            {
                ((IReportRow)cell).SetDefault();
            }

            PDFSwitch.IsToggled = false;

            SSDSwitch.IsToggled = false;
            SD1Switch.IsToggled = false;
            SD2Switch.IsToggled = false;
            CSVSwitch.IsToggled = false;
            PDFSwitch.IsToggled = false;

            ParentSwitch.IsToggled = false;
            EnableZip();
        }

        private void OnAllowEditingUpdated(object sender, EventArgs args)
        {
            SetEditable();
        }

        /// <summary>
        /// Zip is handled in two steps: EnableZip sets the switch and label from the CSV and PDF
        /// switches, then the next line overwrites the switch with AllowEditing. The label keeps
        /// EnableZip's value.
        /// </summary>
        private void SetEditable()
        {
            foreach (var cell in ReportRows)
            {
                ((IReportRow)cell).Enable(_ReportModel.AllowEditing);
            }

            SSDSwitch.IsEnabled = _ReportModel.AllowEditing;
            SD1Switch.IsEnabled = _ReportModel.AllowEditing;
            SD2Switch.IsEnabled = _ReportModel.AllowEditing;
            CSVSwitch.IsEnabled = _ReportModel.AllowEditing;
            ParentSwitch.IsEnabled = _ReportModel.AllowEditing;
            PDFSwitch.IsEnabled = _ReportModel.AllowEditing;
            ReportButton.IsEnabled = _ReportModel.AllowEditing;
            EnableZip();
            ZipSwitch.IsEnabled = _ReportModel.AllowEditing;
        }

        /// <summary>
        /// Pushes a model value into the row for the given field. The method returns after the
        /// first matching row, so at most one row is updated per event.
        /// </summary>
        private void OnReportFieldUpdated(object sender, SoundReportFieldArgs args)
        {
            foreach (IReportRow cell in ReportRows)
            {
                if (args.Field == cell.Field)
                {
                    var field = _ReportModel.ReportFields[args.Field];
                    switch (field.FieldType)
                    {
                        case ReportFieldType.IndexField:
                            if (cell is CurrentSelection current)
                            {
                                // The flag is true only for the assignment and is cleared right
                                // after, so the row can tell this change apart from one made by
                                // the user.
                                current.UpdateFromDevice = true;
                                current.SelectedIndex = (field as IndexField).Index;
                                current.UpdateFromDevice = false;
                            }
                            return;

                        case ReportFieldType.StringField:
                            if (cell.Field == SoundReportFields.Session)
                                (cell as EditableSelector).Content = (field as StringField).FieldValue;
                            else
                                (cell as ReportRow).Content = (field as StringField).FieldValue;
                            return;

                        case ReportFieldType.DateField:
                            // The constructor builds date fields as plain ReportRows.
                            if (cell is DateCell dateCell)
                                dateCell.DateValue = (field as DateField).FieldValue;
                            else
                                (cell as ReportRow).Content = $"{(field as DateField).FieldValue}";
                            return;
                    }
                }
            }
        }

        public event EventHandler<SoundReportFieldArgs> FieldUpdated;
        
        /// <summary>
        /// Relays a row's edit to FieldUpdated, which the constructor connected to the model's
        /// ReportFieldUpdatedByApp, so user edits reach the model through this view.
        /// </summary>
        private void EditorCompletedSendUpdate(object sender, SoundReportFieldArgs e)
        {
            FieldUpdated.Invoke(this, e);
        }

        /// <summary>
        /// Null is ignored, so a sender that is not a Switch leaves colours unchanged. An on switch
        /// takes the Art.TakeListDataLabel colour and an off switch takes white.
        /// </summary>
        private void SetThumbColor(Switch sw, bool onOff)
        {
            if (sw is null) {
                return;
            }

            if (onOff)
            {
                sw.ThumbColor = Art.TakeListDataLabel;
            }
            else
            {
                sw.ThumbColor = Color.White;
            }
        }


        private event EventHandler CreateReport;
        /// <summary>
        /// Forwards the report button press to the model's OnCreateReport.
        /// </summary>
        private void CreateReportPressed(object sender, EventArgs args)
        {
            CreateReport.Invoke(this, args);
        }

        /// <summary>
        /// Each toggle handler recolours the switch thumb for its new value, then forwards the same
        /// event args to the matching model handler.
        /// </summary>
        private event EventHandler<ToggledEventArgs> SSDToggled;
        void OnSSDToggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            SSDToggled.Invoke(this, e);
        }
        private event EventHandler<ToggledEventArgs> SD1Toggled;
        void OnSD1Toggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            SD1Toggled.Invoke(this, e);
        }
        private event EventHandler<ToggledEventArgs> SD2Toggled;
        void OnSD2Toggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            SD2Toggled.Invoke(this, e);
        }

        private event EventHandler<ToggledEventArgs> CSVToggled;
        void OnCSVToggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            CSVToggled.Invoke(this, e);
            // EnableZip runs after the model has been told, so the zip switch's availability
            // follows the new CSV state.
            EnableZip();
        }
        private event EventHandler<ToggledEventArgs> PDFToggled;
        void OnPDFToggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            PDFToggled.Invoke(this, e);
            // PDF shares this step with CSV because zip is only offered when at least one of them
            // is on.
            EnableZip();
        }

        private event EventHandler<ToggledEventArgs> ParentToggled;
        void OnParentToggle(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            ParentToggled.Invoke(this, e);
        }

        private event EventHandler<ToggledEventArgs> ZipToggled;
        void OnZipToggled(object sender, ToggledEventArgs e)
        {
            SetThumbColor(sender as Switch, e.Value);
            ZipToggled.Invoke(this, e);
        }

        /// <summary>
        /// Zip is enabled when either CSV or PDF is on. For example, CSV on and PDF off enables it,
        /// while both off disables it.
        /// </summary>
        void EnableZip()
        {
            bool csvOrPdf = CSVSwitch.IsToggled || PDFSwitch.IsToggled;
            ZipSwitch.IsEnabled = csvOrPdf;
            ZipLabel.IsEnabled = csvOrPdf;
        }
    }
}
