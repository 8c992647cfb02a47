// A plain stand-in for the Bluetooth API of 32feet.NET 3.x (InTheHand.Net.Personal), which no
// package registry here serves: a client on a local end point, and the found devices' info.
namespace InTheHand.Net.Sockets
{
    public class BluetoothClient
    {
        public BluetoothClient(BluetoothEndPoint localEndPoint)
        {
        }
    }

    public class BluetoothDeviceInfo
    {
        public BluetoothAddress DeviceAddress { get; private set; }
        public string DeviceName { get; private set; }

        public BluetoothDeviceInfo(BluetoothAddress deviceAddress, string deviceName)
        {
            DeviceAddress = deviceAddress;
            DeviceName = deviceName;
        }
    }
}
