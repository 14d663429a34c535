using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The MongoDB shell script of a query. It is run against the query's database both before
    /// and after each sync (and each sub-query run); its output and errors go to the query log.
    /// </summary>
    public class ExecuteScriptModel : BindableBase
    {
        private string _script;

        public string Script
        {
            get => _script;
            set
            {
                _script = value;
                OnPropertyChanged("Script");
            }
        }

        public ExecuteScriptModel Clone()
        {
            return new ExecuteScriptModel() { Script = this.Script };
        }

        public void CopyFrom(ExecuteScriptModel src)
        {
            this.Script = src.Script;
        }

        public void ExecuteBefore(QueryViewModel query)
        {
            Execute(query, "before");
        }

        public void ExecuteAfter(QueryViewModel query)
        {
            Execute(query, "after");
        }

        /// <summary>
        /// An empty script does nothing. ExecScript runs synchronously, so the sync waits for the
        /// script to finish.
        /// </summary>
        private void Execute(QueryViewModel query, string when)
        {
            if (string.IsNullOrWhiteSpace(Script))
            {
                return;
            }
            query.AddLog(LogItem.Info("Execute mongodb script " + when + " sync"));
            MongoDbHelper.ExecScript(Script.Trim(), query,
                (msg) => query.AddLog(LogItem.Normal(msg)),
                (msg) => query.AddLog(LogItem.Error(msg)));
        }
    }
}
