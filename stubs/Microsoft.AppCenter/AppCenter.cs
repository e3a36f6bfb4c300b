// Stand-in for the Microsoft.AppCenter analytics and crash service: it keeps its switches and sends nothing anywhere.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static bool Configured { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            Configured = true;
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        public static Task<bool> IsEnabledAsync() => Task.FromResult(AppCenter.Configured);

        /// <summary>
        /// Drops the event in this stub; the real Analytics.TrackEvent queues it for sending to App
        /// Center.
        /// </summary>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null) { }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
        public static Task<bool> IsEnabledAsync() => Task.FromResult(AppCenter.Configured);

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null) { }
    }
}
