/*
 * Loads general settings (SettingModel) from general.release.conf under %appdata%\SQL2Mongo in the
 * constructor, which runs on the first read of Instance, and writes them back as JSON in Save.
 * After loading, an empty or missing list of SQL Server or Oracle connections is given one entry
 * named "Default", built from the flat fields of SettingModel. Read failures are swallowed, so
 * SettingData is always non-null once the constructor returns.
 */
using System;
using System.Collections.Generic;
using SQLServer2MongoDb.Models;
using Newtonsoft.Json;
using System.IO;

namespace SQLServer2MongoDb.Settings
{
    public class GeneralSetting
    {
        /// <summary>
        /// Any exception ends the load early, but the finally block still runs the null and
        /// default-entry steps.
        /// </summary>
        public GeneralSetting()
        {
            try
            {
                SettingData = new SettingModel();
                _appDataPath = Environment.ExpandEnvironmentVariables("%appdata%");
                _appDataPath = Path.Combine(_appDataPath, "SQL2Mongo");
                if (!Directory.Exists(_appDataPath))
                {
                    Directory.CreateDirectory(_appDataPath);
                }
                _appDataPath = Path.Combine(_appDataPath, "general.release.conf");
                string jsonString = LoadSetting();
                if (!String.IsNullOrEmpty(jsonString))
                {
                    // The text "null" gives a null SettingData, which the finally block replaces.
                    SettingData = JsonConvert.DeserializeObject<SettingModel>(jsonString);
                }
            }
            catch (Exception ex)
            {
                return;
            }
            finally
            {
                if (SettingData == null)
                {
                    SettingData = new SettingModel();
                }

                // Older files may have only the single flat SQL fields (or a null list); these
                // become one server entry named "Default".
                if(SettingData.SqlServers == null || SettingData.SqlServers.Count == 0)
                {
                    // Example: a file with SQLServerName "srv1" and no SqlServers list yields one
                    // entry named "Default" with SQLServerName "srv1". A null list is created
                    // first, and an empty list is reused.
                    SettingData.SqlServers = SettingData.SqlServers ?? new List<SQLServerSettingInfoModel>();
                    SettingData.SqlServers.Add(new SQLServerSettingInfoModel()
                    {
                        SqlServerConnectionName = "Default",
                        EnableAccount = SettingData.EnableAccount,
                        SQLAuthentication = SettingData.SQLAuthentication,
                        SQLDatabaseName = SettingData.SQLDatabaseName,
                        SQLPassWord = SettingData.SQLPassWord,
                        SQLServerName = SettingData.SQLServerName,
                        SQLUserName = SettingData.SQLUserName
                    });
                }
                // Works the same way for Oracle, building the entry from the flat Oracle fields.
                if(SettingData.OracleServers == null || SettingData.OracleServers.Count == 0)
                {
                    SettingData.OracleServers = SettingData.OracleServers ?? new List<OracleServerSettingInfoModel>();
                    SettingData.OracleServers.Add(new OracleServerSettingInfoModel()
                    {
                        OracleServerConnectionName = "Default",
                        OracleDatabaseName = SettingData.OracleDatabaseName,
                        OraclePassWord = SettingData.OraclePassWord,
                        OracleServerAddress = SettingData.OracleServerAddress,
                        OracleServiceName = SettingData.OracleServiceName,
                        OracleUserName = SettingData.OracleUserName
                    });
                }
            }
        }
        /// <summary>
        /// Full path of general.release.conf, set by the constructor.
        /// </summary>
        private string _appDataPath;
        public SettingModel SettingData { get; set; }
        private static GeneralSetting _instance;
        private string LoadSetting()
        {
            if (!File.Exists(_appDataPath))
            {
                return null;
            }
            return File.ReadAllText(_appDataPath);
        }

        /// <summary>
        /// Creates the file if it is missing and stops if that fails. It then writes SettingData as
        /// JSON and swallows any serialization or write error.
        /// </summary>
        public void Save()
        {
            if (!File.Exists(_appDataPath))
            {
                try
                {
                    File.Create(_appDataPath).Close();
                }
                catch
                {
                    return;
                }
            }
            try
            {
                string setting;
                setting = JsonConvert.SerializeObject(SettingData);

                if (setting == null)
                {
                    return;
                }
                File.WriteAllText(_appDataPath, setting);
            }
            catch(Exception ex)
            {
                
            }
           
        }

        /// <summary>
        /// Created on first read, and that first read also loads the file.
        /// </summary>
        public static GeneralSetting Instance
        {
            get
            {
                if(_instance == null)
                {
                    _instance = new GeneralSetting();
                }
                return _instance;
            }
        }


    }
}
