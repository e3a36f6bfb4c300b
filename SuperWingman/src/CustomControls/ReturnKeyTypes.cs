using Xamarin.Forms;

namespace SuperWingman.CustomControls {
    //
    // Summary:
    //     All possible Return key for an Entry on the devices.
    public enum ReturnKeyTypes {
        /// <summary>
        /// Values mirror the platform return key choices; entries keep their position, so append
        /// new ones at the end.
        /// </summary>
        Default,
        Go,
        Google,
        Join,
        Next,
        Route,
        Search,
        Send,
        Yahoo,
        Done,
        EmergencyCall,
        Continue
    }
}
