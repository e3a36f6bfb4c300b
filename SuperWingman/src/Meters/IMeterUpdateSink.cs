/*
 * Write-only contract through which meter readings are handed to a consumer.
 */
namespace SuperWingman.Meters
{
    public interface IMeterUpdateSink
    {
        MeterUpdateArgs MeterUpdates { set; }
    }
}
