using System;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Result of a connection test or a sheet/file listing. ErrorMsg stays null on success.
    /// </summary>
    public class TestConnectDbResult
    {
        public string ErrorMsg { get; set; }

        public List<SQLTableAndViewModel> TableAndViewList { get; set; }

        public TimeZoneInfo SQLServerTimeZone { get; set; }
    }
}
