/*
 * Builds the routing grid for whichever bus or analog output the mobile bus settings view is
 * showing, and keeps the arm button's colors in step with arm and recordable state.
 * RenderRoutingMatrix runs on the main thread. It detaches the previous routing elements and
 * clears the four layouts. It then reads the input, bus and com/return routing arrays for the
 * current bus or output from the view model, hides the rows that do not apply, and adds one
 * BusRoutingElement per visible entry, wired to the matching routing-request handler. Arm and
 * recordable change events both lead into UpdateBusArms, which colors ArmToggle from the class's
 * per-bus armed and recordable flags. ToggleArmButton picks the signal to check, tests whether it
 * is recordable, and only then asks the view model to change arm status.
 */
using System;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using SuperWingman.MidiCommunication;
using SuperWingman.Models;
using SuperWingman.Models.AnalogOutputs;
using SuperWingman.Models.Buses;
using SuperWingman.Models.Connection;
using SuperWingman.ViewModels;
using Xamarin.Forms;
using Xamarin.Essentials;
using SuperWingman.Graphics;
using SuperWingman.Utilities;
using SuperWingman.Meters;
using static SuperWingman.MidiCommunication.TelneMex;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;
using UnitSettingsModel = SuperWingman.Models.UnitSettingsModel;

namespace SuperWingman.Views.Buses
{
    public partial class BusSettingsMobile : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Every call rebuilds all routing elements from scratch instead of updating them in place.
        /// All of the work is queued onto the main thread because it changes layout children, row
        /// heights and visibility.
        /// </summary>
        private void RenderRoutingMatrix()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                //Remove previous routing options if applicable
                for (int i = 0; i < _isoElements.Length; i++)
                {
                    var el = _isoElements[i];
                    if (el != null)
                    {
                        // Without this, a removed element would keep its subscription and could
                        // still raise routing requests into this view after it has left the
                        // screen.
                        el.IsoRoutingRequested -= IsoRoutingRequested;
                    }
                }
                for (int i = 0; i < _busElements.Length; i++)
                {
                    var el = _busElements[i];
                    if (el != null)
                    {
                        el.BusRoutingRequested -= BusRoutingRequested;
                    }
                }
                for (int i = 0; i < _comReturnElements.Length; i++)
                {
                    var el = _comReturnElements[i];
                    if (el != null)
                    {
                        el.ComReturnRoutingRequested -= ComReturnRoutingRequested;
                    }
                }
                
                // Clearing all four layouts before adding new elements keeps them from piling up
                // when this method runs more than once.
                IsoLayout.Children.Clear();
                BusLayout.Children.Clear();
                ComLayout.Children.Clear();
                ReturnLayout.Children.Clear();

                //Insert new routing options
                ReInitRoutingElements();
                // Both branches below replace these three arrays. The bus and com/return loops
                // then use whatever lengths the view model returns, while the input loop reads a
                // fixed 32 entries, so the input array must hold at least that many.
                ChannelToBusRoute[] iso_busRouting = new ChannelToBusRoute[66];
                bool[] busToBus = new bool[14];
                bool[] comReturnToBus = new bool[8];

                if (_currentViewType == BusesViewType.Bus)
                {
                    // The current channel is turned into a Bus and stored on the view model, so
                    // the routing reads and element bindings below all refer to the bus being
                    // shown.
                    var currentBusMapping = BusNameHelper.GetBusMappingForChannel(_viewModel.CurrentChannel);

                    _viewModel.CurrentBus = currentBusMapping;
                    iso_busRouting = _viewModel.GetBusChannelRouting((byte)_viewModel.CurrentBus);
                    busToBus = _viewModel.GetBusToBusRouting((byte)_viewModel.CurrentBus);
                    comReturnToBus = _viewModel.GetComReturnToBusRouting((byte)_viewModel.CurrentBus);
                    // Both switch arms overwrite this height, and it is set again once the bus
                    // elements are counted.
                    BusRow.Height = 50;

                    switch (_viewModel.CurrentBus)
                    {
                        // For the main L and R buses only the input row stays; the bus, com and
                        // return rows collapse to zero height and are hidden.
                        case Bus.L:
                        case Bus.R:
                            BusRow.Height = 0;
                            BusLabel.IsVisible = false;
                            BusLayout.IsVisible = false;
                            ComRow.Height = 0;
                            ComLabel.IsVisible = false;
                            ComLayout.IsVisible = false;
                            ReturnRow.Height = 0;
                            ReturnLabel.IsVisible = false;
                            ReturnLayout.IsVisible = false;
                            break;

                        default:
                            BusRow.Height = GridLength.Auto;
                            BusLabel.IsVisible = true;
                            BusLayout.IsVisible = true;
                            ComRow.Height = GridLength.Auto;
                            ComLabel.IsVisible = true;
                            ComLayout.IsVisible = true;
                            ReturnRow.Height = GridLength.Auto;
                            ReturnLabel.IsVisible = true;
                            ReturnLayout.IsVisible = true;
                            break;
                    }
                }
                else
                {
                    string outputGroup, outputName;
                    // In the output view the channel is first converted to a MIDI bank channel and
                    // then to an AnalogOutput; the group and name it returns are not used here.
                    _viewModel.CurrentAnalogOutput = AnalogOutputNameHelper.GetOutputMappingForMidiBankChannel(MidiBankHelper.ToMidiBankChannel_busesAndOutputs(_viewModel.CurrentChannel), _viewModel.DeviceModel, out outputGroup, out outputName);
                    iso_busRouting = _viewModel.GetChannelAnalogOutputRouting((byte)_viewModel.CurrentAnalogOutput);
                    busToBus = _viewModel.GetBusToAnalogOutputRouting((byte)_viewModel.CurrentAnalogOutput);
                    comReturnToBus = _viewModel.GetComReturnToAnalogOutputRouting((byte)_viewModel.CurrentAnalogOutput);
                    BusRow.Height = 100;

                    switch (_viewModel.CurrentAnalogOutput)
                    {
                        // Main L/R outputs keep the bus row but hide the com and return rows.
                        case AnalogOutput.R:
                        case AnalogOutput.L:
                            BusRow.Height = GridLength.Auto;
                            BusLabel.IsVisible = true;
                            BusLayout.IsVisible = true;
                            ComRow.Height = 0;
                            ComLabel.IsVisible = false;
                            ComLayout.IsVisible = false;
                            ReturnRow.Height = 0;
                            ReturnLabel.IsVisible = false;
                            ReturnLayout.IsVisible = false;
                            break;

                        default:
                            BusRow.Height = GridLength.Auto;
                            BusLabel.IsVisible = true;
                            BusLayout.IsVisible = true;
                            ComRow.Height = GridLength.Auto;
                            ComLabel.IsVisible = true;
                            ComLayout.IsVisible = true;
                            ReturnRow.Height = GridLength.Auto;
                            ReturnLabel.IsVisible = true;
                            ReturnLayout.IsVisible = true;
                            break;
                    }
                }

                var isBusChannel = _currentViewType == BusesViewType.Bus;
                // isStereoOrMonoBus covers buses 1 and 2 and isSend covers buses 3 to 10; both
                // limit the bus list below, and both are false in the output view.
                var isStereoOrMonoBus = isBusChannel && (_viewModel.CurrentBus == Bus._1 || _viewModel.CurrentBus == Bus._2);
                var isSend = isBusChannel && ((byte)_viewModel.CurrentBus >= (byte)Bus._3 && (byte)_viewModel.CurrentBus <= (byte)Bus._10);

                // Outputs
                var isOutputChannel = _currentViewType == BusesViewType.Output;
                // isStereoBus is true only in the output view for main L or R, and it hides the
                // headphone buses from that list.
                var isStereoBus = isOutputChannel && (_viewModel.CurrentAnalogOutput == AnalogOutput.L || _viewModel.CurrentAnalogOutput == AnalogOutput.R);


                // Index i is cast straight to EightSeriesSignals, so the comparisons below depend
                // on the enum's order. For example, an 888 with the extra channels lists inputs up
                // to _20 and without them up to _16; an 833 lists up to _12 or _8. Any other model
                // lists all 32.
                for (var i = 0; i < 32; i++)
                {
                    var route = iso_busRouting[i];
                    var isoChannel = (EightSeriesSignals)i;

                    // we don't show the extra FX channels unless the unit is capable
                    if (_viewModel.Has4ExtraChannels() && _viewModel.DeviceModel == ModelID._888)
                    {
                        if (isoChannel > EightSeriesSignals._20)
                        {
                            continue;
                        }
                    }
                    else if (_viewModel.DeviceModel == ModelID._888)
                    {
                        if (isoChannel > EightSeriesSignals._16)
                        {
                            continue;
                        }
                    }
                    else if (_viewModel.Has4ExtraChannels() && _viewModel.DeviceModel == ModelID._833)
                    {
                        if (isoChannel > EightSeriesSignals._12)
                        {
                            continue;
                        }
                    }
                    else if (_viewModel.DeviceModel == ModelID._833)
                    {
                        if (isoChannel > EightSeriesSignals._8)
                        {
                            continue;
                        }
                    }

                    var routingElement = new BusRoutingElement();
                    routingElement.BindRoutingElementAsISO(_viewModel.CurrentBus, isoChannel, route);
                    routingElement.IsoRoutingRequested += IsoRoutingRequested;
                    // Elements are stored at their source index, not at their position in the
                    // layout, so every skipped index leaves an empty slot; the unhook loops at the
                    // top check for null for this reason.
                    _isoElements[i] = routingElement;

                    IsoLayout.Children.Add(routingElement);
                }

                //Update Routings here
                var busIndx = 0;
                for (var i = 0; i < busToBus.Length; i++)
                {
                    var route = busToBus[i];
                    var bus = (Bus)i;
                    // Buses 1 and 2 list only buses up to R. Buses 3-10 list only buses up to _2.
                    if (isStereoOrMonoBus && bus > Bus.R)
                    {
                        continue;
                    }

                    if (isSend && bus > Bus._2)
                    {
                        continue;
                    }

                    // In the output view, main L/R also drops the headphone buses. Non-headphone
                    // buses past the model's range are hidden: above _10 on Scorpio, above _8 on
                    // 888 and above _4 on 833. Other models keep every bus.
                    if (isOutputChannel)
                    {
                        var isHeadphone = bus == Bus.HpL || bus == Bus.HpR;
                        if (isStereoBus && isHeadphone)
                        {
                            continue;
                        }

                        if (!isHeadphone)
                        {
                            // don't show FX Busses
                            switch (_viewModel.DeviceModel)
                            {
                                case ModelID.Scorpio:
                                    if (bus > Bus._10)
                                    {
                                        continue;
                                    }
                                    break;
                                case ModelID._888:
                                    if (bus > Bus._8)
                                    {
                                        continue;
                                    }
                                    break;
                                case ModelID._833:
                                    if (bus > Bus._4)
                                    {
                                        continue;
                                    }
                                    break;
                            }
                        }
                    }

                    busIndx++;
                    var routingElement = new BusRoutingElement();
                    routingElement.BindRoutingElementAsBus(_viewModel.CurrentBus, bus, route);
                    routingElement.BusRoutingRequested += BusRoutingRequested;
                    // As with the inputs, the array slot follows the bus index, so filtered buses
                    // leave gaps.
                    _busElements[i] = routingElement;


                    BusLayout.Children.Add(routingElement);
                }


                // Each element takes about 65 px across, after 50 px of margin, and each row is 50
                // px high. For example, a width of 700 fits 10 per row, so 14 buses give 2 rows
                // and a height of 100. If the width is below 115, one element per row is assumed.
                var rows = Math.Ceiling(busIndx / Math.Max(1.0, Math.Floor((Width - 50) / 65.0)));
                // In Xamarin.Forms, Width is -1 before the first layout pass, which falls into the
                // one-element-per-row case. This line replaces whatever height the switch set for
                // the bus row.
                BusRow.Height = 50 * rows;

                //Not really updating the bus routing here, but the Com and Return routing
                for (var i = 0; i < comReturnToBus.Length; i++)
                {
                    var route = comReturnToBus[i];
                    // Index i is cast directly to ComReturn, so the array order must match the
                    // enum. An 888 keeps indices 0 to 5 without Com2, an 833 keeps 0 to 3 without
                    // Com2, and any other model keeps every entry.
                    var comReturn = (ComReturn)i;
                    // don't show extra Com that isn't supported
                    if (_viewModel.DeviceModel == ModelID._888)
                    {
                        if (i > 5)
                        {
                            continue;
                        }

                        if (comReturn == ComReturn.Com2)
                        {
                            continue;
                        }
                    }

                    if (_viewModel.DeviceModel == ModelID._833)
                    {
                        if (i > 3 || comReturn == ComReturn.Com2)
                        {
                            continue;
                        }
                    }

                    var routingElement = new BusRoutingElement();
                    // Unlike the input and bus bindings, this binding also receives the device
                    // model.
                    routingElement.BindRoutingElementAsComReturn(_viewModel.DeviceModel, _viewModel.CurrentBus, comReturn, route);
                    routingElement.ComReturnRoutingRequested += ComReturnRoutingRequested;
                    _comReturnElements[i] = routingElement;

                    // Com1 and Com2 go in the Com row. Every other entry goes in the
                    // return row.
                    if (comReturn == ComReturn.Com1 || comReturn == ComReturn.Com2)
                    {
                        ComLayout.Children.Add(routingElement);
                    }
                    else
                    {
                        ReturnLayout.Children.Add(routingElement);
                    }
                }
            });
        }

        /// <summary>
        /// Only arm changes for BusL, BusR, Bus1 and Bus2 refresh the button, and all four branches
        /// do the same thing. Arm changes on any other channel are ignored.
        /// </summary>
        private void OnArmChange(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            if (e.Channel == EightSeriesSignals.BusL)
            {
                UpdateBusArms();
            }
            else if (e.Channel == EightSeriesSignals.BusR)
            {
                UpdateBusArms();
            }
            else if (e.Channel == EightSeriesSignals.Bus1)
            {
                UpdateBusArms();
            }
            else if (e.Channel == EightSeriesSignals.Bus2)
            {
                UpdateBusArms();
            }
        }

        /// <summary>
        /// A bus shows as armed only when it is also recordable, so any change to the recordable
        /// tracks can change the button color.
        /// </summary>
        private void OnRecordableChanged(object sender, UnitSettingsModel.EightSeriesRecordableTracks e)
        {
            UpdateBusArms();
        }

        /// <summary>
        /// Outside the bus view the button gets the plain background and nothing else changes. In
        /// the bus view only L, R, 1 and 2 can show the armed color, and only when the matching
        /// armed and recordable flags are both set.
        /// </summary>
        private void UpdateBusArms()
        {
            if (_currentViewType != BusesViewType.Bus)
            {
                ArmToggle.BackgroundColor = Art.GeneralButtonBackgroundColor;
                return;
            }

            // linked stays false when the view model or its linked-state manager is null.
            // Otherwise it is true when the manager reports the current channel as linked and
            // even.
            var linked = false;
            if (_viewModel?.LinkedStateManager != null)
            {
                linked =_viewModel.LinkedStateManager.IsLinkedAndEven_busout(_viewModel.CurrentChannel);
            }            

            switch (_viewModel.CurrentBus)
            {
                case Bus.L:
                    ArmToggle.BackgroundColor = _isLeftArmed && _isLeftRecordable
                        ? Art.TrackArmButtonColor
                        : Art.GeneralButtonBackgroundColor;
                    break;
                case Bus.R:
                    ArmToggle.BackgroundColor = _isRightArmed && _isRightRecordable
                        ? Art.TrackArmButtonColor
                        : Art.GeneralButtonBackgroundColor;
                    // Only R and 2 set the text color, dimming it when linked and recordable. L
                    // and 1 leave the text color as it was last set.
                    ArmToggle.TextColor = linked && _isRightRecordable ? Art.ChannelOffTextColor : Art.ChannelOnTextColor;
                    break;
                case Bus._1:
                    ArmToggle.BackgroundColor = _isOneArmed && _isOneRecordable
                        ? Art.TrackArmButtonColor
                        : Art.GeneralButtonBackgroundColor;
                    break;
                case Bus._2:
                    ArmToggle.BackgroundColor = _isTwoArmed && _isTwoRecordable
                        ? Art.TrackArmButtonColor
                        : Art.GeneralButtonBackgroundColor;
                    ArmToggle.TextColor = linked && _isTwoRecordable ? Art.ChannelOffTextColor : Art.ChannelOnTextColor;
                    break;

                // Buses other than L, R, 1 and 2 always show the plain background.
                default:
                    ArmToggle.BackgroundColor = Art.GeneralButtonBackgroundColor;
                    break;
            }
        }


        private void ToggleArmButton(object sender, EventArgs e)
        {
            // determine the channel based on what button is pressed, for buses only the 8th tracks can be armed
            var channel = _viewModel.CurrentChannel;
            // Analog outputs X1 to X10 cannot be armed from here.
            if (channel >= EightSeriesSignals.X1 && channel <= EightSeriesSignals.X10)
            {
                return;
            }
            // L and R are mapped to their bus signals so the recordable check below looks at the
            // bus track. Every other channel is checked as CurrentChannel.
            if (_viewModel.CurrentBus == Bus.L)
            {
                channel = EightSeriesSignals.BusL;
            }
            else if (_viewModel.CurrentBus == Bus.R)
            {
                channel = EightSeriesSignals.BusR;
            }

            // if the output isn't recordable
            if (!_viewModel.GetRecordable(channel))
            {
                // but it's one of the last 8 tracks show the popup
                if (channel < EightSeriesSignals.BusL)
                {
                    // The alert is raised only for channels that come before BusL in the enum. Any
                    // other channel that is not recordable returns without a message.
                    ShowCantArmAlert?.Invoke(this, new EventArgs());
                }
                return;
            }

            // The request carries _viewModel.CurrentChannel. This method does not recolor the
            // button itself; that happens only when UpdateBusArms runs.
            _viewModel.ArmStatusChangeRequest(this,
                new ChannelSettingsModel.ChannelEventArg(
                    _viewModel.CurrentChannel, ChannelSettingsModel.SignalType.BusOrOutput_asActual, true, 0, 0, false, false));

        }
    }
}
