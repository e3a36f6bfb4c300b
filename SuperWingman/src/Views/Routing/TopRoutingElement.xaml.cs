/*
 * Code-behind for a tappable view whose bindings follow an assigned routing view model, and whose
 * tap asks that model to show settings.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SuperWingman.ViewModels.Routing;

namespace SuperWingman.Views.Routing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TopRoutingElement : ContentView
    {
        private RoutingElementViewModel _viewModel;
        public RoutingElementViewModel ViewModel
        {
            get { return _viewModel; }
            set
            {
                _viewModel = value;
                // Assigning here keeps the XAML bindings on the current model, and null clears
                // them.
                BindingContext = _viewModel;
            }
        }

        public TopRoutingElement()
        {
            InitializeComponent();
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Taps before any view model is assigned are ignored.
            if (ViewModel != null)
            {
                ViewModel.ShowSettings();
            }
        }
    }
}
