/*
 * Builds and keeps current a two-axis routing grid for the UI. GenerateMatrix fills destination
 * groups (buses, analog, AES, Dante and USB outputs) and source groups (channels, buses plus
 * headphone signals, com returns) with RoutingElementViewModel entries and publishes them through
 * the group properties. The constructor hooks name, input-source and mute/arm/on-off events from
 * the models; each handler finds an entry by offsetting its signal from the first signal of that
 * range, then updates its name, source text or background color. Device-specific counts come from
 * fixed per-model tables chosen by DeviceModel, and a multiple-expanded-groups preference is
 * stored in Application.Current.Properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using SuperWingman.Graphics;
using SuperWingman.Models;
using SuperWingman.Models.Buses;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.Connection;
using SuperWingman.Models.DigitalOutputs;
using SuperWingman.MidiCommunication;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Views;
using SuperWingman.Views.Routing;
using Xamarin.Forms;

namespace SuperWingman.ViewModels.Routing
{
    public class RoutingViewModel : BindableObject
    {
        /// <summary>
        /// Dependencies passed to the constructor; it attaches handlers to events on the take-list
        /// model, the channel settings model and the buses view model.
        /// </summary>
        private readonly BusesViewModel _busesViewModel;
        private readonly ChannelsViewModel _channelsViewModel;
        private readonly ITakeListModel _takeListModel;
        private readonly IChannelSettingsModel _channelSettingsModel;

        /// <summary>
        /// Raised with the new value, and only when AllowMultipleGroupsExpanded actually changes.
        /// </summary>
        public event EventHandler<bool> AllowMultipleGroupsExpandedChanged;

        private bool _allowMultipleGroupsExpanded;
        public bool AllowMultipleGroupsExpanded
        {
            get => _allowMultipleGroupsExpanded;
            set
            {
                // The equality check skips both the event and the save when the value is
                // unchanged. The value is written under the same key the constructor reads back,
                // and SavePropertiesAsync is not awaited, so the setter returns before the save
                // finishes.
                if (value != _allowMultipleGroupsExpanded)
                {
                    _allowMultipleGroupsExpanded = value;

                    AllowMultipleGroupsExpandedChanged?.Invoke(this, _allowMultipleGroupsExpanded);

                    Application.Current.Properties[PropertyKeys.MultipleRoutingGroups] = _allowMultipleGroupsExpanded;
                    Application.Current.SavePropertiesAsync();
                }
            }
        }

        /// <summary>
        /// Both are read from the buses view model on every access rather than cached here, so the
        /// count properties below follow model changes at once.
        /// </summary>
        public ModelID DeviceModel => _busesViewModel.DeviceModel;
        public ConnectionStatus ConnectionStatus => _busesViewModel.ConnectionStatus;
        /// <summary>
        /// The default label is stacked on the _833 case, so any model other than Scorpio and _888
        /// gets the 833 values; e.g. Scorpio gives 12, _888 gives 10 and any other model gives 6.
        /// BusCount, DanteCount and ComReturnCount choose their values the same way.
        /// </summary>
        public int AnalogCount
        {
            get
            {
                switch( DeviceModel )
                {
                    case ModelID.Scorpio:
                        return ScorpioAnalogCount;
                    case ModelID._888:
                        return _888AnalogCount;
                    default:
                    case ModelID._833:
                        return _833AnalogCount;
                }
            }
        }
        public int BusCount
        {
            get
            {
                switch( DeviceModel )
                {
                    case ModelID.Scorpio:
                        return ScorpioBusCount;
                    case ModelID._888:
                        return _888BusCount;
                    default:
                    case ModelID._833:
                        return _833BusCount;
                }
            }
        }
        public int DanteCount
        {
            get
            {
                switch( DeviceModel )
                {
                    case ModelID.Scorpio:
                        return ScorpioDanteCount;
                    case ModelID._888:
                        return _888DanteCount;
                    default:
                    case ModelID._833:
                        return _833DanteCount;
                }
            }
        }
        /// <summary>
        /// Only the 888 and 833 branches ask Has4ExtraChannels: when it is true the 888 count rises
        /// from 16 to 20 and the 833 count from 8 to 12, while Scorpio always returns 32.
        /// </summary>
        public int ChannelCount
        {
            get
            {
                switch( DeviceModel )
                {
                    case ModelID.Scorpio:
                        return ScorpioChannelCount;
                    case ModelID._888:
                        if( _busesViewModel.Has4ExtraChannels() )
                            return _888PluginChannelCount;
                        else
                            return _888ChannelCount;
                    default:
                    case ModelID._833:
                        if( _busesViewModel.Has4ExtraChannels() )
                            return _833PluginChannelCount;
                        else
                            return _833ChannelCount;
                }
            }
        }
        public int ComReturnCount
        {
            get
            {
                switch( DeviceModel )
                {
                    case ModelID.Scorpio:
                        return ScorpioComReturnCount;
                    case ModelID._888:
                        return _888ComReturnCount;
                    default:
                    case ModelID._833:
                        return _833ComReturnCount;
                }
            }
        }
        /// <summary>
        /// Scorpio uses BusesViewModel.MaxAESOutputs cast to int; every other model gets a fixed 4.
        /// </summary>
        public int AesOutsCount
        {
            get
            {
                if( DeviceModel == ModelID.Scorpio )
                    return (int)BusesViewModel.MaxAESOutputs;
                return 4;
            }
        }

        public readonly int HpBusCount = 2;

        /// <summary>
        /// Per-model tables read by the count properties above. They are readonly instance fields,
        /// not constants, so each instance carries its own copy.
        /// </summary>
        public readonly int ScorpioBusCount = 12;
        public readonly int ScorpioDanteCount = 32;
        public readonly int ScorpioChannelCount = 32;
        public readonly int ScorpioComReturnCount = 8;
        public readonly int ScorpioAnalogCount = 12;

        public readonly int _888BusCount = 10;
        public readonly int _888DanteCount = 16;
        public readonly int _888ChannelCount = 16;
        public readonly int _888PluginChannelCount = 20;
        public readonly int _888ComReturnCount = 5;
        public readonly int _888AnalogCount = 10;

        public readonly int _833BusCount = 6;
        public readonly int _833DanteCount = 0;
        public readonly int _833ChannelCount = 8;
        public readonly int _833PluginChannelCount = 12;
        public readonly int _833ComReturnCount = 3;
        public readonly int _833AnalogCount = 6;

        public readonly int USBCount = 6;

        /// <summary>
        /// Attaches all model event handlers and restores the saved multiple-groups preference. The
        /// handlers check the group properties with null-conditional access, so events that arrive
        /// before GenerateMatrix change nothing.
        /// </summary>
        public RoutingViewModel( BusesViewModel bvm, ChannelsViewModel cvm, ITakeListModel tlm, IChannelSettingsModel csm )
        {
            _busesViewModel = bvm;
            _channelsViewModel = cvm;
            _takeListModel = tlm;
            _channelSettingsModel = csm;

            _takeListModel.ChannelNameChanged += OnChannelNameChanged;
            _channelSettingsModel.SourceChange += OnChannelInputSourceChanged;

            // The three state events share one handler because the displayed color depends on
            // on/off, mute and armed together, not on whichever state changed.
            _channelSettingsModel.MuteStatusChange += UpdateElementColorForStateChange;
            _channelSettingsModel.ArmStatusChange += UpdateElementColorForStateChange;
            _channelSettingsModel.OnOffStatusChange += UpdateElementColorForStateChange;

            _busesViewModel.BusNameChanged += OnBusNameChanged;
            _busesViewModel.OutputNameChanged += OnOutputNameChanged;

            var names = bvm.BusAndOutputNames;

            // The stored value is written to the backing field, bypassing the setter, so loading
            // neither raises the event nor saves again. A stored value that is not a bool throws
            // InvalidCastException, which is swallowed, leaving the default false.
            if( Application.Current.Properties.ContainsKey(PropertyKeys.MultipleRoutingGroups) ) {
                try {
                    _allowMultipleGroupsExpanded = (bool) Application.Current.Properties[PropertyKeys.MultipleRoutingGroups];
                }
                catch( InvalidCastException ) { }
            }
        }

        /// <summary>
        /// Does nothing before GenerateMatrix has run; otherwise it blanks every channel entry's
        /// name but leaves its input-source text and color unchanged.
        /// </summary>
        public void ClearChannelNames()
        {
            if( FromChannels == null )
                return;

            foreach( var channel in FromChannels.RoutingElements )
                channel.Name = String.Empty;
        }

        /// <summary>
        /// Ignores e.Value and recomputes the color through GetBackgroundColorForState, so the
        /// on/off, mute, armed priority holds whichever event fired. Channel entries are found by
        /// offset from _1, e.g. a signal two above _1 updates entry 2. When the group is null, the
        /// lifted comparison with a null count is false, so nothing runs.
        /// </summary>
        private void UpdateElementColorForStateChange( object sender, ChannelSettingsUpdateArg<bool> e )
        {
            if( e.SignalType == SignalType.Channel_asActual )
            {
                int index = (int)e.Channel - (int)EightSeriesSignals._1;
                if( index < FromChannels?.RoutingElements?.Count )
                    FromChannels.RoutingElements[index].BackgroundColor = GetBackgroundColorForState(e.Channel);
            }
            else if( e.SignalType == SignalType.BusOrOutput_asActual )
            {
                // Signals from BusL to Bus10 map to the same index in both bus groups, because
                // GenerateMatrix adds buses to both in the same order starting at BusL.
                if( (int)e.Channel >= (int)EightSeriesSignals.BusL && (int)e.Channel <= (int)EightSeriesSignals.Bus10 )
                {
                    int index = (int)e.Channel - (int)EightSeriesSignals.BusL;
                    if( index < FromBuses?.RoutingElements?.Count )
                        FromBuses.RoutingElements[index].BackgroundColor = GetBackgroundColorForState(e.Channel);
                    if( index < ToBuses?.RoutingElements?.Count )
                        ToBuses.RoutingElements[index].BackgroundColor = GetBackgroundColorForState(e.Channel);
                }
                else if( (int)e.Channel >= (int)EightSeriesSignals.OutL && (int)e.Channel <= (int)EightSeriesSignals.X10 )
                {
                    // analog out channels
                    int index = (int)e.Channel - (int)EightSeriesSignals.OutL;
                    // Analog outputs exist only as destinations, so only ToAnalogOutputs is
                    // updated.
                    if( index < ToAnalogOutputs?.RoutingElements?.Count )
                        ToAnalogOutputs.RoutingElements[index].BackgroundColor = GetBackgroundColorForState(e.Channel);
                }
            }
        }

        /// <summary>
        /// Converts the signal to an index from OutL. The byte cast makes a signal below OutL wrap
        /// round instead of going negative, e.g. -1 becomes 255, and the Count check then rejects
        /// it unless the group has over 255 entries.
        /// </summary>
        private void OnOutputNameChanged( object sender, ChannelSettingsUpdateArg<string> e )
        {
            if( e.SignalType != SignalType.BusOrOutput_asActual )
                return;

            int index = (byte)((int)e.Channel - (int)EightSeriesSignals.OutL);
            if( ToAnalogOutputs?.RoutingElements?.Count > index )
                ToAnalogOutputs.RoutingElements[index].Name = e.Value;
        }

        /// <summary>
        /// Uses the same byte-cast offset as OnOutputNameChanged, but from BusL, and renames the
        /// matching entry in both the source and destination bus groups.
        /// </summary>
        private void OnBusNameChanged( object sender, ChannelSettingsUpdateArg<string> e )
        {
            if( e.SignalType != SignalType.BusOrOutput_asActual )
                return;

            int index = (byte)((int)e.Channel - (int)EightSeriesSignals.BusL);
            if( FromBuses?.RoutingElements?.Count > index )
                FromBuses.RoutingElements[index].Name = e.Value;
            if( ToBuses?.RoutingElements?.Count > index )
                ToBuses.RoutingElements[index].Name = e.Value;
        }

        /// <summary>
        /// Only events with a TakeHandle of 0 rename channel entries; events with any other handle
        /// are dropped here.
        /// </summary>
        private void OnChannelNameChanged( object sender, ChannelNameArgs e )
        {
            if( e.SignalType != SignalType.Channel_asActual )
                return;

            if( e.TakeHandle != 0 )
                return;

            int index = (int)e.Channel - (int)EightSeriesSignals._1;
            if( FromChannels?.RoutingElements?.Count > index )
                FromChannels.RoutingElements[index].Name = e.Name;
        }

        /// <summary>
        /// Looks the source up in SelectableSourceValues first, then in SourceValues, and wraps the
        /// found name in brackets, e.g. a source named Mic gives "[Mic]"; a source found in neither
        /// list gives "[None]".
        /// </summary>
        private string GetInputSourceDisplayName( InputSource src )
        {
            var prop = _channelsViewModel.SelectableSourceValues.FirstOrDefault(x => x.Source == src);

            if( prop == null )
                prop = _channelsViewModel.SourceValues.FirstOrDefault(x => x.Source == src);

            if( prop == null )
                prop = _channelsViewModel.SourceValues.FirstOrDefault(x => x.Source == src);

            if( prop == null )
                return "[None]";

            return $"[{prop.Name}]";
        }

        /// <summary>
        /// Updates only the source text of the channel entry, found by offset from _1; its name and
        /// color stay as they were.
        /// </summary>
        private void OnChannelInputSourceChanged( object sender, ChannelSettingsUpdateArg<InputSource> e )
        {
            if( e.SignalType != SignalType.Channel_asActual )
                return;

            int index = (int)e.Channel - (int)EightSeriesSignals._1;
            if( FromChannels?.RoutingElements?.Count > index )
            {
                FromChannels.RoutingElements[index].InputSource = GetInputSourceDisplayName(e.Value);
            }
        }

        /// <summary>
        /// Both collections stay null until GenerateMatrix runs, and each call replaces them with
        /// new instances.
        /// </summary>
        public ObservableCollection<RoutingGroupViewModel> ToGroups { get; set;}
        public ObservableCollection<RoutingGroupViewModel> FromGroups { get; set; }

        /// <summary>
        /// Direct references to the same group objects held in ToGroups and FromGroups, so the
        /// event handlers can index a group without searching the collections.
        /// </summary>
        public RoutingGroupViewModel ToBuses { get; private set; }
        public RoutingGroupViewModel ToAnalogOutputs { get; private set; }
        public RoutingGroupViewModel ToAESOutputs { get; private set; }
        public RoutingGroupViewModel ToDanteOutputs { get; private set; }
        public RoutingGroupViewModel ToUSBOutputs { get; private set; }

        public RoutingGroupViewModel FromChannels { get; private set; }
        public RoutingGroupViewModel FromBuses { get; private set; }
        public RoutingGroupViewModel FromComReturns { get; private set; }

        /// <summary>
        /// Totals the entries across all groups; reading either one before GenerateMatrix throws,
        /// because the collections are still null.
        /// </summary>
        public int ColumnCount => ToGroups.Sum(x => x.RoutingElements.Count);
        public int RowCount => FromGroups.Sum(x => x.RoutingElements.Count);

        /// <summary>
        /// Builds every group for the full signal ranges (BusL to Bus10, _1 to _32, eight com
        /// returns, and the BusesViewModel maxima for AES, Dante and USB) whatever DeviceModel is.
        /// The group properties are assigned only at the end, so handlers keep acting on the
        /// previous groups until the new ones are complete.
        /// </summary>
        public void GenerateMatrix()
        {
            ToGroups = new ObservableCollection<RoutingGroupViewModel>();
            FromGroups = new ObservableCollection<RoutingGroupViewModel>();

            var toBusGroup = new RoutingGroupViewModel
            {
                RoutingGroup = RoutingGroups.Bus,
            };

            var fromBusGroup = new RoutingGroupViewModel
            {
                RoutingGroup = RoutingGroups.Bus,
            };

            var toAnalogOutGroup = new RoutingGroupViewModel
            {
                RoutingGroup = RoutingGroups.AnalogOut,
            };

            var toAesOutGroup = new RoutingGroupViewModel
            {
                RoutingGroup = RoutingGroups.AESOut,
            };

            var toDanteOutGroup = new RoutingGroupViewModel
            {
                RoutingGroup = RoutingGroups.DanteOut,
            };

            var toUsbOutGroup = new RoutingGroupViewModel
            {
                RoutingGroup = RoutingGroups.USBOut,
            };

            var fromChannelGroup = new RoutingGroupViewModel
            {
                RoutingGroup = RoutingGroups.Channel
            };

            var fromComGroup = new RoutingGroupViewModel
            {
                RoutingGroup = RoutingGroups.ComReturn
            };

            toBusGroup.Name = "Buses";
            fromBusGroup.Name = "Buses";
            toAnalogOutGroup.Name = "Analog Outs";
            toAesOutGroup.Name = "AES Outs";
            toDanteOutGroup.Name = "Dante Outs";
            toUsbOutGroup.Name = "USB";
            fromChannelGroup.Name = "Channels";
            fromComGroup.Name = "Returns";

            // Each bus gets a destination entry and a source entry with the same name, signal and
            // initial color; only the source entry's short name gets a trailing colon.
            for( var bus = EightSeriesSignals.BusL; bus <= EightSeriesSignals.Bus10; bus++ )
            {
                var name = _busesViewModel.GetBusName(bus);
                var shortName = _busesViewModel.GetDefaultShortName(bus);

                toBusGroup.RoutingElements.Add(
                    new RoutingElementViewModel(null)
                    {
                        Name = name,
                        ShortName = shortName,
                        Signal = bus,
                        DestinationGroup = RoutingGroups.Bus,
                        BackgroundColor = GetBackgroundColorForState(bus),
                    });
                fromBusGroup.RoutingElements.Add(
                    new RoutingElementViewModel(null)
                    {
                        Name = name,
                        ShortName = $"{shortName}:",
                        Signal = bus,
                        DestinationGroup = RoutingGroups.Bus,
                        BackgroundColor = GetBackgroundColorForState(bus)
                    });
            }
            // Headphone signals are added only to the source bus group, with an empty short name,
            // so FromBuses ends up with more entries than ToBuses.
            for( var bus = EightSeriesSignals.HpL; bus <= EightSeriesSignals.HpR; bus++ )
            {
                var name = _busesViewModel.GetBusName(bus);

                fromBusGroup.RoutingElements.Add(
                    new RoutingElementViewModel(null)
                    {
                        Name = name,
                        ShortName = String.Empty,
                        Signal = bus,
                        DestinationGroup = RoutingGroups.Bus,
                        BackgroundColor = GetBackgroundColorForState(bus)
                    });
            }

            for( var analog = EightSeriesSignals.OutL; analog <= EightSeriesSignals.X10; analog++ )
            {
                toAnalogOutGroup.RoutingElements.Add(
                    new RoutingElementViewModel(null)
                    {
                        Name = _busesViewModel.GetOutputName(analog),
                        ShortName = _busesViewModel.GetDefaultShortName(analog),
                        Signal = analog,
                        DestinationGroup = RoutingGroups.AnalogOut,
                        BackgroundColor = GetBackgroundColorForState(analog)
                    });
            }

            // AES, Dante and USB entries are identified by Index rather than Signal, show a
            // 1-based short name (index 0 shows "1") and start with NotRoutedColor instead of a
            // state-based color.
            for( var aes = 0; aes < BusesViewModel.MaxAESOutputs; aes++ )
            {
                toAesOutGroup.RoutingElements.Add(
                    new RoutingElementViewModel(null)
                    {
                        Name = String.Empty,
                        ShortName = (aes + 1).ToString(),
                        Index = aes,
                        DestinationGroup = RoutingGroups.AESOut,
                        BackgroundColor = Art.NotRoutedColor,
                    });
            }

            for( var dante = 0; dante < BusesViewModel.MaxDanteOutputs; dante++ )
            {
                toDanteOutGroup.RoutingElements.Add(
                    new RoutingElementViewModel(null)
                    {
                        Name = String.Empty,
                        ShortName = (dante + 1).ToString(),
                        Index = dante,
                        DestinationGroup = RoutingGroups.DanteOut,
                        BackgroundColor = Art.NotRoutedColor,
                    });
            }

            for( var usb = 0; usb < BusesViewModel.MaxUSBOutputs; usb++ )
            {
                toUsbOutGroup.RoutingElements.Add(
                    new RoutingElementViewModel(null)
                    {
                        Name = String.Empty,
                        ShortName = (usb + 1).ToString(),
                        Index = usb,
                        DestinationGroup = RoutingGroups.USBOut,
                        BackgroundColor = Art.NotRoutedColor,
                    });
            }

            // Each channel's input source is read from the channel settings model. Its track name
            // is looked up at the signal's byte value plus 2, and its short name shows that byte
            // value plus 1; DestinationGroup is left unset for channels.
            for( var ch = EightSeriesSignals._1; ch <= EightSeriesSignals._32; ch++ )
            {
                var src = _channelSettingsModel.GetSource((EightSeriesSignals)ch);
                fromChannelGroup.RoutingElements.Add(
                    new RoutingElementViewModel(null)
                    {
                        Name = _channelsViewModel.NextTake.GetTrackName((byte)((byte)ch + 2)),
                        ShortName = $"{(byte)ch+1}:",
                        InputSource = GetInputSourceDisplayName(src),
                        BackgroundColor = GetBackgroundColorForState(ch),
                        Signal = ch,
                    });
            }

            // Adds eight return entries starting at Com1. Names always use the Scorpio naming
            // whatever DeviceModel is, and each Signal is the return's byte value plus 58; these
            // entries get no short name.
            for( var com = MidiCommunication.TelneMex.ComReturn.Com1; com < MidiCommunication.TelneMex.ComReturn.Com1+8; com++ )
            {
                fromComGroup.RoutingElements.Add(
                    new RoutingElementViewModel(null)
                    {
                        Name = BusNameHelper.GetComReturnName(com, ModelID.Scorpio),
                        BackgroundColor = Art.NotRoutedColor,
                        Signal = (EightSeriesSignals)(58 + (byte)com),
                    });
            }

            // The order of these Add calls sets the column order (buses, analog, AES, Dante, USB)
            // and row order (channels, buses, returns) that ColumnCount and RowCount sum over.
            ToGroups.Add(toBusGroup);
            ToGroups.Add(toAnalogOutGroup);
            ToGroups.Add(toAesOutGroup);
            ToGroups.Add(toDanteOutGroup);
            ToGroups.Add(toUsbOutGroup);

            FromGroups.Add(fromChannelGroup);
            FromGroups.Add(fromBusGroup);
            FromGroups.Add(fromComGroup);

            ToBuses = toBusGroup;
            ToAnalogOutputs = toAnalogOutGroup;
            ToAESOutputs = toAesOutGroup;
            ToDanteOutputs = toDanteOutGroup;
            ToUSBOutputs = toUsbOutGroup;

            FromChannels = fromChannelGroup;
            FromBuses = fromBusGroup;
            FromComReturns = fromComGroup;
        }

        /// <summary>
        /// Priority is on/off first, then mute, then armed, and the first true state wins; e.g. a
        /// signal that is both muted and armed gets CHANNEL_MUTED_COLOR, and one with none set gets
        /// NotRoutedColor.
        /// </summary>
        private Color GetBackgroundColorForState( EightSeriesSignals signal )
        {
            bool state = _channelSettingsModel.GetOnOff( signal );
            if( state )
                return Art.ChannelOffBackgroundColor;

            state = _channelSettingsModel.GetMute( signal );
            if( state )
                return Art.CHANNEL_MUTED_COLOR;

            state = _channelSettingsModel.GetArmed( signal );
            if( state )
                return Art.TrackArmButtonColor;

            return Art.NotRoutedColor;
        }

        /// <summary>
        /// Both toggle methods pass straight through to the buses view model and do not change any
        /// routing entry's color or state here.
        /// </summary>
        public void ToggleBusToDigitalOutRoute( TelneMex.Bus bus, DigitalOutputType type, uint output )
        {
            _busesViewModel.ToggleBusToDigitalOutRoute( bus, type, output );
        }

        public void ToggleIsoToDigitalOutRoute( EightSeriesSignals iso, DigitalOutputType type, uint output )
        {
            _busesViewModel.ToggleIsoToDigitalOutRoute( iso, type, output );
        }
    }
}
