namespace SQLServer2MongoDb.Util
{
    /// <summary>
    /// Cấu trúc dữ liệu được đọc vào từ file excel, csv, text
    /// </summary>
    public class ReadFileColumnData
    {
        /// <summary>
        /// Tên cột trong sheet hoặc tên dòng đầu tiên là tên cột
        /// </summary>
        public string ColumnName { get; set; }
        /// <summary>
        /// Lưu lại kiểu dữ liệu của cột SQL
        /// </summary>
        public string SQLColumnDataType { get; set; }
    }
}
