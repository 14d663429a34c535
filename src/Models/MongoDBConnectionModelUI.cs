using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using MongoDB.Driver;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The destination database and collection of a query (MongoDB page of the query wizard). The
    /// collection list is read from the server by the test-connect command; the last entry of the
    /// list takes the name of a collection that does not exist yet.
    /// </summary>
    public class MongoDBConnectionModelUI : ValidateBindableBase
    {
        public MongoDBConnectionModelUI(Action<bool> OnErrorValueChanged)
        {
            _onErrorValueChanged = OnErrorValueChanged;
            CollectionList = new ObservableCollection<CustomTreeViewNode>();
            OnTestConnect = new MyICommand(HandleTestConnect);
        }

        #region Private variables
        // Defaults like SQLConnectionModelUI's; Finish needs a connection string even for a Data
        // query, whose wizard ends before the MongoDB page.
        private string _connectionString = "mongodb://localhost:27017";
        private string _databaseName;
        private string _userName;
        private string _passWord;
        private string _collectionName;

        private bool _isConnected;
        private bool _isTestConnecting;
        private string _errorMsg = "";
        private ObservableCollection<CustomTreeViewNode> _collectionList;
        private bool _isVisibleFilter;

        private Action<bool> _onErrorValueChanged;
        #endregion

        #region Properties
        [Required]
        public string ConnectionString
        {
            get => _connectionString;
            set
            {
                _connectionString = value;
                OnPropertyChanged("ConnectionString");
                ResetIsConnected();
            }
        }

        /// <summary>
        /// Copy of ConnectionString written on save; a load restores ConnectionString from it.
        /// </summary>
        public string BkConnectionString { get; set; }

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

        public string CollectionName
        {
            get => _collectionName;
            set
            {
                _collectionName = value;
                OnPropertyChanged("CollectionName");
            }
        }

        /// <summary>
        /// When set, the collection that stays selected while the connection fields change and
        /// that is selected again after the next test.
        /// </summary>
        [JsonIgnore]
        public string ForceCollectionName { get; set; }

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
        public ObservableCollection<CustomTreeViewNode> CollectionList
        {
            get => _collectionList;
            set
            {
                _collectionList = value;
                OnPropertyChanged("CollectionList");
            }
        }

        [JsonIgnore]
        public bool IsVisibleFilter
        {
            get => _isVisibleFilter;
            set
            {
                _isVisibleFilter = value;
                OnPropertyChanged("IsVisibleFilter");
            }
        }

        [JsonIgnore]
        public MyICommand OnTestConnect { get; set; }
        #endregion

        #region Validate
        public override void ErrorValueChanged(bool isError)
        {
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(isError);
            }
        }

        /// <summary>
        /// Needs a tested connection and a chosen collection.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation
        {
            get
            {
                return !string.IsNullOrWhiteSpace(ConnectionString) && !string.IsNullOrWhiteSpace(DatabaseName)
                    && IsConnected && !string.IsNullOrWhiteSpace(CollectionName);
            }
        }

        /// <summary>
        /// Compares everything that decides which documents the mapping page samples.
        /// </summary>
        public bool IsChange(MongoDBConnectionModelUI src)
        {
            return src.ConnectionString != this.ConnectionString
                || src.DatabaseName != this.DatabaseName
                || src.UserName != this.UserName
                || src.PassWord != this.PassWord
                || src.CollectionName != this.CollectionName;
        }

        /// <summary>
        /// Clone passes no error callback.
        /// </summary>
        public MongoDBConnectionModelUI Clone()
        {
            var clone = new MongoDBConnectionModelUI(null);
            clone.CopyFrom(this);
            return clone;
        }

        public void CopyFrom(MongoDBConnectionModelUI src)
        {
            this.ConnectionString = src.ConnectionString;
            this.DatabaseName = src.DatabaseName;
            this.UserName = src.UserName;
            this.PassWord = src.PassWord;
            this.CollectionName = src.CollectionName;
        }
        #endregion

        #region Test connect
        /// <summary>
        /// Lists the collections of the database on a worker task. Errors end up in ErrorMsg; the
        /// owner's callback runs after every attempt.
        /// </summary>
        public async void HandleTestConnect()
        {
            try
            {
                string bkCollectionName = !string.IsNullOrEmpty(this.ForceCollectionName) ? this.ForceCollectionName : this.CollectionName;

                IsConnected = false;
                IsTestConnecting = true;
                ErrorMsg = string.Empty;
                CollectionName = string.Empty;
                CollectionList.Clear();

                List<string> names = await Task.Factory.StartNew(() =>
                {
                    MongoDb mongoDb = MongoDbHelper.ConnectMongoDb(this);
                    try
                    {
                        return mongoDb.db.ListCollectionNames().ToList();
                    }
                    finally
                    {
                        mongoDb.Close();
                    }
                });
                names.Sort(StringComparer.OrdinalIgnoreCase);
                SetCollectionList(names, bkCollectionName);
                IsConnected = true;
            }
            catch (Exception ex)
            {
                ErrorMsg = ex.Message;
            }
            finally
            {
                IsTestConnecting = false;
            }
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(false);
            }
        }

        /// <summary>
        /// One node per collection, then an editable node for a new collection name. The node
        /// named selectedName is checked; a name not in the list goes into the editable node.
        /// </summary>
        private void SetCollectionList(List<string> names, string selectedName)
        {
            bool isSelected = false;
            foreach (string name in names)
            {
                var node = new CustomTreeViewNode(HandleOnCollectionCheckChanged) { Name = name };
                CollectionList.Add(node);
                if (!isSelected && !string.IsNullOrEmpty(selectedName) && selectedName == name)
                {
                    node.IsChecked = true;
                    isSelected = true;
                }
            }

            var newNode = new CustomTreeViewNode(HandleOnCollectionCheckChanged, HandleOnNewCollectionTextChanged)
            {
                VisibleTextBlock = false,
                VisibleTextBox = true
            };
            CollectionList.Add(newNode);
            if (!isSelected && !string.IsNullOrEmpty(selectedName))
            {
                newNode.Name = selectedName;
                newNode.IsChecked = true;
            }
        }

        /// <summary>
        /// Only one collection may be checked: checking one unchecks the others without their
        /// callbacks; unchecking clears CollectionName.
        /// </summary>
        private void HandleOnCollectionCheckChanged(CustomTreeViewNode sender)
        {
            if (sender.IsChecked)
            {
                CollectionName = sender.Name;
                foreach (CustomTreeViewNode node in CollectionList)
                {
                    if (node.IsChecked && node != sender)
                    {
                        node.ResetChecked();
                    }
                }
            }
            else
            {
                CollectionName = string.Empty;
            }
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(false);
            }
        }

        private void HandleOnNewCollectionTextChanged(CustomTreeViewNode sender)
        {
            if (!sender.IsChecked)
            {
                return;
            }
            CollectionName = sender.Name;
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(false);
            }
        }

        /// <summary>
        /// A change of the connection fields drops a tested connection: the list is cleared and
        /// the collection falls back to ForceCollectionName (empty when not set).
        /// </summary>
        private void ResetIsConnected()
        {
            if (this.ErrorMsg.Length > 0)
            {
                this.ErrorMsg = string.Empty;
            }
            if (!_isConnected) return;
            CollectionName = !string.IsNullOrEmpty(this.ForceCollectionName) ? this.ForceCollectionName : string.Empty;
            CollectionList.Clear();
            IsConnected = false;
            ErrorValueChanged(true);
        }
        #endregion

        #region Update UI
        /// <summary>
        /// Case-insensitive; an exact name wins over a partial one. Null when nothing matches.
        /// </summary>
        public CustomTreeViewNode SearchCollection(string key)
        {
            if (string.IsNullOrEmpty(key) || CollectionList == null)
            {
                return null;
            }
            key = key.ToLower();
            foreach (CustomTreeViewNode node in CollectionList)
            {
                if (node.Name != null && node.Name.ToLower().Equals(key))
                {
                    return node;
                }
            }
            foreach (CustomTreeViewNode node in CollectionList)
            {
                if (node.Name != null && node.Name.ToLower().Contains(key))
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// When editing a saved query, shows its collection as checked without contacting the
        /// server; a list that is already loaded is kept.
        /// </summary>
        public void ShowUpdateTable()
        {
            if (CollectionList.Count > 0)
            {
                return;
            }
            IsConnected = true;
            IsTestConnecting = false;
            ErrorMsg = string.Empty;
            var names = new List<string>();
            if (!string.IsNullOrEmpty(CollectionName))
            {
                names.Add(CollectionName);
            }
            SetCollectionList(names, CollectionName);
        }
        #endregion
    }
}
