/*
 * Shows timecode and record-time text, binds its XAML to a metadata view model, and hands a power
 * view model to a child indicator. Timecode values arrive through the ITimecodeSink setters, which
 * queue label updates onto the main thread so callers on any thread can set them. A size-change
 * handler rescales the timecode font to fit the label.
 */
using System;
using SuperWingman.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.MetaDataBar
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InfoBarMobile : ContentView, ITimecodeSink
    {

        MetaDataBarViewModel _MetaDataBarViewModel;
        PowerViewModel _batteryViewModel;

        public InfoBarMobile()
        {
            InitializeComponent();

            TimeCodeLabel.SizeChanged += (sender, e) =>
            {
                // estimate optimal fontsize from required height and width.
                int targetHeight = (int)((TimeCodeLabel.FontFamily == "Menlo") ? (TimeCodeLabel.Width / 11) * 1.65 : (TimeCodeLabel.Width / 11) * 2.0);
                // Example: width 220 with a non-Menlo font gives 220/11*2.0 = 40; at height 45 the
                // cap is 36, so 36 is used.
                if (targetHeight > TimeCodeLabel.Height * 0.8)
                    targetHeight = (int)(TimeCodeLabel.Height * 0.8);
                // Changes of one point or less are skipped.
                if (Math.Abs(TimeCodeLabel.FontSize - targetHeight) > 1)
                    TimeCodeLabel.FontSize = targetHeight;
            };
        }

        public MetaDataBarViewModel ViewModel
        {
            get { return _MetaDataBarViewModel; }
            set
            {
                if (_MetaDataBarViewModel != null)
                    _MetaDataBarViewModel = null;
                _MetaDataBarViewModel = value;
                // XAML bindings resolve against this view model.
                this.BindingContext = _MetaDataBarViewModel;
            }
        }

        public PowerViewModel BatteryViewModel
        {
            get { return _batteryViewModel; }
            set
            {
                if (_batteryViewModel != null)
                    _batteryViewModel = null;
                _batteryViewModel = value;
                // The power model does not become this view's binding context; only the indicator
                // receives it.
                PowerIndicator.ViewModel = _batteryViewModel;
            }
        }

        public void UnfocusEditors()
        {
        }

        #region ITimecodeSink


        public string TimecodeTime { 
            // The getter reads the label directly, so it can return the previous text while a
            // queued update is still pending.
            get { return TimeCodeLabel.Text; }
            set { Device.BeginInvokeOnMainThread(()=> { TimeCodeLabel.Text = value; }); } 
        }

        public string FileTime { 
            get { return RecordTimeLabel.Text;}
            set { Device.BeginInvokeOnMainThread(() => { RecordTimeLabel.Text = value; }); } 
        }


        #endregion

    }

}
