/*
 * Interface that gives shared code a BluetoothLE.Core IAdapter instance.
 */
using BluetoothLE.Core;

namespace SuperWingman.Bluetooth
{
    public interface IBLEAdapter
    {
        IAdapter BTAdapter { get; }
    }
}
