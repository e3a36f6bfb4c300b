/*
 * Contract exposing an app version string through a read-only property.
 */
namespace SuperWingman.Utilities
{
    public interface IAppVersionProvider
    {
        string AppVersion { get; }
    }
}
