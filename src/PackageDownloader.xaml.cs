/*
 * A WPF window that lists the update packages found for a meter and sends a chosen one to the
 * target meter. It can also cancel a transfer, add a package from a file, or open a batch update
 * for every meter. The window is its own DataContext, so derived properties such as CanUpdateMeter
 * and BatchUpdateVisible are recomputed on each read and refreshed only when UpdateProperty raises
 * PropertyChanged for them. The full constructor scans packages, stores the target and meter list,
 * copies the target firmware version and subscribes to the meter's transfer events, which OnClosed
 * releases.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace EldeTix
{
    /// <summary>
    /// Interaction logic for PackageDownloader.xaml
    /// </summary>
    public partial class PackageDownloader : Window, INotifyPropertyChanged
    {
        public ObservableCollection<SoftwareReleasesManager> InstalledFeatures { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Counts the connected meters whose firmware OEM equals TargetOEMID, recounting the list
        /// on each read.
        /// </summary>
        private int ConnectedCompatibleMeters
        {
            get => AllMeters.Where(meter => meter.FirmwareVersion.OEM == TargetOEMID && meter.Connected).Count();
        }

        public Visibility BatchUpdateVisible
        {
            // With 4 or more compatible connected meters this is Visible; with 3 it is Hidden,
            // which still keeps its space in the layout.
            get => ConnectedCompatibleMeters >= 4 ? Visibility.Visible : Visibility.Hidden;
        }

        private SoftwareReleasesManager _selectedFeature;
        public SoftwareReleasesManager SelectedFeature
        {
            get
            {
                return _selectedFeature;
            }
            set
            {
                _selectedFeature = value;
                // CanUpdateMeter depends on the selection, so bound controls re-query it.
                UpdateProperty("CanUpdateMeter");
            }
        }

        public MeterEntry TargetDevice { get; set;}

        public int TargetVersionMajor { get; set; }
        public int TargetVersionMinor { get; set; }
        public int TargetRevision { get; set; }
        public int TargetOEMID { get; private set; }
        public string TargetOEMName { get => TargetVersion.OEMName; }

        /// <summary>
        /// A new VersionInfo is built on each read from the four target fields, and TargetOEMName
        /// reads its name from it.
        /// </summary>
        public VersionInfo TargetVersion { get => new VersionInfo(TargetVersionMajor, TargetVersionMinor, TargetRevision, TargetOEMID); }

        public bool CanUpdateMeter 
        { 
            // This is re-announced on selection changes and when a transfer starts or finishes, so
            // bound controls re-query it then.
            get => TargetDevice != null && SelectedFeature != null && SelectedFeature.IsMeterCompatible(TargetDevice);
        }

        private void ScanUpdatePackages()
        {
            // Without a target, a default VersionInfo is passed; the remote display flag is passed
            // as it stands.
            List<SoftwareReleasesManager> InstalledPackages =
                new List<SoftwareReleasesManager>(SoftwareReleasesManager.GetInstalled(TargetDevice != null ? TargetDevice.FirmwareVersion : new VersionInfo(), ShowRemoteDisplays));

            // The whole collection is replaced, so the change has to be announced for bindings to
            // pick up the new list.
            InstalledFeatures = new ObservableCollection<SoftwareReleasesManager>(InstalledPackages);
            UpdateProperty("InstalledFeatures");
        }

        private List<MeterEntry> AllMeters = new List<MeterEntry>();
        private bool ShowRemoteDisplays = false;

        public PackageDownloader()
        {
            InitializeComponent();

            this.DataContext = this;

            // No target exists here, so the scan uses a default version and no remote displays.
            ScanUpdatePackages();
        }

        public PackageDownloader(List<MeterEntry> AllMeters, MeterEntry targetDevice, bool showRemoteDisplays = false)
        {
            InitializeComponent();

            this.DataContext = this;

            ScanUpdatePackages();

            TargetDevice = targetDevice;

            ShowRemoteDisplays = showRemoteDisplays;
        
            // The first scan ran before the target and flag were set; this one uses them.
            ScanUpdatePackages();

            this.AllMeters = AllMeters;

            // Without a device or firmware version, the target fields keep their default of 0.
            if (TargetDevice != null && TargetDevice.FirmwareVersion != null )
            {
                TargetVersionMajor = TargetDevice.FirmwareVersion.VersionMajor;
                TargetVersionMinor = TargetDevice.FirmwareVersion.VersionMinor;
                TargetRevision = TargetDevice.FirmwareVersion.Revision;
                TargetOEMID = TargetDevice.FirmwareVersion.OEM;

                TargetDevice.OnUpdateTransferStarted += OnUpdateTransferStarted;
                TargetDevice.OnUpdateTransferFinished += OnUpdateTransferFinished;
            }
            // The meter, the meter list and the target OEM are set after DataContext, so their
            // readers are told.
            UpdateProperty("TargetDevice");
            UpdateProperty("TargetOEMName");
            UpdateProperty("BatchUpdateVisible");
        }

        protected override void OnClosed(EventArgs e)
        {
            // The meter outlives this window, so its transfer events are released here.
            if (TargetDevice != null)
            {
                // Removing a handler that was never added does nothing in C#, so the null check
                // alone is enough here.
                TargetDevice.OnUpdateTransferStarted -= OnUpdateTransferStarted;
                TargetDevice.OnUpdateTransferFinished -= OnUpdateTransferFinished;
            }
            base.OnClosed(e);
        }

        private void OnUpdateTransferStarted(object sender, EventArgs e)
        {
            UpdateProperty("CanUpdateMeter");
        }

        private void OnUpdateTransferFinished(object sender, EventArgs e)
        {
            UpdateProperty("CanUpdateMeter");
        }

        private SoftwareReleasesManager ExistingPackage(SoftwareReleasesManager newPackage)
        {
            // A match needs the same software type and the same version text including OEM; null
            // is returned when none exists.
            return InstalledFeatures.Where(package =>
                (newPackage.TargetSoftwareType == package.TargetSoftwareType) && 
                (newPackage.Version.VersionTextWithOEM.Equals(package.Version.VersionTextWithOEM)))
                    .FirstOrDefault();
        }

        private void Button_UpdateMeter_Click(object sender, RoutedEventArgs e)
        {
            // Checked again so that a missing device or selection never reaches the transfer call.
            if (CanUpdateMeter)
            {
                TargetDevice.TransferUpdatePackageToMeter(SelectedFeature.EAPPath);
            }
        }

        private void Button_CancelTransfer_Click(object sender, RoutedEventArgs e)
        {
            if (TargetDevice != null)
            {
                TargetDevice.CancelTransfer();
            }
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void UpdateProperty(string propertyName)
        {
            // The event has no handlers until a binding subscribes to it.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void Button_BatchUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedFeature != null && AllMeters != null)
            {
                // Show opens the batch window without blocking, so this window stays usable.
                BatchUpdate batchUpdateWindow = new BatchUpdate(AllMeters, SelectedFeature);
                batchUpdateWindow.Show();
            }
        }

        private void Button_Browse_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            // Both loaders are built with a default version to read their filters, which are
            // joined with the "|" separator.
            openFileDialog.Filter = new SoftwareReleasesManager.MeterFirmwareVersionEAPLoader(new VersionInfo()).ExtensionFilter + "|" +
                                    new SoftwareReleasesManager.RemoteDisplayDownloader(new VersionInfo(), ".rar").ExtensionFilter;

            if (openFileDialog.ShowDialog() == true)
            {
                var newPackage = SoftwareReleasesManager.PackageFromFileName(openFileDialog.FileName);

                // A null package means the file was not recognised, and nothing is added.
                if (newPackage != null)
                {
                    var existingPackage = ExistingPackage(newPackage);

                    // An existing entry with the same type and version is replaced, so the list
                    // holds one entry per type and version.
                    if (existingPackage != null)
                    {
                        InstalledFeatures.Remove(existingPackage);
                    }

                    InstalledFeatures.Add(newPackage);
                    newPackage.SaveFrom(openFileDialog.FileName);
                }
            }
        }
    }
}
