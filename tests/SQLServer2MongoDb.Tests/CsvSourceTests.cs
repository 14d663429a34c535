using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    public class CsvSourceTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "csv-tests-" + Guid.NewGuid().ToString("N"));

        public CsvSourceTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string Write(string name, string text, Encoding encoding = null)
        {
            var path = Path.Combine(_dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, encoding ?? new UTF8Encoding(false));
            return path;
        }

        private static string[] Names(System.Data.DataTable table)
        {
            return table.Rows.Cast<System.Data.DataRow>().Select(x => x["COLUMN_NAME"].ToString()).ToArray();
        }

        /// <summary>
        /// Reads like the CSV sync (QueryServiceInfomation.SqlAndFiles): the key columns are required, each
        /// mapped column is found by its name and keyed by its one-based INDEX; a row becomes its
        /// mapped values in key order, "Line:" first.
        /// </summary>
        private static List<string[]> Read(string path, string table, string[] required, string[] columns, int encoding = 0, int delimiter = 0,
            int startRow = -1, int totalColumn = -1, int stopAtLine = -1)
        {
            var requiredColumns = required.ToDictionary(x => x.ToUnsignedLowerText(), x => x);
            var supportColumns = new Dictionary<int, ColumnImportInfo>();
            for (int i = 0; i < columns.Length; i++)
            {
                supportColumns.Add(i + 1, new ColumnImportInfo(columns[i].ToUnsignedLowerText(), columns[i], columns[i].ToLower()));
            }
            return CSVHelper.ReadData(path, table, encoding, delimiter, requiredColumns, supportColumns, (row, info) =>
            {
                info.IsBreak = info.Line == stopAtLine;
                return new[] { "Line:" + info.Line }.Concat(supportColumns.Keys.Select(k =>
                    info.SupportColumnsIndex.ContainsKey(k) && row[info.SupportColumnsIndex[k]] != DBNull.Value ? (string)row[info.SupportColumnsIndex[k]] : null)).ToArray();
            }, startRow, totalColumn, null, false);
        }

        [Fact]
        public async Task ReadsACsvFileConnection()
        {
            var path = Write("people.csv", "Code,Name\n1,Ann\n2,Bob\n");
            var tables = await CSVHelper.GetSheetsAsync(path, 0, false);
            Assert.Null(tables.ErrorMsg);
            Assert.Equal("people.csv", tables.TableAndViewList.Single().Children.Single().Name);
            Assert.Equal(new[] { "Code", "Name" }, Names(CSVHelper.ReadColumns(path, "people.csv", 0, 0, -1, -1, false)));
            var rows = Read(path, "people.csv", new[] { "Code" }, new[] { "Code", "Name" });
            Assert.Equal(new[] { new[] { "Line:0", "1", "Ann" }, new[] { "Line:1", "2", "Bob" } }, rows);
        }

        [Fact]
        public async Task ReadsAFileOfAFolderConnection()
        {
            Write("b.csv", "Code,Name\n1,Ann\n");
            Write("a.txt", "Code\n7\n");
            Write("c.xlsx", "not csv");
            var tables = await CSVHelper.GetSheetsAsync(_dir, 0, false);
            Assert.Equal(new[] { "a.txt", "b.csv" }, tables.TableAndViewList.Single().Children.Select(x => x.Name));
            Assert.Equal(new[] { "Line:0", "1", "Ann" }, Read(_dir, "b.csv", new[] { "Code" }, new[] { "Code", "Name" }).Single());

            Assert.StartsWith("Not found csv file", (await CSVHelper.GetSheetsAsync(Directory.CreateDirectory(Path.Combine(_dir, "empty")).FullName, 0, false)).ErrorMsg);
            Assert.StartsWith("Not found", (await CSVHelper.GetSheetsAsync(Path.Combine(_dir, "none.csv"), 0, false)).ErrorMsg);
        }

        [Fact]
        public void FolderSyncListsFilesByLevelNameAndTime()
        {
            var top = Write("top.csv", "x");
            var data = Write("sub/data.csv", "x");
            var deepData = Write("sub/deeper/data.CSV", "x");
            var other = Write("sub/deeper/other.txt", "x");
            Write("sub/data.xlsx", "x");
            File.SetLastWriteTime(data, DateTime.Now.AddHours(-1));
            File.SetLastWriteTime(deepData, DateTime.Now.AddHours(-3));
            File.SetLastWriteTime(other, DateTime.Now.AddHours(-2));

            Assert.Equal(new[] { data, deepData, other }, CSVHelper.GetAllFileOnFolder(data, (int)SortFileByEnum.NAME, 1, false, out string folder));
            Assert.Equal(Path.Combine(_dir, "sub"), folder);
            Assert.Equal(new[] { data, deepData, other, top }, CSVHelper.GetAllFileOnFolder(data, (int)SortFileByEnum.NAME, 2, false, out folder));
            Assert.Equal(_dir, folder);
            Assert.Equal(new[] { data, deepData }, CSVHelper.GetAllFileOnFolder(data, (int)SortFileByEnum.NAME, 1, true, out folder));
            Assert.Equal(new[] { deepData, other, data }, CSVHelper.GetAllFileOnFolder(data, (int)SortFileByEnum.UPDATE_TIME, 1, false, out folder));
            // A folder given as the path is its own first level.
            Assert.Equal(Path.Combine(_dir, "sub"), CSVHelper.GetRootFolderPathByLevel(Path.Combine(_dir, "sub"), 1));
        }

        [Fact]
        public void ExcelFolderSyncListsWorkbooksUnderTheLevelFolder()
        {
            var book = Write("sub/book.xlsx", "x");
            var deep = Write("sub/deeper/BOOK.xlsx", "x");
            var top = Write("other.xls", "x");
            Write("sub/book.csv", "x");
            Assert.Equal(new[] { book, deep }, ExcelHelper.GetAllFileOnFolder(book, 0, 1, false, out string folder));
            Assert.Equal(Path.Combine(_dir, "sub"), folder);
            Assert.Equal(new[] { top, book, deep }, ExcelHelper.GetAllFileOnFolder(book, 0, 2, false, out folder));
            Assert.Equal(new[] { book, deep }, ExcelHelper.GetAllFileOnFolder(book, 0, 2, true, out folder));
        }

        [Fact]
        public void HeaderIsFoundPastTitleLinesOrAtTheStartRow()
        {
            var path = Write("t.csv", "Sales report\n\nCode,,Qty\n1,A,2\n3,B,4\n");
            Assert.Equal(new[] { "Code", "Column2", "Qty" }, Names(CSVHelper.ReadColumns(path, "t.csv", 0, 0, -1, -1, false)));
            Assert.Equal(new[] { "1", "A", "2" }, Names(CSVHelper.ReadColumns(path, "t.csv", 0, 0, 3, -1, false)));
            // Without a header the file is not read.
            Assert.Equal(new[] { "Column1", "Column2" }, Names(CSVHelper.ReadColumns(Path.Combine(_dir, "none.csv"), "none.csv", 0, 0, -1, 2, false)));

            Assert.Contains("Not found column list!", Assert.Throws<Exception>(() => CSVHelper.ReadColumns(path, "t.csv", 0, 0, 9, -1, false)).Message);
            var empty = Write("e.csv", "\n");
            Assert.Equal("e.csv: Not found data!", Assert.Throws<Exception>(() => CSVHelper.ReadColumns(empty, "e.csv", 0, 0, -1, -1, false)).Message);
        }

        [Fact]
        public void RequiredColumnsLocateTheHeaderAndColumnsMapByName()
        {
            var path = Write("t.csv", "Danh sách nhân viên\nHọ tên,Mã số,Ghi chú\nAnn,1,x\nBob,2\n");
            // Accents and case are ignored; a short row has no value in its missing fields.
            Assert.Equal(new[] { new[] { "Line:0", "1", "Ann", "x" }, new[] { "Line:1", "2", "Bob", null } },
                Read(path, "t.csv", new[] { "ma so" }, new[] { "MA SO", "Ho ten", "ghi chu" }));

            var error = Assert.Throws<Exception>(() => Read(path, "t.csv", new[] { "Mã số", "Phòng" }, new[] { "Mã số" }));
            Assert.Equal("t.csv: Not found required column Phòng", error.Message);

            // A column binds only to the header cell of its own name, not to an earlier one that
            // starts with or contains it.
            var similar = Write("s.csv", "CategoryId,Id,UserName,Name\n7,1,ann,Ann\n");
            Assert.Equal(new[] { "Line:0", "1", "Ann" }, Read(similar, "s.csv", new[] { "Id" }, new[] { "Id", "Name" }).Single());

            // A date header whose note in parentheses is too short for a format is read as is.
            var dated = Write("b.csv", "Id,Born (x)\n1,2020\n");
            var born = new DateColumnImportInfo("born (x)");
            var values = CSVHelper.ReadData(dated, "b.csv", 0, 0, new Dictionary<string, string> { { "id", "Id" } }, new Dictionary<int, ColumnImportInfo> { { 1, born } },
                (row, info) => row[info.SupportColumnsIndex[1]], -1, -1, null, false);
            Assert.Equal(new object[] { "2020" }, values);
            Assert.Null(born.DateFormat);
        }

        [Fact]
        public void StartRowAndTotalColumnReadFilesWithoutHeader()
        {
            var path = Write("t.csv", "Code,Name\n1,Ann\n2,Bob\n3,Cy\n");
            Assert.Equal(new[] { new[] { "Line:0", "2", "Bob" }, new[] { "Line:1", "3", "Cy" } },
                Read(path, "t.csv", new string[0], new[] { "Column1", "Column2" }, startRow: 3, totalColumn: 2));
            // The callback stops the read after the row it returns.
            Assert.Single(Read(path, "t.csv", new string[0], new[] { "Column1" }, totalColumn: 1, stopAtLine: 0));
            // With a header, the start row passes over an earlier row that would match.
            var decoy = Write("d.csv", "Code\nCode,Name\n1,Ann\n");
            Assert.Equal(new[] { "Line:0", "1", "Ann" }, Read(decoy, "d.csv", new[] { "Code" }, new[] { "Code", "Name" }, startRow: 2).Single());
        }

        [Fact]
        public void QuotedFieldsKeepDelimitersQuotesAndLineBreaks()
        {
            var path = Write("q.csv", "Code;\"Text\nbody\";Note\n\n1;\"a;b\";\"say \"\"hi\"\"\"\n2; padded ;\"line 1\nline 2\"\n");
            var columns = Names(CSVHelper.ReadColumns(path, "q.csv", 0, 1, -1, -1, false));
            Assert.Equal(new[] { "Code", "Text\nbody", "Note" }, columns);
            // A wrapped header cell is found again under the column name it was listed with.
            Assert.Equal(new[] { new[] { "Line:0", "1", "a;b", "say \"hi\"" }, new[] { "Line:1", "2", "padded", "line 1\nline 2" } },
                Read(path, "q.csv", new[] { "Text\nbody" }, columns, delimiter: 1));
        }

        [Fact]
        public void EncodingFollowsTheSettingUnlessTheFileHasAByteOrderMark()
        {
            var shiftJis = Write("sj.csv", "名前\n値\n", Encoding.GetEncoding(932));
            Assert.Equal(new[] { "名前" }, Names(CSVHelper.ReadColumns(shiftJis, "", (int)FileEncodingEnum.ShiftJIS, 0, -1, -1, false)));
            var marked = Write("bom.csv", "Tên\nÁ\n", new UTF8Encoding(true));
            Assert.Equal(new[] { "Tên" }, Names(CSVHelper.ReadColumns(marked, "", (int)FileEncodingEnum.ASCII, 0, -1, -1, false)));
        }
    }
}
