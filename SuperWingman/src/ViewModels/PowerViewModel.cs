/*
 * Turns each power status report raised by the unit settings model's PowerUpdated event into
 * bindable display values for voltage, percentage, time remaining, power source and colours.
 * Reports flagged as not real only clear HasRealData and leave the last shown values in place. The
 * Warn quality level starts a half-second timer whose ticks toggle the font between red and black
 * on the UI thread, and any other quality stops the timer and resets the font to black. Exceptions
 * thrown while handling a report are sent to App Center Crashes instead of reaching the code that
 * raised the event.
 */
using System;
using System.Timers;
using Microsoft.AppCenter.Crashes;
using SuperWingman.Models.UnitSettingsModel;
using Xamarin.Forms;

namespace SuperWingman.ViewModels
{
    public class PowerViewModel : BindableObject
    {
        /// <summary>
        /// Source of the PowerUpdated events that drive every property change in this class.
        /// </summary>
        private readonly IUnitSettingsModel _unitSettingsModel;
        /// <summary>
        /// Runs only while the last report had Warn quality, and only PowerStatusChanged starts or
        /// stops it.
        /// </summary>
        private readonly Timer _blinkTimer;

        public PowerViewModel(IUnitSettingsModel model)
        {
            _unitSettingsModel = model;

            _unitSettingsModel.PowerUpdated += PowerStatusChanged;

            // Starts stopped, and AutoReset defaults to true, so once started it raises Elapsed
            // every 500 ms until Stop is called.
            _blinkTimer = new Timer();
            _blinkTimer.Interval = 500;
            // Elapsed is raised on a thread-pool thread, so BlinkTimerTick sets PowerFontColor on
            // the UI thread.
            _blinkTimer.Elapsed += BlinkTimerTick;
        }

        /// <summary>
        /// Until the first real report arrives, views show these defaults: "---" for time, empty
        /// percent and source, zero voltage, a green fill and a black font.
        /// </summary>
        public static readonly BindableProperty HasRealDataProperty = BindableProperty.Create(
            propertyName: "HasRealData",
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty IsSmartBatteryProperty = BindableProperty.Create(
            propertyName: "IsSmartBattery",
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty TimeRemainingProperty = BindableProperty.Create(
            propertyName: "TimeRemaining",
            returnType: typeof(string),
            declaringType: typeof(string),
            defaultValue: "---",
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty PercentRemainingProperty = BindableProperty.Create(
            propertyName: "PercentRemaining",
            returnType: typeof(string),
            declaringType: typeof(string),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty VoltageProperty = BindableProperty.Create(
            propertyName: "Voltage",
            returnType: typeof(double),
            declaringType: typeof(double),
            defaultValue: (double)0,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty PowerSourceProperty = BindableProperty.Create(
            propertyName: "PowerSource",
            returnType: typeof(string),
            declaringType: typeof(string),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty PowerColorProperty = BindableProperty.Create(
            propertyName: "PowerColor",
            returnType: typeof(Color),
            declaringType: typeof(Color),
            defaultValue: Color.Green,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty PowerFontColorProperty = BindableProperty.Create(
            propertyName: "PowerFontColor",
            returnType: typeof(Color),
            declaringType: typeof(Color),
            defaultValue: Color.Black,
            defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Becomes false after any report with IsReal false, while the other properties keep their
        /// previous values.
        /// </summary>
        public bool HasRealData
        {
            get { return (bool)GetValue(HasRealDataProperty); }
            set { SetValue(HasRealDataProperty, value); }
        }

        public bool IsSmartBattery
        {
            get { return (bool)GetValue(IsSmartBatteryProperty); }
            set { SetValue(IsSmartBatteryProperty, value); }
        }

        public string TimeRemaining
        {
            get { return (string)GetValue(TimeRemainingProperty); }
            set { SetValue(TimeRemainingProperty, value); }
        }

        public string PercentRemaining
        {
            get { return (string)GetValue(PercentRemainingProperty); }
            set { SetValue(PercentRemainingProperty, value); }
        }

        public double Voltage
        {
            get { return (double)GetValue(VoltageProperty); }
            set { SetValue(VoltageProperty, value); }
        }

        public string PowerSource
        {
            get { return (string)GetValue(PowerSourceProperty); }
            set { SetValue(PowerSourceProperty, value); }
        }

        public Color PowerColor
        {
            get { return (Color)GetValue(PowerColorProperty); }
            set { SetValue(PowerColorProperty, value); }
        }

        public Color PowerFontColor
        {
            get { return (Color)GetValue(PowerFontColorProperty); }
            set { SetValue(PowerFontColorProperty, value); }
        }

        private void PowerStatusChanged(
            object sender,
            EightSeriesPowerStatusArgs e)
        {
            try
            {
                // A null report is ignored entirely, so HasRealData keeps its previous value.
                if (e == null)
                {
                    return;
                }

                if (!e.IsReal)
                {
                    HasRealData = false;
                    return;
                }

                HasRealData = true;
                IsSmartBattery = e.IsSmartBattery;
                Voltage = e.Voltage;
                // For example, a PercentRemaining of 85 displays as "85%".
                PercentRemaining = $"{e.PercentRemaining}%";
                // Every "SL6" is replaced, so "SL6 Battery" becomes "SL Battery". A null source
                // throws here, the outer catch handles it, and the steps below are skipped for
                // that report.
                PowerSource = e.PowerSource.Replace("SL6", "SL");

                try
                {
                    // Treats the value as minutes, so 135 displays as "02:15". The hh specifier
                    // shows only the hours within a day, so 1500 minutes displays as "01:00".
                    // Values that FromMinutes rejects fall back to "---".
                    TimeSpan tsTime = TimeSpan.FromMinutes(e.TimeRemaining);
                    TimeRemaining = tsTime.ToString(@"hh\:mm");
                }
                catch (Exception)
                {
                    TimeRemaining = "---";
                }

                // Qualities not matched here, including None, leave PowerColor at its previous
                // value.
                switch (e.Quality)
                {
                    case EightSeriesPowerQuality.Good:
                        PowerColor = Color.LimeGreen;
                        break;

                    case EightSeriesPowerQuality.Low:
                        PowerColor = Color.Yellow;
                        break;

                    case EightSeriesPowerQuality.Warn:
                        PowerColor = Color.Black;
                        break;

                    case EightSeriesPowerQuality.Dead:
                        PowerColor = Color.Black;
                        break;

                    case EightSeriesPowerQuality.None:
                        break;
                }

                // The font is set to red before Start, so the first tick, 500 ms later, flips it
                // to black.
                if (e.Quality == EightSeriesPowerQuality.Warn)
                {
                    PowerFontColor = Color.Red;
                    _blinkTimer.Start();
                }
                else
                {
                    // Stop comes before the reset, so a tick already queued on the main thread
                    // sees Enabled false and does not flip the black font back to red.
                    _blinkTimer.Stop();
                    PowerFontColor = Color.Black;
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so a failing report leaves the properties partly updated
                // and the event source unaffected.
                Crashes.TrackError(ex);
            }
        }

        private void BlinkTimerTick(object sender, ElapsedEventArgs e)
        {
            // Property changes must happen on the UI thread, so the toggle is queued there rather
            // than run on the timer's thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Drops ticks that were queued before Stop ran.
                if (!_blinkTimer.Enabled)
                {
                    return;
                }

                // Black becomes red, and any other colour, in practice red, becomes black, which
                // gives one blink per second.
                PowerFontColor = PowerFontColor == Color.Black
                    ? Color.Red
                    : Color.Black;
            });
        }
    }
}
