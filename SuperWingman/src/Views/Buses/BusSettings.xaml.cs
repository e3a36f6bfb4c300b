/*
 * Draws and drives the routing matrix for the settings of one bus or one analog output, plus the
 * colours of the arm buttons. RenderRoutingMatrix runs on the main thread: it unhooks the tap
 * handlers of the elements from the last render, reads three routing arrays (input channels, buses
 * and com/returns) from the view model, then calls CreateOrRetrieveMatrix. That method reuses a
 * cached set of four FlexLayouts when the key matches, or builds one and caches it. A tap on an
 * element reaches one of the three RoutingRequested handlers, which ask the view model to toggle
 * that route. Arm and recordable change events repaint the arm buttons through UpdateBusArms.
 */
using System;
using SuperWingman.Graphics;
using SuperWingman.Meters;
using static SuperWingman.MidiCommunication.TelneMex;
using SuperWingman.Models;
using SuperWingman.Models.AnalogOutputs;
using SuperWingman.Models.Buses;
using SuperWingman.Models.Connection;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;
using UnitSettingsModel = SuperWingman.Models.UnitSettingsModel;

namespace SuperWingman.Views.Buses
{
    public partial class BusSettings : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Unhooking must happen before the matrix is built again. The cached path in
        /// CreateOrRetrieveMatrix subscribes the same element objects a second time. Without the
        /// removal, one tap would raise the handler twice, and the toggle would cancel itself out.
        /// </summary>
        private void RenderRoutingMatrix() =>
            Device.BeginInvokeOnMainThread(() =>
            {
                // Cleanup
                for (int i = 0; i < _isoElements.Length; i++)
                {
                    // Slots can be null because the build path skips sources that the device model
                    // lacks. For example, a model _833 without extra channels fills only channels
                    // 0–7.
                    var isoElement = _isoElements[i];
                    if (isoElement != null)
                        isoElement.IsoRoutingRequested -= IsoRoutingRequested;
                }

                for (int i = 0; i < _busElements.Length; i++)
                {
                    var busElement = _busElements[i];
                    if (busElement != null)
                        busElement.BusRoutingRequested -= BusRoutingRequested;
                }

                for (int i = 0; i < _comReturnElements.Length; i++)
                {
                    var crElement = _comReturnElements[i];
                    if (crElement != null)
                        crElement.ComReturnRoutingRequested -= ComReturnRoutingRequested;
                }

                // Runs only after the previous elements are unhooked; CreateOrRetrieveMatrix then
                // fills the element arrays again.
                ReInitRoutingElements();

                // Render Bus or Output Routing
                var channelRouting = new ChannelToBusRoute[66];
                // These defaults size the arrays as 66 channels, 14 buses and 8 com/returns, but
                // both branches below replace them with the view model's arrays. The build loop
                // reads only channels 0–31.
                var busRouting = new bool[14];
                var comReturnRouting = new bool[8];

                if (_currentViewType == BusesViewType.Bus)
                {
                    // CurrentBus is taken again from CurrentChannel on every render, so the cache
                    // key, the filters and UpdateBusArms all see the bus that is now selected.
                    _viewModel.CurrentBus = BusNameHelper.GetBusMappingForChannel(_viewModel.CurrentChannel);
                    
                    channelRouting = _viewModel.GetBusChannelRouting((byte) _viewModel.CurrentBus);
                    busRouting = _viewModel.GetBusToBusRouting((byte) _viewModel.CurrentBus);
                    comReturnRouting = _viewModel.GetComReturnToBusRouting((byte) _viewModel.CurrentBus);

                    BusRow.Height = 50;

                    CreateOrRetrieveMatrix(channelRouting, busRouting, comReturnRouting);

                    // The L and R buses show only the input-channel grid. The bus, com and return
                    // rows collapse to zero height and their labels and layouts are hidden. This
                    // runs after CreateOrRetrieveMatrix so that it acts on the layouts just put in
                    // place.
                    if (_viewModel.CurrentBus == Bus.L || _viewModel.CurrentBus == Bus.R)
                    {
                        BusRow.Height = 0;

                        BusLabel.IsVisible = false;
                        BusLayout.IsVisible = false;

                        ComRow.Height = 0;

                        ComLabel.IsVisible = false;
                        ComLayout.IsVisible = false;

                        ReturnRow.Height = 0;

                        ReturnLabel.IsVisible = false;
                        ReturnLayout.IsVisible = false;
                    }
                    else
                    {
                        BusRow.Height = GridLength.Auto;

                        BusLabel.IsVisible = true;
                        BusLayout.IsVisible = true;

                        ComRow.Height = GridLength.Auto;

                        ComLabel.IsVisible = true;
                        ComLayout.IsVisible = true;

                        ReturnRow.Height = GridLength.Auto;

                        ReturnLabel.IsVisible = true;
                        ReturnLayout.IsVisible = true;
                    }
                }
                else
                {
                    // The output is looked up from the MIDI bank channel of the current channel
                    // for this device model; both name strings it returns are discarded.
                    _viewModel.CurrentAnalogOutput = AnalogOutputNameHelper.GetOutputMappingForMidiBankChannel(MidiBankHelper.ToMidiBankChannel_busesAndOutputs(_viewModel.CurrentChannel), _viewModel.DeviceModel, out string _, out string _);

                    channelRouting = _viewModel.GetChannelAnalogOutputRouting((byte) _viewModel.CurrentAnalogOutput);
                    busRouting = _viewModel.GetBusToAnalogOutputRouting((byte) _viewModel.CurrentAnalogOutput);
                    comReturnRouting = _viewModel.GetComReturnToAnalogOutputRouting((byte) _viewModel.CurrentAnalogOutput);

                    BusRow.Height = _viewModel.DeviceModel == ModelID.Scorpio
                        ? 150:100;

                    CreateOrRetrieveMatrix(channelRouting, busRouting, comReturnRouting);

                    // The L and R outputs keep the bus row but hide the com and return rows; every
                    // other output shows all four sections.
                    if (_viewModel.CurrentAnalogOutput == AnalogOutput.L ||
                        _viewModel.CurrentAnalogOutput == AnalogOutput.R)
                    {
                        BusRow.Height = GridLength.Auto;

                        BusLabel.IsVisible = true;
                        BusLayout.IsVisible = true;

                        ComRow.Height = 0;

                        ComLabel.IsVisible = false;
                        ComLayout.IsVisible = false;

                        ReturnRow.Height = 0;

                        ReturnLabel.IsVisible = false;
                        ReturnLayout.IsVisible = false;
                    }
                    else
                    {
                        BusRow.Height = GridLength.Auto;

                        BusLabel.IsVisible = true;
                        BusLayout.IsVisible = true;

                        ComRow.Height = GridLength.Auto;

                        ComLabel.IsVisible = true;
                        ComLayout.IsVisible = true;

                        ReturnRow.Height = GridLength.Auto;

                        ReturnLabel.IsVisible = true;
                        ReturnLayout.IsVisible = true;
                    }
                }
            });

        /// <summary>
        /// Fills the four containers with layouts for the current selection. The layouts are either
        /// reused from CachedMatrixLayouts and refreshed with the new route values, or built
        /// element by element with per-model filters and then cached. In both paths every shown
        /// element is stored in _isoElements, _busElements or _comReturnElements, indexed by its
        /// source number, and subscribed to its handler.
        /// </summary>
        private void CreateOrRetrieveMatrix(ChannelToBusRoute[] channelRouting, bool[] busRouting,
            bool[] comReturnRouting)
        {
            var viewingBus = _currentViewType == BusesViewType.Bus;

            // These ranges rely on the order of the Bus enum. _1/_2 count as one group, and _3
            // through _10 count as the other. Both flags stay false in output view.
            var isBusOne = viewingBus && (_viewModel.CurrentBus == Bus._1 || _viewModel.CurrentBus == Bus._2);
            var isBusTwo = viewingBus && _viewModel.CurrentBus >= Bus._3 && _viewModel.CurrentBus <= Bus._10;

            var viewingOutput = _currentViewType == BusesViewType.Output;

            // True only for the L and R analog outputs; it hides the headphone buses below.
            var isPortOne = viewingOutput &&
                            (_viewModel.CurrentAnalogOutput == AnalogOutput.R ||
                             _viewModel.CurrentAnalogOutput == AnalogOutput.L);

            // The cache key is a string built from the extra-channel flag, the model byte, the
            // view type and the five flags. The first `+` adds an int to a string, so it
            // concatenates. For example, extras on, model byte 3, view type 0, isBusOne true,
            // isPortOne false, viewingBus true, viewingOutput false and isBusTwo false give
            // "13010100". Any setting that changes which rows are shown must be part of this key,
            // or a stale layout is reused.
            var key = ((_viewModel.Has4ExtraChannels().Int() + ((byte) _viewModel.DeviceModel).ToString() +
                        ((int) _currentViewType)).ToString() + isBusOne.Int() + isPortOne.Int() + viewingBus.Int() +
                      viewingOutput.Int() + isBusTwo.Int());

            // On a cache hit no element is created. Each element keeps the source it was built
            // for, gets the matching value from the fresh routing array, goes back into the
            // element array at that index and is subscribed again.
            if (CachedMatrixLayouts.TryGetValue(key, out var keyVal))
            {
                for (var i = 0; i < keyVal.Item1.Children.Count; i++)
                {
                    // The cast holds because the build path adds only BusRoutingElement children
                    // to these layouts.
                    var child = (BusRoutingElement) keyVal.Item1.Children[i];

                    var ic = (byte) child.CurrentIsoChannel;
                    // The element's channel byte indexes channelRouting directly. Cached layouts
                    // only hold channels under 32, so this stays inside the 66-entry array.
                    var routeValue = channelRouting[ic];
                    child.UpdateIsoRoutingValue(routeValue);

                    _isoElements[ic] = child;
                    child.IsoRoutingRequested += IsoRoutingRequested;
                }

                for (var i = 0; i < keyVal.Item2.Children.Count; i++)
                {
                    var child = (BusRoutingElement) keyVal.Item2.Children[i];

                    var ic = (byte) child.CurrentBus;
                    var routeValue = busRouting[ic];
                    child.UpdateBusOrComReturnRoutingValue(routeValue);

                    _busElements[ic] = child;
                    child.BusRoutingRequested += BusRoutingRequested;
                }

                for (var i = 0; i < keyVal.Item3.Children.Count; i++)
                {
                    var child = (BusRoutingElement) keyVal.Item3.Children[i];

                    var ic = (byte) child.CurrentComReturn;
                    var routeValue = comReturnRouting[ic];
                    child.UpdateBusOrComReturnRoutingValue(routeValue);

                    _comReturnElements[ic] = child;
                    child.ComReturnRoutingRequested += ComReturnRoutingRequested;
                }

                // The fourth layout holds the return elements. They are also ComReturn sources, so
                // they share comReturnRouting, _comReturnElements and the same handler with the
                // com layout.
                for (var i = 0; i < keyVal.Item4.Children.Count; i++)
                {
                    var child = (BusRoutingElement) keyVal.Item4.Children[i];

                    var ic = (byte) child.CurrentComReturn;
                    var routeValue = comReturnRouting[ic];
                    child.UpdateBusOrComReturnRoutingValue(routeValue);

                    _comReturnElements[ic] = child;
                    child.ComReturnRoutingRequested += ComReturnRoutingRequested;
                }

                // The layout fields are replaced with the cached objects so that the IsVisible
                // changes made by RenderRoutingMatrix after this call reach the layouts actually
                // on screen.
                IsoLayout = keyVal.Item1;
                BusLayout = keyVal.Item2;
                ComLayout = keyVal.Item3;
                ReturnLayout = keyVal.Item4;

                // Each container is emptied before the new layout is added, so it holds exactly
                // one layout. A cached layout may still be attached from an earlier render.
                IsoContainer.Children.Clear();
                BusContainer.Children.Clear();
                ComContainer.Children.Clear();
                ReturnContainer.Children.Clear();

                IsoContainer.Children.Add(IsoLayout);
                BusContainer.Children.Add(BusLayout);
                ComContainer.Children.Add(ComLayout);
                ReturnContainer.Children.Add(ReturnLayout);
                return;
            }

            // The four layouts are, in order, input channels, buses, Com1/Com2 and the remaining
            // returns. Each one centres its items and wraps them onto new lines.
            var layouts = (new FlexLayout(), new FlexLayout(), new FlexLayout(), new FlexLayout());

            layouts.Item1.AlignItems = FlexAlignItems.Center;
            layouts.Item1.JustifyContent = FlexJustify.Center;
            layouts.Item1.Wrap = FlexWrap.Wrap;

            layouts.Item2.AlignItems = FlexAlignItems.Center;
            layouts.Item2.JustifyContent = FlexJustify.Center;
            layouts.Item2.Wrap = FlexWrap.Wrap;

            layouts.Item3.AlignItems = FlexAlignItems.Center;
            layouts.Item3.JustifyContent = FlexJustify.Center;
            layouts.Item3.Wrap = FlexWrap.Wrap;

            layouts.Item4.AlignItems = FlexAlignItems.Center;
            layouts.Item4.JustifyContent = FlexJustify.Center;
            layouts.Item4.Wrap = FlexWrap.Wrap;

            // 32 channels 0-31
            for (var j = 0; j < 32; j++)
            {
                var channelRoute = channelRouting[j];
                var channel = (EightSeriesSignals) ((byte) j);

                // Channel limits by model are: 888 with extras keeps 0–19, 888 keeps 0–15, 833
                // with extras keeps 0–11 and 833 keeps 0–7. Other models show all 32. For example,
                // channel 12 on an 833 with extras is skipped, and its slot in _isoElements stays
                // null.
                if (_viewModel.Has4ExtraChannels() && _viewModel.DeviceModel == ModelID._888)
                {
                    if ((byte) channel > 19)
                        continue;
                }
                else if (_viewModel.DeviceModel == ModelID._888)
                {
                    if ((byte) channel > 15)
                        continue;
                }
                else if (_viewModel.Has4ExtraChannels() && _viewModel.DeviceModel == ModelID._833)
                {
                    if ((byte) channel > 11)
                        continue;
                }
                else if (_viewModel.DeviceModel == ModelID._833 && (byte) channel > 7)
                    continue;

                var element = new BusRoutingElement();
                // CurrentBus is passed here in output view as well.
                element.BindRoutingElementAsISO(_viewModel.CurrentBus, channel, channelRoute);
                element.IsoRoutingRequested += IsoRoutingRequested;

                _isoElements[j] = element;
                layouts.Item1.Children.Add(element);
            }

            // 14 busses 0-13
            for (var j = 0; j < busRouting.Length; j++)
            {
                var busRoute = busRouting[j];
                var bus = (Bus) ((byte) j);

                // Viewing bus 1 or 2 limits sources to buses up to R. Viewing buses 3–10 limits
                // them to buses up to 2.
                if (isBusOne && bus > Bus.R)
                    continue;

                if (isBusTwo && bus > Bus._2)
                    continue;

                // The headphone buses are hidden when viewing the L/R outputs or buses 3–10.
                if (isPortOne || isBusTwo)
                    if (bus == Bus.HpL || bus == Bus.HpR)
                        continue;

                // On an output, the non-headphone buses are capped by model: up to bus 10 on
                // Scorpio, bus 8 on the 888 and bus 4 on the 833.
                if (viewingOutput && bus != Bus.HpL && bus != Bus.HpR)
                {
                    // The `when` guards share one continue. A model or bus that matches no guard
                    // falls through and gets an element. For example, bus _6 on an 833 output is
                    // skipped, but on an 888 it is shown.
                    switch (_viewModel.DeviceModel)
                    {
                        case ModelID.Scorpio when bus > Bus._10:
                        case ModelID._888 when bus > Bus._8:
                        case ModelID._833 when bus > Bus._4:
                            continue;
                    }
                }

                var element = new BusRoutingElement();
                element.BindRoutingElementAsBus(_viewModel.CurrentBus, bus, busRoute);
                element.BusRoutingRequested += BusRoutingRequested;

                _busElements[j] = element;
                layouts.Item2.Children.Add(element);
            }

            // 8 b2s 0-7
            for (var j = 0; j < comReturnRouting.Length; j++)
            {
                var comReturnRoute = comReturnRouting[j];
                var comReturn = (ComReturn) ((byte) j);

                // Com/return limits by model are: 888 keeps indices 0–5 except Com2, and 833 keeps
                // 0–3 except Com2. Any other model shows all eight. The two stacked _833 labels
                // share one continue.
                switch (_viewModel.DeviceModel)
                {
                    case ModelID._888 when (byte) comReturn > 5:
                        continue;
                    case ModelID._888 when comReturn == ComReturn.Com2:
                        continue;
                    case ModelID._833 when (byte) comReturn > 3:
                    case ModelID._833 when comReturn == ComReturn.Com2:
                        continue;
                }

                var element = new BusRoutingElement();
                element.BindRoutingElementAsComReturn(_viewModel.DeviceModel, _viewModel.CurrentBus, comReturn,
                    comReturnRoute);
                element.ComReturnRoutingRequested += ComReturnRoutingRequested;

                _comReturnElements[j] = element;
                // Com1 and Com2 go into the com layout; every other com/return goes into the
                // return layout, which RenderRoutingMatrix can hide on its own.
                if (comReturn == ComReturn.Com1 || comReturn == ComReturn.Com2)
                    layouts.Item3.Children.Add(element);
                else
                    layouts.Item4.Children.Add(element);
            }

            // The layouts are stored only after every element is added, so a later cache hit finds
            // a full set. Any later key that matches returns these same objects.
            CachedMatrixLayouts[key] = layouts;

            IsoLayout = layouts.Item1;
            BusLayout = layouts.Item2;
            ComLayout = layouts.Item3;
            ReturnLayout = layouts.Item4;
            IsoContainer.Children.Clear();
            BusContainer.Children.Clear();
            ComContainer.Children.Clear();
            ReturnContainer.Children.Clear();

            IsoContainer.Children.Add(IsoLayout);
            BusContainer.Children.Add(BusLayout);
            ComContainer.Children.Add(ComLayout);
            ReturnContainer.Children.Add(ReturnLayout);
        }

        /// <summary>
        /// A tap on the L arm while L is already shown asks the host to hide the settings.
        /// Otherwise it asks the host to open the settings of bus L, using index 0, signal BusL and
        /// the bus name.
        /// </summary>
        private void OnLeftArmTapped(object sender, EventArgs args)
        {
            if (_viewModel.CurrentBus == Bus.L)
                HideSettings?.Invoke(this, new EventArgs());
            else
                ShowBusSettings?.Invoke(this,
                    new ChannelNameArgs(0, EightSeriesSignals.BusL,
                        ChannelSettingsModel.SignalType.BusOrOutput_asActual, BusNameHelper.GetBusName(Bus.L)));
        }

        /// <summary>
        /// Mirrors OnLeftArmTapped for bus R: it hides the settings when R is already shown and
        /// otherwise opens the settings of bus R.
        /// </summary>
        private void OnRightArmTapped(object sender, EventArgs args)
        {
            if (_viewModel.CurrentBus == Bus.R)
                HideSettings?.Invoke(this, new EventArgs());
            else
                ShowBusSettings?.Invoke(this,
                    new ChannelNameArgs(0, EightSeriesSignals.BusR,
                        ChannelSettingsModel.SignalType.BusOrOutput_asActual, BusNameHelper.GetBusName(Bus.R)));
        }

        /// <summary>
        /// Only arm changes on BusL, BusR, Bus1 and Bus2 repaint. Changes on any other channel are
        /// ignored, because UpdateBusArms reads only those four buses.
        /// </summary>
        private void OnArmChange(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            if (e.Channel == EightSeriesSignals.BusL)
            {
                UpdateBusArms();
                return;
            }

            if (e.Channel == EightSeriesSignals.BusR)
            {
                UpdateBusArms();
                return;
            }

            if (e.Channel == EightSeriesSignals.Bus1)
            {
                UpdateBusArms();
                return;
            }

            if (e.Channel == EightSeriesSignals.Bus2)
            {
                UpdateBusArms();
                return;
            }
        }

        private void OnRecordableChanged(object sender, UnitSettingsModel.EightSeriesRecordableTracks e) =>
            UpdateBusArms();

        private void UpdateBusArms()
        {
            // The L and R frames are coloured as armed only when the track is both armed and
            // recordable. In either case alone they keep the general button colour.
            LeftFrame.BackgroundColor = _isLeftArmed && _isLeftRecordable
                ? Art.TrackArmButtonColor
                : Art.GeneralButtonBackgroundColor;
            RightFrame.BackgroundColor = _isRightArmed && _isRightRecordable
                ? Art.TrackArmButtonColor
                : Art.GeneralButtonBackgroundColor;

            bool outputMonitorActive = false;

            // Without a LinkedStateManager, outputMonitorActive stays false, so the text colour
            // below falls back to ChannelOnTextColor.
            if (_viewModel?.LinkedStateManager != null)
                outputMonitorActive = _viewModel.LinkedStateManager.IsLinkedAndEven_busout(_viewModel.CurrentChannel);

            // ArmToggle shows the armed colour only in bus view and only for L, R, _1 or _2 when
            // armed and recordable. Every other bus, and all of output view, gets the general
            // colour.
            if (_viewModel.CurrentBus == Bus.L && _currentViewType == BusesViewType.Bus)
                ArmToggle.BackgroundColor = _isLeftArmed && _isLeftRecordable
                    ? Art.TrackArmButtonColor
                    : Art.GeneralButtonBackgroundColor;
            else if (_viewModel.CurrentBus == Bus.R && _currentViewType == BusesViewType.Bus)
                ArmToggle.BackgroundColor = _isRightArmed && _isRightRecordable
                    ? Art.TrackArmButtonColor
                    : Art.GeneralButtonBackgroundColor;
            else if (_viewModel.CurrentBus == Bus._1 && _currentViewType == BusesViewType.Bus)
                ArmToggle.BackgroundColor = _isOneArmed && _isOneRecordable
                    ? Art.TrackArmButtonColor
                    : Art.GeneralButtonBackgroundColor;
            else if (_viewModel.CurrentBus == Bus._2 && _currentViewType == BusesViewType.Bus)
                ArmToggle.BackgroundColor = _isTwoArmed && _isTwoRecordable
                    ? Art.TrackArmButtonColor
                    : Art.GeneralButtonBackgroundColor;
            else
                ArmToggle.BackgroundColor = Art.GeneralButtonBackgroundColor;

            // Text colour is set only for buses R and _2. Any other bus leaves ArmToggle's text
            // colour as it was.
            switch (_viewModel.CurrentBus)
            {
                case Bus.R:
                    ArmToggle.TextColor = outputMonitorActive && _isRightRecordable
                        ? Art.ChannelOffTextColor
                        : Art.ChannelOnTextColor;
                    break;
                case Bus._2:
                    ArmToggle.TextColor = outputMonitorActive && _isTwoRecordable
                        ? Art.ChannelOffTextColor
                        : Art.ChannelOnTextColor;
                    break;
            }
        }

        /// <summary>
        /// The element reports only which channel was tapped. The current view type decides whether
        /// the route to the selected bus or to the selected analog output is toggled.
        /// </summary>
        private void IsoRoutingRequested(object sender, BusRoutingEventArgs<EightSeriesSignals, bool> e)
        {
            if (_currentViewType == BusesViewType.Bus)
                _viewModel.ToggleIsoToBusRouting(_viewModel.CurrentBus, e.Source);
            else
                _viewModel.ToggleIsoToAnalogOutputRouting(_viewModel.CurrentAnalogOutput, e.Source);
        }

        /// <summary>
        /// Same choice of target as IsoRoutingRequested, with a bus as the source. It toggles
        /// bus-to-bus routing in bus view and bus-to-output routing otherwise.
        /// </summary>
        private void BusRoutingRequested(object sender, BusRoutingEventArgs<Bus, bool> e)
        {
            if (_currentViewType == BusesViewType.Bus)
                _viewModel.ToggleBustoBusRouting(_viewModel.CurrentBus, e.Source);
            else
                _viewModel.ToggleBusToAnalogOutputRouting(_viewModel.CurrentAnalogOutput, e.Source);
        }

        /// <summary>
        /// Serves elements from both the com and return layouts. The ComReturn source picks the
        /// route, and the current view type picks whether it targets the bus or the output.
        /// </summary>
        private void ComReturnRoutingRequested(object sender, BusRoutingEventArgs<ComReturn, bool> e)
        {
            if (_currentViewType == BusesViewType.Bus)
                _viewModel.ToggleComReturnToBusRouting(_viewModel.CurrentBus, e.Source);
            else
                _viewModel.ToggleComReturnToAnalogOutputRouting(_viewModel.CurrentAnalogOutput, e.Source);
        }
    }
}
