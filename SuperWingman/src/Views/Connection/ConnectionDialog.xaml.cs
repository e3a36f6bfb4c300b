/*
 * Shows a list of MIDI devices and passes the user's identify, connect, USB and cancel actions to
 * the view model through events. The constructor hooks view-model events to this view's handlers
 * and hooks view-model methods to this view's events. Identify and connect clicks remember the
 * pressed button, raise an event with the row's device, lock the list and turn the button orange.
 * The list and that button unlock only when the view model raises Enablelist. A searching
 * indicator shows while a scan runs and no devices are listed.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Specialized;
using SuperWingman.ViewModels;
using SuperWingman.MidiCommunication;
using System.Runtime.CompilerServices;

namespace SuperWingman.Views.Connection
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionDialog : ContentView
    {
        private readonly ConnectionDialogViewModel _ViewModel;

        /// <summary>
        /// The button last pressed for identify or connect, which OnEnableList restores to its idle
        /// look; it stays null until one of those clicks.
        /// </summary>
        Button thisButton;

        public ConnectionDialog(ConnectionDialogViewModel vm)
        {
            InitializeComponent();
            _ViewModel = vm;

            _ViewModel.ConnectionStatusChanged += OnConnectionStatusChanged;
            _ViewModel.Enablelist += OnEnableList;
            _ViewModel.AvailableMidiDevices.CollectionChanged += AvailableMidiDevices_CollectionChanged;

            DeviceListCancel += _ViewModel.OnDeviceListCancel; //setting button to cancel connection
            MidiDeviceList.ItemSelected += MidiDeviceList_ItemSelected;

            MidiDeviceSelected += _ViewModel.OnMidiDeviceSelected; //user selecting device to connect
            IdentifyDevice += _ViewModel.OnIdentifyDevice;
            USBPressed += _ViewModel.OnConnectUSB;

            // Refreshing unlocks the list first, so the rebuilt rows can be used even if a request
            // left it locked.
            MidiDeviceList.RefreshCommand = new Command(() =>
            {
                MidiDeviceList.IsEnabled = true;                
                _ViewModel.RefreshList();
            });

            // Set once here; after this only changes to the device collection update the
            // indicator.
            Searching.IsVisible = _ViewModel.IsBluetoothScanning;

            BindingContext = _ViewModel;
        }

        private void AvailableMidiDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // For example, a scan with 0 devices shows the indicator, and adding the first device
            // hides it.
            if (_ViewModel.IsBluetoothScanning && _ViewModel.AvailableMidiDevices.Count == 0)
            {
                Searching.IsVisible = true;
            }
            else
            {
                Searching.IsVisible = false;
            }
        }

        void OnConnectionStatusChanged(object sender, EventArgs e)
        {

        }

        private void OnEnableList(object sender, EventArgs eventArgs)
        {
            // The UI changes are queued onto the main thread, so the view model can raise
            // Enablelist from any thread.
            Device.BeginInvokeOnMainThread(() => {
                MidiDeviceList.IsEnabled = true;
                if (thisButton != null)
                {
                    // LightGray replaces the Orange set on click, marking the request as finished.
                    thisButton.BackgroundColor = Color.LightGray;
                    thisButton.IsEnabled = true;
                }                
            });
        }

        public event EventHandler MidiDeviceSelected;
        private void MidiDeviceList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
        }

        internal void PrepareToShowList()
        {
            MidiDeviceList.SelectedItem = -1;
            MidiDeviceList.IsEnabled = true;
        }

        private event EventHandler IdentifyDevice;
        void OnIdentifyClicked(object sender, EventArgs args)
        {            
            // A locked list means a request is still pending, so extra clicks are ignored and
            // thisButton keeps pointing at one button.
            if (MidiDeviceList.IsEnabled == false)
            {
                return;
            }

            if (sender is Button)
            {
                thisButton = (Button)sender;

                // The row's device comes from the button's CommandParameter and is passed as the
                // event sender. It is null if the parameter is not an EightSeriesMidiDeviceInfo.
                EightSeriesMidiDeviceInfo d = thisButton.CommandParameter as EightSeriesMidiDeviceInfo;                
                IdentifyDevice(d, args);

                MidiDeviceList.IsEnabled = false;
                thisButton.BackgroundColor = Color.Orange;                
            }
        }

        void OnBluetoothClicked(object sender, EventArgs args)
        {
            if (MidiDeviceList.IsEnabled == false)
            {
                return;
            }

            if (sender is Button)
            {
                thisButton = (Button)sender;

                EightSeriesMidiDeviceInfo d = thisButton.CommandParameter as EightSeriesMidiDeviceInfo;
                // As with identify, the device is passed as the sender to the view model's
                // OnMidiDeviceSelected.
                MidiDeviceSelected(d, args);

                MidiDeviceList.IsEnabled = false;


                thisButton.BackgroundColor = Color.Orange;
                thisButton.Text = "Connecting...";
                thisButton.TextColor = Color.White;
            }
        }
        
        private event EventHandler USBPressed;
        void OnUSBPressed(object sender, EventArgs args)
        {
            // Unlike identify and connect, this does not check whether the list is locked, and it
            // passes this view as the sender.
            USBPressed.Invoke(this, args);
        }

        public event EventHandler DeviceListCancel;
        void OnCancelPressed(object sender, EventArgs args)
        {                        
            DeviceListCancel(this, args);
        }
    }
}
