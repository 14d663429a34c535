/*
 * Reads Excel workbooks through OLE DB so their rows can be imported. Each read first copies the
 * workbook into a SQL2Mongo folder under the user's application data, opens the copy with an ACE
 * or Jet provider chosen by file extension, and deletes the copy in a finally block. GetSheets
 * lists worksheet names, ReadColumns guesses a header row and returns a column list, and ReadExcel
 * loads a whole sheet and hands it to ReadRows. ReadRows finds the header row by required names,
 * maps support columns to cell positions, and passes each later row to a caller's converter.
 * Errors either appear in a message box or are thrown, depending on an isShowMsgBox flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Data.OleDb;
using System.Windows;
using Shell32;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Holds one piece of shared state, the cached .xls connection string, which is set on the
    /// first GetConnection call and kept for the life of the process.
    /// </summary>
    public static class ExcelHelper
    {

        /// <summary>
        /// A rectangular cell range, given by start and end column letters and row numbers, which
        /// GetTableName turns into a sheet reference such as [Data$A1:C10].
        /// </summary>
        public class ExcelRange
        {
            public string EndCol;

            public long EndRow;

            public string StartCol;

            public long StartRow;

            /// <summary>
            /// Copy constructor; the two columns are strings and the rows are longs, so the new
            /// range shares no mutable state with r.
            /// </summary>
            public ExcelRange(ExcelRange r)
            {
                StartCol = r.StartCol;
                StartRow = r.StartRow;
                EndCol = r.EndCol;
                EndRow = r.EndRow;
            }

            public ExcelRange(string startCol, long startRow, string endCol, long endRow)
            {
                StartCol = startCol;
                StartRow = startRow;
                EndCol = endCol;
                EndRow = endRow;
            }

            /// <summary>
            /// Overwrites all four bounds of other with this range's bounds.
            /// </summary>
            public void CopyTo(ExcelRange other)
            {
                other.StartCol = StartCol;
                other.StartRow = StartRow;
                other.EndCol = EndCol;
                other.EndRow = EndRow;
            }

            /// <summary>
            /// Grows the range down by one row; the start row and both columns stay as they are.
            /// </summary>
            public void IncreaseRow()
            {
                EndRow++;
            }
        }

        /// <summary>
        /// Uses the Windows Shell COM object to read the Explorer detail columns of one file, such
        /// as size or author, into a dictionary of column title to value. The first loop asks the
        /// folder for column titles by index until one comes back empty, capped at short.MaxValue.
        /// The second loop reads this file's value at each of those indexes.
        /// </summary>
        public static Dictionary<string, string> ReadFileHeader(string filePath)
        {
            var result = new Dictionary<string, string>();
            try
            {
                var arrHeaders = new List<string>();
                var shell = new Shell32.Shell();
                var folder = shell.NameSpace(Path.GetDirectoryName(filePath));
                var folderItem = folder.ParseName(Path.GetFileName(filePath));
                for (var i = 0; i < short.MaxValue; i++)
                {
                    var header = folder.GetDetailsOf(null, i);
                    if (string.IsNullOrEmpty(header)) break;
                    arrHeaders.Add(header);
                }
                for (var i = 0; i < arrHeaders.Count; i++)
                {
                    var key = arrHeaders[i];
                    var value = folder.GetDetailsOf(folderItem, i);
                    // Titles can repeat across indexes; only the first occurrence's value is kept.
                    if (!result.ContainsKey(key)) result.Add(key, value);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Reduces a path or an OLE DB connection string to a bare file name for messages. Example:
        /// "Provider=X;Data Source=C:\in\a.xls;Extended Properties='...'" is cut to "C:\in\a.xls"
        /// and then to "a.xls".
        /// </summary>
        private static string FormatFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return String.Empty;
            if (fileName.Contains(";Data Source="))
            {
                // 13 is the length of ";Data Source=", so start_idx points just past the equals
                // sign. If ";Extended" does not follow, the string is left whole and only the path
                // step below applies.
                var start_idx = fileName.IndexOf(";Data Source=") + 13;
                var end_idx = fileName.IndexOf(";Extended", start_idx + 1);
                if (end_idx != -1)
                {
                    fileName = fileName.Substring(start_idx, end_idx - start_idx);
                }
            }
            // The last backslash wins, and a forward slash is looked for only when the text holds
            // no backslash at all.
            if (fileName.Contains(@"\") || fileName.Contains(@"/"))
            {
                var idx = fileName.LastIndexOf(@"\");
                if (idx == -1)
                {
                    idx = fileName.LastIndexOf(@"/");
                }
                fileName = fileName.Substring(idx + 1);
            }
            return fileName;
        }

        /// <summary>
        /// The isShowMsgBox flag decides where the message goes: when it is true the user sees a
        /// plain message box and the method returns; when it is false an Exception carrying the
        /// same text is thrown to the caller instead.
        /// </summary>
        private static void ShowMessage(bool isShowMsgBox, string fileName, string msg, params object[] list)
        {
            // The text is formatted only when arguments are given, so a message holding braces
            // and no arguments is shown as it is.
            var text = FormatFileName(fileName) + ": " + (list.Length == 0 ? msg : string.Format(msg, list));
            if (!isShowMsgBox)
            {
                throw new Exception(text);
            }
            MessageBox.Show(text);
        }

        /// <summary>
        /// Same rule as ShowMessage: throws when isShowMsgBox is false, otherwise shows an error
        /// box with the Hand icon.
        /// </summary>
        private static void ShowErrorMessage(bool isShowMsgBox, string fileName, string msg, params object[] list)
        {
            var text = FormatFileName(fileName) + ": " + (list.Length == 0 ? msg : string.Format(msg, list));
            if (!isShowMsgBox)
            {
                throw new Exception(text);
            }
            MessageBox.Show(text, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Returns true when no EXCEL process is running, or when the user answers Yes and every
        /// such process has been killed; returns false only when the user answers No. An exception
        /// from TurnOffProcess is not caught here.
        /// </summary>
        public static bool CloseExcel()
        {
            var processName = "EXCEL";
            if (IsExcelRunning(processName))
            {
                if (MessageBox.Show("Please save and close all open excel applications .\nThen press YES to continue !", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    TurnOffProcess(processName);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Format string for .xls files, chosen once on the first GetConnection call: {0} is the
        /// file path, {1} the IMEX value and {2} the character set code page.
        /// </summary>
        private static string excelOldVersionConnectionString = null;

        /// <summary>
        /// Returns false only when the file can be opened for read and write with no sharing. Any
        /// failure, whether from a lock held by another program, a missing file or denied access,
        /// is reported as true.
        /// </summary>
        private static bool CheckFileIsOpened(string filePath)
        {
            var result = true;
            try
            {
                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    stream?.Close();
                    result = false;
                }
            }
            catch (Exception)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Runs SELECT * against a sheet or range reference and returns its column names wrapped in
        /// brackets, ready to put back into SQL. Fill opens and closes the connection itself if it
        /// is closed. On failure the error is shown in a message box and null is returned; null is
        /// also returned when no table comes back.
        /// </summary>
        public static string[] GetColumns(ref OleDbConnection conn, string sheetRange)
        {
            var cmd = new OleDbCommand();
            string[] columns = null;
            cmd.Connection = conn;
            try
            {
                cmd.CommandText = $"Select * from  {sheetRange}";
                var ds = new DataSet();
                DataTable dataTable = null;
                var adapter = new OleDbDataAdapter
                {
                    SelectCommand = cmd,
                };
                adapter.Fill(ds);
                if (ds.Tables.Count > 0)
                {
                    dataTable = ds.Tables[0];
                }
                if (dataTable != null)
                {
                    columns = new string[dataTable.Columns.Count];
                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        columns[i] = $"[{dataTable.Columns[i].ColumnName}]";
                    }
                }
            }
            catch (Exception ex)
            {
                ShowMessage(true, conn.ConnectionString, ex.Message);
            }
            return columns;
        }

        /// <summary>
        /// Builds an unopened connection that the caller owns and must dispose. .xls files use the
        /// cached string, which holds the ACE provider when an Office16 folder exists under Program
        /// Files and the Jet provider otherwise. .xlsx files always use ACE. HDR=No makes the first
        /// sheet row ordinary data, so header rows are found later by ReadRows or ReadColumns. IMEX
        /// is 1 when isReadOnly is true.
        /// </summary>
        public static OleDbConnection GetConnection(string filePath, int fileEncoding, bool isReadOnly = false)
        {
            if (excelOldVersionConnectionString == null)
            {
                var excelDir = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Microsoft Office", "Office16");
                if (Directory.Exists(excelDir))
                {
                    excelOldVersionConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Extended Properties='Excel 8.0;HDR=No;CharacterSet={2};IMEX={1}'";
                }
                else
                {
                    excelOldVersionConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Extended Properties='Excel 8.0;HDR=No;CharacterSet={2};IMEX={1}'";
                }
            }
            var excelConn = new OleDbConnection();
            var ext = Path.GetExtension(filePath);
            var excelConnectString = "";
            // The extension is compared lower-cased, so ".XLSX" matches. Any other extension
            // leaves excelConnectString empty, and string.Format then yields an empty connection
            // string.
            if (ext.Trim().ToLower() == ".xls")
            {
                excelConnectString = excelOldVersionConnectionString;
            }
            if (ext.Trim().ToLower() == ".xlsx")
            {
                excelConnectString =
                    "Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Extended Properties='Excel 12.0 Xml;HDR=No;CharacterSet={2};IMEX={1}'";
            }
            excelConn.ConnectionString = string.Format(excelConnectString, filePath, isReadOnly ? "1" : "0", GetEncoding(fileEncoding));
            return excelConn;
        }

        /// <summary>
        /// Maps the encoding setting to the code page text put into CharacterSet. Values 0 to 3
        /// each have their own code page; any other value falls back to the UTF-8 code page, as 0
        /// does.
        /// </summary>
        public static string GetEncoding(int fileEncoding)
        {
            switch (fileEncoding)
            {
                case 0: //utf-8
                    return "65001";
                case 1://unicode
                    return "1200";
                case 2:
                    return "1104";
                case 3:
                    return "10001";
            }
            return "65001";
        }

        /// <summary>
        /// Copies the workbook to AppData\SQL2Mongo under the same file name and overwrites any
        /// earlier copy, so two source files with the same name in different folders share one
        /// temporary path. If the copy fails, the error is reported and null is returned; when
        /// isShowMsgBox is false, it is thrown instead.
        /// </summary>
        private static string GetExcelTempPath(string filePath, bool isShowMsgBox)
        {
            var originalTempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SQL2Mongo");
            string tempFile = null;
            if (!CopyFile(filePath, originalTempFolder, ref tempFile))
            {
                ShowErrorMessage(isShowMsgBox, filePath, "Unable to read file " + filePath);
                return null;
            }
            return tempFile;
        }

        /// <summary>
        /// Deletes the temporary copy if it is still there; an error from the delete is passed on
        /// to the caller.
        /// </summary>
        private static void RemoveExcelTempPath(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns worksheet names as the provider reports them, for example "Sheet1$", read from a
        /// temporary copy. The result is null when the copy fails or the schema has no rows. After
        /// an exception it is an empty array once the error has been shown.
        /// </summary>
        public static string[] GetSheets(string filePath, int fileEncoding, bool isShowMsgBox)
        {
            var tempFile = GetExcelTempPath(filePath, isShowMsgBox);
            if (tempFile == null)
            {
                return null;
            }
            try
            {
                using (var excelConn = GetConnection(tempFile, fileEncoding, true))
                {
                    excelConn.Open();
                    var sheets = new DataTable();
                    sheets = excelConn.GetSchema("Tables");
                    List<string> foundNames = null;
                    if (sheets.Rows.Count > 0)
                    {
                        foundNames = new List<string>();
                        for (int i = 0; i < sheets.Rows.Count; i++)
                        {
                            var name = sheets.Rows[i]["TABLE_NAME"].ToString();
                            // Schema entries containing this text are skipped even when they end
                            // in "$".
                            if (name.Contains("#_FilterDatabase"))
                            {
                                continue;
                            }
                            // Only names ending in "$" or "$'" are kept; the quoted form is the
                            // one the provider gives to sheet names that need quoting.
                            if (name.EndsWith("$") || name.EndsWith("$'"))
                            {
                                foundNames.Add(name);
                            }
                        }
                    }
                    excelConn.Close();
                    return foundNames?.ToArray();
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(isShowMsgBox, filePath, string.Format("Read sheet fail: {0}", e.Message));
                return new string[0];
            }
            finally
            {
                RemoveExcelTempPath(tempFile);
            }

        }

        /// <summary>
        /// Runs GetSheets on a task after a fixed one-second pause and wraps the names in a tree:
        /// one root labelled "Sheet" with a child for each sheet, each tagged with the file name
        /// without extension. A null result and any exception, including ones thrown because
        /// isShowMsgBox is false, come back as ErrorMsg rather than as a faulted task.
        /// </summary>
        public static Task<TestConnectDbResult> GetSheetsAsync(string filePath, int fileEncoding, bool isShowMsgBox)
        {
            return Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1000);
                try
                {
                    var sheets = GetSheets(filePath, fileEncoding, isShowMsgBox);
                    if (sheets == null)
                    {
                        return new TestConnectDbResult
                        {
                            ErrorMsg = "Not found " + filePath
                        };
                    }
                    var result = new List<SQLTableAndViewModel>();
                    var fileName = Path.GetFileNameWithoutExtension(filePath);
                    var rootSheet = SQLTableAndViewModel.MakeRoot("Sheet");
                    foreach (var sheet in sheets)
                    {
                        rootSheet.Children.Add(SQLTableAndViewModel.MakeTable(fileName, sheet));
                    }
                    result.Add(rootSheet);
                    return new TestConnectDbResult
                    {
                        TableAndViewList = result,
                        SQLServerTimeZone = TimeZoneInfo.Local
                    };
                }
                catch (Exception e)
                {
                    return new TestConnectDbResult
                    {
                        ErrorMsg = e.Message
                    };
                }
            });
        }

        /// <summary>
        /// Example: sheet "Data" with range A,1 to C,10 gives "[Data$A1:C10]". The sheet name must
        /// not already end in "$", or the result would hold two.
        /// </summary>
        public static string GetTableName(string sheet, ExcelRange range)
        {
            return string.Format("[{0}${1}{2}:{3}{4}]", sheet, range.StartCol, range.StartRow, range.EndCol, range.EndRow);
        }


        /// <summary>
        /// Cells are compared after ToUnsignedLowerText, so the entries in requiredColumns must
        /// already be lower case with no diacritics. Each match is removed from the caller's list,
        /// and across calls for successive rows the list only shrinks. Names spread over several
        /// rows therefore still count, and the method returns true on the row where the last one is
        /// found. onBeforeReadRow receives the raw text of every non-empty cell scanned.
        /// </summary>
        private static bool ContainsRequiredColumns(DataRow row, List<string> requiredColumns, Action<string> onBeforeReadRow)
        {
            foreach (var columnValue in row.ItemArray)
            {
                if (columnValue == null) continue;
                var r = ToUnsignedLowerText(columnValue.ToString());
                if (string.IsNullOrEmpty(r)) continue;
                if (requiredColumns.Contains(r))
                {
                    requiredColumns.Remove(r);
                }
                onBeforeReadRow?.Invoke(columnValue.ToString());
            }
            return requiredColumns.Count == 0;
        }

        /// <summary>
        /// Builds a match key: lower case, diacritics removed and line feeds dropped. Example:
        /// "Ngày\nSinh" becomes "ngay\nsinh" once FormD splits off the accent mark and the mark is
        /// skipped, then "ngaysinh". Null or whitespace-only input gives an empty string. Spaces
        /// and carriage returns are kept.
        /// </summary>
        public static string ToUnsignedLowerText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            text = text.ToLower();
            var normalizeTxt = text.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();
            for (int i = 0; i < normalizeTxt.Length; i++)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(normalizeTxt[i]) != UnicodeCategory.NonSpacingMark)
                    builder.Append(normalizeTxt[i]);
            }
            // 'đ' has no decomposition into d plus a mark, so the mark filter leaves it and it is
            // mapped by hand.
            builder = builder.Replace('đ', 'd');
            return builder.ToString().Normalize(NormalizationForm.FormD).Replace("\n", "");
        }

        /// <summary>
        /// For date columns only, reads a format written in parentheses in the raw header text and
        /// stores it in DateFormat. The branch is chosen by the length of the text inside the
        /// parentheses, and the first branch whose length and letter test both pass wins. Text of
        /// any other length leaves DateFormat unchanged. The letter tests are case-sensitive.
        /// </summary>
        private static void ParseDateSupportColumnsIndex(ColumnImportInfo columnImportInfo, object obj)
        {
            if (columnImportInfo as DateColumnImportInfo != null)
            {
                var headerText = obj.ToString();
                var startFormatDateIndex = headerText.IndexOf('(');
                if (startFormatDateIndex == -1) return;
                // The closing parenthesis is searched from at least four characters past the
                // opening one, or from the end of a shorter header, so a very short text in
                // parentheses is not taken as a format.
                var endFormatDateIndex = headerText.IndexOf(')', Math.Min(startFormatDateIndex + 4, headerText.Length));
                if (endFormatDateIndex == -1) return;
                // Example: "Birth date ( DD-MM-YYYY )" gives "DD-MM-YYYY", which is 10 characters
                // long. The first branch turns it into "DD/MM/YYYY", then "dd/MM/YYYY", and
                // finally "dd/MM/yyyy".
                var dateFomart = headerText.Substring(startFormatDateIndex + 1, endFormatDateIndex - startFormatDateIndex - 1).Trim();

                if ("dd/MM/yyyy".Length == dateFomart.Length)
                {
                    if (dateFomart.Contains("dd") || dateFomart.Contains("mm") || dateFomart.Contains("DD") || dateFomart.Contains("MM"))
                    {
                        dateFomart = dateFomart.Replace("-", "/").Replace("DD", "dd").Replace("dd/mm", "dd/MM").Replace("mm/dd", "MM/dd").Replace("YYYY", "yyyy");
                        ((columnImportInfo as DateColumnImportInfo)).DateFormat = dateFomart;
                        return;
                    }
                }

                // Eight characters long. "DD-MM-YY" becomes "dd/MM/19yy". A d/M/yyyy-style text
                // has the same length and reaches its own branch below only when this one's
                // dd/mm/DD/MM test fails.
                if ("dd/MM/yy".Length == dateFomart.Length)
                {
                    if (dateFomart.Contains("dd") || dateFomart.Contains("mm") || dateFomart.Contains("DD") || dateFomart.Contains("MM"))
                    {
                        dateFomart = dateFomart.Replace("-", "/").Replace("DD", "dd").Replace("dd/mm", "dd/MM").Replace("mm/dd", "MM/dd").Replace("YY", "19yy");
                        ((columnImportInfo as DateColumnImportInfo)).DateFormat = dateFomart;
                        return;
                    }
                }

                if ("dd/MM/yyyy HH:mm".Length == dateFomart.Length)
                {
                    if (dateFomart.Contains("dd") || dateFomart.Contains("mm") || dateFomart.Contains("DD") || dateFomart.Contains("MM"))
                    {
                        dateFomart = dateFomart.Replace("-", "/").Replace("DD", "dd").Replace("dd/mm", "dd/MM").Replace("mm/dd", "MM/dd").Replace("YYYY", "yyyy").Replace("hh", "HH");
                        ((columnImportInfo as DateColumnImportInfo)).DateFormat = dateFomart;
                        return;
                    }
                }
                if ("dd/MM/yyyy HH:mm:ss".Length == dateFomart.Length)
                {
                    if (dateFomart.Contains("dd") || dateFomart.Contains("mm") || dateFomart.Contains("DD") || dateFomart.Contains("MM"))
                    {
                        dateFomart = dateFomart.Replace("-", "/").Replace("DD", "dd").Replace("dd/mm", "dd/MM").Replace("mm/dd", "MM/dd").Replace("YYYY", "yyyy").Replace("hh", "HH");
                        ((columnImportInfo as DateColumnImportInfo)).DateFormat = dateFomart;
                        return;
                    }
                }

                // From here on the tests look for a single d, m, D or M, so they accept the
                // shorter d/M spellings of the lengths checked further up.
                if ("d/M/yyyy HH:mm:ss".Length == dateFomart.Length)
                {
                    if (dateFomart.Contains("d") || dateFomart.Contains("m") || dateFomart.Contains("D") || dateFomart.Contains("M"))
                    {
                        dateFomart = dateFomart.Replace("-", "/").Replace("D", "d").Replace("d/m", "d/M").Replace("m/d", "M/d").Replace("YYYY", "yyyy").Replace("hh", "HH");
                        ((columnImportInfo as DateColumnImportInfo)).DateFormat = dateFomart;
                        return;
                    }
                }

                if ("d/M/yyyy H:m:s".Length == dateFomart.Length)
                {
                    if (dateFomart.Contains("d") || dateFomart.Contains("m") || dateFomart.Contains("D") || dateFomart.Contains("M"))
                    {
                        // The "h:m" swap is followed by replacing every remaining lower-case h, so
                        // "d/M/yyyy h:m:s" becomes "d/M/yyyy H:m:s".
                        dateFomart = dateFomart.Replace("-", "/").Replace("D", "d").Replace("d/m", "d/M").Replace("m/d", "M/d").Replace("YYYY", "yyyy").Replace("h:m", "H:m").Replace("h", "H");
                        ((columnImportInfo as DateColumnImportInfo)).DateFormat = dateFomart;
                        return;
                    }
                }

                if ("d/M/yyyy H:m".Length == dateFomart.Length)
                {
                    if (dateFomart.Contains("d") || dateFomart.Contains("m") || dateFomart.Contains("D") || dateFomart.Contains("M"))
                    {
                        dateFomart = dateFomart.Replace("-", "/").Replace("D", "d").Replace("d/m", "d/M").Replace("m/d", "M/d").Replace("YYYY", "yyyy").Replace("h:m", "H:m").Replace("h", "H");
                        ((columnImportInfo as DateColumnImportInfo)).DateFormat = dateFomart;
                        return;
                    }
                }

                if ("d/M/yyyy".Length == dateFomart.Length)
                {
                    if (dateFomart.Contains("d") || dateFomart.Contains("m") || dateFomart.Contains("D") || dateFomart.Contains("M"))
                    {
                        dateFomart = dateFomart.Replace("-", "/").Replace("D", "d").Replace("d/m", "d/M").Replace("m/d", "M/d").Replace("YYYY", "yyyy");
                        ((columnImportInfo as DateColumnImportInfo)).DateFormat = dateFomart;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Maps each support column key to a zero-based cell index in the header row. When
        /// detecting automatically, every non-empty normalized cell is tested against each key's
        /// exact, prefix and substring names, and the first cell that matches a key takes it. Later
        /// matches for that key are ignored. One cell may match several keys. When a fixed
        /// totalColumn is given, the row is not read and the keys are treated as 1-based column
        /// numbers.
        /// </summary>
        private static Dictionary<int, int> ParseSupportColumnsIndex(DataRow row, Dictionary<int, ColumnImportInfo> supportColumns, int totalColumn = -1)
        {
            var result = new Dictionary<int, int>();
            var columnIndex = -1;
            if (totalColumn == -1)
            {//auto detect 
                foreach (var columnValue in row.ItemArray)
                {
                    columnIndex++;
                    if (columnValue == null) continue;
                    var r = ToUnsignedLowerText(columnValue.ToString());
                    if (string.IsNullOrEmpty(r)) continue;
                    foreach (var col in supportColumns)
                    {
                        // The exact, prefix and substring lists hold normalized names too, since r
                        // was produced by ToUnsignedLowerText; a date format is read from the raw
                        // header of the matching cell.
                        if (col.Value.EqualsColumnNames != null && col.Value.EqualsColumnNames.Contains(r) && !result.ContainsKey(col.Key))
                        {
                            ParseDateSupportColumnsIndex(col.Value, columnValue);
                            result.Add(col.Key, columnIndex);
                        }

                        if (col.Value.StartWithColumnNames != null)
                        {
                            foreach (var k in col.Value.StartWithColumnNames)
                            {
                                if (r.StartsWith(k))
                                {
                                    if (result.ContainsKey(col.Key))
                                    {
                                        break;
                                    }
                                    ParseDateSupportColumnsIndex(col.Value, columnValue);
                                    result.Add(col.Key, columnIndex);
                                    break;
                                }
                            }
                        }
                        if (col.Value.ContainsColumnNames != null)
                        {
                            foreach (var k in col.Value.ContainsColumnNames)
                            {
                                if (r.Contains(k))
                                {
                                    if (result.ContainsKey(col.Key))
                                    {
                                        break;
                                    }
                                    ParseDateSupportColumnsIndex(col.Value, columnValue);
                                    result.Add(col.Key, columnIndex);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (var col in supportColumns)
                {
                    // Fixed layout: key 3 maps to cell index 2.
                    result.Add(col.Key, col.Key - 1);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps only the keys, which are the normalized names that ReadRows tests for. The values
        /// are display names that ReadExcel uses when reporting missing columns. A null dictionary
        /// gives an empty list.
        /// </summary>
        internal static List<string> ConvertRequiredColumnsToList(Dictionary<string, string> requiredColumns)
        {
            var result = new List<string>();
            if (requiredColumns == null) return result;
            foreach (var requiredColumn in requiredColumns)
            {
                result.Add(requiredColumn.Key);
            }
            return result;
        }

        /// <summary>
        /// Converter for one data row: returning null skips the row, and setting
        /// processInfo.IsBreak stops the loop after this row.
        /// </summary>
        public delegate T Func_DataRowToItem<T>(DataRow tbl, ReadExcelProcessInfo processInfo);

        /// <summary>
        /// Reads a whole sheet from a temporary copy into a DataTable, turns its rows into items
        /// through ReadRows and func, and then reports any required names that were never found.
        /// When errors are shown in a message box, the items gathered so far are still returned;
        /// when isShowMsgBox is false, the error is thrown after the copy is deleted. Null is
        /// returned only when the copy fails while the message box is shown.
        /// </summary>
        public static List<T> ReadExcel<T>(string filePath, string sheetName, int fileEncoding, Dictionary<string, string> requiredColumns,
            Dictionary<int, ColumnImportInfo> supportColumns, Func_DataRowToItem<T> func, int startRowIndex, int totalColumn, Action<string> onBeforeReadRow = null,
            bool isShowMsgBox = true)
        {
            var tempFilePath = GetExcelTempPath(filePath, isShowMsgBox);
            if (tempFilePath == null) return null;
            var result = new List<T>();
            try
            {
                var processInfo = new ReadExcelProcessInfo
                {
                    FileName = new FileInfo(filePath).Name,
                    SheetName = sheetName,
                };
                var requiredColumnsList = ConvertRequiredColumnsToList(requiredColumns);
                using (var excelConn = GetConnection(tempFilePath, fileEncoding, true))
                {
                    var dt = new DataTable();
                    excelConn.Open();
                    using (var cmd = new OleDbCommand())
                    {
                        // The sheet name is bracketed as given, so a name from GetSheets such as
                        // "Sheet1$" gives "[Sheet1$]" and reads the whole used area of that sheet.
                        cmd.CommandText = $"Select * from [{sheetName}]";
                        cmd.Connection = excelConn;
                        using (var da = new OleDbDataAdapter())
                        {
                            da.SelectCommand = cmd;
                            da.Fill(dt);
                        }
                        if (dt.Rows.Count > 0)
                        {
                            ReadRows(dt, requiredColumns, requiredColumnsList, supportColumns, func, startRowIndex, totalColumn, onBeforeReadRow, processInfo, result);
                        }
                    }
                    excelConn.Close();
                }

                // Whatever is left in the list was never seen in a header, because
                // ContainsRequiredColumns removes found names and the fixed-layout branch of
                // ReadRows clears the list.
                if (requiredColumnsList.Count > 0)
                {
                    string[] notFoundRequiredColumns = new string[requiredColumnsList.Count];
                    int k = 0;
                    foreach (var item in requiredColumnsList)
                    {
                        notFoundRequiredColumns[k++] = requiredColumns[item];
                    }
                    ShowErrorMessage(isShowMsgBox, processInfo.FileName, "Not found required column " + string.Join(", ", notFoundRequiredColumns));
                }

            }
            catch (Exception ex)
            {
                ShowErrorMessage(isShowMsgBox, filePath, ex.Message);
            }
            finally
            {
                RemoveExcelTempPath(tempFilePath);
            }
            return result;
        }

        /// <summary>
        /// The row loop of ReadExcel, shared with CSVHelper.ReadData: the rows of dt go to func
        /// from the header on, and what func returns is added to result.
        /// </summary>
        internal static void ReadRows<T>(DataTable dt, Dictionary<string, string> requiredColumns, List<string> requiredColumnsList,
            Dictionary<int, ColumnImportInfo> supportColumns, Func_DataRowToItem<T> func, int startRowIndex, int totalColumn, Action<string> onBeforeReadRow,
            ReadExcelProcessInfo processInfo, List<T> result)
        {
            // i numbers the rows given to func, from 0, and is exposed as processInfo.Line;
            // skipped rows and rows used up as the header are not counted.
            int i = 0;
            int checkStartRowIndex = 0;
            foreach (DataRow row in dt.Rows)
            {
                // startRowIndex is 1-based because of the pre-increment. With 3, the counter
                // reaches 1 and 2 on the first two rows, which are skipped, and reaches 3 on the
                // third row, which is processed. A value of 0 or 1 skips nothing.
                if (startRowIndex != -1)
                {
                    if (++checkStartRowIndex < startRowIndex) continue;
                }
                // Until a row containing every required column name is found, each
                // scanned row is consumed as a candidate header and never passed
                // to func. If no row matches, no items are produced and the
                // leftover required names are reported by the caller.
                if (!processInfo.IsFoundFirstRow && totalColumn == -1 && requiredColumns != null)
                {
                    // The row on which the last required name is found is both the header used to
                    // map support columns and a row that func never receives.
                    if (ContainsRequiredColumns(row, requiredColumnsList, onBeforeReadRow))
                    {
                        processInfo.IsFoundFirstRow = true;
                        processInfo.SupportColumnsIndex = ParseSupportColumnsIndex(row, supportColumns);
                        processInfo.SupportColumnsInfo = supportColumns;
                    }
                    continue;
                }
                else if (!processInfo.IsFoundFirstRow && totalColumn != -1 && requiredColumns != null)
                {
                    processInfo.IsFoundFirstRow = true;
                    processInfo.SupportColumnsIndex = ParseSupportColumnsIndex(row, supportColumns, totalColumn);
                    processInfo.SupportColumnsInfo = supportColumns;
                    requiredColumnsList.Clear();
                }
                processInfo.Line = i++;
                var model = func(row, processInfo);
                if (model != null)
                {
                    result.Add(model);
                }
                // IsBreak is checked after the current item is stored, so the row that sets it
                // still counts.
                if (processInfo.IsBreak) break;
            }
        }

        /// <summary>
        /// Callback shape that writes one item's values into an array supplied by the caller.
        /// </summary>
        public delegate void Func_DataToObjectArray<T>(T item, object[] output);

        /// <summary>
        /// Returns one row per column, with INDEX as the 1-based position, COLUMN_NAME and
        /// DATA_TYPE, which is always "string". With a fixed totalColumn the names are just "1" to
        /// "n" and the sheet is not queried. Otherwise the header is either the row at
        /// startRowIndex or one guessed from the sheet. Errors are shown and an empty table is
        /// returned; when isShowMsgBox is false they are thrown.
        /// </summary>
        public static DataTable ReadColumns(
                string filePath,
                string sheetName,
                int fileEncoding,
                int startRowIndex,
                int totalColumn,
                bool isShowMsgBox)
        {
            var tempFilePath = GetExcelTempPath(filePath, isShowMsgBox);
            if (tempFilePath == null) return null;
            var result = new DataTable();
            result.Columns.Add("INDEX", typeof(string));
            result.Columns.Add("COLUMN_NAME", typeof(string));
            result.Columns.Add("DATA_TYPE", typeof(string));

            if (totalColumn == -1)
            {
                try
                {
                    var processInfo = new ReadExcelProcessInfo
                    {
                        FileName = new FileInfo(filePath).Name,
                        SheetName = sheetName,
                    };
                    using (var excelConn = GetConnection(tempFilePath, fileEncoding, true))
                    {
                        var dt = new DataTable();
                        excelConn.Open();
                        using (var cmd = new OleDbCommand())
                        {
                            cmd.CommandText = $"Select * from [{sheetName}]";
                            cmd.Connection = excelConn;
                            using (var da = new OleDbDataAdapter())
                            {
                                da.SelectCommand = cmd;
                                da.Fill(dt);
                            }
                            if (dt.Rows.Count > 0)
                            {
                                object[] foundRow = null;
                                if (startRowIndex == -1)
                                {
                                    // Rows are grouped by cell count, adding the first row first,
                                    // so each group's list runs from the top of the sheet down.
                                    var groupRowByColumnCount = new Dictionary<int, List<object[]>>();
                                    for (var i = 0; i < dt.Rows.Count; i++)
                                    {
                                        var row = dt.Rows[i];
                                        if (!groupRowByColumnCount.ContainsKey(row.ItemArray.Length))
                                        {
                                            groupRowByColumnCount.Add(row.ItemArray.Length, new List<object[]>());
                                        }
                                        groupRowByColumnCount[row.ItemArray.Length].Add(row.ItemArray);
                                    }
                                    // The first group becomes the candidate, and a later group
                                    // replaces it only if it has both more cells per row and more
                                    // rows.
                                    int foundMaxColumn = -1;
                                    int lastMaxCount = -1;
                                    foreach (var item in groupRowByColumnCount)
                                    {
                                        if (foundMaxColumn == -1)
                                        {
                                            foundMaxColumn = item.Key;
                                            lastMaxCount = item.Value.Count;
                                        }
                                        else
                                        {
                                            if (item.Key > foundMaxColumn && item.Value.Count > lastMaxCount)
                                            {
                                                foundMaxColumn = item.Key;
                                                lastMaxCount = item.Value.Count;
                                            }
                                        }
                                    }
                                    if (foundMaxColumn == -1)
                                    {
                                        ShowErrorMessage(isShowMsgBox, filePath, "Not found data!");
                                        return null;
                                    }
                                    // Of the chosen group's rows, GetBestValueRow picks the one
                                    // that looks most like a complete header.
                                    foundRow = GetBestValueRow(groupRowByColumnCount[foundMaxColumn]);
                                }
                                else
                                {
                                    // startRowIndex is 1-based here too, so 3 reads dt.Rows[2];
                                    // the value must not exceed the number of rows read.
                                    foundRow = dt.Rows[startRowIndex - 1].ItemArray;
                                }
                                if (foundRow == null)
                                {
                                    ShowErrorMessage(isShowMsgBox, filePath, "Not found column list!");
                                    return result;
                                }
                                int i_index = 0;
                                int i_auto = 1;
                                foreach (var col in foundRow)
                                {
                                    // A blank or whitespace header cell is named by its position.
                                    // Cells "Id", "", "Name" give the names "Id", "2" and "Name".
                                    var col_val = (col == null || col.ToString().Trim().Length == 0) ? i_auto.ToString() : col.ToString().Trim();
                                    var add_new_row = result.NewRow();
                                    add_new_row["INDEX"] = i_auto.ToString();
                                    add_new_row["COLUMN_NAME"] = col_val;
                                    add_new_row["DATA_TYPE"] = "string";
                                    result.Rows.Add(add_new_row);
                                    i_index++;
                                    i_auto++;
                                }
                                return result;
                            }
                        }
                        excelConn.Close();
                    }
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(isShowMsgBox, filePath, ex.Message);
                }
                finally
                {
                    RemoveExcelTempPath(tempFilePath);
                }
            }
            else
            {
                var r = 1;
                for (var i = 0; i < totalColumn; i++)
                {
                    var add_new_row = result.NewRow();
                    add_new_row["INDEX"] = r.ToString();
                    add_new_row["COLUMN_NAME"] = r.ToString();
                    add_new_row["DATA_TYPE"] = "string";
                    result.Rows.Add(add_new_row);
                    r++;
                }
            }
            return result;
        }

        /// <summary>
        /// Scores each row by its run of non-empty cells from the left, stopping at the first
        /// blank. The earliest row with the highest score wins, and the scan stops at the first row
        /// that scores lower than the best so far. Example scores 2, 5, 5, 3, 6 select index 1,
        /// stop at index 3, and never look at the 6. Returns null only for an empty list.
        /// </summary>
        private static object[] GetBestValueRow(List<object[]> values)
        {
            var foundMaxColCount = -1;
            int foundMaxColIndex = -1;
            for (var val_idx = 0; val_idx < values.Count; val_idx++)
            {
                var col_count = 0;
                foreach (var col in values[val_idx])
                {
                    if (col == null || col.ToString().Trim() == string.Empty)
                    {
                        break;
                    }
                    col_count++;
                }
                if (col_count > foundMaxColCount)
                {
                    foundMaxColIndex = val_idx;
                    foundMaxColCount = col_count;
                }
                else if (foundMaxColCount != -1 && col_count < foundMaxColCount)
                {
                    break;
                }
            }
            if (foundMaxColIndex == -1) return null;
            return values[foundMaxColIndex];
        }

        /// <summary>
        /// Formats a value as SQL literal text. Null gives the empty literal ''. Strings are quoted
        /// with single quotes doubled, so O'Brien becomes 'O''Brien'. DateTime and Guid values are
        /// quoted, and enums are written as their integer. Doubles use "N2" in the current culture,
        /// which under en-US turns 1234.5 into 1,234.50. Any other type uses ToString unquoted.
        /// </summary>
        public static string ParseParam(object var)
        {
            string result = "''";
            if (var != null)
            {
                if (var.GetType() == typeof(DateTime))
                {
                    result = string.Format("'{0}'", ((DateTime)var).ToString("dd-MM-yyyy HH:mm:ss"));
                }
                else if (var.GetType() == typeof(string))
                {
                    result = string.Format("'{0}'", ((string)var).Replace("'", "''"));
                }
                else if (var.GetType() == typeof(Guid))
                {
                    result = string.Format("'{0}'", var.ToString());
                }
                else if (var.GetType().IsEnum)
                { //Enum
                    result = string.Format("{0}", (int)var);
                }
                else if (var.GetType() == typeof(double))
                {//default is N2
                    result = ((double)var).ToString("N2");
                }
                else
                {
                    result = var.ToString();
                }
            }
            else
            {
                result = "''";
            }
            return result;
        }



        /**
         * Copy a file
         * source: full filename (path and filename)
         * folder: folder to move file to - no filename
         * file_name: on return will contain the filename of file created
         *
         * return true if file is copied
         */
        public static bool CopyFile(string source, string folder, ref string file_name)
        {
            bool bRetVal = false;
            file_name = "";
            // A missing source returns false with file_name left as the empty string.
            if (!File.Exists(source)) return bRetVal;
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                FileInfo finfo = new FileInfo(source);
                // The target is the folder plus the source's file name, with a backslash added
                // only when the folder lacks one; File.Copy overwrites an existing file. If the
                // copy then fails, false is returned but file_name already holds the target path.
                file_name = folder + (folder.EndsWith(@"\") ? "" : @"\") + finfo.Name;
                File.Copy(source, file_name, true);
                bRetVal = true;
            }
            catch (Exception)
            {
                return false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Matches by process name without the ".exe" extension; true when at least one process
        /// matches.
        /// </summary>
        public static bool IsExcelRunning(string processName)
        {
            if (System.Diagnostics.Process.GetProcessesByName(processName).Length == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Kills the matching processes in turn; the first failure is rethrown, and any processes
        /// after it are left running.
        /// </summary>
        public static void TurnOffProcess(string processName)
        {
            System.Diagnostics.Process[] proc = System.Diagnostics.Process.GetProcessesByName(processName);
            foreach (System.Diagnostics.Process pro in proc)
            {
                try
                {
                    pro.Kill();
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }


        /// <summary>
        /// Searches every folder below the one that CSVHelper.GetRootFolderPathByLevel returns for
        /// rootFilePath and folderLevel, for .xls and .xlsx files with any letter case. When
        /// equalsFileName is true, only files named the same as rootFilePath are kept, ignoring
        /// case. The list is first ordered by full path. NAME keeps that order, CREATE_TIME and
        /// UPDATE_TIME reorder it oldest first with ties keeping path order, and any other value
        /// keeps path order.
        /// </summary>
        public static string[] GetAllFileOnFolder(string rootFilePath, int sortFileBy, int folderLevel, bool equalsFileName, out string folderPath)
        {
            folderPath = CSVHelper.GetRootFolderPathByLevel(rootFilePath, folderLevel);
            string[] allFile = null;
            if (equalsFileName)
            {
                var aFileName = Path.GetFileName(rootFilePath);
                allFile = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories)
                               .Where(s => Path.GetFileName(s).Equals(aFileName, StringComparison.OrdinalIgnoreCase) && (s.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))).OrderBy(x => x).ToArray();
            }
            else
            {
                allFile = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories)
                               .Where(s => s.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".xls", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x).ToArray();
            }
            if (allFile == null) return new string[] { };
            // folderPath is set through the out parameter before any file is read, so callers get
            // it even when no file matches.
            if (sortFileBy == (int)SortFileByEnum.NAME) return allFile;
            if (sortFileBy == (int)SortFileByEnum.CREATE_TIME)
            {
                var aFileInfore = new List<FileInfo>();
                foreach (var s in allFile)
                {
                    var finfo = new FileInfo(s);
                    if (finfo != null)
                    {
                        aFileInfore.Add(finfo);
                    }
                }
                return aFileInfore.OrderBy(x => x.CreationTime).Select(x => x.FullName).ToArray();
            }
            else if (sortFileBy == (int)SortFileByEnum.UPDATE_TIME)
            {
                var aFileInfore = new List<FileInfo>();
                foreach (var s in allFile)
                {
                    var finfo = new FileInfo(s);
                    if (finfo != null)
                    {
                        aFileInfore.Add(finfo);
                    }
                }
                return aFileInfore.OrderBy(x => x.LastWriteTime).Select(x => x.FullName).ToArray();
            }
            return allFile;
        }
    }
}
