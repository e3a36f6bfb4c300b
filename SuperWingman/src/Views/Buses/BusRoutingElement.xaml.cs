/*
 * A Xamarin.Forms view for one cell in a bus routing grid, bound to one of three kinds of target:
 * an ISO channel, a bus or a COM return. One of the three Bind methods must be called before use.
 * It records the mode, sets the label through BusNameHelper, colours RoutingColor from the routing
 * state and fixes the cell size. A tap raises the routing event that matches the recorded mode.
 * Later state is pushed back through the two Update methods, which only recolour the cell.
 */
using SuperWingman.Models;
using SuperWingman.Models.Buses;
using SuperWingman.MidiCommunication;
using static SuperWingman.MidiCommunication.TelneMex;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.Buses
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BusRoutingElement : ContentView
    {
        public EightSeriesSignals CurrentIsoChannel { get; set; }
        public Bus CurrentBus { get; set; }
        public ComReturn CurrentComReturn { get; set; }
        /// <summary>
        /// Holds the last ISO route passed to UpdateIsoRoutingValue; it is set only in ISO mode.
        /// </summary>
        private TelneMex.ChannelToBusRoute _currentIsoRoutingValue;
        /// <summary>
        /// Set by the last Bind call. Its default is Iso, so a tap before any Bind raises
        /// IsoRoutingRequested with the default CurrentIsoChannel.
        /// </summary>
        private CurrentControlType _currentControlType;
        private bool _routed;

        public BusRoutingElement()
        {
            InitializeComponent();
            // Binding the view to itself lets its XAML bind directly to ChannelName and
            // RoutingColor.
            BindingContext = this;
        }

        //Events
        public event EventHandler<BusRoutingEventArgs<EightSeriesSignals, bool>> IsoRoutingRequested;
        public event EventHandler<BusRoutingEventArgs<Bus, bool>> BusRoutingRequested;
        public event EventHandler<BusRoutingEventArgs<ComReturn, bool>> ComReturnRoutingRequested;

        //Public Bindable Properties
        public static readonly BindableProperty ChannelNameProperty = BindableProperty.Create(nameof(ChannelName), typeof(string), typeof(string), "0", BindingMode.OneWay);

        /// <summary>
        /// Gray is the unrouted colour used by both update methods, so a new cell reads as unrouted
        /// until it is bound.
        /// </summary>
        public static readonly BindableProperty RoutingColorProperty = BindableProperty.Create(nameof(RoutingColor), typeof(Color), typeof(BusRoutingElement), Color.Gray, BindingMode.OneWay);

        public string ChannelName
        {
            get => (string)GetValue(ChannelNameProperty);
            set => SetValue(ChannelNameProperty, value);
        }

        public Color RoutingColor
        {
            get => (Color)GetValue(RoutingColorProperty);
            set => SetValue(RoutingColorProperty, value);
        }

        //Public Helper Methods
        public void BindRoutingElementAsISO(Bus parentBus, EightSeriesSignals channel, ChannelToBusRoute value)
        {
            _currentControlType = CurrentControlType.Iso;
            CurrentIsoChannel = channel;
            ChannelName = Models.Buses.BusNameHelper.GetIsoName(channel);
            // The colour is set from the route given here, so the cell shows the routing state at
            // bind time.
            UpdateIsoRoutingValue(value);
            HeightRequest = 40;
            WidthRequest = 50;
        }

        public void BindRoutingElementAsBus(Bus parentBus, Bus bus, bool routed)
        {
            _currentControlType = CurrentControlType.Bus;
            CurrentBus = bus;
            ChannelName = Models.Buses.BusNameHelper.GetBusName(bus);
            UpdateBusOrComReturnRoutingValue(routed);
            HeightRequest = 40;
            WidthRequest = 50;
        }

        public void BindRoutingElementAsComReturn(Models.Connection.ModelID model, Bus parentBus, ComReturn comReturn, bool routed)
        {
            _currentControlType = CurrentControlType.ComRtn;
            CurrentComReturn = comReturn;
            ChannelName = Models.Buses.BusNameHelper.GetComReturnName(comReturn, model);
            UpdateBusOrComReturnRoutingValue(routed);

            // COM 1 and COM 2 cells are twice as wide (100 instead of 50); every other cell is 40
            // high by 50 wide.
            if (comReturn == ComReturn.Com1 || comReturn == ComReturn.Com2)
            {
                HeightRequest = 40;
                WidthRequest = 100;
            }
            else
            {
                HeightRequest = 40;
                WidthRequest = 50;
            }
        }

        private void OnRoutingElementTapped(object sender, EventArgs e)
        {
            switch (_currentControlType)
            {
                case CurrentControlType.Iso:
                    // The event arguments hold Bus._1, the target stored by the Bind call, and
                    // true.
                    IsoRoutingRequested?.Invoke(this, new BusRoutingEventArgs<EightSeriesSignals, bool>(Bus._1, CurrentIsoChannel, true));
                    break;
                case CurrentControlType.Bus:
                    BusRoutingRequested?.Invoke(this, new BusRoutingEventArgs<Bus, bool>(Bus._1, CurrentBus, true));
                    break;
                case CurrentControlType.ComRtn:
                    ComReturnRoutingRequested?.Invoke(this, new BusRoutingEventArgs<ComReturn, bool>(Bus._1, CurrentComReturn, true));
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Used for bus and COM return cells, where routing is only on or off: true paints the cell
        /// blue and false paints it gray.
        /// </summary>
        public void UpdateBusOrComReturnRoutingValue(bool routed)
        {
            _routed = routed;
            RoutingColor = routed ? Color.Blue : Color.Gray;
        }

        public void UpdateIsoRoutingValue(TelneMex.ChannelToBusRoute value)
        {
            _currentIsoRoutingValue = value;
            // Each route stage has its own colour. For example, Prefader gives light green,
            // Postfader gives orange and PostSend gives light blue.
            switch (value)
            {
                case TelneMex.ChannelToBusRoute.Unrouted:
                    RoutingColor = Color.Gray;
                    break;
                case TelneMex.ChannelToBusRoute.Prefader:
                    RoutingColor = Color.LightGreen;
                    break;
                case TelneMex.ChannelToBusRoute.Postfader:
                    RoutingColor = Color.Orange;
                    break;
                case TelneMex.ChannelToBusRoute.PostSend:
                    RoutingColor = Color.LightBlue;
                    break;
                // Any other ChannelToBusRoute value shows red, so it does not look the same as
                // unrouted gray.
                default:
                    RoutingColor = Color.Red;
                    break;
            }
        }

        //Private Values
        private enum CurrentControlType
        {
            Iso,
            Bus,
            ComRtn
        }
    }
}
