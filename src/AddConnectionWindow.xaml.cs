/*
 * Finds meters over USB, Bluetooth and Wi-Fi, lists them in Connections, and lets the user add a
 * new one to the caller's saved list or update a saved one. Every detection goes through
 * AddDeviceToList. It drops duplicates, subscribes to the entry's info events and points the entry
 * at the saved list so it can work out its comparison status. The info events then remove failed
 * entries or re-raise the Add and Update flags for the selection. SourceConnections must be
 * assigned before the window is shown. While it is null, neither flag can become true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;

namespace EldeTix
{
    /// <summary>
    /// Interaction logic for AddConnectionWindow.xaml
    /// </summary>
    public partial class AddConnectionWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Meters detected while this window is open. Entries leave it when their info request
        /// fails or gets no answer.
        /// </summary>
        public ObservableCollection<MeterEntry> Connections { set; get; } = new ObservableCollection<MeterEntry>();
        public MeterEntry SelectedConnection
        {
            set
            {
                if (_selectedConnection != value)
                {
                    _selectedConnection = value;
                    UpdateProperty("SelectedConnection");
                    UpdateProperty("CanAddConnection");
                    UpdateProperty("CanUpdateConnection");
                }
                // This runs even when the same entry is assigned again, so reselecting an entry
                // sends a fresh info request.
                if (_selectedConnection != null)
                {
                    _selectedConnection.DeviceInfoRequest();
                }
            }
            get
            {
                return _selectedConnection;
            }
        }
        MeterEntry _selectedConnection = null;
        /// <summary>
        /// The saved list from the caller, which MainWindow assigns before ShowDialog. New entries
        /// get it as their CompareList, and adding or updating writes into it.
        /// </summary>
        public ObservableCollection<MeterEntry> SourceConnections { set; get; } = null;

        /// <summary>
        /// True only when the selected entry's comparison status is NEW. The status can change
        /// after its info arrives, so OnMeterInfoComplete re-raises this flag.
        /// </summary>
        public bool CanAddConnection
        {
            get
            {
                if (SourceConnections != null && SelectedConnection != null)
                {
                    if (SelectedConnection.ListCompareStatusResult.Equals(MeterEntry.ListCompareStatus.NEW))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// True for VERSION_CHANGED or PORT_CHANGED. Any other status gives false, including NEW,
        /// so Add and Update are never enabled together.
        /// </summary>
        public bool CanUpdateConnection
        {
            get
            {
                if (SourceConnections != null && SelectedConnection != null)
                {
                    MeterEntry.ListCompareStatus listStatus = SelectedConnection.ListCompareStatusResult;
                    if (listStatus.Equals(MeterEntry.ListCompareStatus.VERSION_CHANGED) ||
                        listStatus.Equals(MeterEntry.ListCompareStatus.PORT_CHANGED))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private USBDeviceScanner USBScanner = new USBDeviceScanner();
        private BluetoothDeviceScanner BluetoothScanner = new BluetoothDeviceScanner();

        public AddConnectionWindow()
        {
            InitializeComponent();
            // USB and Bluetooth detections are routed through the same add-then-request path, so
            // both handlers must stay subscribed before any scan button is pressed.
            USBScanner.OnDeviceDetected += USBScanner_OnDeviceDetected;
            BluetoothScanner.OnDeviceDetected += BluetoothScanner_OnDeviceDetected;
            DataContext = this;
        }

        /// <summary>
        /// Only Wi-Fi entries get this handler, in OnWifiDeviceFound.
        /// </summary>
        private void OnRemoteKeyRequested(object sender, EventArgs e)
        {
            ShowWifiPWDDialog(sender as MeterEntry);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Entries added to the saved list outlive this window, so they let go of it here.
            foreach (MeterEntry meter in Connections)
            {
                meter.OnDeviceInfoConnectionFailed -= OnDeviceInfoConnectionFailed;
                meter.OnDeviceInfoNotReceived -= OnDeviceInfoNotReceived;
                meter.OnDeviceInfoReceived -= OnMeterInfoComplete;
                meter.OnRemoteKeyRequested -= OnRemoteKeyRequested;
            }
            base.OnClosed(e);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Two entries match if they are the same object, or if they have the same connection type
        /// and an equal non-empty HostName, COMPortName or HardwareSerial. For example, two USB
        /// entries both on COM3 match. A USB entry and a Bluetooth entry with the same serial do
        /// not, because the type filter runs first. Null or empty fields never cause a match.
        /// </summary>
        private bool MeterInList(IEnumerable<MeterEntry> list, MeterEntry meter)
        {
            return meter != null && list != null && (list.Contains(meter)
                || list.Where(connection => connection.MeterConnectionType.Equals(meter.MeterConnectionType))
                        .Any(connection => (connection.HostName != null && connection.HostName.Length > 0 && connection.HostName.Equals(meter.HostName))
                             || (connection.COMPortName != null && connection.COMPortName.Length > 0 && connection.COMPortName.Equals(meter.COMPortName))
                             || (connection.HardwareSerial != null && connection.HardwareSerial.Length > 0 && connection.HardwareSerial.Equals(meter.HardwareSerial))));
        }

        /// <summary>
        /// Checks only Connections. The saved entries in SourceConnections are not consulted, so a
        /// saved meter can still be listed here and shown with its comparison status.
        /// </summary>
        private bool MeterInAnyList(MeterEntry meter)
        {
            return MeterInList(Connections, meter);
        }

        /// <summary>
        /// Null and duplicate entries are ignored silently. CompareList is assigned before
        /// RetrieveNameFromCompareList, so the name lookup sees the saved list. The three
        /// subscriptions made here are undone in OnClosed.
        /// </summary>
        private void AddDeviceToList(MeterEntry meter)
        {
            if (meter != null && !MeterInAnyList(meter))
            {
                meter.OnDeviceInfoConnectionFailed += OnDeviceInfoConnectionFailed;
                meter.OnDeviceInfoNotReceived += OnDeviceInfoNotReceived;
                meter.OnDeviceInfoReceived += OnMeterInfoComplete;
                meter.CompareList = SourceConnections;
                meter.RetrieveNameFromCompareList();
                Connections.Add(meter);
            }
        }

        /// <summary>
        /// The list is bound to the UI, so the removal is marshalled onto the window's thread with
        /// Dispatcher.Invoke. This keeps it working when the event is raised from another thread.
        /// </summary>
        private void OnDeviceInfoNotReceived(object sender, EventArgs e)
        {
            MeterEntry device = sender as MeterEntry;
            if (device != null)
            {
                Dispatcher.Invoke(delegate
                {
                    Connections.Remove(device);
                });
            }
        }

        private void OnDeviceInfoConnectionFailed(object sender, EventArgs e)
        {
            MeterEntry device = sender as MeterEntry;
            if (device != null)
            {
                Dispatcher.Invoke(delegate
                {
                    Connections.Remove(device);
                });
            }
        }

        /// <summary>
        /// The name is looked up again because the arrived info can change which saved entry
        /// matches. The flags are refreshed only for the selected entry, since they depend only on
        /// it.
        /// </summary>
        private void OnMeterInfoComplete(object sender, EventArgs e)
        {
            MeterEntry meter = sender as MeterEntry;
            if (meter != null)
            {
                meter.RetrieveNameFromCompareList();
                if (meter == SelectedConnection)
                {
                    UpdateProperty("CanAddConnection");
                    UpdateProperty("CanUpdateConnection");
                }
            }
        }

        private void BluetoothScanner_OnDeviceDetected(object sender, MeterEntry.DeviceDetectionEventArgs e)
        {
            MeterEntry meter = e.DetectedDevice;
            AddDeviceToList(meter);
            // Info is requested only when this exact object is now in Connections. A new object
            // that matched an existing entry by host, port or serial is discarded without a
            // request.
            if (Connections.Contains(meter))
            {
                meter.DeviceInfoRequest();
            }
        }

        private void USBScanner_OnDeviceDetected(object sender, MeterEntry.DeviceDetectionEventArgs e)
        {
            MeterEntry meter = e.DetectedDevice;
            AddDeviceToList(meter);
            if (Connections.Contains(meter))
            {
                meter.DeviceInfoRequest();
            }
        }

        private void WifiScanner_OnDeviceDetected(object sender, MeterEntry.DeviceDetectionEventArgs e)
        {
            MeterEntry meter = e.DetectedDevice;
            AddDeviceToList(meter);
        }

        /// <summary>
        /// Called by AddSelectedDeviceWindow. The device is saved only if no saved entry has the
        /// same HardwareSerial and connection type. String == compares by value, so two null
        /// serials of the same type count as the same device. On success this window closes.
        /// </summary>
        private void OnSelectedDeviceAdded(object sender, MeterEntry.DeviceDetectionEventArgs e)
        {
            MeterEntry AddedDevice = e.DetectedDevice;
            if (AddedDevice != null)
            {
                bool IsTheSame = SourceConnections.Where(connection => (connection.HardwareSerial == AddedDevice.HardwareSerial) && (connection.MeterConnectionType == AddedDevice.MeterConnectionType)).Any();
                if (!IsTheSame)
                {
                    AddedDevice.DeviceInfoRequest();
                    SourceConnections.Add(AddedDevice);
                    UpdateProperty("CanAddConnection");
                    Close();
                }
            }
        }

        private void Button_ScanUSB_Click(object sender, RoutedEventArgs e)
        {
            USBScanner.ScanDevices();
        }

        /// <summary>
        /// UpdateCompareListStatus runs after the modal dialog returns, whatever its outcome. This
        /// makes the Add and Update state reflect whether the entry ended up in the saved list.
        /// </summary>
        private void ShowAddSelectedConnectionWindow()
        {
            if (CanAddConnection)
            {
                SelectedConnection.DeviceInfoRequest();
                AddSelectedDeviceWindow window = new AddSelectedDeviceWindow();
                window.OnSelectedDeviceAdded += OnSelectedDeviceAdded;
                window.SelectedDevice = SelectedConnection;
                window.Owner = this;
                window.ShowDialog();
                SelectedConnection.UpdateCompareListStatus();
            }
        }

        private void UpdateDeviceEntry()
        {
            if (CanUpdateConnection)
            {
                // The old match is removed before the selected entry is appended. The updated
                // entry therefore moves to the end of the saved list rather than taking the old
                // position.
                SourceConnections.Remove(SelectedConnection.CompareListMatch);
                SourceConnections.Add(SelectedConnection);
                SelectedConnection.UpdateCompareListStatus();
                UpdateProperty("CanUpdateConnection");
            }
        }

        /// <summary>
        /// Repeats the CanAddConnection test here, and ShowAddSelectedConnectionWindow checks it
        /// again.
        /// </summary>
        private void Button_AddDevice_Click(object sender, RoutedEventArgs e)
        {
            if (SourceConnections != null && SelectedConnection != null)
            {
                if (SelectedConnection.ListCompareStatusResult.Equals(MeterEntry.ListCompareStatus.NEW))
                {
                    ShowAddSelectedConnectionWindow();
                }
            }
        }

        private void Button_UpdateDeviceEntry_Click(object sender, RoutedEventArgs e)
        {
            if (CanUpdateConnection)
            {
                UpdateDeviceEntry();
            }
        }

        private void ShowWifiPWDDialog(MeterEntry device)
        {
            if (device != null)
            {
                // Dispatcher.Invoke is synchronous, so a caller on another thread waits here until
                // the user closes the key dialog.
                Dispatcher.Invoke(delegate
                {
                    RemoteKeyRequestDialog dialog = new RemoteKeyRequestDialog();
                    dialog.SelectedDevice = device;
                    dialog.Owner = this;
                    dialog.ShowDialog();
                });
            }
        }

        private void Button_ScanWifi_Click(object sender, RoutedEventArgs e)
        {
            if (Connections != null)
            {
                AddWifiConnectionDialog dialog = new AddWifiConnectionDialog();
                dialog.OnWifiDeviceConnected += OnWifiDeviceFound;
                dialog.Owner = this;
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// The remote-key handler is attached before AddDeviceToList. It stays attached even when
        /// the entry is rejected as a duplicate. Unlike USB and Bluetooth, no info request is sent
        /// here.
        /// </summary>
        private void OnWifiDeviceFound(object sender, MeterEntry.DeviceDetectionEventArgs e)
        {
            MeterEntry device = e.DetectedDevice;
            device.OnRemoteKeyRequested += OnRemoteKeyRequested;
            AddDeviceToList(device);
        }

        private void Button_ScanBluetooth_Click(object sender, RoutedEventArgs e)
        {
            BluetoothScanner.ScanDevices();
        }

        private void Button_ConnectWifi_Click(object sender, RoutedEventArgs e)
        {
            if (Connections != null)
            {
                AddWifiConnectionDialog dialog = new AddWifiConnectionDialog();
                dialog.OnWifiDeviceConnected += OnWifiDeviceFound;
                dialog.Owner = this;
                dialog.ShowDialog();
            }
        }

        private void Button_PairBluetooth_Click(object sender, RoutedEventArgs e)
        {
            // The discovery dialog gets this window's Bluetooth scanner, whose OnDeviceDetected
            // handler was wired in the constructor.
            BluetoothDiscoveryDialog bd = new BluetoothDiscoveryDialog(BluetoothScanner);
            bd.Owner = this;
            bd.ShowDialog();
        }

        /// <summary>
        /// The names passed in must match the bound property names exactly. A mistyped name
        /// silently refreshes nothing.
        /// </summary>
        private void UpdateProperty(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
