/*
 * View model for a settings dialog that edits a deep copy of GeneralSetting.Instance.SettingData,
 * so changes stay local until Save. The copy holds one flat set of "current" SQL Server and Oracle
 * fields, plus lists of saved connections. Changing a selected connection index writes the flat
 * fields back into the previously selected entry and loads the newly selected entry into them.
 * Save flushes the current selection, copies the model back to the global settings and persists
 * it. It then starts, restarts or stops the HTTP API server according to how RunApiServer and the
 * port changed, and closes the dialog. Test commands run asynchronous connection checks and expose
 * busy, success and error state.
 */
namespace SQLServer2MongoDb.ViewModels
{
    using SQLServer2MongoDb.Base;
    using SQLServer2MongoDb.Database;
    using SQLServer2MongoDb.Interfaces;
    using SQLServer2MongoDb.Models;
    using SQLServer2MongoDb.Settings;
    using SQLServer2MongoDb.WebServer;
    using System;
    using System.Collections.ObjectModel;
    using System.Windows.Input;
    using Application = System.Windows.Forms.Application;

    public class SettingViewModel : BaseViewModel, IDialogContent
    {
        #region Data Member...
        private SettingModel _setting;

        /// <summary>
        /// HandleClose invokes OnCloseClick directly, so the host must assign it before the close
        /// or save commands can run.
        /// </summary>
        private Action _onCloseClick;
        private Action _onYesClick;

        private bool _isTestConnectSQL;

        private bool _isConnectedSQL;
        private string _sqlErrorMessage = "";

        private bool _isTestConnectOracle;

        private bool _isConnectedOracle;
        private string _oracleErrorMessage = "";

        /// <summary>
        /// Starting at -1 makes the constructor's first assignment of 0 treat the old index as out
        /// of range, so it only loads entry 0 and writes nothing back.
        /// </summary>
        private int _selectedSqlServerConnectionIndex = -1;
        private int _selectedOracleServerConnectionIndex = -1;

        private ObservableCollection<string> _sqlServerNameList = new ObservableCollection<string>();
        private ObservableCollection<string> _oracleServerNameList = new ObservableCollection<string>();
        #endregion
        #region Properties...
        public SettingModel Setting
        {
            get
            {
                return this._setting;
            }

            set
            {
                this._setting = value;
                this.OnPropertyChanged("Setting");
            }
        }
        public Action OnCloseClick
        {
            get
            {
                return this._onCloseClick;
            }

            set
            {
                this._onCloseClick = value;
            }
        }

        public Action OnYesClick
        {
            get
            {
                return this._onYesClick;
            }

            set
            {
                this._onYesClick = value;
            }
        }
        public bool ConfirmWhenClose => false;

        public bool IsTestConnectSQL
        {
            get
            {
                return this._isTestConnectSQL;
            }

            set
            {
                this._isTestConnectSQL = value;
                this.OnPropertyChanged("IsTestConnectSQL");
            }
        }

        public bool IsConnectedSQL
        {
            get
            {
                return this._isConnectedSQL;
            }

            set
            {
                this._isConnectedSQL = value;
                this.OnPropertyChanged("IsConnectedSQL");
            }
        }

        public string SQLErrorMessage
        {
            get
            {
                return this._sqlErrorMessage;
            }

            set
            {
                this._sqlErrorMessage = value;
                this.OnPropertyChanged("SQLErrorMessage");
            }
        }
        public bool IsTestConnectOracle
        {
            get
            {
                return this._isTestConnectOracle;
            }

            set
            {
                this._isTestConnectOracle = value;
                this.OnPropertyChanged("IsTestConnectOracle");
            }
        }

        public bool IsConnectedOracle
        {
            get
            {
                return this._isConnectedOracle;
            }

            set
            {
                this._isConnectedOracle = value;
                this.OnPropertyChanged("IsConnectedOracle");
            }
        }

        public string OracleErrorMessage
        {
            get
            {
                return this._oracleErrorMessage;
            }

            set
            {
                this._oracleErrorMessage = value;
                this.OnPropertyChanged("OracleErrorMessage");
            }
        }

        public ObservableCollection<string> SqlServerNameList
        {
            get
            {
                return this._sqlServerNameList;
            }

            set
            {
                this._sqlServerNameList = value;
                this.OnPropertyChanged("SqlServerNameList");
            }
        }

        public int SelectedSqlServerConnectionIndex
        {
            get
            {
                return this._selectedSqlServerConnectionIndex;
            }

            // The old value is captured before overwriting it, because the handler needs it to
            // save the flat fields into the previously selected entry; re-selecting the same index
            // writes the fields back and reloads them unchanged.
            set
            {
                int oldValue = this._selectedSqlServerConnectionIndex;
                this._selectedSqlServerConnectionIndex = value;
                this.OnPropertyChanged("SelectedSqlServerConnectionIndex");
                HandleSqlServerConnectionChanged(oldValue, value);
            }
        }

        public ObservableCollection<string> OracleServerNameList
        {
            get
            {
                return this._oracleServerNameList;
            }

            set
            {
                this._oracleServerNameList = value;
                this.OnPropertyChanged("OracleServerNameList");
            }
        }

        public int SelectedOracleServerConnectionIndex
        {
            get
            {
                return this._selectedOracleServerConnectionIndex;
            }

            set
            {
                int oldValue = this._selectedOracleServerConnectionIndex;
                this._selectedOracleServerConnectionIndex = value;
                this.OnPropertyChanged("SelectedOracleServerConnectionIndex");
                HandleOracleServerConnectionChanged(oldValue, value);
            }
        }
        #endregion
        #region Command...
        public ICommand OnSave { get; set; }
        public ICommand OnClose { get; set; }
        public ICommand TestSQLConnect { get; set; }
        public ICommand TestOracelConnect { get; set; }
        public ICommand ChooseMongoDbBinPath { get; set; }

        public ICommand OnCreateNewSQLServerConnectionName { get; set; }
        public ICommand OnCreateNewOracleServerConnectionName { get; set; }
        #endregion
        #region Constructor...
        public SettingViewModel()
        {
            // A JSON serialize/deserialize round trip yields objects independent of the global
            // settings, so closing without Save discards every edit.
            this.Setting = Newtonsoft.Json.JsonConvert.DeserializeObject<SettingModel>(Newtonsoft.Json.JsonConvert.SerializeObject(GeneralSetting.Instance.SettingData));
            // Names are added in list order, so SqlServerNameList[i] names Setting.SqlServers[i];
            // the selection handlers rely on this alignment.
            foreach (var item in Setting.SqlServers)
            {
                SqlServerNameList.Add(item.SqlServerConnectionName);
            }
            // Loads entry 0 into the flat fields; with an empty list the handler returns and the
            // flat fields keep their deserialized values.
            SelectedSqlServerConnectionIndex = 0;

            foreach (var item in Setting.OracleServers)
            {
                OracleServerNameList.Add(item.OracleServerConnectionName);
            }
            SelectedOracleServerConnectionIndex = 0;

            this.OnSave = new MyICommand(this.HandleSave);
            this.OnClose = new MyICommand(this.HandleClose);
            this.TestSQLConnect = new MyICommand(this.HandleTestSQLConnect);
            this.TestOracelConnect = new MyICommand(this.HandleTestOracleConnect);
            this.ChooseMongoDbBinPath = new MyICommand(this.HandleChooseMongoDbBinPath);
            this.OnCreateNewSQLServerConnectionName = new MyICommand(this.HandleCreateNewSQLServerConnectionName);
            this.OnCreateNewOracleServerConnectionName = new MyICommand(this.HandleCreateNewOracleServerConnectionName);
        }
        #endregion
        #region Handler...
        /// <summary>
        /// The API server state is read before the global settings are replaced, because the
        /// comparison below needs the old values.
        /// </summary>
        private void HandleSave()
        {
            bool isEnableRunApiServer = GeneralSetting.Instance.SettingData.RunApiServer;
            int previousApiServerPort = GeneralSetting.Instance.SettingData.ApiServerPort;

            // Passing 0 as the new index writes the edited flat fields into the selected entry and
            // then reloads entry 0. For example, with index 2 selected, entry 2 receives the edits
            // and the saved flat fields describe entry 0.
            HandleSqlServerConnectionChanged(this.SelectedSqlServerConnectionIndex, 0);
            HandleOracleServerConnectionChanged(this.SelectedOracleServerConnectionIndex, 0);

            // A second round trip keeps the global settings from sharing objects with this
            // dialog's working copy.
            GeneralSetting.Instance.SettingData = Newtonsoft.Json.JsonConvert.DeserializeObject<SettingModel>(Newtonsoft.Json.JsonConvert.SerializeObject(Setting));
            GeneralSetting.Instance.Save();

            // For example, off to on calls Start, on to on with the port changed from 8080 to 8081
            // calls Stop then Start, and on to off calls Stop. Off to off, or on to on with the
            // same port, leaves the server alone.
            if (GeneralSetting.Instance.SettingData.RunApiServer && !isEnableRunApiServer)
            {
                MyHttpServer.Instance.Start(GeneralSetting.Instance.SettingData.ApiServerPort);
            }
            else if (GeneralSetting.Instance.SettingData.RunApiServer & isEnableRunApiServer && GeneralSetting.Instance.SettingData.ApiServerPort != previousApiServerPort)
            {
                MyHttpServer.Instance.Stop();
                MyHttpServer.Instance.Start(GeneralSetting.Instance.SettingData.ApiServerPort);
            }
            else if (isEnableRunApiServer && !GeneralSetting.Instance.SettingData.RunApiServer)
            {
                MyHttpServer.Instance.Stop();
            }

            this.HandleClose();
        }

        private void HandleClose()
        {
            this.OnCloseClick();
        }
        /// <summary>
        /// The whole body is wrapped in try/catch because an async void method would otherwise let
        /// an exception escape. The working Setting is passed, so unsaved edits are what gets
        /// tested.
        /// </summary>
        private async void HandleTestSQLConnect()
        {
            try
            {
                this.IsTestConnectSQL = true;
                // The previous result and message are cleared before awaiting, so a stale outcome
                // is not shown while the new test runs.
                this.IsConnectedSQL = false;
                this.SQLErrorMessage = string.Empty;

                string message = await SQLServerHelper.TestConnection(Setting);
                // A null message means success; any other message is shown as the error text.
                if (message == null)
                {
                    this.IsConnectedSQL = true;
                }
                else
                {
                    this.SQLErrorMessage = message;
                }
            }
            catch (Exception ex)
            {
                this.SQLErrorMessage = ex.Message;
            }
            finally
            {
                // Clearing the busy flag in finally ensures it is reset on success, failure and
                // exception alike.
                this.IsTestConnectSQL = false;
            }
        }

        /// <summary>
        /// Mirrors the SQL Server test, using the Oracle helper and the Oracle busy, result and
        /// error properties.
        /// </summary>
        private async void HandleTestOracleConnect()
        {
            try
            {
                this.IsTestConnectOracle = true;
                this.IsConnectedOracle = false;
                this.OracleErrorMessage = string.Empty;

                string message = await OracleServerHelper.TestConnection(Setting);
                if (message == null)
                {
                    this.IsConnectedOracle = true;
                }
                else
                {
                    this.OracleErrorMessage = message;
                }
            }
            catch (Exception ex)
            {
                this.OracleErrorMessage = ex.Message;
            }
            finally
            {
                this.IsTestConnectOracle = false;
            }
        }

        private void HandleChooseMongoDbBinPath()
        {
            // The using block disposes the dialog; the path is updated only when the user confirms
            // with OK, so cancelling keeps the existing value.
            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.SelectedPath = "C:\\Program Files\\MongoDB\\Server";
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Setting.MongoDbBinPath = fbd.SelectedPath;
                }
            }
        }

        /// <summary>
        /// The name and the entry are appended together to keep both lists aligned. Selecting the
        /// new last index saves the current edits into the previous entry and loads the blank one.
        /// For example, with two connections and index 0 selected, the count becomes 3, entry 0
        /// receives the edits and index 2 is shown.
        /// </summary>
        private void HandleCreateNewSQLServerConnectionName()
        {
            SqlServerNameList.Add("Connection Name");
            Setting.SqlServers.Add(new SQLServerSettingInfoModel() { SqlServerConnectionName = "Connection Name" });
            SelectedSqlServerConnectionIndex = SqlServerNameList.Count - 1;
        }
        private void HandleSqlServerConnectionChanged(int oldSelectedSqlServerConnectionIndex, int newSelectedSqlServerConnectionIndex)
        {
            // An out-of-range new index, such as -1 from a cleared selection, returns before
            // anything is saved, leaving both the list entries and the flat fields untouched.
            if (newSelectedSqlServerConnectionIndex < 0 || newSelectedSqlServerConnectionIndex >= Setting.SqlServers.Count)
            {
                return;
            }

            // The old index is validated separately so that an initial -1 only skips the
            // write-back, while the new entry still loads.
            if (oldSelectedSqlServerConnectionIndex >= 0 && oldSelectedSqlServerConnectionIndex < Setting.SqlServers.Count)
            {
                var oldSqlServer = Setting.SqlServers[oldSelectedSqlServerConnectionIndex];
                oldSqlServer.SqlServerConnectionName = Setting.SqlServerConnectionName;
                oldSqlServer.SQLServerName = Setting.SQLServerName;
                oldSqlServer.SQLDatabaseName = Setting.SQLDatabaseName;
                oldSqlServer.SQLAuthentication = Setting.SQLAuthentication;
                oldSqlServer.EnableAccount = Setting.EnableAccount;
                oldSqlServer.SQLUserName = Setting.SQLUserName;
                oldSqlServer.SQLPassWord = Setting.SQLPassWord;
            }

            // The new entry's values, including the password, overwrite every flat SQL Server
            // field, replacing whatever was being edited.
            var newSqlServer = Setting.SqlServers[newSelectedSqlServerConnectionIndex];
            Setting.SqlServerConnectionName = newSqlServer.SqlServerConnectionName;
            Setting.SQLServerName = newSqlServer.SQLServerName;
            Setting.SQLDatabaseName = newSqlServer.SQLDatabaseName;
            Setting.SQLAuthentication = newSqlServer.SQLAuthentication;
            Setting.EnableAccount = newSqlServer.EnableAccount;
            Setting.SQLUserName = newSqlServer.SQLUserName;
            Setting.SQLPassWord = newSqlServer.SQLPassWord;
        }

        /// <summary>
        /// Keeps OracleServerNameList aligned with Setting.OracleServers, then selects the new
        /// entry through the same save-then-load path as the SQL Server version.
        /// </summary>
        private void HandleCreateNewOracleServerConnectionName()
        {
            OracleServerNameList.Add("Connection Name");
            Setting.OracleServers.Add(new OracleServerSettingInfoModel() { OracleServerConnectionName = "Connection Name" });
            SelectedOracleServerConnectionIndex = OracleServerNameList.Count - 1;
        }
        /// <summary>
        /// Follows the same range rules and save-then-load order as the SQL Server handler, copying
        /// the Oracle address, database, service name and credentials.
        /// </summary>
        private void HandleOracleServerConnectionChanged(int oldSelectedOracleServerConnectionIndex, int newSelectedOracleServerConnectionIndex)
        {
            if (newSelectedOracleServerConnectionIndex < 0 || newSelectedOracleServerConnectionIndex >= Setting.OracleServers.Count)
            {
                return;
            }

            if (oldSelectedOracleServerConnectionIndex >= 0 && oldSelectedOracleServerConnectionIndex < Setting.OracleServers.Count)
            {
                var oldOracleServer = Setting.OracleServers[oldSelectedOracleServerConnectionIndex];
                oldOracleServer.OracleServerConnectionName = Setting.OracleServerConnectionName;
                oldOracleServer.OracleServerAddress = Setting.OracleServerAddress;
                oldOracleServer.OracleDatabaseName = Setting.OracleDatabaseName;
                oldOracleServer.OracleServiceName = Setting.OracleServiceName;
                oldOracleServer.OracleUserName = Setting.OracleUserName;
                oldOracleServer.OraclePassWord = Setting.OraclePassWord;
            }

            var newOracleServer = Setting.OracleServers[newSelectedOracleServerConnectionIndex];
            Setting.OracleServerConnectionName = newOracleServer.OracleServerConnectionName;
            Setting.OracleServerAddress = newOracleServer.OracleServerAddress;
            Setting.OracleDatabaseName = newOracleServer.OracleDatabaseName;
            Setting.OracleServiceName = newOracleServer.OracleServiceName;
            Setting.OracleUserName = newOracleServer.OracleUserName;
            Setting.OraclePassWord = newOracleServer.OraclePassWord;
        }
        #endregion
    }
}
