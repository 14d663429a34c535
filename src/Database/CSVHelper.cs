using Microsoft.VisualBasic.FileIO;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Reads delimited text files the way ExcelHelper reads sheets. A file is one table; when the
    /// connection names a folder, each file in it is a table named by its file name.
    /// </summary>
    public static class CSVHelper
    {
        /// <summary>
        /// The connection page's delimiter choices in order: comma, semicolon, tab, vertical bar.
        /// The stored Delimiter is an index into this list.
        /// </summary>
        private static readonly string[] Delimiters = { ",", ";", "\t", "|" };

        /// <summary>
        /// The extensions the connection page's file dialog offers.
        /// </summary>
        private static readonly string[] FileExtensions = { ".csv", ".txt" };

        public static Task<TestConnectDbResult> GetSheetsAsync(string filePath, int fileEncoding, bool isShowMsgBox)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    string[] files;
                    if (Directory.Exists(filePath))
                    {
                        files = Directory.GetFiles(filePath).Where(IsCSVFile).OrderBy(x => x).ToArray();
                        if (files.Length == 0)
                        {
                            return new TestConnectDbResult { ErrorMsg = "Not found csv file in " + filePath };
                        }
                    }
                    else if (File.Exists(filePath))
                    {
                        files = new string[] { filePath };
                    }
                    else
                    {
                        return new TestConnectDbResult { ErrorMsg = "Not found " + filePath };
                    }
                    var rootFile = SQLTableAndViewModel.MakeRoot("File");
                    foreach (var file in files)
                    {
                        // Opening each file now reports a locked or unreadable file at the test.
                        using (var reader = new StreamReader(file, GetEncoding(fileEncoding), true))
                        {
                            reader.ReadLine();
                        }
                        rootFile.Children.Add(SQLTableAndViewModel.MakeTable(null, Path.GetFileName(file)));
                    }
                    return new TestConnectDbResult
                    {
                        TableAndViewList = new List<SQLTableAndViewModel> { rootFile },
                        SQLServerTimeZone = TimeZoneInfo.Local
                    };
                }
                catch (Exception e)
                {
                    return new TestConnectDbResult { ErrorMsg = e.Message };
                }
            });
        }

        /// <summary>
        /// Same shape as ExcelHelper.ReadColumns, plus IS_NULLABLE (always true). The names come
        /// from the row at the one-based startRowIndex, or, with -1, from the first row having the
        /// field count most rows have, so title lines above the header are passed over. With
        /// totalColumn other than -1 the file has no header and the columns are Column1 to
        /// ColumnN; an empty name is likewise named by its position.
        /// </summary>
        public static DataTable ReadColumns(string filePath, string tableName, int fileEncoding, int delimiter, int startRowIndex, int totalColumn, bool isShowMsgBox)
        {
            var result = new DataTable();
            result.Columns.Add("INDEX", typeof(string));
            result.Columns.Add("COLUMN_NAME", typeof(string));
            result.Columns.Add("DATA_TYPE", typeof(string));
            result.Columns.Add("IS_NULLABLE", typeof(string));

            string[] header = null;
            if (totalColumn == -1)
            {
                var path = GetTablePath(filePath, tableName);
                List<string[]> records;
                try
                {
                    records = ReadRecords(path, fileEncoding, delimiter);
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(isShowMsgBox, path, ex.Message);
                    return null;
                }
                if (records.Count == 0)
                {
                    ShowErrorMessage(isShowMsgBox, path, "Not found data!");
                    return null;
                }
                if (startRowIndex == -1)
                {
                    var mostFieldCount = records.GroupBy(x => x.Length).OrderByDescending(x => x.Count()).ThenByDescending(x => x.Key).First().Key;
                    header = records.First(x => x.Length == mostFieldCount);
                }
                else if (startRowIndex >= 1 && startRowIndex <= records.Count)
                {
                    header = records[startRowIndex - 1];
                }
                if (header == null)
                {
                    ShowErrorMessage(isShowMsgBox, path, "Not found column list!");
                    return result;
                }
            }

            int columnCount = header != null ? header.Length : totalColumn;
            for (int i = 0; i < columnCount; i++)
            {
                var row = result.NewRow();
                row["INDEX"] = (i + 1).ToString();
                row["COLUMN_NAME"] = header == null || string.IsNullOrWhiteSpace(header[i]) ? "Column" + (i + 1) : header[i].Trim();
                row["DATA_TYPE"] = "string";
                row["IS_NULLABLE"] = true.ToString();
                result.Rows.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Counterpart of ExcelHelper.ReadExcel, through its row loop (header search, required and
        /// supported columns, line count and early stop); every field is a string and a short row
        /// has DBNull in its missing fields.
        /// </summary>
        public static List<T> ReadData<T>(string filePath, string tableName, int fileEncoding, int delimiter, Dictionary<string, string> requiredColumns,
            Dictionary<int, ColumnImportInfo> supportColumns, ExcelHelper.Func_DataRowToItem<T> func, int startRowIndex, int totalColumn, Action<string> onBeforeReadRow = null,
            bool isShowMsgBox = true)
        {
            var path = GetTablePath(filePath, tableName);
            var result = new List<T>();
            var processInfo = new ReadExcelProcessInfo
            {
                FileName = Path.GetFileName(path),
                SheetName = tableName,
            };
            var requiredColumnsList = ExcelHelper.ConvertRequiredColumnsToList(requiredColumns);
            try
            {
                var records = ReadRecords(path, fileEncoding, delimiter);
                var table = new DataTable();
                int maxFieldCount = records.Count == 0 ? 0 : records.Max(x => x.Length);
                for (int c = 0; c < maxFieldCount; c++)
                {
                    table.Columns.Add("F" + (c + 1), typeof(string));
                }
                foreach (var record in records)
                {
                    table.Rows.Add(record);
                }
                ExcelHelper.ReadRows(table, requiredColumns, requiredColumnsList, supportColumns, func, startRowIndex, totalColumn, onBeforeReadRow, processInfo, result);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(isShowMsgBox, path, ex.Message);
                return result;
            }

            if (requiredColumnsList.Count > 0)
            {
                var notFoundRequiredColumns = requiredColumnsList.Select(x => requiredColumns[x]);
                ShowErrorMessage(isShowMsgBox, path, "Not found required column " + string.Join(", ", notFoundRequiredColumns));
            }
            return result;
        }

        /// <summary>
        /// Like ExcelHelper.GetAllFileOnFolder for .csv and .txt files: every such file under the
        /// folder that folderLevel picks, optionally only those named like rootFilePath, by path,
        /// creation time or last write time (SortFileByEnum), equal times keeping path order.
        /// </summary>
        public static string[] GetAllFileOnFolder(string rootFilePath, int sortFileBy, int folderLevel, bool equalsFileName, out string folderPath)
        {
            folderPath = GetRootFolderPathByLevel(rootFilePath, folderLevel);
            var fileName = Path.GetFileName(rootFilePath);
            var files = Directory.GetFiles(folderPath, "*.*", System.IO.SearchOption.AllDirectories)
                .Where(x => IsCSVFile(x) && (!equalsFileName || Path.GetFileName(x).Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(x => x)
                .Select(x => new FileInfo(x));
            switch ((SortFileByEnum)sortFileBy)
            {
                case SortFileByEnum.CREATE_TIME:
                    files = files.OrderBy(x => x.CreationTime);
                    break;
                case SortFileByEnum.UPDATE_TIME:
                    files = files.OrderBy(x => x.LastWriteTime);
                    break;
            }
            return files.Select(x => x.FullName).ToArray();
        }

        /// <summary>
        /// Level 1 is the file's own folder, level 2 its parent and so on, stopping at the drive
        /// root. A folder path counts as its own level 1.
        /// </summary>
        public static string GetRootFolderPathByLevel(string rootFilePath, int folderLevel)
        {
            var folder = Directory.Exists(rootFilePath) ? new DirectoryInfo(rootFilePath) : new FileInfo(rootFilePath).Directory;
            for (int level = 1; level < folderLevel && folder.Parent != null; level++)
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        #region Utils

        /// <summary>
        /// All records of the file. Quoted fields may hold the delimiter, quotes and line breaks;
        /// blank lines are skipped and spaces around fields are trimmed.
        /// </summary>
        private static List<string[]> ReadRecords(string filePath, int fileEncoding, int delimiter)
        {
            var records = new List<string[]>();
            using (var parser = new TextFieldParser(filePath, GetEncoding(fileEncoding), true))
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(delimiter >= 0 && delimiter < Delimiters.Length ? Delimiters[delimiter] : Delimiters[0]);
                parser.HasFieldsEnclosedInQuotes = true;
                while (!parser.EndOfData)
                {
                    var fields = parser.ReadFields();
                    if (fields != null)
                    {
                        records.Add(fields);
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// A byte order mark in the file wins over the chosen encoding.
        /// </summary>
        private static Encoding GetEncoding(int fileEncoding)
        {
            switch ((FileEncodingEnum)fileEncoding)
            {
                case FileEncodingEnum.UTF16:
                    return Encoding.Unicode;
                case FileEncodingEnum.ASCII:
                    return Encoding.ASCII;
                case FileEncodingEnum.ShiftJIS:
                    return Encoding.GetEncoding(932);
                default:
                    return Encoding.UTF8;
            }
        }

        /// <summary>
        /// A connection on a folder names the file by the table.
        /// </summary>
        private static string GetTablePath(string filePath, string tableName)
        {
            return Directory.Exists(filePath) ? Path.Combine(filePath, tableName) : filePath;
        }

        /// <summary>
        /// As in ExcelHelper: with message boxes off the message is thrown instead.
        /// </summary>
        private static void ShowErrorMessage(bool isShowMsgBox, string filePath, string msg)
        {
            msg = Path.GetFileName(filePath) + ": " + msg;
            if (!isShowMsgBox)
            {
                throw new Exception(msg);
            }
            ShowMessageBox(msg);
        }

        /// <summary>
        /// Kept apart so that WPF is loaded only when a box is shown.
        /// </summary>
        private static void ShowMessageBox(string msg)
        {
            MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private static bool IsCSVFile(string filePath)
        {
            return FileExtensions.Contains(Path.GetExtension(filePath).ToLower());
        }

        #endregion
    }
}
