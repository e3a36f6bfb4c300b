/*
 * Hosts the Xamarin.Forms app in one Android activity and ties Android lifecycle events to the
 * shared App object and to Bluetooth permission prompts. OnCreate builds the USB state receiver
 * and filter, loads App and subscribes to the "AskLocation" message. OnResume resumes App, starts
 * the permission flow once per activity instance and registers the receiver. OnPause disconnects
 * App and unregisters the receiver, so the two must stay paired. Permission results are passed
 * back to shared code as a message.
 */
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Content.PM;
using BluetoothLE.Droid;
using Xamarin;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using Application = Xamarin.Forms.Application;
using Android.Bluetooth;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Android;
using System.Linq;

namespace SuperWingman.Droid
{
    /// <summary>
    /// Because the activity handles size, orientation and UI-mode changes itself, rotation does not
    /// recreate it and rerun OnCreate.
    /// </summary>
    [Activity(Label = "SD-Remote", Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode, AlwaysRetainTaskState = true, LaunchMode = LaunchMode.SingleTask)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Assigned in OnCreate, so it points at the most recently created activity.
        /// </summary>
        public static FormsAppCompatActivity Instance { get; private set; }
        private App App;
        private USBStateReceiver usbrx;
        private IntentFilter usbIntentFilter;
        /// <summary>
        /// Stays false until the first OnResume, so later resumes of this instance do not prompt
        /// again.
        /// </summary>
        private bool AskedForPermission = false;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Instance = this;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
            global::Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironmentOnUnhandledException;
            usbrx = new USBStateReceiver();
            usbIntentFilter = new IntentFilter("android.hardware.usb.action.USB_STATE");

            // Assigned before base.OnCreate, which reads these layouts.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);

            base.OnCreate(savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // Device.Idiom is read after Forms.Init. Phones lock to portrait and every other idiom
            // to landscape, in either direction the sensor reports.
            if (Device.Idiom == TargetIdiom.Phone)
                RequestedOrientation = ScreenOrientation.SensorPortrait;
            else
                RequestedOrientation = ScreenOrientation.SensorLandscape;

            App = new App();
            LoadApplication(App);

            // A string message under "AskLocation" reruns the runtime permission check directly
            // and skips the adapter checks in AskUserForPermissions. The message payload becomes
            // s.
            MessagingCenter.Subscribe<string>("S", "AskLocation", AskForPermissions);
        }

        protected override void OnResume()
        {
            base.OnResume();
            App.DoResume();

            if (!AskedForPermission)
            {
                AskUserForPermissions();
            }

            // Registered on every resume and unregistered in OnPause. Android throws if a receiver
            // that is not registered is unregistered.
            RegisterReceiver(usbrx, usbIntentFilter);
        }

        protected override void OnPause()
        {
            base.OnPause();
            App.Disconnect();
            UnregisterReceiver(usbrx);
        }

        static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
        }

        static void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
        {
        }

        static void AndroidEnvironmentOnUnhandledException(object sender, RaiseThrowableEventArgs args)
        {
        }
        public void AskUserForPermissions()
        {
            // Set before branching. If the user is sent to enable Bluetooth, resumes never retry,
            // and the runtime request then depends on the "AskLocation" message.
            AskedForPermission = true;
            // No adapter (no Bluetooth hardware) and a disabled adapter lead to the same prompt.
            // Runtime permissions are requested here only when the adapter is on.
            if (BluetoothAdapter.DefaultAdapter == null)
            {
                BluetoothLE.Droid.PermissionUIPresenter.AskUserForBluetooth();
            }
            else if (!BluetoothAdapter.DefaultAdapter.IsEnabled)
            {
                BluetoothLE.Droid.PermissionUIPresenter.AskUserForBluetooth();
            }
            else
            {
                AskForPermissions();
            }
        }

        void AskForPermissions(string s = "")
        {
            bool hasPermissions = true;
            List<string> permissions = new List<string>();

            var vercode = Build.VERSION.SdkInt;
            // Below API 31, BLE scanning needs location permissions. From API 31 it needs
            // BLUETOOTH_SCAN and BLUETOOTH_CONNECT instead. Example: on API 30 with coarse granted
            // and fine denied, permissions holds only AccessFineLocation.
            if ((int)vercode < 31)
            {
                if (CheckSelfPermission(global::Android.Manifest.Permission.AccessCoarseLocation) != Permission.Granted)
                {
                    hasPermissions = false;
                    permissions.Add(global::Android.Manifest.Permission.AccessCoarseLocation);
                }
                if (CheckSelfPermission(global::Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
                {
                    hasPermissions = false;
                    permissions.Add(global::Android.Manifest.Permission.AccessFineLocation);
                }
            }
            else
            {
                if (CheckSelfPermission(global::Android.Manifest.Permission.BluetoothScan) != Permission.Granted)
                {
                    hasPermissions = false;
                    permissions.Add(global::Android.Manifest.Permission.BluetoothScan);
                }
                if (CheckSelfPermission(global::Android.Manifest.Permission.BluetoothConnect) != Permission.Granted)
                {
                    hasPermissions = false;
                    permissions.Add(global::Android.Manifest.Permission.BluetoothConnect);
                }
            }


            // When everything is already granted, nothing is requested and no result message is
            // sent.
            if (!hasPermissions)
            {
                bool showRationale = false;
                // One missing permission that needs a rationale is enough to show the dialog for
                // the whole set.
                foreach (var permission in permissions)
                {
                    if (ShouldShowRequestPermissionRationale(permission))
                    {
                        showRationale = true;
                        break;
                    }
                }
                if (showRationale)
                {
                    AlertDialog.Builder alert = new AlertDialog.Builder(this);
                    alert.SetTitle("Bluetooth Permissions");
                    alert.SetMessage("Permission is required for Bluetooth functionality. Bluetooth will not function until Permission is granted.");
                    // The dialog cannot be cancelled, so the only way out is OK, which always
                    // sends the request.
                    alert.SetCancelable(false);
                    alert.SetNeutralButton("OK", (sender, e) =>
                    {
                        RequestPermissions(permissions.ToArray(), 0);
                    });
                    var dialog = alert.Create();
                    dialog.Show();
                }
                else
                {
                    RequestPermissions(permissions.ToArray(), 0);
                }

            }
        }


        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Empty results, as when the request is interrupted, send nothing. Otherwise only the
            // first result goes out, as its enum name, for example "Granted". It goes under
            // "LocationPermisson" even when the permissions were the Bluetooth ones.
            if (grantResults.Length > 0)
            {
                MessagingCenter.Send(grantResults[0].ToString(), "LocationPermisson");
            }
        }
    }

}
