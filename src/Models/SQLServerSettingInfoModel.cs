namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A named SQL Server connection of the general settings. Authentication 1 with EnableAccount
    /// uses the user name and password; otherwise Windows authentication is used.
    /// </summary>
    public class SQLServerSettingInfoModel
    {
        public string SqlServerConnectionName { get; set; }

        public string SQLServerName { get; set; }

        public string SQLDatabaseName { get; set; }

        public int SQLAuthentication { get; set; } = 1;

        public bool EnableAccount { get; set; } = true;

        public string SQLUserName { get; set; }

        public string SQLPassWord { get; set; }
    }
}
