/*
 * Shows one meter entry for the user to confirm before it is added, or before it is renamed when
 * EditMode is set. The window is its own binding source, so the field visibilities and header
 * texts are all worked out from SelectedDevice's connection type and from EditMode. Confirming
 * raises OnSelectedDeviceAdded with the entry, then closes the window. Cancelling only closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EldeTix
{
    /// <summary>
    /// Interaction logic for AddSelectedDeviceWindow.xaml
    /// </summary>
    public partial class AddSelectedDeviceWindow : Window
    {

        public MeterEntry SelectedDevice { get; set; }
        public bool EditMode { get; set; } = false;


        /// <summary>
        /// The COM port field is visible only for USB or Bluetooth entries. A null entry or any
        /// other connection type collapses it.
        /// </summary>
        public Visibility COMPortVisible => SelectedDevice == null || (!SelectedDevice.MeterConnectionType.Equals(MeterEntry.ConnectionType.USB) && !SelectedDevice.MeterConnectionType.Equals(MeterEntry.ConnectionType.BLUETOOTH)) ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// The IP field is visible only for WiFi entries. It is collapsed when no entry is set.
        /// </summary>
        public Visibility IPVisible => SelectedDevice == null || !SelectedDevice.MeterConnectionType.Equals(MeterEntry.ConnectionType.WIFI) ? Visibility.Collapsed : Visibility.Visible;
        
        public string AddDeviceText
        {
            get
            {
                // For example, EditMode true with a Bluetooth entry gives "Renaming Bluetooth
                // device". A null entry or an unlisted connection type falls through to the
                // generic "Renaming device".
                string ActionText = EditMode ? "Renaming" : "Adding";
                if (SelectedDevice != null)
                {
                    switch (SelectedDevice.MeterConnectionType)
                    {
                        case MeterEntry.ConnectionType.USB:
                            return $"{ActionText} USB device";

                        case MeterEntry.ConnectionType.BLUETOOTH:
                            return $"{ActionText} Bluetooth device";

                        case MeterEntry.ConnectionType.WIFI:
                            return $"{ActionText} WiFi device";
                    }
                }
                return $"{ActionText} device";
            }
        }

        public string TitleText => EditMode ? "Rename device" : "Add selected device";


        public MeterEntry.DeviceDetectedEvent OnSelectedDeviceAdded { get; internal set; }



        public AddSelectedDeviceWindow()
        {
            InitializeComponent();
            DataContext = this;
        }



        private void Button_AddToList_Click(object sender, RoutedEventArgs e)
        {
            // The event is raised only when both an entry and a handler are set. Close runs either
            // way, so confirming without them just dismisses the window.
            if (SelectedDevice != null && OnSelectedDeviceAdded != null)
            {
                OnSelectedDeviceAdded.Invoke(this, new MeterEntry.DeviceDetectionEventArgs(SelectedDevice));
            }
            Close();
        }
        
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
