/*
 * A XAML content view for one routing element whose ViewModel setter also sets its binding
 * context, and which asks that view model to show settings when tapped.
 */
using System;
using SuperWingman.ViewModels.Routing;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.Routing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SideRoutingElement : ContentView
    {
        private RoutingElementViewModel _viewModel;

        public SideRoutingElement()
        {
            InitializeComponent();
        }
        public RoutingElementViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                _viewModel = value;
                // Bindings follow this assignment, so setting BindingContext directly would leave
                // ViewModel out of step.
                BindingContext = _viewModel;
            }
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // A tap before ViewModel is assigned does nothing.
            ViewModel?.ShowSettings();
        }
    }
}
