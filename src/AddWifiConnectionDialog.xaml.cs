/*
 * Collects a host, port and key for a WiFi meter, then asks a MeterEntry for that host and port to
 * request its device info. A successful reply raises OnWifiDeviceConnected on the window's thread
 * and closes the dialog. A failed reply removes the entry from Connections, so the next attempt
 * builds a fresh one. Entries for a repeated host and port are reused with the latest key. Closing
 * the dialog detaches its handlers from every entry still in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace EldeTix
{
    /// <summary>
    /// Interaction logic for AddWifiConnectionDialog.xaml
    /// </summary>
    public partial class AddWifiConnectionDialog : Window
    {
        public event MeterEntry.DeviceDetectedEvent OnWifiDeviceConnected;
        public string HostName { get; set; } = "";
        /// <summary>
        /// Port 23 is used unless the bound field changes it.
        /// </summary>
        public int HostPort { get; set; } = 23;
        public string RemoteKey { get; set; } = "";


        /// <summary>
        /// Holds the entries this dialog has created, keyed in effect by host name and port. It
        /// lets a second Connect reuse an entry, and it is what OnClosed walks to detach the
        /// handlers.
        /// </summary>
        private List<MeterEntry> Connections = new List<MeterEntry>();


        public AddWifiConnectionDialog()
        {
            InitializeComponent();
            DataContext = this;
        }



        private void OnDeviceInfoReceived(object sender, EventArgs e)
        {
            if (sender as MeterEntry != null)
            {
                // Dispatcher.Invoke runs the event raise and Close on the window's own thread,
                // which WPF requires for Close.
                Dispatcher.Invoke(() =>
                {
                    MeterEntry device = sender as MeterEntry;
                    if (device is MeterEntry && OnWifiDeviceConnected is MeterEntry.DeviceDetectedEvent)
                    {
                        OnWifiDeviceConnected(this, new MeterEntry.DeviceDetectionEventArgs(device));
                    }
                    Close();
                });
            }
        }



        private void OnDeviceInfoNotReceived(object sender, EventArgs e)
        {
            MeterEntry device = sender as MeterEntry;
            if (Connections != null && device != null)
            {
                // Once the failed entry is removed, a later Connect with the same host and port no
                // longer finds it and creates a new entry.
                Connections.Remove(device);
            }
        }



        private void Button_Connect_Click(object sender, RoutedEventArgs e)
        {
            // Connect does nothing unless both the host name and the key are non-empty. The port
            // is not checked. For example, retrying the same host and port with a new key reuses
            // the entry and only replaces its RemoteKey.
            if (HostName.Length > 0 && RemoteKey.Length > 0)
            {
                MeterEntry WifiConnection = Connections.FirstOrDefault(device => device.HostName.Equals(HostName) && device.HostPort == HostPort);
                if (WifiConnection == null)
                {
                    WifiConnection = new MeterEntry() { HostName = HostName, HostPort = HostPort, MeterConnectionType = MeterEntry.ConnectionType.WIFI };
                    Connections.Add(WifiConnection);
                    // Handlers are attached once per entry, so a reused entry raises each
                    // callback once.
                    WifiConnection.OnDeviceInfoReceived += OnDeviceInfoReceived;
                    WifiConnection.OnDeviceInfoNotReceived += OnDeviceInfoNotReceived;
                }
                WifiConnection.RemoteKey = RemoteKey;
                WifiConnection.DeviceInfoRequest(false);
            }
        }



        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // A connected entry outlives this dialog, so the entries let go of it here.
            foreach (MeterEntry connection in Connections)
            {
                connection.OnDeviceInfoReceived -= OnDeviceInfoReceived;
                connection.OnDeviceInfoNotReceived -= OnDeviceInfoNotReceived;
            }
            base.OnClosed(e);
        }
    }
}
