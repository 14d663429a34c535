/*
 * Holds the job list (QuerySettingInfo) and stores it as JSON in query.release.conf under
 * %appdata%\SQL2Mongo, behind a singleton created on first read. Load must run first because it
 * sets both QuerySetting and _appDataPath. The edit methods find the stored job by Query.Id under
 * _lockCS, change that stored job and rewrite the whole file through Save. Before each write, Save
 * copies the current SQL server name and MongoDB connection string into the Bk fields. Load copies
 * those Bk values back and shows a message box for any job that lacks its server, connection
 * string or file location.
 */
using System;
using SQLServer2MongoDb.Util;
using Newtonsoft.Json;
using System.IO;
using SQLServer2MongoDb.Models;
using System.Collections.Generic;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Settings
{
    public class AppSetting
    {

        #region Singleton
        private static AppSetting _instance;
        /// <summary>
        /// Taken by Load and by every edit method. Save and Save(QuerySettingInfo) do not take it
        /// themselves, but the edit methods call Save while they hold it.
        /// </summary>
        private object _lockCS = new object();
        public AppSetting()
        {

        }

        /// <summary>
        /// Starts from a fresh QuerySettingInfo, so a missing, empty or unreadable file leaves an
        /// empty job list.
        /// </summary>
        public void Load()
        {
            lock (_lockCS)
            {
                try
                {
                    QuerySetting = new QuerySettingInfo();
                    // %appdata% is expanded to the user's roaming folder, so the final path is
                    // <roaming>\SQL2Mongo\query.release.conf. The folder is created if it is
                    // missing.
                    _appDataPath = Environment.ExpandEnvironmentVariables("%appdata%");
                    _appDataPath = Path.Combine(_appDataPath, "SQL2Mongo");
                    if(!Directory.Exists(_appDataPath))
                    {
                        Directory.CreateDirectory(_appDataPath);
                    }
                    _appDataPath = Path.Combine(_appDataPath, "query.release.conf");

                    string jsonString = LoadSetting();
                    if (!String.IsNullOrEmpty(jsonString))
                    {
                        // The text "null" deserializes to null, which is replaced by the finally
                        // block.
                        QuerySetting = JsonConvert.DeserializeObject<QuerySettingInfo>(jsonString);
                    }
                }
                catch (Exception ex)
                {
                    // The finally block still runs after this return, so QuerySetting and
                    // QueryList are non-null even after a failed load.
                    return;
                }
                finally
                {

                    if (QuerySetting == null)
                    {
                        QuerySetting = new QuerySettingInfo();
                    }
                    if (QuerySetting.QueryList == null)
                    {
                        QuerySetting.QueryList = new List<QueryViewModel>();
                    }
                    // Checks each loaded job. Each problem is only shown in a message box, and
                    // loading goes on.
                    foreach (var query in QuerySetting.QueryList)
                    {
                        // ServerType is stored as an int, so it is compared against the enum
                        // values cast to int.
                        switch (query.SQLConnectionInfo.ServerType)
                        {
                            case (int)SQLServer2MongoDb.Base.Enum.ServerTypeEnum.CSV:
                            case (int)SQLServer2MongoDb.Base.Enum.ServerTypeEnum.Excel:
                                {
                                    // For CSV and Excel sources, DatabaseName holds the file
                                    // location, and the Bk fields are not restored for them.
                                    if(String.IsNullOrEmpty(query.SQLConnectionInfo.DatabaseName))
                                    {
                                        System.Windows.Forms.MessageBox.Show(query.Query.Name + ": File location is null");
                                    }
                                    break;
                                }
                            default:
                                {
                                    // Restores from the Bk fields that Save wrote. For example, a
                                    // saved BkServerName of "srvA" becomes ServerName. An empty Bk
                                    // value leaves the loaded field as it was.
                                    if (!String.IsNullOrEmpty(query.SQLConnectionInfo.BkServerName))
                                    {
                                        query.SQLConnectionInfo.ServerName = query.SQLConnectionInfo.BkServerName;
                                    }

                                    if (!String.IsNullOrEmpty(query.MongoDBConnectionInfo.BkConnectionString))
                                    {
                                        query.MongoDBConnectionInfo.ConnectionString = query.MongoDBConnectionInfo.BkConnectionString;
                                    }

                                    if (String.IsNullOrEmpty(query.SQLConnectionInfo.ServerName))
                                    {
                                        System.Windows.Forms.MessageBox.Show(query.Query.Name + ": ServerName is null");
                                    }

                                    if (String.IsNullOrEmpty(query.MongoDBConnectionInfo.ConnectionString))
                                    {
                                        System.Windows.Forms.MessageBox.Show(query.Query.Name + ": ConnectionString is null");
                                    }
                                    break;
                                }
                        }
                    }
                }
            }

        }
        
        /// <summary>
        /// Null until Load has run.
        /// </summary>
        public QuerySettingInfo QuerySetting { get; set; }
        public static AppSetting Instance
        {
            get
            {
                if(_instance == null)
                {
                    _instance = new AppSetting();
                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// Null until Load has run; after that it is the full path of query.release.conf.
        /// </summary>
        private string _appDataPath;
        
        /// <summary>
        /// Returns null when the file does not exist, which Load treats the same as empty text.
        /// </summary>
        private string LoadSetting()
        {
            if(!File.Exists(_appDataPath))
            {
                return null;
            }
            return File.ReadAllText(_appDataPath);
        }

        /// <summary>
        /// Creates an empty file first if none exists, and returns without writing if that fails.
        /// It then copies the live values into the Bk fields and writes the whole QuerySetting.
        /// Serialization and write errors are swallowed.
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

            // Because the Bk fields are filled just before writing, the file always holds the same
            // values in both fields for each job.
            foreach(var query in QuerySetting.QueryList)
            {
                query.SQLConnectionInfo.BkServerName = query.SQLConnectionInfo.ServerName;
                query.MongoDBConnectionInfo.BkConnectionString = query.MongoDBConnectionInfo.ConnectionString;
            }
            try
            {
                string setting;

                setting = JsonConvert.SerializeObject(QuerySetting);
                
                if (setting == null)
                {
                    return;
                }
                File.WriteAllText(_appDataPath, setting);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// A job whose Id is already stored is ignored, and nothing is saved.
        /// </summary>
        public void AddNewQuery(QueryViewModel query)
        {
            lock (_lockCS)
            {
                var storedQuery = QuerySetting.QueryList.Find(x => x.Query.Id == query.Query.Id);
                if(storedQuery != null)
                {
                    return;
                }
                QuerySetting.QueryList.Add(query);

                this.Save();
            }
        }

        public void AddNewQueries(List<QueryViewModel> queries)
        {
            lock (_lockCS)
            {
                // A job whose Id is already there is skipped, as in AddNewQuery; the others are
                // added and saved.
                foreach(var query in queries)
                {
                    var storedQuery = QuerySetting.QueryList.Find(x => x.Query.Id == query.Query.Id);
                    if (storedQuery != null)
                    {
                        continue;
                    }
                    QuerySetting.QueryList.Add(query);
                }
                this.Save();
            }
        }

        /// <summary>
        /// Returns false when no job has that Id, or when the find, remove or save throws.
        /// </summary>
        public bool DeleteQuery(Guid id)
        {
            lock (_lockCS)
            {
                try
                {
                    var storedQuery = QuerySetting.QueryList.Find(x => x.Query.Id == id);
                    if (storedQuery == null)
                    {
                        return false;
                    }

                    QuerySetting.QueryList.Remove(storedQuery);

                    this.Save();
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Null before Load has run.
        /// </summary>
        public string AppDataFilePath
        {
            get
            {
                return _appDataPath;
            }
        }

        /// <summary>
        /// Copies only LastOrderValue into the stored job, then writes the whole file.
        /// </summary>
        public void SaveLastOrderKey(QueryViewModel _query)
        {
            lock (_lockCS)
            {
                var storedQuery = QuerySetting.QueryList.Find(x => x.Query.Id == _query.Query.Id);
                if(storedQuery == null)
                {
                    return;
                }
                storedQuery.LastOrderValue = _query.LastOrderValue;
                this.Save();
            }
        }

        /// <summary>
        /// Copies only SQLConnectionInfo.FilesSynced, then writes the whole file.
        /// </summary>
        public void SaveFilesSynced(QueryViewModel _query)
        {
            lock (_lockCS)
            {
                var storedQuery = QuerySetting.QueryList.Find(x => x.Query.Id == _query.Query.Id);
                if(storedQuery == null)
                {
                    return;
                }
                storedQuery.SQLConnectionInfo.FilesSynced = _query.SQLConnectionInfo.FilesSynced;
                this.Save();
            }
        }

        /// <summary>
        /// Copies the three values a run changes: LastOrderValue, Schedule.NextProcessTime and
        /// FilesSynced. Each call rewrites the whole file.
        /// </summary>
        public void SaveQueryAfterRun(QueryViewModel _query)
        {
            lock (_lockCS)
            {
                var storedQuery = QuerySetting.QueryList.Find(x => x.Query.Id == _query.Query.Id);
                if (storedQuery == null)
                {
                    return;
                }
                storedQuery.LastOrderValue = _query.LastOrderValue;
                storedQuery.Query.Schedule.NextProcessTime = _query.Query.Schedule.NextProcessTime;
                storedQuery.SQLConnectionInfo.FilesSynced = _query.SQLConnectionInfo.FilesSynced;
                this.Save();
            }
        }

        /// <summary>
        /// Replaces the stored job's mapping, connection, insert/update and query parts with those
        /// taken from _query.DeepClone() rather than from _query itself. A job that is not stored
        /// is not added.
        /// </summary>
        public void SaveSetting(QueryViewModel _query)
        {
            lock (_lockCS)
            {
                var storedQuery = QuerySetting.QueryList.Find(x => x.Query.Id == _query.Query.Id);
                if (storedQuery == null)
                {
                    return;
                }
                _query = _query.DeepClone();
                storedQuery.MappingInfo = _query.MappingInfo;
                storedQuery.MongoDBConnectionInfo = _query.MongoDBConnectionInfo;
                storedQuery.SQLConnectionInfo = _query.SQLConnectionInfo;
                storedQuery.InsertAndUpdateInfo = _query.InsertAndUpdateInfo;
                storedQuery.Query = _query.Query;
                storedQuery.LastOrderValue = _query.LastOrderValue;
                this.Save();
            }
        }

        /// <summary>
        /// Replaces QuerySetting with the given object and writes it. Unlike Save(), it takes no
        /// lock, and serialization or write errors are passed to the caller.
        /// </summary>
        public void Save(QuerySettingInfo querySetting)
        {
           
            QuerySetting = querySetting;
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

            foreach (var query in querySetting.QueryList)
            {
                query.SQLConnectionInfo.BkServerName = query.SQLConnectionInfo.ServerName;
                query.MongoDBConnectionInfo.BkConnectionString = query.MongoDBConnectionInfo.ConnectionString;
            }
            string setting;

            setting = JsonConvert.SerializeObject(querySetting);

            if (setting == null)
            {
                return;
            }
            File.WriteAllText(_appDataPath, setting);
        }
    }
}
