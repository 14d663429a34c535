/*
 * Syncs one configured query's rows from SQL Server, or from a folder of files, into a MongoDB
 * collection, either on a schedule or on demand. AutoRun starts a background thread running Proc,
 * which loops. Each time the schedule matches, Proc calls Run, saves the query and refreshes the
 * next time, while Sleep waits between checks. Run reads rows through GetDataNotYetSync, passes
 * each through ExecuteRowBefore and SaveToMongo, counts the outcomes, records finished files for a
 * folder sync, and then runs the data integrity step and the after-script. RunSubQuery builds and
 * saves sub rows from a parent service's current row, and caches its last successful result so it
 * can skip identical saves.
 */
using Xceed.Wpf.Toolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using SQLServer2MongoDb.ViewModels;
using System.Threading;
using SQLServer2MongoDb.Util;
using Newtonsoft.Json;
using System.IO;
using System.Data.SqlClient;
using SQLServer2MongoDb.Database;
using MongoDB.Bson;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        #region Fields

        /// <summary>
        /// Holds the configuration, schedule, log and status methods that every member here reads
        /// and writes through.
        /// </summary>
        QueryViewModel _query;
        /// <summary>
        /// Field names that Init finds as {Name} placeholders in the InsertedLog template, taken
        /// only from checked mapping columns.
        /// </summary>
        List<string> _logInsertedFields = new List<string>();
        List<string> _logUpdatedFields = new List<string>();
        /// <summary>
        /// Guards _isStartRunThread, _isRunning and _isSyncing, which the scheduler thread, Run and
        /// StopAutoRun all read or write.
        /// </summary>
        object _lockCS = new object();

        /// <summary>
        /// RunSubQuery reads this from the parent service and hands it to RowInfo.Create.
        /// </summary>
        Guid _oneToManySubQueryId = Guid.Empty;
        /// <summary>
        /// Replaced with a new Guid at the start of each Run.
        /// </summary>
        Guid _runSessionId = Guid.Empty;
        /// <summary>
        /// True while Run is working. The row loop and the folder loop stop when it turns false,
        /// and Sleep waits in one-second steps while it is true.
        /// </summary>
        bool _isRunning = false;
        /// <summary>
        /// Guard against running the same query twice at once. Run sets it under the lock and
        /// clears it in its finally block.
        /// </summary>
        bool _isSyncing = false;

        /// <summary>
        /// is add, update 1-n sub query row
        /// </summary>
        RowInfo _parentSQLData = null;

        /// <summary>
        /// The background thread that runs Proc. AutoRun(true) aborts it and replaces it.
        /// </summary>
        Thread _runThread = null;
        /// <summary>
        /// Tells the Proc loop to keep going. StopAutoRun clears it, and so does Proc when its loop
        /// ends.
        /// </summary>
        bool _isStartRunThread = false;

        /// <summary>
        /// Sub rows from the last RunSubQuery call in which every save reached Insert or Update.
        /// The next call compares its rows against these.
        /// </summary>
        List<RowInfo> _lastRunSubQueryData = null;
        /// <summary>
        /// The SubQueryMongoData produced by that same call. It is handed back unchanged, apart
        /// from the status, when the rows match.
        /// </summary>
        object _lastRunSubQueryDyData = null;
        /// <summary>
        /// Set by RunSubQuery from its argument.
        /// </summary>
        SortedSet<string> selectColumnNames;

        /// <summary>
        /// SessionId, is GUID of each column configuration info.
        /// Used to clear sub data after a parent's sync is done
        /// </summary>
        Dictionary<string, Guid> _columnSessionIdDict = new Dictionary<string, Guid>();

        Dictionary<string, List<RowInfo>> _columnSQLDataDict = new Dictionary<string, List<RowInfo>>();

        /// <summary>
        /// Path of the file that the current folder-sync pass is reading. After Run adds it to
        /// FilesSynced it is set back to null, so the same file is never recorded twice.
        /// </summary>
        string _syncingFilePath = null;
        string[] _syncingFiles = null;
        List<string> _syncedFiles = null;

        #endregion

        /// <summary>
        /// Keeps the query and builds the log field lists at once, so they exist before any run.
        /// </summary>
        public QueryServiceInfomation(QueryViewModel query)
        {
            _query = query;
            Init();
        }

        /// <summary>
        /// Rebuilds both lists. For example, if InsertedLog is "Added {Code}" and the column Code
        /// is checked, _logInsertedFields becomes ["Code"]. An unchecked column is skipped even
        /// when its placeholder is present. Each list is cleared first, so calling Init again does
        /// not add entries twice.
        /// </summary>
        public void Init()
        {
            _logInsertedFields.Clear();
            foreach (var item in _query.MappingInfo.MappingColumnInfos)
            {
                if (item.IsChecked)
                {
                    if (_query.InsertAndUpdateInfo.InsertedLog.Contains("{" + item.SelectedFieldItemText + "}"))
                    {
                        _logInsertedFields.Add(item.SelectedFieldItemText);
                    }
                }
            }
            _logUpdatedFields.Clear();
            foreach (var item in _query.MappingInfo.MappingColumnInfos)
            {
                if (item.IsChecked)
                {
                    if (_query.InsertAndUpdateInfo.UpdatedLog.Contains("{" + item.SelectedFieldItemText + "}"))
                    {
                        _logUpdatedFields.Add(item.SelectedFieldItemText);
                    }
                }
            }
        }

        /// <summary>
        /// Only clears the flag. Proc's Sleep sees the change within about 500 ms and ends the
        /// loop. A Run already in progress is not interrupted.
        /// </summary>
        public void StopAutoRun()
        {
            lock (_lockCS)
            {
                _isStartRunThread = false;
            }
        }

        #region Run Query

        /// <summary>
        /// Does nothing unless this is a Main query with its schedule enabled. With update false, a
        /// loop that is already started is left alone. With update true, any live thread is aborted
        /// and a new one is started. Either way, a new thread starts when none is flagged as
        /// started.
        /// </summary>
        public void AutoRun(bool update)
        {
            if (_query.Query.QueryType != QueryTypeEnum.Main || !_query.Query.Schedule.Enable)
            {
                return;
            }
            if (!update && _isStartRunThread)
            {
                return;
            }
            else if (_isStartRunThread && _runThread != null && _runThread.IsAlive)
            {
                _runThread.Abort();
            }
            lock (_lockCS)
            {
                _isStartRunThread = true;
            }
            _runThread = new Thread(new ThreadStart(Proc));
            // A background thread does not keep the process alive when the application exits.
            _runThread.IsBackground = true;
            _runThread.Start();
        }

        /// <summary>
        /// Each pass runs the query if the schedule matches, or else only refreshes the displayed
        /// next time. Sleep then decides whether another pass follows.
        /// </summary>
        void Proc()
        {
            _query.UpdateQueryStatusText(QueryStatus.IsWaiting);
            do
            {
                // Kept so the outer catch can put the schedule back if the setup around the run
                // fails.
                var oldProcessTime = _query.Query.Schedule.NextProcessTime;
                if (_query.Query.Schedule.IsMatch())
                {
                    try
                    {
                        _query.SetIsSyncing(true);
                        // The next time is moved forward before the run. Sleep compares now
                        // against NextProcessTime, so without this step the slot that just ran
                        // would count as due again at once.
                        _query.Query.Schedule.CalcNextProcessTime(DateTime.Now);
                        _query.UpdateQueryStatusText("Check sync data...", false);
                        try
                        {
                            // A failure inside Run, including the "Query is running" exception
                            // when another run is active, is caught by the inner catch. The
                            // schedule stays moved forward, so that slot is skipped rather than
                            // retried.
                            Run(false);
                            AppSetting.Instance.SaveQueryAfterRun(_query);
                            _query.UpdateNextProcessTime();
                        }
                        catch
                        {
                            _query.UpdateNextProcessTime();
                        }
                        finally
                        {
                            _query.SetIsSyncing(false);
                        }
                    }
                    catch
                    {
                        // Reached only when a step outside the inner try throws, such as
                        // SetIsSyncing, CalcNextProcessTime or the status update.
                        _query.Query.Schedule.SetNextRunTime(oldProcessTime);
                    }
                }
                else
                {
                    _query.UpdateNextProcessTime(); // Update if setup changed
                }
            } while (Sleep());
            // Clearing the flag lets a later AutoRun(false) start a new thread.
            lock (_lockCS)
            {
                _isStartRunThread = false;
            }
            _query.UpdateQueryStatusText(string.Empty, false);
        }

        /// <summary>
        /// Returns true when the next scheduled time arrives and the loop is still wanted. It
        /// returns false when the application is closing or StopAutoRun was called. While Run is
        /// active it only waits, one second at a time, and does not check for closing. The
        /// checkSchedule flag flips on each 500 ms step, so the schedule is checked about once a
        /// second. dotCount passes 1, 2, 3, 0, 1, ... to the status text.
        /// </summary>
        bool Sleep()
        {
            bool checkSchedule = true;
            int dotCount = 1;
            while (true)
            {
                if (_isRunning)
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    if (Base.Global.IsAppClosing)
                    {
                        return false;
                    }
                    if (checkSchedule)
                    {
                        var now = DateTime.Now;
                        if (now >= _query.Query.Schedule.NextProcessTime)
                        {
                            // If the loop was stopped while the time was reached, this ends the
                            // loop instead of running once more.
                            return _isStartRunThread;
                        }
                        else
                        {
                            checkSchedule = false;
                        }
                    }
                    else
                    {
                        checkSchedule = true;
                    }
                    Thread.Sleep(500);
                    if (!_isStartRunThread)
                    {
                        return false;
                    }
                    _query.UpdateQueryStatusText(dotCount++);
                    if (dotCount == 4)
                    {
                        dotCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// isRunByUser adds progress log lines, saves the last order key at the end and records an
        /// empty folder file. isRunByApi only adds a log line. Whatever happens, the finally block
        /// clears the flags, closes the MongoDB connection and resets the sub-query state.
        /// </summary>
        public void Run(bool isRunByUser, bool isRunByApi = false)
        {
            lock (_lockCS)
            {
                if (_isSyncing)
                {
                    // Prevents two runs on the same query at once. The check and the flag share
                    // the lock, so of two callers arriving together only one passes.
                    throw new Exception("Query is running");
                }
                _isSyncing = true;
            }
            MongoDb mongodb = null;
            List<Dictionary<string, object>> syncedData = null;
            List<string> columnNames = null;
            try
            {
                lock (_lockCS)
                {
                    // _isRunning is what the loops below and Sleep watch. Stopping a sync in
                    // progress means clearing it.
                    _isRunning = true;
                    _isSyncing = true;
                }
                if (isRunByApi)
                {
                    _query.AddLog(LogItem.Normal("Run query by api"));
                }
                if (isRunByUser)
                {
                    _query.AddLog(LogItem.Normal("Get data not yet sync"));
                }
                _runSessionId = Guid.NewGuid();
                // Cleared so that no file left over from an earlier run can be recorded as synced
                // by this one.
                _syncingFilePath = null;
                _syncingFiles = null;

                Thread.Sleep(1000);
                // Paired with SetSyncingAllSubQuery(false) in the finally block, so the flag is
                // cleared even when the run fails.
                SetSyncingAllSubQuery(true);

                _query.UpdateQueryStatusText("Check sync...", false);

                // Runs before any data is read. ExecuteAfter runs only if the whole sync finishes
                // without throwing.
                _query.Query.ExecuteScript.ExecuteBefore(_query);

                // Used for data integrity
                syncedData = null;
                columnNames = null;

                // A SQL query runs a single pass and breaks at the bottom of the loop. A folder
                // sync repeats, one file per pass, until GetDataNotYetSync returns null, there
                // are no insert or update columns, a file's rows are not synced (a Data query or
                // no key column), or the query is stopped.
                while (true)
                {
                    var syncData = GetDataNotYetSync();
                    if (syncData != null && syncData.Count > 0)
                    {
                        var syncDataCount = syncData.Count;
                        // Rows are saved only for queries that are not Data queries and that have
                        // at least one key column.
                        if (_query.Query.QueryType != QueryTypeEnum.Data && _query.InsertAndUpdateInfo.KeyColumnSelecteds.Count > 0)
                        {
                            _query.UpdateQueryStatusText($"Start syncing 1/{syncData.Count} rows", true);
                            _query.AddLog(LogItem.Info("Start syncing {0} rows", syncData.Count));
                            // A folder sync keeps the connection of its first pass; finally closes it.
                            if (mongodb == null)
                            {
                                mongodb = MongoDbHelper.ConnectMongoDb(_query.MongoDBConnectionInfo);
                            }
                            // Kept in a field so that sub-query services can take it from their
                            // parent in RunSubQuery.
                            _mongoDbCollection = mongodb.GetCollection<BsonDocument>(_query.MongoDBConnectionInfo.CollectionName);
                            var mongoDbCollection = _mongoDbCollection;

                            // With no order column, every run reads the full data set. Data
                            // integrity applies only in that case. It is also turned off when
                            // LimitedData is above 0, for example 500, or when this is a folder
                            // sync.
                            bool isRequiredInsertSyncedData = _query.InsertAndUpdateInfo.IsNoneOrderColumn || _query.InsertAndUpdateInfo.OrderColumnSelected == null;
                            bool isDataIntegrity = _query.Query.DataIntegrity.Enable;

                            if (isDataIntegrity)
                            {
                                if (_query.SQLConnectionInfo.LimitedData != null)
                                {
                                    if (_query.SQLConnectionInfo.LimitedData.Value > 0)
                                    {
                                        isDataIntegrity = false;
                                    }
                                }
                            }
                            if (isDataIntegrity && !isRequiredInsertSyncedData)
                            {
                                isDataIntegrity = false;
                            }
                            if (isDataIntegrity && _query.SQLConnectionInfo.IsFolderSync)
                            {
                                // Ignore DataIntegrity (for now)
                                isDataIntegrity = false;
                            }

                            if (isDataIntegrity)
                            {
                                // Maps each key column to the SQL column name of its checked
                                // mapping. A key column with no checked mapping is left out of the
                                // integrity data.
                                columnNames = new List<string>();
                                foreach (var keyCl in _query.InsertAndUpdateInfo.KeyColumnSelecteds)
                                {
                                    var mapperInfo = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == keyCl.Text);
                                    if (mapperInfo != null)
                                    {
                                        columnNames.Add(mapperInfo.SQLColumnName);
                                    }
                                }
                                syncedData = new List<Dictionary<string, object>>();
                            }

                            // i is the 1-based position shown in "Syncing i/N". The other counters
                            // feed the summary log below.
                            int i = 1;
                            int successI = 0;
                            int errorI = 0;
                            int syncSuccessI = 0;
                            int syncErrorI = 0;
                            int unknownI = 0;
                            // Rows are taken from the front and removed once handled. If syncData
                            // is empty afterwards, every row was processed, and the folder code
                            // below relies on that. A stop breaks out and leaves rows behind.
                            while (syncData.Count > 0)
                            {
                                if (!_isRunning)
                                {
                                    break;
                                }

                                var rowInfo = syncData[0];
                                if (isDataIntegrity)
                                {
                                    // Key values are recorded before ExecuteRowBefore, so rows
                                    // that later fail or are skipped still appear in syncedData. A
                                    // key column named twice is stored once.
                                    var row = new Dictionary<string, object>();
                                    foreach (var colName in columnNames)
                                    {
                                        if (!row.ContainsKey(colName))
                                        {
                                            row.Add(colName, rowInfo.GetSQLColumnValueOrDefault(colName));
                                        }
                                    }
                                    syncedData.Add(row);
                                }

                                try
                                {
                                    // A failure here marks the row as an error, counts it as
                                    // unknown and moves on without saving it.
                                    ExecuteRowBefore(rowInfo);
                                }
                                catch (Exception ex)
                                {
                                    rowInfo.IsError = true;
                                    rowInfo.ErrorMsg = ex.Message;
                                    _query.AddLog(LogItem.Error(ex));
                                    unknownI++;
                                    syncData.RemoveAt(0);
                                    rowInfo = null;
                                    continue;
                                }

                                // A row with neither insert nor update fields is dropped. It is
                                // not counted and does not advance i.
                                if (!rowInfo.HasInsertField && !rowInfo.HasUpdateField)
                                {
                                    syncData.RemoveAt(0);
                                    rowInfo = null;
                                    continue;
                                }

                                _query.UpdateQueryStatusText($"Syncing {i}/{syncDataCount} rows", false);

                                var createStatus = SaveToMongo(rowInfo, mongoDbCollection);

                                // An Insert result adds to successI only when the row has insert
                                // fields.
                                if (createStatus == SaveStatusEnum.Insert)
                                {
                                    if (rowInfo.HasInsertField)
                                    {
                                        successI++;
                                    }
                                }
                                else if (createStatus == SaveStatusEnum.Update)
                                {
                                    syncSuccessI++;
                                }
                                else if (createStatus == SaveStatusEnum.InsertError)
                                {
                                    errorI++;
                                }
                                else if (createStatus == SaveStatusEnum.UpdateError)
                                {
                                    syncErrorI++;
                                }
                                else
                                {
                                    unknownI++;
                                }
                                i++;
                                // i is increased before this check. The key is saved when i
                                // reaches a multiple of 100 right after a successful save. For
                                // example, after the 99th row i becomes 100 and the key is saved.
                                // If that row failed, nothing is saved until 200. This applies
                                // only when an order column is used.
                                if (createStatus == SaveStatusEnum.Insert || createStatus == SaveStatusEnum.Update)
                                {
                                    if (i % 100 == 0 && !_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                                    {
                                        AppSetting.Instance.SaveLastOrderKey(_query);
                                    }
                                }

                                syncData.RemoveAt(0);
                                rowInfo = null;
                            }
                            _query.UpdateQueryStatusText("Sync done", !_query.Query.DataIntegrity.Enable);
                            // At the end of a run, the last order key is saved only for runs
                            // started by the user. Scheduled runs get just the periodic saves
                            // above.
                            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                            {
                                if (_query.LastOrderValue != null)
                                {
                                    _query.AddLog(LogItem.Info("Save last order key = {0}", _query.LastOrderValue.ToString()));
                                    if (isRunByUser)
                                    {
                                        AppSetting.Instance.SaveLastOrderKey(_query);
                                    }
                                }
                            }

                            if (_query.SQLConnectionInfo.IsFolderSync)
                            {
                                // The file is recorded as synced and saved right away, so a later
                                // failure does not re-read it. A file cut short by Stop still has
                                // rows left and is read again next time.
                                if (_syncingFilePath != null && syncData.Count == 0)
                                {
                                    if (_query.SQLConnectionInfo.FilesSynced == null)
                                    {
                                        _query.SQLConnectionInfo.FilesSynced = new List<string>();
                                    }
                                    _query.SQLConnectionInfo.FilesSynced.Add(_syncingFilePath);
                                    AppSetting.Instance.SaveFilesSynced(_query);
                                    _syncingFilePath = null;
                                }
                            }

                            _query.AddLog(LogItem.NorTimeNormal(""));
                            _query.AddLog(LogItem.Normal("Sycn done:"));
                            _query.AddLog(LogItem.NorTimeNormal("Insert success: \t{0} rows", successI));
                            _query.AddLog(LogItem.NorTimeNormal("Update success: \t{0} rows", syncSuccessI));
                            _query.AddLog(LogItem.NorTimeError("Insert error: \t{0} rows", errorI));
                            _query.AddLog(LogItem.NorTimeError("Update error: \t{0} rows", syncErrorI));
                            _query.AddLog(LogItem.NorTimeError("Unknown error: \t{0} rows", unknownI));
                            _query.AddLog(LogItem.NorTimeNormal(""));
                            _query.AddLog(LogItem.Info("End syncing {0} rows", syncDataCount));
                            _query.AddLog(LogItem.Separator());
                        }
                        else
                        {
                            // Rows were found but not synced, either because this is a Data query
                            // or because there is no key column.
                            if (isRunByUser)
                            {
                                _query.AddLog(LogItem.Info("Found {0} rows", syncDataCount));
                            }
                            // Nothing is synced, so a folder sync's file is not recorded and the
                            // next pass would read the same file again.
                            break;
                        }
                    }
                    else
                    {
                        // Reached when nothing was returned. A folder sync with no insert or
                        // update columns stops here.
                        if (_query.SQLConnectionInfo.IsFolderSync)
                        {
                            if (!IsHasInsertAndUpdateColumn())
                            {
                                break;
                            }
                        }

                        if (isRunByUser)
                        {
                            _query.AddLog(LogItem.Info("Not data sync"));
                            if (_query.SQLConnectionInfo.IsFolderSync)
                            {
                                // A null result ends the folder loop. An empty result with a file
                                // pending makes a user run record that file as synced. A scheduled
                                // run does not record it here and goes on to the next pass.
                                if (syncData == null)
                                {
                                    break;
                                }
                                if (_syncingFilePath != null)
                                {
                                    if (_query.SQLConnectionInfo.FilesSynced == null)
                                    {
                                        _query.SQLConnectionInfo.FilesSynced = new List<string>();
                                    }
                                    _query.SQLConnectionInfo.FilesSynced.Add(_syncingFilePath);
                                    AppSetting.Instance.SaveFilesSynced(_query);
                                    _syncingFilePath = null;
                                }
                            }
                        }
                        else
                        {
                            if (_query.SQLConnectionInfo.IsFolderSync)
                            {
                                if (syncData == null)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    // A SQL query always makes a single pass. A folder sync repeats until a break
                    // above fires or the run is stopped.
                    if (!_query.SQLConnectionInfo.IsFolderSync || !_isRunning)
                    {
                        break;
                    }
                }
                // Gets the connection by reference, together with the key values collected above.
                // syncedData is null when integrity was off or no rows were synced.
                RunDataIntegrity(ref mongodb, syncedData);
                _query.Query.ExecuteScript.ExecuteAfter(_query);
            }
            catch (Exception ex)
            {
                _query.AddLog(LogItem.Error(ex));
                // Logged here and then rethrown, so Proc's inner catch, or the code that called
                // Run, sees the failure.
                throw ex;
            }
            finally
            {
                // Clearing the flags in finally lets the next Run pass the guard even after a
                // failure.
                lock (_lockCS)
                {
                    _isRunning = false;
                    _isSyncing = false;
                }
                if (mongodb != null)
                {
                    mongodb.Close();
                }
                ResetAllSubQueryData();
                SetSyncingAllSubQuery(false);
                RunQueryAfter();
            }
        }

        /// <summary>
        /// Public so that sub-query services can read the parent's collection in RunSubQuery.
        /// </summary>
        public MongoDbCollection<BsonDocument> _mongoDbCollection;

        /// <summary>
        /// Called from 1-MANY-*
        /// </summary>
        public void RunSubQuery(QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, Guid sessionId, SortedSet<string> _selectColumnNames)
        {
            // Builds rows from the parent service's current _parentSQLData, runs ExecuteRowBefore
            // on each, and stores the result in columnInfo.SubQueryMongoData for the parent. That
            // result is the saved MongoDB data, or the raw SQL row for a Data query. Errors are
            // logged and not rethrown.
            try
            {
                _query.AddLog(LogItem.Info("Start run sub query..."));

                // Starts with the parent's collection. A query that is not a Data query replaces
                // it below with its own.
                _mongoDbCollection = parentQuery._mongoDbCollection;
                _query.Query.ExecuteScript.ExecuteBefore(_query);

                selectColumnNames = _selectColumnNames;
                // Precondition: the parent must have its current row set before it calls this.
                if (parentQuery._parentSQLData == null)
                {
                    throw new Exception("RunSubQuery parent sql data is null");
                }
                var sqlData = parentQuery._parentSQLData;

                RowInfo rowInfo = null;

                // With the condition-filter converter visible, rows come from
                // GetSQLDataByConditionFilter. Otherwise RowInfo.Create builds them from the
                // parent's row.
                if (columnInfo.EnableConverter && columnInfo.ConverterFunction.IsVisibileConditionFilter)
                {
                    rowInfo = GetSQLDataByConditionFilter(parentQuery, columnInfo, sessionId, _selectColumnNames);
                }
                else
                {
                    rowInfo = RowInfo.Create(sqlData, _query, parentQuery._oneToManySubQueryId, _selectColumnNames);
                }

                // When sub rows exist, each gets its before-script. Otherwise only the single row
                // does.
                if (rowInfo.SubRowInfos != null && rowInfo.SubRowInfos.Count > 0)
                {
                    foreach (var s in rowInfo.SubRowInfos)
                    {
                        ExecuteRowBefore(s);
                    }
                }
                else
                {
                    ExecuteRowBefore(rowInfo);
                }

                // With several sub rows, every one is compared in order against the cache, so two
                // results that share only a first row do not count as equal.
                var subRowInfos = rowInfo.SubRowInfos != null && rowInfo.SubRowInfos.Count > 0 ? rowInfo.SubRowInfos : new List<RowInfo> { rowInfo };

                // Skips the save when the sub rows equal the last ones saved, and hands back
                // the cached result with its status set to Update. The cache is only stored when
                // every save in that run reached Insert or Update, so a failed row is always
                // retried.
                if (_query.Query.QueryType == QueryTypeEnum.Sub && _lastRunSubQueryData != null && _lastRunSubQueryDyData != null && subRowInfos.Count == _lastRunSubQueryData.Count && subRowInfos.Zip(_lastRunSubQueryData, (x, y) => x.EqualValues(y)).All(x => x))
                {
                    // A cached single-row result is a dictionary, and its status is set to Update.
                    // A cached list of sub rows is not a dictionary, so it is returned with the
                    // statuses it already had.
                    var obj = _lastRunSubQueryDyData as IDictionary<string, object>;
                    if (obj != null)
                    {
                        if (obj.ContainsKey("__saveStatus"))
                        {
                            obj["__saveStatus"] = SaveStatusEnum.Update;
                        }
                    }
                    columnInfo.SubQueryMongoData = _lastRunSubQueryDyData;
                    return;
                }

                // A Data query does not touch MongoDB and never updates the cache.
                if (_query.Query.QueryType != QueryTypeEnum.Data)
                {
                    // Each call opens its own connection and closes it after saving.
                    var mongoDb = MongoDbHelper.ConnectMongoDb(_query.MongoDBConnectionInfo);
                    _mongoDbCollection = mongoDb.GetCollection<BsonDocument>(_query.MongoDBConnectionInfo.CollectionName);
                    var mongoDbCollection = _mongoDbCollection;
                    var isSavedToMongoFailed = false;
                    if (rowInfo.SubRowInfos != null && rowInfo.SubRowInfos.Count > 0)
                    {
                        // Holds one dynamic result per sub row, each carrying its own save status.
                        columnInfo.SubQueryMongoData = new List<object>();
                        foreach (var s in rowInfo.SubRowInfos)
                        {
                            var saveStatus = SaveToMongo(s, mongoDbCollection);
                            if (saveStatus != SaveStatusEnum.Insert && saveStatus != SaveStatusEnum.Update)
                            {
                                isSavedToMongoFailed = true;
                            }
                            ((List<dynamic>)columnInfo.SubQueryMongoData).Add(s.GetDynamicMongoData(saveStatus));
                        }
                    }
                    else
                    {
                        var saveStatus = SaveToMongo(rowInfo, mongoDbCollection);
                        if (saveStatus != SaveStatusEnum.Insert && saveStatus != SaveStatusEnum.Update)
                        {
                            isSavedToMongoFailed = true;
                        }
                        columnInfo.SubQueryMongoData = rowInfo.GetDynamicMongoData(saveStatus);
                    }
                    // The cache is stored only when every save succeeded, so a failed row is saved
                    // again on the next call.
                    if (!isSavedToMongoFailed)
                    {
                        _lastRunSubQueryData = subRowInfos;
                        _lastRunSubQueryDyData = columnInfo.SubQueryMongoData;
                    }
                    mongoDb.Close();
                }
                else
                {
                    columnInfo.SubQueryMongoData = rowInfo.SQLServerRowData;
                }

                _query.Query.ExecuteScript.ExecuteAfter(_query);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the parent run goes on even when this
                // sub query fails.
                _query.AddLog(LogItem.Error(ex));
            }
            finally
            {
                // Clears _isRunning under the same lock that guards the other flags.
                lock (_lockCS)
                {
                    _isRunning = false;
                }
                _query.AddLog(LogItem.Info("End run sub query..."));
            }
        }

        #endregion
    }
}
