/*
 * Loads its layout from XAML; its button handler closes the topmost modal page through the view's
 * navigation.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.ReportsView
{
    public partial class BusyModal : ContentView
    {
        public BusyModal()
        {
            InitializeComponent();
        }

        async void OnDismissButtonClicked(object sender, EventArgs args)
        {
            // Awaited inside async void, so a failed pop cannot be caught by whoever raised the
            // click.
            await Navigation.PopModalAsync();
        }
    }
}
