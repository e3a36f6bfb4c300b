/*
 * Builds and sizes a routing matrix of toggle squares, one for each pairing of a source element
 * (channels, buses, com returns) with a destination element (buses and analog, AES, Dante and USB
 * outs), split into one sub-grid per source-group and destination-group pair. GenerateElements
 * runs the build once: it creates the header views from the view model's ToGroups and FromGroups,
 * then walks every FromGroups × ToGroups pair to bind each toggle square to a new
 * RoutingSquareViewModel and wire its routing events. It then collapses all groups and calls
 * ConfigureForDeviceModel, which resizes rows and columns to the connected model's counts or to
 * the full layout capped at 32. The flags _isRendered and _loading gate this work: later calls
 * only refresh names, and configuration waits until the build has finished. Connection status
 * changes run the configuration again, but it is skipped when the chosen model already equals
 * _configuredModel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SuperWingman.Models.AnalogOutputs;
using SuperWingman.Models.Buses;
using SuperWingman.Models.Connection;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using SuperWingman.ViewModels.Routing;

using MidiCommunicationStatus = SuperWingman.MidiCommunication.ConnectionStatus;
using MidiTelneMex = SuperWingman.MidiCommunication.TelneMex;
using SDModels = SuperWingman.Models;
using SuperWingman.Models;

namespace SuperWingman.Views.Routing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RoutingView : ContentView {

        /// <summary>
        /// Builds the matrix on the first call and only refreshes names on later calls, so the
        /// heavy work happens once per view instance.
        /// </summary>
        public async Task GenerateElements() {
            
            // A second call that arrives while the first is suspended at the Task.Yield below
            // returns here and does nothing.
            if (_loading) {
                return;
            }
            // Once built, the views are reused and only their labels are refreshed through
            // UpdateNames.
            if (_isRendered) {
                if (!_loading) {
                    UpdateNames();
                }
                return;
            }
            // Set before the await so that any call made while this one is suspended hits the
            // guard above.
            _loading = true;

            var sw = Stopwatch.StartNew();
            //  let user know we're loading, this operation takes time when opening the tab the first time
            await Task.Yield();

            // Runs before the loops because they read ToGroups, FromGroups and each group's
            // RoutingElements.
            _viewModel.GenerateMatrix();

            int viewIndex = 0;
            // The order of ToGroups fixes the child indexes that ConfigureForNonScorpio addresses
            // by number: 0 buses, 1 analog, 2 AES, 3 Dante, 4 USB.
            foreach (RoutingGroupViewModel vm in _viewModel.ToGroups) {
                TopRoutingGroupView trgv = new TopRoutingGroupView();
                vm.Index = viewIndex;
                vm.IsTop = true;
                trgv.ViewModel = vm;
                // The view listens to each group view model, for example for collapse changes.
                trgv.ViewModel.PropertyChanged += ViewModel_PropertyChanged;

                ToGroups.Children.Add (trgv);
                viewIndex++;
            }
            var elapsed1 = sw.Elapsed;

            viewIndex = 0;
            // FromGroups children are later addressed as 0 channels, 1 buses and 2 com returns, so
            // this order matters in the same way.
            foreach (RoutingGroupViewModel vm in _viewModel.FromGroups) {
                SideRoutingGroupView srgv = new SideRoutingGroupView();
                vm.Index = viewIndex;
                vm.IsTop = false;
                srgv.ViewModel = vm;
                srgv.ViewModel.PropertyChanged += ViewModel_PropertyChanged;

                FromGroups.Children.Add (srgv);
                viewIndex++;
            }
            var elapsed2 = sw.Elapsed - elapsed1;

            try {
                // groupX and groupY hold the absolute column and row where the current sub-grid
                // starts in the whole matrix. For example, with 16 bus columns before 8 analog
                // columns, analog cell x=3 gets ToX 19.
                int groupX = 0;
                int groupY = 0;
                foreach (RoutingGroupViewModel fromModel in ViewModel.FromGroups) {

                    // Columns restart for each source band, while groupY keeps growing across
                    // bands.
                    groupX = 0;
                    foreach (RoutingGroupViewModel toModel in ViewModel.ToGroups) {

                        // A pair with no matching grid is skipped, and groupX is not advanced by
                        // that destination group's count.
                        Grid g = GetRoutingSubGrid(fromModel, toModel);
                        
                        if (g != null) {
                            int rows = g.RowDefinitions.Count;
                            int columns = g.ColumnDefinitions.Count;

                            //  traverse each row in the current group sud grid
                            for (int y = 0; y < rows; y++) {

                                // Picks the children placed on row y; the query is evaluated
                                // lazily by the foreach below.
                                var rgElements = g.Children.Where(c => Grid.GetRow(c) == y);

                                //  Grid will create spots in the collection for the toggle squares and fill them as it gets them
                                //  need to make a list of toggle squares instead,
                                //  when all the values are populated then add them to the grid
                                //  if we don't it'll break
                                List<ToggleSquare> toggles = new List<ToggleSquare>();
                                // Only ToggleSquare children are collected, and the x-th one in
                                // this list is treated as column x, so the children's order within
                                // a row sets the column mapping.
                                foreach (View elem in rgElements) {
                                    if (elem is ToggleSquare) {
                                        toggles.Add(elem as ToggleSquare);
                                    }
                                }

                                // only toggleSquares on the row and columns in each definition are filled

                                if (y < fromModel.RoutingElements.Count) {
                                    //  make each row content visible
                                    g.RowDefinitions[y].Height = 41;
                                    // Rows past the source element count are set to height 0
                                    // below. For example, a 32-row grid with 8 channels shows rows
                                    // 0–7 at 41 and hides rows 8–31.
                                    var routingElement = fromModel.RoutingElements [y];

                                    //  ready to populate the grid now
                                    for (int x = 0; x < toggles.Count; x++) {
                                        // Columns past the destination element count get width 0.
                                        // Column widths are reassigned on every row pass with the
                                        // same result.
                                        if (x < toModel.RoutingElements.Count) {
                                            //  make each row content visible
                                            g.ColumnDefinitions[x].Width = 41;

                                            ToggleSquare cb = toggles [x];
                                            GetRoutingGroupInformation (x + groupX, y + groupY);
                                            
                                            // The square keeps both absolute coordinates (ToX,
                                            // FromY) and in-group ones (GroupToX, GroupFromY). For
                                            // example, row 2 of a bus band that follows 8 channels
                                            // gets FromY 10 and GroupFromY 2.
                                            RoutingSquareViewModel vm = new RoutingSquareViewModel (ViewModel) {
                                                Model = ViewModel.DeviceModel,
                                                ToX = x + groupX,
                                                FromY = y + groupY,
                                                GroupToX = x,
                                                GroupFromY = y,
                                                IsCollapsed = false,
                                                FromGroup = fromModel.RoutingGroup,
                                                ToGroup = toModel.RoutingGroup,
                                            };

                                            //  NOTE there are 9 different interactions that each routing Channels Buses "acts"
                                            cb.ViewModel = vm;
                                            // The initial value is looked up by group pair and
                                            // in-group indexes, and it is assigned before the
                                            // PropertyChanged subscription below, so this first
                                            // assignment does not reach ViewModel_PropertyChanged.
                                            vm.RoutingValue = GetRoutingValue (vm.FromGroup, vm.ToGroup, vm.GroupToX, vm.GroupFromY);
                                            cb.ViewModel.PropertyChanged += ViewModel_PropertyChanged;
                                            // All six routing events are wired on every square,
                                            // whatever its group pair.
                                            cb.ChannelToBusRoutingRequested += ToBusRoutingRequested;
                                            cb.ChannelToOutRoutingRequested += ChannelToOutRoutingRequested;
                                            cb.BusToOutRoutingRequested += BusToOutRoutingRequested;
                                            cb.BusToBusRoutingRequested += BusToBusRoutingRequested;
                                            cb.ComReturnToBusRoutingRequested += ComReturnToBusRoutingRequested;
                                            cb.ComReturnToOutRoutingRequested += ComReturnToOutRoutingRequested;
                                        } else {
                                            g.ColumnDefinitions [x].Width = 0;
                                        }
                                    }
                                } else {
                                    g.RowDefinitions [y].Height = 0;
                                }
                            }
                            groupX += toModel.RoutingElements.Count;
                        }
                    }
                    groupY += fromModel.RoutingElements.Count;
                }
            } catch (Exception) {
            }

            var elapsed3 = sw.Elapsed - elapsed1 - elapsed2;

            var elapsed4 = sw.Elapsed - elapsed1 - elapsed2 - elapsed3;
            sw.Stop();
            
            // Every group starts collapsed after the first build.
            foreach (RoutingGroupViewModel to in ViewModel.ToGroups) {
                to.IsCollapsed = true;
            }
            foreach (RoutingGroupViewModel from in ViewModel.FromGroups) {
                from.IsCollapsed = true;
            }

            // Cleared only after the build because ConfigureForDeviceModel returns early while
            // either flag says the build is unfinished. Any exception thrown while binding squares
            // is caught above, so these flags are still set and the view is still shown.
            _isRendered = true;
            _loading = false;

            // First sizing pass; it sets _configuredModel, which later status changes compare
            // against.
            ConfigureForDeviceModel(ViewModel.ConnectionStatus==MidiCommunicationStatus.Connected);

            // The routing UI is shown only after the grids have been sized.
            RoutingUI.IsVisible = true;

        }

        /// <summary>
        /// Maps a source-group and destination-group pair to one of 15 grids (3 sources × 5
        /// destinations). Any other combination returns null, which GenerateElements skips.
        /// </summary>
        private Grid GetRoutingSubGrid (RoutingGroupViewModel from, RoutingGroupViewModel to) {
            Grid rtnGrid = null;

            //  ANALOG OUT CHANNEL (AES)  BUS  (DANTE) (USB)
            //  from FromChannels
            if (from.RoutingGroup == RoutingGroups.Channel) {
                if (to.RoutingGroup == RoutingGroups.Bus) {
                    rtnGrid = ChannelsToBusesGrid;
                } else if (to.RoutingGroup == RoutingGroups.AnalogOut) {
                    rtnGrid = ChannelsToAnalogOutsGrid;
                } else if (to.RoutingGroup == RoutingGroups.AESOut) {
                    rtnGrid = ChannelsToAesOutsGrid;
                } else if (to.RoutingGroup == RoutingGroups.DanteOut) {
                    rtnGrid = ChannelsToDanteOutsGrid;
                } else if (to.RoutingGroup == RoutingGroups.USBOut) {
                    rtnGrid = ChannelsToUsbOutsGrid;
                }
            } else if (from.RoutingGroup == RoutingGroups.Bus) {
                //  from FromBuses
                if (to.RoutingGroup == RoutingGroups.Bus) {
                    rtnGrid = BusesToBusesGrid;
                } else if (to.RoutingGroup == RoutingGroups.AnalogOut) {
                    rtnGrid = BusesToAnalogOutsGrid;
                } else if (to.RoutingGroup == RoutingGroups.AESOut) {
                    rtnGrid = BusesToAesOutsGrid;
                } else if (to.RoutingGroup == RoutingGroups.DanteOut) {
                    rtnGrid = BusesToDanteOutsGrid;
                } else if (to.RoutingGroup == RoutingGroups.USBOut) {
                    rtnGrid = BusesToUsbOutsGrid;
                }
            } else if (from.RoutingGroup == RoutingGroups.ComReturn) {
                //  from FromReturns
                if (to.RoutingGroup == RoutingGroups.Bus) {
                    rtnGrid = ReturnsToBusesGrid;
                } else if (to.RoutingGroup == RoutingGroups.AnalogOut) {
                    rtnGrid = ReturnsToAnalogOutsGrid;
                } else if (to.RoutingGroup == RoutingGroups.AESOut) {
                    rtnGrid = ReturnsToAesOutsGrid;
                } else if (to.RoutingGroup == RoutingGroups.DanteOut) {
                    rtnGrid = ReturnsToDanteOutsGrid;
                } else if (to.RoutingGroup == RoutingGroups.USBOut) {
                    rtnGrid = ReturnsToUsbOutsGrid;
                }
            }
        
            return rtnGrid;
        }

        /// <summary>
        /// MidiBankHelper receives every status, including Connecting. Connecting and unlisted
        /// statuses return before any layout change. NotConnected and NoMidiConnections configure
        /// with connected false, which selects the Scorpio layout.
        /// </summary>
        public void OnConnectionStatusChanged (MidiCommunicationStatus status) {

            MidiBankHelper.UpdateConnectionStatus (status);

            switch (status) {
                case MidiCommunicationStatus.NotConnected:
                    break;
                case MidiCommunicationStatus.Connected:
                    break;
                case MidiCommunicationStatus.Connecting:
                    return;
                case MidiCommunicationStatus.NoMidiConnections:
                    break;
                default:
                    return;
            }
            
            ConfigureForDeviceModel (status==MidiCommunicationStatus.Connected);
        }

        private void DbgDumpRoutingGrid () {
        }

        /// <summary>
        /// When disconnected, the layout target is always ModelID.Scorpio; when connected, it is
        /// the device model. Repeated events for the same target return at the comparison below, so
        /// the row and column definitions are not rebuilt. For example, after connecting to _888,
        /// disconnecting and reconnecting, the view is reconfigured because _configuredModel became
        /// Scorpio in between.
        /// </summary>
        private void ConfigureForDeviceModel (bool connected) {
            
            // Also prevents sizing grids whose toggle squares have not yet been bound.
            if (!_isRendered || _loading) {
                return;
            }
            
            var saveConfigureTo = ModelID.Scorpio;
            if (connected) {
                saveConfigureTo = ViewModel.DeviceModel;
            }
            
            if (saveConfigureTo == _configuredModel) {
                return;
            }
            DateTime startTime = DateTime.Now;
            switch (saveConfigureTo) {
                // Only the 888 and the 833 are sized from the view model's counts. Every other
                // model gets the full layout.
                case ModelID._888:
                case ModelID._833:
                    ConfigureForNonScorpio();
                    break;
                default:
                    //  assume all others are scorpio
                    ConfigureForScorpio();
                    break;
            }
            // Recorded only after the configuration has been applied.
            _configuredModel = saveConfigureTo;
            var diffTime = DateTime.Now - startTime;
            DbgDumpRoutingGrid();
        }

        /// <summary>
        /// Replaces whole row and column definition collections rather than editing them, so
        /// heights set during GenerateElements are discarded. Visible rows and columns get
        /// SquareSize, hidden ones 0, and the last preservedRows rows always get 41. For example,
        /// 20 rows with maxRows 8 and preservedRows 2 give rows 0–7 visible, 8–17 hidden and 18–19
        /// at 41.
        /// </summary>
        private void ExpandCollapsGrids(Grid[] grids, int maxRows, int maxColumns, int preservedRows=0, bool collapseSecondRow=false) {
            foreach (var grid in grids) {
                // Grids with one row definition or none keep their rows; only their columns are
                // rebuilt.
                if (grid.RowDefinitions.Count > 1) {
                    RowDefinitionCollection newRowdDefs = new RowDefinitionCollection();
                    for (int x=0;x<grid.RowDefinitions.Count-preservedRows;x++) {
                        RowDefinition rwDef = new RowDefinition();
                        bool iscollapsed = x >= maxRows;
                        // With collapseSecondRow, row 1 is always hidden and later rows count one
                        // fewer. With maxRows 4, rows 0, 2, 3 and 4 stay visible, which still
                        // gives four visible rows.
                        if (collapseSecondRow) {
                            if (x == 1) {
                                iscollapsed = true;
                            } else {
                                iscollapsed = (x - 1) >= maxRows;
                            }
                        }
                        rwDef.Height = (iscollapsed)?0:SquareSize;
                        newRowdDefs.Add (rwDef);
                    }
                    // Preserved rows are appended after the sized rows, whatever maxRows is.
                    for (int x=preservedRows;x>0;x--) {
                        RowDefinition rwDef = new RowDefinition();
                        rwDef.Height = 41;
                        newRowdDefs.Add(rwDef);
                    }
                    grid.RowDefinitions = newRowdDefs;
                }

                // Columns at index maxColumns or higher get width 0.
                ColumnDefinitionCollection newColDefs = new ColumnDefinitionCollection();
                for (int x=0;x<grid.ColumnDefinitions.Count;x++) {
                    ColumnDefinition colDef = new ColumnDefinition();
                    colDef.Width = (x >= maxColumns) ? 0 : SquareSize;
                    newColDefs.Add (colDef);
                }
                grid.ColumnDefinitions = newColDefs;
            }
        }
        /// <summary>
        /// Undoes what ConfigureForNonScorpio hides. It shows the Dante grids, every destination
        /// group (including a hidden Dante group) and every header element, then sizes all 45 grids
        /// with 32 as both limits, no preserved rows and no second-row collapse.
        /// </summary>
        private void ConfigureForScorpio() {

            HideShowDanteGrids(true);
            foreach (View group in ToGroups.Children) {
                group.IsVisible = true;
                // The source groups themselves are not made visible here, only their elements.
                foreach (View child in ((group as TopRoutingGroupView).ElementsStack as Layout<View>).Children) {
                    child.IsVisible = true;
                }
            }
            foreach (View group in FromGroups.Children) {
                foreach (View child in ((group as SideRoutingGroupView).ElementsStack as Layout<View>).Children) {
                    child.IsVisible = true;
                }
            }
            ExpandCollapsGrids(new Grid[] {
                ChannelsToBusesGrid, ChannelsToBusesSummaryGridHorz, ChannelsToBusesSummaryGridVert,
                ChannelsToAnalogOutsGrid, ChannelsToAnalogOutsSummaryGridHorz, ChannelsToAnalogOutsSummaryGridVert,
                BusesToBusesGrid, BusesToBusesSummaryGridHorz, BusesToBusesSummaryGridVert,
                BusesToAnalogOutsGrid, BusesToAnalogOutsSummaryGridHorz, BusesToAnalogOutsSummaryGridVert,
                ReturnsToBusesGrid, ReturnsToBusesSummaryGridHorz, ReturnsToBusesSummaryGridVert,
                ReturnsToAnalogOutsGrid, ReturnsToAnalogOutsSummaryGridHorz, ReturnsToAnalogOutsSummaryGridVert,
                ChannelsToAesOutsGrid, ChannelsToAesOutsSummaryGridHorz, ChannelsToAesOutsSummaryGridVert,
                BusesToAesOutsGrid, BusesToAesOutsSummaryGridHorz, BusesToAesOutsSummaryGridVert,
                ReturnsToAesOutsGrid, ReturnsToAesOutsSummaryGridHorz, ReturnsToAesOutsSummaryGridVert,
                ChannelsToDanteOutsGrid, ChannelsToDanteOutsSummaryGridHorz, ChannelsToDanteOutsSummaryGridVert,
                BusesToDanteOutsGrid, BusesToDanteOutsSummaryGridHorz, BusesToDanteOutsSummaryGridVert,
                ReturnsToDanteOutsGrid, ReturnsToDanteOutsSummaryGridHorz, ReturnsToDanteOutsSummaryGridVert,
                ChannelsToUsbOutsGrid, ChannelsToUsbOutsSummaryGridHorz, ChannelsToUsbOutsSummaryGridVert,
                BusesToUsbOutsGrid, BusesToUsbOutsSummaryGridHorz, BusesToUsbOutsSummaryGridVert,
                ReturnsToUsbOutsGrid, ReturnsToUsbOutsSummaryGridHorz, ReturnsToUsbOutsSummaryGridVert,
            }, 32, 32, 0, false);
            // The com return labels are rebuilt for the Scorpio layout.
            UpdateComReturnNames(ModelID.Scorpio);
        }

        /// <summary>
        /// Shows only as many header elements and grid cells as the view model's counts allow. The
        /// USB count comes from BusesViewModel.MaxUSBOutputs, not from the device view model. The
        /// child indexes used here depend on the order in which GenerateElements added the groups.
        /// </summary>
        private void ConfigureForNonScorpio() {

            int maxChannels = (int)ViewModel.ChannelCount;
            int maxBuses = (int)ViewModel.BusCount;
            int maxComReturns = (int)ViewModel.ComReturnCount;
            int maxAnalogs = (int)ViewModel.AnalogCount;
            int maxAesOuts = (int)ViewModel.AesOutsCount;
            int maxDantes = (int)ViewModel.DanteCount;
            int maxUsbs = (int)BusesViewModel.MaxUSBOutputs;
            
            StackLayout stacklay = (FromGroups.Children[0] as SideRoutingGroupView).ElementsStack;
            int x;
            for (x=0;x<stacklay.Children.Count;x++) {
                stacklay.Children [x].IsVisible = x < maxChannels;
            }

            stacklay = (FromGroups.Children[1] as SideRoutingGroupView).ElementsStack;
            // The last HpBusCount bus headers are left as they are; the bus-source grids below
            // keep the same number of trailing rows at 41.
            for (x=0;x<stacklay.Children.Count - _viewModel.HpBusCount;x++) {
                stacklay.Children [x].IsVisible = x < maxBuses;
            }

            stacklay = (FromGroups.Children[2] as SideRoutingGroupView).ElementsStack;
            // Element 1 is always hidden, and cnt counts only the visible elements. With
            // maxComReturns 3, elements 0, 2 and 3 show, while 1 and 4 onward are hidden, which
            // matches collapseSecondRow for the com return grids.
            int cnt = 0;
            for (x=0;x<stacklay.Children.Count;x++) {
                bool visible = x != 1 && cnt < maxComReturns;
                stacklay.Children [x].IsVisible = visible;
                if (visible) {
                    cnt++;
                }
            }

            stacklay = (ToGroups.Children[0] as TopRoutingGroupView).ElementsStack;
            for (x=0;x<stacklay.Children.Count;x++) {
                stacklay.Children [x].IsVisible = x < maxBuses;
            }

            stacklay = (ToGroups.Children[1] as TopRoutingGroupView).ElementsStack;
            for (x=0;x<stacklay.Children.Count;x++) {
                stacklay.Children [x].IsVisible = x < maxAnalogs;
            }

            stacklay = (ToGroups.Children[2] as TopRoutingGroupView).ElementsStack;
            for (x=0;x<stacklay.Children.Count;x++) {
                stacklay.Children [x].IsVisible = x < maxAesOuts;
            }

            // With no Dante outputs, the whole Dante header group is hidden instead of its
            // individual elements.
            TopRoutingGroupView toDanteGroup = ToGroups.Children[3] as TopRoutingGroupView;
            if (maxDantes == 0) {
                toDanteGroup.IsVisible = false;
            } else {
                toDanteGroup.IsVisible = true;
                stacklay = toDanteGroup.ElementsStack;
                for (x=0;x<stacklay.Children.Count;x++) {
                    stacklay.Children [x].IsVisible = x < maxDantes;
                }
            }


            stacklay = (ToGroups.Children[4] as TopRoutingGroupView).ElementsStack;
            for (x=0;x<stacklay.Children.Count;x++) {
                stacklay.Children [x].IsVisible = x < maxUsbs;
            }

            // Each set of main, horizontal-summary and vertical-summary grids is sized with rows
            // from the source count and columns from the destination count.
            var grids = new Grid[] {
                ChannelsToBusesGrid, ChannelsToBusesSummaryGridHorz, ChannelsToBusesSummaryGridVert
            };
            ExpandCollapsGrids(grids, maxChannels, maxBuses, 0, false);
            grids = new Grid[] {
                ChannelsToAnalogOutsGrid, ChannelsToAnalogOutsSummaryGridHorz, ChannelsToAnalogOutsSummaryGridVert
            };
            ExpandCollapsGrids(grids, maxChannels, maxAnalogs, 0, false);
            grids = new Grid[] {
                ChannelsToAesOutsGrid, ChannelsToAesOutsSummaryGridHorz, ChannelsToAesOutsSummaryGridVert
            };
            ExpandCollapsGrids(grids, maxChannels, maxAesOuts, 0, false);
            grids = new Grid[] {
                ChannelsToUsbOutsGrid, ChannelsToUsbOutsSummaryGridHorz, ChannelsToUsbOutsSummaryGridVert
            };
            ExpandCollapsGrids(grids, maxChannels, maxUsbs, 0, false);


            grids = new Grid[] {
                BusesToBusesGrid, BusesToBusesSummaryGridHorz, BusesToBusesSummaryGridVert
            };
            // Bus-source grids keep HpBusCount trailing rows, matching the bus header elements
            // that were left untouched above.
            ExpandCollapsGrids(grids, maxBuses, maxBuses, _viewModel.HpBusCount, false);
            grids = new Grid[] {
                BusesToAnalogOutsGrid, BusesToAnalogOutsSummaryGridHorz, BusesToAnalogOutsSummaryGridVert
            };
            ExpandCollapsGrids(grids, maxBuses, maxAnalogs, _viewModel.HpBusCount, false);
            grids = new Grid[] {
                BusesToAesOutsGrid, BusesToAesOutsSummaryGridHorz, BusesToAesOutsSummaryGridVert
            };
            ExpandCollapsGrids(grids, maxBuses, maxAesOuts, _viewModel.HpBusCount, false);
            grids = new Grid[] {
                BusesToUsbOutsGrid, BusesToUsbOutsSummaryGridHorz, BusesToUsbOutsSummaryGridVert
            };
            ExpandCollapsGrids(grids, maxBuses, maxUsbs, _viewModel.HpBusCount, false);


            grids = new Grid[] {
                ReturnsToBusesGrid, ReturnsToBusesSummaryGridHorz, ReturnsToBusesSummaryGridVert
            };
            // Com return grids hide row 1, matching the header loop that skips element 1.
            ExpandCollapsGrids(grids, maxComReturns, maxBuses, 0, true);
            grids = new Grid[] {
                ReturnsToAnalogOutsGrid, ReturnsToAnalogOutsSummaryGridHorz, ReturnsToAnalogOutsSummaryGridVert
            };
            ExpandCollapsGrids(grids, maxComReturns, maxAnalogs, 0, true);
            grids = new Grid[] {
                ReturnsToAesOutsGrid, ReturnsToAesOutsSummaryGridHorz, ReturnsToAesOutsSummaryGridVert
            };
            ExpandCollapsGrids(grids, maxComReturns, maxAesOuts, 0, true);
            grids = new Grid[] {
                ReturnsToUsbOutsGrid, ReturnsToUsbOutsSummaryGridHorz, ReturnsToUsbOutsSummaryGridVert
            };
            ExpandCollapsGrids(grids, maxComReturns, maxUsbs, 0, true);



            // With no Dante outputs, the Dante grids are hidden and not resized.
            if (maxDantes == 0) {
                HideShowDanteGrids(false);
            } else {
                HideShowDanteGrids(true);
                
                grids = new Grid[] {
                    ChannelsToDanteOutsGrid, ChannelsToDanteOutsSummaryGridHorz, ChannelsToDanteOutsSummaryGridVert
                };
                ExpandCollapsGrids(grids, maxChannels, maxDantes, 0, false);
                grids = new Grid[] {
                    BusesToDanteOutsGrid, BusesToDanteOutsSummaryGridHorz, BusesToDanteOutsSummaryGridVert
                };
                ExpandCollapsGrids(grids, maxBuses, maxDantes, _viewModel.HpBusCount, false);
                grids = new Grid[] {
                    ReturnsToDanteOutsGrid, ReturnsToDanteOutsSummaryGridHorz, ReturnsToDanteOutsSummaryGridVert
                };
                ExpandCollapsGrids(grids, maxComReturns, maxDantes, 0, true);
            }
            
            
            // Labels follow the connected device model rather than the Scorpio default.
            UpdateComReturnNames(_viewModel.DeviceModel);
        }

        /// <summary>
        /// For each source group, at most one of four Dante grids is shown, chosen from the
        /// collapse states: the full grid when both sides are expanded, Horz when only the source
        /// is collapsed, Vert when only the Dante outputs are collapsed, and BothCollapsed when
        /// both are. With show false, all four are hidden. Visibility reflects the collapse state
        /// at the time of the call.
        /// </summary>
        private void HideShowDanteGrids (bool show) {
            ChannelsToDanteOutsGrid.IsVisible                   = show && !ViewModel.FromChannels.IsCollapsed && !ViewModel.ToDanteOutputs.IsCollapsed;
            ChannelsToDanteOutsSummaryGridHorz.IsVisible        = show && ViewModel.FromChannels.IsCollapsed && !ViewModel.ToDanteOutputs.IsCollapsed;
            ChannelsToDanteOutsSummaryGridVert.IsVisible        = show && !ViewModel.FromChannels.IsCollapsed && ViewModel.ToDanteOutputs.IsCollapsed;
            ChannelsToDanteOutsBothCollapsedSummaryGrid.IsVisible= show && ViewModel.FromChannels.IsCollapsed && ViewModel.ToDanteOutputs.IsCollapsed;

            BusesToDanteOutsGrid.IsVisible                      = show && !ViewModel.FromBuses.IsCollapsed && !ViewModel.ToDanteOutputs.IsCollapsed;
            BusesToDanteOutsSummaryGridHorz.IsVisible           = show && ViewModel.FromBuses.IsCollapsed && !ViewModel.ToDanteOutputs.IsCollapsed;
            BusesToDanteOutsSummaryGridVert.IsVisible           = show && !ViewModel.FromBuses.IsCollapsed && ViewModel.ToDanteOutputs.IsCollapsed;
            BusesToDanteOutsBothCollapsedSummaryGrid.IsVisible  = show && ViewModel.FromBuses.IsCollapsed && ViewModel.ToDanteOutputs.IsCollapsed;

            ReturnsToDanteOutsGrid.IsVisible                    = show && !ViewModel.FromComReturns.IsCollapsed && !ViewModel.ToDanteOutputs.IsCollapsed;
            ReturnsToDanteOutsSummaryGridHorz.IsVisible         = show && ViewModel.FromComReturns.IsCollapsed && !ViewModel.ToDanteOutputs.IsCollapsed;
            ReturnsToDanteOutsSummaryGridVert.IsVisible         = show && !ViewModel.FromComReturns.IsCollapsed && ViewModel.ToDanteOutputs.IsCollapsed;
            ReturnsToDanteOutsBothCollapsedSummaryGrid.IsVisible= show && ViewModel.FromComReturns.IsCollapsed && ViewModel.ToDanteOutputs.IsCollapsed;
        }

        /// <summary>
        /// Each element's signal byte value minus 58 is cast to a ComReturn, and BusNameHelper
        /// returns the name for that return and model. For example, a byte value of 60 gives
        /// ComReturn value 2.
        /// </summary>
        private void UpdateComReturnNames(ModelID model) {
            foreach (var elem in _viewModel.FromComReturns.RoutingElements) {
                var nuName = BusNameHelper.GetComReturnName((MidiTelneMex.ComReturn)((byte)elem.Signal - 58), model);
                elem.Name = nuName;
            }
        }
    }
}
