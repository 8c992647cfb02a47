/*
 * Keeps the user's list of meter connections, reading it from Connections.JSON in the roaming
 * application data folder at startup. It writes the whole list back whenever the collection
 * changes, a meter's info arrives, fails or is edited, and when the window closes. Selecting a
 * connection requests its info if it is not connected and subscribes to its events. Selecting also
 * raises capability flags that depend on connection type and host name. Buttons open
 * AddConnectionWindow on the same collection, and separate windows for renaming, browsing data,
 * installing packages and starting the remote display.
 */
using EldeTix.MeasurementBrowser;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;

namespace EldeTix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Created in LoadConnections. Its CollectionChanged handler is what saves additions and
        /// removals, including those made inside AddConnectionWindow.
        /// </summary>
        public ObservableCollection<MeterEntry> Connections { set; get; }
        string ProgramDataName
        {
            // The folder is created by SaveConnections on first save, not here.
            get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EldeTix");
        }
        string JSONFileName
        {
            get => Path.Combine(ProgramDataName, "Connections.JSON");
        }
        /// <summary>
        /// Only each meter's JSONEntry is written to disk.
        /// </summary>
        List<MeterEntry.MeterJSONEntry> JSONEntries
        {
            get => Connections.Select(meter => meter.JSONEntry).ToList();
        }
        public MeterEntry SelectedConnection
        {
            set
            {
                if (_selectedConnection != value)
                {
                    _selectedConnection = value;
                    // Info is requested only for entries that are not already connected.
                    if (_selectedConnection != null && !_selectedConnection.Connected)
                    {
                        _selectedConnection.DeviceInfoRequest();
                    }
                    if (_selectedConnection != null)
                    {
                        // Received, not received and connection failed all go to
                        // OnMeterInfoComplete. Any outcome refreshes the flags and saves the list.
                        _selectedConnection.OnDeviceInfoReceived += OnMeterInfoComplete;
                        _selectedConnection.OnDeviceInfoNotReceived += OnMeterInfoComplete;
                        _selectedConnection.OnDeviceInfoConnectionFailed += OnMeterInfoComplete;
                        _selectedConnection.OnMeterInfoEdited += OnMeterInfoEdited;
                    }
                    // All dependent flags are raised even when the new value is null. They then
                    // all evaluate to false.
                    UpdateProperty("SelectedConnection");
                    UpdateProperty("AnyMeterSelected");
                    UpdateProperty("HasRemoteDisplay");
                    UpdateProperty("HasMassStorage");
                    UpdateProperty("HasFTP");
                    UpdateProperty("CanBrowseMeasurements");
                    UpdateProperty("CanDownloadUpdates");
                }
            }
            get
            {
                return _selectedConnection;
            }
        }
        MeterEntry _selectedConnection = null;
        public bool AnyMeterSelected
        {
            get => SelectedConnection != null;
        }
        public bool HasRemoteDisplay
        {
            get => AnyMeterSelected && SelectedConnection.HasRemoteDisplay;
        }
        public bool HasMassStorage
        {
            // Mass storage means a USB connection and nothing else. For example, a WIFI entry
            // never reports it.
            get => AnyMeterSelected && SelectedConnection.MeterConnectionType.Equals(MeterEntry.ConnectionType.USB);
        }
        public bool HasFTP
        {
            // FTP needs a WIFI connection with a non-empty HostName. A WIFI entry with HostName ""
            // has neither FTP nor mass storage, so browsing and downloading stay disabled.
            get => AnyMeterSelected && SelectedConnection.MeterConnectionType.Equals(MeterEntry.ConnectionType.WIFI) && SelectedConnection.HostName != null && SelectedConnection.HostName.Length > 0;
        }
        public bool CanDownloadUpdates
        {
            get => HasMassStorage || HasFTP;
        }
        public bool CanBrowseMeasurements
        {
            // Same expression as CanDownloadUpdates. Both follow the mass-storage and FTP flags.
            get => HasMassStorage || HasFTP;
        }

        public MainWindow()
        {
            InitializeComponent();
            // DataContext is set before LoadConnections, which then fills Connections and raises
            // the selection flags.
            DataContext = this;
            LoadConnections();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Button_RemoveConnection_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedConnection != null)
            {
                // A null name is shown as "this connection" in the prompt.
                string connectionName = SelectedConnection.Name != null ? SelectedConnection.Name : "this connection";
                MessageBoxResult mbr = MessageBox.Show("Are you sure you want to delete " + connectionName + "?", "EldeTix", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                switch (mbr)
                {
                    case MessageBoxResult.Yes:
                        // Removing from Connections fires CollectionChanged, which rewrites the
                        // file at once.
                        Connections.Remove(SelectedConnection);
                        break;
                    case MessageBoxResult.No:
                        break;
                }
            }
        }

        private void Button_AddConnection_Click(object sender, RoutedEventArgs e)
        {
            AddConnectionWindow window = new AddConnectionWindow();
            // Passes this same collection, not a copy. Entries added or replaced by that window
            // are saved through CollectionChanged.
            window.SourceConnections = Connections;
            window.Owner = this;
            window.ShowDialog();
        }

        private void Button_LaunchRemoteDisplay_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedConnection != null)
            {
                // A download is offered only when the meter supports a remote display, none is
                // active, and a downloadable package exists for its firmware. StartRemoteDisplay
                // is called afterwards whatever the user answered.
                if (SelectedConnection.HasRemoteDisplay && !SelectedConnection.HasActiveRemoteDisplay)
                {
                    SoftwareReleasesManager remoteDisplayPackage = SoftwareReleasesManager.FindDownloadableRemoteDisplay(SelectedConnection.FirmwareVersion);
                    if (remoteDisplayPackage != null && remoteDisplayPackage.CanDownloadSoftware())
                    {
                        MessageBoxResult r = MessageBox.Show("The remote display for this meter is available but not yet installed. Do you want to download it it?", "EldeTix", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (r == MessageBoxResult.Yes)
                        {
                            remoteDisplayPackage.DownloadSync();
                        }
                    }
                }
                SelectedConnection.StartRemoteDisplay();
            }
        }

        private void LoadConnections()
        {
            try
            {
                // Any failure is swallowed, such as a missing file or invalid JSON. The collection
                // created here then stays empty, or keeps whatever was added before the exception.
                Connections = new ObservableCollection<MeterEntry>();
                string savedConnections = File.ReadAllText(JSONFileName);
                List<MeterEntry.MeterJSONEntry> JSONData = JsonConvert.DeserializeObject<List<MeterEntry.MeterJSONEntry>>(savedConnections);
                JSONData.ForEach(meter => Connections.Add(new MeterEntry(meter)));
            }
            catch (Exception)
            {
            }
            // Subscribed after loading, so the Adds above do not trigger a save for every loaded
            // entry.
            Connections.CollectionChanged += Connections_CollectionChanged;
            SelectedConnection = SelectedConnection;
        }

        private void OnMeterInfoComplete(object sender, EventArgs e)
        {
            UpdateProperty("HasRemoteDisplay");
            UpdateProperty("HasMassStorage");
            SaveConnections();
        }

        private void OnMeterInfoEdited(object sender, EventArgs e)
        {
            SaveConnections();
        }

        private void Connections_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SaveConnections();
        }

        private void SaveConnections()
        {
            try
            {
                // Any failure creating the folder or writing the file is swallowed, and the
                // previous file contents remain.
                if (!Directory.Exists(ProgramDataName))
                {
                    Directory.CreateDirectory(ProgramDataName);
                }
                // The whole list is serialized and the file is overwritten each time.
                string jsonString = JsonConvert.SerializeObject(JSONEntries);
                File.WriteAllText(JSONFileName, jsonString);
            }
            catch (Exception)
            {
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Saves once more as the window closes, so the latest edits are written.
            SaveConnections();
        }

        private void Button_RenameConnection_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedConnection != null)
            {
                // The info request is sent before the edit dialog opens on the same entry.
                SelectedConnection.DeviceInfoRequest();
                AddSelectedDeviceWindow window = new AddSelectedDeviceWindow();
                window.EditMode = true;
                window.SelectedDevice = SelectedConnection;
                window.Owner = this;
                window.ShowDialog();
            }
        }

        private void Button_AccessData_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedConnection != null)
            {
                MeasurementBrowserWindow window = new MeasurementBrowserWindow(SelectedConnection);
                // Opened modeless, so several browser windows can be open at once.
                window.Show();
            }
        }

        private void UpdateProperty(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void Button_InstallPackage_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedConnection != null)
            {
                SelectedConnection.DeviceInfoRequest();
                // ToList gives the downloader a separate list. Connections added or removed later
                // are not reflected in it.
                List<MeterEntry> connections = Connections.ToList();
                PackageDownloader window = new PackageDownloader(connections, SelectedConnection);
                window.Show();
            }
        }
    }
}
