/*
 * Displays one routing group: assigning a view model rebinds the view, moves the property-change
 * subscription from the old model to the new one, and rebuilds the stack with one
 * SideRoutingElement per routing element. The toggle button flips the model's collapsed flag, and
 * the resulting property change updates the button's text.
 */
using System;
using System.ComponentModel;
using SuperWingman.ViewModels.Routing;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.Routing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SideRoutingGroupView : ContentView
    {
        public SideRoutingGroupView()
        {
            InitializeComponent();
        }


        private RoutingGroupViewModel _viewModel;
        public StackLayout ElementsStack => ElementListHeader;
        public RoutingGroupViewModel ViewModel
        {
            get => _viewModel; set
            {
                // Unsubscribing first keeps a replaced view model from still updating this view's
                // toggle button.
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                }

                _viewModel = value;
                BindingContext = _viewModel;

                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged += ViewModel_PropertyChanged;
                }

                // Route tiles from a previous view model are removed before the new routes are added.
                GenerateElements();
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == RoutingGroupViewModel.IsCollapsedProperty.PropertyName)
            {
                // Shows "+" while collapsed and "-" while expanded.
                ToggleButton.Text = _viewModel.IsCollapsed ? "+" : "-";
            }
        }

        private void GenerateElements()
        {
            // Clearing before the null check means a null view model leaves an empty stack.
            ElementListHeader.Children.Clear();

            if (_viewModel == null)
                return;

            foreach(RoutingElementViewModel element in _viewModel.RoutingElements)
            {
                SideRoutingElement element1 = new SideRoutingElement();
                element1.ViewModel = element;
                ElementListHeader.Children.Add(element1);
            }
        }

        public event EventHandler<ShowSettingsFromRoutingArg> ShowSettings;
        private void OnSettingsShow(object sender, ShowSettingsFromRoutingArg e)
        {
            // Re-raises the settings request with this group view as the sender.
            ShowSettings?.Invoke(this, e);
        }

        private void ToggleButton_Pressed(object sender, EventArgs e)
        {
            // Requires a view model to be set; the button text changes through the PropertyChanged
            // handler, not here.
            _viewModel.IsCollapsed = !_viewModel.IsCollapsed;
        }
    }
}
