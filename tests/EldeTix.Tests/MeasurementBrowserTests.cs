using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EldeTix.MeasurementBrowser;
using Xunit;

namespace EldeTix.Tests
{
    public class MeterWithMeasurements : MeterFixture
    {
        public MeterWithMeasurements() : base("127.0.0.13", 3)
        {
        }

        /// <summary>
        /// Fills the meter's SPL folder anew: measurements 1, 2 and 4, with number 3 gone, and a
        /// voice note for number 1 alone. Returns the list as the browser window builds it, with
        /// the entries added as ScanMeasurements adds them.
        /// </summary>
        public MeasurementFileList SplMeasurements()
        {
            // The tests treat the fixture's Folder as the meter's files, and the delete test
            // checks that same folder after removing files through the meter.
            string folder = Path.Combine(Folder, "SPL");
            // An earlier test may have deleted measurements, so the folder is rebuilt from
            // scratch.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "_index.dat"), BitConverter.GetBytes(5));
            foreach (int number in new[] { 1, 2, 4 })
            {
                // The header has three fields but the data line has only two, so column C of the
                // second row is left empty.
                File.WriteAllText(Path.Combine(folder, $"MEAS{number:D4}.CSV"), "\"Name\"\t\"LAeq\"\t\"LCpeak\"\r\n\"M" + number + "\"\t\"55.5\"");
                File.WriteAllText(Path.Combine(folder, $"MEAS{number:D4}.TXT"), "Note " + number);
            }
            // Only measurement 1 gets a voice note.
            File.WriteAllBytes(Path.Combine(folder, "NOTE0001.WAV"), new byte[] { 82, 73, 70, 70 });

            MeasurementBrowser.MeasurementBrowser browser = new MeasurementBrowser.MeasurementBrowser(WifiMeter(Address, Key));
            MeasurementFileList list = browser.MeasurementLists.First(measurements => measurements.MeasurementFolderName.Equals("SPL"));
            // Number 3 has no files but still gets an entry, so the list has four entries and
            // index 2 is number 3.
            foreach (int number in Enumerable.Range(1, 4))
            {
                list.Measurements.Add(new MeasurementFileEntry(list, number));
            }
            return list;
        }
    }

    public class MeasurementBrowserTests : IClassFixture<MeterWithMeasurements>
    {
        private readonly MeterWithMeasurements Fixture;

        public MeasurementBrowserTests(MeterWithMeasurements fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void ViewDataReadsTheMeasurementFromTheMeter()
        {
            MeasurementFileList list = Fixture.SplMeasurements();
            MeasurementFileEntry first = list.Measurements[0];

            Assert.True(first.Valid);
            // The entry for number 3 is expected to be invalid because its files are gone.
            Assert.False(list.Measurements[2].Valid);
            Assert.Equal("Note 1", first.TextNote);
            Assert.True(first.HasVoiceNote);
            Assert.False(list.Measurements[1].HasVoiceNote);

            System.Data.DataTable data = first.CSVDataExcelLike;
            // Columns are named with spreadsheet letters, and the CSV header line is kept as the
            // first data row.
            Assert.Equal(new[] { "A", "B", "C" }, data.Columns.Cast<System.Data.DataColumn>().Select(column => column.ColumnName));
            Assert.Equal(new object[] { "Name", "LAeq", "LCpeak" }, data.Rows[0].ItemArray);
            Assert.Equal("M1", data.Rows[1][0]);
            // The short data line leaves column C as DBNull rather than an empty string.
            Assert.Equal(DBNull.Value, data.Rows[1][2]);
        }

        [Fact]
        public void ExportCopiesTheCheckedMeasurements()
        {
            MeasurementFileList list = Fixture.SplMeasurements();
            list.Measurements[0].Checked = true;
            list.Measurements[1].Checked = true;
            string target = Directory.CreateTempSubdirectory("export").FullName;
            TransferManager transfer = new TransferManager();

            list.ExportFilesTo(target, transfer);

            // Numbers 1 and 2 are checked, so their CSV and TXT files are copied, along with
            // NOTE0001.WAV, which belongs to number 1.
            Assert.Equal(new[] { "MEAS0001.CSV", "MEAS0001.TXT", "MEAS0002.CSV", "MEAS0002.TXT", "NOTE0001.WAV" },
                         Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal("Note 2", File.ReadAllText(Path.Combine(target, "MEAS0002.TXT")));
            Assert.Equal("Exporting checked measurements: 2/2", transfer.TransferStatus.Status);
            Directory.Delete(target, true);

            // Without a transfer manager there is no status or cancel, and the files still come.
            list.Measurements[0].Checked = false;
            target = Directory.CreateTempSubdirectory("export").FullName;
            // Only number 2 is checked now, so no voice note is copied.
            list.ExportFilesTo(target, null);
            Assert.Equal(new[] { "MEAS0002.CSV", "MEAS0002.TXT" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Directory.Delete(target, true);
        }

        [Fact]
        public void CancelledReadEndsWithoutRetrying()
        {
            MeasurementFileList list = Fixture.SplMeasurements();
            CancellationTokenSource cancel = new CancellationTokenSource();
            // The token is cancelled before the read starts. The read should give null quickly,
            // within 5 seconds, instead of waiting to retry.
            cancel.Cancel();
            Stopwatch watch = Stopwatch.StartNew();

            Assert.Null(list.MeterFileWrapper.OpenRead(list.Measurements[0].MeasurementFilePath, null, cancel.Token));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void DeleteRemovesTheCheckedMeasurementsFromTheMeter()
        {
            MeasurementFileList list = Fixture.SplMeasurements();
            list.Measurements[0].Checked = true;
            list.Measurements[1].Checked = true;

            // Numbers 1 and 2 are removed along with number 1's voice note, while _index.dat and
            // number 4 stay.
            list.DeleteChecked();

            Assert.Equal(new[] { "MEAS0004.CSV", "MEAS0004.TXT", "_index.dat" },
                         Directory.GetFiles(Path.Combine(Fixture.Folder, "SPL")).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        }
    }
}
