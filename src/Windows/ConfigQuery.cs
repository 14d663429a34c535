using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// A main query of a config: a row of the query grid in GetConfigWindow's second step and of
    /// ConfigQueryListWindow.
    /// </summary>
    public class ConfigQuery : BindableBase
    {
        private GetConfigWindow _owner;
        private string _queryName;
        private bool _isChecked = true;
        private bool _isErrorSource;
        private bool _isErrorDest;

        /// <summary>
        /// index is the 1-based position of the query in the config's query list. owner is the
        /// window whose finish button and repairs the row drives; null leaves the row for display
        /// only.
        /// </summary>
        public ConfigQuery(QueryViewModel query, int index, GetConfigWindow owner)
        {
            Query = query;
            Index = index;
            _owner = owner;
            _queryName = query.Query.Name;
            OnRepairSource = new MyICommand(HandleRepairSource);
            OnRepairDest = new MyICommand(HandleRepairDest);
        }

        public QueryViewModel Query { get; private set; }

        public int Index { get; private set; }

        public string QueryName
        {
            get => _queryName;
            set
            {
                _queryName = value;
                OnPropertyChanged("QueryName");
            }
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
                if (_owner != null)
                {
                    _owner.UpdateFinishButton();
                }
            }
        }

        public bool IsErrorSource
        {
            get => _isErrorSource;
            set
            {
                _isErrorSource = value;
                OnPropertyChanged("IsErrorSource");
            }
        }

        public bool IsErrorDest
        {
            get => _isErrorDest;
            set
            {
                _isErrorDest = value;
                OnPropertyChanged("IsErrorDest");
            }
        }

        public MyICommand OnRepairSource { get; set; }

        public MyICommand OnRepairDest { get; set; }

        /// <summary>
        /// Points every row with this source at the server of a query already on this machine.
        /// Only SQL Server and Oracle servers can be taken over (SQLConnectionModelUI.CopyServerInfo).
        /// </summary>
        private void HandleRepairSource()
        {
            int serverType = Query.SQLConnectionInfo.ServerType;
            string serverName = Query.SQLConnectionInfo.ServerName;
            string dbName = Query.SQLConnectionInfo.DatabaseName;
            QueryViewModel chosen = ChooseQuery(
                x => x.SQLConnectionInfo.ServerType == serverType && (serverType == (int)ServerTypeEnum.SQLServer || serverType == (int)ServerTypeEnum.Oracle),
                x => x.SQLConnectionInfo.ServerName + " / " + x.SQLConnectionInfo.DatabaseName);
            if (chosen != null)
            {
                _owner.UpdateSourceServerConfig(chosen, serverType, serverName, dbName);
            }
        }

        /// <summary>
        /// Points every row with this destination at the MongoDB connection of a query already on
        /// this machine.
        /// </summary>
        private void HandleRepairDest()
        {
            string connectionString = Query.MongoDBConnectionInfo.ConnectionString;
            string dbName = Query.MongoDBConnectionInfo.DatabaseName;
            string username = Query.MongoDBConnectionInfo.UserName;
            string password = Query.MongoDBConnectionInfo.PassWord;
            QueryViewModel chosen = ChooseQuery(
                x => true,
                x => x.MongoDBConnectionInfo.ConnectionString + " / " + x.MongoDBConnectionInfo.DatabaseName + " / " + x.MongoDBConnectionInfo.UserName);
            if (chosen != null)
            {
                _owner.UpdateDestServerConfig(chosen, connectionString, dbName, username, password);
            }
        }

        /// <summary>
        /// Lists each connection of the queries open on this machine once and returns the first
        /// query that uses the chosen one; null when there is none or the user cancels.
        /// </summary>
        private QueryViewModel ChooseQuery(Func<QueryViewModel, bool> filter, Func<QueryViewModel, string> label)
        {
            List<QueryViewModel> queries = Global.LayoutViewModel.QueryTabs.Where(filter).ToList();
            if (queries.Count == 0)
            {
                MessageBox.Show("No query on this machine has a connection that can be used here.");
                return null;
            }
            ChooseListWindow win = new ChooseListWindow(queries.Select(label).Distinct().ToList()) { Owner = _owner };
            win.ShowDialog();
            return win.SelectedItem == null ? null : queries.Find(x => label(x) == win.SelectedItem);
        }
    }
}
