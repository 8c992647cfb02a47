/*
 * Keeps the observable list of measurement entries for one meter folder and the actions run on the
 * checked ones. ScanMeasurements reads a four-byte index file holding the next measurement number,
 * then on a background task adds entries whose CSV now exists, refreshes and prunes existing ones,
 * and drops those at or above the index, marshalling each collection change to the UI dispatcher.
 * Entries call UpdateListProperties when their Checked state changes, and the list re-raises its
 * selection and checked summaries. Delete, file export and Excel export all act on a snapshot of
 * the checked entries.
 */
using System.Windows;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTix.MeasurementBrowser
{
    public class MeasurementFileList : INotifyPropertyChanged
    {
        public ObservableCollection<MeasurementFileEntry> Measurements { get; private set; } = new ObservableCollection<MeasurementFileEntry>();

        public MeasurementBrowser Browser { get; private set; }

        public string MeasurementFolderName { get; private set; }

        public string DisplayName { get; private set; }

        internal void UpdateListProperties()
        {
            UpdateProperty("SelectedMeasurement");
            UpdateProperty("AnyMeasurementSelected");
            UpdateProperty("AnyMeasurementChecked");
        }

        /// <summary>
        /// A null UserData root is treated as an empty string, so the path is then just the folder
        /// name.
        /// </summary>
        public string MeasurementPath => Path.Combine(Browser.UserData ?? "", MeasurementFolderName);
        private string IndexFilePath => Path.Combine(MeasurementPath, "_index.dat");
        public FileWrapper MeterFileWrapper => Browser.MeterFileWrapper;
        private MeasurementFileEntry _selectedMeasurement;
        public MeasurementFileEntry SelectedMeasurement
        {
            get { return _selectedMeasurement; }
            set
            {
                // Assigned without an equality check, so every set re-raises all three summary
                // properties.
                _selectedMeasurement = value;
                UpdateListProperties();
            }
        }
        public bool AnyMeasurementSelected => SelectedMeasurement != null;
        public bool AnyMeasurementChecked => Measurements.Any(measurement => measurement.Checked);

        /// <summary>
        /// Constructs a new sheet builder on each read to check for the template.
        /// </summary>
        public bool ExcelSheetsAvailable => new MeasurementSheetsBuilder(this).TemplateSheetExists;


        public MeasurementFileList(MeasurementBrowser browser, string measurementFolderName, string displayName, bool updateNow)
        {
            this.Browser = browser;
            this.MeasurementFolderName = measurementFolderName;
            this.DisplayName = displayName;
            if (updateNow)
                ScanMeasurements();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void UpdateProperty(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void ScanMeasurements()
        {
            new Task(() =>
            {
                // Stays 0 when the index file is missing, unreadable or not exactly four bytes,
                // and a zero index leaves the current list untouched rather than clearing it.
                int MeasurementIndex = 0; // Number of last measurement + 1
                // Find max index of measurements
                try
                {
                    using (var stream = this.MeterFileWrapper.OpenRead(IndexFilePath))
                    {
                        if (stream != null)
                            using (BinaryReader indexFile = new BinaryReader(stream))
                            {
                                // File should contain first an int32 with. Read MeasurementIndex if it exists.
                                if (indexFile.BaseStream.Length == 4)
                                    MeasurementIndex = indexFile.ReadInt32();
                            }
                    }
                }
                catch (Exception)
                {
                    MeasurementIndex = 0;
                }


                if (MeasurementIndex > 0)
                {
                    // Now update measurement list (removing non present item, Adding new one, and updating existing)
                    List<MeasurementFileEntry> oldEntries = Measurements.ToList();
                    // Example: for index 5, numbers 1 to 4 are checked below and entries from 5 up
                    // are dropped afterwards. The query runs over the snapshot, so removals during
                    // the loop don't disturb it.
                    var newEntries = oldEntries.Where(measurement => measurement.MeasurementNumber >= MeasurementIndex); //Removing old measurements 
                    // Numbering starts at 1, so measurement 0 is never considered.
                    for (int i = 1; i < MeasurementIndex; i++)
                    {
                        // Check if in in old entries
                        MeasurementFileEntry measurement = oldEntries.FirstOrDefault(oldEntry => oldEntry.MeasurementNumber == i);
                        // A new entry is added only if its CSV exists; an existing entry is
                        // refreshed first and removed when its CSV has disappeared.
                        if (measurement == null)
                        {
                            measurement = new MeasurementFileEntry(this, i);
                            if (measurement.Valid)
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    Measurements.Add(measurement);
                                });
                        }
                        else
                        {
                            measurement.Refresh();
                            if (!measurement.Valid)
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    Measurements.Remove(measurement);
                                });
                        }
                    }

                    foreach (var item in newEntries)
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Measurements.Remove(item);
                        });
                }
            }).Start();
        }

        internal void DeleteChecked()
        {
            // ToList takes a snapshot so the deletions do not run against a live query over the
            // collection.
            var checkedItems = Measurements.Where(measurement => measurement.Checked).ToList();
            foreach (var item in checkedItems)
            {
                item.Delete();
            }
            // Items are not removed here; the list is brought back in line by the browser's rescan
            // after the files are gone.
            Browser.RescanMeasurementList();
        }

        internal void ExportFilesTo(string path, TransferManager transferManager)
        {
            var checkedItems = Measurements.Where(measurement => measurement.Checked).ToList();
            TransferStatusHandler totalTransferStatus = transferManager?.TransferStatus;
            CancellationTokenSource cancelExport = transferManager?.CancelTransfer;
            string msg = "Exporting checked measurements: ";
            // The batch is sized by the checked count; each ExportTo waits for its own copy, so
            // items export one after another and share one cancellation source.
            totalTransferStatus?.StartBatch(msg,checkedItems.Count());
            foreach (var item in checkedItems)
                item.ExportTo(path, totalTransferStatus, cancelExport);
        }

        public void ExportExcelSheet(string outputName, TransferManager transferManager)
        {
            bool success = false;
            TransferStatusHandler transferStatus = transferManager?.TransferStatus;
            CancellationTokenSource cancelExport = transferManager?.CancelTransfer;
            if (transferStatus != null)
                transferStatus.Status = "Creating excel sheets from checked measurements";

            try {
                var sheetBuilder = new MeasurementSheetsBuilder(this);
                success = sheetBuilder.CreateExcelSheet(outputName, transferStatus, cancelExport);
            }
            catch (Exception ex)
            {
                if (transferStatus != null)
                    transferStatus.Status = "Sheets export error: "+ex.Message;
                success = false;
            }
            // The output counts as a success only if the builder reports success and the file is
            // actually on disk; Excel is then launched with the quoted full path so spaces
            // survive.
            if (success && File.Exists(outputName))
            {
                using System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = "Excel.exe";
                proc.StartInfo.Arguments = "\"" + Path.GetFullPath(outputName) + "\"";
                proc.Start();
            }
            else if (transferStatus != null)
            {
                // The error dialog is shown from a background task, so this method returns without
                // waiting for it; nothing is shown when no transfer status was supplied.
                new Task(() =>
                {
                    MessageBox.Show(transferStatus.Status, "Excel sheets export failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }).Start();
            }
        }

        public void ClearList()
        {
            // Clearing goes through the dispatcher so the bound collection is changed on the UI
            // thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Measurements.Clear();
            });
        }
    }
}
