/*
 * Turns JSON settings messages from a MidiController into display strings and typed events for the
 * UI. OnSettingsUpdate walks each property of a message. Power, recordable tracks, phantom
 * voltage, input expander and the fader-display flag get their own event or property, while sync,
 * sample rate, bit depth, float mode, file name and the three drive entries become a
 * UnitSettingUpdated with a DisplayedUnitSettings value and its text. Bit depth and float mode
 * arrive under separate keys, so both are kept in fields and joined again on each change. A
 * disconnect resets every displayed value to placeholder text.
 */
using System;
using SuperWingman.MidiCommunication;
using Xamarin.Essentials;
using Newtonsoft.Json.Linq;

namespace SuperWingman.Models.UnitSettingsModel
{ 
    public class EightSeriesUnitSettingsModel : IUnitSettingsModel
    {
        /// <summary>
        /// Values 0 to 3 are cast directly from the drive status integer, so their order must match
        /// it. NoRecordableTracks comes only from the recordable flag, and that cast never produces
        /// Unknown.
        /// </summary>
        private enum DriveStatus
        {
            Offline,
            Online,
            Full,
            NoRecordableTracks,
            Unknown
        }

        private readonly MidiController midiComm;

        private const string SSD_KEY = "ssd";
        private const string SD1_KEY = "sd1";
        private const string SD2_KEY = "sd2";

        private const string DRIVE_TIME_KEY = "time";
        private const string DRIVE_STATUS_KEY = "status";
        private const string DRIVE_RECORDABLE_KEY = "drv_recordable";

        private const string SYNC_SOURCE_KEY = "sync_source";
        private const string SAMPLERATE_KEY = "samplerate";
        private const string BITDEPTH_KEY = "bitdepth";
        private const string CURRENT_FILENAME_KEY = "curr_filename";

        private const string POWER_KEY = "power";

        private const string RECORDABLE_KEY = "recordable";

        private const string PHANTOM_VOLTAGE_KEY = "phantom_v";

        private const string INPUT_EXPANDER_KEY = "input_exp";
        private const string SL2_KEY = "sl2";
        private const string SL6_KEY = "sl6";
        private const string XL_AES_KEY = "xl_aes";
        private const string NEXUS_KEY = "nexus";

        private const string DISPLAY_FADER_GAIN_KEY = "fader_display";

        /// <summary>
        /// Drive time labels; DriveOffline also covers a drive that reports no usable time.
        /// </summary>
        private const string DriveFull = "Full";
        private const string DriveOffline = "--:--";
        private const string DriveTimeMaxDiplayString = "> 99h";

        /// <summary>
        /// Placeholders sent to the display after a disconnect.
        /// </summary>
        private const string CurrentFilenameNone = "------------";
        private const string BitDepthNone = "--";
        private const string SampleRateNone = "-----";
        private const string SyncNone = "---";

        private const string ISO_FLOAT_KEY = "isofloat";

        private const string floatBitDepth = "32bF";

        /// <summary>
        /// The last value from the isofloat key. It is 0 at start and after a disconnect, which
        /// leaves the plain bit depth.
        /// </summary>
        private uint isoFloat = 0;

        /// <summary>
        /// Set from the fader_display key and reset to true on disconnect, with no event raised
        /// when it changes.
        /// </summary>
        public bool DisplayFaderGainUpdates { get; private set; } = true;

        // used to combine float and bitdepth labels
        private string bitDepth = "--";

        public EightSeriesUnitSettingsModel(MidiController mcon)
        {
            midiComm = mcon;
            midiComm.UnitSettingChanged += OnSettingsUpdate;
            midiComm.ConnectionStatusUpdated += OnConnectionStatusUpdated;
        }

        public event EventHandler<EightSeriesPowerStatusArgs> PowerUpdated;
        public event EventHandler<UnitSettingsUpdatedArgs> UnitSettingUpdated;
        public event EventHandler<EightSeriesRecordableTracks> RecordableTracksUpdated;
        public event EventHandler<EightSeriesPhantomVoltage> PhantomVoltageUpdated;
        public event EventHandler<EightSeriesInputExpander> InputExpanderUpdated;

        /// <summary>
        /// Example: with bitDepth "24", isoFloat 2 gives "24b + 32bF", isoFloat 1 gives "32bF"
        /// whatever the bit depth, and 0 gives "24".
        /// </summary>
        private string FormatBitDepth()
        {
            switch (isoFloat)
            {
                case 1:
                    return floatBitDepth;
                case 2:
                    return bitDepth + "b + " + floatBitDepth;
                default:
                    return bitDepth;
            }
        }

        public void OnSettingsUpdate(object sender, JSONEventArgs args)
        {
            JObject json = args.JSON;
            // A message without a JSON object is ignored.
            if (json == null)
                return;

            foreach (JProperty prop in json.Properties())
            {
                // Declared inside the loop so each deferred main-thread callback captures the
                // setting and text of its own property, not of the last one.
                DisplayedUnitSettings setting = DisplayedUnitSettings.Unknown;
                string displayString = string.Empty;
                if (prop.Name == POWER_KEY)
                {
                    // Power is parsed later, inside the callback posted to the main thread.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        PowerUpdated?.Invoke(this, EightSeriesPowerStatusArgs.Parse(prop.Value));
                    });
                    continue;
                }
                else if (prop.Name == RECORDABLE_KEY)
                {
                    // Only integer tokens are used, read back through their text; other types are
                    // skipped. This event, like phantom voltage and input expander, is raised on
                    // the current thread, not posted to the main thread.
                    if (prop.Value.Type == JTokenType.Integer && long.TryParse(prop.Value.ToString(), out long recordableTracks))
                    {
                        RecordableTracksUpdated?.Invoke(this, new EightSeriesRecordableTracks(recordableTracks));
                    }
                    continue;
                }
                else if (prop.Name == PHANTOM_VOLTAGE_KEY)
                {
                    if (prop.Value.Type == JTokenType.Integer && long.TryParse(prop.Value.ToString(), out long pv))
                    {
                        PhantomVoltageUpdated?.Invoke(this, new EightSeriesPhantomVoltage(pv));
                    }
                    continue;
                }
                else if (prop.Name == INPUT_EXPANDER_KEY)
                {
                    // Each expander flag defaults to false and nexus mode to 0 when its key is
                    // missing or has the wrong type, so a partial object still raises one event
                    // with all four values.
                    if (prop.Value.Type == JTokenType.Object)
                    {
                        bool isSL2Connected = false;
                        bool isSL6Connected = false;
                        bool isXLAESConnected = false;
                        uint nexusMode = 0;
                        JObject inputExp = (JObject)prop.Value;

                        if (inputExp.ContainsKey(SL2_KEY))
                        {
                            JToken sl2 = inputExp[SL2_KEY];
                            if (sl2 != null && sl2.Type == JTokenType.Boolean)
                                isSL2Connected = (bool)sl2;
                        }

                        if (inputExp.ContainsKey(SL6_KEY))
                        {
                            JToken sl6 = inputExp[SL6_KEY];
                            if (sl6 != null && sl6.Type == JTokenType.Boolean)
                                isSL6Connected = (bool)sl6;
                        }

                        if (inputExp.ContainsKey(XL_AES_KEY))
                        {
                            JToken xlAES = inputExp[XL_AES_KEY];
                            if (xlAES != null && xlAES.Type == JTokenType.Boolean)
                                isXLAESConnected = (bool)xlAES;
                        }

                        if (inputExp.ContainsKey(NEXUS_KEY))
                        {
                            JToken nx = inputExp[NEXUS_KEY];
                            if (nx != null && nx.Type == JTokenType.Integer)
                                nexusMode = (uint)Math.Max((int)nx, 0);
                        }

                        InputExpanderUpdated?.Invoke(this, new EightSeriesInputExpander(isSL2Connected, isSL6Connected, isXLAESConnected, nexusMode));
                    }
                    continue;
                }
                else if (prop.Name == DISPLAY_FADER_GAIN_KEY)
                {
                    // A value that is not a boolean leaves the flag unchanged.
                    if (prop.Value.Type == JTokenType.Boolean)
                    {
                        DisplayFaderGainUpdates = (bool)prop.Value;
                    }
                    continue;
                }
                // The remaining keys produce display text. A key with the wrong token type or an
                // unknown name leaves setting Unknown, and nothing is raised.
                switch (prop.Name)
                {
                    case SYNC_SOURCE_KEY:
                        if (prop.Value.Type == JTokenType.String)
                        {
                            displayString = prop.Value.ToString();
                            setting = DisplayedUnitSettings.Sync;
                        }
                        break;
                    case SAMPLERATE_KEY:
                        if (prop.Value.Type == JTokenType.Integer)
                        {
                            // The integer is shown as sent, so 48000 becomes "48000".
                            displayString = prop.Value.ToString();
                            setting = DisplayedUnitSettings.SampleRate;
                        }
                        break;
                    case BITDEPTH_KEY:
                        if (prop.Value.Type == JTokenType.Integer)
                        {
                            // Stored so that a later isofloat change can rebuild the combined
                            // label; it is reported under BitDepth.
                            bitDepth = prop.Value.ToString();
                            displayString = FormatBitDepth();
                            setting = DisplayedUnitSettings.BitDepth;
                        }
                        break;
                    case SSD_KEY:
                    case SD1_KEY:
                    case SD2_KEY:
                        // All three drive keys share one formatter, which picks the setting from
                        // the key name.
                        setting = GetDriveString(prop, out displayString);
                        break;
                    case CURRENT_FILENAME_KEY:
                        if (prop.Value.Type == JTokenType.String)
                        {
                            setting = DisplayedUnitSettings.CurrentFilename;
                            displayString = prop.Value.ToString();
                        }
                        break;
                    case ISO_FLOAT_KEY:
                        if (prop.Value.Type == JTokenType.Integer)
                        {
                            // Float mode is also reported under BitDepth because it changes the
                            // same label.
                            setting = DisplayedUnitSettings.BitDepth;
                            isoFloat = (uint)prop.Value;
                            displayString = FormatBitDepth();
                        }
                        break;
                    default:
                        break;
                }
                if (setting != DisplayedUnitSettings.Unknown)
                    MainThread.BeginInvokeOnMainThread(() => UnitSettingUpdated?.Invoke(this, new UnitSettingsUpdatedArgs(setting, displayString)));
            }
        }

        /// <summary>
        /// Builds the display for one drive from its status, recordable flag and remaining time,
        /// and returns which drive setting it belongs to. A value that is not an object returns
        /// Unknown with empty text.
        /// </summary>
        private DisplayedUnitSettings GetDriveString(JProperty prop, out string display)
        {
            display = string.Empty;
            DisplayedUnitSettings setting = DisplayedUnitSettings.Unknown;
            if (prop.Value.Type == JTokenType.Object)
            {
                JObject driveJson = (JObject)prop.Value;

                // A status that is missing, not an integer or outside 0 to 3 leaves the drive
                // Offline.
                DriveStatus driveStatus = DriveStatus.Offline;
                if (driveJson.ContainsKey(DRIVE_STATUS_KEY))
                {
                    JToken statusToken = driveJson[DRIVE_STATUS_KEY];
                    if (statusToken != null && statusToken.Type == JTokenType.Integer)
                    {
                        int statusValue = (int)statusToken;
                        if (statusValue >= 0 && statusValue <= 3)
                            driveStatus = (DriveStatus)statusValue;
                    }
                }

                // If there are no recordable tracks then set drive display to Offline
                // Default value for recordable is true, so if JSON does not have a value for that, assume track is recordable
                if (driveJson.ContainsKey(DRIVE_RECORDABLE_KEY) )
                {
                    JToken isRecordable = driveJson[DRIVE_RECORDABLE_KEY];
                    if(isRecordable != null && isRecordable.Type == JTokenType.Boolean)
                    {
                        if(!(bool)isRecordable)
                            driveStatus = DriveStatus.NoRecordableTracks;
                    }
                }

                switch (driveStatus)
                {
                    case DriveStatus.Online:
                        // An Online drive without an integer time value falls back to the offline
                        // placeholder.
                        if (driveJson.ContainsKey(DRIVE_TIME_KEY))
                        {
                            JToken timeToken = driveJson[DRIVE_TIME_KEY];
                            if (timeToken != null && timeToken.Type == JTokenType.Integer)
                            {
                                // Adding 30 seconds rounds to the nearest minute, and it is
                                // skipped at the maximum so the sum cannot wrap. For example, 5399
                                // s becomes 5429, which is 1 hour with 1829 s left, or 30 minutes,
                                // so the result is "01:30".
                                ulong totalSeconds = (ulong)timeToken;
                                if (totalSeconds != UInt64.MaxValue)
                                    totalSeconds += 30;
                                ulong hours = totalSeconds / 3600;
                                // From 99 hours, that is 356400 s after rounding, the fixed label
                                // replaces the time.
                                if (hours >= 99)
                                    display = DriveTimeMaxDiplayString;
                                else
                                {
                                    totalSeconds -= hours * 3600;
                                    ulong minutes = totalSeconds / 60;
                                    display = string.Format("{0:D2}:{1:D2}", hours, minutes);
                                }
                            }
                            else
                                display = DriveOffline;
                        }
                        else
                            display = DriveOffline;
                        break;
                    case DriveStatus.Offline:
                    case DriveStatus.NoRecordableTracks:
                        display = DriveOffline;
                        break;
                    case DriveStatus.Full:
                        display = DriveFull;
                        break;
                    default:
                        break;
                }
                // Only non-empty text gives a drive setting, chosen from the key so that SSD, SD1
                // and SD2 each update their own time field.
                if (display != string.Empty)
                {
                    switch (prop.Name)
                    {
                        case SSD_KEY:
                            setting = DisplayedUnitSettings.SSDTime;
                            break;
                        case SD1_KEY:
                            setting = DisplayedUnitSettings.SD1Time;
                            break;
                        case SD2_KEY:
                            setting = DisplayedUnitSettings.SD2Time;
                            break;
                        default:
                            setting = DisplayedUnitSettings.Unknown;
                            break;
                    }
                }
            }
            return setting;
        }

        private void OnConnectionStatusUpdated(object sender, ConnectStatusArgs args)
        {
            // Any status other than Connected resets the model on the main thread. The bit-depth
            // fields return to their defaults so that later labels rebuild from scratch, and every
            // displayed setting gets its placeholder.
            if (args.Status != ConnectionStatus.Connected)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    isoFloat = 0;
                    bitDepth = BitDepthNone;
                    UnitSettingUpdated?.Invoke(this, new UnitSettingsUpdatedArgs(DisplayedUnitSettings.BitDepth, BitDepthNone));
                    UnitSettingUpdated?.Invoke(this, new UnitSettingsUpdatedArgs(DisplayedUnitSettings.Sync, SyncNone));
                    UnitSettingUpdated?.Invoke(this, new UnitSettingsUpdatedArgs(DisplayedUnitSettings.SampleRate, SampleRateNone));
                    UnitSettingUpdated?.Invoke(this, new UnitSettingsUpdatedArgs(DisplayedUnitSettings.SSDTime, DriveOffline));
                    UnitSettingUpdated?.Invoke(this, new UnitSettingsUpdatedArgs(DisplayedUnitSettings.SD1Time, DriveOffline));
                    UnitSettingUpdated?.Invoke(this, new UnitSettingsUpdatedArgs(DisplayedUnitSettings.SD2Time, DriveOffline));
                    UnitSettingUpdated?.Invoke(this, new UnitSettingsUpdatedArgs(DisplayedUnitSettings.CurrentFilename, CurrentFilenameNone));
                    // Power is marked as not real, and recordable tracks, phantom voltage and the
                    // fader flag get fixed reset values.
                    PowerUpdated?.Invoke(this, new EightSeriesPowerStatusArgs() { IsReal = false });
                    RecordableTracksUpdated?.Invoke(this, new EightSeriesRecordableTracks(0xFFFFFFFFF));
                    PhantomVoltageUpdated?.Invoke(this, new EightSeriesPhantomVoltage(48));
                    DisplayFaderGainUpdates = true;
                });
            }
        }


    }

    /// <summary>
    /// Pairs a displayed setting with its finished text, since all formatting has already been done
    /// in the model.
    /// </summary>
    public class UnitSettingsUpdatedArgs : EventArgs
    {
        public DisplayedUnitSettings Setting { get; }
        public string DisplayString { get; }

        public UnitSettingsUpdatedArgs(DisplayedUnitSettings setting, string displayString)
        {
            Setting = setting;
            DisplayString = displayString;
        }
    }

}
