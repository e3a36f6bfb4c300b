// Stand-in for the Android device and its system services (not a Mono.Android type): what the
// host sets (SDK level, tablet or phone, screen, permission answers) and does (launch an activity
// from the launcher, Home and back, send a broadcast, press a dialog button). Activity lifecycles,
// runtime permissions, broadcasts and dialogs behave here as the Android system runs them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android
{
    public static class Emulator
    {
        // ---- Settings of the device (set by the host before Boot) ----
        public static int SdkInt { get; set; } = 33;
        public static bool IsTablet { get; set; } = true;
        /// <summary>Screen size in dp in its natural orientation; rotated when an activity asks.</summary>
        public static int ScreenWidth { get; set; } = 1280;
        public static int ScreenHeight { get; set; } = 800;
        public static double Density { get; set; } = 1.0;
        public static string DeviceName { get; set; } = "Android tablet";
        public static string ManifestPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
        /// <summary>The app's data folder (/data/data/PACKAGE/files on a device).</summary>
        public static string DataDirectory { get; set; }
        /// <summary>The user's answer to runtime permission requests.</summary>
        public static bool GrantPermissions { get; set; } = true;
        public static bool HasBluetooth { get; set; } = true;
        public static bool BluetoothEnabled { get; set; } = true;
        public static TextWriter Out { get; set; } = Console.Out;

        /// <summary>The screen as it is now turned (dp).</summary>
        public static (int Width, int Height) Screen { get; private set; }
        /// <summary>Raised on the main thread when the screen turns.</summary>
        public static event Action ScreenChanged;

        /// <summary>An activity asked for an orientation: the window manager turns the screen after
        /// the current message (the activity, handling the change itself, is laid out again).</summary>
        internal static void TurnScreen(bool landscape) => Looper.Post(() =>
        {
            var (w, h) = Screen;
            if ((w > h) == landscape || w == h)
                return;
            Screen = (h, w);
            Print($"WindowManager: screen turned to {(landscape ? "landscape" : "portrait")} {h}x{w}");
            ScreenChanged?.Invoke();
        });

        // ---- State ----
        public static Looper Looper => Looper.MainLooper;
        public static Android.App.Application ApplicationContext { get; private set; }
        public static string PackageName { get; private set; }
        public static string VersionName { get; private set; }
        public static int VersionCode { get; private set; }
        public static HashSet<string> DeclaredPermissions { get; } = new HashSet<string>();
        /// <summary>The device's system features: those the manifest asks for.</summary>
        public static HashSet<string> Features { get; } = new HashSet<string>();
        public static HashSet<string> GrantedPermissions { get; } = new HashSet<string>();
        static readonly HashSet<string> DeniedOnce = new HashSet<string>();
        static readonly List<Activity> Stack = new List<Activity>();
        sealed class Registration
        {
            public Context Context;
            public BroadcastReceiver Receiver;
            public IntentFilter Filter;
        }
        static readonly List<Registration> Receivers = new List<Registration>();
        static readonly Dictionary<string, Intent> Sticky = new Dictionary<string, Intent>();
        static readonly List<AlertDialog> ShowingDialogs = new List<AlertDialog>();
        static readonly List<string> PrintedDialogLines = new List<string>();
        static readonly object PrintLock = new object();

        /// <summary>The activity on top of the task (the one the user sees), or null.</summary>
        public static Activity TopActivity => Stack.LastOrDefault();
        public static IReadOnlyList<Activity> Activities => Stack.ToList();
        public static bool InForeground { get; private set; }
        public static IReadOnlyList<AlertDialog> Dialogs { get { lock (ShowingDialogs) return ShowingDialogs.ToList(); } }
        /// <summary>Every line printed for a dialog since boot.</summary>
        public static IReadOnlyList<string> DialogLines { get { lock (PrintLock) return PrintedDialogLines.ToList(); } }

        static readonly string[] DangerousPermissions =
        {
            Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessFineLocation,
            Manifest.Permission.BluetoothScan, Manifest.Permission.BluetoothConnect,
            "android.permission.BLUETOOTH_ADVERTISE",
        };

        public static void Print(string text)
        {
            lock (PrintLock)
                Out.WriteLine(text);
        }

        /// <summary>Reads the app's manifest and starts its process: the main thread and the Application.</summary>
        public static void Boot()
        {
            var manifest = XDocument.Load(ManifestPath);
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var root = manifest.Root;
            PackageName = (string)root.Attribute("package");
            VersionName = (string)root.Attribute(android + "versionName");
            VersionCode = (int?)root.Attribute(android + "versionCode") ?? 1;
            DeclaredPermissions.Clear();
            foreach (var p in root.Elements("uses-permission"))
                DeclaredPermissions.Add((string)p.Attribute(android + "name"));
            Features.Clear();
            foreach (var f in root.Elements("uses-feature"))
                Features.Add((string)f.Attribute(android + "name"));
            DataDirectory ??= Path.Combine(Path.GetTempPath(), "android-data", PackageName);
            Directory.CreateDirectory(DataDirectory);
            Screen = (ScreenWidth, ScreenHeight);
            Stack.Clear();
            lock (Receivers) Receivers.Clear();
            lock (ShowingDialogs) ShowingDialogs.Clear();
            Looper.Prepare();
            Looper.Invoke(() => ApplicationContext = new Android.App.Application());
        }

        /// <summary>The user opens the app from the launcher: the app's MainLauncher activity starts.</summary>
        public static void Launch(Assembly app)
        {
            var type = SafeTypes(app)
                .FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (type == null)
                throw new InvalidOperationException("No activity has MainLauncher = true");
            InForeground = true;
            Looper.Post(() => Start(type, new Intent(ApplicationContext, type)));
        }

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Context.StartActivity: the activity manager starts it on the main thread, after the caller returns.</summary>
        internal static void StartActivity(Intent intent)
        {
            if (intent.Component == null)
                throw new ArgumentException("No activity found to handle " + intent.Action);
            Looper.Post(() => Start(intent.Component, intent));
        }

        static void Start(Type type, Intent intent)
        {
            var attr = type.GetCustomAttribute<ActivityAttribute>() ?? new ActivityAttribute();
            var previous = TopActivity;
            Print("ActivityManager: START " + type.FullName);
            if (attr.LaunchMode == LaunchMode.SingleTask && Stack.FirstOrDefault(a => a.GetType() == type) is Activity existing)
            {
                if (existing == previous)
                    return;
                if (previous?.IsResumed == true)
                    previous.PerformPause();
                foreach (var above in Stack.Skip(Stack.IndexOf(existing) + 1).ToList())
                    Destroy(above);
                existing.PerformRestart();
                existing.PerformResume();
                return;
            }
            if (previous?.IsResumed == true)
                previous.PerformPause();
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Attach(intent, attr);
            Stack.Add(activity);
            activity.PerformCreate();
            if (activity.IsFinishing)
                return;
            activity.PerformStart();
            activity.PerformResume();
            if (previous != null && !previous.IsFinishing)
            {
                previous.PerformStop();
                if (previous.Attribute.NoHistory)
                    Destroy(previous);
            }
        }

        /// <summary>Activity.Finish: the activity goes away and the one under it comes back.</summary>
        internal static void Finish(Activity activity)
        {
            Looper.Post(() =>
            {
                if (!Stack.Contains(activity))
                    return;
                bool wasTop = activity == TopActivity;
                if (activity.IsResumed)
                    activity.PerformPause();
                Stack.Remove(activity);
                if (wasTop && InForeground && TopActivity is Activity under)
                {
                    under.PerformRestart();
                    under.PerformResume();
                }
                Destroy(activity);
                if (Stack.Count == 0)
                {
                    InForeground = false;
                    Print("ActivityManager: task of " + PackageName + " finished");
                }
            });
        }

        static void Destroy(Activity activity)
        {
            Stack.Remove(activity);
            if (activity.IsResumed)
                activity.PerformPause();
            if (activity.IsStarted)
                activity.PerformStop();
            activity.PerformDestroy();
        }

        /// <summary>The user presses Home: the top activity is paused and stopped.</summary>
        public static void GoHome()
        {
            var top = TopActivity;
            InForeground = false;
            if (top == null || !top.IsResumed)
                return;
            top.PerformPause();
            top.PerformStop();
            if (top.Attribute.NoHistory)
                Destroy(top);
        }

        /// <summary>The user returns to the app from the recent apps: the top activity restarts and resumes.</summary>
        public static void ReturnToApp()
        {
            var top = TopActivity;
            InForeground = true;
            if (top == null || top.IsResumed)
                return;
            top.PerformRestart();
            top.PerformResume();
        }

        // ---- Permissions ----
        static bool IsDangerous(string permission) => DangerousPermissions.Contains(permission);

        internal static Permission CheckPermission(string permission)
        {
            if (!DeclaredPermissions.Contains(permission))
                return Permission.Denied;
            if (!IsDangerous(permission) || SdkInt < 23)
                return Permission.Granted;
            return GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
        }

        internal static bool ShouldShowRationale(string permission) =>
            DeniedOnce.Contains(permission) && CheckPermission(permission) == Permission.Denied;

        /// <summary>The system's permission dialog covers the activity (it pauses), the user answers,
        /// the activity gets the result and resumes.</summary>
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Looper.Post(() =>
            {
                var ask = permissions.Where(p => DeclaredPermissions.Contains(p) && CheckPermission(p) == Permission.Denied).ToList();
                bool covered = ask.Count > 0 && activity.IsResumed;
                if (covered)
                    activity.PerformPause();
                foreach (var p in ask)
                {
                    Print($"permission dialog: allow {PackageName} {p}? {(GrantPermissions ? "Allow" : "Don't allow")}");
                    if (GrantPermissions)
                        GrantedPermissions.Add(p);
                    else
                        DeniedOnce.Add(p);
                }
                var results = permissions.Select(CheckPermission).ToArray();
                activity.OnRequestPermissionsResult(requestCode, permissions, results);
                if (covered && activity == TopActivity && InForeground)
                    activity.PerformResume();
            });
        }

        // ---- Broadcasts ----
        internal static Intent RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            Intent sticky = null;
            var registration = new Registration { Context = context, Receiver = receiver, Filter = filter };
            lock (Receivers)
            {
                Receivers.Add(registration);
                foreach (var action in filter.Actions)
                    if (Sticky.TryGetValue(action, out var intent))
                        sticky = intent;
            }
            if (sticky != null && receiver != null)
                Looper.Post(() => Deliver(registration, sticky));
            return sticky;
        }

        internal static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (Receivers)
            {
                if (Receivers.RemoveAll(r => r.Receiver == receiver) == 0)
                    throw new ArgumentException("Receiver not registered: " + receiver);
            }
        }

        /// <summary>Sends a broadcast to the receivers registered for its action; a sticky one is
        /// also kept for receivers registered later.</summary>
        public static void SendBroadcast(Intent intent, bool sticky = false)
        {
            List<Registration> targets;
            lock (Receivers)
            {
                if (sticky)
                    Sticky[intent.Action] = intent;
                targets = Receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).ToList();
            }
            foreach (var r in targets)
                Looper.Post(() => Deliver(r, intent));
        }

        /// <summary>A receiver unregistered before its turn comes gets nothing.</summary>
        static void Deliver(Registration registration, Intent intent)
        {
            lock (Receivers)
                if (!Receivers.Contains(registration))
                    return;
            registration.Receiver.OnReceive(registration.Context, intent);
        }

        // ---- Dialogs ----
        internal static void DialogShown(AlertDialog dialog)
        {
            lock (ShowingDialogs)
            {
                ShowingDialogs.Remove(dialog);
                ShowingDialogs.Add(dialog);
            }
            var lines = new List<string> { "dialog: " + dialog.Title };
            foreach (var line in (dialog.Message ?? "").Split('\n'))
                lines.Add("dialog:   " + line);
            lines.Add("dialog: " + string.Join(" ", dialog.Buttons.Select(b => "[" + b.Text + "]")));
            lock (PrintLock)
            {
                PrintedDialogLines.AddRange(lines);
                foreach (var line in lines)
                    Out.WriteLine(line);
            }
        }

        internal static void DialogDismissed(AlertDialog dialog)
        {
            lock (ShowingDialogs)
                ShowingDialogs.Remove(dialog);
        }

        /// <summary>The user presses a button of the topmost dialog that has it; false if none has.</summary>
        public static bool PressDialogButton(string text)
        {
            var dialog = Dialogs.LastOrDefault(d => d.Buttons.Any(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase)));
            if (dialog == null)
                return false;
            dialog.Press(dialog.Buttons.First(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase)));
            return true;
        }
    }
}
