/*
 * Holds one hours, minutes, seconds and frames value together with its frame rate and mode, and
 * formats it as a timecode or file-time string. SetTimecode loads a value and, when
 * UpdateStatusOnValue is on, moves Status between stopped, running and no timecode by comparing
 * the new value with the previous one. IncrementTimecode and DecrementTimecode step one frame with
 * carries and drop-frame skips, but only while Status is running, so the status decides whether
 * local counting happens. IsAhead compares a device update with the stored value.
 */
using System;

namespace SuperWingman.Models.Timecode
{
    public class TimecodeInfo
    {
        /// <summary>
        /// The last value passed to SetTimecode, packed into an int and used only for equality
        /// checks.
        /// </summary>
        private int lastTimecodeValue;
        private byte hours;
        private byte minutes;
        private byte seconds;
        private byte frames;

        #region constants
        /// <summary>
        /// Returned by both file-time strings in free-run mode; its single final digit matches the
        /// tenths digit of FileTimeWithFrameString.
        /// </summary>
        private const string TIMECODE_ZERO    = "00:00:00:0";
        private const string TIMECODE_BLANK   = "--:--:--:--";
        #endregion

        #region Properties autoinit
        public TimecodeMode Mode { get; set; } = TimecodeMode.TCModeFreeRun;
        public TimecodeStatus Status { get; set; } = TimecodeStatus.TimecodeStopped;
        #endregion

        public TimecodeInfo( SupportedFrameRates fr, 
            bool updateStatusOnValue = false )
        {
            this.FrameRateInfo = FrameRateDictionary.Get(fr);
            this.UpdateStatusOnValue = updateStatusOnValue;
        }

        #region Internal Handling

        public bool UpdateStatusOnValue { get; set; }
        public FrameRateInfo FrameRateInfo { get; set; }
        public int FramesPerSecond => this.FrameRateInfo.FramesPerSecond;
        public bool IsDropFrameRate => this.FrameRateInfo.IsDropFrameRate;

        /// <summary>
        /// Compares the fields from hour down to frame, and an equal value counts as ahead. An
        /// update hour of 0 against a stored hour of 23 also counts as ahead to cover the midnight
        /// wrap, so 00:00:00:00 is ahead of 23:59:59:29.
        /// </summary>
        public static bool IsAhead(TimecodeUpdate update, TimecodeInfo info)
        {
            bool isAhead = false;

            if ( update.Hour > info.hours ||
                 (update.Hour == 0 && info.hours == 23))
                isAhead = true;
            else if (update.Hour == info.hours) 
            {
                if (update.Minute > info.minutes)
                    isAhead = true;
                else if ( update.Minute == info.minutes)
                {
                    if ( update.Second > info.seconds)
                        isAhead = true;
                    else if ( update.Second == info.seconds)
                        isAhead = update.Frame >= info.frames;
                }
            }

            return isAhead;
        }

        /// <summary>
        /// Blank in free-run mode or when there is no timecode; drop-frame rates put ';' before the
        /// frames, as in 01:02:03;04.
        /// </summary>
        public string TimecodeString =>
            ( Mode == TimecodeMode.TCModeFreeRun || Status == TimecodeStatus.NoTimecode )
                ? TIMECODE_BLANK
                : string.Format("{0:D2}:{1:D2}:{2:D2}{3}{4:D2}",
                    hours,
                    minutes,
                    seconds,
                    IsDropFrameRate ? ";" : ":",
                    frames);

        /// <summary>
        /// The last digit is tenths of a second: frame 15 at 30 fps gives 15 × 10 / 30 = 5, shown
        /// as 00:00:12:5.
        /// </summary>
        public string FileTimeWithFrameString =>
            Mode == TimecodeMode.TCModeFreeRun
                ? TIMECODE_ZERO
                : string.Format("{0:D2}:{1:D2}:{2:D2}{3}{4:D1}",
                    hours,
                    minutes,
                    seconds,
                    IsDropFrameRate ? ";" : ":",
                    frames * 10 / FramesPerSecond % 10 );

        public string FileTimeString =>
            Mode == TimecodeMode.TCModeFreeRun
                ? TIMECODE_ZERO
                : string.Format("{0:D2}:{1:D2}:{2:D2}",
                    hours,
                    minutes,
                    seconds);

        /// <summary>
        /// A change from the last value marks the counter running, a repeated value marks it
        /// stopped, and a value whose four bytes are all 0x7F sets no timecode. lastTimecodeValue
        /// is updated even while this is disabled, so re-enabling compares against the latest
        /// value.
        /// </summary>
        private void UpdateStatus(int currentTimecode)
        {
            if (UpdateStatusOnValue)
            {
                switch (Status)
                {
                    case TimecodeStatus.NoTimecode:
                    case TimecodeStatus.TimecodeStopped:
                        if (lastTimecodeValue != currentTimecode)
                            Status = TimecodeStatus.TimecodeRunning;
                        break;
                    case TimecodeStatus.TimecodeRunning:
                        if (lastTimecodeValue == currentTimecode)
                            Status = TimecodeStatus.TimecodeStopped;
                        break;
                }

                if (currentTimecode == 0x7F7F7F7F)
                    Status = TimecodeStatus.NoTimecode;
            }

            lastTimecodeValue = currentTimecode;
        }

        #endregion

        #region Manage Timecode

        public void SetTimecode( byte hour, byte min, byte sec, byte frame)
        {
            byte[] bytes = new[] {frame, sec, min, hour};
            // Frame goes in the low byte and hour in the high byte on little-endian hosts. The
            // result is only compared for equality or against a value with identical bytes, so
            // byte order has no effect.
            int newIntTimecode = BitConverter.ToInt32(bytes, 0);

            UpdateStatus(newIntTimecode);
            hours = hour;
            minutes = min;
            seconds = sec;
            frames = frame;
        }

        internal void DecrementTimecode()
        {
            if (Status != TimecodeStatus.TimecodeRunning)
                return;

            // On a drop-frame rate, frame 2 at second 0 of a minute not divisible by 10 steps back
            // to the last frame of the previous second, skipping frames 0 and 1. At 30 fps,
            // 00:01:00;02 becomes 00:00:59;29.
            if (this.IsDropFrameRate && 2 == this.frames && 0 == this.seconds && this.minutes % 10 != 0)
                this.frames = (byte) (this.FramesPerSecond - 1);
            else if (this.frames == 0)
                this.frames = (byte) (this.FramesPerSecond - 1);
            else
            {
                this.frames--;
                return;
            }

            // Both branches above leave frames at fps - 1, so a second is always borrowed here.
            // The borrow cascades through minutes and hours, with hour 0 wrapping to 23.
            if (this.FramesPerSecond - 1 != this.frames)
                return;
            if (this.seconds == 0)
            {
                this.seconds = 59;
                if (this.minutes == 0)
                {
                    this.minutes = 59;
                    if (this.hours == 0)
                        this.hours = 23;
                    else
                        this.hours--;
                }
                else
                    this.minutes--;
            }
            else
                this.seconds--;
        }

        public void IncrementTimecode()
        {
            if ( Status != TimecodeStatus.TimecodeRunning )
                return;

            // Carries ripple from frames into seconds, minutes and hours, and hours wrap from 23
            // to 0.
            byte i = (byte) (this.frames + 1);
            this.frames = i;
            if (i < this.FramesPerSecond)
                return;
            this.frames = 0;
            i = (byte) (this.seconds + 1);
            this.seconds = i;
            if (i < 60)
                return;
            this.seconds = 0;
            i = (byte) (this.minutes + 1);
            this.minutes = i;
            if (i >= 60)
            {
                this.minutes = 0;
                i = (byte)(this.hours + 1);
                this.hours = i;
                if ( i >= 24 )
                    this.hours = 0;
            }

            // This is reached only after the seconds rolled over to 0. On a drop-frame rate,
            // frames 0 and 1 are skipped in minutes not divisible by 10, so 00:00:59;29 becomes
            // 00:01:00;02 while 00:09:59;29 becomes 00:10:00;00.
            if (!this.IsDropFrameRate || this.seconds != 0 || this.minutes % 10 == 0)
                return;
            this.frames += 2;
        }

        #endregion
    }
}
