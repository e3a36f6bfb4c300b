/*
 * View kinds for the buses screen; None is the default value zero.
 */
namespace SuperWingman.Views.Buses
{
    public enum BusesViewType { None, Bus, Output, Invalid }
}
