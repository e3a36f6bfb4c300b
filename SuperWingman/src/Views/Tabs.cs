/*
 * Tab identifiers; the default value zero is _1_8, because None comes last.
 */
namespace SuperWingman.Views
{
    public enum Tabs { _1_8, _5_12, _9_16, _13_20, _17_24, _25_32, _1_12, _1_16, _17_32, _5_20, _1_32, Returns, Outputs, TakeList, Reports, Prefs, Busy, Connection, Password, ChannelSettings, FileTransfer, Routing, Buses, BusSettings, None }
}
