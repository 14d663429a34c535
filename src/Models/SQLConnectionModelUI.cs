/*
 * Holds the source-connection settings edited in the UI for SQL Server, Oracle, Excel, CSV and API
 * sources, keeps dependent state in step through property setters, and runs the test-connect,
 * choose-file and pick-known-server commands. Editing a connection field goes through
 * ResetIsConnected, which drops a live connection, clears the table list and reports an error
 * state, while API sources stay connected. Changing ServerType also resets or clears fields in
 * UpdateWhenServerTypeChanged. HandleTestConnect fills TableAndViewList with tables, views, sheets
 * or files, and checking one entry copies its names into TableName, NaturalTableName and IsTable.
 * The optional constructor callback hears of error-state changes, and Clone, CopyFrom, IsEqual and
 * IsChange copy and compare settings between instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Windows;
using System.Linq;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// OnPropertyChanged and the overridden ErrorValueChanged hook come from ValidateBindableBase.
    /// </summary>
    public class SQLConnectionModelUI : ValidateBindableBase
    {
        /// <summary>
        /// OnErrorValueChanged may be null, as Clone passes, and every call to it in this class
        /// checks for null first. The server-name list is loaded with the ServerType at
        /// construction, the default int value, and is reloaded whenever ServerType is set.
        /// </summary>
        public SQLConnectionModelUI(Action<bool> OnErrorValueChanged)
        {
            _onErrorValueChanged = OnErrorValueChanged;
            // Created before anything else so that later setter calls that reach
            // TableAndViewList.Clear or Add find a list. This includes the calls made by Clone's
            // object initializer.
            TableAndViewList = new ObservableCollection<SQLTableAndViewModel>();
            OnTestConnect = new MyICommand(HandleTestConnect);
            OnChooseFile = new MyICommand(HandleChooseFile);
            OnShowListSQLServer = new MyICommand(HandleShowListSQLServer);
            LoadServerTypeList(); 
            LoadSubQuerySQLConnectionList();
            
        }


        #region Private variables
        /// <summary>
        /// Holds a ServerTypeEnum value as an int and is compared against enum casts throughout.
        /// </summary>
        private int _serverType;
        private bool _isFileServerType;
        private bool _isApiServerType;
        private string _serverName; 
        private string _databaseName;
        /// <summary>
        /// A value of 1 enables the user name and password fields through EnableAccount, and any
        /// other value disables them.
        /// </summary>
        private int _authentication = 1;
        private string _serviceName = "orcl";
        private string _apiGetTokenAddress = "";
        private string _userName = "sa";
        private string _passWord;
        private string _tableName;
        private bool _isTable = true;
        private bool _enableAccount = true;
        private int? _limitedData = 0;
        private bool _isFolderSync;
        private int _sortFileBy;
        private List<string> _filesSynced;
        private int _fileEncoding;
        private int _delimiter;
        /// <summary>
        /// The -1 defaults here and in _totalColumn are the same values UpdateWhenServerTypeChanged
        /// restores when the type becomes SQL Server, Oracle or API.
        /// </summary>
        private int _startRowIndex = -1;
        private int _totalColumn = -1;
        private bool _noFileHeader;
        private TimeZoneInfo _sqlServerTimeZone;
        private int _syncFolderLevel = 1;
        private bool _equalsFileName;

        private bool _isConnected;
        private bool _isTestConnecting;
        private string _errorMsg = "";
        private bool _enableTestConnectButton = true;
        private ObservableCollection<SQLTableAndViewModel> _tableAndViewList;
        /// <summary>
        /// Holds the distinct server names of query tabs with the same ServerType. It stays null if
        /// the layout or its tabs are null at the time of loading.
        /// </summary>
        private List<string> _subQuerySQLConnectionList;
        private ObservableCollection<ComboboxItem<int>> _serverTypeList;
        private ObservableCollection<CustomApiHeaderModel> _customApiHeaderList;
        private bool _isVisibileFilter;
        private bool _isVisibileOracleConnectInfo;

        /// <summary>
        /// Optional parent callback. It receives true when a live connection is lost, and false
        /// after tests, selections and page entry.
        /// </summary>
        private Action<bool> _onErrorValueChanged;

        #endregion

        #region Properties
        public int ServerType
        {
            get => _serverType;
            set
            {
                _serverType = value;
                // IsApiServerType is set before ResetIsConnected and UpdateWhenServerTypeChanged
                // because both read it. ResetIsConnected keeps IsConnected true only for API, and
                // the API branch later sets fields whose setters call ResetIsConnected again.
                IsApiServerType = value == (int)ServerTypeEnum.API;
                // For example, CSV with IsFolderSync true gives true, while CSV with IsFolderSync
                // false, or SQL Server, gives false. IsFolderSync's setter repeats this test, so
                // either order of setting gives the same result.
                IsFileServerType = IsFolderSync && (value == (int)ServerTypeEnum.CSV || value == (int)ServerTypeEnum.Excel);

                OnPropertyChanged("ServerType");
                // Runs before the type-specific reset. Switching a connected SQL Server source to
                // CSV clears TableName, because FormatApiUrl returns empty for non-API types. It
                // also empties the list, sets IsConnected false and reports an error.
                ResetIsConnected();
                UpdateWhenServerTypeChanged();
            }
        }

        /// <summary>
        /// JsonIgnore marks state that is derived or rebuilt at run time, so only the unmarked
        /// properties are written to JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsFileServerType
        {
            get => _isFileServerType;
            set
            {
                _isFileServerType = value;
                OnPropertyChanged("IsFileServerType");
            }
        }

        [JsonIgnore]
        public bool IsApiServerType
        {
            get => _isApiServerType;
            set
            {
                _isApiServerType = value;
                OnPropertyChanged("IsApiServerType");
            }
        }

        [Required]
        public string ServerName
        {
            get => _serverName; 
            set
            {
                _serverName = value;
                OnPropertyChanged("ServerName");
                ResetIsConnected();

                // For API sources TableName is this URL without its query string, cut to 50
                // characters, so it follows every edit of ServerName.
                if (_serverType == (int)ServerTypeEnum.API)
                {
                    TableName = FormatApiUrl(value);
                }
            }
        }

        public string BkServerName { get; set; }

        [Required]
        public string DatabaseName
        {
            get => _databaseName;
            set
            {
                _databaseName = value;
                OnPropertyChanged("DatabaseName");
                ResetIsConnected();
            }
        }

        public int Authentication
        {
            get => _authentication;
            set
            {
                _authentication = value;
                OnPropertyChanged("Authentication");
                if (value == 1)
                {
                    EnableAccount = true;
                }
                else
                {
                    EnableAccount = false;
                }
                ResetIsConnected();
            }
        }

        [Required]
        public string ServiceName
        {
            get => _serviceName; 
            set
            {
                _serviceName = value;
                OnPropertyChanged("ServiceName");
                ResetIsConnected();
            }
        }

        public string ApiGetTokenAddress
        {
            get => _apiGetTokenAddress;
            set
            {
                _apiGetTokenAddress = value;
                OnPropertyChanged("ApiGetTokenAddress");
            } 
        }

        public string UserName
        {
            get => _userName; 
            set
            {
                _userName = value;
                OnPropertyChanged("UserName");
                ResetIsConnected();
            }
        }

        /// <summary>
        /// When non-empty, it replaces TableName as the selection kept across a test connect. It is
        /// also the TableName that ResetIsConnected restores.
        /// </summary>
        [JsonIgnore]
        public string ForceTableName { get; set; }

        /// <summary>
        /// Set to true after a successful Excel or CSV load, and not reset anywhere in this class.
        /// </summary>
        [JsonIgnore]
        public bool IsForceReloadMapping { get; set; }

        public string PassWord
        {
            get => _passWord; 
            set
            {
                _passWord = value;
                OnPropertyChanged("PassWord");
                ResetIsConnected();
            }
        }

        public string TableName
        {
            get => _tableName; 
            set
            {
                _tableName = value;
                OnPropertyChanged("TableName");
            }
        }

        /// <summary>
        /// Filled from the checked entry's NaturalName. SearchTableOrView matches on this name as
        /// well as on Name.
        /// </summary>
        public string NaturalTableName { get; set; }

        public bool IsTable
        {
            get => _isTable; 
            set
            {
                _isTable = value;
                OnPropertyChanged("IsTable");
            }
        }

        public bool EnableAccount
        {
            get => _enableAccount; 
            set
            {
                _enableAccount = value;
                OnPropertyChanged("EnableAccount");
            }
        }

        public int? LimitedData
        {
            get => _limitedData; 
            set
            {
                _limitedData = value;
                OnPropertyChanged("LimitedData");
            }
        }

        public bool IsFolderSync
        {
            get => _isFolderSync; 
            set
            {
                _isFolderSync = value;
                OnPropertyChanged("IsFolderSync");
                // Recomputes IsFileServerType with the same test as the ServerType setter.
                this.IsFileServerType = this.IsFolderSync && (this.ServerType == (int)ServerTypeEnum.CSV || this.ServerType == (int)ServerTypeEnum.Excel);
            }
        }

        public int SortFileBy
        {
            get => _sortFileBy; 
            set
            {
                _sortFileBy = value;
                OnPropertyChanged("SortFileBy");
            }
        }

        public int FileEncoding
        {
            get => _fileEncoding; 
            set
            {
                _fileEncoding = value;
                OnPropertyChanged("FileEncoding");
            }
        }

        public int Delimiter
        {
            get => _delimiter;
            set
            {
                _delimiter = value;
                OnPropertyChanged("Delimiter");
            }
        }

        public int StartRowIndex
        {
            get => _startRowIndex; 
            set
            {
                _startRowIndex = value;
                OnPropertyChanged("StartRowIndex");
            }
        }

        [Required, Range(1, 10000)]
        public int TotalColumn
        {
            get => _totalColumn; 
            set
            {
                _totalColumn = value; 
                OnPropertyChanged("TotalColumn");
                // Raises IsValidInfomation too, since that property requires TotalColumn above
                // zero when NoFileHeader is set.
                OnPropertyChanged("IsValidInfomation");
            }
        }

        [Required, Range(1, 10000)]
        public int SyncFolderLevel
        {
            get => _syncFolderLevel; 
            set
            {
                _syncFolderLevel = value;
                OnPropertyChanged("SyncFolderLevel");
                // Raises IsValidInfomation too, since that property requires SyncFolderLevel above
                // zero when IsFolderSync is set.
                OnPropertyChanged("IsValidInfomation");
            }
        }

        public bool EqualsFileName
        {
            get => _equalsFileName;
            set
            {
                _equalsFileName = value;
                OnPropertyChanged("EqualsFileName");
            }
        }

        public bool NoFileHeader
        {
            get => _noFileHeader; 
            set
            {
                _noFileHeader = value; 
                OnPropertyChanged("NoFileHeader");
                // Raises TotalColumn and IsValidInfomation as well, because whether TotalColumn
                // counts toward validity depends on this flag.
                OnPropertyChanged("TotalColumn");
                OnPropertyChanged("IsValidInfomation");
            }
        }

        /// <summary>
        /// Raises no change notification, and Clone and CopyFrom copy it by reference.
        /// </summary>
        public List<string> FilesSynced
        {
            get => _filesSynced;
            set
            {
                _filesSynced = value;
            }
        }

        /// <summary>
        /// Filled from each successful test-connect result, with no change notification.
        /// </summary>
        public TimeZoneInfo SQLServerTimeZone
        {
            get => _sqlServerTimeZone;
            set
            {
                _sqlServerTimeZone = value;
            }
        }

        /// <summary>
        /// API sources hold true without a test. For the other types, only a successful
        /// HandleTestConnect or ShowUpdateTable sets it true.
        /// </summary>
        [JsonIgnore]
        public bool IsConnected
        {
            get => _isConnected; 
            set
            {
                _isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        [JsonIgnore]
        public bool IsTestConnecting
        {
            get => _isTestConnecting; 
            set
            {
                _isTestConnecting = value;
                OnPropertyChanged("IsTestConnecting");
            }
        }

        [JsonIgnore]
        public string ErrorMsg
        {
            get => _errorMsg; 
            set
            {
                _errorMsg = value;
                OnPropertyChanged("ErrorMsg");
            }
        }        

        [JsonIgnore]
        public bool EnableTestConnectButton
        {
            get => _enableTestConnectButton;
            set
            {
                _enableTestConnectButton = value;
                OnPropertyChanged("EnableTestConnectButton");
            }
        }

        [JsonIgnore]
        public ObservableCollection<SQLTableAndViewModel> TableAndViewList
        {
            get => _tableAndViewList;
            set
            {
                _tableAndViewList = value;
                OnPropertyChanged("TableAndViewList");
            }
        }

        /// <summary>
        /// Raises no change notification. LoadSubQuerySQLConnectionList replaces the whole list
        /// rather than editing it.
        /// </summary>
        [JsonIgnore]
        public List<string> SubQuerySQLConnectionList
        {
            get => _subQuerySQLConnectionList;
            set
            {
                _subQuerySQLConnectionList = value;
            }
        }

        [JsonIgnore]
        public ObservableCollection<ComboboxItem<int>> ServerTypeList 
        {
            get => _serverTypeList;
            set
            {
                _serverTypeList = value;
                OnPropertyChanged("ServerTypeList");
            }
        }

        /// <summary>
        /// Unlike the other lists, this one is serialized with the settings. While the type is API,
        /// UpdateCustomApiHeader keeps a blank last row, and ClearEmptyCustomApiHeader removes rows
        /// whose keys are blank.
        /// </summary>
        public ObservableCollection<CustomApiHeaderModel> CustomApiHeaderList 
        {
            get => _customApiHeaderList;
            set
            {
                _customApiHeaderList = value;
                OnPropertyChanged("CustomApiHeaderList");
            }
        }

        [JsonIgnore]
        public bool IsVisibleFilter
        {
            get => _isVisibileFilter;
            set
            {
                _isVisibileFilter = value;
                OnPropertyChanged("IsVisibleFilter");
            }
        }

        /// <summary>
        /// True only for Oracle. It is set in UpdateWhenServerTypeChanged, and switching to Excel
        /// or CSV leaves the previous value.
        /// </summary>
        [JsonIgnore]
        public bool IsVisibileOracleConnectInfo
        {
            get => _isVisibileOracleConnectInfo;
            set
            {
                _isVisibileOracleConnectInfo = value;
                OnPropertyChanged("IsVisibileOracleConnectInfo");
            }
        }
        #endregion


        [JsonIgnore]
        public MyICommand OnTestConnect { get; set; }

        [JsonIgnore]
        public MyICommand OnChooseFile { get; set; }

        [JsonIgnore]
        public MyICommand OnShowListSQLServer { get; set; }


        #region Validate
        /// <summary>
        /// Forwards isError to the parent callback, then recomputes EnableTestConnectButton from
        /// the fields each type needs. SQL Server needs server and database, Oracle also needs a
        /// service name, and Excel and CSV need only the file path in DatabaseName. For API and any
        /// other value the button state is left as it was.
        /// </summary>
        public override void ErrorValueChanged(bool isError)
        {
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(isError);
            }
            switch (_serverType)
            {
                case (int)ServerTypeEnum.SQLServer:
                    EnableTestConnectButton = !string.IsNullOrWhiteSpace(ServerName) && !string.IsNullOrWhiteSpace(DatabaseName);
                    break;
                case (int)ServerTypeEnum.Oracle:
                    EnableTestConnectButton = !string.IsNullOrWhiteSpace(ServerName) && !string.IsNullOrWhiteSpace(DatabaseName) && !string.IsNullOrWhiteSpace(ServiceName);
                    break;
                case (int)ServerTypeEnum.Excel:
                case (int)ServerTypeEnum.CSV:
                    EnableTestConnectButton = !string.IsNullOrWhiteSpace(DatabaseName);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Example: a CSV source with a file, a connection and a selected table, but NoFileHeader
        /// true and TotalColumn still -1, gives false. Setting TotalColumn to 5 makes it true.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation
        {
            get
            {
                if (_serverType == (int)ServerTypeEnum.SQLServer)
                {
                    return !string.IsNullOrWhiteSpace(ServerName) && !string.IsNullOrWhiteSpace(DatabaseName) && IsConnected && !string.IsNullOrWhiteSpace(TableName);
                }
                else if (_serverType == (int)ServerTypeEnum.Oracle)
                {
                    return !string.IsNullOrWhiteSpace(ServerName) && !string.IsNullOrWhiteSpace(DatabaseName) && IsConnected && !string.IsNullOrWhiteSpace(TableName) && !string.IsNullOrWhiteSpace(ServiceName);
                }
                if (_serverType == (int)ServerTypeEnum.Excel || _serverType == (int)ServerTypeEnum.CSV)
                {
                    return !string.IsNullOrWhiteSpace(DatabaseName) && IsConnected && !string.IsNullOrWhiteSpace(TableName) && (!NoFileHeader || (NoFileHeader && TotalColumn > 0))
                            && (!IsFolderSync || (IsFolderSync && SyncFolderLevel > 0));
                }
                // API needs only a ServerName that Util.IsUrl accepts, and IsConnected and
                // TableName are not checked.
                if (_serverType == (int)ServerTypeEnum.API)
                {
                    return !string.IsNullOrWhiteSpace(ServerName) && Util.Util.IsUrl(ServerName);
                }
                // Any type value not listed above is invalid.
                return false;
            }
        }

        public bool IsEqual(SQLConnectionModelUI src)
        {
            // Oracle sources compare only table, service, server and type, and return before the
            // shared checks below.
            if (this.ServerType == (int)ServerTypeEnum.Oracle)
            {
                return this.TableName == src.TableName && this.ServiceName == src.ServiceName
                   && this.ServerName == src.ServerName && this.ServerType == src.ServerType;
            }
            else if (this.ServerType == (int)ServerTypeEnum.API)
            {
                // For API the token address and service name must also match.
                if (this.ApiGetTokenAddress != src.ApiGetTokenAddress || this.ServiceName != src.ServiceName)
                {
                    return false;
                }
            }
            // TableName is skipped for API, where it is only the shortened ServerName, which is
            // compared below. None of the branches compares the credentials, LimitedData,
            // FilesSynced or CustomApiHeaderList.
            if (this.ServerType != (int)ServerTypeEnum.API && this.TableName != src.TableName)
            {
                return false;
            }
            return this.DatabaseName == src.DatabaseName
               && this.ServerName == src.ServerName
               && this.IsTable == src.IsTable
               && this.ServerType == src.ServerType
               && this.IsFolderSync == src.IsFolderSync 
               && this.SortFileBy == src.SortFileBy
               && this.FileEncoding == src.FileEncoding
               && this.Delimiter == src.Delimiter
               && this.StartRowIndex == src.StartRowIndex
               && this.TotalColumn == src.TotalColumn
               && this.NoFileHeader == src.NoFileHeader
               && this.SyncFolderLevel == src.SyncFolderLevel
               && this.EqualsFileName == src.EqualsFileName;
        }

        /// <summary>
        /// The clone has no parent callback, so its setters report nothing. Setters run in the
        /// listed order with their side effects, ServerType first as in CopyFrom. For API, the
        /// ServerName setter later replaces the copied TableName with the shortened URL.
        /// FilesSynced and CustomApiHeaderList are shared references, IsConnected is not copied,
        /// and TableAndViewList starts empty.
        /// </summary>
        public SQLConnectionModelUI Clone()
        {
            return new SQLConnectionModelUI(null)
            {
                ServerType = this.ServerType,
                DatabaseName = this.DatabaseName,
                TableName = this.TableName,
                NaturalTableName = this.NaturalTableName,
                UserName = this.UserName,
                PassWord = this.PassWord,
                Authentication = this.Authentication,
                ServerName = this.ServerName,
                ServiceName = this.ServiceName,
                IsTable = this.IsTable,
                LimitedData = this.LimitedData,
                IsFolderSync = this.IsFolderSync,
                SortFileBy = this.SortFileBy,
                FilesSynced = this.FilesSynced, 
                FileEncoding = this.FileEncoding,
                Delimiter = this.Delimiter,
                StartRowIndex = this.StartRowIndex,
                TotalColumn = this.TotalColumn,
                NoFileHeader = this.NoFileHeader,
                SQLServerTimeZone = this.SQLServerTimeZone,
                SyncFolderLevel = this.SyncFolderLevel,
                EqualsFileName = this.EqualsFileName,
                ApiGetTokenAddress = this.ApiGetTokenAddress,
                CustomApiHeaderList = this.CustomApiHeaderList
            };
        }

        /// <summary>
        /// ServerType is copied first because its setter clears file and server fields; copying it
        /// later would wipe the values set before it. CustomApiHeaderList is a shared reference,
        /// as in Clone.
        /// </summary>
        public void CopyFrom(SQLConnectionModelUI src)
        {
            this.ServerType = src.ServerType;
            // ServerType's setter has already run ResetIsConnected. A non-API target is therefore
            // disconnected with an empty table list from here on.
            this.DatabaseName = src.DatabaseName;
            this.TableName = src.TableName;
            this.NaturalTableName = src.NaturalTableName;
            this.UserName = src.UserName;
            this.PassWord = src.PassWord;
            this.Authentication = src.Authentication;
            // ServerName is set after TableName, so for API the copied TableName is replaced by
            // the shortened ServerName.
            this.ServerName = src.ServerName;
            this.ServiceName = src.ServiceName;
            this.IsTable = src.IsTable;
            this.LimitedData = src.LimitedData;
            this.IsFolderSync = src.IsFolderSync;
            this.SortFileBy = src.SortFileBy;
            this.FilesSynced = src.FilesSynced;
            this.FileEncoding = src.FileEncoding;
            this.Delimiter = src.Delimiter;
            this.StartRowIndex = src.StartRowIndex;
            this.TotalColumn = src.TotalColumn;
            this.NoFileHeader = src.NoFileHeader;
            this.SQLServerTimeZone = src.SQLServerTimeZone;
            this.SyncFolderLevel = src.SyncFolderLevel;
            this.EqualsFileName = src.EqualsFileName;
            this.ApiGetTokenAddress = src.ApiGetTokenAddress;
            this.CustomApiHeaderList = src.CustomApiHeaderList;
        }

        /// <summary>
        /// Copies only connection fields, chosen by the source's type, and leaves this.ServerType
        /// unchanged. SQL Server copies Authentication and Oracle copies ServiceName instead. For
        /// Excel, CSV and API sources nothing is copied.
        /// </summary>
        public void CopyServerInfo(SQLConnectionModelUI src)
        {
            switch (src.ServerType)
            {
                case (int)ServerTypeEnum.SQLServer:
                    this.DatabaseName = src.DatabaseName;
                    this.ServerName = src.ServerName;
                    this.Authentication = src.Authentication;
                    this.UserName = src.UserName;
                    this.PassWord = src.PassWord; 
                    break;
                case (int)ServerTypeEnum.Oracle:
                    this.DatabaseName = src.DatabaseName;
                    this.ServerName = src.ServerName;
                    this.ServiceName = src.ServiceName;
                    this.UserName = src.UserName;
                    this.PassWord = src.PassWord;
                    break;
            }
        }

        public bool IsChange(SQLConnectionModelUI src)
        {
            // Uses the source's type for the API test. Unlike IsEqual, a changed token address or
            // service name counts as a change here. IsChange returns true on any difference in a
            // compared field.
            if (src.ServerType == (int)ServerTypeEnum.API)
            {
                if (src.ApiGetTokenAddress != this.ApiGetTokenAddress || src.ServiceName != this.ServiceName)
                {
                    return true;
                }
            }
            // TableName is ignored when src is an API source. Credentials, Authentication and
            // ServiceName are compared here, while IsFolderSync, SortFileBy and LimitedData are
            // not.
            if (src.DatabaseName == this.DatabaseName && (
                src.TableName == this.TableName || src.ServerType == (int)ServerTypeEnum.API)
                && src.UserName == this.UserName && src.PassWord == this.PassWord && src.Authentication == this.Authentication
                && src.ServerName == this.ServerName && src.ServiceName == this.ServiceName
                && src.IsTable == this.IsTable && src.ServerType == this.ServerType
                
                // CSV and Excel
                && src.FileEncoding == this.FileEncoding
                && src.Delimiter == this.Delimiter
                && src.StartRowIndex == this.StartRowIndex
                && src.TotalColumn == this.TotalColumn
                && src.NoFileHeader == this.NoFileHeader
                && src.SyncFolderLevel == this.SyncFolderLevel
                && src.EqualsFileName == this.EqualsFileName)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// For SQL Server, wraps the name in brackets and doubles any ']' inside, so a]b becomes
        /// [a]]b]. A null name gives [] because string concatenation treats null as empty. Other
        /// types return the name unchanged.
        /// </summary>
        public string GetSyntaxColumnName(string clName)
        {
            if (_serverType == (int)ServerTypeEnum.SQLServer)
            {
                return "[" + clName?.Replace("]", "]]") + "]";
            }
            return clName;
        }

        /// <summary>
        /// The table prefix is added as given, without brackets, so T and Col give T.[Col]. For
        /// other types the table name is dropped and only clName is returned.
        /// </summary>
        public string GetSyntaxColumnName(string clName, string tbName)
        {
            if (_serverType == (int)ServerTypeEnum.SQLServer)
            {
                return tbName + ".[" + clName?.Replace("]", "]]") + "]";
            }
            return clName;
        }
        #endregion

        #region Util
        /// <summary>
        /// Removes every header row whose Key is null or whitespace, including the blank trailing
        /// row that UpdateCustomApiHeader keeps. Does nothing for non-API types or a null list.
        /// </summary>
        public void ClearEmptyCustomApiHeader()
        {
            if (ServerType == (int)ServerTypeEnum.API)
            {
                if (CustomApiHeaderList != null)
                {
                    // Matches are collected first and removed afterwards, because removing from an
                    // ObservableCollection inside its own foreach throws.
                    List<CustomApiHeaderModel> itemRemoves = new List<CustomApiHeaderModel>();
                    foreach (CustomApiHeaderModel item in CustomApiHeaderList)
                    {
                        if (string.IsNullOrWhiteSpace(item.Key))
                        {
                            itemRemoves.Add(item);
                        }
                    }
                    foreach (CustomApiHeaderModel rm in itemRemoves)
                    {
                        CustomApiHeaderList.Remove(rm);
                    }
                }
            }
        }

        /// <summary>
        /// Returns empty for non-API types. Otherwise it keeps the text before the first '?' and
        /// cuts it to 50 characters plus '...'. For example, abc?x=1 gives abc, and a 70-character
        /// value without '?' gives its first 50 characters plus '...', 53 in all. Null gives empty.
        /// </summary>
        private string FormatApiUrl(string value)
        {
            if (ServerType != (int)ServerTypeEnum.API)
            {
                return String.Empty;
            }
            string val = value == null ? "" : value.Split('?')[0];
            if (val.Length > 50)
            {
                return val.Substring(0, 50) + "...";
            }
            return val;
        }

        private void LoadServerTypeList()
        {
            // Each entry pairs a ServerTypeEnum value with its display text, and the list is
            // rebuilt rather than added to.
            ServerTypeList = new ObservableCollection<ComboboxItem<int>>();
            ServerTypeList.Add(ComboboxItem<int>.Make((int)ServerTypeEnum.SQLServer, "SQL Server"));
            ServerTypeList.Add(ComboboxItem<int>.Make((int)ServerTypeEnum.Oracle, "Oracle"));
            ServerTypeList.Add(ComboboxItem<int>.Make((int)ServerTypeEnum.Excel, "Excel File"));
            ServerTypeList.Add(ComboboxItem<int>.Make((int)ServerTypeEnum.CSV, "CSV File"));
            ServerTypeList.Add(ComboboxItem<int>.Make((int)ServerTypeEnum.API, "API"));
        }

        /// <summary>
        /// Copies the connection fields of the chosen tab's source. Each setter calls
        /// ResetIsConnected, so a live non-API connection is dropped. ServiceName is copied only
        /// from Oracle sources.
        /// </summary>
        private void HandleWhenServerNameComboboxSelectedIndexChange(SQLConnectionModelUI subQuery)
        {
            ServerName = subQuery.ServerName;
            DatabaseName = subQuery.DatabaseName;
            Authentication = subQuery.Authentication;
            UserName = subQuery.UserName;
            PassWord = subQuery.PassWord;
            
            if (subQuery.ServerType == (int)ServerTypeEnum.Oracle)
            {
                ServiceName = subQuery.ServiceName;
            }
        }

        /// <summary>
        /// Collects the ServerName of each query tab whose ServerType matches the current one, each
        /// name once. When the layout or its tabs are null it returns without touching the list, so
        /// the previous list, or null, stays.
        /// </summary>
        private void LoadSubQuerySQLConnectionList()
        {
            if (Global.LayoutViewModel == null || Global.LayoutViewModel.QueryTabs == null)
            {
                return;
            }
            SubQuerySQLConnectionList = new List<string>();
            foreach (QueryViewModel queryTab in Global.LayoutViewModel.QueryTabs)
            {
                if (queryTab.SQLConnectionInfo.ServerType == ServerType && !SubQuerySQLConnectionList.Contains(queryTab.SQLConnectionInfo.ServerName))
                {
                    SubQuerySQLConnectionList.Add(queryTab.SQLConnectionInfo.ServerName);
                }
            }
        }

        /// <summary>
        /// Searches only the child level, case-insensitively, in two passes: first an exact match
        /// on Name or NaturalName across every group, then a substring match. For example, key
        /// ORDER with children Orders then order returns order from the first pass. It returns the
        /// group and child, or two nulls for an empty key, no list or no match.
        /// </summary>
        public KeyValuePair<SQLTableAndViewModel, SQLTableAndViewModel> SearchTableOrView(string key)
        {
            if (string.IsNullOrEmpty(key) || TableAndViewList == null)
            {
                return new KeyValuePair<SQLTableAndViewModel, SQLTableAndViewModel>(null, null);
            }
            key = key.ToLower();

            foreach (SQLTableAndViewModel root in TableAndViewList)
            {
                foreach (SQLTableAndViewModel child in root.Children)
                {
                    if (child.Name.ToLower().Equals(key) || child.NaturalName.ToLower().Equals(key))
                    {
                        return new KeyValuePair<SQLTableAndViewModel, SQLTableAndViewModel>(root, child);
                    }
                }
            }

            foreach (SQLTableAndViewModel root in TableAndViewList)
            {
                foreach (SQLTableAndViewModel child in root.Children)
                {
                    if (child.Name.ToLower().Contains(key) || child.NaturalName.ToLower().Contains(key))
                    {
                        return new KeyValuePair<SQLTableAndViewModel, SQLTableAndViewModel>(root, child);
                    }
                }
            }
            return new KeyValuePair<SQLTableAndViewModel, SQLTableAndViewModel>(null, null);
        }

        /// <summary>
        /// Keeps a blank row at the end of the API header list. A null or empty list gets one row,
        /// and a new row is added only when the last row has a key or a value.
        /// </summary>
        private void UpdateCustomApiHeader()
        {
            if (ServerType != (int)ServerTypeEnum.API)
            {
                return;
            }
            if (this.CustomApiHeaderList == null)
            {
                this.CustomApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();
            }
            if (this.CustomApiHeaderList.Count == 0)
            {
                // Each new row gets this method as its callback. Because a blank last row blocks
                // another add, repeated calls never stack blank rows: [A=1] becomes [A=1, blank]
                // and then stays two rows.
                this.CustomApiHeaderList.Add(CustomApiHeaderModel.Make("", "", UpdateCustomApiHeader));
            }
            else
            {
                var last = this.CustomApiHeaderList[this.CustomApiHeaderList.Count - 1];
                if (!string.IsNullOrEmpty(last.Key) || !string.IsNullOrEmpty(last.Value))
                {
                    this.CustomApiHeaderList.Add(CustomApiHeaderModel.Make("", "", UpdateCustomApiHeader));
                }
            }
        }
        #endregion


        #region Update UI
        /// <summary>
        /// Ensures the blank API header row exists and tells the parent there is no error.
        /// </summary>
        public void UpdateWhenEnterPage() {
            UpdateCustomApiHeader();
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(false);
            }
        }

        /// <summary>
        /// Builds the entry list from the stored TableName without contacting the source, and marks
        /// the model connected. It returns at once if the list already has entries.
        /// </summary>
        public void ShowUpdateTable()
        {
            if (TableAndViewList.Count > 0)
            {
                return;
            }
            IsConnected = true;
            IsTestConnecting = false;
            ErrorMsg = string.Empty;
            
            // Excel and CSV get a single group holding the one checked entry.
            if (ServerType == (int)ServerTypeEnum.Excel)
            {
                SQLTableAndViewModel root = SQLTableAndViewModel.MakeRoot("Sheet");
                SQLTableAndViewModel child = SQLTableAndViewModel.MakeChild(
                    new SQLTableAndViewModel()
                    {
                        IsTable = this.IsTable, Name = this.TableName,
                        NaturalName = this.NaturalTableName,
                        VisibleCheckBox = true
                    },
                    HandleOnTableAndViewCheckChanged);
                child.IsChecked = true;
                root.Children.Add(child);
                TableAndViewList.Add(root);
            }
            else if (ServerType == (int)ServerTypeEnum.CSV)
            {
                SQLTableAndViewModel root = SQLTableAndViewModel.MakeRoot("File");
                SQLTableAndViewModel child = SQLTableAndViewModel.MakeChild(
                    new SQLTableAndViewModel()
                    {
                        IsTable = this.IsTable, Name = this.TableName,
                        NaturalName = this.NaturalTableName,
                        VisibleCheckBox = true
                    },
                    HandleOnTableAndViewCheckChanged);
                child.IsChecked = true;
                root.Children.Add(child);
                TableAndViewList.Add(root);
            }
            else
            {
                // Other types get both a Table and a View group, and the entry goes under the one
                // IsTable selects.
                SQLTableAndViewModel rootTable = SQLTableAndViewModel.MakeRoot("Table");
                SQLTableAndViewModel rootView = SQLTableAndViewModel.MakeRoot("View");

                SQLTableAndViewModel child = SQLTableAndViewModel.MakeChild(
                    new SQLTableAndViewModel()
                    {
                        IsTable = this.IsTable, Name = this.TableName,
                        NaturalName = this.NaturalTableName,
                        VisibleCheckBox = true
                    }, 
                    HandleOnTableAndViewCheckChanged);
                child.IsChecked = true;
                if (IsTable)
                {
                    rootTable.Children.Add(child);
                }
                else
                {
                    rootView.Children.Add(child);
                }
                TableAndViewList.Add(rootTable);
                TableAndViewList.Add(rootView);
            }
        }

        /// <summary>
        /// An async void method, so all failures are caught here and shown through ErrorMsg rather
        /// than thrown to the caller.
        /// </summary>
        public async void HandleTestConnect()
        {
            try
            {
                // The current selection, or ForceTableName when set, is saved before TableName is
                // cleared below. It is passed to SetTableAndViewList so the same entry is checked
                // again after the reload.
                string bkTableName = !string.IsNullOrEmpty(this.ForceTableName) ? this.ForceTableName : this.TableName;

                // State is reset before the await, so the UI shows an empty, unconnected list
                // while the test runs.
                IsConnected = false;
                IsTestConnecting = true;
                ErrorMsg = string.Empty;
                TableName = string.Empty;
                TableAndViewList.Clear();
                if (_serverType == (int)ServerTypeEnum.SQLServer)
                {
                    TestConnectDbResult result = await SQLServerHelper.TestConnection(this);
                    // A null ErrorMsg in the result means success in each branch. On success the
                    // result's time zone is kept and the parent is told there is no error before
                    // IsConnected turns true.
                    if (result.ErrorMsg == null)
                    {
                        SetTableAndViewList(result.TableAndViewList, bkTableName);
                        SQLServerTimeZone = result.SQLServerTimeZone;
                        if (_onErrorValueChanged != null)
                        {
                            _onErrorValueChanged(false);
                        }
                        IsConnected = true;
                    }
                    else
                    {
                        ErrorMsg = result.ErrorMsg;
                    }
                }
                else if (_serverType == (int)ServerTypeEnum.Oracle)
                {
                    TestConnectDbResult result = await OracleServerHelper.TestConnection(this);
                    if (result.ErrorMsg == null)
                    {
                        SetTableAndViewList(result.TableAndViewList, bkTableName);
                        SQLServerTimeZone = result.SQLServerTimeZone;
                        if (_onErrorValueChanged != null)
                        {
                            _onErrorValueChanged(false);
                        }
                        IsConnected = true;
                    }
                    else
                    {
                        ErrorMsg = result.ErrorMsg;
                    }
                }
                else if (_serverType == (int)ServerTypeEnum.Excel)
                {
                    // For Excel and CSV, DatabaseName holds the file path and FileEncoding is
                    // passed along. Success also sets IsForceReloadMapping.
                    TestConnectDbResult result = await ExcelHelper.GetSheetsAsync(DatabaseName, FileEncoding, true);
                    if (result.ErrorMsg == null)
                    {
                        SetTableAndViewList(result.TableAndViewList, bkTableName);
                        SQLServerTimeZone = result.SQLServerTimeZone;
                        if (_onErrorValueChanged != null)
                        {
                            _onErrorValueChanged(false);
                        }
                        IsConnected = true;
                        this.IsForceReloadMapping = true;
                    }
                    else
                    {
                        ErrorMsg = result.ErrorMsg;
                    }
                }
                else if (_serverType == (int)ServerTypeEnum.CSV)
                {
                    TestConnectDbResult result = await CSVHelper.GetSheetsAsync(DatabaseName, FileEncoding, true);
                    if (result.ErrorMsg == null)
                    {
                        SetTableAndViewList(result.TableAndViewList, bkTableName);
                        SQLServerTimeZone = result.SQLServerTimeZone;
                        if (_onErrorValueChanged != null)
                        {
                            _onErrorValueChanged(false);
                        }
                        IsConnected = true;
                        this.IsForceReloadMapping = true;
                    }
                    else
                    {
                        ErrorMsg = result.ErrorMsg;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMsg = ex.Message;
            }
            finally
            {
                // Clears the busy flag on success, on a failed result and on an exception alike.
                IsTestConnecting = false;
            }
            // Runs after every test, whatever its outcome, so the parent re-evaluates.
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(false);
            }
        }

        /// <summary>
        /// Copies each group from the result into a new root, and wraps every child with
        /// HandleOnTableAndViewCheckChanged as its check callback. A child is checked when its Name
        /// equals selectedTableName exactly, case included, and an empty name checks nothing.
        /// </summary>
        private void SetTableAndViewList(List<SQLTableAndViewModel> list, string selectedTableName)
        {
            foreach (SQLTableAndViewModel item in list)
            {
                SQLTableAndViewModel root = SQLTableAndViewModel.MakeRoot(item.Name);
                foreach (SQLTableAndViewModel child in item.Children)
                {
                    SQLTableAndViewModel newChild = SQLTableAndViewModel.MakeChild(child, HandleOnTableAndViewCheckChanged);
                    if (!string.IsNullOrEmpty(selectedTableName) && selectedTableName == newChild.Name)
                    {
                        newChild.IsChecked = true;
                    }
                    root.Children.Add(newChild);
                }
                TableAndViewList.Add(root);
            }
        }

        /// <summary>
        /// Checking an entry copies its Name, NaturalName and IsTable into the model and calls
        /// ResetChecked on every other checked child in all groups. Unchecking clears only
        /// TableName, so NaturalTableName and IsTable keep their last values.
        /// </summary>
        private void HandleOnTableAndViewCheckChanged(SQLTableAndViewModel sender)
        {
            if (sender.IsChecked)
            {
                this.TableName = sender.Name;
                this.NaturalTableName = sender.NaturalName;
                this.IsTable = sender.IsTable;
                foreach (SQLTableAndViewModel root in TableAndViewList)
                {
                    foreach (SQLTableAndViewModel child in root.Children)
                    {
                        if (child.IsChecked && child != sender)
                        {
                            child.ResetChecked();
                        }
                    }
                }
            }
            else
            {
                TableName = string.Empty;
            }
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(false);
            }
        }

        /// <summary>
        /// Called by the connection-field setters and by ServerType. ErrorMsg is cleared first, and
        /// the rest runs only when connected.
        /// </summary>
        private void ResetIsConnected()
        {
            if (this.ErrorMsg.Length > 0)
            {
                this.ErrorMsg = string.Empty;
            }
            if (!_isConnected) return;
            // TableName goes back to ForceTableName if set, otherwise to FormatApiUrl(ServerName),
            // which is the shortened URL for API and empty for other types.
            TableName = !string.IsNullOrEmpty(this.ForceTableName) ? this.ForceTableName : this.FormatApiUrl(this.ServerName);
            TableAndViewList.Clear();
            // IsConnected becomes IsApiServerType, so API stays connected and any other type
            // becomes disconnected and reports an error.
            IsConnected = this.IsApiServerType;
            if (!IsConnected)
            {
                ErrorValueChanged(true);
            }
            
        }

        private void UpdateWhenServerTypeChanged()
        {
            // SQL Server, API and Oracle reset the file options to the field defaults, and Oracle
            // info is shown only for Oracle. Excel and CSV match no case and keep their current
            // file options.
            switch (_serverType)
            {
                case (int)ServerTypeEnum.SQLServer:
                case (int)ServerTypeEnum.API:
                    IsVisibileOracleConnectInfo = false;
                    IsFolderSync = false;
                    SortFileBy = 0;
                    FileEncoding = 0;
                    Delimiter = 0;
                    StartRowIndex = -1;
                    TotalColumn = -1;
                    NoFileHeader = false;
                    SyncFolderLevel = 1;
                    EqualsFileName = false;
                    break;
                case (int)ServerTypeEnum.Oracle:
                    IsVisibileOracleConnectInfo = true;
                    IsFolderSync = false;
                    SortFileBy = 0;
                    FileEncoding = 0;
                    Delimiter = 0;
                    StartRowIndex = -1;
                    TotalColumn = -1;
                    NoFileHeader = false;
                    SyncFolderLevel = 1;
                    EqualsFileName = false;
                    break;
                default:
                    break;
            }
            if (this._serverType == (int)ServerTypeEnum.Excel || this._serverType == (int)ServerTypeEnum.CSV || this._serverType == (int)ServerTypeEnum.API)
            {
                // The test DatabaseName != "" also holds when DatabaseName is null, as on a new
                // instance, so server, database, user and password are cleared in that case too.
                if (DatabaseName != "")
                {
                    ServerName = "";
                    DatabaseName = "";
                    UserName = "";
                    PassWord = "";
                }
            } 
            if (this._serverType == (int)ServerTypeEnum.API)
            {
                // API counts as connected without a test. IsConnected is set before ServiceName
                // and DatabaseName, so their ResetIsConnected calls re-derive TableName and keep
                // the connection, since IsApiServerType is already true.
                IsConnected = true;
                this.TableName = FormatApiUrl(this.ServerName);
                this.ServiceName = "";
                this.DatabaseName = "";
            }
            // The known-server list is rebuilt because it is filtered by ServerType.
            LoadSubQuerySQLConnectionList();
            UpdateCustomApiHeader();
        }

        private void HandleChooseFile()
        {
            // Stores the chosen file path in DatabaseName, whose setter calls ResetIsConnected.
            // Other types and a cancelled dialog change nothing. The CSV filter also accepts .txt
            // files.
            switch (ServerType)
            {
                case (int)ServerTypeEnum.Excel:
                    System.Windows.Forms.OpenFileDialog dialogExcel = new System.Windows.Forms.OpenFileDialog();
                    dialogExcel.Filter = "Excel (*.xlsx;*.xls)|*.xlsx;*.xls";
                    if (dialogExcel.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        DatabaseName = dialogExcel.FileName;
                    }
                    break;
                case (int)ServerTypeEnum.CSV:
                    System.Windows.Forms.OpenFileDialog dialogCSV = new System.Windows.Forms.OpenFileDialog();
                    dialogCSV.Filter = "CSV (*.csv)|*.csv;*.txt";
                    if (dialogCSV.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        DatabaseName = dialogCSV.FileName;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shows the names from SubQuerySQLConnectionList. If one is picked, it copies connection
        /// fields from the first query tab with the same ServerType and that ServerName, and later
        /// tabs with the same name are not used.
        /// </summary>
        private void HandleShowListSQLServer()
        {
            ChooseListWindow win = new ChooseListWindow(SubQuerySQLConnectionList);
            win.ShowDialog();
            if (win.SelectedItem != null)
            {
                foreach (QueryViewModel queryTab in Global.LayoutViewModel.QueryTabs)
                {
                    if (queryTab.SQLConnectionInfo.ServerType == this.ServerType && queryTab.SQLConnectionInfo.ServerName == win.SelectedItem)
                    {
                        HandleWhenServerNameComboboxSelectedIndexChange(queryTab.SQLConnectionInfo);
                        return;
                    }
                }
            }
        }
        #endregion
    }
}
