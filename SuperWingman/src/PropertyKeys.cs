/*
 * Holds string keys, each identical to its field's name, for properties such as connection type,
 * hidden trims and faders, arm and transport locks and the AFL and PFL options; using these fields
 * instead of literals keeps each key spelled one way.
 */
namespace SuperWingman
{
    public static class PropertyKeys
    {
        public static string ConnectionType = "ConnectionType";
        public static string HideTrims = "HideTrims";
        public static string HideFaders = "HideFaders";
        public static string HideBusFaders = "HideBusFaders";
        public static string HideOutputFaders = "HideOutputFaders";
        public static string ArmLock = "ArmLock";
        public static string TranLock = "TranLock";
        public static string AutoAFLBus = "AutoAFLBus";
        public static string AutoPFLChannel = "AutoPFLChannel";
        public static string HideChannelMute = "HideChannelMute";
        public static string MultipleRoutingGroups = "MultipleRoutingGroups";
    }
}
