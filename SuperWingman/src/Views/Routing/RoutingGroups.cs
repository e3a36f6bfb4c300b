/*
 * Enums of routing groups and route values; Unrouted is the default value zero, while NoGroup
 * comes last.
 */
namespace SuperWingman.Views.Routing
{
    public enum RoutingGroups { Channel, Bus, ComReturn, Return, ComSend, Slate, AnalogOut, AESOut, DanteOut, USBOut, NoGroup }

    public enum RoutingValues { Unrouted, Prefader, Postfader, PostSend, RouteNotSelectable, Line, Mic, MicPhantom, LinePhantom, Routed }
}
