/*
 * Relays connection-dialog traffic between the view and an IConnectionModel and holds no state of
 * its own. Model events for showing, hiding and enabling the device list and for status changes
 * are re-raised as public events, with this view model as sender. Calls from the view go through
 * the internal On* methods into private events that the constructor wired to model handlers, so
 * the model does the work. The device list, connection status and Bluetooth scanning state are
 * read straight from the model on every get.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using SuperWingman.Models.Connection;
using SuperWingman.MidiCommunication;

namespace SuperWingman.ViewModels
{
    public class ConnectionDialogViewModel : BindableObject
    {
        private readonly IConnectionModel _Model;

        public ObservableCollection<EightSeriesMidiDeviceInfo> AvailableMidiDevices { get => _Model.MidiDevices; }

        /// <summary>
        /// Every subscription in both directions is made here, and none is removed anywhere in this
        /// class.
        /// </summary>
        public ConnectionDialogViewModel(IConnectionModel model)
        {
            _Model = model;
            _Model.ShowDeviceList += OnShowDeviceList;
            _Model.HideDeviceList += OnHideDeviceList;
            _Model.ConnectionStatusChanged += OnConnectionStatusChanged;
            _Model.EnableList += OnEnableList;
            DeviceListCancel += _Model.OnDeviceListcanel;
            ConnectToUSB += _Model.OnConnectUSB;
            MidiDeviceSelected += _Model.OnMidiDeviceSelected;
            IdentifyDevice += _Model.OnIdentifyDevice;
        }

        private event EventHandler DeviceListCancel;
        internal void OnDeviceListCancel(object sender, EventArgs e)
        {
            DeviceListCancel(this, e);
        }

        public ConnectionStatus MidiConnectionStatus { get => _Model.ConnectionStatus; }

        public event EventHandler ConnectionStatusChanged;
        public bool IsBluetoothScanning { get => _Model.IsBluetoothScanning;}
        private void OnConnectionStatusChanged(object sender, EventArgs eventArgs)
        {
                ConnectionStatusChanged(this, eventArgs);
        }


        private event EventHandler ConnectToUSB;
        internal void OnConnectUSB(object sender, EventArgs e)
        {
            ConnectToUSB(this, e);
        }

        public static readonly BindableProperty IsBusyProperty =
            BindableProperty.Create("IsBusy", typeof(bool), typeof(bool), false);

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public event EventHandler Enablelist;
        private void OnEnableList(object sender, EventArgs eventArgs)
        {
            Enablelist(this, eventArgs);
        }

        /// <summary>
        /// IsBusy stays true for a fixed one second after the rescan is requested. It does not wait
        /// for the scan to report any results.
        /// </summary>
        internal async void RefreshList()
        {
            IsBusy = true;
            _Model.RestartScan();
            await Task.Delay(TimeSpan.FromSeconds(1));
            IsBusy = false;
        }

        private event EventHandler IdentifyDevice;
        /// <summary>
        /// Unlike the other relays here, this one and OnMidiDeviceSelected pass the original sender
        /// through rather than this view model.
        /// </summary>
        internal void OnIdentifyDevice(object sender, EventArgs e)
        {
            IdentifyDevice(sender, e);
        }

        public event EventHandler ShowDeviceList;
        private void OnShowDeviceList(object sender, EventArgs e)
        {
           ShowDeviceList(this, e);
        }

        public event EventHandler HideDeviceList;
        private void OnHideDeviceList(object sender, EventArgs e)
        {
            HideDeviceList(this, e);
        }

        private event EventHandler MidiDeviceSelected;
        internal void OnMidiDeviceSelected(object sender, EventArgs e)
        {
            MidiDeviceSelected(sender, e);
        }
    }
}
