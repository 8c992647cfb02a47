using System;
using System.Windows;
using System.Windows.Controls;

namespace EldeTix
{
    /// <summary>
    /// Interaction logic for RemoteKeyRequestDialog.xaml
    /// </summary>
    public partial class RemoteKeyRequestDialog : Window
    {
        public MeterEntry SelectedDevice { get; set; }
        public RemoteKeyRequestDialog()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Invoked on the device's thread, so Close is marshalled to the UI dispatcher.
        /// </summary>
        private void OnDeviceInfoReceived(object sender, EventArgs e)
		{
			if (sender is MeterEntry)
			{
				Dispatcher.Invoke(new Action(() =>
				{
                    Close();
                    
                }));
			}
		}


        private void Button_AddToList_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice != null)
			{
				// The handler is attached before the request is sent, so a fast reply cannot be
				// missed. The dialog closes right away either way, and lets go of the device then.
				SelectedDevice.OnDeviceInfoReceived += OnDeviceInfoReceived;
                SelectedDevice.DeviceInfoRequest(false);
			}
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The device outlives this dialog, so it lets go of the dialog here.
            if (SelectedDevice != null)
            {
                SelectedDevice.OnDeviceInfoReceived -= OnDeviceInfoReceived;
            }
            base.OnClosed(e);
        }
    }
}
