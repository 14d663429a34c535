/*
 * Holds the general settings as bindable properties, each setter raising a change notice under its
 * own name. The flat SQL Server and Oracle properties mirror the fields of
 * SQLServerSettingInfoModel and OracleServerSettingInfoModel name for name, and the SqlServers and
 * OracleServers lists hold instances of those models. Setting SQLAuthentication also sets
 * EnableAccount, so the pair stays consistent when changed through SQLAuthentication. The two
 * lists are plain auto-properties and raise no notice. The remaining properties hold the MongoDB
 * bin path and the API server switch, port and credentials.
 */
using System.Collections.Generic;
using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The general settings saved in general.release.conf. The flat SQL* and Oracle* fields hold
    /// the connection being edited in the settings dialog (and the single connection of older
    /// files); SqlServers and OracleServers hold every named connection.
    /// </summary>
    public class SettingModel : BindableBase
    {
        /// <summary>
        /// The lists start empty rather than null, so a new model can be added to without a null
        /// check.
        /// </summary>
        public SettingModel()
        {
            SqlServers = new List<SQLServerSettingInfoModel>();
            OracleServers = new List<OracleServerSettingInfoModel>();
        }

        #region Private variables
        private string _sqlServerConnectionName;
        private string _sqlServerName;
        private string _sqlDatabaseName;
        /// <summary>
        /// These defaults agree with each other and with the defaults of SQLServerSettingInfoModel:
        /// authentication 1 with the account enabled.
        /// </summary>
        private int _sqlAuthentication = 1;
        private bool _enableAccount = true;
        private string _sqlUserName;
        private string _sqlPassWord;
        private string _oracleServerConnectionName;
        private string _oracleServerAddress;
        private string _oracleDatabaseName;
        private string _oracleServiceName;
        private string _oracleUserName;
        private string _oraclePassWord;
        private string _mongoDbBinPath;
        private bool _runApiServer;
        /// <summary>
        /// Stays 0 until set; no range is checked here.
        /// </summary>
        private int _apiServerPort;
        private string _apiUsername;
        private string _apiPassword;
        #endregion

        #region Properties
        /// <summary>
        /// Adding to or replacing these lists raises no change notice, so bindings to them are not
        /// refreshed by this class.
        /// </summary>
        public List<SQLServerSettingInfoModel> SqlServers { get; set; }

        public List<OracleServerSettingInfoModel> OracleServers { get; set; }

        /// <summary>
        /// The flat fields below match SQLServerSettingInfoModel by name: SqlServerConnectionName,
        /// SQLServerName, SQLDatabaseName, SQLAuthentication, EnableAccount, SQLUserName and
        /// SQLPassWord.
        /// </summary>
        public string SqlServerConnectionName
        {
            get => _sqlServerConnectionName;
            set
            {
                _sqlServerConnectionName = value;
                OnPropertyChanged("SqlServerConnectionName");
            }
        }

        public string SQLServerName
        {
            get => _sqlServerName;
            set
            {
                _sqlServerName = value;
                OnPropertyChanged("SQLServerName");
            }
        }

        public string SQLDatabaseName
        {
            get => _sqlDatabaseName;
            set
            {
                _sqlDatabaseName = value;
                OnPropertyChanged("SQLDatabaseName");
            }
        }

        /// <summary>
        /// As on the query page, value 1 turns on the user name and password (EnableAccount);
        /// any other value means Windows authentication.
        /// </summary>
        public int SQLAuthentication
        {
            get => _sqlAuthentication;
            set
            {
                _sqlAuthentication = value;
                OnPropertyChanged("SQLAuthentication");
                // EnableAccount is set after the SQLAuthentication notice; for example, setting 2
                // makes EnableAccount false and setting 1 makes it true.
                EnableAccount = value == 1;
            }
        }

        /// <summary>
        /// Setting this directly does not touch SQLAuthentication, so the two can disagree when it
        /// is set on its own.
        /// </summary>
        public bool EnableAccount
        {
            get => _enableAccount;
            set
            {
                _enableAccount = value;
                OnPropertyChanged("EnableAccount");
            }
        }

        public string SQLUserName
        {
            get => _sqlUserName;
            set
            {
                _sqlUserName = value;
                OnPropertyChanged("SQLUserName");
            }
        }

        public string SQLPassWord
        {
            get => _sqlPassWord;
            set
            {
                _sqlPassWord = value;
                OnPropertyChanged("SQLPassWord");
            }
        }

        /// <summary>
        /// These six fields match OracleServerSettingInfoModel by name.
        /// </summary>
        public string OracleServerConnectionName
        {
            get => _oracleServerConnectionName;
            set
            {
                _oracleServerConnectionName = value;
                OnPropertyChanged("OracleServerConnectionName");
            }
        }

        public string OracleServerAddress
        {
            get => _oracleServerAddress;
            set
            {
                _oracleServerAddress = value;
                OnPropertyChanged("OracleServerAddress");
            }
        }

        public string OracleDatabaseName
        {
            get => _oracleDatabaseName;
            set
            {
                _oracleDatabaseName = value;
                OnPropertyChanged("OracleDatabaseName");
            }
        }

        public string OracleServiceName
        {
            get => _oracleServiceName;
            set
            {
                _oracleServiceName = value;
                OnPropertyChanged("OracleServiceName");
            }
        }

        public string OracleUserName
        {
            get => _oracleUserName;
            set
            {
                _oracleUserName = value;
                OnPropertyChanged("OracleUserName");
            }
        }

        public string OraclePassWord
        {
            get => _oraclePassWord;
            set
            {
                _oraclePassWord = value;
                OnPropertyChanged("OraclePassWord");
            }
        }

        public string MongoDbBinPath
        {
            get => _mongoDbBinPath;
            set
            {
                _mongoDbBinPath = value;
                OnPropertyChanged("MongoDbBinPath");
            }
        }

        /// <summary>
        /// Only a stored switch; this class neither starts nor stops anything when it changes.
        /// </summary>
        public bool RunApiServer
        {
            get => _runApiServer;
            set
            {
                _runApiServer = value;
                OnPropertyChanged("RunApiServer");
            }
        }

        public int ApiServerPort
        {
            get => _apiServerPort;
            set
            {
                _apiServerPort = value;
                OnPropertyChanged("ApiServerPort");
            }
        }

        public string ApiUsername
        {
            get => _apiUsername;
            set
            {
                _apiUsername = value;
                OnPropertyChanged("ApiUsername");
            }
        }

        public string ApiPassword
        {
            get => _apiPassword;
            set
            {
                _apiPassword = value;
                // The notice names are string literals; renaming a property without changing its
                // string leaves bindings to the new name without updates.
                OnPropertyChanged("ApiPassword");
            }
        }
        #endregion
    }
}
