using Xamarin.Forms;

using SuperWingman.Models.Connection;
using SuperWingman.ViewModels;
using SuperWingman.ViewModels.Routing;

namespace SuperWingman.Views.Routing
{
    public partial class RoutingView : ContentView
    {
        private readonly RoutingViewModel _viewModel;
        private readonly BusesViewModel _busesViewModel;

        public RoutingViewModel ViewModel => _viewModel;

        /// <summary>
        /// GenerateElements is under way, or has finished and built the matrix.
        /// </summary>
        private bool _loading = false;
        private bool _isRendered = false;
        /// <summary>
        /// The model the grids are sized for; Unknown until ConfigureForDeviceModel first runs.
        /// </summary>
        private ModelID _configuredModel = ModelID.Unknown;

        /// <summary>
        /// Width and height of a shown matrix cell, the same 41 GenerateElements uses.
        /// </summary>
        private const int SquareSize = 41;
        /// <summary>
        /// When false, expanding a group collapses the other groups on the same axis. The user sets
        /// it on the view model (transport bar toggle, preferences).
        /// </summary>
        private bool AllowMultipleGroupsExpanded => _viewModel.AllowMultipleGroupsExpanded;

        /// <summary>
        /// Results of GetRoutingGroupInformation: the groups of a matrix cell and its position in
        /// them.
        /// </summary>
        private RoutingGroups fromGroup;
        private RoutingGroups toGroup;
        private int xToGroup;
        private int yFromGroup;

        /// <summary>
        /// The four overlapping grids of one source/destination block, and whether the other group
        /// of the block is collapsed.
        /// </summary>
        private class AffectedGrids
        {
            public bool GroupIsCollapsed;
            public Grid Grid;
            public Grid HorzSummary;
            public Grid VertSummary;
            public Grid BothCollapsedSummary;
        }

        public RoutingView(RoutingViewModel viewModel, BusesViewModel busesViewModel, ChannelsViewModel channelsViewModel)
        {
            InitializeComponent();

            _viewModel = viewModel;
            _busesViewModel = busesViewModel;

            _busesViewModel.IsoToBusRoutingChange += IsoRoutingChanged;
            _busesViewModel.IsoToAnalogOutputRoutingChange += IsoToAnalogOutputRoutingChanged;
            _busesViewModel.BusToBusRoutingChange += BusToBusRoutingChanged;
            _busesViewModel.BusToAnalogOutputRoutingChange += BusToAnalogOutputRoutingChanged;
            _busesViewModel.ComReturnToBusRoutingChange += ComReturnToBusRoutingChanged;
            _busesViewModel.ComReturnToAnalogOutputRoutingChange += ComReturnToAnalogOutputRoutingChanged;
            _busesViewModel.BusToDigitalOutputRoutingChange += BusToDigitalOutputRoutingChange;
            _busesViewModel.IsoToDigitalOutputRoutingChange += IsoToDigitalOutputRoutingChange;

            // GenerateElements and the routing handlers only look up the squares already in the
            // full grids, so every cell gets one here: rows are the sources (32 channels, 12 buses
            // and 2 headphone buses, 8 com/returns), columns the destinations (12 buses, 12 analog
            // outs and the AES, Dante and USB outs), as RoutingViewModel.GenerateMatrix lays them
            // out. Each row's squares are added in column order.
            int aes = (int)BusesViewModel.MaxAESOutputs, dante = (int)BusesViewModel.MaxDanteOutputs, usb = (int)BusesViewModel.MaxUSBOutputs;
            var blocks = new (Grid, Grid, Grid, Grid, int, int)[]
            {
                (ChannelsToBusesGrid, ChannelsToBusesSummaryGridHorz, ChannelsToBusesSummaryGridVert, ChannelsToBusesBothCollapsedSummaryGrid, 32, 12),
                (ChannelsToAnalogOutsGrid, ChannelsToAnalogOutsSummaryGridHorz, ChannelsToAnalogOutsSummaryGridVert, ChannelsToAnalogOutsBothCollapsedSummaryGrid, 32, 12),
                (ChannelsToAesOutsGrid, ChannelsToAesOutsSummaryGridHorz, ChannelsToAesOutsSummaryGridVert, ChannelsToAesOutsBothCollapsedSummaryGrid, 32, aes),
                (ChannelsToDanteOutsGrid, ChannelsToDanteOutsSummaryGridHorz, ChannelsToDanteOutsSummaryGridVert, ChannelsToDanteOutsBothCollapsedSummaryGrid, 32, dante),
                (ChannelsToUsbOutsGrid, ChannelsToUsbOutsSummaryGridHorz, ChannelsToUsbOutsSummaryGridVert, ChannelsToUsbOutsBothCollapsedSummaryGrid, 32, usb),
                (BusesToBusesGrid, BusesToBusesSummaryGridHorz, BusesToBusesSummaryGridVert, BusesToBusesBothCollapsedSummaryGrid, 14, 12),
                (BusesToAnalogOutsGrid, BusesToAnalogOutsSummaryGridHorz, BusesToAnalogOutsSummaryGridVert, BusesToAnalogOutsBothCollapsedSummaryGrid, 14, 12),
                (BusesToAesOutsGrid, BusesToAesOutsSummaryGridHorz, BusesToAesOutsSummaryGridVert, BusesToAesOutsBothCollapsedSummaryGrid, 14, aes),
                (BusesToDanteOutsGrid, BusesToDanteOutsSummaryGridHorz, BusesToDanteOutsSummaryGridVert, BusesToDanteOutsBothCollapsedSummaryGrid, 14, dante),
                (BusesToUsbOutsGrid, BusesToUsbOutsSummaryGridHorz, BusesToUsbOutsSummaryGridVert, BusesToUsbOutsBothCollapsedSummaryGrid, 14, usb),
                (ReturnsToBusesGrid, ReturnsToBusesSummaryGridHorz, ReturnsToBusesSummaryGridVert, ReturnsToBusesBothCollapsedSummaryGrid, 8, 12),
                (ReturnsToAnalogOutsGrid, ReturnsToAnalogOutsSummaryGridHorz, ReturnsToAnalogOutsSummaryGridVert, ReturnsToAnalogOutsBothCollapsedSummaryGrid, 8, 12),
                (ReturnsToAesOutsGrid, ReturnsToAesOutsSummaryGridHorz, ReturnsToAesOutsSummaryGridVert, ReturnsToAesOutsBothCollapsedSummaryGrid, 8, aes),
                (ReturnsToDanteOutsGrid, ReturnsToDanteOutsSummaryGridHorz, ReturnsToDanteOutsSummaryGridVert, ReturnsToDanteOutsBothCollapsedSummaryGrid, 8, dante),
                (ReturnsToUsbOutsGrid, ReturnsToUsbOutsSummaryGridHorz, ReturnsToUsbOutsSummaryGridVert, ReturnsToUsbOutsBothCollapsedSummaryGrid, 8, usb),
            };
            foreach (var (grid, horz, vert, both, rows, columns) in blocks)
            {
                Fill(grid, rows, columns, false);
                // The summaries stand for a collapsed group: one row (Horz), one column (Vert) or
                // one cell (both collapsed). Their squares hold the collapsed group's place, so the
                // blocks stay in line with the group headers.
                Fill(horz, 1, columns, true);
                Fill(vert, rows, 1, true);
                Fill(both, 1, 1, true);
            }
        }

        private static void Fill(Grid grid, int rows, int columns, bool summary)
        {
            for (int y = 0; y < rows; y++)
                grid.RowDefinitions.Add(new RowDefinition { Height = SquareSize });
            for (int x = 0; x < columns; x++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = SquareSize });
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    var square = new ToggleSquare { IsSummary = summary };
                    Grid.SetRow(square, y);
                    Grid.SetColumn(square, x);
                    grid.Children.Add(square);
                }
            }
        }
    }
}
