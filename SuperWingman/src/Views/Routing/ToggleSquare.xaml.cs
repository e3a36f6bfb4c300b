/*
 * A tappable square in a routing grid that colors itself from a RoutingSquareViewModel and turns
 * taps into routing requests. Assigning ViewModel moves the PropertyChanged subscription from the
 * old model to the new one and makes the new one the binding context. Later changes to
 * RoutingValue or ShowingSummary recolor the square on the main thread. A tap first raises the
 * static SummaryToggleTapped when IsSummary is set. Unless the model is absent, collapsed, showing
 * the summary or marked not selectable, the tap then picks an action from the FromGroup and
 * ToGroup pair: bus and analog-out targets raise one of six typed events carrying true, and
 * digital-out targets call a toggle method on the view model.
 */
using Commons.Music.Midi;
using System;
using SuperWingman.Graphics;
using SuperWingman.MidiCommunication;
using SuperWingman.Models;
using SuperWingman.ViewModels.Routing;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.ComponentModel;
using Xamarin.Essentials;
using SuperWingman.Models.Buses;
using SuperWingman.Models.AnalogOutputs;
using static SuperWingman.MidiCommunication.TelneMex;

namespace SuperWingman.Views.Routing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToggleSquare : ContentView
    {
        /// <summary>
        /// Defaults to false and binds two-way, so a XAML binding can mark which squares act as
        /// summary toggles.
        /// </summary>
        public static readonly BindableProperty IsSummaryProperty = BindableProperty.Create(nameof(IsSummary),
            typeof(bool), typeof(ToggleSquare), false, BindingMode.TwoWay);

        RoutingSquareViewModel _viewModel;

        /// <summary>
        /// Static, so one subscriber receives summary taps from every ToggleSquare instance, with
        /// the tapped square as sender.
        /// </summary>
        public static event EventHandler<EventArgs> SummaryToggleTapped;

        public event EventHandler<BusRoutingEventArgs<EightSeriesSignals, bool>> ChannelToBusRoutingRequested;
        public event EventHandler<AnalogOutputRoutingEventArgs<EightSeriesSignals, bool>> ChannelToOutRoutingRequested;

        public event EventHandler<AnalogOutputRoutingEventArgs<Bus, bool>> BusToOutRoutingRequested;
        public event EventHandler<BusRoutingEventArgs<Bus, bool>> BusToBusRoutingRequested;

        public event EventHandler<BusRoutingEventArgs<ComReturn, bool>> ComReturnToBusRoutingRequested;
        public event EventHandler<AnalogOutputRoutingEventArgs<ComReturn, bool>> ComReturnToOutRoutingRequested;

        public bool IsSummary { get => (bool)GetValue(IsSummaryProperty); set => SetValue(IsSummaryProperty, value); }

        public RoutingSquareViewModel ViewModel
        {
            get => _viewModel;
            // Detaching from the old model stops it from recoloring this square after replacement;
            // this setter does not itself call UpdateColor, so the color changes only when the
            // model next raises a relevant change.
            set
            {
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
                }
                _viewModel = value;
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged += _viewModel_PropertyChanged;
                }
                // Assigned even when value is null, which clears the XAML bindings of this square.
                BindingContext = _viewModel;
            }
        }

        public ToggleSquare()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The work is queued to the main thread because the model may raise PropertyChanged from
        /// another thread; _viewModel is read when the queued action runs, so a model swapped in
        /// before then decides the color.
        /// </summary>
        public void UpdateColor()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_viewModel.RoutingValue == RoutingValues.Unrouted)
                {
                    ToggleSquareFrame.BackgroundColor = Art.NotRoutedColor;
                }
                else if (_viewModel.RoutingValue == RoutingValues.Prefader)
                {
                    // In summary mode the pre-fader, post-fader and post-send cases all show
                    // RoutedColor, so the summary only tells routed from unrouted; e.g. Postfader
                    // gives RoutedColor with ShowingSummary true and PostFadeColor with it false.
                    ToggleSquareFrame.BackgroundColor = _viewModel.ShowingSummary ? Art.RoutedColor : Art.PreFadeColor;
                }
                else if (_viewModel.RoutingValue == RoutingValues.Postfader)
                {
                    ToggleSquareFrame.BackgroundColor = _viewModel.ShowingSummary ? Art.RoutedColor : Art.PostFadeColor;
                }
                else if (_viewModel.RoutingValue == RoutingValues.PostSend)
                {
                    ToggleSquareFrame.BackgroundColor = _viewModel.ShowingSummary ? Art.RoutedColor : Art.SendColor;
                }
                else if (_viewModel.RoutingValue == RoutingValues.Routed)
                {
                    ToggleSquareFrame.BackgroundColor = Art.RoutedColor;
                }
                else if (_viewModel.RoutingValue == RoutingValues.RouteNotSelectable)
                {
                    ToggleSquareFrame.BackgroundColor = Art.NotSelectableColor;
                }
                else
                {
                    // Any other RoutingValue counts as routed in summary mode and as unrouted
                    // otherwise.
                    ToggleSquareFrame.BackgroundColor = _viewModel.ShowingSummary ? Art.RoutedColor : Art.NotRoutedColor;
                }
            });
        }

        /// <summary>
        /// Both watched properties lead to the same recolor; changes to any other property are
        /// ignored.
        /// </summary>
        internal void _viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == RoutingSquareViewModel.RoutingValueProperty.PropertyName)
            {
                UpdateColor();
            }
            else if (e.PropertyName == RoutingSquareViewModel.ShowingSummaryProperty.PropertyName)
            {
                UpdateColor();
            }
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Raised before the guards below, so summary squares report taps even with no view
            // model attached.
            if (IsSummary)
            {
                SummaryToggleTapped?.Invoke(this, EventArgs.Empty);
            }

            if (_viewModel == null)
            {
                return;
            }

            // Collapsed squares and squares showing the summary never request routing;
            // RouteNotSelectable ones are skipped next.
            if (_viewModel.IsCollapsed || _viewModel.ShowingSummary)
            {
                return;
            }

            if (_viewModel.RoutingValue == RoutingValues.RouteNotSelectable)
            {
                return;
            }

            if (_viewModel.FromGroup == RoutingGroups.Channel)
            {
                if (_viewModel.ToGroup == RoutingGroups.Bus)
                {
                    // Each request carries true; the destination bus comes before the source
                    // channel in the arguments.
                    this.ChannelToBusRoutingRequested?.Invoke(this,
                        new BusRoutingEventArgs<EightSeriesSignals, bool>(_viewModel.ToBus, _viewModel.FromChannel, true));
                }
                else if (_viewModel.ToGroup == RoutingGroups.AnalogOut)
                {
                    this.ChannelToOutRoutingRequested?.Invoke(this,
                        new AnalogOutputRoutingEventArgs<EightSeriesSignals, bool>
                        (_viewModel.ToOut, AnalogOutputSource.Channel, _viewModel.FromChannel, true));
                }
                else if (_viewModel.ToGroup == RoutingGroups.DanteOut || _viewModel.ToGroup == RoutingGroups.USBOut)
                {
                    // For a channel only Dante and USB outputs are toggled here; an AES target,
                    // unlike in the bus branch below, gets no action.
                    _viewModel.ToggleIsoToDigitalOutRoute();
                }
            }
            else if (_viewModel.FromGroup == RoutingGroups.Bus)
            {
                if (_viewModel.ToGroup == RoutingGroups.Bus)
                {
                    this.BusToBusRoutingRequested?.Invoke(this,
                        new BusRoutingEventArgs<Bus, bool>(_viewModel.ToBus, _viewModel.FromBus, true));
                }
                else if (_viewModel.ToGroup == RoutingGroups.AnalogOut)
                {
                    this.BusToOutRoutingRequested?.Invoke(this,
                        new AnalogOutputRoutingEventArgs<Bus, bool>
                        (_viewModel.ToOut, AnalogOutputSource.Bus, _viewModel.FromBus, true));
                }
                else if (_viewModel.ToGroup == RoutingGroups.AESOut || _viewModel.ToGroup == RoutingGroups.DanteOut || _viewModel.ToGroup == RoutingGroups.USBOut)
                {
                    _viewModel.ToggleBusToDigitalOutputRoute();
                }
            }
            else if (_viewModel.FromGroup == RoutingGroups.ComReturn)
            {
                // Com returns handle only bus and analog-out targets; a tap on any other target
                // does nothing.
                if (_viewModel.ToGroup == RoutingGroups.Bus)
                {
                    this.ComReturnToBusRoutingRequested?.Invoke(this,
                        new BusRoutingEventArgs<ComReturn, bool>(_viewModel.ToBus, _viewModel.FromComReturn, true));
                }
                else if (_viewModel.ToGroup == RoutingGroups.AnalogOut)
                {
                    this.ComReturnToOutRoutingRequested?.Invoke(this,
                        new AnalogOutputRoutingEventArgs<ComReturn, bool>
                        (_viewModel.ToOut, AnalogOutputSource.ComReturn, _viewModel.FromComReturn, true));
                }
            }
        }
    }
}
