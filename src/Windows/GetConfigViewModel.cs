/*
 * Holds the state of a two-step dialog: the raw config list with its grid rows, the chosen config,
 * the query rows of that config, and the flags that enable and show the navigation buttons. The
 * window sets these properties; the methods here rebuild the rows from the current data.
 * UpdateDisplayConfigs wraps each config in a new row, and UpdateDisplayConfig refreshes a single
 * row's count. UpdateConfigQueryList needs ConfigChoose with its parsed query setting, builds a
 * row for each main query, then tests every distinct source and destination on worker tasks while
 * blocking the caller for at most 10 seconds. A test that fails, throws or is still running when
 * the wait ends marks its rows as in error.
 */
using MongoDB.Bson;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// DataContext of GetConfigWindow: step 1 chooses a config, step 2 chooses its queries.
    /// </summary>
    public class GetConfigViewModel : BaseViewModel
    {
        #region Private variables
        /// <summary>
        /// Replacing Configs does not rebuild DisplayConfigs; UpdateDisplayConfigs must be called
        /// for the grid to follow.
        /// </summary>
        private List<Config> _configs = new List<Config>();
        private ObservableCollection<DisplayConfig> _displayConfigs = new ObservableCollection<DisplayConfig>();
        private Config _configChoose;
        private ObservableCollection<ConfigQuery> _configQueryList = new ObservableCollection<ConfigQuery>();
        /// <summary>
        /// The dialog opens on step 1 with all three buttons disabled, Next shown and Finish
        /// hidden.
        /// </summary>
        private bool _isStep1 = true;
        private bool _isEnablePrevStep;
        private bool _isEnableNextStep;
        private bool _isEnableFinish;
        private Visibility _visibleNextButton = Visibility.Visible;
        private Visibility _visibleFinishButton = Visibility.Collapsed;
        private bool _isLoading = true;
        #endregion

        #region Properties
        public List<Config> Configs
        {
            get => _configs;
            set
            {
                _configs = value;
                OnPropertyChanged("Configs");
            }
        }

        public ObservableCollection<DisplayConfig> DisplayConfigs
        {
            get => _displayConfigs;
            set
            {
                _displayConfigs = value;
                OnPropertyChanged("DisplayConfigs");
            }
        }

        public Config ConfigChoose
        {
            get => _configChoose;
            set
            {
                _configChoose = value;
                OnPropertyChanged("ConfigChoose");
            }
        }

        public ObservableCollection<ConfigQuery> ConfigQueryList
        {
            get => _configQueryList;
            set
            {
                _configQueryList = value;
                OnPropertyChanged("ConfigQueryList");
            }
        }

        public bool IsStep1
        {
            get => _isStep1;
            set
            {
                _isStep1 = value;
                OnPropertyChanged("IsStep1");
            }
        }

        public bool IsEnablePrevStep
        {
            get => _isEnablePrevStep;
            set
            {
                _isEnablePrevStep = value;
                OnPropertyChanged("IsEnablePrevStep");
            }
        }

        public bool IsEnableNextStep
        {
            get => _isEnableNextStep;
            set
            {
                _isEnableNextStep = value;
                OnPropertyChanged("IsEnableNextStep");
            }
        }

        public bool IsEnableFinish
        {
            get => _isEnableFinish;
            set
            {
                _isEnableFinish = value;
                OnPropertyChanged("IsEnableFinish");
            }
        }

        public Visibility VisibleNextButton
        {
            get => _visibleNextButton;
            set
            {
                _visibleNextButton = value;
                OnPropertyChanged("VisibleNextButton");
            }
        }

        public Visibility VisibleFinishButton
        {
            get => _visibleFinishButton;
            set
            {
                _visibleFinishButton = value;
                OnPropertyChanged("VisibleFinishButton");
            }
        }

        /// <summary>
        /// True from the start, because the window loads the config list as soon as it opens.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }
        #endregion

        public void UpdateDisplayConfigs()
        {
            // Creates new row objects, so any row that was checked starts unchecked again.
            DisplayConfigs = new ObservableCollection<DisplayConfig>(Configs.Select(x => new DisplayConfig(x)));
        }

        public void UpdateDisplayConfig(Config config)
        {
            // Rows are matched by id; a config with no row is ignored, and only the query count is
            // refreshed, not the name.
            DisplayConfig item = DisplayConfigs.FirstOrDefault(x => x.id == config.id);
            if (item != null)
            {
                item.num_config = config.num_config;
            }
        }

        /// <summary>
        /// Lists the main queries of the chosen config, all checked. Index is the position in the
        /// config's whole query list plus one, because GetConfigWindow.CopyConfig reads
        /// QueryList[Index - 1]. A source or destination is in error when this machine cannot use
        /// it: the connection test fails or has not answered within 10 seconds, or a file source's
        /// file does not exist. Each distinct source and destination is tested once.
        /// </summary>
        public void UpdateConfigQueryList()
        {
            ConfigQueryList = new ObservableCollection<ConfigQuery>();
            // ConfigChoose and its QuerySetting must be non-null here, meaning the config text was
            // already parsed.
            List<QueryViewModel> queries = ConfigChoose.QuerySetting.QueryList;
            for (int i = 0; i < queries.Count; i++)
            {
                if (queries[i].Query.QueryType == QueryTypeEnum.Main)
                {
                    // For example, a list of Main, Sub, Main gives two rows with Index 1 and 3,
                    // since i counts every query.
                    ConfigQueryList.Add(new ConfigQuery(queries[i], i + 1, GetConfigWindow.GConfigWindow));
                }
            }

            // Keyed by SourceKey and DestKey: the first query with a key starts the test, and
            // later queries with the same key share that task.
            Dictionary<string, Task<bool>> sourceTests = new Dictionary<string, Task<bool>>();
            Dictionary<string, Task<bool>> destTests = new Dictionary<string, Task<bool>>();
            foreach (ConfigQuery item in ConfigQueryList)
            {
                SQLConnectionModelUI source = item.Query.SQLConnectionInfo;
                MongoDBConnectionModelUI dest = item.Query.MongoDBConnectionInfo;
                string sourceKey = SourceKey(source);
                string destKey = DestKey(dest);
                if (!sourceTests.ContainsKey(sourceKey))
                {
                    // source is declared inside the loop body, so each lambda captures its own
                    // connection.
                    sourceTests[sourceKey] = Task.Run(() => CanUseSource(source));
                }
                if (!destTests.ContainsKey(destKey))
                {
                    destTests[destKey] = Task.Run(() => CanUseDest(dest));
                }
            }
            // The timeout makes WaitAll return false instead of throwing, and unfinished tests
            // keep running. No task faults, because CanUseSource and CanUseDest catch every
            // exception, so WaitAll raises no AggregateException. With no main queries the array
            // is empty and the call returns at once.
            Task.WaitAll(sourceTests.Values.Concat(destTests.Values).ToArray(), TimeSpan.FromSeconds(10));

            foreach (ConfigQuery item in ConfigQueryList)
            {
                Task<bool> sourceTest = sourceTests[SourceKey(item.Query.SQLConnectionInfo)];
                Task<bool> destTest = destTests[DestKey(item.Query.MongoDBConnectionInfo)];
                // Result is read only once IsCompleted is true, so it never blocks; a test still
                // running counts as an error.
                item.IsErrorSource = !(sourceTest.IsCompleted && sourceTest.Result);
                item.IsErrorDest = !(destTest.IsCompleted && destTest.Result);
            }
        }

        #region Connection checks
        // The keys are the fields GetConfigWindow.UpdateSourceServerConfig and
        // UpdateDestServerConfig match on.
        private static string SourceKey(SQLConnectionModelUI source)
        {
            // The newline separators keep values apart, so ServerName "ab" with DatabaseName "c"
            // gets a different key from "a" with "bc".
            return source.ServerType + "\n" + source.ServerName + "\n" + source.DatabaseName;
        }

        private static string DestKey(MongoDBConnectionModelUI dest)
        {
            // The password is part of the key, so one server used with two different logins is
            // tested twice.
            return dest.ConnectionString + "\n" + dest.DatabaseName + "\n" + dest.UserName + "\n" + dest.PassWord;
        }

        /// <summary>
        /// Uses the same tests as the query wizard's Test Connect for databases; file sources keep
        /// their file path in DatabaseName, and API sources need a well-formed URL.
        /// </summary>
        private static bool CanUseSource(SQLConnectionModelUI source)
        {
            try
            {
                switch (source.ServerType)
                {
                    case (int)ServerTypeEnum.SQLServer:
                        // Blocking on Result is done on the worker task started above; a null
                        // ErrorMsg means the test succeeded.
                        return SQLServerHelper.TestConnection(source).Result.ErrorMsg == null;
                    case (int)ServerTypeEnum.Oracle:
                        return OracleServerHelper.TestConnection(source).Result.ErrorMsg == null;
                    case (int)ServerTypeEnum.Excel:
                    case (int)ServerTypeEnum.CSV:
                        // Only the file's existence is checked, not whether it can be read.
                        return File.Exists(source.DatabaseName);
                    default:
                        // Every other server type, such as an API source, passes when ServerName
                        // is a well-formed URL; no request is sent.
                        return Util.Util.IsUrl(source.ServerName);
                }
            }
            catch (Exception)
            {
                // Any exception, including one thrown through Result, counts as unusable.
                return false;
            }
        }

        private static bool CanUseDest(MongoDBConnectionModelUI dest)
        {
            try
            {
                MongoDb mongoDb = MongoDbHelper.ConnectMongoDb(dest);
                // The ping makes the server answer, so an unreachable server or a rejected login
                // surfaces here as an exception.
                mongoDb.db.RunCommand<BsonDocument>(new BsonDocument("ping", 1));
                mongoDb.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
    }
}
