/*
 * Lets the user find and pair Bluetooth meters through a BluetoothDeviceScanner. Both constructors
 * start a discovery at once. The window exposes the scanner and the selected device for binding,
 * the Discover button restarts the inquiry, and the Pair button pairs the selected device.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Microsoft.Win32;
using System.Windows;

namespace EldeTix
{
    /// <summary>
    /// Interaction logic for BluetoothDiscoveryDialog.xaml
    /// </summary>
    public partial class BluetoothDiscoveryDialog : Window
    {

        public BluetoothDeviceScanner BluetoothScanner { get; private set; }
        public BluetoothDeviceInfo SelectedDevice { get; set; }



        public BluetoothDiscoveryDialog()
        {
            InitializeComponent();
            BluetoothScanner = new BluetoothDeviceScanner();
            BluetoothScanner.Discover();
            DataContext = this;
        }



        /// <summary>
        /// Passing in an existing scanner lets the caller receive the OnDeviceDetected events
        /// raised by the registry rescan that follows a successful pairing.
        /// </summary>
        public BluetoothDiscoveryDialog(BluetoothDeviceScanner DeviceScanner)
        {
            InitializeComponent();
            BluetoothScanner = DeviceScanner;
            BluetoothScanner.Discover();
            DataContext = this;
        }



        private void Button_Discover_Click(object sender, RoutedEventArgs e)
        {
            if (BluetoothScanner != null)
            {
                BluetoothScanner.Discover();
            }
        }



        private void Button_Pair_Click(object sender, RoutedEventArgs e)
        {
            if (BluetoothScanner != null && SelectedDevice != null)
            {
                BluetoothScanner.Pair(SelectedDevice);
            }
        }



        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
