/*
 * Follows the transport state that a MidiController reports, derives a display status from it,
 * blinks some statuses on a timer, and sends transport button presses back to the controller. A
 * state message goes through OnTransportStateChanged into the TransportState setter. That setter
 * maps the state with ToTransportStatus and, unless the result is Error, passes it to the
 * DisplayStatus setter, which replaces the flash timer and raises TransportDisplayStatusUpdated.
 * TransportStateChanged is raised after that. When the connection is lost, the Stopped state is
 * forced through the same path.
 */
using System;
using System.Threading;
using SuperWingman.MidiCommunication;

namespace SuperWingman.Models.TransportModel
{
    public class ScorpioTransportModel : ITransportModel
    {
        private TransportState _transportState;
        readonly MidiController midiComm;
        /// <summary>
        /// Only one flash timer exists at a time, because the DisplayStatus setter disposes it
        /// before it may create the next one.
        /// </summary>
        private Timer FlashTimer;

        /// <summary>
        /// One blink phase is shared by all four flash methods and is not reset when the status
        /// changes, so a new blink can start in either phase.
        /// </summary>
        private bool flash = true;

        public ScorpioTransportModel(MidiController m)

        {
            midiComm = m;
            midiComm.TransportStateChanged += OnTransportStateChanged;
            midiComm.ConnectionStatusUpdated += OnConnectionStatusUpdated;
        }

        private TransportStatus _displayStatus { get; set; }

        private TransportStatus DisplayStatus
        {
            get => _displayStatus;
            set
            {
                // Setting the same status again does nothing, so the timer is not restarted and no
                // event is raised.
                if (_displayStatus != value)
                {
                    _displayStatus = value;
                    // The old timer is disposed on every change, so any status outside the four
                    // flashing cases stops the blinking.
                    FlashTimer?.Dispose();

                    switch (_displayStatus)
                    {
                        case TransportStatus.Pause:
                            // The first tick comes after 20 ms and then one every 500 ms, on a
                            // thread-pool thread. Each tick flips the phase, so one full blink
                            // cycle takes a second.
                            FlashTimer = new Timer((object state) => { DoPauseFlash(); }, null, 20, 500);
                            break;

                        case TransportStatus.RecordClose:
                            FlashTimer = new Timer((object state) => { DoRecCloseFlash(); }, null, 20, 500);
                            break;

                        case TransportStatus.PlayStopPending:
                            FlashTimer = new Timer((object state) => { DoPlayStopPendingFlash(); }, null, 20, 500);
                            break;

                        case TransportStatus.Shuttle0:
                            FlashTimer = new Timer((object state) => { DoShuttle0Flash(); }, null, 20, 500);
                            break;

                        default:
                            break;
                    }
                    // This steady update carries only the status, so its TransportState is the
                    // default Invalid.
                    TransportDisplayStatusUpdated.Invoke(this, new TransportStatusArgs(_displayStatus));
                }
            }
        }

        public TransportState TransportState
        {
            get => _transportState;
            private set
            {
                if (_transportState != value)
                {
                    _transportState = value;

                    // Error means the state has no display mapping, and in that case the previous
                    // display status is kept.
                    TransportStatus tStatus = _transportState.ToTransportStatus();
                    if (tStatus != DisplayStatus && tStatus != TransportStatus.Error)
                    {
                        DisplayStatus = tStatus;
                    }
                    // Raised on every real state change, even when the display status did not
                    // change.
                    TransportStateChanged.Invoke(this, new TransportStatusArgs(DisplayStatus, _transportState));
                }
            }
        }

        private void DoRecCloseFlash()
        {
            // The assignment flips the shared phase and tests the new value: true shows Record and
            // false shows Stop.
            if (flash = !flash)
            {
                TransportDisplayStatusUpdated.Invoke(this, new TransportStatusArgs(TransportStatus.Record, TransportState));
            }
            else
            {
                TransportDisplayStatusUpdated.Invoke(this, new TransportStatusArgs(TransportStatus.Stop, TransportState));
            }
        }

        private void DoShuttle0Flash()
        {
            if (flash = !flash)
            {
                TransportDisplayStatusUpdated.Invoke(this, new TransportStatusArgs(TransportStatus.Shuttle0, TransportState));
            }
            else
            {
                TransportDisplayStatusUpdated.Invoke(this, new TransportStatusArgs(TransportStatus.Stop, TransportState));
            }
        }

        private void DoPauseFlash()
        {
            // Paused blinks between the Play and Stop indicators.
            if (flash = !flash)
            {
                TransportDisplayStatusUpdated.Invoke(this, new TransportStatusArgs(TransportStatus.Play, TransportState));
            }
            else
            {
                TransportDisplayStatusUpdated.Invoke(this, new TransportStatusArgs(TransportStatus.Stop, TransportState));
            }
        }

        private void DoPlayStopPendingFlash()
        {
            // A pending stop alternates between two PlayStopPending variants instead of with Stop.
            if (flash = !flash)
            {
                TransportDisplayStatusUpdated.Invoke(this, new TransportStatusArgs(TransportStatus.PlayStopPending, TransportState));
            }
            else
            {
                TransportDisplayStatusUpdated.Invoke(this, new TransportStatusArgs(TransportStatus.PlayStopPending2, TransportState));
            }
        }

        public event EventHandler<TransportStatusArgs> TransportDisplayStatusUpdated;
        public event EventHandler<TransportStatusArgs> TransportStateChanged;

        private void OnTransportStateChanged(object sender, TransportStateChangedEventArgs e)
        {
            // Only states whose byte value is below 29 are applied; the rest are dropped and no
            // event is raised.
            if((byte)e.State < 29)
                TransportState = e.State;
        }

        /// <summary>
        /// Both press and release reach the controller through Pressed, and any status without a
        /// button here is ignored.
        /// </summary>
        public void OnSetTransport(object sender, TransportButtonArgs e)
        {
            switch (e.Status)
            {
                case TransportStatus.Stop:
                    midiComm.OnStopButtonAction(e.Pressed);
                    break;

                case TransportStatus.Record:
                    midiComm.OnRecordButtonAction(e.Pressed);
                    break;

                case TransportStatus.Play:
                    midiComm.OnPlayButtonAction(e.Pressed);
                    break;

                case TransportStatus.FastForward:
                    midiComm.OnFFButtonAction(e.Pressed);
                    break;

                case TransportStatus.Rewind:
                    midiComm.OnRewindButtonAction(e.Pressed);
                    break;

                default:
                    break;
            }
        }

        void OnConnectionStatusUpdated(object sender, ConnectStatusArgs e)
        {
            // Any status other than Connected forces Stopped, which through the setters also sets
            // the Stop display and ends blinking. If the state is already Stopped, nothing is
            // raised.
            if (e.Status != ConnectionStatus.Connected)
            {
                TransportState = TransportState.Stopped;
            }
        }
    }

    public class TransportButtonArgs : EventArgs
    {
        public TransportButtonArgs(TransportStatus status, bool pressed)
        {
            Status = status;
            Pressed = pressed;
        }

        public TransportStatus Status { get; }
        public bool Pressed { get; }
    }
}
