/*
 * Shows a routing group's view model as a header stack with one TopRoutingElement per routing
 * element, plus a button that toggles the group's collapsed state. Assigning ViewModel moves the
 * PropertyChanged subscription to the new model, sets the binding context and rebuilds the
 * children. Collapse changes come back through that subscription and update the button text.
 */
namespace SuperWingman.Views.Routing {
    using System;
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class TopRoutingGroupView : global::Xamarin.Forms.ContentView {
        
        /// <summary>
        /// Kept so the previous model's handler can be detached before a new model is assigned.
        /// </summary>
        private global::SuperWingman.ViewModels.Routing.RoutingGroupViewModel _viewModel;
        
        public TopRoutingGroupView() {
            this.InitializeComponent();
        }

        public global::Xamarin.Forms.StackLayout ElementsStack
        {
            get { return ElementListHeader; }
        }


        public global::SuperWingman.ViewModels.Routing.RoutingGroupViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Detaching first stops a replaced model from still changing this view's button.
                if (_viewModel != null)
                    _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                
                _viewModel = value;
                BindingContext = _viewModel;

                if (_viewModel != null)
                    _viewModel.PropertyChanged += ViewModel_PropertyChanged;

                // Runs on every assignment, including null, which just leaves the stack empty.
                GenerateElements();
            }
        }



        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var propertyName = e.PropertyName;

            // Only the collapsed property is handled; when collapsed, the button shows "+".
            if (propertyName == ViewModels.Routing.RoutingGroupViewModel.IsCollapsedProperty.PropertyName)
            {
                ToggleButton.Text = _viewModel.IsCollapsed ? "+" : "-";
            }
        }

        private void GenerateElements()
        {
            ElementListHeader.Children.Clear();

            if (_viewModel == null)
                return;

            foreach (var routingElement in _viewModel.RoutingElements)
            {
                var element = new TopRoutingElement();
                element.ViewModel = routingElement;
                ElementListHeader.Children.Add(element);
            }
        }

        /// <summary>
        /// Only flips the model's flag; the button text then follows through
        /// ViewModel_PropertyChanged.
        /// </summary>
        private void Button_Pressed(object sender, EventArgs e)
        {
            _viewModel.IsCollapsed = !_viewModel.IsCollapsed;
        }
    }
}
