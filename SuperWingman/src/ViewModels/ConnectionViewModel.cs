/*
 * Exposes connection state from an IConnectionModel to a view and forwards the connection button
 * press to that model. A Command raises ConnectionButtonPressedEvent, which the constructor wires
 * to the model's handler. Model events for status, protocol version and device model are re-raised
 * with this view model as sender. Connection type changes keep the model's sender. Properties read
 * the model on every get, and ConnectionType writes straight back to it.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using SuperWingman.Models.Connection;
using SuperWingman.MidiCommunication;

namespace SuperWingman.ViewModels
{
    public class ConnectionViewModel
    {
        public ICommand ConnectionButtonPressed { get; }
        private readonly IConnectionModel _model;

        public ConnectionViewModel(IConnectionModel con)
        {
            // The command raises the event only when it is executed, so subscribing the model on
            // the next line is early enough.
            ConnectionButtonPressed = new Command(() => ConnectionButtonPressedEvent(this, new EventArgs()));
            ConnectionButtonPressedEvent += con.OnConnectionButtonPressed;

            con.ConnectionStatusChanged += ConnectionStatusUpdatedFromMidi; 
            con.ProtocolVersionChanged += OnProtocolVersionChanged; // When the MIDI Comms module gets the protocol version, it'll send it over

            _model = con;
            _model.DeviceModelUpdated += OnDeviceModelUpdated;
            _model.ConnectionTypeChanged += OnConnectionTypeChanged;
        }

        public void ConnectionStatusUpdatedFromMidi(object sender, ConnectStatusArgs args)
        {
            ConnectionStatusChanged(this, args);
        }

        public event EventHandler<ConnectStatusArgs> ConnectionStatusChanged;
        public event EventHandler ConnectionButtonPressedEvent;

        public event EventHandler ProtocolVersionChanged;

        public void OnProtocolVersionChanged(object sender, EventArgs e)
        {
            ProtocolVersionChanged(this, e);
        }

        public uint ProtocolVersion { get => _model.ProtocolVersion; }
        public ConnectionStatus ConnectionStatus { get => _model.ConnectionStatus; }
        public ModelID DeviceModel { get => _model.DeviceModel; }
        public event EventHandler DeviceModelUpdated;

        public void OnDeviceModelUpdated(object sender, EventArgs args)
        {
            DeviceModelUpdated(this, args);
        }

        public PluginIDs DevicePlugins { get => _model.DevicePlugins;  }

        /// <summary>
        /// Starts with an empty handler, so raising it works even when no view has subscribed.
        /// </summary>
        public event EventHandler ConnectionTypeChanged = (a, b) => { };

        public ConnectionType ConnectionType
        {
            get => _model.ConnectionType;
            set
            {
                _model.ConnectionType = value;
            }
        }

        private void OnConnectionTypeChanged(object sender, EventArgs e)
        {
            ConnectionTypeChanged(sender, e);
        }
    }
    
}
