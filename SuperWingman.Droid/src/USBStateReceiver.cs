using System;
using Android.Content;

using Xamarin.Forms;

using SuperWingman.USBDetection;

namespace SuperWingman.Droid
{
    /// <summary>
    /// Sends each change of the derived USB state to Xamarin.Forms subscribers through
    /// MessagingCenter under "USBStateEvent".
    /// </summary>
    public class USBStateReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // Source: https://developer.android.com/reference/android/hardware/usb/UsbManager.html?hl=cs#getCurrentFunction()
            bool adb = intent.GetBooleanExtra("connected", false);
            bool hostConnected = intent.GetBooleanExtra("host_connected", false);
            bool configured = intent.GetBooleanExtra("configured", false);
            bool isAdbEnabled = intent.GetBooleanExtra("adb", false);
            bool isUsbMidiEnabled = intent.GetBooleanExtra("midi", false);
            bool isRndisEnabled = intent.GetBooleanExtra("rndis", false);
            bool isMtpEnabled = intent.GetBooleanExtra("mtp", false);
            bool isPtpEnabled = intent.GetBooleanExtra("ptp", false);
            bool isAudioSourceEnabled = intent.GetBooleanExtra("audio_source", false);
            String accessory = intent.GetStringExtra("accessory");

            USBState usbState = USBState.NoConnection;

            // When the "connected" extra is false the state becomes charge and is sent even if
            // it is already charge, because this path skips the duplicate check.
            if (!adb)
            {
                this.CurrentState = USBState.charge;
                return;
            }
            // The order sets the priority when several functions are on at once: MIDI, then MTP,
            // PTP, audio source. Connected with none of them falls through to other.
            if (isUsbMidiEnabled)
            {
                usbState = USBState.midi;
            }
            else if (isMtpEnabled)
            {
                usbState = USBState.mtp;
            }
            else if (isPtpEnabled)
            {
                usbState = USBState.ptp;
            }
            else if (isAudioSourceEnabled)
            {
                usbState = USBState.Audio;
            }
            else
            {
                usbState = USBState.other;
            }

            // Repeated broadcasts with the same state send no new message.
            if (usbState ==this.CurrentState)
            {
                // Already set.
                return;
            }

            this.CurrentState = usbState;
        }

        private USBState _CurrentState = USBState.NoConnection;
        /// <summary>
        /// Every assignment sends the state name as a string, so the setter should run only on a
        /// real change.
        /// </summary>
        private USBState CurrentState
        {
            get
            {
                return _CurrentState;
            }
            set
            {
                _CurrentState = value;
                MessagingCenter.Send(value.ToString(), "USBStateEvent");
            }
        }
    }
}
