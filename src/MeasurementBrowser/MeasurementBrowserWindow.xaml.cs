/*
 * Code-behind for a window where the user browses a meter's measurement lists, opens their folder,
 * views, checks, deletes, rescans and exports measurements. Each export asks for a target with a
 * Vista save or folder dialog, creates a TransferManager and hooks a start handler that runs the
 * real export. StartTransferWithProgressDialog then hooks status and timer handlers, stores an
 * ExportProgressArgs holding the dialog, cancel source and path as the manager's Argument, and
 * runs the transfer in the modal progress dialog's worker. A cancel in the dialog is passed on to
 * the manager's token source by the status and timer handlers. Rescan and delete run on started
 * Tasks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Ookii.Dialogs.Wpf;

namespace EldeTix.MeasurementBrowser
{
	/// <summary>
	/// Interaction logic for MeasurementBrowserWindow.xaml
	/// </summary>
	public partial class MeasurementBrowserWindow : Window
	{
		/// <summary>
		/// Carries what the export handlers need; it is stored on the manager and its status so
		/// that each event sender can reach its dialog.
		/// </summary>
		internal class ExportProgressArgs
		{
			internal ProgressDialog Dialog { get; set; }
			internal CancellationTokenSource CancelExport { get; set; }
			/// <summary>
			/// Set by object initializer after construction: a save-file name for the Excel export,
			/// a folder for the file export.
			/// </summary>
			internal string Path { get; set; }

			internal ExportProgressArgs(ProgressDialog Dialog, CancellationTokenSource CancelExport)
			{
				this.Dialog = Dialog;
				this.CancelExport = CancelExport;
			}
		}

		/// <summary>
		/// Browser stays null with this constructor.
		/// </summary>
		public MeasurementBrowserWindow()
		{
			InitializeComponent();

			// Binding root is the window itself, so XAML paths go through the Browser property.
			DataContext = this;
		}

		public MeasurementBrowser Browser { get; private set; }

		public MeasurementBrowserWindow(MeterEntry meter)
		{
			InitializeComponent();

			Browser = new MeasurementBrowser(meter);

			DataContext = this;
		}

		private void Button_OpenFolder_Click(object sender, RoutedEventArgs e)
		{
			if (Browser != null)
			{
                // Opens the selected list's folder in Explorer only if it exists on disk;
                // otherwise the meter's own BrowseFiles is called.
                if (Browser.SelectedMeasurementList != null && Directory.Exists(Browser.SelectedMeasurementList.MeasurementPath))
                {
                    // Any exception from launching Explorer is ignored and the window stays as it
                    // is.
                    try
                    {
                        using Process OpenFolder = new Process();
                        OpenFolder.StartInfo.FileName = "Explorer.exe";
                        OpenFolder.StartInfo.Arguments = Browser.SelectedMeasurementList.MeasurementPath;
                        OpenFolder.Start();
                    }
                    catch
                    {

                    }
                }
                else
                {
                    Browser.Meter.BrowseFiles();
                }
			}
		}

        private void Button_ViewMeasurementData_Click(object sender, RoutedEventArgs e)
        {
            if (Browser.SelectedMeasurementList != null && Browser.SelectedMeasurementList.SelectedMeasurement != null)
            {
                // Opened modeless with Show, so several viewers can be open at once.
                RawCSVMeasurementViewer dialog = new RawCSVMeasurementViewer(Browser.SelectedMeasurementList.SelectedMeasurement);
                dialog.Show();
            }
        }

		private void OnSheetsExportStarted(object sender, EventArgs eventArgs)
		{
			var transfer = sender as TransferManager;

			// Argument is read only when TransferStatus is non-null; a missing status or an
			// argument of another type makes the handler do nothing.
			var args = transfer?.TransferStatus != null ? transfer.Argument as ExportProgressArgs : null;

			if (args != null)
			{
				args.Dialog.WindowTitle = "Excel export";

				// The manager itself is passed along with the chosen path.
				Browser.SelectedMeasurementList.ExportExcelSheet(args.Path, transfer);
			}
		}

		private void OnFileExportStarted(object sender, EventArgs eventArgs)
		{
			var transfer = sender as TransferManager;

			var args = transfer?.TransferStatus != null ? transfer.Argument as ExportProgressArgs : null;

			if (args != null)
			{
				args.Dialog.WindowTitle = "File export";

				Browser.SelectedMeasurementList.ExportFilesTo(args.Path, transfer);
			}
		}

		private void StartTransferWithProgressDialog(TransferManager transferManager, string Path)
		{
			transferManager.TransferStatus.PropertyChanged += ExportTransferStatus_PropertyChanged;

			var dialog = new ProgressDialog()
			{
				ShowTimeRemaining = true,
			};

			transferManager.Argument = new ExportProgressArgs(dialog, transferManager.CancelTransfer)
			{
				Path = Path
			};

			// The status object is the sender of PropertyChanged, so it needs its own copy of the
			// argument for ExportTransferStatus_PropertyChanged to find the dialog.
			if (transferManager.TransferStatus != null)
			{
				transferManager.TransferStatus.Argument = transferManager.Argument;
			}

			transferManager.OnUpdateTimerElapsed += TransferUpdateTimerElapsed;

			// The transfer runs in the dialog's DoWork; the dialog is then shown modally, owned by
			// this window.
			dialog.DoWork += (s, ev) => transferManager.StartTransfersWithTimer(1000);
			dialog.ShowDialog(this);
		}

		private void Button_CreateExcelData_Click(object sender, RoutedEventArgs e)
		{
			if (Browser.SelectedMeasurementList != null)
			{
				var dlgFile = new VistaSaveFileDialog()
				{
					Filter = "Excel files (*.xlsm)|*.xlsm",
					DefaultExt = "xlsm",
					AddExtension = true
				};

				if (dlgFile.ShowDialog(this) == true)
				{
					var transferManager = new TransferManager();

					transferManager.OnTransferTaskStarted += OnSheetsExportStarted;

					StartTransferWithProgressDialog(transferManager, dlgFile.FileName);
				}
			}
		}

		private void TransferUpdateTimerElapsed(object sender, ElapsedEventArgs e)
		{
			if (sender is TransferManager transferManager)
			{
				var args = transferManager.Argument as ExportProgressArgs;

				// Cancels at most once: a token source that already has cancellation requested is
				// left alone.
				if (args.Dialog != null && args.Dialog.CancellationPending && transferManager.CancelTransfer != null && transferManager.CancelTransfer.IsCancellationRequested == false)
				{
					transferManager.CancelTransfer.Cancel();
				}
			}
		}

		private void ExportTransferStatus_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender is TransferStatusHandler transferStatus)
			{
				var args = transferStatus.Argument as ExportProgressArgs;

				if (args.Dialog != null)
				{
					if (e.PropertyName.Equals("Progress"))
					{
						args.Dialog.ReportProgress(transferStatus.Progress);
					}

					if (e.PropertyName.Equals("Status"))
					{
						// Status text is set through the Dispatcher so the change can come from
						// the transfer's thread; progress goes through ReportProgress directly.
						Dispatcher.Invoke(() =>
						{
							args.Dialog.Text = transferStatus.Status;
						});
					}

					// The same cancel check as the timer runs on every property change, so a
					// cancel is also seen between timer ticks.
					if (args.Dialog.CancellationPending && args.CancelExport != null && args.CancelExport.IsCancellationRequested == false)
					{
						args.CancelExport.Cancel();
					}
				}
			}
		}

		private void Button_RescanMeasurements_Click(object sender, RoutedEventArgs e)
		{
			if (Browser.SelectedMeasurementList != null)
			{
				// Started without being awaited; the click returns at once.
				new Task(() => Browser.RescanMeasurementList()).Start();
			}
		}

		private void Button_ExportChecked_Click(object sender, RoutedEventArgs e)
		{
			if (Browser.SelectedMeasurementList != null)
			{
				var dlgFile = new VistaFolderBrowserDialog();

				if (dlgFile.ShowDialog(this) == true)
				{
					var transferManager = new TransferManager();

					transferManager.OnTransferTaskStarted += OnFileExportStarted;

					StartTransferWithProgressDialog(transferManager, dlgFile.SelectedPath);
				}
			}
		}

		private void Button_DeleteChecked_Click(object sender, RoutedEventArgs e)
		{
			if (Browser.SelectedMeasurementList != null)
			{
				// Only a Yes answer goes on to delete.
				if (MessageBox.Show("Are you sure yo want to delete the checked measurements? Note: deleting measurments creates gaps in the numbering.", "Delete measurements?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
				{
					new Task(() => Browser.SelectedMeasurementList.DeleteChecked()).Start();
				}
			}
		}

		private void Button_SelectAll_Click(object sender, RoutedEventArgs e)
		{
			// Selects rows only; checking them is a separate step through the check buttons.
			ListView_Measurements.SelectAll();
		}

		/// <summary>
		/// Sets Checked on each selected item that is a MeasurementFileEntry; selected items of any
		/// other type are skipped.
		/// </summary>
		private void CheckSelected(bool check)
		{
			foreach (var item in ListView_Measurements.SelectedItems)
			{
				if (item is MeasurementFileEntry Entry)
				{
					Entry.Checked = check;
				}
			}
		}

		private void Button_CheckSelected_Click(object sender, RoutedEventArgs e)
		{
			CheckSelected(true);
		}

		private void Button_UncheckSelected_Click(object sender, RoutedEventArgs e)
		{
			CheckSelected(false);
		}
	}
}
