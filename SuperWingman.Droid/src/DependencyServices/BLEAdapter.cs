/*
 * Registers an Android Bluetooth LE adapter with the DependencyService, creating it once for each
 * BLEAdapter instance.
 */
using SuperWingman.Bluetooth;
using BluetoothLE.Core;

[assembly: Xamarin.Forms.Dependency(typeof(SuperWingman.Droid.DependencyServices.BLEAdapter))]
namespace SuperWingman.Droid.DependencyServices
{
    public class BLEAdapter : IBLEAdapter
    {
        public BLEAdapter()
        {
            this.BTAdapter = new BluetoothLE.Platform.Adapter(true);
        }

        public IAdapter BTAdapter { get; }
    }
}
