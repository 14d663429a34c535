namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A named Oracle connection of the general settings.
    /// </summary>
    public class OracleServerSettingInfoModel
    {
        public string OracleServerConnectionName { get; set; }

        public string OracleServerAddress { get; set; }

        public string OracleDatabaseName { get; set; }

        public string OracleServiceName { get; set; }

        public string OracleUserName { get; set; }

        public string OraclePassWord { get; set; }
    }
}
