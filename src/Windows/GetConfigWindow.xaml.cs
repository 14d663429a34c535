/*
 * Lets a signed-in user pick one saved configuration from the server and apply some of its queries
 * to the local settings, in two steps. The window asks for login when it is constructed and
 * fetches the config list once it has loaded. A config's full query settings are fetched only when
 * the user moves past step 1 with that config selected. In step 2, other code calls the public
 * Update methods to repair source or destination connections and to recompute whether Finish is
 * allowed. Finish asks whether to overwrite or append, then CopyConfig saves the chosen queries
 * together with the subqueries they reference and shuts the application down.
 */
using System;
using SQLServer2MongoDb.Base.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SQLServer2MongoDb.Util;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SQLServer2MongoDb.Windows
{
    public partial class GetConfigWindow : Window
    {
        /// <summary>
        /// Created in the Loaded handler after a successful login; the Closing handler relies on
        /// its early return so that it does not read this when the login was declined.
        /// </summary>
        private GetConfigViewModel _viewModel;
        /// <summary>
        /// Set in the constructor to the most recently constructed instance.
        /// </summary>
        public static GetConfigWindow GConfigWindow;
        /// <summary>
        /// Set when the login at construction is declined; it makes Loaded close the window at once
        /// and makes Closing skip its confirmation.
        /// </summary>
        private bool _isNeedClose = false;
        /// <summary>
        /// Set by CopyConfig just before it closes the window, so the close confirmation is not
        /// asked after a successful apply.
        /// </summary>
        private bool _isForceClose = false;

        public GetConfigWindow()
        {
            InitializeComponent();
            GConfigWindow = this;
            // A declined login only sets a flag here; the Loaded handler does the closing.
            if (!LoginApiWindow.ShowLogin(this, false))
            {
                _isNeedClose = true;
            }
            this.Loaded += GetConfigWindow_Loaded;
            this.Closing += GetConfigWindow_Closing;
        }

        private void GetConfigWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this._isNeedClose || this._isForceClose)
            {
                return;
            }
            // Confirmation is asked only when a config is selected; with nothing chosen the window
            // closes without asking. Any answer other than Yes, including No, cancels the close.
            if (this._viewModel.ConfigChoose != null)
            {
                if (MessageBox.Show("Are you sure you want to close?", "Message", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// A declined login closes the window here, before the view model is created or loading
        /// starts.
        /// </summary>
        private void GetConfigWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (this._isNeedClose)
            {
                this.Close();
                return;
            }
            this._viewModel = new GetConfigViewModel();
            this.DataContext = this._viewModel;
            // LoadConfig is async void and returns at its first await, so this handler finishes
            // while the request runs on a pool thread.
            LoadConfig();
        }

        /// <summary>
        /// Fetches the config list and fills the view model, then clears IsLoading at the end, also
        /// when the request returned null.
        /// </summary>
        private async void LoadConfig()
        {
            object configsResult = await this.LoadConfigAsync();
            if (configsResult != null)
            {
                ApiResponse apiRes = ApiResponse.Parse(configsResult);
                if (apiRes.statusCode == (int)ApiResponse.StatusCode.OK)
                {
                    this._viewModel.Configs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Config>>(apiRes.data.ToString());
                    foreach (Config config in this._viewModel.Configs)
                    {
                        // Entries already marked as full carry their query settings as
                        // HTML-encoded JSON in config; that text is decoded into QuerySetting and
                        // the raw text is dropped. Other entries are completed later by
                        // LoadFullConfig.
                        if (config.is_get_full_config)
                        {
                            config.QuerySetting = Newtonsoft.Json.JsonConvert.DeserializeObject<QuerySettingInfo>(System.Net.WebUtility.HtmlDecode(config.config));
                            config.config = null;
                        }
                    }
                    this._viewModel.UpdateDisplayConfigs();                    
                }
                else if (apiRes.message == "Unauthorized" || apiRes.message.ToLower() == "vui lòng đăng nhập")
                {
                    // An authorization failure is recognised by either of two message texts. The
                    // user is asked to log in again; on success the whole list load is retried,
                    // otherwise the window closes.
                    if (!LoginApiWindow.ShowLogin(this, true))
                    {
                        this.Close();
                    }
                    else
                    {
                        this.LoadConfig();
                    }
                }
                else
                {
                    // Any other failure only shows the server message.
                    MessageBox.Show(apiRes.message);
                }
            }
            this._viewModel.IsLoading = false;
        }

        private Task<object> LoadConfigAsync()
        {
            // Runs the blocking GET on a pool thread so the UI is not blocked; only the response's
            // Data is returned, and a null value counts as no result in LoadConfig.
            return Task.Factory.StartNew<object>(() =>
            {
                var res = HttpController.SendGetRequest("/app/sync/sconfig", null, LoginApiWindow.GetToken());
                return res.Data;
            });
        }

        #region Step manage
        //Step
        private void NextStepButton_Click(object sender, RoutedEventArgs e)
        {
            // Next acts only in step 1 with a config chosen. The move to step 2 waits until the
            // full settings are available, and a failed load leaves the wizard on step 1.
            if (this._viewModel.IsStep1)
            {
                if (this._viewModel.ConfigChoose != null)
                {
                    this.LoadFullConfig(this._viewModel.ConfigChoose, (bool success) =>
                    {
                        if (!success)
                        {
                            return;
                        }
                        this._viewModel.IsStep1 = false;
                        this._viewModel.IsEnablePrevStep = true;
                        // IsEnableFinish is set here and then recomputed below, once the query
                        // list for step 2 is built.
                        this._viewModel.IsEnableFinish = true;
                        this._viewModel.VisibleNextButton = Visibility.Collapsed;
                        this._viewModel.VisibleFinishButton = Visibility.Visible;
                        this.step2TitleTxt.Text = "(" + this._viewModel.ConfigChoose.name + ")";
                        // Builds the step 2 query rows from the chosen config's full settings,
                        // which is why it runs only after the successful load.
                        this._viewModel.UpdateConfigQueryList();
                        // Finish is allowed only when at least one query is checked and no checked
                        // query has a source or destination error. For example, three checked rows
                        // with one destination error give false; unchecked rows with errors do not
                        // count.
                        this._viewModel.IsEnableFinish = this._viewModel.ConfigQueryList.Where(x => x.IsChecked && (x.IsErrorSource || x.IsErrorDest)).Count() == 0 && this._viewModel.ConfigQueryList.Where(x => x.IsChecked).Count() > 0;
                    });
                }
            }
        }

        private void PrevStepButton_Click(object sender, RoutedEventArgs e)
        {
            if (!this._viewModel.IsStep1)
            {
                this._viewModel.IsStep1 = true;
                // Going back re-enables Next only if a config is still chosen, so the selection
                // survives the round trip.
                this._viewModel.IsEnableNextStep = this._viewModel.ConfigChoose != null;
                this._viewModel.IsEnablePrevStep = false;
                this._viewModel.VisibleNextButton = Visibility.Visible;
                this._viewModel.VisibleFinishButton = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Keeps the selection single: checking a row unchecks every other display row and selects
        /// the config with that id, while unchecking clears the choice. If no config has the id,
        /// ConfigChoose becomes null and Next stays disabled.
        /// </summary>
        public void UpdateWhenDisplayConfigCheckChange(string id, bool isCheck)
        {
            if (isCheck)
            {
                foreach (DisplayConfig item in this._viewModel.DisplayConfigs)
                {
                    if (item.id != id)
                    {
                        item.IsChecked = false;
                    }
                }

                this._viewModel.ConfigChoose = this._viewModel.Configs.Find(x => x.id == id);
            }
            else
            {
                this._viewModel.ConfigChoose = null;
            }
            this._viewModel.IsEnableNextStep = this._viewModel.ConfigChoose != null;
        }

        /// <summary>
        /// Returns null when no config has the id, as List.Find does for reference types.
        /// </summary>
        public Config FindConfigById(string id)
        {
            return this._viewModel.Configs.Find(x => x.id == id);
        }

        /// <summary>
        /// Applies a repaired SQL server connection to every query that used the same server type,
        /// server name and database. Matches are searched both in the step 2 rows and in the chosen
        /// config's query list, which is the list CopyConfig later saves from. The current table
        /// name is first kept in ForceTableName, then the server details from query are copied
        /// over.
        /// </summary>
        public void UpdateSourceServerConfig(QueryViewModel query, int serverType, string serverName, string dbName)
        {
            foreach (ConfigQuery item in this._viewModel.ConfigQueryList)
            {
                if (item.Query.SQLConnectionInfo.ServerType == serverType && item.Query.SQLConnectionInfo.ServerName == serverName && item.Query.SQLConnectionInfo.DatabaseName == dbName)
                {
                    item.Query.SQLConnectionInfo.ForceTableName = item.Query.SQLConnectionInfo.TableName;
                    item.Query.SQLConnectionInfo.CopyServerInfo(query.SQLConnectionInfo);
                    // Only the source error flag is cleared; destination errors stay as they are.
                    item.IsErrorSource = false;
                }
            }

            foreach (QueryViewModel item in this._viewModel.ConfigChoose.QuerySetting.QueryList)
            {
                if (item.SQLConnectionInfo.ServerType == serverType && item.SQLConnectionInfo.ServerName == serverName && item.SQLConnectionInfo.DatabaseName == dbName)
                {
                    item.SQLConnectionInfo.ForceTableName = item.SQLConnectionInfo.TableName;
                    item.SQLConnectionInfo.CopyServerInfo(query.SQLConnectionInfo);
                }
            }
            // Same Finish rule as when step 2 opens: at least one checked row and no checked row
            // with an error.
            this._viewModel.IsEnableFinish = this._viewModel.ConfigQueryList.Where(x => x.IsChecked && (x.IsErrorSource || x.IsErrorDest)).Count() == 0 && this._viewModel.ConfigQueryList.Where(x => x.IsChecked).Count() > 0;
        }

        /// <summary>
        /// MongoDB counterpart of the SQL update: a query matches only when its connection string,
        /// database, user name and password all equal the given values. Its collection name is kept
        /// in ForceCollectionName, the four fields are overwritten from query and the connection is
        /// marked as connected.
        /// </summary>
        public void UpdateDestServerConfig(QueryViewModel query, string connectionString, string dbName, string username, string password)
        {
            foreach (ConfigQuery item in this._viewModel.ConfigQueryList)
            {
                if (item.Query.MongoDBConnectionInfo.ConnectionString == connectionString && item.Query.MongoDBConnectionInfo.DatabaseName == dbName && item.Query.MongoDBConnectionInfo.UserName == username && item.Query.MongoDBConnectionInfo.PassWord == password)
                {
                    item.Query.MongoDBConnectionInfo.ForceCollectionName = item.Query.MongoDBConnectionInfo.CollectionName;
                    item.Query.MongoDBConnectionInfo.ConnectionString = query.MongoDBConnectionInfo.ConnectionString;
                    item.Query.MongoDBConnectionInfo.DatabaseName = query.MongoDBConnectionInfo.DatabaseName;
                    item.Query.MongoDBConnectionInfo.UserName = query.MongoDBConnectionInfo.UserName;
                    item.Query.MongoDBConnectionInfo.PassWord = query.MongoDBConnectionInfo.PassWord;
                    item.Query.MongoDBConnectionInfo.IsConnected = true;
                    // Only destination errors are cleared here.
                    item.IsErrorDest = false;
                }
            }
            // The chosen config's own query list gets the same update, without error flags, since
            // those live on the rows.
            foreach (QueryViewModel item in this._viewModel.ConfigChoose.QuerySetting.QueryList)
            {
                if (item.MongoDBConnectionInfo.ConnectionString == connectionString && item.MongoDBConnectionInfo.DatabaseName == dbName && item.MongoDBConnectionInfo.UserName == username && item.MongoDBConnectionInfo.PassWord == password)
                {
                    item.MongoDBConnectionInfo.ForceCollectionName = item.MongoDBConnectionInfo.CollectionName;
                    item.MongoDBConnectionInfo.ConnectionString = query.MongoDBConnectionInfo.ConnectionString;
                    item.MongoDBConnectionInfo.DatabaseName = query.MongoDBConnectionInfo.DatabaseName;
                    item.MongoDBConnectionInfo.UserName = query.MongoDBConnectionInfo.UserName;
                    item.MongoDBConnectionInfo.PassWord = query.MongoDBConnectionInfo.PassWord;
                    item.MongoDBConnectionInfo.IsConnected = true;
                }
            }
            this._viewModel.IsEnableFinish = this._viewModel.ConfigQueryList.Where(x => x.IsChecked && (x.IsErrorSource || x.IsErrorDest)).Count() == 0 && this._viewModel.ConfigQueryList.Where(x => x.IsChecked).Count() > 0;
        }

        public void UpdateFinishButton()
        {
            // Recomputes Finish with the same rule for callers outside the step methods.
            this._viewModel.IsEnableFinish = this._viewModel.ConfigQueryList.Where(x => x.IsChecked && (x.IsErrorSource || x.IsErrorDest)).Count() == 0 && this._viewModel.ConfigQueryList.Where(x => x.IsChecked).Count() > 0;
        }
        #endregion

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #region copy sub query
        /// <summary>
        /// A subquery counts as present when it is already in allQuery. When appending, a query
        /// already open in the layout with that id also counts, so it is not copied twice; when
        /// overwriting, only allQuery is checked.
        /// </summary>
        private bool IsExistSubQueryTabs(Guid id, List<QueryViewModel> allQuery, bool isOveride)
        {
            foreach (QueryViewModel item in allQuery)
            {
                if (item.Query.Id == id)
                {
                    return true;
                }
            }
            if (!isOveride && Global.LayoutViewModel.FindQueryById(id) != null)
            {
                return true;
            }
            return false;
        }

        //Nếu tồn tại sub query nào được check thì add đệ quy vào tabs, nếu không ghi đè thì không add những sub query đã tồn tại đối với các Sub query của sub query
        private void GetAllSubQuery(QueryViewModel mainQuery, List<QueryViewModel> _queryTabs, List<QueryViewModel> allQuery, bool isOveride)
        {
            // Starts the walk at a main query without adding the main query itself; each mapped
            // column is followed by the column overload below.
            foreach (MappingColumnInfo mapCol in mainQuery.MappingInfo.MappingColumnInfos)
            {
                GetAllSubQuery(mapCol, _queryTabs, allQuery, isOveride);
            }
        }
        
        /// <summary>
        /// Follows subquery converters recursively through the mapped columns. Unchecked and custom
        /// columns are skipped, as are subquery ids that are empty or not found in the config. A
        /// subquery that already exists is not walked again, so a cycle between subqueries ends.
        /// </summary>
        private void GetAllSubQuery(MappingColumnInfo column, List<QueryViewModel> _queryTabs, List<QueryViewModel> allQuery, bool isOveride)
        {
            if (!column.IsChecked || column.IsCustomColumn)
            {
                return;
            }
            if (column.EnableConverter && column.ConverterFunction.Type == Base.Enum.ConvertFieldValueTypeEnum.SubQuery)
            {
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    // The lookup is by id in the config's full query list, not in the copy list,
                    // so a subquery that was not checked in step 2 is still found and copied.
                    QueryViewModel subQuery = allQuery.Find(x => x.Query.Id == column.ConverterFunction.SubQueryId);
                    if (subQuery == null)
                    {
                        return;
                    }
                    if (IsExistSubQueryTabs(subQuery.Query.Id, _queryTabs, isOveride))
                    {
                        return;
                    }
                    // Added before its own columns are walked, so when the same subquery is
                    // referenced again deeper in the chain, IsExistSubQueryTabs finds it and it is
                    // not added twice.
                    _queryTabs.Add(subQuery);
                    
                    foreach (MappingColumnInfo mapCol in subQuery.MappingInfo.MappingColumnInfos)
                    {
                        GetAllSubQuery(mapCol, _queryTabs, allQuery, isOveride);
                    }
                }
            }
        }
        #endregion
        
        /// <summary>
        /// After a query gets a new id, references to the old id are redirected. This covers
        /// run-after links and checked subquery converters in the queries of the given list.
        /// </summary>
        private void UpdateOldIdByNewId(Guid oldId, Guid newId, List<QueryViewModel> queryList)
        {
            foreach (QueryViewModel query in queryList)
            {
                if (query.Query.RunAfterQueryId == oldId)
                {
                    query.Query.RunAfterQueryId = newId;
                }
                if (query.MappingInfo != null && query.MappingInfo.MappingColumnInfos != null)
                {
                    foreach (MappingColumnInfo mappingColumnInfo in query.MappingInfo.MappingColumnInfos)
                    {
                        if (mappingColumnInfo.IsChecked && !mappingColumnInfo.IsCustomColumn && mappingColumnInfo.EnableConverter && mappingColumnInfo.ConverterFunction != null && mappingColumnInfo.ConverterFunction.SubQueryId == oldId)
                        {
                            mappingColumnInfo.ConverterFunction.SubQueryId = newId;
                        }
                    }
                }
            }
        }

        #region Copy Config
        /// <summary>
        /// Builds the final query list and saves it as the new settings. allCopyQueries collects
        /// everything to be saved, while _queryTabs holds only the checked queries whose subqueries
        /// still need walking. Query objects are taken from the chosen config and changed in place.
        /// </summary>
        private void CopyConfig(bool isOveride)
        {
            try
            {
                this._viewModel.ConfigChoose.QuerySetting.ConfigName = this._viewModel.ConfigChoose.name;
                List<QueryViewModel> allCopyQueries = new List<QueryViewModel>();
                List<QueryViewModel> _queryTabs = new List<QueryViewModel>();
                foreach (ConfigQuery configQuery in this._viewModel.ConfigQueryList)
                {
                    if (configQuery.IsChecked)
                    {
                        // Row Index is one-based: a row with Index 1 maps to QueryList[0].
                        QueryViewModel copiedQuery = this._viewModel.ConfigChoose.QuerySetting.QueryList[configQuery.Index - 1];
                        // The name edited in the row replaces the stored query name.
                        copiedQuery.Query.Name = configQuery.QueryName;
                        if (!isOveride)
                        {
                            // When appending, the checked query gets a fresh id, and run-after
                            // links and subquery references to its old id within the chosen config
                            // are redirected to the new one.
                            Guid oldId = copiedQuery.Query.Id;
                            copiedQuery.Query.Id = Guid.NewGuid();
                            this.UpdateOldIdByNewId(oldId, copiedQuery.Query.Id, this._viewModel.ConfigChoose.QuerySetting.QueryList);
                        }
                        // When overwriting, every checked query is kept; when appending, a query
                        // whose id is already open in the layout is left out.
                        if (isOveride || Global.LayoutViewModel.FindQueryById(copiedQuery.Query.Id) == null)
                        {
                            allCopyQueries.Add(copiedQuery);
                            _queryTabs.Add(copiedQuery);
                        }
                    }
                }

                // Subqueries are collected only after all checked queries are in allCopyQueries,
                // so a checked query that is also another query's subquery is not added a second
                // time.
                foreach (QueryViewModel item in _queryTabs)
                {
                    this.GetAllSubQuery(item, allCopyQueries, this._viewModel.ConfigChoose.QuerySetting.QueryList, isOveride);
                }
                // When appending, the queries already open in the layout follow the copied ones,
                // skipping any whose id is already in the list; when overwriting they are dropped.
                if (!isOveride)
                {
                    foreach (QueryViewModel query in Global.LayoutViewModel.QueryTabs)
                    {
                        QueryViewModel existedQeury = allCopyQueries.Find(x => x.Query.Id == query.Query.Id);
                        if (existedQeury == null)
                        {
                            allCopyQueries.Add(query);
                        }
                    }
                }
                this._viewModel.ConfigChoose.QuerySetting.QueryList = allCopyQueries;
                // The saved settings take effect after a restart, which is why the window closes
                // and the application shuts down right after.
                AppSetting.Instance.Save(this._viewModel.ConfigChoose.QuerySetting);
                // Set before Close so that the Closing handler does not ask for confirmation.
                this._isForceClose = true;
                MessageBox.Show("Apply configuration successful. Restart the app to apply the new configuration!");
                this.Close();
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Any exception only shows its message and leaves the window open.
                MessageBox.Show(ex.Message);
            }
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            // Yes overwrites, No appends, and Cancel or closing the box does nothing.
            MessageBoxResult res = MessageBox.Show("Do you want to overwrite the old configuration or append configuration?\n(Yes: Overwrite, No: Append, Cancel: Cancel)", "Message", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (res == MessageBoxResult.Cancel)
            {
                return;
            }
            bool isOveride = res == MessageBoxResult.Yes;

            // The worker thread only shows the wait cursor for a pause, then restores the saved one.
            // CopyConfig itself is posted back to the UI thread, because it touches WPF objects and
            // windows.
            System.Threading.Thread thrd = new System.Threading.Thread(() =>
            {
                System.Windows.Input.Cursor curCursor = null;
                // Invoke waits, so the current cursor is saved before the wait cursor is set.
                this.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        curCursor = this.Cursor;
                    }));
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                }));
                System.Threading.Thread.Sleep(1200);
                this.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    this.Cursor = curCursor;
                }));

                // Queued after the cursor restore, so CopyConfig runs on the UI thread once the
                // pause is over.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.CopyConfig(isOveride);
                }));
            });
            thrd.Start();
        }
        #endregion

        #region Load Full Config
        /// <summary>
        /// Makes sure the config has its full query settings and reports through callback whether
        /// step 2 may open. A config that is already loaded calls back true at once, without a
        /// request. After a login retry the method returns without its own callback, because the
        /// retried call reports; if login is declined the window closes and callback is not called.
        /// </summary>
        public async void LoadFullConfig(Config config, Action<bool> callback)
        {
            if (!config.is_get_full_config)
            {
                // IsLoading is cleared right after the await, before the response is inspected.
                this._viewModel.IsLoading = true;
                object configsResult = await this.LoadFullConfigAsync(config.id);
                this._viewModel.IsLoading = false;

                if (configsResult != null)
                {
                    ApiResponse apiRes = ApiResponse.Parse(configsResult);
                    if (apiRes.statusCode == (int)ApiResponse.StatusCode.OK)
                    {
                        Config apiConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<Config>(apiRes.data.ToString());
                        // Only the settings and num_config are taken from the fetched record;
                        // marking the config as full makes later Next clicks skip the request.
                        config.QuerySetting = Newtonsoft.Json.JsonConvert.DeserializeObject<QuerySettingInfo>(System.Net.WebUtility.HtmlDecode(apiConfig.config));
                        config.num_config = apiConfig.num_config;
                        config.is_get_full_config = true;
                        this._viewModel.UpdateDisplayConfig(config);
                        callback.Invoke(true);
                        return;
                    }
                    else if (apiRes.message == "Unauthorized" || apiRes.message.ToLower() == "vui lòng đăng nhập")
                    {
                        if (!LoginApiWindow.ShowLogin(this, true))
                        {
                            this.Close();
                        }
                        else
                        {
                            this.LoadFullConfig(config, callback);
                        }
                        return;
                    }
                    else
                    {
                        MessageBox.Show(apiRes.message);
                    }                    
                }
                // Reached when the request returned nothing or the server reported an error other
                // than authorization.
                callback.Invoke(false);
            }
            else
            {
                callback.Invoke(true);
            }
        }

        private Task<object> LoadFullConfigAsync(string configId)
        {
            // Same blocking GET on a pool thread as LoadConfigAsync, here for one config by its
            // id.
            return Task.Factory.StartNew<object>(() =>
            {
                var res = HttpController.SendGetRequest("/app/sync/getConfigById?id=" + configId, null, LoginApiWindow.GetToken());
                return res.Data;
            });
        }
        #endregion
    }
}
