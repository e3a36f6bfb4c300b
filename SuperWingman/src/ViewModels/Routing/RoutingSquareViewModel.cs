/*
 * Holds one cell that links a source (FromGroup and GroupFromY) to a destination (ToGroup and
 * GroupToX), along with its routing state, layout positions and display flags. The FromGroup and
 * ToGroup setters turn the group-relative indexes into typed identifiers, so GroupFromY and
 * GroupToX must be set before the groups. The two toggle methods map the destination group to a
 * digital output type and forward the change to the parent RoutingViewModel, which the constructor
 * requires.
 */
using Xamarin.Forms;
using System;
using SuperWingman.Views.Routing;
using SuperWingman.Models.Connection;
using SuperWingman.Models;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.MidiCommunication;
using static SuperWingman.MidiCommunication.TelneMex;
using SuperWingman.Graphics;
using SuperWingman.Models.DigitalOutputs;

namespace SuperWingman.ViewModels.Routing
{
    public class RoutingSquareViewModel : BindableObject
    {
        public static readonly BindableProperty RoutingValueProperty = BindableProperty.Create("RoutingValue", typeof(RoutingValues), typeof(RoutingValues), RoutingValues.Unrouted, BindingMode.TwoWay);
        public static readonly BindableProperty ModelProperty = BindableProperty.Create("Model", typeof(ModelID), typeof(ModelID), ModelID.Unknown, BindingMode.TwoWay);
        public static readonly BindableProperty FromYProperty = BindableProperty.Create("FromY", typeof(int), typeof(int), 0, BindingMode.TwoWay);
        public static readonly BindableProperty ToXProperty = BindableProperty.Create("ToX", typeof(int), typeof(int), 0, BindingMode.TwoWay);
        public static readonly BindableProperty GroupToXProperty = BindableProperty.Create("GroupToX", typeof(int), typeof(int), 0, BindingMode.TwoWay);
        public static readonly BindableProperty GroupFromYProperty = BindableProperty.Create("GroupFromY", typeof(int), typeof(int), 0, BindingMode.TwoWay);
        public static readonly BindableProperty IsCollapsedProperty = BindableProperty.Create("IsCollapsed", typeof(bool), typeof(bool), false, BindingMode.TwoWay);

        public static readonly BindableProperty ShowingSummaryProperty = BindableProperty.Create("ShowingSummary", typeof(bool), typeof(bool), false, BindingMode.TwoWay);

        public static readonly BindableProperty FromGroupProperty = BindableProperty.Create("FromGroup", typeof(RoutingGroups), typeof(RoutingGroups), RoutingGroups.NoGroup, BindingMode.TwoWay);
        public static readonly BindableProperty ToGroupProperty = BindableProperty.Create("ToGroup", typeof(RoutingGroups), typeof(RoutingGroups), RoutingGroups.NoGroup, BindingMode.TwoWay);

        public static readonly BindableProperty FromChannelProperty = BindableProperty.Create("FromChannel", typeof(EightSeriesSignals), typeof(EightSeriesSignals), null, BindingMode.TwoWay);
        public static readonly BindableProperty FromBusProperty = BindableProperty.Create("FromBus", typeof(Bus), typeof(Bus), null, BindingMode.TwoWay);
        public static readonly BindableProperty FromComReturnProperty = BindableProperty.Create("FromComReturn", typeof(ComReturn), typeof(ComReturn), null, BindingMode.TwoWay);

        public static readonly BindableProperty ToBusProperty = BindableProperty.Create("ToBus", typeof(Bus), typeof(Bus), null, BindingMode.TwoWay);
        public static readonly BindableProperty ToOutProperty = BindableProperty.Create("ToOut", typeof(AnalogOutput), typeof(AnalogOutput), null, BindingMode.TwoWay);
        public static readonly BindableProperty ToDanteProperty = BindableProperty.Create("ToDante", typeof(InputSource), typeof(InputSource), null, BindingMode.TwoWay);

        /// <summary>
        /// Parent that carries out route toggles; it is never null because the constructor rejects
        /// null.
        /// </summary>
        private RoutingViewModel _parent;

        public RoutingSquareViewModel(RoutingViewModel parent)
        {
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));// Check for Null
        }


        public RoutingValues RoutingValue
        {
            get
            {
                return (RoutingValues)GetValue(RoutingValueProperty);
            }
            set
            {
                // Once a cell holds RouteNotSelectable, every later assignment is ignored, so that
                // value locks the cell; setting RouteNotSelectable itself from any other value
                // still goes through.
                if (RoutingValue == RoutingValues.RouteNotSelectable) return;
                SetValue(RoutingValueProperty, value);
            }
        }  

        public ModelID Model
        {
            get
            {
                return (ModelID)GetValue(ModelProperty);
            }
            set
            {
                SetValue(ModelProperty, value);
            }
        }

        /// <summary>
        /// FromY and ToX are stored position values that nothing in this class reads; the
        /// group-relative GroupFromY and GroupToX below drive the typed identifiers.
        /// </summary>
        public int FromY
        {
            get
            {
                return (int)GetValue(FromYProperty);
            }
            set
            {
                SetValue(FromYProperty, value);
            }
        }

        public int ToX
        {
            get
            {
                return (int)GetValue(ToXProperty);
            }
            set
            {
                SetValue(ToXProperty, value);
            }
        }

        public int GroupToX
        {
            get
            {
                return (int)GetValue(GroupToXProperty);
            }
            set
            {
                SetValue(GroupToXProperty, value);
            }           
        }

        /// <summary>
        /// Index within the source group; the FromGroup setter casts it into the matching source
        /// type.
        /// </summary>
        public int GroupFromY
        {
            get
            {
                return (int)GetValue(GroupFromYProperty);
            }
            set
            {
                SetValue(GroupFromYProperty, value);
            }
        }

        /// <summary>
        /// Plain bindable flags, both false by default, with no side effects in this class.
        /// </summary>
        public bool IsCollapsed
        {
            get
            {
                return (bool)GetValue(IsCollapsedProperty);
            }
            set
            {
                SetValue(IsCollapsedProperty, value);
            }
        }

        public bool ShowingSummary
        {
            get
            {
                return (bool)GetValue(ShowingSummaryProperty);
            }
            set
            {
                SetValue(ShowingSummaryProperty, value);
            }
        }

        public RoutingGroups FromGroup
        {
            get
            {
                return (RoutingGroups)GetValue(FromGroupProperty);
            }
            set
            {
                // The typed source is taken from GroupFromY at the moment FromGroup is set, so
                // GroupFromY must already hold its final value. For example, GroupFromY = 3
                // followed by FromGroup = Bus stores (Bus)3 in FromBus, while setting FromGroup
                // first would store (Bus)0.
                if (value == RoutingGroups.Channel)
                {
                    FromChannel = (EightSeriesSignals)GroupFromY;
                }
                if (value == RoutingGroups.Bus)
                {
                    FromBus = (Bus)GroupFromY;
                }
                // Any other source group leaves FromChannel, FromBus and FromComReturn unchanged.
                if (value == RoutingGroups.ComReturn)
                {
                    FromComReturn = (ComReturn)GroupFromY;
                }
                SetValue(FromGroupProperty, value);
            }
        }

        public RoutingGroups ToGroup
        {
            get
            {
                return (RoutingGroups)GetValue(ToGroupProperty);
            }
            set
            {
                // Like FromGroup, this reads GroupToX when it runs, so GroupToX has to be set
                // first; a Bus target with GroupToX = 2 gives ToBus = (Bus)2.
                if (value == RoutingGroups.Bus)
                {
                    ToBus = (Bus)GroupToX;
                }
                if (value == RoutingGroups.AnalogOut)
                {
                    ToOut = (AnalogOutput)GroupToX;
                }
                // For DanteOut, ToOut is always set to AnalogOutput.X9 whatever GroupToX holds;
                // other groups leave ToBus and ToOut unchanged.
                if (value == RoutingGroups.DanteOut)
                {
                    ToOut = AnalogOutput.X9;
                }
                SetValue(ToGroupProperty, value);
            }
        }

        /// <summary>
        /// Acts only when ToGroup is AESOut, DanteOut or USBOut; any other destination returns
        /// before the parent is called. It relies on FromBus, which the FromGroup setter fills only
        /// for a Bus source.
        /// </summary>
        public void ToggleBusToDigitalOutputRoute()
        {
            DigitalOutputType type = DigitalOutputType.NumTypes;
            switch (ToGroup)
            {
                case RoutingGroups.AESOut:
                    type = DigitalOutputType.AES;
                    break;
                case RoutingGroups.DanteOut:
                    type = DigitalOutputType.Dante;
                    break;
                case RoutingGroups.USBOut:
                    type = DigitalOutputType.USB;
                    break;
                default:
                    return;
            }

            // GroupToX is passed as the output index within the chosen digital output type.
            _parent.ToggleBusToDigitalOutRoute(FromBus, type, (uint)(GroupToX));
        }

        /// <summary>
        /// Same mapping as ToggleBusToDigitalOutputRoute, but the source is FromChannel, which the
        /// FromGroup setter fills only for a Channel source.
        /// </summary>
        public void ToggleIsoToDigitalOutRoute()
        {
            DigitalOutputType type = DigitalOutputType.NumTypes;
            switch (ToGroup)
            {
                case RoutingGroups.AESOut:
                    type = DigitalOutputType.AES;
                    break;
                case RoutingGroups.DanteOut:
                    type = DigitalOutputType.Dante;
                    break;
                case RoutingGroups.USBOut:
                    type = DigitalOutputType.USB;
                    break;
                default:
                    return;
            }

            // Non-digital destinations have already returned in the switch, so the parent is only
            // asked to toggle AES, Dante or USB routes.
            _parent.ToggleIsoToDigitalOutRoute(FromChannel, type, (uint)(GroupToX));

        }

        public EightSeriesSignals FromChannel
        {
            get
            {
                return (EightSeriesSignals)GetValue(FromChannelProperty);
            }
            set
            {
                SetValue(FromChannelProperty, value);
            }
        }

        public Bus FromBus
        {
            get
            {
                return (Bus)GetValue(FromBusProperty);
            }
            set
            {
                SetValue(FromBusProperty, value);
            }
        }

        public ComReturn FromComReturn
        {
            get
            {
                return (ComReturn)GetValue(FromComReturnProperty);
            }
            set
            {
                SetValue(FromComReturnProperty, value);
            }
        }

        public Bus ToBus
        {
            get
            {
                return (Bus)GetValue(ToBusProperty);
            }
            set
            {
                SetValue(ToBusProperty, value);
            }
        }

        public AnalogOutput ToOut
        {
            get
            {
                return (AnalogOutput)GetValue(ToOutProperty);
            }
            set
            {
                SetValue(ToOutProperty, value);
            }
        }

        /// <summary>
        /// The setters in this class never assign ToDante, so it changes only through bindings or
        /// outside code.
        /// </summary>
        public InputSource ToDante
        {
            get
            {
                return (InputSource)GetValue(ToDanteProperty);
            }
            set
            {
                SetValue(ToDanteProperty, value);
            }
        }

        /// <summary>
        /// Only code in the same assembly can set Count, and the assignment does not notify
        /// bindings.
        /// </summary>
        public int Count { get; internal set; }
    }
}
