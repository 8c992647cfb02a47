// A plain stand-in for the Bluetooth API of 32feet.NET 3.x (InTheHand.Net.Personal), which no
// package registry here serves. Without a radio, discovery completes with no device and pairing
// answers false.
using System;
using System.Threading;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>
        /// The Serial Port Profile's service class.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public class DiscoverDevicesEventArgs : EventArgs
    {
        public BluetoothDeviceInfo[] Devices { get; private set; }

        public DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices)
        {
            Devices = devices;
        }
    }

    public class BluetoothComponent
    {
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        public BluetoothComponent(BluetoothClient client)
        {
        }

        /// <summary>
        /// The events are posted to the caller's context, so they come after this call returns
        /// and the caller has subscribed.
        /// </summary>
        public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly, object state)
        {
            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            context.Post(_ =>
            {
                DiscoverDevicesEventArgs noDevices = new DiscoverDevicesEventArgs(new BluetoothDeviceInfo[0]);
                DiscoverDevicesProgress?.Invoke(this, noDevices);
                DiscoverDevicesComplete?.Invoke(this, noDevices);
            }, state);
        }
    }

    public static class BluetoothSecurity
    {
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            return false;
        }
    }
}
