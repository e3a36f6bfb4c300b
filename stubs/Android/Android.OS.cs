// Stand-in for Mono.Android: Android.OS (Bundle, Build.VERSION, IBinder) and Android.Runtime
// (AndroidEnvironment.UnhandledExceptionRaiser, GeneratedEnum, ResourceIdManager).
using System;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }
    public class PersistableBundle : Java.Lang.Object { }
    public interface IBinder { }

    public enum BuildVersionCodes
    {
        Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25, O = 26, OMr1 = 27, P = 28,
        Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The device's API level, a setting of the host.</summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Emulator.SdkInt;
        }
    }
}

namespace Android.Runtime
{
    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>Raised when an exception escapes to the main thread's loop, before the app dies.</summary>
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static void Raise(RaiseThrowableEventArgs args) => UnhandledExceptionRaiser?.Invoke(null, args);
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        /// <summary>Ids are the constants of the Resource class; there is no library to renumber here.</summary>
        public static void UpdateIdValues() { }
    }
}
