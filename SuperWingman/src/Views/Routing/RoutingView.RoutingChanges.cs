/*
 * Keeps the routing matrix grids in step with routing changes reported through event arguments,
 * and mirrors horizontal scrolling from a header view onto the routing grid. Each routing handler
 * casts the source and destination enum values to int, takes the first grid child at that row and
 * column as a ToggleSquare, and writes a RoutingValues value to its view model. Channel routes
 * carry a ChannelToBusRoute and map to pre- or post-fader states, while bus and return routes
 * carry a bool and map to Routed or Unrouted. The digital-output handlers first pick the grid from
 * the output type. If the cell holds no ToggleSquare, or the square has no view model, the handler
 * changes nothing.
 */
using Newtonsoft.Json;
using SuperWingman.Models;
using SuperWingman.Models.AnalogOutputs;
using SuperWingman.Models.Buses;
using SuperWingman.Models.DigitalOutputs;
using SuperWingman.MidiCommunication;
using static SuperWingman.MidiCommunication.TelneMex;
using SuperWingman.ViewModels.Routing;
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Bus = SuperWingman.MidiCommunication.TelneMex.Bus;

namespace SuperWingman.Views.Routing
{
    public partial class RoutingView : ContentView
    {
        /// <summary>
        /// Counts ToGroupScrolled calls whose ScrollToAsync has not finished yet; while it is above
        /// zero, RoutingGridScrolled is detached from RoutingGridScroll.
        /// </summary>
        private int pendingHeaderScrolls;

        /// <summary>
        /// Copies the horizontal offset of the scrolled view onto RoutingGridScroll, keeps that
        /// grid's own vertical offset, and does not animate. Because this is async void, any
        /// exception that escapes the finally block reaches the event's synchronization context
        /// rather than a caller.
        /// </summary>
        private async void ToGroupScrolled(object sender, ScrolledEventArgs e)
        {
            try
            {
                // Only the call that raises the count from zero detaches the handler. For example,
                // if two scroll events arrive before the first ScrollToAsync completes, the count
                // goes 0 to 1 (detach), then 1 to 2 (no change). Without the count, the handler
                // could be removed or added twice.
                if (pendingHeaderScrolls++ == 0)
                    RoutingGridScroll.Scrolled -= RoutingGridScrolled;
                await RoutingGridScroll.ScrollToAsync(e.ScrollX, RoutingGridScroll.ScrollY, false);
            }
            finally
            {
                // Runs even if ScrollToAsync throws, so the count always falls back. Only the call
                // that brings the count to zero re-attaches the handler: in the example above, 2
                // to 1 leaves it off, and 1 to 0 restores it once.
                if (--pendingHeaderScrolls == 0)
                    RoutingGridScroll.Scrolled += RoutingGridScrolled;
            }
        }

        private void ToggleLoadingScreen(bool state)
        {
        }

        /// <summary>
        /// Handles channel-to-bus changes in ChannelsToBusesGrid. The row is the source channel and
        /// the column is the destination bus.
        /// </summary>
        private void IsoRoutingChanged(object sender, BusRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute> e)
        {
            //Get correct toggle square using grid position / bindings
            var grid = ChannelsToBusesGrid;

            // The casts assume each enum's underlying value equals the grid position. For example,
            // a source with value 3 and a destination with value 5 select the child at row 3,
            // column 5.
            var chan = (int)e.Source;
            var bus = (int)e.Destination;

            // Scans every child of the grid on each event. If the first child at the cell is not a
            // ToggleSquare, the as-cast yields null and the event is ignored.
            var square = grid.Children
                .Where((c) => { return Grid.GetRow(c) == chan && Grid.GetColumn(c) == bus; })
                .FirstOrDefault() as ToggleSquare;

            if (square != null)
            {
                //Backend view model should not be null, but this is a safety check if it is
                if (square.ViewModel == null)
                {
                    return;
                }

                // Starts as Unrouted, so any ChannelToBusRoute value that the switch does not list
                // shows as unrouted.
                var routeValue = RoutingValues.Unrouted;

                switch (e.RouteValue)
                {
                    case ChannelToBusRoute.Postfader:
                        {
                            routeValue = RoutingValues.Postfader;
                            break;
                        }

                    case ChannelToBusRoute.Prefader:
                        {
                            routeValue = RoutingValues.Prefader;
                            break;
                        }

                    // PostSend is mapped only in this bus handler. The analog-output and
                    // digital-output channel handlers have no PostSend case, so a PostSend value
                    // shows as Unrouted there.
                    case ChannelToBusRoute.PostSend:
                        {
                            routeValue = RoutingValues.PostSend;
                            break;
                        }
                }

                // Sets the display state through the view model rather than on the square itself.
                square.ViewModel.RoutingValue = routeValue;
            }
        }
        /// <summary>
        /// Handles channel-to-analog-output changes in ChannelsToAnalogOutsGrid, using the output
        /// index as the column.
        /// </summary>
        private void IsoToAnalogOutputRoutingChanged(object sender, AnalogOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute> e)
        {
            //Get correct toggle square using grid position / bindings
            var grid = ChannelsToAnalogOutsGrid;

            var chan = (int)e.Source;
            var output = (int)e.Output;

            var square = grid.Children
                .Where((c) => { return Grid.GetRow(c) == chan && Grid.GetColumn(c) == output; })
                .FirstOrDefault() as ToggleSquare;

            if (square != null)
            {
                //Backend view model should not be null, but this is a safety check if it is
                if (square.ViewModel == null)
                {
                    return;
                }

                // Only Postfader and Prefader are recognised here. Every other route value,
                // PostSend included, leaves the square Unrouted.
                var routeValue = RoutingValues.Unrouted;

                switch (e.RouteValue)
                {
                    case ChannelToBusRoute.Postfader:
                        {
                            routeValue = RoutingValues.Postfader;
                            break;
                        }

                    case ChannelToBusRoute.Prefader:
                        {
                            routeValue = RoutingValues.Prefader;
                            break;
                        }
                }

                square.ViewModel.RoutingValue = routeValue;
            }
        }

        /// <summary>
        /// Bus, return and digital-output routes are on/off: true shows the square as Routed, false
        /// as Unrouted.
        /// </summary>
        private void BusToBusRoutingChanged(object sender, BusRoutingEventArgs<Bus, bool> e)
        {
            // Rows are source buses and columns are destination buses.
            var grid = BusesToBusesGrid;

            var src = (int)e.Source;
            var dest = (int)e.Destination;

            var square = grid.Children
                .Where((c) => { return Grid.GetRow(c) == src && Grid.GetColumn(c) == dest; })
                .FirstOrDefault() as ToggleSquare;

            if (square != null)
            {
                //Backend view model should not be null, but this is a safety check if it is
                if (square.ViewModel == null)
                {
                    return;
                }

                // Routed is the single "on" state for boolean routes, unlike the pre/post fader
                // states used for channels.
                square.ViewModel.RoutingValue = e.RouteValue ? RoutingValues.Routed : RoutingValues.Unrouted;
            }
        }

        /// <summary>
        /// Handles bus-to-analog-output changes in BusesToAnalogOutsGrid: the row is the bus and
        /// the column is the output. True maps to Routed and false to Unrouted.
        /// </summary>
        private void BusToAnalogOutputRoutingChanged(object sender, AnalogOutputRoutingEventArgs<Bus, bool> e)
        {
            var grid = BusesToAnalogOutsGrid;

            var src = (int)e.Source;
            var dest = (int)e.Output;

            var square = grid.Children
                .Where((c) => { return Grid.GetRow(c) == src && Grid.GetColumn(c) == dest; })
                .FirstOrDefault() as ToggleSquare;

            if (square != null)
            {
                //Backend view model should not be null, but this is a safety check if it is
                if (square.ViewModel == null)
                {
                    return;
                }

                square.ViewModel.RoutingValue = e.RouteValue ? RoutingValues.Routed : RoutingValues.Unrouted;
            }
        }

        /// <summary>
        /// Handles return-to-bus changes in ReturnsToBusesGrid: the row is the return and the
        /// column is the bus. The boolean is mapped the same way as for bus routes.
        /// </summary>
        private void ComReturnToBusRoutingChanged(object sender, BusRoutingEventArgs<ComReturn, bool> e)
        {
            var grid = ReturnsToBusesGrid;

            var src = (int)e.Source;
            var dest = (int)e.Destination;

            var square = grid.Children
                .Where((c) => { return Grid.GetRow(c) == src && Grid.GetColumn(c) == dest; })
                .FirstOrDefault() as ToggleSquare;

            if (square != null)
            {
                //Backend view model should not be null, but this is a safety check if it is
                if (square.ViewModel == null)
                {
                    return;
                }

                square.ViewModel.RoutingValue = e.RouteValue ? RoutingValues.Routed : RoutingValues.Unrouted;
            }
        }

        /// <summary>
        /// Handles return-to-analog-output changes in ReturnsToAnalogOutsGrid: the row is the
        /// return and the column is the output.
        /// </summary>
        private void ComReturnToAnalogOutputRoutingChanged(object sender, AnalogOutputRoutingEventArgs<ComReturn, bool> e)
        {
            var grid = ReturnsToAnalogOutsGrid;

            var src = (int)e.Source;
            var dest = (int)e.Output;

            var square = grid.Children
                .Where((c) => { return Grid.GetRow(c) == src && Grid.GetColumn(c) == dest; })
                .FirstOrDefault() as ToggleSquare;

            if (square != null)
            {
                //Backend view model should not be null, but this is a safety check if it is
                if (square.ViewModel == null)
                {
                    return;
                }

                square.ViewModel.RoutingValue = e.RouteValue ? RoutingValues.Routed : RoutingValues.Unrouted;
            }
        }

        /// <summary>
        /// Handles bus-to-digital-output changes by choosing BusesToAesOutsGrid,
        /// BusesToDanteOutsGrid or BusesToUsbOutsGrid from the output type. Any other
        /// DigitalOutputType value matches no case and changes nothing. Each case repeats the same
        /// lookup and Routed/Unrouted mapping.
        /// </summary>
        private void BusToDigitalOutputRoutingChange(object sender, DigitalOutputRoutingEventArgs<Bus, bool> e)
        {
            var type = e.Type;

            switch (type)
            {
                case DigitalOutputType.AES:
                    {
                        var grid = BusesToAesOutsGrid;

                        var src = (int)e.Source;
                        var dest = (int)e.Output;

                        var square = grid.Children
                            .Where((c) => { return Grid.GetRow(c) == src && Grid.GetColumn(c) == dest; })
                            .FirstOrDefault() as ToggleSquare;

                        if (square != null)
                        {
                            //Backend view model should not be null, but this is a safety check if it is
                            if (square.ViewModel == null)
                            {
                                // Returning here leaves the whole method. Since nothing follows
                                // the switch, this has the same effect as breaking out of it.
                                return;
                            }

                            square.ViewModel.RoutingValue = e.RouteValue ? RoutingValues.Routed : RoutingValues.Unrouted;
                        }

                        break;
                    }

                case DigitalOutputType.Dante:
                    {
                        var grid = BusesToDanteOutsGrid;

                        var src = (int)e.Source;
                        var dest = (int)e.Output;

                        var square = grid.Children
                            .Where((c) => { return Grid.GetRow(c) == src && Grid.GetColumn(c) == dest; })
                            .FirstOrDefault() as ToggleSquare;

                        if (square != null)
                        {
                            //Backend view model should not be null, but this is a safety check if it is
                            if (square.ViewModel == null)
                            {
                                return;
                            }

                            square.ViewModel.RoutingValue = e.RouteValue ? RoutingValues.Routed : RoutingValues.Unrouted;
                        }

                        break;
                    }

                case DigitalOutputType.USB:
                    {
                        var grid = BusesToUsbOutsGrid;

                        var src = (int)e.Source;
                        var dest = (int)e.Output;

                        var square = grid.Children
                            .Where((c) => { return Grid.GetRow(c) == src && Grid.GetColumn(c) == dest; })
                            .FirstOrDefault() as ToggleSquare;

                        if (square != null)
                        {
                            //Backend view model should not be null, but this is a safety check if it is
                            if (square.ViewModel == null)
                            {
                                return;
                            }

                            square.ViewModel.RoutingValue = e.RouteValue ? RoutingValues.Routed : RoutingValues.Unrouted;
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Handles channel-to-digital-output changes for Dante and USB only. An event with the AES
        /// type, or any other type, matches no case and is ignored, because no channel-to-AES grid
        /// is used here.
        /// </summary>
        private void IsoToDigitalOutputRoutingChange(object sender, DigitalOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute> e)
        {
            var type = e.Type;

            switch (type)
            {
                case DigitalOutputType.Dante:
                    {
                        var grid = ChannelsToDanteOutsGrid;

                        var src = (int)e.Source;
                        var dest = (int)e.Output;

                        var square = grid.Children
                            .Where((c) => { return Grid.GetRow(c) == src && Grid.GetColumn(c) == dest; })
                            .FirstOrDefault() as ToggleSquare;

                        if (square != null)
                        {
                            //Backend view model should not be null, but this is a safety check if it is
                            if (square.ViewModel == null)
                            {
                                return;
                            }

                            // Only Prefader and Postfader are mapped. Any other value, PostSend
                            // included, stays Unrouted, the same as in the analog-output handler.
                            var routeValue = RoutingValues.Unrouted;

                            switch (e.RouteValue)
                            {
                                case ChannelToBusRoute.Prefader:
                                    {
                                        routeValue = RoutingValues.Prefader;
                                        break;
                                    }

                                case ChannelToBusRoute.Postfader:
                                    {
                                        routeValue = RoutingValues.Postfader;
                                        break;
                                    }
                            }

                            square.ViewModel.RoutingValue = routeValue;
                        }

                        break;
                    }

                case DigitalOutputType.USB:
                    {
                        // The USB case repeats the Dante lookup and mapping against
                        // ChannelsToUsbOutsGrid.
                        var grid = ChannelsToUsbOutsGrid;

                        var src = (int)e.Source;
                        var dest = (int)e.Output;

                        var square = grid.Children
                            .Where((c) => { return Grid.GetRow(c) == src && Grid.GetColumn(c) == dest; })
                            .FirstOrDefault() as ToggleSquare;

                        if (square != null)
                        {
                            //Backend view model should not be null, but this is a safety check if it is
                            if (square.ViewModel == null)
                            {
                                return;
                            }

                            // As in the Dante case, an unlisted route value leaves the square
                            // Unrouted.
                            var routeValue = RoutingValues.Unrouted;

                            switch (e.RouteValue)
                            {
                                case ChannelToBusRoute.Prefader:
                                    {
                                        routeValue = RoutingValues.Prefader;
                                        break;
                                    }

                                case ChannelToBusRoute.Postfader:
                                    {
                                        routeValue = RoutingValues.Postfader;
                                        break;
                                    }
                            }

                            square.ViewModel.RoutingValue = routeValue;
                        }

                        break;
                    }
            }
        }
    }
}
