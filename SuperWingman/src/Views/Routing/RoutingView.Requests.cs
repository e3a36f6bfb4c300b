/*
 * Turns routing-grid cells into routing states, forwards routing requests from the grid to the
 * buses view model, and keeps the grid's collapsible sections and scroll positions in step.
 * GetRoutingValue decides, for a destination group, a source group and positions inside them,
 * whether a cell is routed, unrouted, pre- or post-fader, or not selectable, using the device
 * model and fixed position limits. GetRoutingGroupInformation turns an absolute cell into a group
 * pair and in-group offsets, which it stores in shared fields. Collapse changes flow from
 * ViewModel_PropertyChanged through UpdateCollapseRoutingGrid into HideShowToGroup or
 * HideShowFromGroup. Those two methods pick, for each intersection, one of four views to show: the
 * full grid, a horizontal summary, a vertical summary or a both-collapsed summary. The scroll
 * handlers detach themselves while they move the other scroll views, so programmatic scrolls do
 * not echo back.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using SuperWingman.Models;
using SuperWingman.Models.AnalogOutputs;
using SuperWingman.Models.Connection;
using SuperWingman.Models.Buses;
using SuperWingman.Models.DigitalOutputs;
using static SuperWingman.MidiCommunication.TelneMex;
using SuperWingman.ViewModels;
using SuperWingman.ViewModels.Routing;

namespace SuperWingman.Views.Routing
{
    public partial class RoutingView : ContentView
    {
        /// <summary>
        /// Works out the state of one routing cell from the destination group (to), the source
        /// group (from) and two positions inside those groups. It only reads the buses view model.
        /// Each branch uses one coordinate as the lookup key and the other as an array index or
        /// enum value. A null array or an index past its end gives Unrouted instead of an
        /// exception. Any group pair without a branch below ends in RouteNotSelectable.
        /// </summary>
        private RoutingValues GetRoutingValue(RoutingGroups from, RoutingGroups to, int x, int y)
        {
            if (to == RoutingGroups.Bus)
            {
                if (from == RoutingGroups.Channel)
                {
                    // The stored element is cast straight to RoutingValues, so the numbers kept
                    // for channel-to-bus routing must match the enum's values. The length check
                    // turns a short or null array into Unrouted.
                    var channelRoutings = _busesViewModel.GetBusChannelRouting(x);
                    if (channelRoutings != null && channelRoutings.Length > y)
                    {
                        return (RoutingValues)channelRoutings[y];
                    }
                    return RoutingValues.Unrouted;
                }
                if (from == RoutingGroups.Bus)
                {
                    //for buses to buses we cannot route to our self,
                    //and we cannot route lower to higher
                    //however the bus grid is transposed, so the coords are still (x, y)
                    if ((y == 0 || y == 1) && x <= 1)
                    {
                        return RoutingValues.RouteNotSelectable;
                    }
                    // Positions 2 and 3 exclude x up to 3, in the same way that positions 0 and 1
                    // above exclude x up to 1.
                    if ((y == 2 || y == 3) && x <= 3)
                    {
                        return RoutingValues.RouteNotSelectable;
                    }
                    // Any y above 3 is never selectable, whatever x is, so only the first four
                    // positions on this axis can hold bus-to-bus routes.
                    if (y > 3)
                    {
                        return RoutingValues.RouteNotSelectable;
                    }
                    // Only y of 0 or 1 with x of 2 or more, and y of 2 or 3 with x of 4 or more,
                    // get this far. For example, x = 3, y = 2 was rejected above, while x = 4, y =
                    // 2 reads element 2 of the array returned for x = 4.
                    var busRoutings = _busesViewModel.GetBusToBusRouting(x);
                    if (busRoutings != null && busRoutings.Length > y)
                    {
                        if (!busRoutings[y])
                        {
                            return RoutingValues.Unrouted;
                        }
                        return RoutingValues.Routed;                        
                    }
                    return RoutingValues.Unrouted;
                }
                if (from == RoutingGroups.ComReturn)
                {
                    // Positions 0 and 1 are blocked for com returns on every device model, before
                    // any lookup is made.
                    if (x == 0 || x == 1) //return
                    {
                        return RoutingValues.RouteNotSelectable;
                    }
                    // Scorpio reads the bool array at index y directly; every other model goes
                    // through the shifted indexing in the else branch.
                    if (ViewModel.DeviceModel == ModelID.Scorpio)
                    {
                        var busRoutings = _busesViewModel.GetComReturnToBusRouting(x);
                        if (busRoutings != null && busRoutings.Length > y)
                        {
                            if (!busRoutings[y])
                            {
                                return RoutingValues.Unrouted;
                            }
                            return RoutingValues.Routed;
                        }
                        return RoutingValues.Unrouted;
                    }
                    else //831
                    {
                        // Position 0 is read at element 0, the same as on Scorpio.
                        if (y == 0)
                        {
                            var busRoutings = _busesViewModel.GetComReturnToBusRouting(x);
                            if (busRoutings != null && busRoutings.Length > y)
                            {
                                if (!busRoutings[y])
                                {
                                    return RoutingValues.Unrouted;
                                }
                                return RoutingValues.Routed;
                            }
                            return RoutingValues.Unrouted;
                        }
                        // From position 1 onward the array is read at y + 1, so element 1 is never
                        // shown on these models. For example, y = 1 reads element 2 and needs a
                        // length of at least 3, and y = 2 reads element 3.
                        var tbusRoutings = _busesViewModel.GetComReturnToBusRouting(x);
                        // With a null array the lifted comparison null > (y + 1) is false, so a
                        // missing array also yields Unrouted.
                        if (tbusRoutings?.Length > (y + 1))
                        {
                            if (!tbusRoutings[y + 1])
                            {
                                return RoutingValues.Unrouted;
                            }
                            return RoutingValues.Routed;
                        }
                        return RoutingValues.Unrouted;
                    }
                }
                return RoutingValues.RouteNotSelectable;
            }
            if (to == RoutingGroups.AnalogOut)
            {
                if (from == RoutingGroups.Channel)
                {
                    // As with channel-to-bus, the integer element is cast to RoutingValues
                    // directly, and a null or short array gives Unrouted.
                    var channelRoutings = _busesViewModel.GetChannelAnalogOutputRouting(x);
                    if (channelRoutings != null && channelRoutings.Length > y)
                    {
                        return (RoutingValues)channelRoutings[y];
                    }
                    return RoutingValues.Unrouted;
                }
                if (from == RoutingGroups.Bus)
                {
                    // Bus-to-analog routes have no blocked positions, unlike bus-to-bus. Every
                    // in-range element maps true to Routed and false to Unrouted.
                    var busRoutings = _busesViewModel.GetBusToAnalogOutputRouting(x);
                    if (busRoutings != null && busRoutings.Length > y)
                    {
                        if (!busRoutings[y])
                        {
                            return RoutingValues.Unrouted;
                        }
                        return RoutingValues.Routed;
                    }
                    return RoutingValues.Unrouted;
                }
                if (from == RoutingGroups.ComReturn)
                {
                    // Com-return-to-analog routing keeps the same rules as com-return-to-bus:
                    // positions 0 and 1 are blocked, Scorpio uses a direct index, and other models
                    // shift every position after 0 by one.
                    if (x == 0 || x == 1) //return
                    {
                        return RoutingValues.RouteNotSelectable;
                    }
                    if (ViewModel.DeviceModel == ModelID.Scorpio)
                    {
                        var busRoutings = _busesViewModel.GetComReturnToAnalogOutputRouting(x);
                        if (busRoutings != null && busRoutings.Length > y)
                        {
                            if (!busRoutings[y])
                            {
                                return RoutingValues.Unrouted;
                            }
                            return RoutingValues.Routed;
                        }
                        return RoutingValues.Unrouted;
                    }
                    else //831
                    {
                        if (y == 0)
                        {
                            var busRoutings = _busesViewModel.GetComReturnToAnalogOutputRouting(x);
                            if (busRoutings != null && busRoutings.Length > y)
                            {
                                if (!busRoutings[y])
                                {
                                    return RoutingValues.Unrouted;
                                }
                                return RoutingValues.Routed;
                            }
                            return RoutingValues.Unrouted;
                        }
                        // Example: y = 3 reads element 4, which needs an array of length 5 or
                        // more.
                        var tbusRoutings = _busesViewModel.GetComReturnToAnalogOutputRouting(x);
                        if (tbusRoutings?.Length > (y + 1))
                        {
                            if (!tbusRoutings[y + 1])
                            {
                                return RoutingValues.Unrouted;
                            }
                            return RoutingValues.Routed;
                        }
                        return RoutingValues.Unrouted;
                    }
                }
                // Sources other than channels, buses and com returns cannot route to analog
                // outputs.
                return RoutingValues.RouteNotSelectable;
            }
            if (to == RoutingGroups.AESOut)
            {
                // Only buses feed AES outputs; every other source is shown as not selectable.
                if (from != RoutingGroups.Bus)
                {
                    return RoutingValues.RouteNotSelectable;
                }
                //We cannot route anything from the 13th grid position (index 12) onwards.
                if (y >= 12)
                {
                    return RoutingValues.RouteNotSelectable;
                }
                else
                {
                    // y becomes the Bus enum through a byte cast, and x becomes the AES output
                    // number. The view model answers with a plain bool, so this pair has no pre-
                    // or post-fader state.
                    if (_busesViewModel.GetBusToDigitalOutputRoute((Bus)(byte)y, DigitalOutputType.AES, (uint)x))
                    {
                        return RoutingValues.Routed;
                    }
                    return RoutingValues.Unrouted;
                }
            }
            if (to == RoutingGroups.DanteOut)
            {
                if (from == RoutingGroups.Channel)
                {
                    // Channel-to-Dante routing comes back as a ChannelToBusRoute, with the channel
                    // taken from y (cast through byte to EightSeriesSignals) and the Dante output
                    // from x.
                    var routing = _busesViewModel.GetChannelToDigitalOutputRoute((EightSeriesSignals)(byte)y, DigitalOutputType.Dante, (uint)x);
                    switch (routing)
                    {
                        case ChannelToBusRoute.Prefader:
                            return RoutingValues.Prefader;
                        case ChannelToBusRoute.Postfader:
                            return RoutingValues.Postfader;
                        // Any route value other than Prefader or Postfader is shown as Unrouted.
                        default:
                            return RoutingValues.Unrouted;
                    }
                }
                if (from == RoutingGroups.Bus)
                {
                    //We cannot route anything to B13, the 13th grid position (index 12).
                    if (y >= 12)
                    {
                        return RoutingValues.RouteNotSelectable;
                    }
                    else
                    {
                        if (_busesViewModel.GetBusToDigitalOutputRoute((Bus)(byte)y, DigitalOutputType.Dante, (uint)x))
                        {
                            return RoutingValues.Routed;
                        }
                        return RoutingValues.Unrouted;
                    }
                }
                // Com returns and any other source cannot route to Dante outputs.
                return RoutingValues.RouteNotSelectable;
            }
            if (to == RoutingGroups.USBOut)
            {
                if (from == RoutingGroups.Channel)
                {
                    // USB outputs use the same channel mapping as Dante and differ only in the
                    // DigitalOutputType passed.
                    var routing = _busesViewModel.GetChannelToDigitalOutputRoute((EightSeriesSignals)(byte)y, DigitalOutputType.USB, (uint)x);
                    switch (routing)
                    {
                        case ChannelToBusRoute.Prefader:
                            return RoutingValues.Prefader;
                        case ChannelToBusRoute.Postfader:
                            return RoutingValues.Postfader;
                        default:
                            return RoutingValues.Unrouted;
                    }
                }
                if (from == RoutingGroups.Bus)
                {
                    //We cannot route anything to B13, the 13th grid position (index 12).
                    if (y >= 12)
                    {
                        return RoutingValues.RouteNotSelectable;
                    }
                    else
                    {
                        if (_busesViewModel.GetBusToDigitalOutputRoute((Bus)(byte)y, DigitalOutputType.USB, (uint)x))
                        {
                            return RoutingValues.Routed;
                        }
                        return RoutingValues.Unrouted;
                    }
                }
                return RoutingValues.RouteNotSelectable;
            }
            // A destination group without a branch, including NoGroup, is never selectable.
            return RoutingValues.RouteNotSelectable;
        }
        private void ClearRoutingUI()
        {

        }

        /// <summary>
        /// Reacts only to IsCollapsed changes, and only when the sender is a RoutingGroupViewModel;
        /// every other property change or sender is ignored. Which side of the grid the group sits
        /// on is decided later from IsTop.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            if (e.PropertyName == RoutingGroupViewModel.IsCollapsedProperty.PropertyName)
            {

                if (sender is RoutingGroupViewModel rgvm)
                {
                    UpdateCollapseRoutingGrid(rgvm);
                }
            }
        }

        /// <summary>
        /// Each routing request handler passes the event's destination or output first and its
        /// source second to the matching toggle on the buses view model. The toggle works out the
        /// new state; the bool type argument of the event args is not read here.
        /// </summary>
        private void ToBusRoutingRequested(object? sender, BusRoutingEventArgs<EightSeriesSignals, bool> e)
        {

            _busesViewModel.ToggleIsoToBusRouting(e.Destination, e.Source);
        }

        private void ChannelToOutRoutingRequested(object? sender, AnalogOutputRoutingEventArgs<EightSeriesSignals, bool> e)
        {
            _busesViewModel.ToggleIsoToAnalogOutputRouting(e.Output, e.Source);
        }
        private void BusToOutRoutingRequested(object? sender, AnalogOutputRoutingEventArgs<Bus, bool> e)
        {
            _busesViewModel.ToggleBusToAnalogOutputRouting(e.Output, e.Source);
        }

        private void BusToBusRoutingRequested(object? sender, BusRoutingEventArgs<Bus, bool> e)
        {
            _busesViewModel.ToggleBustoBusRouting(e.Destination, e.Source);
        }

        private void ComReturnToOutRoutingRequested(object? sender, AnalogOutputRoutingEventArgs<ComReturn, bool> e)
        {
            _busesViewModel.ToggleComReturnToAnalogOutputRouting(e.Output, e.Source);
        }

        private void ComReturnToBusRoutingRequested(object? sender, BusRoutingEventArgs<ComReturn, bool> e)
        {
            _busesViewModel.ToggleComReturnToBusRouting(e.Destination, e.Source);
        }

        /// <summary>
        /// Applies a collapse or expand of one source (row) group to every intersection in that
        /// row. Top groups are handled by HideShowToGroup, so this returns at once for them, and
        /// groups with no case below, such as NoGroup, change nothing.
        /// </summary>
        private void HideShowFromGroup(RoutingGroupViewModel toggledGroup)
        {
            if (toggledGroup.IsTop)
            {
                return;
            }

            var grids = new System.Collections.Generic.List<Grid>();
            var visible = new System.Collections.Generic.List<Grid>();
            var affectedGrids = new System.Collections.Generic.List<AffectedGrids>();

            // Each AffectedGrids entry bundles the four alternative views of one intersection with
            // the collapsed state of the crossing destination group, read at this moment. The same
            // five destination groups are listed for each of the three source groups.
            switch (toggledGroup.RoutingGroup)
            {
                case RoutingGroups.Channel:
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToBuses.IsCollapsed,
                        BothCollapsedSummary = ChannelsToBusesBothCollapsedSummaryGrid,
                        HorzSummary = ChannelsToBusesSummaryGridHorz,
                        VertSummary = ChannelsToBusesSummaryGridVert,
                        Grid = ChannelsToBusesGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToAnalogOutputs.IsCollapsed,
                        BothCollapsedSummary = ChannelsToAnalogOutsBothCollapsedSummaryGrid,
                        HorzSummary = ChannelsToAnalogOutsSummaryGridHorz,
                        VertSummary = ChannelsToAnalogOutsSummaryGridVert,
                        Grid = ChannelsToAnalogOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToAESOutputs.IsCollapsed,
                        BothCollapsedSummary = ChannelsToAesOutsBothCollapsedSummaryGrid,
                        HorzSummary = ChannelsToAesOutsSummaryGridHorz,
                        VertSummary = ChannelsToAesOutsSummaryGridVert,
                        Grid = ChannelsToAesOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToDanteOutputs.IsCollapsed,
                        BothCollapsedSummary = ChannelsToDanteOutsBothCollapsedSummaryGrid,
                        HorzSummary = ChannelsToDanteOutsSummaryGridHorz,
                        VertSummary = ChannelsToDanteOutsSummaryGridVert,
                        Grid = ChannelsToDanteOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToUSBOutputs.IsCollapsed,
                        BothCollapsedSummary = ChannelsToUsbOutsBothCollapsedSummaryGrid,
                        HorzSummary = ChannelsToUsbOutsSummaryGridHorz,
                        VertSummary = ChannelsToUsbOutsSummaryGridVert,
                        Grid = ChannelsToUsbOutsGrid
                    });
                    break;
                case RoutingGroups.Bus:
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToBuses.IsCollapsed,
                        BothCollapsedSummary = BusesToBusesBothCollapsedSummaryGrid,
                        HorzSummary = BusesToBusesSummaryGridHorz,
                        VertSummary = BusesToBusesSummaryGridVert,
                        Grid = BusesToBusesGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToAnalogOutputs.IsCollapsed,
                        BothCollapsedSummary = BusesToAnalogOutsBothCollapsedSummaryGrid,
                        HorzSummary = BusesToAnalogOutsSummaryGridHorz,
                        VertSummary = BusesToAnalogOutsSummaryGridVert,
                        Grid = BusesToAnalogOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToAESOutputs.IsCollapsed,
                        BothCollapsedSummary = BusesToAesOutsBothCollapsedSummaryGrid,
                        HorzSummary = BusesToAesOutsSummaryGridHorz,
                        VertSummary = BusesToAesOutsSummaryGridVert,
                        Grid = BusesToAesOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToDanteOutputs.IsCollapsed,
                        BothCollapsedSummary = BusesToDanteOutsBothCollapsedSummaryGrid,
                        HorzSummary = BusesToDanteOutsSummaryGridHorz,
                        VertSummary = BusesToDanteOutsSummaryGridVert,
                        Grid = BusesToDanteOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToUSBOutputs.IsCollapsed,
                        BothCollapsedSummary = BusesToUsbOutsBothCollapsedSummaryGrid,
                        HorzSummary = BusesToUsbOutsSummaryGridHorz,
                        VertSummary = BusesToUsbOutsSummaryGridVert,
                        Grid = BusesToUsbOutsGrid
                    });
                    break;
                case RoutingGroups.ComReturn:
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToBuses.IsCollapsed,
                        BothCollapsedSummary = ReturnsToBusesBothCollapsedSummaryGrid,
                        HorzSummary = ReturnsToBusesSummaryGridHorz,
                        VertSummary = ReturnsToBusesSummaryGridVert,
                        Grid = ReturnsToBusesGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToAnalogOutputs.IsCollapsed,
                        BothCollapsedSummary = ReturnsToAnalogOutsBothCollapsedSummaryGrid,
                        HorzSummary = ReturnsToAnalogOutsSummaryGridHorz,
                        VertSummary = ReturnsToAnalogOutsSummaryGridVert,
                        Grid = ReturnsToAnalogOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToAESOutputs.IsCollapsed,
                        BothCollapsedSummary = ReturnsToAesOutsBothCollapsedSummaryGrid,
                        HorzSummary = ReturnsToAesOutsSummaryGridHorz,
                        VertSummary = ReturnsToAesOutsSummaryGridVert,
                        Grid = ReturnsToAesOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToDanteOutputs.IsCollapsed,
                        BothCollapsedSummary = ReturnsToDanteOutsBothCollapsedSummaryGrid,
                        HorzSummary = ReturnsToDanteOutsSummaryGridHorz,
                        VertSummary = ReturnsToDanteOutsSummaryGridVert,
                        Grid = ReturnsToDanteOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.ToUSBOutputs.IsCollapsed,
                        BothCollapsedSummary = ReturnsToUsbOutsBothCollapsedSummaryGrid,
                        HorzSummary = ReturnsToUsbOutsSummaryGridHorz,
                        VertSummary = ReturnsToUsbOutsSummaryGridVert,
                        Grid = ReturnsToUsbOutsGrid
                    });
                    break;
                default:
                    return;
            }

            // Row collapsed: the full grid is hidden. If the column is also collapsed, only the
            // both-collapsed summary shows; otherwise the horizontal summary stands in for the
            // row. Each of the four views goes into exactly one list, so every view ends with a
            // defined visibility.
            if (toggledGroup.IsCollapsed)
            {
                foreach (var affected in affectedGrids)
                {
                    grids.Add(affected.Grid);
                    if (affected.GroupIsCollapsed)
                    {
                        grids.Add(affected.HorzSummary);
                        grids.Add(affected.VertSummary);
                        visible.Add(affected.BothCollapsedSummary);
                    }
                    else
                    {
                        visible.Add(affected.HorzSummary);
                        grids.Add(affected.VertSummary);
                        grids.Add(affected.BothCollapsedSummary);
                    }
                }
            }
            else
            {
                // Row expanded: if the column is collapsed, its vertical summary shows, and only
                // when neither is collapsed does the full grid come back.
                foreach (var affected in affectedGrids)
                {
                    if (affected.GroupIsCollapsed)
                    {
                        grids.Add(affected.HorzSummary);
                        visible.Add(affected.VertSummary);
                        grids.Add(affected.BothCollapsedSummary);
                    }
                    else
                    {
                        visible.Add(affected.Grid);
                        grids.Add(affected.HorzSummary);
                        grids.Add(affected.VertSummary);
                        grids.Add(affected.BothCollapsedSummary);
                    }
                }
            }
            // Hiding runs before showing, so a Grid placed in both lists would end up visible.
            foreach(var grid in grids)
            {
                grid.IsVisible = false;
            }
            foreach(var grid in visible)
            {
                grid.IsVisible = true;
            }
        }
            

        /// <summary>
        /// Mirrors HideShowFromGroup for destination (column) groups. Only top groups are handled,
        /// and the crossing state comes from the three source groups. Com returns, returns, com
        /// sends and slate have no grids as destinations, so they return without changing anything.
        /// </summary>
        private void HideShowToGroup(RoutingGroupViewModel toggledGroup)
        {
            if (!toggledGroup.IsTop)
            {
                return;
            }

            var grids = new System.Collections.Generic.List<Grid>();
            var visible = new System.Collections.Generic.List<Grid>();
            var affectedGrids = new System.Collections.Generic.List<AffectedGrids>();

            switch (toggledGroup.RoutingGroup)
            {
                case RoutingGroups.Bus:
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromChannels.IsCollapsed,
                        BothCollapsedSummary = ChannelsToBusesBothCollapsedSummaryGrid,
                        HorzSummary = ChannelsToBusesSummaryGridHorz,
                        VertSummary = ChannelsToBusesSummaryGridVert,
                        Grid = ChannelsToBusesGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromBuses.IsCollapsed,
                        BothCollapsedSummary = BusesToBusesBothCollapsedSummaryGrid,
                        HorzSummary = BusesToBusesSummaryGridHorz,
                        VertSummary = BusesToBusesSummaryGridVert,
                        Grid = BusesToBusesGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromComReturns.IsCollapsed,
                        BothCollapsedSummary = ReturnsToBusesBothCollapsedSummaryGrid,
                        HorzSummary = ReturnsToBusesSummaryGridHorz,
                        VertSummary = ReturnsToBusesSummaryGridVert,
                        Grid = ReturnsToBusesGrid
                    });
                    break;
                case RoutingGroups.AnalogOut:
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromChannels.IsCollapsed,
                        BothCollapsedSummary = ChannelsToAnalogOutsBothCollapsedSummaryGrid,
                        HorzSummary = ChannelsToAnalogOutsSummaryGridHorz,
                        VertSummary = ChannelsToAnalogOutsSummaryGridVert,
                        Grid = ChannelsToAnalogOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromBuses.IsCollapsed,
                        BothCollapsedSummary = BusesToAnalogOutsBothCollapsedSummaryGrid,
                        HorzSummary = BusesToAnalogOutsSummaryGridHorz,
                        VertSummary = BusesToAnalogOutsSummaryGridVert,
                        Grid = BusesToAnalogOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromComReturns.IsCollapsed,
                        BothCollapsedSummary = ReturnsToAnalogOutsBothCollapsedSummaryGrid,
                        HorzSummary = ReturnsToAnalogOutsSummaryGridHorz,
                        VertSummary = ReturnsToAnalogOutsSummaryGridVert,
                        Grid = ReturnsToAnalogOutsGrid
                    });
                    break;
                case RoutingGroups.AESOut:
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromChannels.IsCollapsed,
                        BothCollapsedSummary = ChannelsToAesOutsBothCollapsedSummaryGrid,
                        HorzSummary = ChannelsToAesOutsSummaryGridHorz,
                        VertSummary = ChannelsToAesOutsSummaryGridVert,
                        Grid = ChannelsToAesOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromBuses.IsCollapsed,
                        BothCollapsedSummary = BusesToAesOutsBothCollapsedSummaryGrid,
                        HorzSummary = BusesToAesOutsSummaryGridHorz,
                        VertSummary = BusesToAesOutsSummaryGridVert,
                        Grid = BusesToAesOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromComReturns.IsCollapsed,
                        BothCollapsedSummary = ReturnsToAesOutsBothCollapsedSummaryGrid,
                        HorzSummary = ReturnsToAesOutsSummaryGridHorz,
                        VertSummary = ReturnsToAesOutsSummaryGridVert,
                        Grid = ReturnsToAesOutsGrid
                    });

                    break;
                case RoutingGroups.DanteOut:
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromChannels.IsCollapsed,
                        BothCollapsedSummary = ChannelsToDanteOutsBothCollapsedSummaryGrid,
                        HorzSummary = ChannelsToDanteOutsSummaryGridHorz,
                        VertSummary = ChannelsToDanteOutsSummaryGridVert,
                        Grid = ChannelsToDanteOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromBuses.IsCollapsed,
                        BothCollapsedSummary = BusesToDanteOutsBothCollapsedSummaryGrid,
                        HorzSummary = BusesToDanteOutsSummaryGridHorz,
                        VertSummary = BusesToDanteOutsSummaryGridVert,
                        Grid = BusesToDanteOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromComReturns.IsCollapsed,
                        BothCollapsedSummary = ReturnsToDanteOutsBothCollapsedSummaryGrid,
                        HorzSummary = ReturnsToDanteOutsSummaryGridHorz,
                        VertSummary = ReturnsToDanteOutsSummaryGridVert,
                        Grid = ReturnsToDanteOutsGrid
                    });

                    break;
                case RoutingGroups.USBOut:
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromChannels.IsCollapsed,
                        BothCollapsedSummary = ChannelsToUsbOutsBothCollapsedSummaryGrid,
                        HorzSummary = ChannelsToUsbOutsSummaryGridHorz,
                        VertSummary = ChannelsToUsbOutsSummaryGridVert,
                        Grid = ChannelsToUsbOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromBuses.IsCollapsed,
                        BothCollapsedSummary = BusesToUsbOutsBothCollapsedSummaryGrid,
                        HorzSummary = BusesToUsbOutsSummaryGridHorz,
                        VertSummary = BusesToUsbOutsSummaryGridVert,
                        Grid = BusesToUsbOutsGrid
                    });
                    affectedGrids.Add(new AffectedGrids()
                    {
                        GroupIsCollapsed = ViewModel.FromComReturns.IsCollapsed,
                        BothCollapsedSummary = ReturnsToUsbOutsBothCollapsedSummaryGrid,
                        HorzSummary = ReturnsToUsbOutsSummaryGridHorz,
                        VertSummary = ReturnsToUsbOutsSummaryGridVert,
                        Grid = ReturnsToUsbOutsGrid
                    });
                    break;
                case RoutingGroups.ComReturn:
                case RoutingGroups.Return:
                case RoutingGroups.ComSend:
                case RoutingGroups.Slate:
                    return;
                default:
                    return;
            }

            // Column collapsed: a collapsed row still gives the both-collapsed summary. An
            // expanded row now shows the vertical summary, instead of the horizontal one used on
            // the row side.
            if (toggledGroup.IsCollapsed)
            {
                foreach (var affected in affectedGrids)
                {
                    grids.Add(affected.Grid);
                    if (affected.GroupIsCollapsed)
                    {
                        grids.Add(affected.HorzSummary);
                        grids.Add(affected.VertSummary);
                        visible.Add(affected.BothCollapsedSummary);
                    }
                    else
                    {
                        grids.Add(affected.HorzSummary);
                        visible.Add(affected.VertSummary);
                        grids.Add(affected.BothCollapsedSummary);
                    }
                }
            }
            else
            {
                // Column expanded: if the row is collapsed, its horizontal summary shows;
                // otherwise the full grid shows.
                foreach (var affected in affectedGrids)
                {
                    if (affected.GroupIsCollapsed)
                    {
                        visible.Add(affected.HorzSummary);
                        grids.Add(affected.VertSummary);
                        grids.Add(affected.BothCollapsedSummary);
                    }
                    else
                    {
                        visible.Add(affected.Grid);
                        grids.Add(affected.HorzSummary);
                        grids.Add(affected.VertSummary);
                        grids.Add(affected.BothCollapsedSummary);
                    }
                }
            }
            foreach (var grid in grids)
            {
                grid.IsVisible = false;
            }
            foreach (var grid in visible)
            {
                grid.IsVisible = true;
            }
        }

        /// <summary>
        /// Reapplies grid visibility after one group's IsCollapsed has changed. When
        /// AllowMultipleGroupsExpanded is false, it then allows only one expanded group per side:
        /// expanding a group collapses every other group on the same side, taken from ToGroups for
        /// top groups and from FromGroups for the rest. A collapsed group never reaches that loop,
        /// so collapses made by the loop cannot cascade into more collapsing.
        /// </summary>
        private void UpdateCollapseRoutingGrid(RoutingGroupViewModel rgvm)
        {
            // Vertical or To
            if (rgvm.IsTop)
            {
                HideShowToGroup(rgvm);
            }
            // Horizontal or From
            else
            {
                HideShowFromGroup(rgvm);
            }
            if (!AllowMultipleGroupsExpanded)
            {
                var groups = rgvm.IsTop ? ViewModel.ToGroups : ViewModel.FromGroups;
                if (!rgvm.IsCollapsed) //if no longer collapsed
                {
                    foreach (var grp in groups)
                    {
                        if (grp != rgvm)
                        {
                            grp.IsCollapsed = true;
                        }
                    }
                }
            }
            // On the _833 model, HideShowDanteGrids(false) runs after all the changes above, so
            // whatever it sets for the Dante grids is applied last.
            if (ViewModel.DeviceModel == ModelID._833)
            {
                HideShowDanteGrids(false);
            }
        }

        /// <summary>
        /// Converts an absolute cell (x column, y row) into the group it falls in and the offset
        /// inside that group. The results are written to fromGroup/yFromGroup and toGroup/xToGroup
        /// instead of being returned. Rows or columns at or past RowCount or ColumnCount give
        /// NoGroup and offset -1.
        /// </summary>
        private void GetRoutingGroupInformation(int x, int y)
        {
            int ctr = 0;
            int ctr2 = 0;
            if (y < _viewModel.RowCount)
            {
                // Subtracts whole groups' element counts while the remainder stays non-negative;
                // ctr and ctr2 always advance together. Example: with groups of 16, 12 and 4
                // elements and y = 20, the first group leaves y = 4 and the loop stops at the
                // second, giving group index 1 and offset 4. Indexing FromGroups[ctr] afterwards
                // relies on RowCount being no greater than the total element count.
                while (ctr2 < _viewModel.FromGroups.Count() && (y - _viewModel.FromGroups[ctr2].RoutingElements.Count()) >= 0)
                {
                    y = y - _viewModel.FromGroups[ctr2].RoutingElements.Count();
                    ctr++;
                    ctr2++;
                }
                yFromGroup = y;
                fromGroup = _viewModel.FromGroups[ctr].RoutingGroup;
            }
            else
            {
                fromGroup = RoutingGroups.NoGroup;
                yFromGroup = -1;
            }
            ctr = 0;
            ctr2 = 0;
            // Columns are resolved the same way, against ToGroups and ColumnCount.
            if (x < _viewModel.ColumnCount)
            {
                while (ctr2 < _viewModel.ToGroups.Count() && (x - _viewModel.ToGroups[ctr2].RoutingElements.Count()) >= 0)
                {
                    x = x - _viewModel.ToGroups[ctr2].RoutingElements.Count();
                    ctr++;
                    ctr2++;
                }
                xToGroup = x;
                toGroup = _viewModel.ToGroups[ctr].RoutingGroup;
            }
            else
            {
                toGroup = RoutingGroups.NoGroup;
                xToGroup = -1;
            }

        }

        private void UpdateNames()
        {
        }
        /// <summary>
        /// Keeps the header scroll views aligned with the main grid. The row header
        /// (FromGroupScroll) follows the grid's vertical offset and the column header
        /// (ToGroupScroll) follows its horizontal offset, and each keeps its own position on the
        /// other axis.
        /// </summary>
        async void RoutingGridScrolled(object sender, ScrolledEventArgs e)
        {
            try
            {
                // All three Scrolled handlers are detached first, because the programmatic scrolls
                // below raise Scrolled too and would otherwise bounce between the views.
                FromGroupScroll.Scrolled -= FromGroupScrolled;
                ToGroupScroll.Scrolled -= ToGroupScrolled;
                RoutingGridScroll.Scrolled -= RoutingGridScrolled;

                // Both headers move together without animation, and the method waits for both to
                // finish before comparing positions.
                await Task.WhenAll(
                    FromGroupScroll.ScrollToAsync(FromGroupScroll.ScrollX, e.ScrollY, false),
                    ToGroupScroll.ScrollToAsync(e.ScrollX, ToGroupScroll.ScrollY, false)
                    );
                // If the grid's offsets no longer equal the headers' offsets, the grid is moved to
                // the headers' positions, so all three views end on the same coordinates.
                if (RoutingGridScroll.ScrollX != ToGroupScroll.ScrollX || RoutingGridScroll.ScrollY != FromGroupScroll.ScrollY)
                {
                    await RoutingGridScroll.ScrollToAsync(ToGroupScroll.ScrollX, FromGroupScroll.ScrollY, false);
                }
            }
            finally
            {
                // The handlers are reattached in finally, so a failed scroll does not leave the
                // views unlinked.
                FromGroupScroll.Scrolled += FromGroupScrolled;
                ToGroupScroll.Scrolled += ToGroupScrolled;
                RoutingGridScroll.Scrolled += RoutingGridScrolled;
            }
        }

        /// <summary>
        /// When the row header is scrolled, the grid follows it vertically and keeps its horizontal
        /// offset. Only the grid's handler is detached, which stops the grid's scroll from being
        /// mirrored back onto the row header.
        /// </summary>
        async void FromGroupScrolled(object sender, ScrolledEventArgs e)
        {
            // for some reason setting the value still throws the event so we have to remove the event handler.
            try
            {
                RoutingGridScroll.Scrolled -= RoutingGridScrolled;
                await RoutingGridScroll.ScrollToAsync(RoutingGridScroll.ScrollX, e.ScrollY, false);
            }
            finally
            {
                RoutingGridScroll.Scrolled += RoutingGridScrolled;
            }
        }
    }
}
