/*
 * Finds Bluetooth meters in two ways. ScanDevices walks the Bluetooth device enumeration in the
 * Windows registry and raises OnDeviceDetected with a Bluetooth MeterEntry for each instance that
 * has a serial port name. Discover starts an asynchronous radio inquiry, and its progress
 * callbacks refresh DiscoveredDevices so that only devices whose names carry a valid version token
 * stay listed. Pair requests pairing and, on success, rescans the registry filtered to that
 * device's address, so its port entries are reported through the same event.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace EldeTix
{
    public class BluetoothDeviceScanner
    {
        public event MeterEntry.DeviceDetectedEvent OnDeviceDetected;
        public ObservableCollection<BluetoothDeviceInfo> DiscoveredDevices { get; private set; } = new ObservableCollection<BluetoothDeviceInfo>();


        public BluetoothDeviceScanner()
        {

        }



        /// <summary>
        /// Detect all devices via the Windows registry
        /// </summary>
        /// <param name="DeviceAddress">An optional BT device address. Set to nothing to scan for all devices.</param>
        public void ScanDevices(string DeviceAddress = null)
        {
            RegistryKey localMachine = Registry.LocalMachine;
            RegistryKey ENUM = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
            RegistryKey BTHENUM = ENUM.OpenSubKey(@"BTHENUM");
            // If the BTHENUM key is absent, the scan returns without raising anything.
            if (BTHENUM is RegistryKey)
            {
                foreach (string MAC in BTHENUM.GetSubKeyNames())
                {
                    RegistryKey device = BTHENUM.OpenSubKey(MAC);
                    foreach (string deviceName in device.GetSubKeyNames())
                    {
                        // The top-level subkeys name services. The address is part of each
                        // device instance's subkey name below them, so the filter applies here.
                        if (DeviceAddress == null || deviceName.ToUpper().Contains(DeviceAddress.ToUpper()))
                        {
                            // With a null DeviceAddress every instance passes the filter.
                            // Otherwise the match is a case-insensitive substring test on the
                            // instance name.
                            RegistryKey entry = device.OpenSubKey(deviceName);
                            if (entry is RegistryKey)
                            {
                                RegistryKey deviceParameters = entry.OpenSubKey("Device Parameters");
                                if (deviceParameters is RegistryKey)
                                {
                                    // Only instances whose Device Parameters hold a PortName value
                                    // produce an entry. Instances without one are skipped without
                                    // notice.
                                    string COMPortName = (string)deviceParameters.GetValue("PortName");
                                    if (COMPortName != null)
                                    {
                                        // The entry carries only the port name and the connection
                                        // type. Every other field keeps its default.
                                        MeterEntry Device = new MeterEntry();
                                        Device.COMPortName = COMPortName;
                                        Device.MeterConnectionType = MeterEntry.ConnectionType.BLUETOOTH;
                                        OnDeviceDetected?.Invoke(this, new MeterEntry.DeviceDetectionEventArgs(Device));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Initiate a Bluetooth Radio discovery
        /// </summary>
        public void Discover()
        {
            try
            {
                BluetoothAddress SourceAddress = new BluetoothAddress(new byte[6]);
                BluetoothEndPoint lSourcePoint = new BluetoothEndPoint(SourceAddress, BluetoothService.SerialPort);
                // Each call builds a new client and component. An exception from any of these
                // steps ends the call with no report to the caller.
                BluetoothClient NativeClient = new BluetoothClient(lSourcePoint);
                BluetoothComponent Component = new BluetoothComponent(NativeClient);
                // Asks for up to 255 devices. The true flags include authenticated, remembered and
                // unknown devices in the results.
                Component.DiscoverDevicesAsync(255, true, true, true, true, null);
                Component.DiscoverDevicesProgress += component_DiscoverDevicesProgress;
                Component.DiscoverDevicesComplete += component_DiscoverDevicesComplete;
            }
            catch (Exception)
            {

            }
        }



        /// <summary>
        /// Issue command to pair with a device
        /// </summary>
        public void Pair(BluetoothDeviceInfo device)
        {
            bool pairingResult = BluetoothSecurity.PairRequest(device.DeviceAddress, null);
            if (pairingResult)
            {
                // Rescanning with the paired device's address reports only the registry entries
                // whose instance names contain it.
                ScanDevices(device.DeviceAddress.ToString());
            }
        }

        private void component_DiscoverDevicesProgress(object sender, DiscoverDevicesEventArgs e)
        {
            foreach (BluetoothDeviceInfo device in e.Devices)
            {
                // Earlier copies with the same address are removed first, so a device reported in
                // several progress batches appears once with its latest details.
                System.Collections.Generic.List<BluetoothDeviceInfo> oldDevices = DiscoveredDevices.Where(oldDevice => oldDevice.DeviceAddress.Equals(device.DeviceAddress)).ToList();
                foreach (BluetoothDeviceInfo oldDevice in oldDevices)
                {
                    DiscoveredDevices.Remove(oldDevice);
                }
                // A device is kept only if some space-separated word of its name makes a valid
                // VersionInfo. Otherwise it is dropped, even if it was listed before, because its
                // old copy was already removed above.
                if (device.DeviceName.Split(' ').Any(productName => new VersionInfo(0, 0, 0, productName).Valid)) {
                    DiscoveredDevices.Add(device);
                }
            }
        }

        /// <summary>
        /// Nothing happens on completion, because the list is already kept current by the progress
        /// callbacks.
        /// </summary>
        private void component_DiscoverDevicesComplete(object sender, DiscoverDevicesEventArgs e)
        {

        }
    }
}
