/*
 * Keeps the UI state for mapping the columns of a source (SQL Server, Oracle, Excel, CSV or API)
 * onto the fields of a MongoDB collection, on top of MappingModel. A load first samples documents
 * of the target collection to learn its field names and BSON types. It then reads the source's
 * columns. In update mode it merges them with the existing mapping, so saved choices stay and only
 * new source columns are appended. Snapshots of both connection settings, refreshed after each
 * successful load, let a later load be skipped when nothing changed. MappingColumnInfos is the
 * full list and DisplayMappingColumnInfos holds the same items narrowed by the last search key,
 * rebuilt after every add, duplicate or custom insert, which also renumber Index and refresh the
 * checked-count text.
 */
using MongoDB.Bson;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;

namespace SQLServer2MongoDb.Models
{
    public class MappingModelUI : MappingModel
    {
        #region Variables, Properties

        /// <summary>
        /// The live connection settings that every load reads; IsChange compares them against the
        /// _last* snapshots to decide whether a reload is needed.
        /// </summary>
        private SQLConnectionModelUI _sqlConnectionInfo;
        private MongoDBConnectionModelUI _mongoConnectionInfo;

        /// <summary>
        /// Supplies IsUpdateMode, the IsForceReloadMapping flag on its own SQLConnectionInfo, and
        /// the query type that decides whether new source columns are announced.
        /// </summary>
        private QueryViewModel _query;

        /// <summary>
        /// True for the duration of LoadMappingColumnInfos; a call made while it is true returns at
        /// once, so two loads never run together.
        /// </summary>
        private bool _isLoading = false;
        private string _numOfItemChecked;
        private bool _isApiServerType;

        /// <summary>
        /// Holds references to the same MappingColumnInfo objects as MappingColumnInfos, filtered
        /// by the search key; created on the first load, then cleared and refilled rather than
        /// replaced.
        /// </summary>
        private ObservableCollection<MappingColumnInfo> _displayMappingColumnInfos = null;

        /// <summary>
        /// Field names and BSON-derived types sampled from the target collection; every
        /// MappingColumnInfo created here is given this list, so loads fill it before building
        /// columns.
        /// </summary>
        private List<MongoDBFieldInfo> _mongoDbCollectionFields = null;

        /// <summary>
        /// Callback from the owner; ErrorValueChanged forwards to it, and a successful load reports
        /// true through it.
        /// </summary>
        private Action<bool> _onErrorValueChanged;

        /// <summary>
        /// Copies of the connection settings as of the last successful load, or of the first call
        /// when no load has finished yet (see TakeFirstSnapshots).
        /// </summary>
        private SQLConnectionModelUI _lastSqlConnectionInfo;
        private MongoDBConnectionModelUI _lastMongoConnectionInfo;

        /// <summary>
        /// Remembered so that adding, duplicating or inserting columns, and each reload, reapply
        /// the same filter to the display list.
        /// </summary>
        private string _lastSearchColumnKey;

        /// <summary>
        /// JsonIgnore keeps this and the other UI-only members marked the same way out of Json.NET
        /// serialization.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public SQLConnectionModelUI SQLConnectionInfo => _sqlConnectionInfo;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsLoading { get => _isLoading; set { _isLoading = value; OnPropertyChanged("IsLoading"); } }

        [Newtonsoft.Json.JsonIgnore]
        public string NumOfItemChecked { get => _numOfItemChecked; set { _numOfItemChecked = value; OnPropertyChanged("NumOfItemChecked"); } }

        [Newtonsoft.Json.JsonIgnore]
        public bool IsApiServerType { get => _isApiServerType; set { _isApiServerType = value; OnPropertyChanged("IsApiServerType"); } }

        [Newtonsoft.Json.JsonIgnore]
        public ObservableCollection<MappingColumnInfo> DisplayMappingColumnInfos { get => _displayMappingColumnInfos; set { _displayMappingColumnInfos = value; OnPropertyChanged("DisplayMappingColumnInfos"); } }

        [Newtonsoft.Json.JsonIgnore]
        public List<MongoDBFieldInfo> MongoDbCollectionFields { get => _mongoDbCollectionFields; set { _mongoDbCollectionFields = value; OnPropertyChanged("MongoDbCollectionFields"); } }

        public override void ErrorValueChanged(bool isError)
        {
            _onErrorValueChanged?.Invoke(isError);
        }

        #endregion Variables, Properties

        #region Command

        [Newtonsoft.Json.JsonIgnore]
        public ICommand OnAddNewFieldClick { get; set; }

        #endregion Command

        #region Functions

        /// <summary>
        /// Takes only the column list and the table and collection names; the connections,
        /// snapshots, sampled Mongo fields and display list of this instance are left as they were.
        /// </summary>
        public void CopyFrom(MappingModelUI src)
        {
            this.MappingColumnInfos = src.MappingColumnInfos;
            this.SQLTableName = src.SQLTableName;
            this.MongoCollectionName = src.MongoCollectionName;
        }

        #endregion Functions

        #region constructor

        /// <summary>
        /// Only stores dependencies and wires the add command; no columns are read until
        /// LoadMappingColumnInfos or LoadSQLTableColumnInfos runs.
        /// </summary>
        public MappingModelUI(QueryViewModel query, SQLConnectionModelUI sqlConnectionInfo, MongoDBConnectionModelUI mongoConnectionInfo, Action<bool> OnErrorValueChanged)
        {
            _query = query;
            _onErrorValueChanged = OnErrorValueChanged;
            _sqlConnectionInfo = sqlConnectionInfo;
            _mongoConnectionInfo = mongoConnectionInfo;
            OnAddNewFieldClick = new Base.MyICommand(HandleAddNewFieldClick);
        }

        #endregion constructor

        private void HandleAddNewFieldClick()
        {
            // The new column's Index follows the last column's, or starts at 1 when the list has
            // no columns; for example a last Index of 7 gives 8. After appending, the count text
            // is refreshed and the filter reapplied, so the new row shows only if it matches the
            // current search key.
            MappingColumnInfo lastColumn = MappingColumnInfos != null && MappingColumnInfos.Count > 0 ? MappingColumnInfos[MappingColumnInfos.Count - 1] : null;
            MappingColumnInfo newOne = new MappingColumnInfo(MongoDbCollectionFields, this);
            newOne.AddNew(lastColumn != null ? lastColumn.Index + 1 : 1);
            MappingColumnInfos.Add(newOne);
            SetNumOfItemChecked();
            SearchColumn(_lastSearchColumnKey);
        }

        /// <summary>
        /// Runs on the caller's thread up to the first await, so the reentry guard and the early
        /// exits happen before any worker task starts.
        /// </summary>
        public async void LoadMappingColumnInfos()
        {
            if (IsLoading)
            {
                return;
            }

            SQLTableName = _sqlConnectionInfo.TableName;
            MongoCollectionName = _mongoConnectionInfo.CollectionName;

            TakeFirstSnapshots();

            // A reload is skipped only when a mapping already exists, neither connection differs
            // from its snapshot, the query is not in update mode and no forced reload was
            // requested.
            if (MappingColumnInfos != null && !_lastSqlConnectionInfo.IsChange(_sqlConnectionInfo) && !_lastMongoConnectionInfo.IsChange(_mongoConnectionInfo) && !_query.IsUpdateMode && !_query.SQLConnectionInfo.IsForceReloadMapping)
            {
                return;
            }

            if (DisplayMappingColumnInfos == null)
            {
                DisplayMappingColumnInfos = new ObservableCollection<MappingColumnInfo>();
            }
            // The display list is emptied before loading starts, so the grid stays empty until
            // SearchColumnAsync refills it.
            DisplayMappingColumnInfos.Clear();

            IsLoading = true;

            try
            {
                // Mongo fields must be loaded first, because LoadSQLTableColumnInfosAsync builds
                // and rebinds every column against MongoDbCollectionFields.
                MongoDbCollectionFields = await LoadMongoDbCollectionFieldInfosAsync();
                MappingColumnInfos = await LoadSQLTableColumnInfosAsync();
                await SearchColumnAsync(_lastSearchColumnKey);
                SetNumOfItemChecked();

                // Snapshots move forward only after every step succeeded; after a failure they
                // keep the older values, so the next call still sees the change and loads again.
                _lastSqlConnectionInfo = _sqlConnectionInfo.Clone();
                _lastMongoConnectionInfo = _mongoConnectionInfo.Clone();
            }
            catch (Exception ex)
            {
                // A failed read is shown and ends the load, so the next load can start again.
                MessageBox.Show(ex.Message);
                return;
            }
            finally
            {
                IsLoading = false;
            }
            // Reached only after a successful load, since the catch block returns before it.
            ErrorValueChanged(true);
        }

        /// <summary>
        /// The first call has no previous snapshot, so the current settings become the baseline
        /// and the change checks compare equal.
        /// </summary>
        private void TakeFirstSnapshots()
        {
            if (_lastSqlConnectionInfo == null)
            {
                _lastSqlConnectionInfo = _sqlConnectionInfo.Clone();
            }
            if (_lastMongoConnectionInfo == null)
            {
                _lastMongoConnectionInfo = _mongoConnectionInfo.Clone();
            }
        }

        /// <summary>
        /// Finish of a Data query, which never visits the mapping page, so the snapshots may not
        /// exist yet.
        /// </summary>
        public Task LoadSQLTableColumnInfos()
        {
            TakeFirstSnapshots();
            // MappingColumnInfos is assigned from inside the started task, not on the caller's
            // thread.
            return Task.Factory.StartNew(async () =>
            {
                MappingColumnInfos = LoadSQLTableColumnInfosProc();
            });
        }

        /// <summary>
        /// Runs the same column logic on a worker task so LoadMappingColumnInfos can await its
        /// result.
        /// </summary>
        private Task<List<MappingColumnInfo>> LoadSQLTableColumnInfosAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                return LoadSQLTableColumnInfosProc();
            });
        }

        /// <summary>
        /// Returns one of four results: a merge of existing and newly read columns, the current
        /// list unchanged for a CSV file matching the Mongo snapshot, the current list unchanged
        /// for an API source, or a fresh read from the source.
        /// </summary>
        private List<MappingColumnInfo> LoadSQLTableColumnInfosProc()
        {
            // The merge path is taken in update mode when the SQL settings match the snapshot,
            // when a reload is forced, or when there are no columns yet.
            if (_query.IsUpdateMode && (!_lastSqlConnectionInfo.IsChange(_sqlConnectionInfo) || _query.SQLConnectionInfo.IsForceReloadMapping || MappingColumnInfos.Count == 0))
            {
                List<MappingColumnInfo> newColumns = LoadSQLServerColumn();
                var mergeColumns = new List<MappingColumnInfo>();

                // Existing columns come first and keep their settings; each clone is rebound to
                // the freshly sampled Mongo fields by SelectedFieldItemText, and Find yields null
                // when that field no longer appears in the sample.
                foreach (MappingColumnInfo columnInfo in MappingColumnInfos)
                {
                    MappingColumnInfo column = columnInfo.Clone(null, this, MongoDbCollectionFields);
                    // PreventRaiseEvent is held true while the selections are reassigned and set
                    // back to false before the clone is kept.
                    column.PreventRaiseEvent = true;
                    // The data type is saved before SelectedFieldItem is reassigned, so the type
                    // chosen earlier is the one looked up again in MongoDbFieldDataTypes.
                    FieldDataType bkType = column.SelectedFieldDataTypeItem != null ? column.SelectedFieldDataTypeItem.MongoFieldDataType : FieldDataType.None;
                    if (!string.IsNullOrEmpty(column.SelectedFieldItemText))
                    {
                        column.SelectedFieldItem = column.MongoDbCollectionFields.Find(x => x.MongoFieldName == column.SelectedFieldItemText);
                    }
                    if (column.SelectedFieldDataTypeItem != null)
                    {
                        column.SelectedFieldDataTypeItem = column.MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == bkType);
                    }
                    column.PreventRaiseEvent = false;
                    mergeColumns.Add(column);
                }

                int newColumnCount = 0;
                // Source columns whose SQLColumnName is not already in the merge are appended
                // after the existing ones and counted; for example existing A and B with source A,
                // B, C give A, B, C with a count of 1.
                foreach (MappingColumnInfo columnInfo in newColumns)
                {
                    if (mergeColumns.Find(x => x.SQLColumnName == columnInfo.SQLColumnName) == null)
                    {
                        newColumnCount++;
                        MappingColumnInfo column = columnInfo.Clone(null, this, MongoDbCollectionFields);
                        column.PreventRaiseEvent = true;
                        FieldDataType bkType = column.SelectedFieldDataTypeItem != null ? column.SelectedFieldDataTypeItem.MongoFieldDataType : FieldDataType.None;
                        if (!string.IsNullOrEmpty(column.SelectedFieldItemText))
                        {
                            column.SelectedFieldItem = column.MongoDbCollectionFields.Find(x => x.MongoFieldName == column.SelectedFieldItemText);
                        }
                        if (column.SelectedFieldDataTypeItem != null)
                        {
                            column.SelectedFieldDataTypeItem = column.MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == bkType);
                        }
                        column.PreventRaiseEvent = false;
                        mergeColumns.Add(column);
                    }
                }

                // The notice is shown only when new source columns were found and the query type
                // is not Main; it is queued to the UI thread because this runs on a worker task.
                if (newColumnCount > 0 && _query.Query.QueryType != QueryTypeEnum.Main)
                {
                    Util.Util.DispatcherBeginInvoke(new Action(() =>
                    {
                        MessageBox.Show($"Found {newColumnCount} new columns. Please goto parent query setting for update mapping columns");
                    }));
                }

                return mergeColumns;
            }
            else
            if(_query.IsUpdateMode && MappingColumnInfos.Count > 0 && _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV && _lastMongoConnectionInfo.DatabaseName == _sqlConnectionInfo.DatabaseName)
            {
                //it mean data file export from mongodb and no need to change mapping columns
                return MappingColumnInfos;
            }
            else 
            if (_query.IsUpdateMode && MappingColumnInfos.Count > 0 && _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                //it mean no change api url
                return MappingColumnInfos;
            }
            // All other cases read the source again and drop the existing settings, including
            // update mode with changed SQL settings, existing columns and no forced reload, for
            // any source other than a matching CSV or an API.
            return LoadSQLServerColumn();
        }

        /// <summary>
        /// Returns an empty list, never null, when the read fails or yields no rows.
        /// </summary>
        private List<MappingColumnInfo> LoadSQLServerColumn()
        {
            // The force flag is cleared as soon as a fresh read starts, so one request leads to
            // one reload even if the read then fails.
            _query.SQLConnectionInfo.IsForceReloadMapping = false;
            DataTable dataTable = GetSQLServerColumn();
            if(dataTable == null || dataTable.Rows.Count == 0)
            {
                return new List<MappingColumnInfo>();
            }
            // Starts at 1 and is passed by reference, so any change Parse makes to it carries into
            // the next row's call; rows for which Parse returns false are left out.
            int index = 1;
            List<MappingColumnInfo> items = new List<MappingColumnInfo>();
            foreach (DataRow row in dataTable.Rows)
            {
                MappingColumnInfo column = new MappingColumnInfo(MongoDbCollectionFields, this);
                if(column.Parse(_sqlConnectionInfo.ServerType, row, ref index))
                {
                    items.Add(column);
                }
            }
            return items;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a SQL string literal, for example
        /// it's becomes it''s; null is returned unchanged.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        private DataTable GetSQLServerColumn()
        {
            try
            {
                // Set before the switch, so the flag follows the current source type even when the
                // read below throws.
                IsApiServerType = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.API;

                switch (_sqlConnectionInfo.ServerType)
                {
                    case (int)ServerTypeEnum.SQLServer:
                        // Reads the column metadata of one table in one catalog, ordered by
                        // ORDINAL_POSITION so the mapping rows follow the table's column order.
                        string queryColumn =
                        $@"SELECT *
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME = '{EscapeSqlLiteral(_sqlConnectionInfo.NaturalTableName)}' AND TABLE_CATALOG = '{EscapeSqlLiteral(_sqlConnectionInfo.DatabaseName)}'
                    ORDER BY ORDINAL_POSITION";
                        return SQLServerHelper.GetDataTable(_sqlConnectionInfo, queryColumn);
                    case (int)ServerTypeEnum.Oracle:
                        // The owner name is upper-cased before matching, while the table name is
                        // passed as entered.
                        string queryColumn2 =
                        $@"select * from dba_tab_columns WHERE TABLE_NAME = '{EscapeSqlLiteral(_sqlConnectionInfo.NaturalTableName)}' AND OWNER = '{EscapeSqlLiteral(_sqlConnectionInfo.DatabaseName.ToUpper())}'";
                        return OracleServerHelper.GetDataTable(_sqlConnectionInfo, queryColumn2);
                    case (int)ServerTypeEnum.Excel:
                        // The column count is passed only when the file has no header row;
                        // otherwise -1 is passed.
                        return ExcelHelper.ReadColumns(_sqlConnectionInfo.DatabaseName, _sqlConnectionInfo.NaturalTableName, _sqlConnectionInfo.FileEncoding, _sqlConnectionInfo.StartRowIndex, _sqlConnectionInfo.NoFileHeader ? _sqlConnectionInfo.TotalColumn : -1, true);
                    case (int)ServerTypeEnum.CSV:
                        // Returning null here makes LoadSQLServerColumn return an empty list.
                        if(_query.IsUpdateMode && _lastMongoConnectionInfo.DatabaseName == _sqlConnectionInfo.DatabaseName)
                        {
                            //it mean data file export from mongodb and no need to change mapping columns
                            return null;
                        }
                        return CSVHelper.ReadColumns(_sqlConnectionInfo.DatabaseName, _sqlConnectionInfo.NaturalTableName, _sqlConnectionInfo.FileEncoding, _sqlConnectionInfo.Delimiter, _sqlConnectionInfo.StartRowIndex, _sqlConnectionInfo.NoFileHeader ? _sqlConnectionInfo.TotalColumn : -1, true);
                    case (int)ServerTypeEnum.API:
                        if(_query.IsUpdateMode)
                        {
                            //it mean no change api url
                            return null;
                        }
                        return ApiHelper.ReadFields(_sqlConnectionInfo.ServerName, _sqlConnectionInfo.ApiGetTokenAddress, _sqlConnectionInfo.CustomApiHeaderList, _sqlConnectionInfo.ServiceName, _sqlConnectionInfo.UserName, _sqlConnectionInfo.PassWord, _sqlConnectionInfo.SortFileBy, _sqlConnectionInfo.FileEncoding, _sqlConnectionInfo.Delimiter, _sqlConnectionInfo.DatabaseName, true);
                }
            }
            catch (Exception ex)
            {
                // The error is shown through the dispatcher helper and null is returned, as it
                // also is for a ServerType that matches no case, so the caller ends up with an
                // empty column list.
                Util.Util.DispatcherBeginInvoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message);
                }));
            }

            return null;
        }

        /// <summary>
        /// Builds the field list from the documents that GetAll(0, 10) returns; an empty result
        /// gives an empty list.
        /// </summary>
        private Task<List<MongoDBFieldInfo>> LoadMongoDbCollectionFieldInfosAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                List<MongoDBFieldInfo> columns = new List<MongoDBFieldInfo>();

                var collections = MongoDbHelper.ConnectMongoDb(_mongoConnectionInfo).GetCollection<BsonDocument>(_mongoConnectionInfo.CollectionName).GetAll(0, 10);
                if (collections.Count == 0)
                {
                    return columns;
                }

                foreach (BsonDocument document in collections)
                {
                    foreach (BsonElement element in document.Elements)
                    {
                        // Each name is kept once, in the order first seen, and typed from its
                        // first occurrence; for example {_id, name} then {name, age} give _id,
                        // name, age, with name typed from the first document.
                        if (columns.Where(x => x.MongoFieldName == element.Name).Count() <= 0)
                        {
                            columns.Add(new MongoDBFieldInfo()
                            {
                                MongoFieldName = element.Name,
                                MongoFieldDataType = ConvertBsonTypeToFieldDataType(element)
                            });
                        }
                    }
                }

                return columns;
            });
        }

        /// <summary>
        /// Maps the BSON type of the element's value to FieldDataType; any BSON type not listed
        /// falls to BsonValue.
        /// </summary>
        private FieldDataType ConvertBsonTypeToFieldDataType(BsonElement element)
        {
            switch (element.Value.BsonType)
            {
                case BsonType.Decimal128: return FieldDataType.Decimal128;
                case BsonType.Double: return FieldDataType.Double;
                case BsonType.Int32: return FieldDataType.Int32;
                case BsonType.Int64: return FieldDataType.Int64;
                case BsonType.String: return FieldDataType.String;
                case BsonType.MinKey: return FieldDataType.MinKey;
                case BsonType.MaxKey: return FieldDataType.MaxKey;
                case BsonType.Null: return FieldDataType.Null;
                case BsonType.Array:
                    // An array takes its type from the first element whose type is listed here,
                    // skipping others; for example [null, 5] gives Int32Array, while an empty
                    // array or one with no listed type gives ObjectArray.
                    foreach (var value in element.Value.AsBsonArray)
                    {
                        if (value.BsonType == BsonType.Int32)
                        {
                            return FieldDataType.Int32Array;
                        }
                        if (value.BsonType == BsonType.Int64)
                        {
                            return FieldDataType.Int64Array;
                        }
                        if (value.BsonType == BsonType.String)
                        {
                            return FieldDataType.StringArray;
                        }
                        if (value.BsonType == BsonType.ObjectId)
                        {
                            return FieldDataType.ObjectIdArray;
                        }
                        if (value.BsonType == BsonType.Double)
                        {
                            return FieldDataType.DoubleArray;
                        }
                        if (value.BsonType == BsonType.DateTime)
                        {
                            return FieldDataType.DateTimeArray;
                        }
                        if (value.BsonType == BsonType.Boolean)
                        {
                            return FieldDataType.BooleanArray;
                        }
                    }
                    return FieldDataType.ObjectArray;
                case BsonType.Binary: return FieldDataType.Binary;
                case BsonType.Timestamp: return FieldDataType.Timestamp;
                case BsonType.DateTime: return FieldDataType.DateTime;
                case BsonType.Undefined: return FieldDataType.Undefined;
                case BsonType.RegularExpression: return FieldDataType.BsonRegularExpression;
                case BsonType.ObjectId: return FieldDataType.ObjectId;
                case BsonType.Document: return FieldDataType.Document;
                case BsonType.JavaScriptWithScope: return FieldDataType.BsonJavaScriptWithScope;
                case BsonType.JavaScript: return FieldDataType.BsonJavaScript;
                case BsonType.Symbol: return FieldDataType.BsonSymbol;
                case BsonType.Boolean: return FieldDataType.Boolean;
                default: return FieldDataType.BsonValue;
            }
        }

        /// <summary>
        /// Opens an 1100 by 550 dialog for this column; only a true result replaces
        /// ConverterFunction, so cancelling or closing leaves the existing converter in place.
        /// </summary>
        public void HandleConvertFieldValueClicked(MappingColumnInfo columnInfo)
        {
            ConvertFieldValueViewModel model = new ConvertFieldValueViewModel(columnInfo, this);
            DialogWindow window = new DialogWindow(new Views.Query.ConvertFieldValueUserControl(model), $"Convert field {columnInfo.SelectedFieldItemText} value");
            bool? result = window.ShowCustomDialog(1100, 550);
            if (result.HasValue && result.Value)
            {
                // The whole converter is replaced by a new ConvertInfo built from the dialog's
                // model; SubQueryId is Guid.Empty when no subquery was selected.
                columnInfo.ConverterFunction = new ConvertInfo()
                {
                    Header = model.FunctionHeader,
                    Content = model.FunctionContent,
                    Type = model.ConvertFieldValueType,
                    SubQueryId = model.SubQuerySelected != null ? model.SubQuerySelected.Value : Guid.Empty,
                    ConditionFilters = model.ConditionFilterSelecteds,
                    IsVisibileConditionFilter = model.IsVisibileConditionFilter,
                    ReferencesType = model.ReferencesType,
                    ReferencesColumnIndex = model.ReferencesTypeColumnIndex,
                    ReferencesColumnIndex2 = model.ReferencesTypeColumnIndex2,
                    UseMongoValue = model.UseMongoValue,
                    SelectedCompareValue= model.SelectedCompareValue
                };
            }
        }

        /// <summary>
        /// Counts checked columns over the full list, not the filtered one; for example 3 checked
        /// of 10 gives "Select 3/10 column".
        /// </summary>
        public void SetNumOfItemChecked()
        {
            int checkedNum = 0;
            foreach (MappingColumnInfo item in MappingColumnInfos)
            {
                if (item.IsChecked)
                    checkedNum++;
            }
            NumOfItemChecked = $"Select {checkedNum}/{MappingColumnInfos.Count} column";
        }

        /// <summary>
        /// Returns true only when the user answers Yes.
        /// </summary>
        public bool ClearConverterFunctionContentConfirm(string columnName)
        {
            return MessageBox.Show($"Do you want to clear converter function for column {columnName}", "Message", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Compares every checked column with every other checked column by SelectedFieldItemText,
        /// ignoring empty text. The inner break stops at the first partner, but the outer loop goes
        /// on, so dupplice ends as the partner of the last checked column that has one; for example
        /// with A, B and C all checked on the same field, A finds B, B finds A and C finds A, so A
        /// is returned.
        /// </summary>
        public bool CheckDuppliceField(out MappingColumnInfo dupplice)
        {
            dupplice = null;
            if (MappingColumnInfos == null)
            {
                return false;
            }

            foreach (MappingColumnInfo item in MappingColumnInfos)
            {
                if (item.IsChecked)
                {
                    foreach (MappingColumnInfo item2 in MappingColumnInfos)
                    {
                        if(item != item2 && item2.IsChecked && !string.IsNullOrEmpty(item.SelectedFieldItemText) && item.SelectedFieldItemText == item2.SelectedFieldItemText)
                        {
                            dupplice = item2;
                            break;
                        }
                    }
                }
            }

            if (dupplice == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Toggles the column whose Index equals the argument, not the one at that list position;
        /// an unknown index does nothing.
        /// </summary>
        public void SetCheckedColumn(int index)
        {
            MappingColumnInfo column = MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if(column != null)
            {
                column.IsChecked = !column.IsChecked;
            }
        }

        /// <summary>
        /// Index values are renumbered from 1 in list order, so inserting at list position index
        /// places the copy directly after its source; for example duplicating Index 2 of 5 columns
        /// inserts at position 2 and renumbers the list as 1 to 6.
        /// </summary>
        public void DuplicateColumn(int index)
        {
            MappingColumnInfo dupColumn = MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if(dupColumn != null)
            {
                MappingColumnInfo newOne = new MappingColumnInfo(MongoDbCollectionFields, this);
                newOne.CopyFrom(dupColumn);
                newOne.IsDuplicateColumn = true;
                MappingColumnInfos.Insert(index, newOne);
                int no = 1;
                foreach (MappingColumnInfo item in MappingColumnInfos)
                {
                    item.Index = no++;
                }
                SetNumOfItemChecked();
                SearchColumn(_lastSearchColumnKey);
            }
        }

        /// <summary>
        /// Same placement and renumbering as DuplicateColumn, but the new column is built by
        /// SetCustomColumnInfo from the chosen column.
        /// </summary>
        public void MakeCustomColumn(int index)
        {
            MappingColumnInfo customColumn = MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if(customColumn != null)
            {
                MappingColumnInfo newOne = new MappingColumnInfo(MongoDbCollectionFields, this);
                newOne.SetCustomColumnInfo(customColumn);

                MappingColumnInfos.Insert(index, newOne);
                int no = 1;
                foreach (MappingColumnInfo item in MappingColumnInfos)
                {
                    item.Index = no++;
                }
                SetNumOfItemChecked();
                SearchColumn(_lastSearchColumnKey);
            }
        }

        /// <summary>
        /// Rebuilds DisplayMappingColumnInfos from MappingColumnInfos; with isAsync each clear and
        /// add goes through Util.Util.DispatcherInvoke, and the loop pauses 1 ms after each add.
        /// </summary>
        public void SearchColumn(string searchKey, bool isAsync = false)
        {
            _lastSearchColumnKey = searchKey;
            if (string.IsNullOrWhiteSpace(searchKey))
            {
                // An empty key with a display list already as long as the full list skips the
                // rebuild.
                if (DisplayMappingColumnInfos.Count == MappingColumnInfos.Count)
                {
                    return;
                }

                if (isAsync)
                {
                    Util.Util.DispatcherInvoke(new Action(() =>
                    {
                        DisplayMappingColumnInfos.Clear();
                    }));
                }
                else
                {
                    DisplayMappingColumnInfos.Clear();
                }

                foreach (MappingColumnInfo item in MappingColumnInfos)
                {
                    if (isAsync)
                    {
                        Util.Util.DispatcherInvoke(new Action(() =>
                        {
                            DisplayMappingColumnInfos.Add(item);
                        }));
                        System.Threading.Thread.Sleep(1);
                    }
                    else
                    {
                        DisplayMappingColumnInfos.Add(item);
                    }
                }
            }
            else
            {
                // Matching is case-insensitive on the trimmed key; for example "ID " matches a
                // column named UserId.
                searchKey = searchKey.Trim().ToLower();

                if (isAsync)
                {
                    Util.Util.DispatcherInvoke(new Action(() =>
                    {
                        DisplayMappingColumnInfos.Clear();
                    }));
                }
                else
                {
                    DisplayMappingColumnInfos.Clear();
                }

                foreach (MappingColumnInfo item in MappingColumnInfos)
                {
                    // A column matches on its SQL column name, or on its Mongo field name when it
                    // has one.
                    if (item.SQLColumnName.ToLower().Contains(searchKey) ||
                        (!string.IsNullOrWhiteSpace(item.MongoFieldName) && item.MongoFieldName.ToLower().Contains(searchKey)))
                    {
                        if (isAsync)
                        {
                            Util.Util.DispatcherInvoke(new Action(() =>
                            {
                                DisplayMappingColumnInfos.Add(item);
                            }));
                            System.Threading.Thread.Sleep(1);
                        }
                        else
                        {
                            DisplayMappingColumnInfos.Add(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the isAsync path on a worker task, so each display change is routed through
        /// DispatcherInvoke from that task.
        /// </summary>
        public Task SearchColumnAsync(string searchKey)
        {
            return Task.Factory.StartNew(() =>
            {
                SearchColumn(searchKey, true);
            });
        }

        /// <summary>
        /// False as soon as any column has IsErrorField set; otherwise true only when at least one
        /// column is checked, so an empty list is invalid.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsValidInfomation
        {
            get
            {
                bool isHaveColumnChecked = false;
                foreach (MappingColumnInfo columnInfo in MappingColumnInfos)
                {
                    if (columnInfo.IsErrorField)
                    {
                        return false;
                    }
                    else
                    {
                        if (columnInfo.IsChecked)
                        {
                            isHaveColumnChecked = true;
                        }
                    }
                }
                return isHaveColumnChecked;
            }
        }
    }
}
