/*
 * Represents one numbered measurement in a meter folder and its companion files: a tab-separated
 * CSV, an optional text note and an optional WAV voice note, all reached through the browser's
 * FileWrapper. Paths, names and validity are derived on each read from the measurement number and
 * the owning list's folder, so nothing is cached except the text note. The CSV is parsed into rows
 * of cells and can be reshaped into a DataTable with spreadsheet-style column letters. Checked
 * changes are reported to the owning list, export copies the three files to a local folder under a
 * shared transfer status, and Delete removes them from the meter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTix.MeasurementBrowser
{
    public class MeasurementFileEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// Owning list; supplies the folder path and the file wrapper, and is told when Checked
        /// changes so it can re-raise its aggregate properties.
        /// </summary>
        private MeasurementFileList MeasurementList;
        private bool _checked = false;

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Notifications fire only on an actual change, so setting the same value twice
                // neither raises PropertyChanged nor refreshes the list.
                if (_checked != value)
                {
                    _checked = value;
                    UpdateProperty("Checked");
                    MeasurementList.UpdateListProperties();
                }
            }
        }

        public int MeasurementNumber { get; private set; }

        /// <summary>
        /// Example: number 7 gives "MEAS0007"; MeasurementNumberText gives "#00007".
        /// </summary>
        public string MeasurementName => string.Format("MEAS{0:D4}", MeasurementNumber);

        public string MeasurementNumberText => string.Format("#{0:D5}", MeasurementNumber);

        /// <summary>
        /// Any failure while opening or reading the note, including a missing file, yields an empty
        /// string instead of an exception.
        /// </summary>
        public string ReadTextNote(CancellationToken Cancel)
        {
            try
            {
                using (var stream = MeterFileWrapper.OpenRead(TextNoteFilePath, null, Cancel))
                using (StreamReader reader = new StreamReader(stream))
                {
                        return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        private string _textNote = null;
        private bool RefreshTextNote = true;
        public string TextNote
        {
            get {
                // The note is re-read on first access and after each Refresh, but only while the
                // CSV exists; otherwise the previously cached value, possibly null, is returned.
                if ((_textNote == null || RefreshTextNote) && Valid)
                {
                    _textNote = ReadTextNote(default(CancellationToken));
                    RefreshTextNote = false;
                }
                return _textNote;
            }
        }

        public string LastTextNote => _textNote;

        public TransferStatusHandler DownloadStatus { get; private set; } = new TransferStatusHandler();

        public FileWrapper MeterFileWrapper => MeasurementList.Browser.MeterFileWrapper;

        public string MeasurementFilePath => Path.Combine(MeasurementList.MeasurementPath, string.Format("MEAS{0:D4}.CSV", MeasurementNumber));

        public string TextNoteFilePath => Path.Combine(MeasurementList.MeasurementPath, string.Format("MEAS{0:D4}.TXT", MeasurementNumber));

        public string VoiceNoteFilePath => Path.Combine(MeasurementList.MeasurementPath, string.Format("NOTE{0:D4}.WAV", MeasurementNumber));

        public bool HasVoiceNote => Valid && MeterFileWrapper.Exists(VoiceNoteFilePath);

        public bool Valid => MeterFileWrapper.Exists(MeasurementFilePath);

        public bool Selected { get; set; }

        /// <summary>
        /// IsLoggingApp is set when the folder name exactly matches one of the listed names; the
        /// comparison is case-sensitive.
        /// </summary>
        public MeasurementFileEntry(MeasurementFileList measurementList, int measurmentNumber)
        {
            this.MeasurementNumber = measurmentNumber;
            this.MeasurementList = measurementList;
            string[] LoggingMeasurementFolderTypes =
            {
                    "LAEQ",
                    "RTALOG",
                    "ENVNSFTY",
                    "DIN15095"
            };
            if (LoggingMeasurementFolderTypes.Any(name => name.Equals(measurementList.MeasurementFolderName)))
            {
                IsLoggingApp = true;
            }
        }

        public bool IsLoggingApp { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Marks the note stale so the next TextNote read goes back to the meter, then asks
        /// bindings to re-query the file-dependent properties.
        /// </summary>
        internal void Refresh()
        {
            RefreshTextNote = true;
            UpdateProperty("Valid");
            UpdateProperty("TextNote");
            UpdateProperty("HasVoiceNote");
        }

        public IEnumerable<IEnumerable<string>> CSVEntries => LoadCSVEntries(default(CancellationToken));

        /// <summary>
        /// Holds a lock on this entry while reading so concurrent loads don't share the download
        /// status. The whole file is read before returning; the per-line split into tab-separated
        /// cells with surrounding quotes trimmed is deferred. Example: a line "a"&lt;TAB&gt;"b"
        /// becomes the cells a and b; a trailing newline adds a final row holding one empty cell.
        /// </summary>
        public IEnumerable<IEnumerable<string>> LoadCSVEntries(CancellationToken Cancel)
        {
            lock (this)
            {
                using (var stream = MeterFileWrapper.OpenRead(MeasurementFilePath, DownloadStatus, Cancel))
                    if (stream != null)
                        using (var reader = new StreamReader(stream))
                        {
                            var text = reader.ReadToEnd();
                            if (text != null)
                            {
                            var lines = Regex.Split(text, "\r\n|\r|\n");
                                return lines
                                .Select(line => line.Split('\t').Select(cell => cell.Trim('"')));
                            }
                        }
            }
            // If file not found, return empty space.
            return new List<List<string>>();
}

        /// <summary>
        /// The CSV is removed last, so the entry still reports Valid until that final delete
        /// happens.
        /// </summary>
        internal void Delete()
        {
            MeterFileWrapper.Delete(VoiceNoteFilePath);
            MeterFileWrapper.Delete(TextNoteFilePath);
            MeterFileWrapper.Delete(MeasurementFilePath);
        }

        /// <summary>
        /// Does nothing when the source file is absent, which is how missing notes are skipped. The
        /// copy keeps the source file name, File.Create overwrites an existing local file, and
        /// errors go to the transfer status rather than propagating, so the remaining files are
        /// still attempted.
        /// </summary>
        private void ExportFile(string targetPath, string fileName, TransferManager transferManager)
        {
            // Get the file
            if (MeterFileWrapper.Exists(fileName))
            {
                try
                {
                    using (var inFile = MeterFileWrapper.OpenRead(fileName, transferManager))
                    {
                        if (inFile != null)
                        {
                            // Create the file locally.
                            using (var outFile = File.Create(Path.Combine(targetPath, Path.GetFileName(fileName))))
                                if (outFile != null)
                                    inFile.CopyTo(outFile);
                        }
                    }
                }
                catch (Exception e)
                {
                    transferManager?.TransferStatus?.HandleError(e);
                }
            }
        }

        /// <summary>
        /// Runs the three file copies on a task but blocks until it finishes, so callers looping
        /// over entries export them one at a time. The batch counter is bumped under a lock on the
        /// shared status. If cancellation fires, the wait throws and the exception is routed to
        /// this entry's DownloadStatus.
        /// </summary>
        internal void ExportTo(string path, TransferStatusHandler totalTransferStatus, CancellationTokenSource cancelExport)
        {
            try
            {
                var task = new Task(() =>
                {
                    var transferManager = new TransferManager(DownloadStatus, cancelExport);
                    ExportFile(path, MeasurementFilePath, transferManager);
                    ExportFile(path, TextNoteFilePath, transferManager);
                    ExportFile(path, VoiceNoteFilePath, transferManager);
                    if (totalTransferStatus != null)
                        lock (totalTransferStatus)
                            totalTransferStatus.CountComplete();
                });
                task.Start();
                task.Wait(cancelExport?.Token ?? default(CancellationToken));
            }
            catch (Exception e)
            {
                DownloadStatus.HandleError(e);
            }
        }

        /// <summary>
        /// Builds a fresh table on every read. Any failure, including an empty entry list where Max
        /// throws, yields an empty table.
        /// </summary>
        public DataTable CSVDataExcelLike
        {
            get
            {
                DataTable ParsedData = new DataTable();
                try
                {
                    var lines = CSVEntries.Select(row => row.ToArray()).ToArray();
                    int cols = lines.Max(row => row.Length);
                    for (int col = 0; col < cols; col++)
                    {
                        string excelcolumnname = "";
                        // Converts the 1-based column number to bijective base-26 letters:
                        // dividend 1 gives A, 26 gives Z, and 27 gives A with remainder then
                        // dividend 1, so AA.
                        int dividend = col + 1;
                        for (; dividend > 0;
                            dividend = (dividend - 1) / 26)
                        {
                            excelcolumnname =
                                Convert.ToChar(65 + (dividend - 1) % 26)
                                + excelcolumnname;
                        }
                        ParsedData.Columns.Add(excelcolumnname);
                    }
                    // Rows narrower than the widest row fill only their leading columns.
                    lines.ToList().ForEach(row => ParsedData.Rows.Add(row));
                } catch (Exception)
                {
                    return new DataTable();
                }
                return ParsedData;
            }
        }

        public bool VoiceNotePlaying
        {
            // Reads always report false; setting any value, true or false, starts playback.
            get { return false; }
            set
            {
                try
                {
                    // Loading and playing happen on a background task, so the setter returns at
                    // once; exceptions inside the task are not caught by the surrounding try.
                    new Task(() =>
                    {
                        Stream stream = MeterFileWrapper.OpenRead(VoiceNoteFilePath, DownloadStatus);
                        SoundPlayer voiceNotePlayer = new SoundPlayer(stream);
                        voiceNotePlayer.Load();
                        voiceNotePlayer.Play();
                    }).Start();
                }
                catch { }
            }
        }

        private void UpdateProperty(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
