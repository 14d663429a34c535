/*
 * Holds the state of one sync query: its own settings, the source connection, the MongoDB
 * connection, the column mapping and the insert/update options. The same object backs the creation
 * wizard and the running query tab. The constructor builds the part models and gives each one a
 * callback that recomputes one wizard button flag. Finish checks the parts and stores the query
 * through AppSetting, then raises the static Added or Updated event. Commands open editing
 * windows, start and stop runs through QueryService, and duplicate the query together with its
 * sub-queries. Members marked [JsonIgnore] are skipped by Json.NET serialization, so only the
 * remaining properties travel with the query.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Interfaces;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Windows;
using SQLServer2MongoDb.Views.Query;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace SQLServer2MongoDb.ViewModels
{
    public class QueryViewModel : BaseViewModel, IDialogContent, ICaptureWindowEvent
    {
        #region Properties

        /// <summary>
        /// Names the wizard page on screen. ConfirmWhenClose and OnKeyDown compare it with
        /// "InfoPage", "SQLServer" and "MongoDb", so a value must match those strings exactly to
        /// have any effect.
        /// </summary>
        [JsonIgnore]
        public string CurrentPage { get; set; } = "InfoPage";

        /// <summary>
        /// Not marked [JsonIgnore], so it is serialized with the query. SetDefault and
        /// HandleResetQuery fill it from InsertAndUpdateInfo.GetStartOrderValue when it is null. A
        /// duplicated query gets null here, so the next save computes a new start value.
        /// </summary>
        public object LastOrderValue {get; set; }

        QueryModelUI _query;
        /// <summary>
        /// Its model was built with ErrorValueChangedStep1, so validation changes inside it refresh
        /// CanNextStep1. Like the other part properties, the setter only stores the object and
        /// raises the change notice. It rebuilds nothing that was handed the old instance.
        /// </summary>
        public QueryModelUI Query
        {
            get => _query;
            set
            {
                _query = value;
                OnPropertyChanged("Query");
            }
        }

        SQLConnectionModelUI _sqlConnectionInfo;
        public SQLConnectionModelUI SQLConnectionInfo
        {
            get => _sqlConnectionInfo;
            set
            {
                _sqlConnectionInfo = value;
                OnPropertyChanged("SQLConnectionInfo");
            }
        }

        MongoDBConnectionModelUI _mongodbConnectionInfo;
        public MongoDBConnectionModelUI MongoDBConnectionInfo
        {
            get => _mongodbConnectionInfo;
            set
            {
                _mongodbConnectionInfo = value;
                OnPropertyChanged("MongoDBConnectionInfo");
            }
        }

        MappingModelUI _mappingInfo;
        /// <summary>
        /// Built in the constructor from this view model and the current SQLConnectionInfo and
        /// MongoDBConnectionInfo instances. Finish reloads its column infos for Data queries.
        /// LoadAllSubQueryTabs and GetAllSubQuery walk its MappingColumnInfos.
        /// </summary>
        public MappingModelUI MappingInfo
        {
            get => _mappingInfo;
            set
            {
                _mappingInfo = value;
                OnPropertyChanged("MappingInfo");
            }
        }

        InsertAndUpdateInfomationModelUI _insertAndUpdateInfo;
        public InsertAndUpdateInfomationModelUI InsertAndUpdateInfo
        {
            get => _insertAndUpdateInfo;
            set
            {
                _insertAndUpdateInfo = value;
                OnPropertyChanged("InsertAndUpdateInfo");
            }
        }

        /// <summary>
        /// Filled only by LoadAllSubQueryTabs, which clears it first. It holds other query tabs,
        /// not copies, so editing an entry edits that tab.
        /// </summary>
        ObservableCollection<QueryViewModel> _subQueryTabs = new ObservableCollection<QueryViewModel>();

        [JsonIgnore]
        public ObservableCollection<QueryViewModel> SubQueryTabs
        {
            get => _subQueryTabs;
            set
            {
                _subQueryTabs = value;
                OnPropertyChanged("SubQueryTabs");
            }
        }

        Visibility _visibleTabItem;
        [JsonIgnore]
        public Visibility VisibleTabItem
        {
            get => _visibleTabItem;
            set
            {
                _visibleTabItem = value;
                OnPropertyChanged("VisibleTabItem");
            }
        }

        
        /// <summary>
        /// All of these step flags start false, so the wizard buttons stay disabled until a part
        /// model first reports a validation change. In this code only the ErrorValueChangedStepN
        /// handlers set them.
        /// </summary>
        bool _canNextStep1 = false;
        [JsonIgnore]
        public bool CanNextStep1
        {
            get => _canNextStep1; 
            set
            {
                _canNextStep1 = value;
                OnPropertyChanged("CanNextStep1");
            }
        }

        bool _canNextStep2 = false;
        [JsonIgnore]
        public bool CanNextStep2
        {
            get => _canNextStep2; 
            set
            {
                _canNextStep2 = value;
                OnPropertyChanged("CanNextStep2");
            }
        }

        bool _canFinishStep2 = false;
        [JsonIgnore]
        public bool CanFinishStep2
        {
            get => _canFinishStep2;
            set
            {
                _canFinishStep2 = value;
                OnPropertyChanged("CanFinishStep2");
            }
        }

        bool _canNextStep3 = false;
        [JsonIgnore]
        public bool CanNextStep3
        {
            get => _canNextStep3; 
            set
            {
                _canNextStep3 = value;
                OnPropertyChanged("CanNextStep3");
            }
        }

        bool _canNextStep4 = false;
        [JsonIgnore]
        public bool CanNextStep4
        {
            get => _canNextStep4; 
            set
            {
                _canNextStep4 = value;
                OnPropertyChanged("CanNextStep4");
            }
        }

        
        bool _canFinish = false;
        [JsonIgnore]
        public bool CanFinish
        {
            get => _canFinish; 
            set
            {
                _canFinish = value;
                OnPropertyChanged("CanFinish");
            }
        }

        /// <summary>
        /// Starts as "[NONE]". After the first UpdateNextProcessTime call it holds either a
        /// formatted time or an empty string, never "[NONE]" again.
        /// </summary>
        string _nextProcessTime = "[NONE]";
        [JsonIgnore]
        public string NextProcessTime
        {
            get => _nextProcessTime; 
            set
            {
                _nextProcessTime = value;
                OnPropertyChanged("NextProcessTime");
            }
        }

       
        string _queryStatusText = "";
        [JsonIgnore]
        public string QueryStatusText
        {
            get => _queryStatusText; 
            set
            {
                _queryStatusText = value;
                OnPropertyChanged("QueryStatusText");
            }
        }

        /// <summary>
        /// Set by the hosting dialog. Close calls it only when it has been set, so calling Close
        /// with no host does nothing.
        /// </summary>
        [JsonIgnore]
        public Action OnCloseClick { get; set; }
        public void Close()
        {
            if (OnCloseClick != null)
            {
                OnCloseClick();
            }
        }

        /// <summary>
        /// Invoked only at the end of a successful Finish, after the query has been saved and the
        /// event raised.
        /// </summary>
        [JsonIgnore]
        public Action OnYesClick { get; set; }
        /// <summary>
        /// Wizard finish: checks the source, MongoDB, schedule and mapping steps, clears settings
        /// that don't belong to the chosen source type, then saves or adds and raises the matching
        /// static event. It stops at the first failed check with a message box, and nothing is saved.
        /// </summary>
        public async void Finish()
        {
            //check step 2
            if (SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer || SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
            {
                // SQL Server and Oracle sources need a server name. Once one is given, the folder,
                // file and API settings are reset to fixed values, so anything entered while a
                // file source type was selected is not saved with a database query.
                if (string.IsNullOrEmpty(SQLConnectionInfo.ServerName))
                {
                    System.Windows.Forms.MessageBox.Show("Please select database server name!");
                    return;
                }
                else
                {
                    SQLConnectionInfo.IsFolderSync = false;
                    SQLConnectionInfo.SortFileBy = 0;
                    SQLConnectionInfo.FilesSynced = null;
                    SQLConnectionInfo.FileEncoding = 0;
                    SQLConnectionInfo.Delimiter = 0;
                    SQLConnectionInfo.StartRowIndex = -1;
                    SQLConnectionInfo.TotalColumn = -1;
                    SQLConnectionInfo.NoFileHeader = false;
                    SQLConnectionInfo.SyncFolderLevel = 1;
                    SQLConnectionInfo.EqualsFileName = false;
                    SQLConnectionInfo.ApiGetTokenAddress = "";
                    SQLConnectionInfo.CustomApiHeaderList = null;
                }
            }
            else if (SQLConnectionInfo.ServerType != (int)ServerTypeEnum.API)
            {
                // Every other type except API is handled as a file source, where DatabaseName
                // carries the location. The API type skips both branches and keeps its API token
                // address and headers.
                if (string.IsNullOrEmpty(SQLConnectionInfo.DatabaseName)) //entity is file location
                {
                    System.Windows.Forms.MessageBox.Show("Please select file location!");
                    return;
                }
                else
                {
                    SQLConnectionInfo.ApiGetTokenAddress = "";
                    SQLConnectionInfo.CustomApiHeaderList = null;
                }
            }


            // Runs for every source type, API included, and after the resets above. When the
            // headers were set to null, any null handling is left to ClearEmptyCustomApiHeader.
            SQLConnectionInfo.ClearEmptyCustomApiHeader();

            //check step 3
            if (string.IsNullOrEmpty(MongoDBConnectionInfo.ConnectionString))
            {
                System.Windows.Forms.MessageBox.Show("Please select mongodb connection string!");
                return;
            }

            //check step 6
            if (Query.Schedule.Enable && !Query.Schedule.IsValidInfomation)
            {
                System.Windows.Forms.MessageBox.Show("Please fill in the schedule!");
                return;
            }

            //check step 4
            if (Query.QueryType == QueryTypeEnum.Data)
            {
                // Only Data queries reload the source columns. The await completes the reload
                // before SetDefault reads MappingColumnInfos and before the settings are written.
                await MappingInfo.LoadSQLTableColumnInfos();
            }
           

            // Looks up the stored query with the same Id, or null for a new query. SetDefault uses
            // it to detect a changed order column.
            var oldQuery = Global.LayoutViewModel.FindQueryById(Query.Id);
            SetDefault(oldQuery);

            // HandleSettingQuery sets this on its clone, so edits made through the settings dialog
            // overwrite the stored entry. A freshly created wizard leaves it false and adds a new
            // entry.
            if (IsUpdateMode == true)
            {
                
                //save setting
                AppSetting.Instance.SaveSetting(this);

                //raise event updated
                Updated?.Invoke(this, this);
            }
            else
            {
                //create new setting
                AppSetting.Instance.AddNewQuery(this);

                //raise event added
                Added?.Invoke(this, this);
            }

            OnYesClick?.Invoke();// close dialog

            
        }

        /// <summary>
        /// Recomputes LastOrderValue when the previous and current order columns are both set and
        /// their SQL names differ. For example, a change from "Id" to "UpdatedAt" restarts the
        /// order value from the new column. It also recomputes it when no value exists yet. It then
        /// clears the chosen target field of every unchecked mapping column, so only checked
        /// columns keep a field name.
        /// </summary>
        private void SetDefault(QueryViewModel oldQuery)
        {
            if( (oldQuery != null && oldQuery.InsertAndUpdateInfo.OrderColumnSelected != null && InsertAndUpdateInfo.OrderColumnSelected != null) 
                &&  oldQuery.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName != InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)
            {
                LastOrderValue = InsertAndUpdateInfo.GetStartOrderValue();
            }

            if(LastOrderValue == null)
            {
                LastOrderValue = InsertAndUpdateInfo.GetStartOrderValue();
            }

            foreach(var column in MappingInfo.MappingColumnInfos)
            {
                if(!column.IsChecked)
                {
                    column.SelectedFieldItemText = null;
                }
            }
        }

        /// <summary>
        /// Rebuilds SubQueryTabs from scratch by following the sub-query converters of this query's
        /// mapping columns, depth first. _queryTabs is the list searched by query Id.
        /// </summary>
        public void LoadAllSubQueryTabs(List<QueryViewModel> _queryTabs)
        {
            SubQueryTabs.Clear();

            foreach (var column in MappingInfo.MappingColumnInfos)
            {
                LoadAllSubQueryTabs(column, _queryTabs);
            }
        }

        private void LoadAllSubQueryTabs (MappingColumnInfo column, List<QueryViewModel> _queryTabs)
        {
            // Unchecked and custom columns never lead to a sub-query. Only an enabled converter of
            // type SubQuery with a non-empty Id is followed.
            if (!column.IsChecked || column.IsCustomColumn) return;
            if (column.EnableConverter && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                var subQueryId = column.ConverterFunction.SubQueryId;
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    var existTab = _queryTabs.Find(x => x.Query.Id == column.ConverterFunction.SubQueryId);
                    // A referenced query that is not in _queryTabs ends this branch silently, and
                    // the rest of the columns are still walked.
                    if (existTab == null) return;

                    // Duplicates are kept out of the tab list, and a tab already listed is not
                    // walked again, so sub-query links that form a cycle end here.
                    if (IsExistSubQueryTabs(existTab.Query.Id)) return;
                    SubQueryTabs.Add(existTab);

                    foreach (var itemColumn in existTab.MappingInfo.MappingColumnInfos)
                    {
                        LoadAllSubQueryTabs(itemColumn, _queryTabs);
                    }
                }
            }
        }

        /// <summary>
        /// Linear search by query Id over the tabs collected so far.
        /// </summary>
        public bool IsExistSubQueryTabs(Guid id)
        {
            foreach (var item in SubQueryTabs)
            {
                if (item.Query.Id == id) return true;
            }

            return false;
        }

        [JsonIgnore]
        public bool ConfirmWhenClose
        { 
            // True once the user has left the first page or typed a non-blank name. For example,
            // on "InfoPage" with a name of "   " nothing is lost, so no confirmation is asked.
            get => this.CurrentPage != "InfoPage" || !string.IsNullOrWhiteSpace(Query.Name);
        }

        public void UpdateNextProcessTime()
        {
            // A null schedule time gives an empty string. In a custom .NET format the "/" is
            // replaced by the current culture's date separator, so the text can differ between
            // machines.
            NextProcessTime = Query.Schedule.NextProcessTime != null ? ((DateTime)Query.Schedule.NextProcessTime).ToString("MM/dd/yyyy HH:mm:ss") : "";
        }

        public void UpdateQueryStatusText(int count)
        {
            // Counts 0 to 3 append that many dots. Any other count leaves the current text
            // unchanged.
            if (count == 0)
                this.QueryStatusText = "Query is running";
            else if (count == 1)
                this.QueryStatusText = "Query is running.";
            else if (count == 2)
                this.QueryStatusText = "Query is running..";
            else if (count == 3)
                this.QueryStatusText = "Query is running...";
        }

        public void UpdateQueryStatusText(string status, bool isSleep = false)
        {
            // The status is assigned through the dispatcher. The one-second pause below then
            // blocks whichever thread called this method, and the clearing assignment runs on that
            // thread, not through the dispatcher.
            Util.Util.DispatcherInvoke(() =>
            {
                this.QueryStatusText = status;
            });


            if (isSleep)
            {
                Thread.Sleep(1000);
                this.QueryStatusText = "";
            }
        }
        #endregion Properties

        #region Button click
        /// <summary>
        /// All commands are created in the constructor and bound by the views. They are skipped by
        /// JSON serialization.
        /// </summary>
        [JsonIgnore]
        public ICommand OnDeleteQuery { get; set; }
        [JsonIgnore]
        public ICommand OnRunQuery { get; set; }
        [JsonIgnore]
        public ICommand OnResetQuery { get; set; }
        [JsonIgnore]
        public ICommand OnSettingQuery { get; set; }
        [JsonIgnore]
        public ICommand OnShowErrorLog { get; set; }
        [JsonIgnore]
        public ICommand OnClearLog { get; set; }
        [JsonIgnore]
        public ICommand OnShowSubQuery { get; set; }

        [JsonIgnore]
        public ICommand OnExecuteScript { get; set; }

        /// <summary>
        /// Custom DataIntegrity
        /// </summary>
        [JsonIgnore]
        public ICommand OnDataIntegrity { get; set; }

        /// <summary>
        /// Show Synced files
        /// </summary>
        [JsonIgnore]
        public ICommand OnShowSyncedFiles { get; set; }

        /// <summary>
        /// Duplicate a query
        /// </summary>
        [JsonIgnore]
        public ICommand OnDuplicateQuery { get; set; }


        /// <summary>
        /// Order matters here. MappingInfo takes the SQL and MongoDB connection models, and
        /// InsertAndUpdateInfo takes MappingInfo, so those must exist before them. Each part model
        /// receives the handler that recomputes its step's flag.
        /// </summary>
        public QueryViewModel()
        {
            Query = new QueryModelUI(ErrorValueChangedStep1);
            SQLConnectionInfo = new SQLConnectionModelUI(ErrorValueChangedStep2);
            MongoDBConnectionInfo = new MongoDBConnectionModelUI(ErrorValueChangedStep3);
            MappingInfo = new MappingModelUI(this, SQLConnectionInfo, MongoDBConnectionInfo, ErrorValueChangedStep4);
            
            InsertAndUpdateInfo = new InsertAndUpdateInfomationModelUI(MappingInfo, ErrorValueChangedStep5);

            OnDeleteQuery = new MyICommand(HandleDeleteQuery);
            OnRunQuery = new MyICommand(HandleRunQuery);
            OnResetQuery = new MyICommand(HandleResetQuery);
            OnSettingQuery = new MyICommand(HandleSettingQuery);
            OnShowErrorLog = new MyICommand(HandleShowErrorLog);
            OnClearLog = new MyICommand(HandleClearLog);
            OnShowSubQuery = new MyICommand<QueryViewModel>(HandleShowSubQuery);
            OnExecuteScript = new MyICommand(HandleExecuteScript);
            OnDataIntegrity = new MyICommand(HandleDataIntegrity);
            OnShowSyncedFiles = new MyICommand(HandleShowSyncedFiles);
            OnDuplicateQuery = new MyICommand(HandleDuplicateQuery);
        }


        /// <summary>
        /// Static events shared by every instance. Subscribers get the affected query both as
        /// sender and as argument; in HandleDuplicateQuery that is the new copy, not this instance.
        /// </summary>
        public static event EventHandler<QueryViewModel> Deleted;
        public static event EventHandler<QueryViewModel> Updated;
        public static event EventHandler<QueryViewModel> Added;

        private void HandleDeleteQuery()
        {
            var rs = System.Windows.Forms.MessageBox.Show($"Are you sure you want to delete query \"{Query.Name}\"?", "Message", System.Windows.Forms.MessageBoxButtons.YesNo ,System.Windows.Forms.MessageBoxIcon.Question);

            if (rs == System.Windows.Forms.DialogResult.Yes)
            {

                // Deleted is raised only when AppSetting reports the deletion succeeded. A "No"
                // answer or a failed delete changes nothing.
                if (AppSetting.Instance.DeleteQuery(Query.Id))
                {
                    Deleted?.Invoke(this, this);
                }
            }
        }

        [JsonIgnore]
        public bool IsUpdateMode { get; set; }

        /// <summary>
        /// Acts as a toggle. While syncing, it sets IsStoping for the length of the stop call and
        /// then clears both flags. Otherwise it marks the query syncing, runs it and clears the
        /// flag when the run returns. The second and third arguments to RunAsync are passed as
        /// shown; RunQueryByApi passes true for the third.
        /// </summary>
        private async void HandleRunQuery()
        {

            if (IsSyncing)
            {
                //stop
                IsStoping = true;
                await QueryService.Instance.StopAsync(this);
                IsSyncing = false;
                IsStoping = false;
                
            }
            else
            {
                //run
                IsSyncing = true;
                await QueryService.Instance.RunAsync(this, true, false);
                IsSyncing = false;
                
            }
        }

        bool _isSyncing = false;
        [JsonIgnore]
        public bool IsSyncing 
        {
            get => _isSyncing; 
            // The new value is stored at once, so a check straight after setting it sees it; only
            // the change notice goes through BeginInvoke.
            set
            {
                _isSyncing = value;
                Util.Util.DispatcherBeginInvoke(() =>
                {
                    OnPropertyChanged("IsSyncing");
                });
            }
        }

        bool _isStoping = false;
        [JsonIgnore]
        public bool IsStoping
        {
            get => _isStoping; 
            set
            {
                _isStoping = value;
                OnPropertyChanged("IsStoping");
            }
        }

        [JsonIgnore]
        public bool IsVisibleResetButton
        { 
            // Computed on every read, and assignments are discarded. It is shown only for main
            // queries that have an order column.
            get => Query.IsMainQuery && !InsertAndUpdateInfo.IsNoneOrderColumn;
            set
            {
                
            }
        }

        /// <summary>
        /// The new thread only posts HandleRunQuery back to the dispatcher, so the toggle itself
        /// runs on the UI thread. Calling this while a run is active therefore stops it.
        /// </summary>
        public void RunQueryAsync()
        {
            (new Thread(() => {
                Util.Util.DispatcherInvoke(() =>
                {
                    HandleRunQuery();
                });
            })).Start();
        }

        /// <summary>
        /// Unlike RunQueryAsync, this never stops a run. If the query is already syncing, the
        /// posted code returns at once; otherwise it runs with the third RunAsync argument set to
        /// true.
        /// </summary>
        public void RunQueryByApi()
        {
            (new Thread(() => {
                Util.Util.DispatcherInvoke(async () =>
                {
                    if (IsSyncing) return;
                    IsSyncing = true;
                    await QueryService.Instance.RunAsync(this, true, true);
                    IsSyncing = false;
                });
            })).Start();
        }

        /// <summary>
        /// Lets any thread set IsSyncing by doing the assignment on the dispatcher.
        /// </summary>
        public void SetIsSyncing(bool value)
        {
            Util.Util.DispatcherInvoke(() =>
            {
                IsSyncing = value;
            });
        }

        #endregion

        #region Logs

        /// <summary>
        /// Recent log lines for the tab, capped by AddLog. Logs and ErrorLogs are only touched
        /// inside dispatcher callbacks in this code.
        /// </summary>
        ObservableCollection<LogItem> _logs = new ObservableCollection<LogItem>();
        [JsonIgnore]
        public ObservableCollection<LogItem> Logs
        {
            get => _logs; 
            set
            {
                _logs = value;
                OnPropertyChanged("Logs");
            }
        }

        ObservableCollection<LogItem> _errorLogs = new ObservableCollection<LogItem>();
        [JsonIgnore]
        public ObservableCollection<LogItem> ErrorLogs
        {
            get => _errorLogs; 
            set
            {
                _errorLogs = value;
                OnPropertyChanged("ErrorLogs");
            }
        }

        object _lockCS = new object();
        /// <summary>
        /// The label text carries the entry count and is rewritten by AddLog after each addition.
        /// </summary>
        string _allLogText = "All log(0)";
        [JsonIgnore]
        public string AllLogText
        {
            get => _allLogText; 
            set
            {
                _allLogText = value;
                OnPropertyChanged("AllLogText");
            }
        }

        string _errorLogText = "Error log(0)";

        [JsonIgnore]
        public string ErrorLogText
        {
            get => _errorLogText; 
            set
            {
                _errorLogText = value;
                OnPropertyChanged("ErrorLogText");
            }
        }

        /// <summary>
        /// A null log is ignored. All other work is queued with BeginInvoke, so the caller does not
        /// wait and the collections change on the dispatcher thread. Above 600 entries the oldest
        /// 200 are dropped before adding: 601 becomes 401, then 402. Error entries also go to
        /// ErrorLogs, which drops its oldest 500 above 3000 entries: 3001 becomes 2501, then 2502.
        /// </summary>
        public void AddLog(LogItem log)
        {
            if (log == null) return;
            
            Util.Util.DispatcherBeginInvoke(() =>
            {
                if(Logs.Count > 600)
                {
                    for(int i = 0; i <200; i++)
                    {
                        Logs.RemoveAt(0);
                    }
                }
                Logs.Add(log);

                if(log.LogType == LogTypeEnum.Error)
                { 
                    if (ErrorLogs.Count > 3000)
                    {
                        for (int i = 0; i < 500; i++)
                        {
                            ErrorLogs.RemoveAt(0);
                        }
                    }
                    ErrorLogs.Add(log);
                    ErrorLogText = "Error log(" + ErrorLogs.Count + ")";
                }
                AllLogText = "All log(" + Logs.Count + ")";
                
            });
        }

        #endregion
        #region Command
        /// <summary>
        /// The reset window needs a starting order value. If none is stored and none can be
        /// computed, an error message is shown and the window does not open.
        /// </summary>
        private void HandleResetQuery()
        {
            if(LastOrderValue == null)
            {
                LastOrderValue = InsertAndUpdateInfo.GetStartOrderValue();
                if (LastOrderValue == null)
                {
                    System.Windows.Forms.MessageBox.Show("Set default order value error");
                    return;
                }
            }

            ResetQueryWindow wd = new ResetQueryWindow(this);
            wd.ShowDialog();

        }

        /// <summary>
        /// The wizard edits a deep clone, so closing it without finishing leaves this instance
        /// untouched. IsUpdateMode on the clone makes Finish save over the stored entry instead of
        /// adding one. The server name and connection string are copied explicitly from this
        /// instance onto the clone.
        /// </summary>
        private void HandleSettingQuery()
        {
            QueryViewModel wizardSetting = Util.Util.DeepClone(this);
            wizardSetting.IsUpdateMode = true;
            wizardSetting.SQLConnectionInfo.ServerName = SQLConnectionInfo.ServerName;
            wizardSetting.MongoDBConnectionInfo.ConnectionString = MongoDBConnectionInfo.ConnectionString;
            wizardSetting.SQLConnectionInfo.ClearEmptyCustomApiHeader();


            CreateQueryWizardUserControl createQueryWizardUserControl = new CreateQueryWizardUserControl(wizardSetting);
            DialogWindow win = new DialogWindow(createQueryWizardUserControl, "Setting query " + Query.DisplayName);
            win.ShowCustomDialog();

            // Called after the modal dialog returns, whether or not the wizard finished.
            createQueryWizardUserControl.Destroy();
        }


        private void HandleShowErrorLog()
        {
            QueryErrorLogWindow wd = new QueryErrorLogWindow(this);
            wd.ShowDialog();
        }

        private void HandleClearLog()
        {
            // Clears only the general log. ErrorLogs and its label are left as they are.
            Logs.Clear();
            AllLogText = "All Log(0)";
        }

        private void HandleShowSubQuery(QueryViewModel subQuery)
        {
            SubQueryInfoWindow wd = new SubQueryInfoWindow(subQuery);
            wd.ShowDialog();
        }

        #endregion

        #region Event

        /// <summary>
        /// The isError argument is not read. Each handler re-reads IsValidInfomation from its part
        /// model, so the flag reflects the whole model, not only the field that changed.
        /// </summary>
        private void ErrorValueChangedStep1(bool isError)
        {
            CanNextStep1 = Query.IsValidInfomation;
        }

        private void ErrorValueChangedStep2(bool isError)
        {

            // Data queries end the wizard at the source step, so only the finish flag can be true.
            // Other types continue to the next step. The two flags are never true at the same
            // time.
            if (this.Query.QueryType == QueryTypeEnum.Data)
            {
                CanFinishStep2 = this.SQLConnectionInfo != null && this.SQLConnectionInfo.IsValidInfomation;
                CanNextStep2 = false;
            }
            else
            {
                CanNextStep2 = this.SQLConnectionInfo != null && this.SQLConnectionInfo.IsValidInfomation;
                CanFinishStep2 = false;
            }
        }

        private void ErrorValueChangedStep3(bool isError)
        {
            CanNextStep3 = this.MongoDBConnectionInfo != null && this.MongoDBConnectionInfo.IsValidInfomation;
        }

        private void ErrorValueChangedStep4(bool isError)
        {
            CanNextStep4 = MappingInfo.IsValidInfomation;
            
        }

        private void ErrorValueChangedStep5(bool isError)
        {
            CanFinish = (InsertAndUpdateInfo != null && InsertAndUpdateInfo.IsValidInfomation);
        }
        
        #endregion

        /// <summary>
        /// The dialog works on a clone of the script. A non-null result is copied into the query
        /// and saved at once, and a null result leaves the query and settings unchanged.
        /// </summary>
        private void HandleExecuteScript()
        {
            ExecuteMongoScriptUserControl executeScriptWindow = new ExecuteMongoScriptUserControl(Query.ExecuteScript.Clone(), this);
            executeScriptWindow.ShowCustomDialog();


            if (executeScriptWindow.ExecuteScript != null)
            {
                Query.ExecuteScript.CopyFrom(executeScriptWindow.ExecuteScript);
                AppSetting.Instance.SaveSetting(this);
            }
        }

        /// <summary>
        /// Same pattern as HandleExecuteScript. The query is changed and saved only when the dialog
        /// leaves a non-null DataIntegrity.
        /// </summary>
        private void HandleDataIntegrity()
        {
            DataIntegrityUserControl dataIntegrity = new DataIntegrityUserControl(this);
            dataIntegrity.ShowCustomDialog();


            if (dataIntegrity.DataIntegrity != null)
            {
                Query.DataIntegrity.CopyFrom(dataIntegrity.DataIntegrity);
                AppSetting.Instance.SaveSetting(this);
            }
        }

        private void HandleShowSyncedFiles()
        {
            SyncedFilesWindow syncedFilesWindow = new SyncedFilesWindow(SQLConnectionInfo.FilesSynced);
           
            syncedFilesWindow.ShowDialog();

            //if item total changed
            if (SQLConnectionInfo.FilesSynced != null && syncedFilesWindow.ViewModel.SyncedFiles.Count != SQLConnectionInfo.FilesSynced.Count)
            {
                SQLConnectionInfo.FilesSynced.Clear();
                foreach (var item in syncedFilesWindow.ViewModel.SyncedFiles)
                {
                    SQLConnectionInfo.FilesSynced.Add(item.FilePath);
                }

                AppSetting.Instance.SaveSetting(this);
            }
        }

        /// <summary>
        /// Repoints every checked, non-custom column whose enabled converter has SubQueryId equal
        /// to oldId. Unlike GetAllSubQuery, it does not check the converter type.
        /// </summary>
        private void UpdateOldIdByNewId(Guid oldId, Guid newId, List<QueryViewModel> queryList)
        {
            foreach(var query in queryList)
            {
                if(query.MappingInfo != null && query.MappingInfo.MappingColumnInfos != null)
                {
                    foreach(var column in query.MappingInfo.MappingColumnInfos)
                    {
                        if(column.IsChecked 
                            && !column.IsCustomColumn
                            && column.EnableConverter
                            && column.ConverterFunction != null
                            && column.ConverterFunction.SubQueryId == oldId)
                        {
                            column.ConverterFunction.SubQueryId = newId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first copy of every sub-query reachable from query's columns. subQueryExists maps
        /// an original Id to its copy's Id, so a sub-query referenced twice is copied once. For
        /// example, two columns naming A: the first clones A as A' and records A→A', the second
        /// finds A in the map and points at A'. The mapping is added before the recursive call, so
        /// a loop such as A→B→A resolves to A' instead of recursing forever.
        /// </summary>
        private void GetAllSubQuery(QueryViewModel query, List<QueryViewModel> subQueries, Dictionary<Guid, Guid> subQueryExists)
        {
            foreach (var column in query.MappingInfo.MappingColumnInfos)
            {
                if (column.IsChecked
                    && !column.IsCustomColumn
                    && column.EnableConverter
                    && column.ConverterFunction != null
                    && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery
                    )
                {
                    if (subQueryExists.ContainsKey(column.ConverterFunction.SubQueryId))
                    {
                        column.ConverterFunction.SubQueryId = subQueryExists[column.ConverterFunction.SubQueryId];
                    }
                    else
                    {
                        // A referenced Id with no stored query is left as it is, and nothing is
                        // copied for it.
                        var subQuery = Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                        if (subQuery != null)
                        {
                            // Each copy gets a new Id, a name ending in " (Copy)", the current
                            // server name and connection string stored in its Bk fields, and
                            // cleared synced files, order value and next run time. The column
                            // being walked is then pointed at the copy.
                            subQuery = Util.Util.DeepClone(subQuery);
                            var oldId = subQuery.Query.Id;
                            subQuery.Query.Id = Guid.NewGuid();
                            subQuery.SQLConnectionInfo.BkServerName = subQuery.SQLConnectionInfo.ServerName;
                            subQuery.MongoDBConnectionInfo.BkConnectionString = subQuery.MongoDBConnectionInfo.ConnectionString;
                            subQuery.SQLConnectionInfo.FilesSynced = null;
                            subQuery.LastOrderValue = null;
                            subQuery.Query.Schedule.NextProcessTime = null;
                            subQuery.Query.Name = subQuery.Query.Name + " (Copy)";
                            column.ConverterFunction.SubQueryId = subQuery.Query.Id;
                            subQueryExists.Add(oldId, subQuery.Query.Id);
                            subQueries.Add(subQuery);
                            GetAllSubQuery(subQuery, subQueries, subQueryExists);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A blank or whitespace name from the dialog means nothing is duplicated. The copy is a
        /// deep clone with a new Id and a trimmed name, and it has no synced files, order value or
        /// next run time.
        /// </summary>
        private void HandleDuplicateQuery()
        {
            var isMainQuery = Query.QueryType == QueryTypeEnum.Main;
            var rs = new DuplicateQueryWindow(Query.Name, isMainQuery);
            rs.ShowDialog();
            if (!string.IsNullOrWhiteSpace(rs.NewQueryName))
            {
                var newQuery = Util.Util.DeepClone(this);
                var oldId = newQuery.Query.Id;
                newQuery.Query.Id = Guid.NewGuid();
                newQuery.SQLConnectionInfo.BkServerName = newQuery.SQLConnectionInfo.ServerName;
                newQuery.MongoDBConnectionInfo.BkConnectionString = newQuery.MongoDBConnectionInfo.ConnectionString;
                newQuery.SQLConnectionInfo.FilesSynced = null;
                newQuery.LastOrderValue = null; 
                newQuery.Query.Schedule.NextProcessTime = null;
                newQuery.Query.Name = rs.NewQueryName.Trim();

                // Copying sub-queries is honoured only for main queries. The main copy is appended
                // after its sub-query copies before they are all added in one call, and Added is
                // raised for each one with the copy as sender.
                if (isMainQuery && rs.CopyAllSubQuery)
                {
                    var queryList = new List<QueryViewModel>();
                    var subQueryExists = new Dictionary<Guid, Guid>();
                    GetAllSubQuery(newQuery, queryList, subQueryExists);
                    queryList.Add(newQuery);
                    AppSetting.Instance.AddNewQueries(queryList);

                    foreach (var item in queryList)
                    {
                        Added?.Invoke(item, item);
                    }
                }
                else
                {
                    AppSetting.Instance.AddNewQuery(newQuery);
                    Added?.Invoke(newQuery, newQuery);
                }

                
            }
        }

        #region OnKeyDown
        public void OnKeyDown(Key key, bool isPressCtrl)
        {
            // Ctrl+F opens the filter only on the SQL or MongoDB connection page. Other keys and
            // pages are ignored.
            if(isPressCtrl && key == Key.F)
            {
                if(CurrentPage == "SQLServer")
                {
                    SQLConnectionInfo.IsVisibleFilter = true;
                }
                else if(CurrentPage == "MongoDb")
                {
                    MongoDBConnectionInfo.IsVisibleFilter = true;
                }
            }
        }
        #endregion OnKeyDown
    }
}
