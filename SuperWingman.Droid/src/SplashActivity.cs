/*
 * Serves as the launcher activity. It checks that the device runs Android 6.0 or newer and has
 * both Bluetooth LE and MIDI support. If it does, the activity starts MainActivity; if not, it
 * shows a dialog that can only be closed by ending the app's task. The check runs in OnResume, so
 * it is repeated each time the splash screen comes back to the foreground.
 */
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;

using SuperWingman.CustomControls;

using Xamarin.Forms.Platform.Android;

namespace SuperWingman.Droid
{
    /// <summary>
    /// NoHistory keeps the splash screen out of the back stack once another activity opens, so
    /// going back from MainActivity does not return here.
    /// </summary>
    [Activity(Theme = "@style/MyTheme.Splash", MainLauncher = true, NoHistory = true, Icon = "@mipmap/icon")]
    public class SplashActivity : FormsAppCompatActivity
    {
        public SplashActivity()
        {
        }

        public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnCreate(savedInstanceState, persistentState);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Returning after the alert keeps MainActivity from starting on a device that is not
            // supported.
            if (!this.CheckDeviceSupported())
            {
                this.ShowDeviceUnsupportedAlert();
                return;
            }

            // RunSynchronously runs the task inline on the UI thread, so MainActivity is started
            // before OnResume returns.
            Task startupWork = new Task(() =>
            {
                this.StartActivity(new Intent(Application.Context, typeof(MainActivity)));
            });

            startupWork.RunSynchronously();
        }

        /// <summary>
        /// The back button is ignored here, so the user cannot leave while the splash screen or the
        /// unsupported-device alert is showing.
        /// </summary>
        public override void OnBackPressed() { }

        private bool CheckDeviceSupported()
        {
            BuildVersionCodes bvc = Build.VERSION.SdkInt;

            // Is device too old?
            if (bvc < BuildVersionCodes.M)
            {
                // Not Android 6.0 or newer
                return false;
            }

            // Checks for the system feature that marks Bluetooth Low Energy support.
            if (!PackageManager.HasSystemFeature("android.hardware.bluetooth_le"))
            {
                // No LE 4 support
                return false;
            }

            // Checks for the system feature that marks MIDI support.
            if (!base.PackageManager.HasSystemFeature("android.software.midi"))
            {
                // No MIDI
                return false;
            }

            return true;
        }

        private void ShowDeviceUnsupportedAlert()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle("Device Unsupported");
            alert.SetMessage("SD-Remote is not supported on this device.");
            alert.SetCancelable(false);
            alert.SetNeutralButton("OK", (senderAlert, args) =>
            {
                // Ends the activity and removes the task from the recent-apps list, which is the
                // only way out of this non-cancelable dialog.
                FinishAndRemoveTask();
            });

            Dialog dialog = alert.Create();
            dialog.Show();
        }
    }
}
