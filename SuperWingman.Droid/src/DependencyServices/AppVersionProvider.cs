/*
 * Reports the installed app's version name to shared code through the Xamarin.Forms
 * DependencyService. It reads the version from the package manager on each access.
 */
using SuperWingman.Utilities;
using Android.Content;
using Android.Content.PM;

[assembly: Xamarin.Forms.Dependency(typeof(SuperWingman.Droid.DependencyServices.AppVersionProvider))]
namespace SuperWingman.Droid.DependencyServices
{
    public class AppVersionProvider : IAppVersionProvider
    {
        public string AppVersion
        {
            get
            {
                Context context = Android.App.Application.Context;
                PackageInfo info = context.PackageManager.GetPackageInfo(context.PackageName, 0);
                // VersionName can be null when the manifest sets none, and callers then get an
                // empty string.
                return info.VersionName ?? "";
            }
        }
    }
}
