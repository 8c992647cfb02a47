/*
 * Checks the Excel export of MeasurementSheetsBuilder and reads the resulting workbook back with
 * EPPlus. Each test first writes quoted, tab-separated CSV files and text notes into a folder
 * named after the measurement type, using Measurements. It then exports them through Export and
 * finds cells by their header text with ColumnOf. Measurements records its folder in
 * MeasurementFolder so that Dispose can delete that folder together with the temporary workbook
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using EldeTix.MeasurementBrowser;
using OfficeOpenXml;
using Xunit;

namespace EldeTix.Tests
{
    /// <summary>
    /// A USB meter without a drive reads its measurement folders from the working folder, where
    /// the build also puts SheetTemplates.
    /// </summary>
    public class ExcelSheetTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes to its own temporary
        /// folder, and no workbook is left over from an earlier test.
        /// </summary>
        private readonly string Workbook = Path.Combine(Directory.CreateTempSubdirectory("sheets").FullName, "export.xlsm");
        /// <summary>
        /// Stays null when a test never calls Measurements, and Dispose then has only the workbook
        /// folder to delete.
        /// </summary>
        private string MeasurementFolder;

        public void Dispose()
        {
            Directory.Delete(Path.GetDirectoryName(Workbook), true);
            if (MeasurementFolder != null)
            {
                Directory.Delete(MeasurementFolder, true);
            }
        }

        /// <summary>
        /// Writes the measurements' CSV rows (tab-separated, quoted) and notes, and lists them as
        /// ScanMeasurements does, checking all but the numbers given.
        /// </summary>
        private MeasurementFileList Measurements(string type, string[][] csvRows, params int[] uncheckedNumbers)
        {
            // GetFullPath places the folder under the working folder, which is where the class
            // comment says a USB meter without a drive is read from. The relative paths used
            // further down resolve to the same place.
            MeasurementFolder = Path.GetFullPath(type);
            Directory.CreateDirectory(MeasurementFolder);
            MeasurementBrowser.MeasurementBrowser browser = new MeasurementBrowser.MeasurementBrowser(new MeterEntry { MeterConnectionType = MeterEntry.ConnectionType.USB });
            MeasurementFileList list = browser.MeasurementLists.First(measurements => measurements.MeasurementFolderName.Equals(type));
            for (int number = 1; number <= csvRows.Length; number++)
            {
                // Each row's tabs become quote-tab-quote and the row is wrapped in quotes. For
                // example, Date<tab>LAeq is written as "Date"<tab>"LAeq", rows are joined with
                // CRLF, and number 1 gives MEAS0001.CSV.
                File.WriteAllText(Path.Combine(type, $"MEAS{number:D4}.CSV"), string.Join("\r\n", csvRows[number - 1].Select(row => "\"" + row.Replace("\t", "\"\t\"") + "\"")));
                File.WriteAllText(Path.Combine(type, $"MEAS{number:D4}.TXT"), "Note " + number);
                // Entries are numbered from 1 in the order of csvRows, and every number not listed
                // in uncheckedNumbers is checked.
                list.Measurements.Add(new MeasurementFileEntry(list, number) { Checked = !uncheckedNumbers.Contains(number) });
            }
            return list;
        }

        private bool Export(MeasurementFileList list)
        {
            // The token source is never cancelled, so the export only fails for its own reasons,
            // and its bool result is returned as it is.
            return new MeasurementSheetsBuilder(list).CreateExcelSheet(Workbook, new TransferStatusHandler(), new CancellationTokenSource());
        }

        private static int ColumnOf(ExcelWorksheet sheet, int row, string header)
        {
            // Scans columns 1 to the sheet's last used column of the given row.
            // string.Equals(object) matches only a string cell with the same text, and First
            // throws when nothing matches, which fails the test.
            return Enumerable.Range(1, sheet.Dimension.End.Column).First(column => header.Equals(sheet.Cells[row, column].Value));
        }

        [Fact]
        public void GridSheetTakesARowPerCheckedMeasurement()
        {
            // The second file lists its columns in another order, and the third measurement is
            // left unchecked, so it should get no row at all.
            MeasurementFileList list = Measurements("SPL", new[]
            {
                new[] { "Date\tTime\tLAeq\tLCpeak\tUnknown", "2026-12-01\t12:00\t55.5\t80.1\tx" },
                new[] { "LCpeak\tLAeq\tDate", "90\t-60.25\t2026-12-02" },
                new[] { "Date\tLAeq", "2026-12-03\t70" },
            }, 3);

            Assert.True(Export(list));

            using (ExcelPackage package = new ExcelPackage(new FileInfo(Workbook)))
            {
                ExcelWorksheet data = package.Workbook.Worksheets["Data"];
                int laeq = ColumnOf(data, 1, "LAeq");
                int lcpeak = ColumnOf(data, 1, "LCpeak");
                int date = ColumnOf(data, 1, "Date");
                // Values are matched by header name, whatever the CSV column order was. Numbers
                // come back as doubles (90 is read as 90d), while dates and times stay strings.
                Assert.Equal(new object[] { "MEAS0001", 55.5, 80.1, "2026-12-01", "12:00" }, new[] { data.Cells[2, 1].Value, data.Cells[2, laeq].Value, data.Cells[2, lcpeak].Value, data.Cells[2, date].Value, data.Cells[2, ColumnOf(data, 1, "Time")].Value });
                Assert.Equal(new object[] { "MEAS0002", -60.25, 90d, "2026-12-02" }, new[] { data.Cells[3, 1].Value, data.Cells[3, laeq].Value, data.Cells[3, lcpeak].Value, data.Cells[3, date].Value });
                // Row 1 holds the headers and rows 2 and 3 hold the two checked measurements.
                Assert.Equal(3, data.Dimension.End.Row);

                ExcelWorksheet notes = package.Workbook.Worksheets["Notes"];
                // The Notes sheet pairs each measurement name with its TXT text, and row 4 stays
                // empty because measurement 3 was not checked.
                Assert.Equal(new object[] { "MEAS0001", "Note 1", "MEAS0002", "Note 2", null }, new[] { notes.Cells[2, 1].Value, notes.Cells[2, 2].Value, notes.Cells[3, 1].Value, notes.Cells[3, 2].Value, notes.Cells[4, 1].Value });
            }
            // Without a transfer manager there is no status or cancel, and the sheet is still made.
            Assert.True(new MeasurementSheetsBuilder(list).CreateExcelSheet(Workbook, null, null));
        }

        [Fact]
        public void BandSheetUsesTheHeaderRowOfTheBandType()
        {
            // All three files share this header, but their band type values are 3, 24 and 1.
            const string header = "Date\tTime\tDuration\tWeighting\tBand type\t1000 Hz";
            MeasurementFileList list = Measurements("RTA", new[]
            {
                new[] { header, "2026-12-01\t12:00\t10\tA\t3\t40.5" },
                new[] { header, "2026-12-01\t12:05\t10\tA\t24\t41" },
                new[] { header, "2026-12-01\t12:10\t10\tA\t1\t42.5" },
            });

            Assert.True(Export(list));

            using (ExcelPackage package = new ExcelPackage(new FileInfo(Workbook)))
            {
                ExcelWorksheet data = package.Workbook.Worksheets["Data"];
                // Rows 1 and 2 each carry a 1000 Hz header in a different column. MEAS0001 (band
                // type 3) is read in row 5 under the row-2 header, and MEAS0003 (band type 1) in
                // row 6 under the row-1 header.
                Assert.NotEqual(ColumnOf(data, 1, "1000 Hz"), ColumnOf(data, 2, "1000 Hz"));
                Assert.Equal(new object[] { "MEAS0001", 40.5 }, new[] { data.Cells[5, 1].Value, data.Cells[5, ColumnOf(data, 2, "1000 Hz")].Value });
                Assert.Equal(new object[] { "MEAS0003", 42.5 }, new[] { data.Cells[6, 1].Value, data.Cells[6, ColumnOf(data, 1, "1000 Hz")].Value });
                Assert.Equal(6, data.Dimension.End.Row);
            }
        }

        [Fact]
        public void LoggingSheetPutsEachMeasurementInItsOwnBlock()
        {
            // The first two lines are a summary header and its values, and the rest is a logged
            // table with a header and two timed rows. Both measurements use this same content.
            string[] logged = { "Name\tStart\tLAeq", "Hall\t12:00\t55.1", "Time\tLAeq\tLCpeak", "12:00:01\t50.5\t70", "12:00:02\t51.5\t71" };
            MeasurementFileList list = Measurements("LAEQ", new[] { logged, logged });

            Assert.True(Export(list));

            using (ExcelPackage package = new ExcelPackage(new FileInfo(Workbook)))
            {
                ExcelWorksheet data = package.Workbook.Worksheets["Data"];
                // The blocks start 12 columns apart, so block / 12 + 1 gives 1 for column 1 and 2
                // for column 13, which names MEAS0001 and MEAS0002.
                foreach (int block in new[] { 1, 13 })
                {
                    Assert.Equal("MEAS000" + (block / 12 + 1), data.Cells[1, block].Value);
                    // The summary headers sit beside the name in row 1, with their values in row
                    // 2. The logged table starts at row 4 in the block's first column.
                    Assert.Equal(new object[] { "Start", "LAeq", "12:00", 55.1 }, new[] { data.Cells[1, block + 1].Value, data.Cells[1, block + 2].Value, data.Cells[2, block + 1].Value, data.Cells[2, block + 2].Value });
                    Assert.Equal(new object[] { "Time", "LAeq", "LCpeak" }, new[] { data.Cells[4, block].Value, data.Cells[4, block + 1].Value, data.Cells[4, block + 2].Value });
                    Assert.Equal(new object[] { "12:00:01", 50.5, 70d, "12:00:02", 51.5, 71d }, new[] { data.Cells[5, block].Value, data.Cells[5, block + 1].Value, data.Cells[5, block + 2].Value, data.Cells[6, block].Value, data.Cells[6, block + 1].Value, data.Cells[6, block + 2].Value });
                }
                // Both blocks share rows 1 to 6 instead of being stacked down the sheet.
                Assert.Equal(6, data.Dimension.End.Row);
            }
        }

        [Fact]
        public void TypeWithoutTemplateMakesNoSheet()
        {
            // FFT has no template sheet, so the builder reports that no template exists, the
            // export returns false, and no workbook file is written.
            MeasurementFileList list = Measurements("FFT", new[] { new[] { "Date\tLAeq", "2026-12-01\t55" } });

            Assert.False(new MeasurementSheetsBuilder(list).TemplateSheetExists);
            Assert.False(Export(list));
            Assert.False(File.Exists(Workbook));
        }
    }
}
