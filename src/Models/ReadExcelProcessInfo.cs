using System.Collections.Generic;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// State of one file read, handed to every row callback. SupportColumnsIndex maps a column key
    /// to the position of its header cell, found once the header row is reached.
    /// </summary>
    public class ReadExcelProcessInfo
    {
        public string FileName { get; set; }

        public string SheetName { get; set; }

        /// <summary>
        /// Zero-based number of the data row being handed to the callback.
        /// </summary>
        public int Line { get; set; }

        /// <summary>
        /// Set by a row callback to stop reading after the current row.
        /// </summary>
        public bool IsBreak { get; set; }

        public bool IsFoundFirstRow { get; set; }

        public Dictionary<int, int> SupportColumnsIndex { get; set; }

        public Dictionary<int, ColumnImportInfo> SupportColumnsInfo { get; set; }
    }
}
