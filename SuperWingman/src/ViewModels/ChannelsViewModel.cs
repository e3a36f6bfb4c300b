/*
 * Keeps one channel's settings in step between bound views, the settings and unit models, and the
 * device reached through MidiController. Model events come in through private handlers and go out
 * again as this class's own events. Getters read live values for Channel from the channel settings
 * model. User actions become MIDI commands and are not written locally, so a change shows only
 * after the model raises it. Three input-source tables are kept; one is chosen by the connected
 * device model, its entries are enabled from the last input expander state, and it is published as
 * a full list and an enabled-only list. Meter updates are copied on the main thread into
 * ChannelMeters and passed to MeterUpdateSink.
 */
using SuperWingman.Meters;
using SuperWingman.MidiCommunication;
using SuperWingman.Models;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.Connection;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace SuperWingman.ViewModels
{
    /// <summary>
    /// Each instance serves a single channel, but the constructor does not choose it. Until
    /// SetChannelParameters assigns Channel, every per-channel getter, Refresh method and command
    /// uses the default EightSeriesSignals value.
    /// </summary>
    public class ChannelsViewModel : BindableObject
    {
        /// <summary>
        /// These bindable properties use two-way binding, so views can write TrackName,
        /// SourceDisplay, HPFDisplay and PhantomVoltage back. TrackName starts as the literal
        /// "Track Name" and keeps it until SetChannelParameters, SetTrackName or a matching
        /// take-list event replaces it.
        /// </summary>
        public static readonly BindableProperty TrackNameProperty =
            BindableProperty.Create("TrackName", typeof(string), typeof(string), "Track Name", BindingMode.TwoWay);

        /// <summary>
        /// The default list is one object, built when the static field is initialized, so every
        /// instance shares it until a setter replaces it. The constructor replaces it at once with
        /// _scorpioInputs.
        /// </summary>
        public static readonly BindableProperty SourceValuesProperty =
            BindableProperty.Create("SourceValues", typeof(List<InputSourceMetadata>), typeof(List<InputSourceMetadata>), new List<InputSourceMetadata>(), BindingMode.TwoWay);

        /// <summary>
        /// Holds only the enabled entries of SourceValues. It stays at the shared empty default
        /// until UpdateSourceSelection runs with a recognised device model.
        /// </summary>
        public static readonly BindableProperty SelectableSourceValuesProperty =
            BindableProperty.Create("SelectableSourceValues", typeof(List<InputSourceMetadata>), typeof(List<InputSourceMetadata>), new List<InputSourceMetadata>(), BindingMode.TwoWay);

        /// <summary>
        /// No code in this class assigns SourceDisplay, so it stays null until a binding writes a
        /// value.
        /// </summary>
        public static readonly BindableProperty SourceDisplayProperty =
            BindableProperty.Create("SourceDisplay", typeof(InputSourceMetadata), typeof(InputSourceMetadata), null, BindingMode.TwoWay);

        public static readonly BindableProperty HPFValuesProperty =
            BindableProperty.Create("HPFValues", typeof(List<uint>), typeof(List<uint>), new List<uint>(), BindingMode.TwoWay);

        /// <summary>
        /// The default of 10 matches the first entry of the list the constructor builds for
        /// HPFValues (step 1 times 10).
        /// </summary>
        public static readonly BindableProperty HPFDisplayProperty =
            BindableProperty.Create("HPFDisplay", typeof(uint), typeof(uint), (uint)10, BindingMode.TwoWay);

        /// <summary>
        /// The default text has the same shape OnPhantomVoltageUpdated produces: a number followed
        /// by "V".
        /// </summary>
        public static readonly BindableProperty PhantomVoltageProperty =
            BindableProperty.Create("PhantomVoltage", typeof(string), typeof(string), "48V", BindingMode.TwoWay);

        /// <summary>
        /// Receives every outgoing command in the Model Commands region and is the source of meter
        /// and source-restriction events. It is the only dependency the constructor null-checks.
        /// </summary>
        private readonly MidiController _midiController;

        /// <summary>
        /// Every per-channel getter and Refresh method reads from this model, using Channel as the
        /// key.
        /// </summary>
        private readonly IChannelSettingsModel _channelSettingsModel;

        public IChannelSettingsModel ChannelSettingsModel { get => _channelSettingsModel; }

        private readonly ITakeListModel _takeListModel;

        private readonly IConnectionModel _connectionModel;

        private readonly IUnitSettingsModel _unitSettingsModel;

        /// <summary>
        /// Replaced on each InputExpanderUpdated event. It starts with all three flags false and
        /// NexusChannels at 0, so before the first event the first pass of UpdateSourceSelection
        /// disables every expander-backed source.
        /// </summary>
        private EightSeriesInputExpander _lastInputExpanderState;

        /// <summary>
        /// Stays null until the first RecordableTracksUpdated event. That is why Recordable and
        /// GetRecordable fall back to false.
        /// </summary>
        public EightSeriesRecordableTracks _lastRecordableState { get; private set; }

        public bool DisplayFaderGainUpdates => _unitSettingsModel.DisplayFaderGainUpdates;

        /// <summary>
        /// Set from the constructor argument with no null check. Armed reads the static
        /// LinkedStateManager.Instance, not this property.
        /// </summary>
        public LinkedStateManager LinkedStateManager { get; private set; }

        /// <summary>
        /// Indexed by the byte value of each incoming meter's Channel, so every channel value in a
        /// meter update must be below 66. Slots that an update does not cover keep their last
        /// value, and slots never filled stay null.
        /// </summary>
        public MeterUpdateInfo[] ChannelMeters { get; set; } = new MeterUpdateInfo[66];

        public enum MeterViewChannels { _8, _12, _16 }

        /// <summary>
        /// Each entry pairs an InputSource with its display name. UpdateSourceSelection changes
        /// IsEnabled on these objects in place, so each instance keeps its own lists. The four
        /// "SL-2 AES" entries reuse XLAES3, XLAES4, XLAES7 and XLAES8 under different names, so the
        /// same source value appears twice with separate enabled states.
        /// </summary>
        private readonly List<InputSourceMetadata> _833Inputs = new List<InputSourceMetadata>
        {
            new InputSourceMetadata(InputSource.None, "None", true),
            new InputSourceMetadata(InputSource.Mic1, "Mic 1", true),
            new InputSourceMetadata(InputSource.Mic2, "Mic 2", true),
            new InputSourceMetadata(InputSource.Mic3, "Mic 3", true),
            new InputSourceMetadata(InputSource.Mic4, "Mic 4", true),
            new InputSourceMetadata(InputSource.Mic5, "Mic 5", true),
            new InputSourceMetadata(InputSource.Mic6, "Mic 6", true),
            new InputSourceMetadata(InputSource.Line1, "Line 1", true),
            new InputSourceMetadata(InputSource.Line2, "Line 2", true),
            new InputSourceMetadata(InputSource.Line3, "Line 3", true),
            new InputSourceMetadata(InputSource.Line4, "Line 4", true),
            new InputSourceMetadata(InputSource.Line5, "Line 5", true),
            new InputSourceMetadata(InputSource.Line6, "Line 6", true),
            new InputSourceMetadata(InputSource.XLAES1, "XL-AES 1", true),
            new InputSourceMetadata(InputSource.XLAES2, "XL-AES 2", true),
            new InputSourceMetadata(InputSource.XLAES3, "XL-AES 3", true),
            new InputSourceMetadata(InputSource.XLAES4, "XL-AES 4", true),
            new InputSourceMetadata(InputSource.XLAES5, "XL-AES 5", true),
            new InputSourceMetadata(InputSource.XLAES6, "XL-AES 6", true),
            new InputSourceMetadata(InputSource.XLAES7, "XL-AES 7", true),
            new InputSourceMetadata(InputSource.XLAES8, "XL-AES 8", true),
            new InputSourceMetadata(InputSource.SL2_1, "SL-2 A1", true),
            new InputSourceMetadata(InputSource.SL2_2, "SL-2 A2", true),
            new InputSourceMetadata(InputSource.SL2_3, "SL-2 A3", true),
            new InputSourceMetadata(InputSource.SL2_4, "SL-2 A4", true),
            new InputSourceMetadata(InputSource.SL2_5, "SL-2 B1", true),
            new InputSourceMetadata(InputSource.SL2_6, "SL-2 B2", true),
            new InputSourceMetadata(InputSource.SL2_7, "SL-2 B3", true),
            new InputSourceMetadata(InputSource.SL2_8, "SL-2 B4", true),
            new InputSourceMetadata(InputSource.XLAES3, "SL-2 AES 1", true),
            new InputSourceMetadata(InputSource.XLAES4, "SL-2 AES 2", true),
            new InputSourceMetadata(InputSource.XLAES7, "SL-2 AES 3", true),
            new InputSourceMetadata(InputSource.XLAES8, "SL-2 AES 4", true),
            new InputSourceMetadata(InputSource.AES3_1, "AES3 1", true),
            new InputSourceMetadata(InputSource.AES3_2, "AES3 2", true),
            new InputSourceMetadata(InputSource.AES42_1, "AES42 1", true),
            new InputSourceMetadata(InputSource.AES42_2, "AES42 2", true),
            new InputSourceMetadata(InputSource.USB1, "USB 1", true),
            new InputSourceMetadata(InputSource.USB2, "USB 2", true),
            new InputSourceMetadata(InputSource.DX16_1, "A20-Nexus 1", true),
            new InputSourceMetadata(InputSource.DX16_2, "A20-Nexus 2", true),
            new InputSourceMetadata(InputSource.DX16_3, "A20-Nexus 3", true),
            new InputSourceMetadata(InputSource.DX16_4, "A20-Nexus 4", true),
            new InputSourceMetadata(InputSource.DX16_5, "A20-Nexus 5", true),
            new InputSourceMetadata(InputSource.DX16_6, "A20-Nexus 6", true),
            new InputSourceMetadata(InputSource.DX16_7, "A20-Nexus 7", true),
            new InputSourceMetadata(InputSource.DX16_8, "A20-Nexus 8", true),
            new InputSourceMetadata(InputSource.DX16_9, "A20-Nexus 9", true),
            new InputSourceMetadata(InputSource.DX16_10, "A20-Nexus 10", true),
            new InputSourceMetadata(InputSource.DX16_11, "A20-Nexus 11", true),
            new InputSourceMetadata(InputSource.DX16_12, "A20-Nexus 12", true),
            new InputSourceMetadata(InputSource.DX16_13, "A20-Nexus 13", true),
            new InputSourceMetadata(InputSource.DX16_14, "A20-Nexus 14", true),
            new InputSourceMetadata(InputSource.DX16_15, "A20-Nexus 15", true),
            new InputSourceMetadata(InputSource.DX16_16, "A20-Nexus 16", true),
            new InputSourceMetadata(InputSource.Return1, "Return 1", true),
            new InputSourceMetadata(InputSource.Return2, "Return 2", true),
        };

        private readonly List<InputSourceMetadata> _888Inputs = new List<InputSourceMetadata>
        {
            new InputSourceMetadata(InputSource.None, "None", true),
            new InputSourceMetadata(InputSource.Mic1, "Mic 1", true),
            new InputSourceMetadata(InputSource.Mic2, "Mic 2", true),
            new InputSourceMetadata(InputSource.Mic3, "Mic 3", true),
            new InputSourceMetadata(InputSource.Mic4, "Mic 4", true),
            new InputSourceMetadata(InputSource.Mic5, "Mic 5", true),
            new InputSourceMetadata(InputSource.Mic6, "Mic 6", true),
            new InputSourceMetadata(InputSource.Mic7, "Mic 7", true),
            new InputSourceMetadata(InputSource.Mic8, "Mic 8", true),
            new InputSourceMetadata(InputSource.Line1, "Line 1", true),
            new InputSourceMetadata(InputSource.Line2, "Line 2", true),
            new InputSourceMetadata(InputSource.Line3, "Line 3", true),
            new InputSourceMetadata(InputSource.Line4, "Line 4", true),
            new InputSourceMetadata(InputSource.Line5, "Line 5", true),
            new InputSourceMetadata(InputSource.Line6, "Line 6", true),
            new InputSourceMetadata(InputSource.Line7, "Line 7", true),
            new InputSourceMetadata(InputSource.Line8, "Line 8", true),
            new InputSourceMetadata(InputSource.XLAES1, "XL-AES 1", true),
            new InputSourceMetadata(InputSource.XLAES2, "XL-AES 2", true),
            new InputSourceMetadata(InputSource.XLAES3, "XL-AES 3", true),
            new InputSourceMetadata(InputSource.XLAES4, "XL-AES 4", true),
            new InputSourceMetadata(InputSource.XLAES5, "XL-AES 5", true),
            new InputSourceMetadata(InputSource.XLAES6, "XL-AES 6", true),
            new InputSourceMetadata(InputSource.XLAES7, "XL-AES 7", true),
            new InputSourceMetadata(InputSource.XLAES8, "XL-AES 8", true),
            new InputSourceMetadata(InputSource.SL2_1, "SL-2 A1", true),
            new InputSourceMetadata(InputSource.SL2_2, "SL-2 A2", true),
            new InputSourceMetadata(InputSource.SL2_3, "SL-2 A3", true),
            new InputSourceMetadata(InputSource.SL2_4, "SL-2 A4", true),
            new InputSourceMetadata(InputSource.SL2_5, "SL-2 B1", true),
            new InputSourceMetadata(InputSource.SL2_6, "SL-2 B2", true),
            new InputSourceMetadata(InputSource.SL2_7, "SL-2 B3", true),
            new InputSourceMetadata(InputSource.SL2_8, "SL-2 B4", true),
            new InputSourceMetadata(InputSource.XLAES3, "SL-2 AES 1", true),
            new InputSourceMetadata(InputSource.XLAES4, "SL-2 AES 2", true),
            new InputSourceMetadata(InputSource.XLAES7, "SL-2 AES 3", true),
            new InputSourceMetadata(InputSource.XLAES8, "SL-2 AES 4", true),
            new InputSourceMetadata(InputSource.AES3_1, "AES3 1", true),
            new InputSourceMetadata(InputSource.AES3_2, "AES3 2", true),
            new InputSourceMetadata(InputSource.AES42_1, "AES42 1", true),
            new InputSourceMetadata(InputSource.AES42_2, "AES42 2", true),
            new InputSourceMetadata(InputSource.USB1, "USB 1", true),
            new InputSourceMetadata(InputSource.USB2, "USB 2", true),
            new InputSourceMetadata(InputSource.DX16_1, "A20-Nexus 1", true),
            new InputSourceMetadata(InputSource.DX16_2, "A20-Nexus 2", true),
            new InputSourceMetadata(InputSource.DX16_3, "A20-Nexus 3", true),
            new InputSourceMetadata(InputSource.DX16_4, "A20-Nexus 4", true),
            new InputSourceMetadata(InputSource.DX16_5, "A20-Nexus 5", true),
            new InputSourceMetadata(InputSource.DX16_6, "A20-Nexus 6", true),
            new InputSourceMetadata(InputSource.DX16_7, "A20-Nexus 7", true),
            new InputSourceMetadata(InputSource.DX16_8, "A20-Nexus 8", true),
            new InputSourceMetadata(InputSource.DX16_9, "A20-Nexus 9", true),
            new InputSourceMetadata(InputSource.DX16_10, "A20-Nexus 10", true),
            new InputSourceMetadata(InputSource.DX16_11, "A20-Nexus 11", true),
            new InputSourceMetadata(InputSource.DX16_12, "A20-Nexus 12", true),
            new InputSourceMetadata(InputSource.DX16_13, "A20-Nexus 13", true),
            new InputSourceMetadata(InputSource.DX16_14, "A20-Nexus 14", true),
            new InputSourceMetadata(InputSource.DX16_15, "A20-Nexus 15", true),
            new InputSourceMetadata(InputSource.DX16_16, "A20-Nexus 16", true),
            new InputSourceMetadata(InputSource.Return1, "Return A1", true),
            new InputSourceMetadata(InputSource.Return2, "Return A2", true),
            new InputSourceMetadata(InputSource.Return3, "Return B1", true),
            new InputSourceMetadata(InputSource.Return4, "Return B2", true),
            new InputSourceMetadata(InputSource.Dante1, "Dante 1", true),
            new InputSourceMetadata(InputSource.Dante2, "Dante 2", true),
            new InputSourceMetadata(InputSource.Dante3, "Dante 3", true),
            new InputSourceMetadata(InputSource.Dante4, "Dante 4", true),
            new InputSourceMetadata(InputSource.Dante5, "Dante 5", true),
            new InputSourceMetadata(InputSource.Dante6, "Dante 6", true),
            new InputSourceMetadata(InputSource.Dante7, "Dante 7", true),
            new InputSourceMetadata(InputSource.Dante8, "Dante 8", true),
            new InputSourceMetadata(InputSource.Dante9, "Dante 9", true),
            new InputSourceMetadata(InputSource.Dante10, "Dante 10", true),
            new InputSourceMetadata(InputSource.Dante11, "Dante 11", true),
            new InputSourceMetadata(InputSource.Dante12, "Dante 12", true),
            new InputSourceMetadata(InputSource.Dante13, "Dante 13", true),
            new InputSourceMetadata(InputSource.Dante14, "Dante 14", true),
            new InputSourceMetadata(InputSource.Dante15, "Dante 15", true),
            new InputSourceMetadata(InputSource.Dante16, "Dante 16", true),
        };

        /// <summary>
        /// The largest table, and the constructor's SourceValues before any device model is known.
        /// Beyond _888Inputs it has sixteen mic and sixteen line sources, the SL6 range, AES3_5/6
        /// and AES42_5/6, Return5 and Return6, and thirty-two trailing sources.
        /// </summary>
        private readonly List<InputSourceMetadata> _scorpioInputs = new List<InputSourceMetadata>
        {
            new InputSourceMetadata(InputSource.None, "None", true),
            new InputSourceMetadata(InputSource.Mic1, "Mic 1", true),
            new InputSourceMetadata(InputSource.Mic2, "Mic 2", true),
            new InputSourceMetadata(InputSource.Mic3, "Mic 3", true),
            new InputSourceMetadata(InputSource.Mic4, "Mic 4", true),
            new InputSourceMetadata(InputSource.Mic5, "Mic 5", true),
            new InputSourceMetadata(InputSource.Mic6, "Mic 6", true),
            new InputSourceMetadata(InputSource.Mic7, "Mic 7", true),
            new InputSourceMetadata(InputSource.Mic8, "Mic 8", true),
            new InputSourceMetadata(InputSource.Mic9, "Mic 9", true),
            new InputSourceMetadata(InputSource.Mic10, "Mic 10", true),
            new InputSourceMetadata(InputSource.Mic11, "Mic 11", true),
            new InputSourceMetadata(InputSource.Mic12, "Mic 12", true),
            new InputSourceMetadata(InputSource.Mic13, "Mic 13", true),
            new InputSourceMetadata(InputSource.Mic14, "Mic 14", true),
            new InputSourceMetadata(InputSource.Mic15, "Mic 15", true),
            new InputSourceMetadata(InputSource.Mic16, "Mic 16", true),
            new InputSourceMetadata(InputSource.Line1, "Line 1", true),
            new InputSourceMetadata(InputSource.Line2, "Line 2", true),
            new InputSourceMetadata(InputSource.Line3, "Line 3", true),
            new InputSourceMetadata(InputSource.Line4, "Line 4", true),
            new InputSourceMetadata(InputSource.Line5, "Line 5", true),
            new InputSourceMetadata(InputSource.Line6, "Line 6", true),
            new InputSourceMetadata(InputSource.Line7, "Line 7", true),
            new InputSourceMetadata(InputSource.Line8, "Line 8", true),
            new InputSourceMetadata(InputSource.Line9, "Line 9", true),
            new InputSourceMetadata(InputSource.Line10, "Line 10", true),
            new InputSourceMetadata(InputSource.Line11, "Line 11", true),
            new InputSourceMetadata(InputSource.Line12, "Line 12", true),
            new InputSourceMetadata(InputSource.Line13, "Line 13", true),
            new InputSourceMetadata(InputSource.Line14, "Line 14", true),
            new InputSourceMetadata(InputSource.Line15, "Line 15", true),
            new InputSourceMetadata(InputSource.Line16, "Line 16", true),
            new InputSourceMetadata(InputSource.XLAES1, "XL-AES 1", true),
            new InputSourceMetadata(InputSource.XLAES2, "XL-AES 2", true),
            new InputSourceMetadata(InputSource.XLAES3, "XL-AES 3", true),
            new InputSourceMetadata(InputSource.XLAES4, "XL-AES 4", true),
            new InputSourceMetadata(InputSource.XLAES5, "XL-AES 5", true),
            new InputSourceMetadata(InputSource.XLAES6, "XL-AES 6", true),
            new InputSourceMetadata(InputSource.XLAES7, "XL-AES 7", true),
            new InputSourceMetadata(InputSource.XLAES8, "XL-AES 8", true),
            new InputSourceMetadata(InputSource.SL6_1, "SL-6 A1", true),
            new InputSourceMetadata(InputSource.SL6_2, "SL-6 A2", true),
            new InputSourceMetadata(InputSource.SL6_3, "SL-6 B1", true),
            new InputSourceMetadata(InputSource.SL6_4, "SL-6 B2", true),
            new InputSourceMetadata(InputSource.SL6_5, "SL-6 C1", true),
            new InputSourceMetadata(InputSource.SL6_6, "SL-6 C2", true),
            new InputSourceMetadata(InputSource.SL2_1, "SL-2 A1", true),
            new InputSourceMetadata(InputSource.SL2_2, "SL-2 A2", true),
            new InputSourceMetadata(InputSource.SL2_3, "SL-2 A3", true),
            new InputSourceMetadata(InputSource.SL2_4, "SL-2 A4", true),
            new InputSourceMetadata(InputSource.SL2_5, "SL-2 B1", true),
            new InputSourceMetadata(InputSource.SL2_6, "SL-2 B2", true),
            new InputSourceMetadata(InputSource.SL2_7, "SL-2 B3", true),
            new InputSourceMetadata(InputSource.SL2_8, "SL-2 B4", true),
            new InputSourceMetadata(InputSource.XLAES3, "SL-2 AES 1", true),
            new InputSourceMetadata(InputSource.XLAES4, "SL-2 AES 2", true),
            new InputSourceMetadata(InputSource.XLAES7, "SL-2 AES 3", true),
            new InputSourceMetadata(InputSource.XLAES8, "SL-2 AES 4", true),
            new InputSourceMetadata(InputSource.AES3_1, "AES3 1", true),
            new InputSourceMetadata(InputSource.AES3_2, "AES3 2", true),
            new InputSourceMetadata(InputSource.AES3_5, "AES3 5", true),
            new InputSourceMetadata(InputSource.AES3_6, "AES3 6", true),
            new InputSourceMetadata(InputSource.AES42_1, "AES42 1", true),
            new InputSourceMetadata(InputSource.AES42_2, "AES42 2", true),
            new InputSourceMetadata(InputSource.AES42_5, "AES42 5", true),
            new InputSourceMetadata(InputSource.AES42_6, "AES42 6", true),
            new InputSourceMetadata(InputSource.USB1, "USB 1", true),
            new InputSourceMetadata(InputSource.USB2, "USB 2", true),
            new InputSourceMetadata(InputSource.DX16_1, "A20-Nexus 1", true),
            new InputSourceMetadata(InputSource.DX16_2, "A20-Nexus 2", true),
            new InputSourceMetadata(InputSource.DX16_3, "A20-Nexus 3", true),
            new InputSourceMetadata(InputSource.DX16_4, "A20-Nexus 4", true),
            new InputSourceMetadata(InputSource.DX16_5, "A20-Nexus 5", true),
            new InputSourceMetadata(InputSource.DX16_6, "A20-Nexus 6", true),
            new InputSourceMetadata(InputSource.DX16_7, "A20-Nexus 7", true),
            new InputSourceMetadata(InputSource.DX16_8, "A20-Nexus 8", true),
            new InputSourceMetadata(InputSource.DX16_9, "A20-Nexus 9", true),
            new InputSourceMetadata(InputSource.DX16_10, "A20-Nexus 10", true),
            new InputSourceMetadata(InputSource.DX16_11, "A20-Nexus 11", true),
            new InputSourceMetadata(InputSource.DX16_12, "A20-Nexus 12", true),
            new InputSourceMetadata(InputSource.DX16_13, "A20-Nexus 13", true),
            new InputSourceMetadata(InputSource.DX16_14, "A20-Nexus 14", true),
            new InputSourceMetadata(InputSource.DX16_15, "A20-Nexus 15", true),
            new InputSourceMetadata(InputSource.DX16_16, "A20-Nexus 16", true),
            new InputSourceMetadata(InputSource.Return1, "Return A1", true),
            new InputSourceMetadata(InputSource.Return2, "Return A2", true),
            new InputSourceMetadata(InputSource.Return3, "Return B1", true),
            new InputSourceMetadata(InputSource.Return4, "Return B2", true),
            new InputSourceMetadata(InputSource.Return5, "Return C1", true),
            new InputSourceMetadata(InputSource.Return6, "Return C2", true),
            new InputSourceMetadata(InputSource.Dante1, "Dante 1", true),
            new InputSourceMetadata(InputSource.Dante2, "Dante 2", true),
            new InputSourceMetadata(InputSource.Dante3, "Dante 3", true),
            new InputSourceMetadata(InputSource.Dante4, "Dante 4", true),
            new InputSourceMetadata(InputSource.Dante5, "Dante 5", true),
            new InputSourceMetadata(InputSource.Dante6, "Dante 6", true),
            new InputSourceMetadata(InputSource.Dante7, "Dante 7", true),
            new InputSourceMetadata(InputSource.Dante8, "Dante 8", true),
            new InputSourceMetadata(InputSource.Dante9, "Dante 9", true),
            new InputSourceMetadata(InputSource.Dante10, "Dante 10", true),
            new InputSourceMetadata(InputSource.Dante11, "Dante 11", true),
            new InputSourceMetadata(InputSource.Dante12, "Dante 12", true),
            new InputSourceMetadata(InputSource.Dante13, "Dante 13", true),
            new InputSourceMetadata(InputSource.Dante14, "Dante 14", true),
            new InputSourceMetadata(InputSource.Dante15, "Dante 15", true),
            new InputSourceMetadata(InputSource.Dante16, "Dante 16", true),
            new InputSourceMetadata(InputSource.Dante17, "Dante 17", true),
            new InputSourceMetadata(InputSource.Dante18, "Dante 18", true),
            new InputSourceMetadata(InputSource.Dante19, "Dante 19", true),
            new InputSourceMetadata(InputSource.Dante20, "Dante 20", true),
            new InputSourceMetadata(InputSource.Dante21, "Dante 21", true),
            new InputSourceMetadata(InputSource.Dante22, "Dante 22", true),
            new InputSourceMetadata(InputSource.Dante23, "Dante 23", true),
            new InputSourceMetadata(InputSource.Dante24, "Dante 24", true),
            new InputSourceMetadata(InputSource.Dante25, "Dante 25", true),
            new InputSourceMetadata(InputSource.Dante26, "Dante 26", true),
            new InputSourceMetadata(InputSource.Dante27, "Dante 27", true),
            new InputSourceMetadata(InputSource.Dante28, "Dante 28", true),
            new InputSourceMetadata(InputSource.Dante29, "Dante 29", true),
            new InputSourceMetadata(InputSource.Dante30, "Dante 30", true),
            new InputSourceMetadata(InputSource.Dante31, "Dante 31", true),
            new InputSourceMetadata(InputSource.Dante32, "Dante 32", true),
        };

        /// <summary>
        /// Subscribes to every dependency's events before building the lists. The end of the
        /// constructor is order-dependent: _lastInputExpanderState must exist before
        /// UpdateSourceSelection reads it. A null for any model argument other than midiController
        /// fails at its first event subscription with NullReferenceException; a null
        /// linkedStateManager is stored without error.
        /// </summary>
        public ChannelsViewModel(MidiController midiController, IChannelSettingsModel settingsModel,
            ITakeListModel takeListModel, IConnectionModel conModel, IUnitSettingsModel unitSettingsModel,
            LinkedStateManager linkedStateManager)
        {
            LinkedStateManager = linkedStateManager;

            _midiController = midiController ?? throw new ArgumentNullException("midiController");
            _midiController.MetersUpdated += MetersUpdated;
            _midiController.ChannelSourceRestricted += OnChannelSourceRestricted;

            _connectionModel = conModel;
            _connectionModel.DeviceModelUpdated += OnModelChange;
            // Forwards OnConnectionButton straight to the connection model. Because this
            // subscription always exists, OnConnectionButton can invoke the event without a null
            // check.
            ConnectionButtonPressed += _connectionModel.OnConnectionButtonPressed;

            // Each handler below re-raises the model event under this class's own event.
            // LinkTypeChange is the only one filtered to this instance's Channel.
            _channelSettingsModel = settingsModel;
            _channelSettingsModel.SoloStatusChange += OnSoloChange;
            _channelSettingsModel.ArmStatusChange += OnArmChange;
            _channelSettingsModel.MuteStatusChange += OnMuteChange;
            _channelSettingsModel.OnOffStatusChange += OnOffChange;
            _channelSettingsModel.FaderLevelChange += FaderChange;
            _channelSettingsModel.TrimLevelChange += TrimChange;
            _channelSettingsModel.TrimRangeChanged += TrimRangeChange;
            _channelSettingsModel.PanChange += PanChange;
            _channelSettingsModel.PhaseChange += PhaseChange;
            _channelSettingsModel.LimiterChange += LimiterChange;
            _channelSettingsModel.DelayChange += DelayChange;
            _channelSettingsModel.ISOChange += IsoPreChange;
            _channelSettingsModel.LowcutEnableChange += LowcutEnableChange;
            _channelSettingsModel.LowcutFrequencyChange += LowcutFrequencyChange;
            _channelSettingsModel.SourceChange += SourceChange;
            _channelSettingsModel.PhantomChange += PhantomChange;
            _channelSettingsModel.LinkTypeChange += OnLinkTypeChange;

            _unitSettingsModel = unitSettingsModel;
            // Recordable state and input expander state are cached on arrival. Phantom voltage
            // only updates the bindable PhantomVoltage text.
            _unitSettingsModel.RecordableTracksUpdated += OnRecordableChanged;
            _unitSettingsModel.PhantomVoltageUpdated += OnPhantomVoltageUpdated;
            _unitSettingsModel.InputExpanderUpdated += OnInputExpanderUpdated;

            _takeListModel = takeListModel;
            _takeListModel.ChannelNameChanged += TrackNameChange;

            // Must come before UpdateSourceSelection below, which reads this field's flags without
            // a null check.
            _lastInputExpanderState = new EightSeriesInputExpander(false, false, false, 0);

            // Fallback table. If the connection model does not yet report a recognised device,
            // UpdateSourceSelection returns early and this list stays bound.
            SourceValues = _scorpioInputs;
            // Range(1, 32) yields 1 to 32, so the list is 10, 20, ... 320: step 1 gives 10 and
            // step 32 gives 320.
            HPFValues = Enumerable.Range(1, 32).Select(stepIndex => (uint)(stepIndex * 10)).ToList();
            // Runs before SetChannelParameters. The RefreshSource at its end therefore reads the
            // default channel's source, and since nothing has subscribed yet, SourceChanged is
            // null and nothing is raised.
            UpdateSourceSelection();
        }

        #region Private Variables

        /// <summary>
        /// Only stored and returned through ShownChannels; no other code in this class reads it.
        /// </summary>
        private MeterViewChannels _shownChannels;

        #endregion

        #region Accessors and Events

        /// <summary>
        /// Apart from LinkTypeChanged, these re-raised events are not filtered by channel. Every
        /// instance forwards updates for all channels, so subscribers must compare the argument's
        /// channel with Channel.
        /// </summary>
        public event EventHandler<ChannelSettingsUpdateArg<bool>> SoloChanged;

        public event EventHandler<ChannelSettingsUpdateArg<bool>> ArmChanged;

        /// <summary>
        /// Raised after _lastRecordableState is updated, so handlers that query Recordable see the
        /// new state.
        /// </summary>
        public event EventHandler<EightSeriesRecordableTracks> RecordableChanged;

        public event EventHandler<ChannelSettingsUpdateArg<bool>> MuteChanged;

        public event EventHandler<LinkTypeEventArgs> LinkTypeChanged;

        public event EventHandler<ChannelSettingsUpdateArg<bool>> OnOffChanged;

        public event EventHandler<ChannelSettingsUpdateArg<bool>> PhaseChanged;

        public event EventHandler<ChannelSettingsUpdateArg<bool>> LimiterChanged;

        public event EventHandler<ChannelEventArg> FaderChanged;

        public event EventHandler<ChannelEventArg> TrimChanged;

        public event EventHandler<TrimRangeEventArgs> TrimRangeChanged;

        public event EventHandler<ChannelEventArg> PanChanged;

        public event EventHandler<ChannelSettingsUpdateArg<uint>> DelayChanged;

        public event EventHandler<ChannelSettingsUpdateArg<bool>> LowcutEnableChanged;

        public event EventHandler<ChannelSettingsUpdateArg<bool>> ISOPreChanged;

        public event EventHandler<ChannelSettingsUpdateArg<uint>> LowcutFrequencyChanged;

        public event EventHandler<ChannelSettingsUpdateArg<InputSource>> SourceChanged;

        public event EventHandler<ChannelSettingsUpdateArg<bool>> PhantomChanged;

        /// <summary>
        /// Forwarded unchanged from the MIDI controller for any channel.
        /// </summary>
        public event EventHandler<OnChannelSourceRestricted> ChannelSourceRestricted;


        /// <summary>
        /// While this is null, MetersUpdated drops incoming meter data entirely, including the copy
        /// into ChannelMeters.
        /// </summary>
        public IMeterUpdateSink MeterUpdateSink { get; set; }

        /// <summary>
        /// Read from the take list model on each access; nothing is cached here.
        /// </summary>
        public Take NextTake => _takeListModel.Takes.NextTake;

        public string TrackName
        {
            get => (string)GetValue(TrackNameProperty);
            set => SetValue(TrackNameProperty, value);
        }

        /// <summary>
        /// Only the constructor and UpdateSourceSelection assign this, and both assign one of the
        /// three source tables themselves rather than a copy.
        /// </summary>
        public List<InputSourceMetadata> SourceValues
        {
            get => (List<InputSourceMetadata>)GetValue(SourceValuesProperty);
            private set => SetValue(SourceValuesProperty, value);
        }

        public List<InputSourceMetadata> SelectableSourceValues
        {
            get => (List<InputSourceMetadata>)GetValue(SelectableSourceValuesProperty);
            private set => SetValue(SelectableSourceValuesProperty, value);
        }

        public InputSourceMetadata SourceDisplay
        {
            get => (InputSourceMetadata)GetValue(SourceDisplayProperty);
            set => SetValue(SourceDisplayProperty, value);
        }

        public List<uint> HPFValues
        {
            get => (List<uint>)GetValue(HPFValuesProperty);
            private set => SetValue(HPFValuesProperty, value);
        }

        public uint HPFDisplay
        {
            get => (uint)GetValue(HPFDisplayProperty);
            set => SetValue(HPFDisplayProperty, value);
        }

        public string PhantomVoltage
        {
            get => (string)GetValue(PhantomVoltageProperty);
            set => SetValue(PhantomVoltageProperty, value);
        }

        /// <summary>
        /// Set only by SetChannelParameters. Every command converts it with Convert.ToByte, which
        /// throws OverflowException if the enum's underlying value is outside 0 to 255.
        /// </summary>
        public EightSeriesSignals Channel { get; private set; }

        public EightSeriesChannelBanks Bank { get; private set; }

        /// <summary>
        /// These getters read the model on every access and raise no property-changed notification.
        /// Views learn of changes through the matching events, or through the Refresh methods.
        /// </summary>
        public bool Soloing => _channelSettingsModel.GetSolo(Channel);

        /// <summary>
        /// Reads the static LinkedStateManager.Instance. GetArmed below asks _channelSettingsModel
        /// instead, so the two can draw on different state.
        /// </summary>
        public bool Armed => LinkedStateManager.Instance.GetArmed(Channel);

        public bool GetArmed(EightSeriesSignals channel)
        {
            return _channelSettingsModel.GetArmed(channel);
        }

        public bool Muted => _channelSettingsModel.GetMute(Channel);

        /// <summary>
        /// Inverts the model's flag: ChannelOn is true when GetOnOff returns false. RefreshOnOff
        /// sends the raw flag, not this inverted value.
        /// </summary>
        public bool ChannelOn => !_channelSettingsModel.GetOnOff(Channel);

        /// <summary>
        /// False while no recordable-tracks update has arrived, because _lastRecordableState is
        /// still null.
        /// </summary>
        public bool Recordable => _lastRecordableState?.CanTrackRecord(Channel) ?? false;

        public bool GetRecordable(EightSeriesSignals channel)
        {
            return _lastRecordableState?.CanTrackRecord(channel) ?? false;
        }

        /// <summary>
        /// Only stores the value and raises no change notification, so a binding on ShownChannels
        /// is not told when it changes.
        /// </summary>
        public MeterViewChannels ShownChannels
        {
            get { return _shownChannels; }
            set
            {
                if (_shownChannels != value)
                {
                    _shownChannels = value;
                }
            }
        }

        public float FaderValue => _channelSettingsModel.GetFader(Channel);

        public float TrimValue => _channelSettingsModel.GetTrim(Channel);

        public uint Pan => _channelSettingsModel.GetPan(Channel);

        public bool Phase => _channelSettingsModel.GetPhase(Channel);

        public uint Delay => _channelSettingsModel.GetDelay(Channel);

        public bool Limiter => _channelSettingsModel.GetLimiter(Channel);

        public bool LowcutEnabled => _channelSettingsModel.GetLowcutEnable(Channel);

        public uint LowcutFrequency => _channelSettingsModel.GetLowcutFrequency(Channel);

        public InputSource Source => _channelSettingsModel.GetSource(Channel);

        public bool Phantom => _channelSettingsModel.GetPhantom(Channel);

        public int MinTrim => _channelSettingsModel.GetTrimMin(Channel);

        public int MaxTrim => _channelSettingsModel.GetTrimMax(Channel);

        public bool ISOPre => _channelSettingsModel.GetISO(Channel);

        public LinkType LinkType => _channelSettingsModel.GetLinkType(Channel);

        #endregion

        #region Event Listeners

        private void OnRecordableChanged(object sender, EightSeriesRecordableTracks e)
        {
            // Stored before re-raising, so handlers that call Recordable or GetRecordable during
            // the event see the new state.
            _lastRecordableState = e;
            RecordableChanged?.Invoke(this, e);
        }

        private void OnInputExpanderUpdated(object sender, EightSeriesInputExpander e)
        {
            // Stored before the rebuild because UpdateSourceSelection reads the expander flags
            // from this field.
            _lastInputExpanderState = e;
            UpdateSourceSelection();
        }

        private void OnSoloChange(object sender, ChannelSettingsUpdateArg<bool> chan)
        {
            SoloChanged?.Invoke(this, chan);
        }

        private void OnArmChange(object sender, ChannelSettingsUpdateArg<bool> chan)
        {
            ArmChanged?.Invoke(this, chan);
        }

        private void OnMuteChange(object sender, ChannelSettingsUpdateArg<bool> chan)
        {
            MuteChanged?.Invoke(this, chan);
        }

        private void OnLinkTypeChange(object sender, LinkTypeEventArgs chan)
        {
            // Link type events for other channels are dropped here, unlike the other forwarded
            // setting events.
            if (Channel == chan.Channel)
            {
                LinkTypeChanged?.Invoke(this, chan);
            }
        }

        private void OnOffChange(object sender, ChannelSettingsUpdateArg<bool> chan)
        {
            OnOffChanged?.Invoke(this, chan);
        }

        private void FaderChange(object sender, ChannelEventArg chan)
        {
            FaderChanged?.Invoke(this, chan);
        }

        private void TrimChange(object sender, ChannelEventArg chan)
        {
            TrimChanged?.Invoke(this, chan);
        }

        private void TrimRangeChange(object sender, TrimRangeEventArgs trea)
        {
            TrimRangeChanged?.Invoke(this, trea);
        }

        private void PanChange(object sender, ChannelEventArg chan)
        {
            PanChanged?.Invoke(this, chan);
        }

        private void TrackNameChange(object sender, ChannelNameArgs args)
        {
            // Both conditions must hold: only a TakeHandle of zero and this instance's Channel
            // update the name. Unlike SetTrackName, an empty or whitespace name from the event is
            // applied as is.
            if (args.TakeHandle == 0 && args.Channel == this.Channel)
            {
                TrackName = args.Name;
            }
        }

        private void PhaseChange(object sender, ChannelSettingsUpdateArg<bool> chan)
        {
            PhaseChanged?.Invoke(this, chan);
        }

        private void LimiterChange(object sender, ChannelSettingsUpdateArg<bool> chan)
        {
            LimiterChanged?.Invoke(this, chan);
        }

        private void DelayChange(object sender, ChannelSettingsUpdateArg<uint> chan)
        {
            DelayChanged?.Invoke(this, chan);
        }

        private void LowcutEnableChange(object sender, ChannelSettingsUpdateArg<bool> chan)
        {
            LowcutEnableChanged?.Invoke(this, chan);
        }

        private void LowcutFrequencyChange(object sender, ChannelSettingsUpdateArg<uint> chan)
        {
            LowcutFrequencyChanged?.Invoke(this, chan);
        }

        private void IsoPreChange(object sender, ChannelSettingsUpdateArg<bool> chan)
        {
            ISOPreChanged?.Invoke(this, chan);
        }

        private void PhantomChange(object sender, ChannelSettingsUpdateArg<bool> chan)
        {
            PhantomChanged?.Invoke(this, chan);
        }

        private void SourceChange(object sender, ChannelSettingsUpdateArg<InputSource> chan)
        {
            SourceChanged?.Invoke(this, chan);
        }

        private void OnPhantomVoltageUpdated(object sender, EightSeriesPhantomVoltage e)
        {
            // Formats the number with a trailing V; for example, a voltage of 48 becomes "48V",
            // the same text as the property default.
            PhantomVoltage = $"{e.PhantomVoltage}V";
        }

        private void OnChannelSourceRestricted(object sender, OnChannelSourceRestricted chan)
        {
            ChannelSourceRestricted?.Invoke(this, chan);
        }

        #endregion

        #region Refreshers

        /// <summary>
        /// Each Refresh method re-reads one value for Channel and raises the matching event with
        /// SignalType.Channel_asActual, so views can resync without waiting for the device. Most
        /// invoke the event directly, so they must be called only after a subscriber is attached;
        /// with none the event is null and the call throws.
        /// </summary>
        public void RefreshFader()
        {
            var fader = _channelSettingsModel.GetFader(Channel);
            // The remaining ChannelEventArg arguments are fixed at false, 0, the value, false,
            // false; TrimChanged and PanChanged are raised the same way.
            FaderChanged.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, false, 0, fader, false, false));
        }

        public void RefreshTrim()
        {
            var trim = _channelSettingsModel.GetTrim(Channel);
            TrimChanged.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, false, 0, trim, false, false));
        }

        public void RefreshPan()
        {
            var pan = _channelSettingsModel.GetPan(Channel);
            PanChanged.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, false, 0, pan, false, false));
        }

        public void RefreshMute()
        {
            var mute = _channelSettingsModel.GetMute(Channel);
            MuteChanged.Invoke(this, new ChannelSettingsUpdateArg<bool>(Channel, SignalType.Channel_asActual, mute));
        }

        public void RefreshArm()
        {
            var arm = _channelSettingsModel.GetArmed(Channel);
            ArmChanged.Invoke(this, new ChannelSettingsUpdateArg<bool>(Channel, SignalType.Channel_asActual, arm));
        }

        public void RefreshLimiter()
        {
            var limiter = _channelSettingsModel.GetLimiter(Channel);
            LimiterChanged.Invoke(this, new ChannelSettingsUpdateArg<bool>(Channel, SignalType.Channel_asActual, limiter));
        }

        public void RefreshPhase()
        {
            var phase = _channelSettingsModel.GetPhase(Channel);
            PhaseChanged.Invoke(this, new ChannelSettingsUpdateArg<bool>(Channel, SignalType.Channel_asActual, phase));
        }

        public void RefreshDelay()
        {
            var delay = _channelSettingsModel.GetDelay(Channel);
            DelayChanged.Invoke(this, new ChannelSettingsUpdateArg<uint>(Channel, SignalType.Channel_asActual, delay));
        }

        public void RefreshLowcutEnable()
        {
            var lowCut = _channelSettingsModel.GetLowcutEnable(Channel);
            LowcutEnableChanged.Invoke(this, new ChannelSettingsUpdateArg<bool>(Channel, SignalType.Channel_asActual, lowCut));
        }

        public void RefreshLowcutFrequency()
        {
            var frequency = _channelSettingsModel.GetLowcutFrequency(Channel);
            // Goes through the private handler, which uses a null-conditional invoke, so unlike
            // most Refresh methods this does nothing when no one has subscribed.
            LowcutFrequencyChange(this, new ChannelSettingsUpdateArg<uint>(Channel, SignalType.Channel_asActual, frequency));
        }

        public void RefreshIsoPre()
        {
            var isoPre = _channelSettingsModel.GetISO(Channel);
            // Also routed through the private handler, so it is likewise silent with no
            // subscribers.
            IsoPreChange(this, new ChannelSettingsUpdateArg<bool>(Channel, SignalType.Channel_asActual, isoPre));
        }

        public void RefreshSource()
        {
            var source = _channelSettingsModel.GetSource(Channel);
            // Uses a null-conditional invoke, which lets UpdateSourceSelection call it from the
            // constructor before anything subscribes.
            SourceChanged?.Invoke(this, new ChannelSettingsUpdateArg<InputSource>(Channel, SignalType.Channel_asActual, source));
        }

        public void RefreshPhantom()
        {
            var phantom = _channelSettingsModel.GetPhantom(Channel);
            PhantomChanged.Invoke(this, new ChannelSettingsUpdateArg<bool>(Channel, SignalType.Channel_asActual, phantom));
        }

        public void RefreshOnOff()
        {
            var onoff = _channelSettingsModel.GetOnOff(Channel);
            // Sends the raw GetOnOff flag, so subscribers receive the opposite of ChannelOn.
            OnOffChanged.Invoke(this, new ChannelSettingsUpdateArg<bool>(Channel, SignalType.Channel_asActual, onoff));
        }

        #endregion

        #region Model Commands

        /// <summary>
        /// Commands change no local state. The getters show a new value only after the model raises
        /// its change event in response. Boolean toggles compute the target from the current model
        /// value, while ToggleSolo and ToggleMute pass a fixed true.
        /// </summary>
        public void ToggleSolo()
        {
            _midiController.OnSoloUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, true, 0);
        }

        public void ToggleMute()
        {
            _midiController.OnMuteUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, true, 0);
        }

        public void ToggleArm()
        {
            // Sends the arm update twice for the same channel, first with true and then with
            // false, in that order.
            _midiController.OnArmUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, true, 0);
            _midiController.OnArmUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, false, 0);
        }

        public void TogglePhase()
        {
            // For example, if Phase currently reads false, true is sent; the local value stays
            // false until the model reports the change.
            _midiController.OnPhaseUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, !Phase, 0);
        }

        public void ToggleLimter()
        {
            _midiController.OnLimiterUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, !Limiter, 0);
        }

        public void SetDelay(uint delay)
        {
            // Passes the delay unchanged, with no range check here.
            _midiController.SetDelayValue(Convert.ToByte(Channel), SignalType.Channel_asActual, delay);
        }

        public void ToggleLowcutEnabled()
        {
            _midiController.OnLowcutEnableUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, !LowcutEnabled, 0);
        }

        public void SetLowcutFrequency(uint frequency)
        {
            // Any frequency is passed through, whether or not it is one of the HPFValues steps.
            _midiController.OnLowcutFrequencyUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, frequency, 0);
        }

        public void TogglePhantom()
        {
            _midiController.OnPhantomUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, !Phantom, 0);
        }

        public void SetSource(InputSource source, bool force)
        {
            // The force flag is passed through unchanged to the controller.
            _midiController.OnSourceUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, source, force, 0);
        }

        public void ToggleISO()
        {
            _midiController.OnISOUpdate(Convert.ToByte(Channel), SignalType.Channel_asActual, !ISOPre);
        }

        /// <summary>
        /// Cycles None to Stereo to MidSide and back to None. LinkType is read once, and any other
        /// value returns without sending anything.
        /// </summary>
        public void ToggleLink()
        {
            switch (LinkType)
            {
                default:
                    return;
                case LinkType.None:
                    _midiController.SendLinkTypeChange(Convert.ToByte(Channel), SignalType.Channel_asActual, LinkType.Stereo);
                    return;
                case LinkType.Stereo:
                    _midiController.SendLinkTypeChange(Convert.ToByte(Channel), SignalType.Channel_asActual, LinkType.MidSide);
                    return;
                case LinkType.MidSide:
                    _midiController.SendLinkTypeChange(Convert.ToByte(Channel), SignalType.Channel_asActual, LinkType.None);
                    return;
            }
        }

        #endregion

        #region Other Events


        public void SetTrackName(string name)
        {
            // Null, empty and whitespace-only names are ignored, so the previous name stays.
            if (!string.IsNullOrWhiteSpace(name))
            {
                TrackName = name;
            }
        }

        /// <summary>
        /// Always has the connection model's handler attached by the constructor, which is why
        /// OnConnectionButton invokes it without a null check.
        /// </summary>
        private event EventHandler ConnectionButtonPressed;
        public void OnConnectionButton(object sender, EventArgs args)
        {
            ConnectionButtonPressed.Invoke(this, args);
        }

        /// <summary>
        /// Marshals the whole update onto the main thread, so ChannelMeters and the sink are
        /// written only there. The sink is checked when the queued work runs, not when the update
        /// arrives.
        /// </summary>
        private void MetersUpdated(object sender, MeterUpdateArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (MeterUpdateSink != null)
                {
                    MeterUpdateSink.MeterUpdates = e;
                    for (int i = 0; i < e.ChannelMeters.Length; i++)
                    {
                        // The slot is the channel's byte value; for example, a meter whose Channel
                        // has value 5 replaces ChannelMeters[5].
                        ChannelMeters[(byte)e.ChannelMeters[i].Channel] = e.ChannelMeters[i];
                    }
                }
            });
        }

        /// <summary>
        /// Assigns TrackName first, which notifies bindings, and then Bank and Channel. It raises
        /// no setting events and does not refresh, so callers that need current values shown must
        /// call the Refresh methods afterwards.
        /// </summary>
        public void SetChannelParameters(string name, int chNum, EightSeriesChannelBanks bank, EightSeriesSignals channel)
        {
            TrackName = name;
            Bank = bank;
            Channel = channel;
        }

        private void OnModelChange(object sender, EventArgs e)
        {
            // A device model change can switch tables, so the source lists are rebuilt from
            // scratch.
            UpdateSourceSelection();
        }

        /// <summary>
        /// Chooses the table for the connected device, sets IsEnabled on its expander-backed
        /// entries from _lastInputExpanderState, publishes the table and its enabled subset, and
        /// then raises SourceChanged. Entries outside the checked ranges keep whatever IsEnabled
        /// they already had.
        /// </summary>
        private void UpdateSourceSelection()
        {
            List<InputSourceMetadata> ins;
            switch (_connectionModel.DeviceModel)
            {
                case ModelID.Scorpio:
                    ins = _scorpioInputs;
                    break;
                case ModelID._888:
                    ins = _888Inputs;
                    break;
                case ModelID._833:
                    ins = _833Inputs;
                    break;
                // An unrecognised model leaves SourceValues, SelectableSourceValues and every
                // IsEnabled flag as they were, and raises nothing.
                default:
                    return;
            }

            foreach (InputSourceMetadata metadata in ins)
            {
                // The range tests assume the members of each InputSource range are consecutive in
                // the enum. Tables without SL6 entries simply never match this test.
                if (metadata.Source >= InputSource.SL6_1 && metadata.Source <= InputSource.SL6_6)
                {
                    metadata.IsEnabled = _lastInputExpanderState.HasSL6;
                }
                if (metadata.Source >= InputSource.SL2_1 && metadata.Source <= InputSource.SL2_8)
                {
                    metadata.IsEnabled = _lastInputExpanderState.HasSL2;
                }
                // Matched by name because the "SL-2 AES" entries carry XLAES source values, so a
                // range test alone would not find them.
                if (metadata.Name.Contains("SL-2 AES"))
                {
                    metadata.IsEnabled = _lastInputExpanderState.HasSL2;
                }
                if (metadata.Source >= InputSource.DX16_1 && metadata.Source <= InputSource.DX16_16)
                {
                    // Converts the source to a 1-based position: DX16_1 gives 1 and DX16_5 gives
                    // 5. With NexusChannels at 8, entries 1 to 8 are enabled and 9 to 16 disabled;
                    // with 0, all are disabled.
                    uint dxChannelNumber = ((uint)metadata.Source - (uint)InputSource.DX16_1 + 1);
                    metadata.IsEnabled = dxChannelNumber <= _lastInputExpanderState.NexusChannels;
                }
                // The name guard limits this to entries labelled "XL-AES". The "SL-2 AES" entries,
                // which share XLAES3, 4, 7 and 8, keep the HasSL2 value set above instead of
                // HasXLAES.
                if (metadata.Source >= InputSource.XLAES1 && metadata.Source <= InputSource.XLAES8 && metadata.Name.Contains("XL-AES"))
                {
                    if (metadata.Name.Contains("XL-AES"))
                    {
                        metadata.IsEnabled = _lastInputExpanderState.HasXLAES;
                    }
                }
            }

            // SourceValues receives the table itself, whose entries were just changed in place.
            // SelectableSourceValues receives a new list of the enabled entries on every call.
            SourceValues = ins;
            SelectableSourceValues = ins.Where(x => x.IsEnabled).ToList();
            // Re-raises the channel's current source after the lists change, so a view can
            // reselect it in the rebuilt lists.
            RefreshSource();
        }

        #endregion
    }
}
