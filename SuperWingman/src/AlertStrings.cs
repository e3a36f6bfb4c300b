/*
 * Title and message text for alerts about track arming failures and invalid routing, kept as
 * shared constants.
 */
namespace SuperWingman
{
    public static class AlertStrings
    {
        public const string CantArmTrackTitle = "Track(s) cannot be armed";
        public const string CantArmTrackMessage = "Please check record media is available and that tracks are routed in 'Track to Media Routing' menu.";
        public const string RoutingRestrictedTitle = "Invalid Routing";
    }
}
