/*
 * A content view shows two battery images, both starting on empty-battery art, and uses its
 * assigned view model as the binding context.
 */
using System.Runtime.CompilerServices;
using SuperWingman.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Converter;

namespace SuperWingman.Views.Power
{
    public partial class PowerIndicator : ContentView
    {
        private PowerViewModel _viewModel;

        public PowerIndicator()
        {
            InitializeComponent();

            // InitializeComponent must run first, or these named images would not exist yet.
            BatteryIndicator.Source = Graphics.Art.BatteryEmptyOff;
            BatteryIndicatorRed.Source = Graphics.Art.BatteryEmptyRed;
        }

        public PowerViewModel ViewModel
        {
            get{ return _viewModel; }
            set
            {
                _viewModel = value;
                // Assigning null also clears the binding context.
                this.BindingContext = _viewModel;
            }
        }
    }
}
