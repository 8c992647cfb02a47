/*
 * Exports the checked entries of a MeasurementFileList into an Excel workbook built from a
 * per-type template under ./SheetTemplates, chosen by matching the list's folder name to a
 * SheetDefinition. CreateExcelSheet loads the template and fills its Data worksheet, plus its
 * Notes worksheet when there is one. It saves the package to memory and only then replaces the
 * export file, after CheckSheetFileInUse confirms the file is free. Grid definitions put one
 * measurement per row and place CSV values by matching CSV header names to the template's label
 * row. Logging definitions give each measurement a block of measColStep columns and copy whole CSV
 * columns down the sheet, with ConvertCellValue turning numeric text into doubles.
 */
using OfficeOpenXml;
using OfficeOpenXml.DataValidation;
using OfficeOpenXml.Style;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using System.Globalization;
using System.Threading;

namespace EldeTix.MeasurementBrowser
{
    /// <summary>
    /// Main class to copy measurements to an EXCEL spreadsheet
    /// </summary>
    public class MeasurementSheetsBuilder
    {
        /// <summary>
        /// This list of measurement types must match the order in the template file!
        /// </summary>
        List<SheetDefinition> SheetDefinitions = new List<SheetDefinition>()
        {
            new SheetDefinition("STIPA"),
            new SheetDefinition("FULLSTI"),
            new SheetDefinition("SPLM"),
            new SheetDefinition("SPL"),
            new SheetDefinition("PERCENT"),
            new SheetDefinition("NOISECUR"),
            new SheetDefinition("BUILDING"),
            new SheetDefinition("IMPACT"),
            new SheetDefinition("ACV"),
            new SheetDefinition("FREQMEAS"),
            new SheetDefinition("THDN"),
            new SheetDefinition("SCOPE"),
            new SheetDefinition("RTA")
            {
                BandTypeHeaderRows =
                new List<int>() { 1, 3, 6, 12 }
            },
            new SheetDefinition("RT60")
            {
                BandTypeHeaderRows =
                new List<int>() { 10, 30 }
            },
            new SheetDefinition("LAEQ")
            {
                measRowStep = 0,
                measColStep = 12,
                IsLogging = true
            },
            new SheetDefinition("RTALOG")
            {
                measRowStep = 0,
                measColStep = 365,
                IsLogging = true,
                CopyHeadersFromCSV = true
            },
            new SheetDefinition("ENVNSFTY")
            {
                measRowStep = 0,
                measColStep = 275,
                IsLogging = true,
                CopyHeadersFromCSV = true
            }

        };
        /// <summary>
        /// List of measurement
        /// </summary>
        MeasurementFileList Measurements;
        /// <summary>
        /// Find sheet definition with the same name as the measurement type
        /// </summary>
        SheetDefinition SelectedSheetDefinition =>
            Measurements != null ? SheetDefinitions.FirstOrDefault(definition => Measurements.MeasurementFolderName.Equals(definition.FolderName)) : null;
        /// <summary>
        /// Test of a sheet exists with the matching measurement type
        /// </summary>
        public bool TemplateSheetExists => SelectedSheetDefinition != null && SelectedSheetDefinition.SheetTemplateExist;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="measurements">Folders with measurements</param>
        public MeasurementSheetsBuilder(MeasurementFileList measurements)
        {
            // Only the reference is kept; SelectedSheetDefinition and TemplateSheetExists
            // re-evaluate against it on every access, and a null list makes TemplateSheetExists
            // false.
            Measurements = measurements;
        }
        /// <summary>
        /// Convert cell text to number or text, depending on number format
        /// </summary>
        /// <param name="data">Input text</param>
        /// <returns></returns>
        object ConvertCellValue(string data)
        {
            // Only digits with an optional leading sign and decimal point in invariant format
            // become doubles: "-12.5" gives -12.5, while "1,000", "1e3" or " 5" stay strings
            // because thousands separators, exponents and leading whitespace are not allowed.
            if (Double.TryParse(data, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out double output))
                return output;
            // Text that does not parse is written to the cell unchanged.
            return data;
        }
        /// <summary>
        /// Checks of file is already open (in Excel or by another application
        /// </summary>
        /// <param name="filename">File path to check</param>
        /// <param name="transferStatus">Handler for status updates</param>
        /// <returns>true if file can be replaced</returns>
        bool CheckSheetFileInUse(string filename, TransferStatusHandler transferStatus)
        {
            try
            {
                // A missing file cannot be held open by anyone, so it counts as replaceable.
                if (!File.Exists(filename))
                    return true;

                // Opening with FileShare.None throws an IOException while another process, such as
                // Excel, holds the file open; the stream is closed at once so the probe leaves no
                // handle behind.
                using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.None))
                    fs.Close();

                return true;
            }
            catch (IOException)
            {
                // Only IOException is handled here; other exceptions, such as denied access, reach
                // the caller, where CreateExcelSheet's outer catch reports them.
                if (transferStatus != null)
                    transferStatus.Status = "Cannot replace sheet file. Make sure it is not in use by Excel or any other application";
                return false;
            }

        }
        /// <summary>
        /// Create Excel sheet by copying all measurements to the template
        /// </summary>
        /// <param name="exportPath">Name and path for Excel output</param>
        /// <param name="transferStatus">For GUI Progressbar (TransferStatusHandler)</param>
        /// <param name="cancelExport">CancellationTokenSource to check and cancel export before closing dialog</param>
        /// <returns>True on success</returns>
        public bool CreateExcelSheet(string exportPath, TransferStatusHandler transferStatus, CancellationTokenSource cancelExport)
        {
            if (transferStatus != null)
                transferStatus.Status = "Opening template sheet";
            try
            {
                // Checked before the template is opened, so a locked target fails at once instead
                // of after the whole workbook is built.
                if (!CheckSheetFileInUse(exportPath, transferStatus))
                    return false;

                // Without a matching definition or template file nothing is written, and the
                // method falls through to return false with the opening status text left in place.
                if (TemplateSheetExists)
                {
                    // Holds the finished workbook so the export file is only touched after every
                    // measurement has been added; the template file is opened read-only and never
                    // saved back.
                    MemoryStream stream = new MemoryStream();

                    using (FileStream fileStream = File.OpenRead(SelectedSheetDefinition.SheetName))
                    using (var excelPackage = new ExcelPackage(fileStream))
                    {
                        var workbook = excelPackage.Workbook;
                        var dataSheet = workbook.Worksheets["Data"];
                        // A template without a Notes worksheet gets no notes.
                        var notesSheet = workbook?.Worksheets["Notes"];

                        // Unchecked entries are left out; the list is materialised so its count
                        // stays fixed for the progress percentage.
                        var items = Measurements.Measurements.Where(entry => entry.Checked).ToList();

                        // Find insert positions (first template entry)
                        int dataPosY = 2;
                        // First column of the current logging block; it stays 1 for grid sheets,
                        // whose measColStep is 0.
                        int dataPosX = 1;
                        // Notes rows start under a header row and advance by one for each
                        // measurement actually written.
                        int notesPosY = 2;
                        // In logging sheets row 4 holds the per-column series headers taken from
                        // CSV row 2, and CSV rows 3 onward go to sheet rows 5 onward.
                        int numDataRows = 4;
                        // For grid sheets the template's first used column holds the measurement
                        // names, so labels are looked for only to its right, up to the last used
                        // column.
                        int lastColumn = SelectedSheetDefinition.IsLogging ? 1 : dataSheet.Dimension.Start.Column;
                        int lastDataCol = SelectedSheetDefinition.IsLogging ?
                            SelectedSheetDefinition.measColStep : dataSheet.Dimension.End.Column;

                        // Some templates support multiple band types on the same sheet
                        if (SelectedSheetDefinition.BandTypeHeaderRows != null)
                        {
                            // Each band type has its own label row at the top, so data and notes
                            // begin below all of them: RTA's four entries move the first data row
                            // from 2 to 5, RT60's two move it to 3.
                            dataPosY += SelectedSheetDefinition.BandTypeHeaderRows.Count - 1;
                            notesPosY += SelectedSheetDefinition.BandTypeHeaderRows.Count - 1;
                        }

                        // Counts each measurement that reaches the end of the loop body, for the
                        // progress bar.
                        int measurementIndex = 0;
                        foreach (MeasurementFileEntry measurement in items)
                        {
                            if (transferStatus != null && measurement.MeasurementNumberText != null)
                                transferStatus.Status = "Adding measurement " + measurement.MeasurementNumberText + " to sheet";

                            // A null cancellation source becomes an uncancellable default token;
                            // rows are turned into arrays so cells can be indexed by row and
                            // column below.
                            string[][] csvEntries = measurement.LoadCSVEntries(cancelExport?.Token ?? default(CancellationToken)).Select(row => row.ToArray()).ToArray();

                            // A header row and at least one value row are needed; shorter files
                            // write nothing and take no sheet row, but still count towards
                            // progress.
                            if (csvEntries != null && csvEntries.Count() > 1)
                            {
                                // Template row whose labels name the target columns; row 1 unless
                                // a band type moves it down.
                                int measLine = 1;
                                if (SelectedSheetDefinition.BandTypeHeaderRows != null)
                                {
                                    try
                                    {
                                        // Determine proper header rows based on centre frequency for each band type
                                        int centreFreq = (int)float.Parse(csvEntries[1][4], CultureInfo.InvariantCulture.NumberFormat);
                                        // The fifth field of the first value row is truncated to
                                        // an int and looked up in BandTypeHeaderRows; for RTA a
                                        // value of 6 gives index 2, so labels are read from row 3.
                                        int fcIndex = SelectedSheetDefinition.BandTypeHeaderRows.IndexOf(centreFreq);
                                        if (fcIndex < 0)
                                            continue; // skip band types this measurement does not have...
                                        measLine += fcIndex;
                                    }
                                    catch (Exception)
                                    {
                                        continue; // can't read centre frequency, skipping measurement
                                    }
                                }

                                // Logging blocks carry the name in row 1 at the block's first
                                // column; grid sheets put it in column 1 of the measurement's own
                                // row.
                                if (SelectedSheetDefinition.IsLogging)
                                {
                                    // Logging: Copy headers for measurements first, so we can create tabs
                                    dataSheet.Cells[1, dataPosX].Value = measurement.MeasurementName;
                                }
                                else
                                {
                                    // Grid: add measurement headers
                                    dataSheet.Cells[dataPosY, dataPosX].Value = measurement.MeasurementName;
                                }

                                // Pairs each CSV header from row 0 with the value beneath it in
                                // row 1; headers beyond the end of row 1 get no pair and are never
                                // written.
                                List<Tuple<string, string>> expOutTemplate = new List<Tuple<string, string>>();
                                List<Tuple<string, string[]>> expOutTemplateLogging = new List<Tuple<string, string[]>>();
                                for (int i = 0; i < csvEntries[0].Length; i++)
                                {
                                    if (i < csvEntries[1].Length)
                                    {
                                        Tuple<string, string> expTmpl = new Tuple<string, string>(csvEntries[0][i], csvEntries[1][i]);
                                        expOutTemplate.Add(expTmpl);
                                    }
                                }

                                // Template labels paired with the sheet column they sit in: from
                                // row measLine for single values and, for logging sheets, from row
                                // numDataRows for series.
                                List<Tuple<string, int>> featureOutTemplate = new List<Tuple<string, int>>();
                                List<Tuple<string, int>> featureOutTemplateLogging = new List<Tuple<string, int>>();

                                if (SelectedSheetDefinition.IsLogging)
                                {
                                    // Logging sheet headers are copied from the CSV file when requested,
                                    // otherwise from the first block of the template sheet
                                    if (SelectedSheetDefinition.CopyHeadersFromCSV)
                                    {
                                        // Row 1 of the block gets CSV headers starting one column
                                        // right of the name: with LAEQ's step of 12, i runs 2 to
                                        // 10 and fills block columns 2 to 10 from CSV columns 1 to
                                        // 9, skipping CSV columns that do not exist.
                                        for (int i = 2; i < SelectedSheetDefinition.measColStep - 1; i++)
                                        {
                                            if (i < csvEntries[0].Length + 1)
                                            {
                                                dataSheet.Cells[1, dataPosX + i - 1].Value = csvEntries[0][i - 1];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without CSV headers, the labels of the template's first
                                        // block are repeated across the current block; for the
                                        // first block this copies the cells onto themselves.
                                        for (int i = 2; i < SelectedSheetDefinition.measColStep - 1; i++)
                                        {
                                            dataSheet.Cells[1, dataPosX + i - 1].Value = dataSheet.Cells[1, i].Value;
                                        }
                                    }

                                    if (SelectedSheetDefinition.CopyHeadersFromCSV)
                                    {
                                        // Row numDataRows receives the series headers from CSV row
                                        // 2, starting at the block's first column; a logging CSV
                                        // with fewer than three rows throws here, and the outer
                                        // catch ends the export.
                                        for (int i = 1; i < SelectedSheetDefinition.measColStep; i++)
                                        {
                                            if (i < csvEntries[numDataRows - 2].Length + 1)
                                            {
                                                dataSheet.Cells[numDataRows, dataPosX + i - 1].Value = csvEntries[numDataRows - 2][i - 1];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        for (int i = 1; i < SelectedSheetDefinition.measColStep - 1; i++)
                                        {
                                            dataSheet.Cells[numDataRows, dataPosX + i - 1].Value = dataSheet.Cells[numDataRows, i].Value;
                                        }
                                    }

                                    // Labels in row measLine after the name column; since row 1
                                    // was just filled from the CSV row 0 headers, the single-value
                                    // join below writes CSV row 1 values into sheet row 2 of the
                                    // block.
                                    for (int i = 1; i < SelectedSheetDefinition.measColStep - 1; i++)
                                    {
                                        if (dataSheet.Cells[measLine, dataPosX + i].Value != null)
                                        {
                                            Tuple<string, int> featureTemplate = new Tuple<string, int>(dataSheet.Cells[measLine, dataPosX + i].Value.ToString(), dataPosX + i);
                                            featureOutTemplate.Add(featureTemplate);
                                        }
                                    }

                                    // Series labels in row numDataRows, including the block's
                                    // first column.
                                    for (int i = 0; i < SelectedSheetDefinition.measColStep - 1; i++)
                                    {
                                        if (dataSheet.Cells[numDataRows, dataPosX + i].Value != null)
                                        {
                                            Tuple<string, int> featureTemplateLogging = new Tuple<string, int>(dataSheet.Cells[numDataRows, dataPosX + i].Value.ToString(), dataPosX + i);
                                            featureOutTemplateLogging.Add(featureTemplateLogging);
                                        }
                                    }

                                    // Builds one series per CSV header in row 2 from rows 3
                                    // onward; a series stops at the first row too short to reach
                                    // its column, even if later rows are longer again.
                                    for (int i = 0; i < csvEntries[numDataRows - 2].Length; i++)
                                    {
                                        string expTmplLogging = csvEntries[numDataRows - 2][i];
                                        List<string> newCol = new List<string>();
                                        for (int j = numDataRows - 1; j < csvEntries.Length; j++)
                                        {
                                            if (i < csvEntries[j].Length)
                                            {
                                                newCol.Add(csvEntries[j][i]);
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        Tuple<string, string[]> expTemplateLogging = new Tuple<string, string[]>(expTmplLogging, newCol.ToArray());
                                        expOutTemplateLogging.Add(expTemplateLogging);
                                    }
                                }
                                else
                                {
                                    // Regular INSOUT templates - find features we have available...
                                    for (int i = lastColumn + 1; i <= lastDataCol; i++)
                                    {
                                        // Only non-empty label cells define target columns, and
                                        // their text must match a CSV header exactly for values to
                                        // be placed.
                                        if (dataSheet.Cells[measLine, i].Value != null)
                                        {
                                            Tuple<string, int> featureTemplate = new Tuple<string, int>(dataSheet.Cells[measLine, i].Value.ToString(), i);
                                            featureOutTemplate.Add(featureTemplate);
                                        }
                                    }
                                }

                                // The join keeps only labels that also appear among the CSV
                                // headers; a label matching several CSV columns writes the same
                                // cell several times, so the last matching CSV column wins.
                                foreach (Tuple<string, int> feature in featureOutTemplate)
                                {
                                    // Transfer values from the CSV file to the correct column in the sheet for the features we have in the current measurement
                               
                                    // Create inner join
                                    IEnumerable<Tuple<string, int>> feats = from headerOut in featureOutTemplate
                                                                            join dataIn in expOutTemplate
                                                                            on headerOut.Item1
                                                                            equals dataIn.Item1
                                                                            select new Tuple<string, int>(dataIn.Item2, headerOut.Item2);
                                    
                                    // Set cell to current value, this will ignore anything where features do not match up
                                    foreach (Tuple<string, int> f in feats)
                                    {
                                        // Numeric text becomes a double so Excel treats the cell
                                        // as a number.
                                        dataSheet.Cells[dataPosY, f.Item2].Value = ConvertCellValue(f.Item1);
                                    }
                                }

                                if (SelectedSheetDefinition.IsLogging)
                                {
                                    foreach (Tuple<string, int> feature in featureOutTemplate)
                                    {
                                        // Transfer values from the CSV file to the correct column in the sheet for the features we have in the current measurement
                                        // Create inner join
                                        IEnumerable<Tuple<string[], int>> feats = from headerOut in featureOutTemplateLogging
                                                                                  join dataIn in expOutTemplateLogging
                                                                                  on headerOut.Item1
                                                                                  equals dataIn.Item1
                                                                                  select new Tuple<string[], int>(dataIn.Item2, headerOut.Item2);

                                        foreach (Tuple<string[], int> f in feats)
                                        {
                                            for (int i = 0; i < f.Item1.Length; i++)
                                            {
                                                // Series element i lands in row numDataRows + 1 + i,
                                                // so CSV row 3 fills sheet row 5, CSV row 4 fills
                                                // row 6, and so on.
                                                dataSheet.Cells[(numDataRows + 1) + i, f.Item2].Value = ConvertCellValue(f.Item1[i]);
                                            }
                                        }
                                    }
                                }

                                if (notesSheet != null)
                                {
                                    // Each written measurement gets one Notes row with its name
                                    // and its text note, in the same order as the data.
                                    notesSheet.Cells[notesPosY, 1].Value = measurement.MeasurementName;
                                    notesSheet.Cells[notesPosY, 2].Value = measurement.ReadTextNote(cancelExport?.Token ?? default(CancellationToken));
                                }

                                // Grid definitions move down one row with the column fixed;
                                // logging definitions keep row 2 and move right by one block, so
                                // RTALOG's second measurement starts at column 366.
                                dataPosY += SelectedSheetDefinition.measRowStep;
                                dataPosX += SelectedSheetDefinition.measColStep;
                                notesPosY++;
                            }

                            measurementIndex++;
                            // Integer percentage of the checked entries processed: with three
                            // entries it reports 33, 66 and 100.
                            if (transferStatus != null)
                                transferStatus.Progress = measurementIndex * 100 / items.Count();
                        }
                        if (transferStatus != null)
                            transferStatus.Status = "Saving sheet to file";
                        // Saved inside the using block, before the package and the template stream
                        // are disposed.
                        excelPackage.SaveAs(stream);
                    }

                    // Rewinds after SaveAs so CopyTo starts at the first byte.
                    stream.Position = 0;
                    // Checked again because the file may have been opened while the workbook was
                    // being built.
                    if (!CheckSheetFileInUse(exportPath, transferStatus))
                        return false;

                    try
                    {
                        // Deleting first matters because OpenWrite does not truncate: writing a
                        // smaller workbook over a larger file would leave old bytes at its end.
                        if (File.Exists(exportPath))
                            File.Delete(exportPath);

                        using (FileStream fileStream = File.OpenWrite(exportPath))
                            stream.CopyTo(fileStream);

                    }
                    catch (Exception ex)
                    {
                        // Write failures get their own message, separate from failures while
                        // building the workbook.
                        if (transferStatus != null)
                            transferStatus.Status = "Writing excel sheets failed: " + ex.Message;
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures while opening the template, reading CSVs or filling cells end the whole
                // export here, and the partly built workbook in memory is discarded.
                if (transferStatus != null)
                    transferStatus.Status = "Excel sheets export failed: " + ex.Message;
            }
            // Reached after a caught failure or when no template exists.
            return false;
        }

        /// <summary>
        /// Layout settings for one measurement type; the defaults describe a grid sheet with one
        /// row per measurement.
        /// </summary>
        internal class SheetDefinition
        {
            /// <summary>
            /// Compared case-sensitively and ordinally with the measurement list's folder name to
            /// select this definition.
            /// </summary>
            internal string FolderName { get; private set; }
            /// <summary>
            /// Relative path, so the template is looked up under the process's current working
            /// directory.
            /// </summary>
            internal string SheetName => "./SheetTemplates/" + FolderName + ".xltm";
            /// <summary>
            /// Values read from the fifth CSV field; a value's index plus one is its label row, and
            /// the count sets how many label rows come before the data.
            /// </summary>
            public List<int> BandTypeHeaderRows = null;
            /// <summary>
            /// Checks the file system on every access, so templates added or removed while running
            /// are noticed.
            /// </summary>
            internal bool SheetTemplateExist => File.Exists(SheetName);
            /// <summary>
            /// Rows to advance per measurement; logging definitions set 0.
            /// </summary>
            public int measRowStep { get; set; } = 1;
            /// <summary>
            /// Width of one logging block in columns; it also bounds the header and label scans,
            /// which stop one or two columns short of it.
            /// </summary>
            public int measColStep { get; set; } = 0;
            public bool IsLogging { get; set; } = false;
            /// <summary>
            /// True by default, so every listed logging definition copies its headers from the CSV.
            /// </summary>
            public bool CopyHeadersFromCSV { get; set; } = true;
            internal SheetDefinition(string FolderName)
            {
                this.FolderName = FolderName;
            }
        }
    }
}
