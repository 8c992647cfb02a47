/*
 * Lists connected meters that can take the selected software release and sends the package to the
 * ones the user selects. The constructor filters the incoming connections once. Each button then
 * acts on the list view's current selection: transfer with reboot after install, transfer with
 * install only, or cancel transfers.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EldeTix
{
    /// <summary>
    /// Interaction logic for BatchUpdate.xaml
    /// </summary>
    public partial class BatchUpdate : Window
    {

        public ObservableCollection<MeterEntry> CompatibleDevices { get; private set; } = new ObservableCollection<MeterEntry>();
        /// <summary>
        /// The parameterless constructor leaves this null and the device list empty.
        /// </summary>
        public SoftwareReleasesManager SelectedFeature { get; private set; } = null;



        public BatchUpdate()
        {
            InitializeComponent();
            DataContext = this;
        }



        public BatchUpdate(IEnumerable<MeterEntry> Connections, SoftwareReleasesManager SelectedFeature)
        {
            InitializeComponent();
            DataContext = this;
            this.SelectedFeature = SelectedFeature;
            // A device is listed only if its firmware version is valid and the feature reports it
            // as compatible. The filter runs once, so devices that become eligible later are not
            // added.
            CompatibleDevices = new ObservableCollection<MeterEntry>(Connections.Where(device => device.FirmwareVersion.Valid && SelectedFeature.IsMeterCompatible(device)));
        }



        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }



        private void Button_UpdateReboot_Click(object sender, RoutedEventArgs e)
        {
            foreach (MeterEntry device in ListView_Devices.SelectedItems)
            {
                // The reboot flag is set on each device before its transfer starts.
                device.RebootOnUpdateInstall = true;
                if (SelectedFeature.IsMeterCompatible(device))
                {
                    device.TransferUpdatePackageToMeter(SelectedFeature.TargetPath);
                }
            }
        }



        private void Button_installOnly_Click(object sender, RoutedEventArgs e)
        {
            foreach (MeterEntry device in ListView_Devices.SelectedItems)
            {
                // This clears the reboot flag before the transfer, so the package is installed
                // without a restart.
                device.RebootOnUpdateInstall = false;
                device.TransferUpdatePackageToMeter(SelectedFeature.TargetPath);
            }
        }



        private void Button_cancelTransfers_Click(object sender, RoutedEventArgs e)
        {
            foreach (MeterEntry device in ListView_Devices.SelectedItems)
            {
                // Cancels only the transfers of the selected devices. Devices not selected keep
                // transferring.
                device.CancelTransfer();
            }
        }
    }
}
