/*
 * Sits between the transport buttons and an ITransportModel. Presses from the app go to the model
 * through SetTransportFromApp, which the constructor wires to the model's OnSetTransport, and
 * status updates from the model come back as TransportStateUpdated on the main thread. The last
 * tab reported through OnTabSelected decides whether a Play press starts the selected take instead
 * of going to the device.
 */
using System;
using Xamarin.Forms;
using SuperWingman.Models.TransportModel;
using SuperWingman.Views;

namespace SuperWingman.ViewModels
{
    public class TransportViewModel
    {
        private readonly ITransportModel _TransportModel;
        /// <summary>
        /// Starts as None, so the take-list branch in OnTransportChangedFromApp stays off until
        /// OnTabSelected reports a tab.
        /// </summary>
        private Tabs _SelectedTab = Tabs.None;

        public TransportViewModel(ITransportModel tpm)
        {
            _TransportModel = tpm;
            SetTransportFromApp += _TransportModel.OnSetTransport;
            _TransportModel.TransportDisplayStatusUpdated += OnTransportChangedByDevice;
        }

        public void OnTabSelected(object sender, NewTabSelectedArgs args)
        {
            _SelectedTab = args.SelectedTab;
        }

        public event EventHandler<TransportButtonArgs> SetTransportFromApp;
        public event EventHandler PlaySelectedTake;
        public void OnTransportChangedFromApp(object sender, TransportButtonArgs args)
        {
            //if we're on the take list, but we're not already playing, start the first take down
            if (_SelectedTab == Tabs.TakeList && !TransportState.IsPlayingOrPaused())
            {
                // Only a Play press with Pressed true is diverted; a Play release or any other
                // button on the take list falls through to the device as usual.
                if (args.Status == TransportStatus.Play && args.Pressed == true)
                {
                    PlaySelectedTake(this, new EventArgs());
                    return;                    
                }                
            }
            //otherwise we've got some other screen, and can just set the transport value up to the device
            SetTransportFromApp(this, args);
        }


        public event EventHandler<TransportStatusArgs> TransportStateUpdated;
        public void OnTransportChangedByDevice(object sender, TransportStatusArgs args)
        {
            // Posting to the main thread lets TransportStateUpdated subscribers update views
            // whatever thread the model raised the event on.
            Device.BeginInvokeOnMainThread(() => { TransportStateUpdated?.Invoke(this, args); });            
        }

        public TransportState TransportState
        {
            get
            {
                // Read from the model on every access; this class keeps no copy of the state.
                return _TransportModel.TransportState;
            }
        }        
    }
}
