/*
 * Keeps three timecode counters (the generator timecode, the elapsed file time and the remaining
 * file time) in step with a MIDI device. Each device message loads new values into the counters.
 * Between messages, a 33 ms timer advances the counters by the number of whole frames that have
 * elapsed, and this timer runs only while the device is connected. Transport state changes decide
 * whether each counter's running status follows its value or is forced to stopped, and only
 * running counters are advanced. Device and timer updates announce changes through three events
 * posted to the main thread, while a disconnect clears the counters, raises the events directly
 * and reports an invalid frame rate.
 */
using System;
using System.Threading;

using Xamarin.Forms;

using SuperWingman.MidiCommunication;
using SuperWingman.Models.TransportModel;

namespace SuperWingman.Models.Timecode
{
    // Timecode model for Scorpio SuperWingman.
    public class ScorpioTimecodeModel : ITimecodeModel
    {
        /// <summary>
        /// At 33 ms the timer fires about 30 times per second, so at 30 frames per second each tick
        /// usually advances one frame.
        /// </summary>
        private const int TimerPeriodMs = 33;
        private readonly MidiController midiComm;
        /// <summary>
        /// Created with a due time of -1 so it stays idle until the device reports Connected; each
        /// tick runs the UpdateTimecode(object) overload.
        /// </summary>
        private readonly Timer TimecodeTimer;
        private readonly TimecodeInfo GeneratorTimecode;
        private readonly TimecodeInfo FileTimeCounter;
        private readonly TimecodeInfo RemainingTimeCounter;

        /// <summary>
        /// True while the transport is rewinding; while it is set, every device message loads its
        /// values even when they are behind the local counters.
        /// </summary>
        private bool GoingBackwards;

        /// <summary>
        /// Moved forward only when at least one whole frame was applied, so short timer ticks add
        /// up until a frame's worth of time has passed.
        /// </summary>
        private DateTime lastTimecodeIncrement = DateTime.Now;
        private DateTime lastTimecodeUpdate = DateTime.Now;
        
        #region Event Handling
        public event System.EventHandler FileTimeChanged =
            (sender, e) => { };

        public event System.EventHandler TimecodeChanged =
            (sender, e) => { };

        public event EventHandler<FrameRateChangeArgs> FrameRateChanged =
            (a, b) => { };

        #endregion

        #region Initialization / Deinitialization

        public ScorpioTimecodeModel(MidiController midi )
        {
            this.midiComm = midi;
            this.midiComm.TimecodeUpdated += UpdateTimecode;
            this.midiComm.ConnectionStatusUpdated += OnConnectionStatusUpdated;
            this.GeneratorTimecode = new TimecodeInfo( 
                SupportedFrameRates._30,
                updateStatusOnValue: true )
            {
                Status = TimecodeStatus.NoTimecode
            };

            this.FileTimeCounter = new TimecodeInfo( 
                SupportedFrameRates._30,
                updateStatusOnValue: true);

            this.RemainingTimeCounter = new TimecodeInfo(
                SupportedFrameRates._30,
                updateStatusOnValue: true);

            this.TimecodeTimer = new Timer(UpdateTimecode, null, -1, TimerPeriodMs);
        }

        private void OnConnectionStatusUpdated(object sender, ConnectStatusArgs args)
        {
            // Connected starts local ticking at once; any other status stops the timer and clears
            // all three counters.
            if (args.Status == ConnectionStatus.Connected)
                this.TimecodeTimer.Change(0, TimerPeriodMs);
            else
            {
                this.GoingBackwards = false;
                this.TimecodeTimer.Change(-1, TimerPeriodMs);
                // Status is assigned after SetTimecode because SetTimecode can itself change the
                // status when the value changes.
                this.GeneratorTimecode.SetTimecode(0, 0, 0, 0);
                this.GeneratorTimecode.Status = TimecodeStatus.NoTimecode;
                this.FileTimeCounter.SetTimecode(0, 0, 0, 0);
                this.RemainingTimeCounter.SetTimecode(0, 0, 0, 0);
                // Raised on the caller's thread, unlike the device and timer paths, which post to
                // the main thread.
                this.TimecodeChanged?.Invoke(this, new EventArgs());
                this.FileTimeChanged?.Invoke(this, new EventArgs());
                this.FrameRateChanged?.Invoke(this, new FrameRateChangeArgs(SupportedFrameRates.Invalid));
            }
        }

        #endregion

        #region Update From Device

        /// <summary>
        /// Handles a device message. Mode and frame rate are copied to all three counters together
        /// so they format and count alike, and then the reported timecode, file time and remaining
        /// time are loaded.
        /// </summary>
        private void UpdateTimecode(object sender, TimecodeUpdateArgs e)
        {
            DateTime now = DateTime.Now;
            TimeSpan sinceLastTime = now - this.lastTimecodeUpdate;
            this.lastTimecodeUpdate = now;

            bool forceUpdate = true;
            if (this.GeneratorTimecode.Mode != e.TimecodeMode)
            {
                this.GeneratorTimecode.Mode = e.TimecodeMode;
                this.FileTimeCounter.Mode = e.TimecodeMode;
                this.RemainingTimeCounter.Mode = e.TimecodeMode;
                forceUpdate = true;
            }

            FrameRateInfo fri = FrameRateDictionary.Get(e.FrameRate);
            if (this.GeneratorTimecode.FrameRateInfo != fri)
            {
                this.GeneratorTimecode.FrameRateInfo = fri;
                this.FileTimeCounter.FrameRateInfo = fri;
                this.RemainingTimeCounter.FrameRateInfo = fri;
                forceUpdate = true;
            }

            if (this.GoingBackwards)
                forceUpdate = true;

            // A counter is loaded when forced, or when IsAhead finds the device value is not
            // behind the locally advanced one.
            if (forceUpdate || TimecodeInfo.IsAhead(e.Timecode, this.GeneratorTimecode))
            {
                this.GeneratorTimecode.SetTimecode(
                    e.Timecode.Hour,
                    e.Timecode.Minute,
                    e.Timecode.Second,
                    e.Timecode.Frame);
            }

            if (forceUpdate || TimecodeInfo.IsAhead(e.Filetime, this.FileTimeCounter))
            {
                this.FileTimeCounter.SetTimecode(
                    e.Filetime.Hour,
                    e.Filetime.Minute,
                    e.Filetime.Second,
                    e.Filetime.Frame);

                // Remaining time is loaded under the same condition as file time so the two stay
                // paired.
                this.RemainingTimeCounter.SetTimecode(
                    e.FileRemaining.Hour,
                    e.FileRemaining.Minute,
                    e.FileRemaining.Second,
                    e.FileRemaining.Frame);
            }

            // Free-run mode is reported as an invalid frame rate, which matches the blank timecode
            // string shown in that mode.
            SupportedFrameRates fr = e.TimecodeMode == TimecodeMode.TCModeFreeRun ?
                SupportedFrameRates.Invalid : e.FrameRate;

            Device.BeginInvokeOnMainThread(() =>
            {
                FrameRateChanged.Invoke(this, new FrameRateChangeArgs(fr));
                this.TimecodeChanged.Invoke(this, new EventArgs());
                this.FileTimeChanged.Invoke(this, new EventArgs());
            });
        }

        #endregion

        #region Value Properties

        public string Timecode => GeneratorTimecode.TimecodeString;
        public string FileTime => FileTimeCounter.FileTimeString;
        public string FileTimeWithFrame => FileTimeCounter.FileTimeWithFrameString;
        public string TimeRemaining => RemainingTimeCounter.FileTimeString;

        #endregion

        #region Event Handling for Transport

        /// <summary>
        /// Timer callback that turns elapsed wall time into whole frames. At 30 fps, 70 ms gives 70
        /// × 30 / 1000 = 2.1, so two frames are applied. A 20 ms gap gives 0, so the method returns
        /// without moving lastTimecodeIncrement and the time carries over to the next tick.
        /// </summary>
        private void UpdateTimecode(object stateInfo)
        {
            double fps = GeneratorTimecode.FramesPerSecond;
            DateTime now = DateTime.Now;
            var frameCount = (int) ((now - lastTimecodeIncrement).TotalMilliseconds * fps / 1000);
            if (frameCount <= 0)
                return;
            
            // We need to increment timecode once for each frame that
            // passed since the last timecode event. 
            for (int i = 0; i < frameCount; i++)
            {
                // Each call does nothing unless that counter's status is running, so stopped
                // counters ignore the elapsed frames.
                GeneratorTimecode.IncrementTimecode();
                FileTimeCounter.IncrementTimecode();
                RemainingTimeCounter.DecrementTimecode();
            }

            // Resetting to now discards any fractional frame, such as the 0.1 frame left over from
            // 2.1.
            lastTimecodeIncrement = now;
            Device.BeginInvokeOnMainThread(() =>
            {
                TimecodeChanged?.Invoke(this, new EventArgs());
                FileTimeChanged?.Invoke(this, new EventArgs());
            });
        }

        public void OnTransportStateChanged( object sender, TransportStatusArgs args )
        {
            // Set before the switch so the next device message already knows whether to accept a
            // value behind the current one.
            GoingBackwards = args.TransportStatus == TransportStatus.Rewind;

            switch (args.TransportStatus)
            {
                case TransportStatus.PlayStopPending:
                case TransportStatus.Pause:
                case TransportStatus.Rewind:
                case TransportStatus.FastForward:
                case TransportStatus.Shuttle0:
                case TransportStatus.PlayPending:
                    // In paused and winding states, value-driven status is switched off and every
                    // counter is forced to stopped, so the timer stops advancing them. This runs
                    // later on the main thread, not before this method returns.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        UpdateStatusFlags(false);
                        GeneratorTimecode.Status = TimecodeStatus.TimecodeStopped;
                        FileTimeCounter.Status = TimecodeStatus.TimecodeStopped;
                        RemainingTimeCounter.Status = TimecodeStatus.TimecodeStopped;
                    });
                    break;
                case TransportStatus.Stop:
                case TransportStatus.RecordClose:
                    // The generator keeps following its value. The file counters have value-driven
                    // status switched off first, so zeroing the file counter below cannot flip it
                    // back to running.
                    GeneratorTimecode.UpdateStatusOnValue = true;
                    RemainingTimeCounter.UpdateStatusOnValue = false;
                    FileTimeCounter.UpdateStatusOnValue = false;
                    
                    // Force both the "remaining" and "file" counters to
                    // be 'stopped' and if the system has been stopped,
                    // then we need to reset the file counter to 0.
                    FileTimeCounter.Status = TimecodeStatus.TimecodeStopped;
                    RemainingTimeCounter.Status = TimecodeStatus.TimecodeStopped;

                    // Only Stop zeroes the file counter. RecordClose keeps the last file time, and
                    // the remaining counter is reset in neither case.
                    if (args.TransportStatus == TransportStatus.Stop )
                        FileTimeCounter.SetTimecode(0, 0, 0, 0);
                    break;
                default:
                    // Everything else runs with the counter on. 
                    UpdateStatusFlags(true);
                    break;
            }
        }

        /// <summary>
        /// Applies the same value-driven status setting to all three counters.
        /// </summary>
        private void UpdateStatusFlags( bool updateOnValue )
        {
            RemainingTimeCounter.UpdateStatusOnValue = updateOnValue;
            FileTimeCounter.UpdateStatusOnValue = updateOnValue;
            GeneratorTimecode.UpdateStatusOnValue = updateOnValue;
        }

        #endregion
    }
}
