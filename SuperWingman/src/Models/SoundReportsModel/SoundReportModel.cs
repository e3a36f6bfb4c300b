/*
 * Connects the sound report screen to the SDR over the MIDI controller. Field JSON from the SDR is
 * mirrored into ReportFields, and user edits go back as single-key JSON. Creating a report clears
 * the temp folder, sends a drive bitmask and option bits, and arms TimeoutTimer; the controller's
 * status, header and data events then acknowledge each step and re-arm or stop that timer. When
 * the received text reaches the header's length it is saved as a CSV and/or drawn as a PDF in the
 * temp folder, and after the SDR reports all files sent that folder's contents are emailed,
 * optionally zipped. If no event stops or re-arms the timer in time, its callback ends generation
 * with a failure alert.
 */
using Commons.Music.Midi;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using SuperWingman.MidiCommunication;
using SuperWingman.Utilities;
using SuperWingman.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SuperWingman.Models.SoundReportsModel
{
    public class SoundReportModel : ISoundReportModel
    {
        /// <summary>
        /// Controller whose events drive every handler below and through which all acknowledgements
        /// and field updates are sent back.
        /// </summary>
        private readonly MidiController _MidiContorller;
        // used to save the name of the file on the sound recorder
        private string _FileName = string.Empty;
        // holds the report text as we are reciving it
        private string _ReportText = string.Empty;
        // Time out time for file length event
        private const int FileTimerPeriodMS = 2500;
        // Timer used to keep track of the filelength event timeout
        private readonly Timer TimeoutTimer;
        /// <summary>
        /// Subscribes to all five controller events before the temp folder is prepared, then builds
        /// the timer disabled (infinite due time) so it only runs once a report is requested.
        /// </summary>
        public SoundReportModel(MidiController controller)
        {
            _MidiContorller = controller;
            _MidiContorller.ReportFieldUpdated += OnReportFieldUpdated;
            _MidiContorller.ConnectionStatusUpdated += OnConnectionStatusUpdated;
            _MidiContorller.SoundReportHeaderRecieved += OnHeaderRecieved;
            _MidiContorller.SoundReportDataRecieved += OnDataRecieved;
            _MidiContorller.SoundReportStatusUpdated += OnSoundReportStatusUpdated;
            // On Android a fixed external app-data folder is used; elsewhere it is a dedicated
            // subfolder of the local application data folder.
            _TempFilePath = Device.RuntimePlatform == Device.Android ?
                            AndroidFilePath :
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoundReportTemp");
            VerifyTempDir();
            // The period argument means that once armed the callback repeats at that interval
            // until something calls Change with Timeout.Infinite.
            TimeoutTimer = new Timer(FileTimeCallback, null, Timeout.Infinite, FileTimerPeriodMS);
        }

        /// <summary>
        /// Runs on a timer thread when no status, header or data arrived in time;
        /// GenerationComplete is marshalled to the UI thread, while the alert is raised from the
        /// timer thread.
        /// </summary>
        private void FileTimeCallback(object state)
        {
            Device.BeginInvokeOnMainThread(() => GenerationComplete(this, new EventArgs()));
            SendUIAlert(this, new AlertArgs("Report Failure", "Failed to get full report from SDR.", "OK"));
            // Disarms the timer so the failure is reported once rather than every period.
            TimeoutTimer.Change(Timeout.Infinite, 500);
        }

        #region Constant Values
        private const string Session_KEY = "session";
        private const string Producer_KEY = "producer";
        private const string Director_KEY = "director";
        private const string Job_KEY = "job";
        private const string Date_KEY = "date";
        private const string Location_KEY = "location";
        private const string SoundMixer_KEY = "soundmixer";
        private const string Phone_KEY = "phone";
        private const string Email_KEY = "email";
        private const string Client_KEY = "client";
        private const string BoomOp_KEY = "boom";
        private const string ProdCo_KEY = "prodco";
        private const string ProdCoPhone_KEY = "prodcophone";
        private const string Microphone_KEY = "mic";
        private const string Comment_KEY = "comment";
        private const string Roll_KEY = "roll";
        private const string Media_KEY = "media";
        private const string FileTypeSSD_KEY = "ssd";
        private const string FileTypeSD1_KEY = "sd1";
        private const string FiletypeSD2_KEY = "sd2";
        private const string SampleRate_KEY = "samplerate";
        private const string FrameRate_KEY = "framerate";
        private const string BitDepth_KEY = "bitdepth";
        private const string ToneLevel_KEY = "tone";
        #endregion

        #region Model Fields
        /// <summary>
        /// One entry per SoundReportFields value; StringField entries take text, IndexField entries
        /// take an integer selection, and handlers cast by the entry's FieldType.
        /// </summary>
        public Dictionary<SoundReportFields, IReportField> ReportFields { get; } = new Dictionary<SoundReportFields, IReportField>
        {
            { SoundReportFields.Roll,           new StringField() },
            { SoundReportFields.Date,           new IndexField() },
            { SoundReportFields.Session,        new StringField() },
            { SoundReportFields.Producer,       new StringField() },
            { SoundReportFields.Director,       new StringField() },
            { SoundReportFields.Job,            new StringField() },
            { SoundReportFields.Location,       new StringField() },
            { SoundReportFields.SoundMixer,     new StringField() },
            { SoundReportFields.Phone,          new StringField() },
            { SoundReportFields.Email,          new StringField() },
            { SoundReportFields.Client,         new StringField() },
            { SoundReportFields.BoomOp,         new StringField() },
            { SoundReportFields.ProdCo,         new StringField() },
            { SoundReportFields.ProdCoPhone,    new StringField() },
            { SoundReportFields.Microphone,     new StringField() },
            { SoundReportFields.Comment,        new StringField() },
            { SoundReportFields.Media,          new StringField() },
            { SoundReportFields.FileTypeSSD,    new IndexField() },
            { SoundReportFields.FileTypeSD1,    new IndexField() },
            { SoundReportFields.FiletypeSD2,    new IndexField() },
            { SoundReportFields.SampleRate,     new IndexField() },
            { SoundReportFields.FrameRate,      new IndexField() },
            { SoundReportFields.BitDepth,       new IndexField() },
            { SoundReportFields.ToneLevel,      new IndexField() }
        };

        /// <summary>
        /// Maps JSON property names from the SDR to fields; MakeJSON searches it in reverse, so
        /// each field needs exactly one key here.
        /// </summary>
        private readonly Dictionary<string, SoundReportFields> ParameterMap = new Dictionary<string, SoundReportFields>()
        {
            { Session_KEY,      SoundReportFields.Session },
            { Producer_KEY,     SoundReportFields.Producer },
            { Director_KEY,     SoundReportFields.Director },
            { Job_KEY,          SoundReportFields.Job },
            { Date_KEY,         SoundReportFields.Date },
            { Location_KEY,     SoundReportFields.Location },
            { SoundMixer_KEY,   SoundReportFields.SoundMixer },
            { Phone_KEY,        SoundReportFields.Phone },
            { Email_KEY,        SoundReportFields.Email },
            { Client_KEY,       SoundReportFields.Client },
            { BoomOp_KEY,       SoundReportFields.BoomOp },
            { ProdCo_KEY,       SoundReportFields.ProdCo },
            { ProdCoPhone_KEY,  SoundReportFields.ProdCoPhone },
            { Microphone_KEY,   SoundReportFields.Microphone },
            { Comment_KEY,      SoundReportFields.Comment },
            { Roll_KEY,         SoundReportFields.Roll },
            { Media_KEY,        SoundReportFields.Media },
            { FileTypeSSD_KEY,  SoundReportFields.FileTypeSSD },
            { FileTypeSD1_KEY,  SoundReportFields.FileTypeSD1 },
            { FiletypeSD2_KEY,  SoundReportFields.FiletypeSD2 },
            { SampleRate_KEY,   SoundReportFields.SampleRate },
            { FrameRate_KEY,    SoundReportFields.FrameRate },
            { BitDepth_KEY,     SoundReportFields.BitDepth },
            { ToneLevel_KEY,    SoundReportFields.ToneLevel },
        };

        /// <summary>
        /// Alert texts per report status; AllFilesSent has no entry, and it is never looked up
        /// here.
        /// </summary>
        private readonly Dictionary<SoundReportStatus, string> StatusMessages = new Dictionary<SoundReportStatus, string>()
        {
            { SoundReportStatus.Failed,             "Sound report could not be created." },
            { SoundReportStatus.FailedNoTakes,      "Sound report could not be created. There are no takes in the folder." },
            { SoundReportStatus.FailedWP,           "Sound report could not be created. The drive is write protected." },
            { SoundReportStatus.Success,            "Sound Report successfully created." }
        };

        /// <summary>
        /// Drive labels used in failure alerts, keyed by the drive byte carried in
        /// SoundReportStatusArgs.
        /// </summary>
        private readonly Dictionary<ScorpioDrives, string> DriveStrings = new Dictionary<ScorpioDrives, string>()
        {
            { ScorpioDrives.SSD, "SSD" },
            { ScorpioDrives.SD1, "SD 1" },
            { ScorpioDrives.SD2, "SD 2" },
        };

        /// <summary>
        /// True only while the controller reports Connected; changed solely by
        /// OnConnectionStatusUpdated.
        /// </summary>
        public bool AllowEditing { get; private set; }

        #endregion

        #region Events
        public event EventHandler AllowEditingUpdated;
        public event EventHandler<SoundReportFieldArgs> ReportFieldUpdated;
        public event EventHandler<AlertArgs> SendUIAlert;
        public event EventHandler GeneratingReport;
        public event EventHandler GenerationComplete;

        #endregion
        #region Event Handlers
        /// <summary>
        /// Maps the connection status to an editing flag and acts only when that flag actually
        /// changes, so repeated Connected notices raise nothing.
        /// </summary>
        private void OnConnectionStatusUpdated(object sender, ConnectStatusArgs e)
        {
            var allowEditing = e.Status == ConnectionStatus.Connected;

            if (AllowEditing != allowEditing)
            {
                AllowEditing = allowEditing;
                AllowEditingUpdated(this, new EventArgs());
                // Fields are wiped only on the transition to disconnected, so stale SDR values are
                // not left editable.
                if (!allowEditing)
                    SetDefaults();
            }
        }

        // Sets all of the fields to their defualt value
        private void SetDefaults()
        {
            // Clear on a StringField sets an empty string; IndexField's behaviour is its own.
            foreach (var field in ReportFields)
            {
                field.Value.Clear();
            }
        }

        // Handles recieving an updated sound report field json from the sdr, 
        // then fires the field's event to be caught by the viewmodel.
        // JSON Example
        //
        // { "ssd" : 1}
        //
        private void OnReportFieldUpdated(object sender, JSONEventArgs e)
        {
            // Each property is handled independently, so one packet can update several fields and
            // unknown names are skipped silently.
            foreach (var property in e.JSON.Properties())
            {
                if (ParameterMap.ContainsKey(property.Name))
                {
                    var field = ParameterMap[property.Name];
                    bool success = false;
                    // The accepted JSON types depend on the field kind; a value of any other type
                    // leaves the field unchanged and raises no event.
                    switch(ReportFields[field].FieldType)
                    {
                        case ReportFieldType.StringField:
                            // Numbers are accepted for text fields too and stored as their string
                            // form, e.g. 5 becomes "5".
                            if ((property.Value.Type == JTokenType.Integer) || 
                                (property.Value.Type == JTokenType.String))
                            {
                                (ReportFields[field] as StringField).FieldValue = property.Value.ToString();
                                success = true;
                            }
                        break;
                        case ReportFieldType.IndexField:
							if (property.Value.Type == JTokenType.Integer)
							{
								// Read as ulong then narrowed to int, so e.g. {"ssd":1} sets
								// FileTypeSSD's Index to 1.
								ulong content = (ulong)property.Value;
								(ReportFields[field] as IndexField).Index = (int)content;
								success = true;
							}
							else if (property.Value.Type == JTokenType.String)
							{
								// A string for an index field only signals set or unset: "" gives
								// 0 and any other text, e.g. "x", gives 1.
								int val = (property.Value.ToString() == string.Empty) ? 0 : 1;
								(ReportFields[field] as IndexField).Index = val;
								success = true;
							}
							break;
                    }
                    // The view model is told only about fields whose value was actually stored.
                    if (success)
                        ReportFieldUpdated(this, new SoundReportFieldArgs(field));
                }
            }
        }

        // Handles the case where a field inside of the app was updated by the user
        // Creates a SDMIDI field update packet and sends it to the MIDI controller
        public void ReportFieldUpdatedByApp(object sender, SoundReportFieldArgs e)
        {
            // Called when the user edits a field; the field and its one-key JSON go straight to
            // the SDR without touching ReportFields.
            _MidiContorller.SendSoundReportFieldUpdate(e.Field, MakeJSON(e));
        }

        // Creates a JSON object and adds the field before it is sent to the SDR
        private JObject MakeJSON(SoundReportFieldArgs e)
        {
            // Builds e.g. {"roll":"A01"} for a Roll edit; the key is found by scanning
            // ParameterMap for the field.
            var json = new JObject();
            var key = string.Empty;
            foreach(var p in ParameterMap)
            {
                if (p.Value == e.Field)
                    key = p.Key;
            }
            // A field with no key in ParameterMap cannot be sent, so this throws instead of
            // sending an empty key.
            if (key == string.Empty) throw new Exception("Unable to find JSON Key");

            // The args must be SoundReportStringArgs for string fields and SoundReportIntArgs for
            // index fields, as the casts depend on it.
            switch(ReportFields[e.Field].FieldType)
            {
                case ReportFieldType.StringField:
                    json.Add(key, (e as SoundReportStringArgs).Content);
                break;
                case ReportFieldType.IndexField:
                    json.Add(key, (e as SoundReportIntArgs).Content);
                break;
            }
            return json;
        }

        /// <summary>
        /// Report options set by the toggle handlers below and read when a report is requested and
        /// when its files arrive.
        /// </summary>
        private bool _SaveToSSD = false,
                     _SaveToSD1 = false,
                     _SaveToSD2 = false,
                     _IncludeSiblingFolders = false,
                     _ZipFiles = false,
                     _EmailCSV = false,
                     _EmailPDF = false;

        /// <summary>
        /// Any attachment type selected means the report is emailed after transfer.
        /// </summary>
        private bool _SendEmail => _EmailCSV || _EmailPDF;
        /// <summary>
        /// Combines the two email toggles into one choice; it controls which files OnDataRecieved
        /// writes, e.g. CSV off and PDF on gives PDF, so only the PDF is produced.
        /// </summary>
        private ReportEmailType _ReportType
        {
            get
            {
                if (_EmailCSV && _EmailPDF)
                    return ReportEmailType.CSVandPDF;
                else if (_EmailCSV)
                    return ReportEmailType.CSV;
                else if (_EmailPDF)
                    return ReportEmailType.PDF;
                else
                    return ReportEmailType.NoEmail;
            }
        }

        /// <summary>
        /// Clears the temp folder first so the later email attaches only this report's files.
        /// </summary>
        public void OnCreateReport(object sender, EventArgs e)
        {
            VerifyTempDir();
            // Drive bitmask sent to the SDR: SSD 0x01, SD1 0x02, SD2 0x04; e.g. SSD and SD2
            // selected gives 0x05.
            byte filesToGet = (byte)((_SaveToSSD ? 0x01 : 0x00) |
                                (_SaveToSD1 ? 0x02 : 0x00) |
                                (_SaveToSD2 ? 0x04 : 0x00));
            // Option bits: 0x01 includes sibling folders, 0x02 asks for the report files to be
            // sent for emailing.
            byte reportOpts = (byte)((_SendEmail ? 0x02 : 0x00) | 
                                (_IncludeSiblingFolders ? 0x01 : 0x00));
            
            // With no drive bit set nothing is sent and the timer stays off, so no timeout alert
            // follows.
            if(filesToGet == 0)
            {
                SendUIAlert(this, new AlertArgs("No Drives Selected", "There are no drives selected. No Report Created.", "OK"));
                return;
            }

            Device.BeginInvokeOnMainThread(() => GeneratingReport(sender, new EventArgs()));
            // Arms the timeout after the request so a silent SDR ends generation after 2 s, then
            // repeats every 500 ms until stopped.
            _MidiContorller.RequestCreateReport(filesToGet, reportOpts);
            TimeoutTimer.Change(2000, 500);

        }
        /// <summary>
        /// Each toggle just stores its switch state; nothing is sent until OnCreateReport.
        /// </summary>
        public void OnSSDToggled(object sender, ToggledEventArgs e) => _SaveToSSD = e.Value;
        public void OnSD1Toggled(object sender, ToggledEventArgs e) => _SaveToSD1 = e.Value;
        public void OnSD2Toggled(object sender, ToggledEventArgs e) => _SaveToSD2 = e.Value;

        public void OnCSVToggled(object sender, ToggledEventArgs e) => _EmailCSV = e.Value;
        public void OnParentToggled(object sender, ToggledEventArgs e) => _IncludeSiblingFolders = e.Value;
        public void OnPDFToggled(object sender, ToggledEventArgs e) => _EmailPDF = e.Value;
        public void OnZipToggled(object sender, ToggledEventArgs e) => _ZipFiles = e.Value;
        /// <summary>
        /// Sets the same flag as OnCSVToggled, so either switch controls CSV email.
        /// </summary>
        public void OnEmailCSVToggled(object sender, ToggledEventArgs e) => _EmailCSV = e.Value;

        // Handle SD Report created to send file length request
        private async void OnSoundReportStatusUpdated(object sender, SoundReportStatusArgs args)
        {
            // Any status means the SDR answered, so the pending timeout must not fire.
            TimeoutTimer.Change(Timeout.Infinite, 500); // Disable Timeout Timer      
            switch(args.Status)
            {
                // All three failure kinds end generation and show the drive label with that
                // status's message.
                case SoundReportStatus.FailedNoTakes:
                case SoundReportStatus.FailedWP:
                case SoundReportStatus.Failed:
                    Device.BeginInvokeOnMainThread(() => GenerationComplete(this, new EventArgs()));
                    SendUIAlert(this, new AlertArgs("Report Failure", $"({DriveStrings[args.Drive]}) {StatusMessages[args.Status]}", "OK"));
                break;
                
                case SoundReportStatus.Success:
                    // Acknowledges so the SDR goes on to send the file header and data.
                    _MidiContorller.SendSoundReportStatus(true); // Continue Recieving File Data
                    // Without email no file transfer is awaited, so success is reported now; with
                    // email the flow continues through the header and data handlers.
                    if (!_SendEmail)
                    {
                        Device.BeginInvokeOnMainThread(() => GenerationComplete(this, new EventArgs()));
                        SendUIAlert(this, new AlertArgs("Success", StatusMessages[args.Status], "OK"));
                    }
                break;
                case SoundReportStatus.AllFilesSent:
                    // Marks the UI done before the composer opens; SendEmail then attaches
                    // whatever is in the temp folder.
                    Device.BeginInvokeOnMainThread(() => GenerationComplete(this, new EventArgs()));
                    await SendEmail();
                break;
            }
        }

        /// <summary>
        /// Starts a new file: the text buffer, expected length and name must be reset here because
        /// OnDataRecieved compares against them.
        /// </summary>
        private void OnHeaderRecieved(object sender, SoundReportHeaderArgs args)
        {
            _ReportText = string.Empty; // Reset Report Text
            _FileLength = args.ReportLength; // Set Saved File Length
            // Only the file name is kept, so the file is written directly inside the temp folder.
            _FileName = Path.GetFileName(args.ReportName);
            _MidiContorller.SendSoundReportStatus(true); // Send report continue

            // wait to get report
            TimeoutTimer.Change(FileTimerPeriodMS, 500);
        }

        /// <summary>
        /// Expected character count of the current file, taken from the header.
        /// </summary>
        private uint _FileLength;
        /// <summary>
        /// The chunk arrives as the sender object; anything that is not a string is ignored without
        /// acknowledgement or timer change.
        /// </summary>
        private void OnDataRecieved(object sender, EventArgs args)
        {
            // Grab the data from the recieved file
            var data = sender as string;
            if (data != null)
            {
                // Files are written only when the accumulated length equals the header length
                // exactly, e.g. 400 then 212 characters for a 612 length writes on the second
                // chunk.
                _ReportText += data;
                bool cont = true;
                // if we are done grabbing data, write our file to a CSV or pdf, depending what was selected
                if (_ReportText.Length == _FileLength)
                {
                    // CSV text is saved unchanged under the SDR's file name; the PDF is drawn from
                    // the same text.
                    if(_ReportType == ReportEmailType.CSV || _ReportType == ReportEmailType.CSVandPDF)
                    {
                        using (var writer = File.CreateText(System.IO.Path.Combine(_TempFilePath, _FileName)))
                        {
                            writer.Write(_ReportText);
                        }
                    }
                    if(_ReportType == ReportEmailType.CSVandPDF || _ReportType == ReportEmailType.PDF)
                    {
                        GenerateSoundReportPDF(_ReportText, _FileName);
                    }
                }
  
                // Every chunk is acknowledged so the SDR sends the next one.
                _MidiContorller.SendSoundReportStatus(cont);
                // Re-arming on each chunk makes the timeout measure from the last chunk received.
                TimeoutTimer.Change(FileTimerPeriodMS, 500);

            }
        }
        #endregion

        /// <summary>
        /// Folder holding received CSVs, PDFs and the zip; SendEmail attaches its entire contents.
        /// </summary>
        private readonly string _TempFilePath;
        private const string AndroidFilePath = "/storage/emulated/0/Android/data/com.renvevex.SDRemote/files/";
        private DateTime currentGrab;

        /// <summary>
        /// Ensures an empty temp folder: existing files are deleted, but subfolders are left, and a
        /// missing folder is created.
        /// </summary>
        private void VerifyTempDir()
        {
            if (System.IO.Directory.Exists(_TempFilePath))
            {
                // GetFiles returns full paths, and Combine with a rooted second path yields that
                // path unchanged.
                var files = System.IO.Directory.GetFiles(_TempFilePath);

                foreach (var file in files)
                {
                    File.Delete(System.IO.Path.Combine(_TempFilePath, file));
                }
                return;
            }
            System.IO.Directory.CreateDirectory(_TempFilePath);
        }

        #region Sound Report Things

        // Create Pdf From the CSV data using DrawFromCSv (Formats much more nicely than a csv file)
        private void GenerateSoundReportPDF(string data, string fileName)
        {
            // The text "-1" produces no PDF.
            if (data == "-1" || data.Equals("-1")) return;
            // The first pass measures: lines split on newline and cells on comma give per-column
            // widths and the total page height before anything is drawn.
            var list = data.Split('\n').ToList();

            // firstpush is true only while the "File Name" header line is processed; firstline
            // stays true for every line after it.
            bool firstpush = false;
            float width = 0f;
            // Space reserved above the data for the logo and metadata block.
            float height =  200; // starting height value
            bool firstline = false;
            int notesindex = 0;
            int num = 0;
            // Widest measured cell per column index, later used for page width and by DrawFromCsv
            // to advance x.
            Dictionary<int, float> colw = new Dictionary<int, float>();

            // Create Paint object to get size of text strings
            using (var p = new SKPaint
                    {
                        Color = SKColors.Black,
                        StrokeWidth = 6,
                        TextSize = (float)18,
                    })
            {

                foreach (var item in list)
                {
                    // Cells of one line; commas inside a value would split it too.
                    var rows = item.Split(',').ToList();      

                    int cindex = 0;
                    float indexmax = 0;
                    foreach (var row in rows)
                    { 
                        int addextra = 0;
                        // A first cell containing "File Name" marks the take table's header line.
                        if (cindex == 0 && row.Contains("File Name"))
                        {
                            firstpush = true;
                            firstline = true;
                        }  

                        // Records which column holds notes, so later lines wrap it with a wider
                        // part size.
                        if (firstpush && row.Contains("Notes"))
                            notesindex = cindex;

                        float size = 0f;
                        // Take rows after the header: column 0 split with part size 32, columns
                        // 0-1 and above 4 with 12, notes with 70; each wrapped cell adds 23 per
                        // part and is measured by its first part.
                        if (firstline && !firstpush && cindex == 0)
                        {
                            var l = SuperWingman.Utilities.GenUtil.SplitInParts(row, 32);

                            if (l.Count() > 1)
                            {
                                addextra += l.Count() * 23;
                                size = p.MeasureText(l.ElementAtOrDefault(0));
                            }
                            else if (row != "") 
                                size = p.MeasureText(row);
                        }
                        else if (firstline && !firstpush && cindex != notesindex)
                        {
                            if (cindex > 4 || cindex < 2)
                            {
                                var lines = SuperWingman.Utilities.GenUtil.SplitInParts(row, 12);
                                if (lines.Count() > 1)
                                {
                                    addextra += lines.Count() * 23;
                                    size = p.MeasureText(lines.ElementAtOrDefault(0));
                                }
                                else if (row != "")
                                    size = p.MeasureText(row);
                            }
                            else if(row != "")
                                size = p.MeasureText(row);
                        }
                        else if (cindex == notesindex)
                        {
                            // Before the header this branch also catches column 0, since
                            // notesindex starts at 0.
                            var lines = SuperWingman.Utilities.GenUtil.SplitInParts(row, 70);
                            if (lines.Count() > 1)
                            {
                                addextra += lines.Count() * 23;
                                size = p.MeasureText(lines.ElementAtOrDefault(0));
                            }
                            else if(row != "")
                                size = p.MeasureText(row);
                        }
                        else if(row != "")
                            size = p.MeasureText(row);


                        // The tallest wrap in the line sets the extra height it needs.
                        if (addextra > indexmax) indexmax = addextra;

                        // Only lines with more than three cells count toward column widths,
                        // keeping metadata lines from widening columns.
                        if (rows.Count() > 3)
                        {
                            if (colw.ContainsKey(cindex))
                            {
                                if (colw[cindex] < size)
                                    colw[cindex] = size;
                            }
                            else
                                colw.Add(cindex, size);   
                        }


                        cindex++;
                    }
                    if (firstpush)
                        firstpush = false;

                    // After the header each line adds 24 plus its wrap height; before it only the
                    // first 12 lines add 24.
                    if (firstline)
                    {
                        height += indexmax;
                        height += lineHeight;
                    }
                    else if (num < 12)
                        height += lineHeight;
                    num++;
                }

                // Width is the sum of column widths each plus 15 padding; e.g. columns of 100 and
                // 200 give 330.
                foreach (var c in colw)
                {
                    width += c.Value + columnPad;
                }
            }
            // Adds a 30 margin; e.g. 330 becomes 360, then the next line raises it to 1680.
            width += 30;

            if (width < MetaDataMaxWidth)
                width = MetaDataMaxWidth;

            var outsidedir = DateTime.Now;
            currentGrab = outsidedir;
            // Draw to a surface(canvas) then save the surface to a Pdf.
            using (var wstream = new SKFileWStream(Path.Combine(_TempFilePath, fileName.Replace(".CSV", "") + ".pdf")))
            {
                // PDF name drops ".CSV" (case-sensitive) and adds ".pdf", e.g. "R1.CSV" becomes
                // "R1.pdf".
                using (var document = SKDocument.CreatePdf(wstream))
                {
                    // Single page sized from the first pass plus 200.
                    SKCanvas canvas = document.BeginPage(width, 200 + height);
                    using (var paint = new SKPaint())
                    {
                        // Draw Logo
                        var bitmap = BitmapExtensions.LoadBitmapResource(this.GetType(), "SuperWingman.Graphics.Misc.RenveVex-LogoBlack.png");
                        // Logo drawn at one eighth of its size in the top left corner.
                        SKBitmap finalbit = bitmap.Resize(new SKImageInfo(bitmap.Width / 8, bitmap.Height / 8), SKFilterQuality.High);
                        canvas.DrawBitmap(finalbit, 13, 10, paint);

                        // DrawFromCsv reuses the widths measured above, so both passes must split
                        // and index cells identically.
                        canvas = DrawFromCsv(data, width, height, canvas, GetType(), colw);
                        document.EndPage();
                    }
                    document.Close();
                }
            }
        }

        #region CSV
        /// <summary>
        /// Metadata lines per column, counted from 0; the counter must exceed 8 before a new column
        /// starts.
        /// </summary>
        private const int maxMetaDataRows = 8;
        private const float columnPad = 15;
        private const float columnMargin = 15;
        private const float textYStart = 62;
        private const float lineHeight = 24;
        /// <summary>
        /// Horizontal shift applied when metadata wraps into a new column.
        /// </summary>
        private const float MetaDataColumnWidth = 670;
        /// <summary>
        /// Base x step for metadata values; ROLL label sits at 15 plus this.
        /// </summary>
        private const float MetaDataTitleColumnWitdh = 210;
        private const float MetaDataMaxWidth = 1680;

        /// <summary>
        /// Draws the report in one pass: metadata lines fill columns from the top, then the "File
        /// Name" line starts the take table at y 326 with a rule under it and larger text.
        /// </summary>
        private static SKCanvas DrawFromCsv(string csvtext, float width, float height, SKCanvas canvas, Type type, Dictionary<int, float> colw)
        {
            var areas = new List<List<string>>();
            foreach (var item in csvtext.Split('\n').ToList())
            {
                var rows =   item.Split(',').ToList();
                areas.Add(rows);
            }

            // Current baseline y; each line moves it down, and wrap rules move it back to 89.
            var heightMark = textYStart;
            bool firstpush = false;
            bool firstline = false;
            int headeroffset = 0;
            int lineindex = 0;
            int notesindex = 0;
            // 16 for metadata, switched to 18 at the header and kept for the rest.
            int Fontsize = 16;
            // x of the current metadata column; grows by 670 on each wrap.
            float widthspacing = 15;
            // Lines drawn in the current metadata column, reset whenever a column restarts.
            int rowcount = 0;
            foreach (var rows in areas)
            {
                // A second cell containing "Roll" marks a roll line, drawn bold with a ROLL:
                // label.
                bool hasroll = rows.Count() > 1 && rows[1].Contains("Roll");
                int rowindex = 0;
                float xpos = 15;
                float indexmax = 0;
                foreach (var row in rows)
                {
                    float addextra = 0f;
                    // Notes column is detected only on the header line, or on the first line
                    // before any header is seen.
                    if (lineindex == headeroffset && row.Contains("Notes"))
                        notesindex = rowindex;

                    // First cell: the header draws plainly, take rows split column 0 with part
                    // size 32, and metadata draws at the column's x.
                    if (rowindex == 0)
                    {
                        if (row.Contains("File Name"))
                        {
                            firstline = true;
                            firstpush = true;
                            Fontsize = 18;
                            // Take table starts at a fixed y regardless of how many metadata lines
                            // there were.
                            heightMark = 326;
                            // Remembers the header line index so notes detection runs on it.
                            headeroffset = lineindex;
                            using (var p = new SKPaint
                            {
                                Color = SKColors.Black,
                                StrokeWidth = 4,
                            })
                            {
                                // Rule drawn 14 below the header baseline across the page, less
                                // right padding.
                                canvas.DrawLine(15, heightMark + 14, width - columnPad, heightMark + 14, p);
                                
                                addextra = 8f;
                            }
                        }

                        using (var p = new SKPaint
                        {
                            Color = SKColors.Black,
                            StrokeWidth = 6,
                            TextSize = Fontsize,
                            FakeBoldText = hasroll,
                        })
                        {
                            // firstline is true only for the header's first cell, since it is
                            // reset after every cell.
                            if (firstline)
                                canvas.DrawText(row, columnPad, heightMark, p);
                            else
                            {
                                if (firstpush)
                                {
                                    var takenameish = SuperWingman.Utilities.GenUtil.SplitInParts(row, 32);

                                    if (takenameish.Count() > 1)
                                    {
                                        for (int i = 0; i < takenameish.Count(); i++)
                                        {
                                            canvas.DrawText(takenameish.ElementAt(i), 15, heightMark + addextra, p);
                                            addextra += 23;
                                        }
                                    }
                                    else
                                        canvas.DrawText(row, columnPad, heightMark, p);

                                }
                                else
                                    canvas.DrawText(row, widthspacing, heightMark, p);
                            }
                        }
                    }
                    else if (!firstpush)
                    {
                        using (var p = new SKPaint
                        {
                            Color = SKColors.Black,
                            StrokeWidth = 3,
                            TextSize = Fontsize,
                            FakeBoldText = hasroll,
                        })
                        {
                            
                            // Roll cells are placed at fixed x by index and skip the xpos step, so
                            // they need no entry in colw.
                            if (hasroll)
                            {
                                if (rowindex == 1)
                                    canvas.DrawText("ROLL:", 15 + MetaDataTitleColumnWitdh, heightMark, p);
                                else
                                    if (rowindex == 2)
                                        canvas.DrawText(row, 15 + MetaDataTitleColumnWitdh + p.MeasureText("ROLL:") + 15, heightMark, p);
                                    else
                                        canvas.DrawText(row, MetaDataTitleColumnWitdh * (rowindex) + 15, heightMark, p);
                                rowindex++;
                                continue;
                            }
                            else
                            {
                                // Non-roll metadata joins all remaining cells back with commas as
                                // one value at x plus 210, e.g. "Job,Main,Set" shows "Main,Set"
                                // beside "Job".
                                canvas.DrawText(String.Join(",", rows.GetRange(1, rows.Count - 1)), widthspacing + (MetaDataTitleColumnWitdh * rowindex), heightMark, p);
                                // The value already covers every remaining cell, so the loop ends
                                // here.
                                break;
                            }
                        }

                    }
                    else
                    {
                        using (var p = new SKPaint
                        {
                            Color = SKColors.Black,
                            StrokeWidth = 3,
                            TextSize = Fontsize,
                            FakeBoldText = hasroll,
                        })
                        {
                            // Take cells in columns 0-1 or above 4 are wrapped; columns 2-4 and
                            // the header are drawn whole.
                            if (!firstline && (rowindex > 4 || rowindex < 2))
                            {
                                // Notes use part size 70, other wrapped columns 12, matching the
                                // measuring pass.
                                var lines = SuperWingman.Utilities.GenUtil.SplitInParts(row, rowindex != notesindex ? 12 : 70);

                                if (lines.Count() > 1)
                                {
                                    for (int i = 0; i < lines.Count(); i++)
                                    {
                                        canvas.DrawText(lines.ElementAt(i), xpos, heightMark + addextra, p);
                                        // Only gaps between parts add height, so a 3-part cell
                                        // adds 46.
                                        if (i + 1 < lines.Count())
                                            addextra += 23;
                                    }
                                }
                                else
                                    canvas.DrawText(row, xpos, heightMark, p);
                            }
                            else
                                canvas.DrawText(row, xpos, heightMark, p);
                        }
                    }
                    if (addextra > indexmax)
                        indexmax = addextra;
                    // Next column starts after the measured width plus padding; this needs colw to
                    // hold an entry for every drawn take column.
                    xpos += colw[rowindex] + columnPad;
                    firstline = false;
                    rowindex++;
                }

                rowcount++;

                // After a roll line the next metadata line starts back at y 89 in the same column.
                if (hasroll)
                {
                    rowcount = 0;
                    heightMark = 89;
                }
                else if (!firstpush && rowcount > maxMetaDataRows)
                {
                    rowcount = 0;
                    heightMark = 89;
                    widthspacing += MetaDataColumnWidth;
                }
                else
                {
                    // Otherwise y advances by one line plus the tallest wrap of this line.
                    heightMark += lineHeight + indexmax;
                    lineindex++;
                }
            }

            return canvas;
        }
        #endregion
        #endregion

		// Zip
		public void ZipSoundReport(string[] filesToZip, string destinationZipFullPath)
		{
			// Any zip failure is only written to the console, leaving the caller to attach
			// whatever path it passed.
			try
			{
				// Replaces an earlier archive of the same name, since Create mode needs a new
				// file.
				if (File.Exists(destinationZipFullPath))
					File.Delete(destinationZipFullPath);
				using (ZipArchive zip = ZipFile.Open(destinationZipFullPath, ZipArchiveMode.Create))
				{
					foreach (var filetoZip in filesToZip)
					{
						// Entries are stored flat by file name.
						zip.CreateEntryFromFile(filetoZip, Path.GetFileName(filetoZip), CompressionLevel.Optimal);

					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Exception: " + ex.Message);
			}
		}

		// Send Email with the csv report and or pdf report as an attachment.
		public async Task SendEmail()
        {
            // Every failure, including missing email support, ends silently with no alert.
            try
            {
				var message = new EmailMessage
				{
					Subject = "Sound Report",
					BodyFormat = EmailBodyFormat.PlainText,
				};

				// Listed before any zip is made, so the archive never contains itself.
				var files = System.IO.Directory.GetFiles(_TempFilePath);
				// With no files in the folder no email is composed.
				if (!files.Any()) return;

                if (_ZipFiles)
                {
                    // Default name takes 9 characters starting 13 from the end of the first path,
                    // e.g. ".../R123456789.csv" gives "SoundReport123456789.zip".
                    var zippedreport = System.IO.Path.Combine(_TempFilePath, "SoundReport" + files[0].Substring(files[0].Length - 13, 9) + ".zip");
                    if (_MidiContorller.Version7FeaturesSupported)
                    {
                        // Newer SDRs name the zip after the first file minus its last "_" suffix,
                        // e.g. "Roll01_SD1" gives "SoundReport_Roll01.zip".
                        var beforeExtension = Path.GetFileNameWithoutExtension(files[0]);
                        Int32 reportTypePos = beforeExtension.LastIndexOf('_');
                        // With no underscore, or when SSD was selected, the whole file name is
                        // kept.
                        if (-1 == reportTypePos || _SaveToSSD)
                            reportTypePos = beforeExtension.Length;
                        beforeExtension = beforeExtension.Substring(0, reportTypePos);
                        zippedreport = System.IO.Path.Combine(_TempFilePath, "SoundReport_" + beforeExtension + ".zip");
                    }
                    ZipSoundReport(files, zippedreport);

					message.Attachments.Add(new EmailAttachment(zippedreport, "application/zip"));

				}
				else
                {
                    // Each file is attached with a MIME type chosen by its extension,
                    // case-insensitively.
                    foreach (var file in files)
                    {
                        string extension = string.Empty;
                        // A file whose extension cannot be read falls through to an attachment
                        // with no type given.
                        try
                        {
							 extension = Path.GetExtension(file);
						}
                        catch 
                        { 			
                        }

                    if (string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase))
						    message.Attachments.Add(new EmailAttachment(file, "text"));
					    else if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase))
						    message.Attachments.Add(new EmailAttachment(file, "application/pdf"));
                        else
                            message.Attachments.Add(new EmailAttachment(file));
                    }
                    

                }

                // Set just before the composer opens, and only for Bluetooth connections.
                _MidiContorller.ReconnectToBlueToothAfterSleep = _MidiContorller.MidiConnectionType == MidiInterfaceType.Bluetooth;

                // Uses Xamarin.Essentials, which throws FeatureNotSupportedException when no email
                // client is available.
                await Email.ComposeAsync(message);
            }
            catch (FeatureNotSupportedException)
            {
                // Email is not supported on this device
            }
            catch (Exception)
            {
                // Some other exception occurred
            }
        }

        /// <summary>
        /// True when removing every regex match leaves nothing, e.g. "123" with "[0-9]" is true,
        /// "12a" false, and an empty test is always true.
        /// </summary>
        public static bool IsMatch(string test, string regex)
        {
            var lTest = Regex.Replace(test, regex, "");
            if (lTest.Length < 1)
            {
                return true;
            }

            return false;
        }
    }
}
