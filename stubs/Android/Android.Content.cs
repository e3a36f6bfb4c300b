// Stand-in for Mono.Android: Android.Content (Context, Intent, IntentFilter, BroadcastReceiver) and
// Android.Content.PM (PackageManager answering from the app's manifest, permission and activity enums).
using System;
using System.Collections.Generic;
using Android.Content.PM;
using Android.Views.InputMethods;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";

        public virtual PackageManager PackageManager => PackageManager.Instance;
        public virtual string PackageName => Emulator.PackageName;

        /// <summary>
        /// Any name other than input_method gives null in this stub, while Android returns its
        /// other system services for their names.
        /// </summary>
        public virtual Java.Lang.Object GetSystemService(string name) =>
            name == InputMethodService ? InputMethodManager.Instance : null;

        public Permission CheckSelfPermission(string permission) => Emulator.CheckPermission(permission);

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) =>
            Emulator.RegisterReceiver(this, receiver, filter);

        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => Emulator.UnregisterReceiver(receiver);

        public virtual void StartActivity(Intent intent) => Emulator.StartActivity(intent);
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = type; }

        public string Action { get; set; }
        /// <summary>The activity class this intent names explicitly.</summary>
        public Type Component { get; }

        public Intent PutExtra(string name, bool value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, string value) { _extras[name] = value; return this; }

        public bool GetBooleanExtra(string name, bool defaultValue) =>
            _extras.TryGetValue(name, out var value) && value is bool b ? b : defaultValue;

        public string GetStringExtra(string name) =>
            _extras.TryGetValue(name, out var value) ? value as string : null;
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) { Actions.Add(action); }
        public List<string> Actions { get; } = new List<string>();
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        protected BroadcastReceiver() { }
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
    }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        SensorLandscape = 6,
        SensorPortrait = 7,
    }

    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum PackageInfoFlags { None = 0 }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    /// <summary>Answers about the installed app from its manifest, and about the device's features.</summary>
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        /// <summary>
        /// Only the names the manifest lists as uses-feature count as features here, while Android
        /// reports what the device has whatever the manifest says.
        /// </summary>
        public bool HasSystemFeature(string name) => Emulator.Features.Contains(name);

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // An unknown package throws ArgumentException in this stub, where Android throws
            // PackageManager.NameNotFoundException.
            if (packageName != Emulator.PackageName)
                throw new ArgumentException("NameNotFoundException: " + packageName);
            return new PackageInfo { PackageName = packageName, VersionName = Emulator.VersionName, VersionCode = Emulator.VersionCode };
        }
    }
}
