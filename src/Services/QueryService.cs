/*
 * Keeps one QueryServiceInfomation per job Id in _queryDict and passes run, sub-run, reset, stop
 * and schedule requests to it. AutoRun, Run and RunSubQuery create the entry on first use.
 * StopAutoRun, Reset and StopAsync do nothing when no entry exists, and Update only reinitialises
 * an entry that is already there. _lockCS guards only the lookup and insert; the call on the entry
 * runs outside the lock. The constructor subscribes to the static Added and Deleted events of
 * QueryViewModel, so scheduled main jobs start when added and stop when deleted.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using Microsoft.VisualBasic.FileIO;
namespace SQLServer2MongoDb.Services
{
    public class QueryService
    {
        #region Singleton
        /// <summary>
        /// Set on the first read of Instance and reused after that.
        /// </summary>
        private static QueryService _instance;
        /// <summary>
        /// Keyed by Query.Id. No method here removes an entry, so a deleted job keeps its entry and
        /// only has its auto-run stopped.
        /// </summary>
        private Dictionary<Guid, QueryServiceInfomation> _queryDict = new Dictionary<Guid, QueryServiceInfomation>();
        private object _lockCS = new object();
        /// <summary>
        /// The events are static, so the handlers fire for every QueryViewModel added or deleted
        /// anywhere while this instance is subscribed.
        /// </summary>
        public QueryService()
        {
            QueryViewModel.Added += QueryViewModel_Added;
            QueryViewModel.Deleted += QueryViewModel_Deleted;
        }

        private void QueryViewModel_Added(object sender, QueryViewModel e)
        {
            // Runs on a new thread so the one-second wait does not block whoever raised Added.
            Thread t = new Thread(() => {
                Thread.Sleep(1000);
                // The job is looked up again by Id and the view model found in the layout is used,
                // not e. If nothing is found, nothing starts.
                var query = Global.LayoutViewModel.FindQueryById(e.Query.Id);
                // Only main jobs with scheduling turned on start by themselves; any other job
                // runs only when asked.
                if (query != null && query.Query.QueryType == QueryTypeEnum.Main && query.Query.Schedule.Enable)
                {
                    AutoRun(query, false);
                }
            });
            t.Start();
            
        }

        private void QueryViewModel_Deleted(object sender, QueryViewModel e)
        {
            StopAutoRun(e);
        }
        #endregion



        /// <summary>
        /// Only main jobs with scheduling on begin auto-running; update is false. For example, a
        /// Main job with Enable false is skipped until Update turns it on.
        /// </summary>
        public void Start(List<QueryViewModel> queries)
        {
            foreach (var query in queries)
            {
                if (query.Query.QueryType == QueryTypeEnum.Main && query.Query.Schedule.Enable)
                {
                    AutoRun(query, false);
                }
            }
        }

        /// <summary>
        /// Gets or creates the entry under the lock, then calls its AutoRun outside the lock.
        /// update is false from Start and from the Added handler, and isChangeSchedule from Update.
        /// </summary>
        private void AutoRun(QueryViewModel query, bool update)
        {
            QueryServiceInfomation queryInfo = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    _queryDict.Add(query.Query.Id, new QueryServiceInfomation(query));
                }
                queryInfo = _queryDict[query.Query.Id];
            }
            if (queryInfo != null)
            {
                queryInfo.AutoRun(update);
            }
        }

        /// <summary>
        /// With no entry the job was never started here, so there is nothing to stop.
        /// </summary>
        private void StopAutoRun(QueryViewModel query)
        {
            QueryServiceInfomation queryInfo = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    return;
                }
                queryInfo = _queryDict[query.Query.Id];
            }
            if (queryInfo != null)
            {
                queryInfo.StopAutoRun();
            }
        }
        
        /// <summary>
        /// Synchronous: it runs on the caller's thread and creates the entry if it is missing. The
        /// two flags are passed on unchanged.
        /// </summary>
        public void Run(QueryViewModel query, bool isRunByUser, bool isRunByApi)
        {
            QueryServiceInfomation queryInfo = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    _queryDict.Add(query.Query.Id, new QueryServiceInfomation(query));
                }
                queryInfo = _queryDict[query.Query.Id];
            }
            if (queryInfo != null)
            {
                queryInfo.Run(isRunByUser, isRunByApi);
            }


        }

        /// <summary>
        /// Wraps Run in a task from Task.Factory.StartNew. Any exception is caught and dropped, so
        /// the returned task finishes normally even when the run fails.
        /// </summary>
        public Task RunAsync(QueryViewModel query, bool isRunByUser, bool isRunByApi)
        {
            return Task.Factory.StartNew(() => {
                try
                {
                    Run(query, isRunByUser, isRunByApi);
                }
                catch
                {

                }
            });
        }
        /// <summary>
        /// The entry is keyed by the sub job's own Id. The parent's entry, the column mapping, the
        /// session Id and the selected column names are handed to it.
        /// </summary>
        public void RunSubQuery(QueryViewModel query, QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, Guid sessionId, SortedSet<string> selectColumnNames)
        {
            QueryServiceInfomation queryInfo = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    _queryDict.Add(query.Query.Id, new QueryServiceInfomation(query));
                }
                queryInfo = _queryDict[query.Query.Id];
            }
            if (queryInfo != null)
            {
                queryInfo.RunSubQuery(parentQuery, columnInfo, sessionId, selectColumnNames);
            }


        }

        public void Reset(QueryViewModel query)
        {
            QueryServiceInfomation queryInfo = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    return;
                }
                queryInfo = _queryDict[query.Query.Id];
            }
            if (queryInfo != null)
            {
                queryInfo.Reset();
            }
        }

        /// <summary>
        /// An existing entry is reinitialised and the job's cached converter is cleared through
        /// CSharpScriptEngine before the schedule is applied.
        /// </summary>
        public void Update(QueryViewModel query, bool isChangeSchedule)
        {
            QueryServiceInfomation queryInfo = null;

            lock (_lockCS)
            {
                if (_queryDict.ContainsKey(query.Query.Id))
                {
                    queryInfo = _queryDict[query.Query.Id];
                }
            }
            if (queryInfo != null)
            {
                queryInfo.Init();
                CSharpScriptEngine.ClearQueryConverter(query);
            }
            // Turning the schedule on or off here starts or stops automatic runs; jobs that are
            // not main are left alone.
            if (query.Query.QueryType == QueryTypeEnum.Main && query.Query.Schedule.Enable)
            {
                AutoRun(query, isChangeSchedule);
            }
            else if (query.Query.QueryType == QueryTypeEnum.Main && !query.Query.Schedule.Enable)
            {
                this.StopAutoRun(query);
            }
        }

        /// <summary>
        /// Returns a completed task when the job has no entry; otherwise it returns the entry's own
        /// Stop task.
        /// </summary>
        public Task StopAsync(QueryViewModel query)
        {
            QueryServiceInfomation queryInfo = null;
            
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    return Task.CompletedTask;
                }
                queryInfo = _queryDict[query.Query.Id];
            }
            if (queryInfo != null)
            {
                return queryInfo.Stop();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks the IsSyncing flags of the layout's tabs, not _queryDict, so a job that is
        /// running but has no open tab is not counted.
        /// </summary>
        public bool IsHasQueryRunning()
        {
            foreach(var item in Global.LayoutViewModel.QueryTabs)
            {
                if(item.IsSyncing)
                {
                    return true;
                }
            }

            return false;
        }

        public static QueryService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new QueryService();
                }
                return _instance;
            }
        }
    }
}
