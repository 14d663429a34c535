/*
 * Models one source column (from SQL Server, Oracle, Excel, CSV, an API, or added by hand) and the
 * MongoDB field it maps to, as a bindable item that raises change notifications through
 * OnPropertyChanged. The Parse methods fill the source-side schema from a DataRow. The user's
 * choice of target field and data type then drives UpdateErrorValue and UpdateErrorValue, which
 * compare the chosen MongoDB type with three lookup tables keyed on the source type. An optional
 * owning MappingModelUI is told about check-count changes and error changes, and is asked to
 * confirm before a converter is cleared. An optional callback receives check changes.
 * PreventRaiseEvent and _isRaiseCheckChangeEvent silence these notifications during bulk copies,
 * and members marked JsonIgnore hold runtime-only state that Newtonsoft.Json leaves out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Input;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.Models
{
    public class MappingColumnInfo : ValidateBindableBase
    {
        #region Fields
        /// <summary>
        /// Stays -1 until ParseSQL, ParseOracle, ParseExcel, ParseCSV, ParseApi, AddNew or a copy
        /// assigns a position.
        /// </summary>
        private int _index = -1;
        private bool _isChecked;
        /// <summary>
        /// A new mapping takes part in inserts by default; only SetCustomColumnInfo turns the
        /// update flag off without raising the callback.
        /// </summary>
        private bool _isInsertChecked = true;
        private bool _isInsertNotNullChecked;
        private bool _isUpdateChecked = true;
        private bool _isUpdateIfNullChecked;
        private bool _isErrorField;
        /// <summary>
        /// The source-side schema values are filled by the Parse methods or AddNew, and are copied
        /// by CopyFrom and Clone.
        /// </summary>
        private string _sqlColumnName;
        private string _sqlColumnDataType;
        private bool _allowChangeSQLDataType;
        private bool _allowChangeSQLColumnName;
        private string _sqlColumnDataTypeLength;
        private bool _sqlDataTypeIsNullable;
        private string _mongoFieldName;
        private FieldDataType _mongoFieldDataType;
        private List<MongoDBFieldInfo> _mongoDbCollectionFields;
        private MongoDBFieldInfo _selectedFieldItem;
        private string _selectedFieldItemText;
        private List<MongoDBFieldInfo> _mongoDbFieldDataTypes;
        private MongoDBFieldInfo _selectedFieldDataTypeItem;
        /// <summary>
        /// The user's converter. Whether it has content decides if a type mismatch counts as an
        /// error in UpdateErrorValue.
        /// </summary>
        private ConvertInfo _converterFunction;
        private bool _hasContentConverter;
        private bool _enableConvertButton;
        private SimpleConvertInfo _checkInsertFunction;
        private bool _hasContentCheckInsert;
        private SimpleConvertInfo _checkUpdateFunction;
        private bool _hasContentCheckUpdate;
        /// <summary>
        /// Per-row values held while data is moved. They raise no change notifications.
        /// </summary>
        private object _sqlDataValue;
        private object _mongoDataValue;
        private object _oldMongoDataValue;
        
        /// <summary>
        /// Owning UI model. It is null when the parameterless constructor is used, or when it is
        /// omitted, so each use checks for null first. HandleConvertClicked is reached only through
        /// the convert command, which exists only when this is set, or through
        /// ClearConverterFunction, which checks it.
        /// </summary>
        private MappingModelUI _mappingModelUI;
        /// <summary>
        /// Receives this item plus None from the check setters, or Insert or Update from the check
        /// commands.
        /// </summary>
        private Action<MappingColumnInfo, ConverterCheckChangeType> _onCheckChanged;
        /// <summary>
        /// Cleared for the length of a SetIs...Checked call so that the matching setter skips the
        /// callback.
        /// </summary>
        private bool _isRaiseCheckChangeEvent = true;
        #endregion
        
        #region Properties
        public int Index
        {
            get => _index;
            set
            {
                _index = value;
                OnPropertyChanged(nameof(Index));
            }
        }

        /// <summary>
        /// Position of the column in the source data. ParseExcel, ParseCSV and ParseApi read it
        /// from the INDEX column, AddNew sets it equal to Index, and for SQL Server and Oracle it
        /// stays -1.
        /// </summary>
        public int DataIndex { get; set; } = -1;

        /// <summary>
        /// Set by SetCustomColumnInfo for a column that has no source data of its own.
        /// </summary>
        public bool IsCustomColumn { get; set; }

        public bool IsDuplicateColumn { get; set; }
        
        /// <summary>
        ///   Prevent raise datachange, use for situation funtierfundmental changes
        /// </summary>
        [JsonIgnore]
        public bool PreventRaiseEvent { get; set; }

        /// <summary>
        /// The order matters. The error state is recomputed first, and IsErrorField in turn
        /// refreshes HasContentConverter, before the owner recounts checked items. The callback at
        /// the end runs even when PreventRaiseEvent is set, because only the owner call checks that
        /// flag.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
                UpdateErrorValue();
                if (_mappingModelUI != null && !PreventRaiseEvent)
                {
                    _mappingModelUI.SetNumOfItemChecked();
                }
                _onCheckChanged?.Invoke(this, ConverterCheckChangeType.None);
            }
        }

        /// <summary>
        ///   Cột này sẽ được insert vào in command Insert
        /// </summary>
        public bool IsInsertChecked
        {
            get => _isInsertChecked;
            set
            {
                _isInsertChecked = value;
                OnPropertyChanged(nameof(IsInsertChecked));
                // Skipped while SetIsInsertChecked runs, so a value can be set from code without
                // reporting it as a user change.
                if (_onCheckChanged != null && _isRaiseCheckChangeEvent)
                {
                    _onCheckChanged.Invoke(this, ConverterCheckChangeType.None);
                }
            }
        }

        /// <summary>
        ///   Kiểm tra giá trị not null mới insert, chỉ ý nghĩa khi IsInsertChecked = true
        /// </summary>
        public bool IsInsertNotNullChecked
        {
            get => _isInsertNotNullChecked;
            set
            {
                _isInsertNotNullChecked = value;
                OnPropertyChanged(nameof(IsInsertNotNullChecked));
                if (_onCheckChanged != null && _isRaiseCheckChangeEvent)
                {
                    _onCheckChanged.Invoke(this, ConverterCheckChangeType.None);
                }
            }
        }

        /// <summary>
        ///   Cột này sẽ được update vào bằng command Update
        /// </summary>
        public bool IsUpdateChecked
        {
            get => _isUpdateChecked;
            set
            {
                _isUpdateChecked = value;
                OnPropertyChanged(nameof(IsUpdateChecked));
                if (_onCheckChanged != null && _isRaiseCheckChangeEvent)
                {
                    _onCheckChanged.Invoke(this, ConverterCheckChangeType.None);
                }
            }
        }

        /// <summary>
        ///   Kiểm tra giá trị khác null mới update, chỉ ý nghĩa khi IsUpdateChecked = true
        /// </summary>
        public bool IsUpdateIfNullChecked
        {
            get => _isUpdateIfNullChecked;
            set
            {
                _isUpdateIfNullChecked = value;
                OnPropertyChanged(nameof(IsUpdateIfNullChecked));
                if (_onCheckChanged != null && _isRaiseCheckChangeEvent)
                {
                    _onCheckChanged.Invoke(this, ConverterCheckChangeType.None);
                }
            }
        }

        /// <summary>
        /// Each UpdateErrorValue ends by assigning this property, so this setter is where
        /// HasContentConverter follows changes to IsChecked. The owner is told about every
        /// assignment, even when the value is unchanged, unless PreventRaiseEvent is set.
        /// </summary>
        public bool IsErrorField
        {
            get => _isErrorField;
            set
            {
                _isErrorField = value;
                OnPropertyChanged(nameof(IsErrorField));
                if (_mappingModelUI != null && !PreventRaiseEvent)
                {
                    _mappingModelUI.ErrorValueChanged(true);
                }
                HasContentConverter = IsChecked && _converterFunction != null && !string.IsNullOrEmpty(_converterFunction.Content);
            }
        }

        public string SQLColumnName
        {
            get => _sqlColumnName;
            set
            {
                _sqlColumnName = value;
                OnPropertyChanged(nameof(SQLColumnName));
            }
        }

        public string SQLColumnDataType
        {
            get => _sqlColumnDataType;
            set
            {
                _sqlColumnDataType = value;
                OnPropertyChanged(nameof(SQLColumnDataType));
            }
        }

        /// <summary>
        /// This is the editable alias for the source type. Unlike assigning SQLColumnDataType
        /// directly, it also refreshes the convert button and the error state, because the
        /// type-table lookups depend on the source type.
        /// </summary>
        public string SQLColumnDataTypeChange
        {
            get => SQLColumnDataType;
            set
            {
                SQLColumnDataType = value;
                
                OnPropertyChanged(nameof(SQLColumnDataTypeChange));
                UpdateEnableConvertButton();
                UpdateErrorValue();
            }
        }

        public bool AllowChangeSQLDataType
        {
            get => _allowChangeSQLDataType;
            set
            {
                _allowChangeSQLDataType = value;
                OnPropertyChanged(nameof(AllowChangeSQLDataType));
            }
        }

        public bool AllowChangeSQLColumnName
        {
            get => _allowChangeSQLColumnName;
            set
            {
                _allowChangeSQLColumnName = value;
                OnPropertyChanged(nameof(AllowChangeSQLColumnName));
            }
        }

        /// <summary>
        /// Matches exact lowercase names. SQL Server types keep the casing of their DATA_TYPE
        /// value, while the other Parse methods lowercase it.
        /// </summary>
        [JsonIgnore]
        public bool IsStringColumn => SQLColumnDataType == "varchar" || SQLColumnDataType == "varchar2" || SQLColumnDataType == "nvarchar2" || SQLColumnDataType == "nvarchar" || SQLColumnDataType == "char";

        [JsonIgnore]
        public bool IsMongoIntegerField => SelectedFieldDataTypeName == "Int32" || SelectedFieldDataTypeName == "Int64";

        public string SQLColumnDataTypeLength
        {
            get => _sqlColumnDataTypeLength;
            set
            {
                _sqlColumnDataTypeLength = value;
                OnPropertyChanged(nameof(SQLColumnDataTypeLength));
            }
        }

        public bool SQLDataTypeIsNullable
        {
            get => _sqlDataTypeIsNullable;
            set
            {
                _sqlDataTypeIsNullable = value;
                OnPropertyChanged(nameof(SQLDataTypeIsNullable));
            }
        }

        /// <summary>
        /// Builds the display form of the type. For example, "nvarchar" with length "-1" gives
        /// "nvarchar(MAX)", "decimal" with "18, 2" gives "decimal(18, 2)", and a null length gives
        /// the bare type name. Only a null length leaves out the parentheses. Assigning to this
        /// property has no effect.
        /// </summary>
        public string SQLColumnDataTypeName
        {
            get => _sqlColumnDataTypeLength == null ? _sqlColumnDataType : $"{_sqlColumnDataType}({(_sqlColumnDataTypeLength == "-1" ? "MAX" : _sqlColumnDataTypeLength)})";
            set { }
        }

        public string MongoFieldName
        {
            get => _mongoFieldName;
            set
            {
                _mongoFieldName = value;
                OnPropertyChanged(nameof(MongoFieldName));
            }
        }

        public FieldDataType MongoFieldDataType
        {
            get => _mongoFieldDataType;
            set
            {
                _mongoFieldDataType = value;
                OnPropertyChanged(nameof(MongoFieldDataType));
            }
        }

        /// <summary>
        /// The constructor fills this list with a new MongoDBFieldInfo built from each entry of the
        /// list it receives.
        /// </summary>
        [JsonIgnore]
        public List<MongoDBFieldInfo> MongoDbCollectionFields
        {
            get => _mongoDbCollectionFields;
            set
            {
                _mongoDbCollectionFields = value;
                OnPropertyChanged(nameof(MongoDbCollectionFields));
            }
        }

        /// <summary>
        /// SelectedFieldChanged assigns SelectedFieldDataTypeItem, whose setter can already prompt
        /// to clear the converter. If that prompt clears it, HasContentConverter becomes false and
        /// the call that follows does nothing. If the user declines, the converter editor opens and
        /// this second call checks again.
        /// </summary>
        [JsonIgnore]
        public MongoDBFieldInfo SelectedFieldItem
        {
            get => _selectedFieldItem;
            set
            {
                _selectedFieldItem = value;
                OnPropertyChanged(nameof(SelectedFieldItem));
                SelectedFieldChanged();
                ClearConverterFunction();
            }
        }

        /// <summary>
        /// The target field text, not SelectedFieldItem, is what UpdateEnableConvertButton and
        /// UpdateErrorValue test, so a typed field name counts as a selection.
        /// </summary>
        public string SelectedFieldItemText
        {
            get => _selectedFieldItemText;
            set
            {
                _selectedFieldItemText = value;
                OnPropertyChanged(nameof(SelectedFieldItemText));
                UpdateEnableConvertButton();
                UpdateErrorValue();
            }
        }

        [JsonIgnore]
        public List<MongoDBFieldInfo> MongoDbFieldDataTypes
        {
            get => _mongoDbFieldDataTypes;
            set
            {
                _mongoDbFieldDataTypes = value;
                OnPropertyChanged(nameof(MongoDbFieldDataTypes));
            }
        }

        /// <summary>
        /// Changing the target type can make an existing converter obsolete, so after the button
        /// and error refresh the user is asked whether to clear it.
        /// </summary>
        public MongoDBFieldInfo SelectedFieldDataTypeItem
        {
            get => _selectedFieldDataTypeItem;
            set
            {
                _selectedFieldDataTypeItem = value;
                OnPropertyChanged(nameof(SelectedFieldDataTypeItem));
                UpdateEnableConvertButton();
                UpdateErrorValue();
                ClearConverterFunction();
            }
        }

        /// <summary>
        /// Gives the enum name of the chosen type, or "" when none is chosen. IsMongoIntegerField
        /// and IsOrderColumn compare this text.
        /// </summary>
        public string SelectedFieldDataTypeName => SelectedFieldDataTypeItem == null ? "" : SelectedFieldDataTypeItem.MongoFieldDataType.ToString();

        /// <summary>
        /// The error is recomputed before HasContentConverter because a converter with content is
        /// what lets a mismatched type pass. HasContentConverter stays false while the column is
        /// unchecked.
        /// </summary>
        public ConvertInfo ConverterFunction
        {
            get => _converterFunction;
            set
            {
                _converterFunction = value;
                OnPropertyChanged(nameof(ConverterFunction));
                UpdateErrorValue();
                
                HasContentConverter = IsChecked && _converterFunction != null && !string.IsNullOrEmpty(_converterFunction.Content);
            }
        }

        public bool HasContentConverter
        {
            get => _hasContentConverter;
            set
            {
                _hasContentConverter = value;
                OnPropertyChanged(nameof(HasContentConverter));
            }
        }

        public bool EnableConvertButton
        {
            get => _enableConvertButton;
            set
            {
                _enableConvertButton = value;
                OnPropertyChanged(nameof(EnableConvertButton));
            }
        }

        /// <summary>
        /// Cho phep chuyen doi du lieu => cho phep bat chec convert
        /// </summary>
        [JsonIgnore]
        public bool EnableConverter => IsChecked && EnableConvertButton && HasContentConverter && ConverterFunction != null && ConverterFunction.IsValid;

        /// <summary>
        /// HasContentCheckInsert is recomputed only when this property is assigned. Later changes
        /// to IsChecked or IsInsertChecked leave it as it is.
        /// </summary>
        public SimpleConvertInfo CheckInsertFunction
        {
            get => _checkInsertFunction;
            set
            {
                _checkInsertFunction = value;
                OnPropertyChanged(nameof(CheckInsertFunction));
                HasContentCheckInsert = IsChecked && IsInsertChecked && _checkInsertFunction != null && !string.IsNullOrEmpty(_checkInsertFunction.Content);
            }
        }

        public bool HasContentCheckInsert
        {
            get => _hasContentCheckInsert;
            set
            {
                _hasContentCheckInsert = value;
                OnPropertyChanged(nameof(HasContentCheckInsert));
            }
        }

        /// <summary>
        /// As with CheckInsertFunction, HasContentCheckUpdate is derived only at assignment time,
        /// from IsChecked, IsUpdateChecked and the content.
        /// </summary>
        public SimpleConvertInfo CheckUpdateFunction
        {
            get => _checkUpdateFunction;
            set
            {
                _checkUpdateFunction = value;
                OnPropertyChanged(nameof(CheckUpdateFunction));
                HasContentCheckUpdate = IsChecked && IsUpdateChecked && _checkUpdateFunction != null && !string.IsNullOrEmpty(_checkUpdateFunction.Content);
            }
        }

        public bool HasContentCheckUpdate
        {
            get => _hasContentCheckUpdate;
            set
            {
                _hasContentCheckUpdate = value;
                OnPropertyChanged(nameof(HasContentCheckUpdate));
            }
        }

        /// <summary>
        /// Plain runtime holder for the current source value. It raises no notification and is not
        /// serialized.
        /// </summary>
        [JsonIgnore]
        public object SQLDataValue
        {
            get => _sqlDataValue;
            set
            {
                _sqlDataValue = value;
            }
        }

        [JsonIgnore]
        public object MongoDataValue
        {
            get => _mongoDataValue;
            set
            {
                _mongoDataValue = value;
            }
        }

        /// <summary>
        /// Holds a previous MongoDB value next to MongoDataValue. No code in this class reads it.
        /// </summary>
        [JsonIgnore]
        public object OldMongoDataValue
        {
            get => _oldMongoDataValue;
            set
            {
                _oldMongoDataValue = value;
            }
        }
        
        [JsonIgnore]
        public object SubQueryMongoData { get; set; }
        #endregion

        #region Private Method
        /// <summary>
        /// Enabled only when both a target field text (not blank) and a target data type are
        /// chosen.
        /// </summary>
        private void UpdateEnableConvertButton()
        {
            if (!string.IsNullOrWhiteSpace(SelectedFieldItemText) && SelectedFieldDataTypeItem != null)
            {
                EnableConvertButton = true;
            }
            else
            {
                EnableConvertButton = false;
            }
        }

        /// <summary>
        /// An unchecked column is never in error. A checked column is in error when it has no
        /// target field text or no data type. Otherwise it is in error only if the chosen type
        /// matches none of the three lookup tables and is not Null, and no converter with content
        /// is set. For example, "int" mapped to Int64 passes because the second table yields Int64.
        /// "bit" mapped to String fails unless a converter has content, because every table yields
        /// Boolean.
        /// </summary>
        private void UpdateErrorValue()
        {
            if (!_isChecked)
            {
                IsErrorField = false;
                return;
            }
            
            if (string.IsNullOrWhiteSpace(SelectedFieldItemText) || SelectedFieldDataTypeItem == null)
            {
                IsErrorField = true;
                return;
            }

            if (!string.IsNullOrWhiteSpace(SelectedFieldItemText) && SelectedFieldDataTypeItem != null)
            {
                // Each table gives one accepted MongoDB type for the source type, so up to three
                // types plus Null are accepted without a converter.
                if (SelectedFieldDataTypeItem.MongoFieldDataType != ConvertSQLDataTypeToMongodbDataType()
                    && SelectedFieldDataTypeItem.MongoFieldDataType != ConvertSQLDataTypeToMongodbDataType2()
                    && SelectedFieldDataTypeItem.MongoFieldDataType != ConvertSQLDataTypeToMongodbDataType3()
                    && SelectedFieldDataTypeItem.MongoFieldDataType != FieldDataType.Null
                )
                {
                    if (ConverterFunction == null || string.IsNullOrWhiteSpace(ConverterFunction.Content))
                    {
                        IsErrorField = true;
                    }
                    else
                    {
                        IsErrorField = false;
                    }
                }
                else
                {
                    IsErrorField = false;
                }
            }
            else
            {
                IsErrorField = false;
            }
        }

        /// <summary>
        /// Acts only when a converter has content, events are not suppressed, and an owner exists.
        /// If the owner's confirmation returns true, the converter is cleared, which through its
        /// setter recomputes the error and HasContentConverter. Otherwise the converter editor
        /// opens so the user can adapt it.
        /// </summary>
        private void ClearConverterFunction()
        {
            if (!PreventRaiseEvent && HasContentConverter && _mappingModelUI != null)
            {
                if (_mappingModelUI.ClearConverterFunctionContentConfirm(SQLColumnName))
                {
                    ConverterFunction = null;
                }
                else
                {
                    HandleConvertClicked();
                }
            }
        }
        #endregion
        
        /// <summary>
        /// Sets the flag without raising the callback, but the property notification is still
        /// raised. The guard flag is restored right after the assignment.
        /// </summary>
        public void SetIsInsertChecked(bool value)
        {
            _isRaiseCheckChangeEvent = false;
            IsInsertChecked = value;
            _isRaiseCheckChangeEvent = true;
        }
        
        public void SetIsUpdateChecked(bool value)
        {
            _isRaiseCheckChangeEvent = false;
            IsUpdateChecked = value;
            _isRaiseCheckChangeEvent = true;
        }

        public void SetIsUpdateIfNullChecked(bool value)
        {
            _isRaiseCheckChangeEvent = false;
            IsUpdateIfNullChecked = value;
            _isRaiseCheckChangeEvent = true;
        }
        
        public void SetIsInsertNotNullChecked(bool value)
        {
            _isRaiseCheckChangeEvent = false;
            IsInsertNotNullChecked = value;
            _isRaiseCheckChangeEvent = true;
        }

        #region Commands
        [JsonIgnore]
        public ICommand OnConvertClick { get; set; }
        
        [JsonIgnore]
        public ICommand OnCheckInsertClick { get; set; }
        
        [JsonIgnore]
        public ICommand OnCheckUpdateClick { get; set; }
        #endregion

        public MappingColumnInfo()
        {
        }

        /// <summary>
        /// The data-type list is filled only when an owner is given, with one entry per
        /// FieldDataType value named after that value. Without an owner the list stays empty, so
        /// SelectedFieldChanged finds no type. The convert command likewise exists only with an
        /// owner.
        /// </summary>
        public MappingColumnInfo(List<MongoDBFieldInfo> mongoDBFieldInfos, MappingModelUI mappingModelUI = null, Action<MappingColumnInfo, ConverterCheckChangeType> onCheckChanged = null)
        {
            _mappingModelUI = mappingModelUI;
            _onCheckChanged = onCheckChanged;
            MongoDbCollectionFields = new List<MongoDBFieldInfo>();
            if (mongoDBFieldInfos != null)
            {
                foreach (var mongoDbCollectionField in mongoDBFieldInfos)
                {
                    MongoDbCollectionFields.Add(new MongoDBFieldInfo(mongoDbCollectionField));
                }
            }
            
            MongoDbFieldDataTypes = new List<MongoDBFieldInfo>();
            if (_mappingModelUI != null)
            {
                foreach (FieldDataType fieldDataType in Enum.GetValues(typeof(FieldDataType)))
                {
                    MongoDbFieldDataTypes.Add(new MongoDBFieldInfo
                    {
                        MongoFieldName = fieldDataType.ToString(),
                        MongoFieldDataType = fieldDataType
                    });
                }
                
                // Created here only, so HandleConvertClicked never runs from this command without
                // an owner.
                OnConvertClick = new MyICommand(HandleConvertClicked);
            }
            
            // These commands report which operation, Insert or Update, the user clicked, unlike
            // the setters, which report None.
            if (onCheckChanged != null)
            {
                OnCheckInsertClick = new MyICommand(() => { _onCheckChanged.Invoke(this, ConverterCheckChangeType.Insert); });
                OnCheckUpdateClick = new MyICommand(() => { _onCheckChanged.Invoke(this, ConverterCheckChangeType.Update); });
            }
        }

        private void HandleConvertClicked()
        {
            _mappingModelUI.HandleConvertFieldValueClicked(this);
        }

        /// <summary>
        /// List.Find returns null when no entry has the field's type, and the setter then marks a
        /// checked column as in error. For example, with no owner the type list is empty, so every
        /// selection clears the type.
        /// </summary>
        private void SelectedFieldChanged()
        {
            if (SelectedFieldItem != null && MongoDbFieldDataTypes != null)
            {
                SelectedFieldDataTypeItem = MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == SelectedFieldItem.MongoFieldDataType);
            }
        }

        /// <summary>
        /// Dispatches on the integer value of ServerTypeEnum. An unknown server type returns false
        /// and leaves index unchanged. In every parser, index advances only after the null-name
        /// check, so rows without a column name use no position. For example, rows "A", null, "B"
        /// starting at 0 give A 0 and B 1, and index ends at 2.
        /// </summary>
        public bool Parse(int serverType, DataRow row, ref int index)
        {
            if (serverType == (int)ServerTypeEnum.SQLServer)
            {
                return ParseSQL(row, ref index);
            }
            if (serverType == (int)ServerTypeEnum.Oracle)
            {
                return ParseOracle(row, ref index);
            }
            if (serverType == (int)ServerTypeEnum.Excel)
            {
                return ParseExcel(row, ref index);
            }
            if (serverType == (int)ServerTypeEnum.CSV)
            {
                return ParseCSV(row, ref index);
            }
            if (serverType == (int)ServerTypeEnum.API)
            {
                return ParseApi(row, ref index);
            }
            return false;
        }

        /// <summary>
        /// Reads the row's COLUMN_NAME, IS_NULLABLE, DATA_TYPE and the length or precision columns.
        /// It returns false, changing nothing, when the column name is DBNull.
        /// </summary>
        public bool ParseSQL(DataRow row, ref int index)
        {
            if (row["COLUMN_NAME"] is DBNull) return false;
            // A missing nullability value counts as nullable. Otherwise only the exact text "YES"
            // counts.
            SQLDataTypeIsNullable = (row["IS_NULLABLE"] is DBNull || row["IS_NULLABLE"].ToString() == "YES");
            Index = index++;
            SQLColumnName = row["COLUMN_NAME"].ToString();
            SQLColumnDataType = row["DATA_TYPE"] is DBNull ? "" : row["DATA_TYPE"].ToString();
            // Which column supplies the length depends on the type family. A
            // CHARACTER_MAXIMUM_LENGTH of -1, which SQL Server uses for MAX types, is later shown
            // as MAX by SQLColumnDataTypeName.
            if (SQLColumnDataType == "varchar" || SQLColumnDataType == "nvarchar" || SQLColumnDataType == "char" || SQLColumnDataType == "nchar" || SQLColumnDataType == "binary" || SQLColumnDataType == "varbinary")
                SQLColumnDataTypeLength = row["CHARACTER_MAXIMUM_LENGTH"] is DBNull ? "" : row["CHARACTER_MAXIMUM_LENGTH"].ToString();
            else if (SQLColumnDataType == "datetime2" || SQLColumnDataType == "datetimeoffset" || SQLColumnDataType == "time")
                SQLColumnDataTypeLength = row["DATETIME_PRECISION"] is DBNull ? "" : row["DATETIME_PRECISION"].ToString();
            else if (SQLColumnDataType == "decimal" || SQLColumnDataType == "numeric")
            {
                // Precision and scale are joined as text. For example, precision 18 and scale 2
                // give "18, 2". Types outside these families leave the length as it was, which is
                // null on a new instance.
                SQLColumnDataTypeLength = row["NUMERIC_PRECISION"] is DBNull ? "" : row["NUMERIC_PRECISION"].ToString();
                if (!(row["NUMERIC_SCALE"] is DBNull))
                    SQLColumnDataTypeLength += $", {row["NUMERIC_SCALE"]}";
            }

            return true;
        }

        public bool ParseOracle(DataRow row, ref int index)
        {
            if (row["COLUMN_NAME"] is DBNull) return false;
            // Reads the Oracle-style NULLABLE flag, where DBNull or "Y" means nullable.
            SQLDataTypeIsNullable = (row["NULLABLE"] is DBNull || row["NULLABLE"].ToString() == "Y");
            Index = index++;
            SQLColumnName = row["COLUMN_NAME"].ToString();
            // Lowercased so that the lowercase names in the branches below, IsOrderColumn and the
            // type tables all match.
            SQLColumnDataType = row["DATA_TYPE"] is DBNull ? "" : row["DATA_TYPE"].ToString().ToLower();
            if (SQLColumnDataType == "varchar" || SQLColumnDataType == "varchar2" || SQLColumnDataType == "nvarchar2" || SQLColumnDataType == "nvarchar" || SQLColumnDataType == "char" || SQLColumnDataType == "nchar" || SQLColumnDataType == "binary" || SQLColumnDataType == "blob" || SQLColumnDataType == "clob" || SQLColumnDataType == "varbinary")
                SQLColumnDataTypeLength = row["DATA_LENGTH"] is DBNull ? "" : row["DATA_LENGTH"].ToString();
            else if (SQLColumnDataType == "datetime2" || SQLColumnDataType == "datetimeoffset" || SQLColumnDataType == "time")
                SQLColumnDataTypeLength = row["DATA_PRECISION"] is DBNull ? "" : row["DATA_PRECISION"].ToString();
            else if (SQLColumnDataType == "decimal" || SQLColumnDataType == "numeric" || SQLColumnDataType == "number")
            {
                // A missing precision defaults to "38". For example, NUMBER with no precision or
                // scale gives "38", and NUMBER with precision 10 and scale 0 gives "10, 0".
                SQLColumnDataTypeLength = row["DATA_PRECISION"] is DBNull ? "38" : row["DATA_PRECISION"].ToString();
                if (!(row["DATA_SCALE"] is DBNull))
                    SQLColumnDataTypeLength += $", {row["DATA_SCALE"]}";
            }
            else if (SQLColumnDataType == "timestamp(3)")
            {
                // The precision is split off into the length so that the plain "timestamp" entries
                // in IsOrderColumn and the type tables match.
                SQLColumnDataType = "timestamp";
                SQLColumnDataTypeLength = "3";
            }
            else if (SQLColumnDataType == "timestamp(2)")
            {
                SQLColumnDataType = "timestamp";
                SQLColumnDataTypeLength = "2";
            }

            return true;
        }

        /// <summary>
        /// File sources carry no length, and the type can be edited later. int.Parse throws a
        /// FormatException when INDEX is missing or not a number, because DBNull converts to an
        /// empty string.
        /// </summary>
        public bool ParseExcel(DataRow row, ref int index)
        {
            if (row["COLUMN_NAME"] is DBNull) return false;

            SQLDataTypeIsNullable = true;
            Index = index++;
            DataIndex = int.Parse(row["INDEX"].ToString());
            SQLColumnName = row["COLUMN_NAME"].ToString();
            SQLColumnDataType = row["DATA_TYPE"] is DBNull ? "" : row["DATA_TYPE"].ToString().ToLower();

            AllowChangeSQLDataType = true;
            
            return true;
        }

        public bool ParseCSV(DataRow row, ref int index)
        {
            if (row["COLUMN_NAME"] is DBNull) return false;

            // Nullable only when the text is "true" in any casing, so a DBNull value (empty text)
            // means not nullable.
            SQLDataTypeIsNullable = row["IS_NULLABLE"].ToString().ToLower() == "true";
            Index = index++;
            DataIndex = int.Parse(row["INDEX"].ToString());
            SQLColumnName = row["COLUMN_NAME"].ToString();
            SQLColumnDataType = row["DATA_TYPE"] is DBNull ? "" : row["DATA_TYPE"].ToString().ToLower();

            AllowChangeSQLDataType = true;
            
            return true;
        }

        /// <summary>
        /// Same as ParseCSV, but the column name can also be changed.
        /// </summary>
        public bool ParseApi(DataRow row, ref int index)
        {
            if (row["COLUMN_NAME"] is DBNull) return false;

            SQLDataTypeIsNullable = row["IS_NULLABLE"].ToString().ToLower() == "true";
            Index = index++;
            DataIndex = int.Parse(row["INDEX"].ToString());
            SQLColumnName = row["COLUMN_NAME"].ToString();
            SQLColumnDataType = row["DATA_TYPE"] is DBNull ? "" : row["DATA_TYPE"].ToString().ToLower();

            AllowChangeSQLDataType = true;
            AllowChangeSQLColumnName = true;
            
            return true;
        }
        
        /// <summary>
        /// Sets up a blank column added by the user. The type "string" maps to String in the first
        /// type table, and both the name and the type can be edited.
        /// </summary>
        public void AddNew(int index)
        {
            SQLDataTypeIsNullable = true;
            Index = index;
            DataIndex = index;
            SQLColumnName = "";
            SQLColumnDataType = "string";

            AllowChangeSQLDataType = true;
            AllowChangeSQLColumnName = true;
        }
        
        /// <summary>
        /// Places the custom column right after its source column and copies the source's target
        /// mapping. The update flag is written to the field directly so that no callback fires. The
        /// type "none" falls to the default case in all three type tables.
        /// </summary>
        public void SetCustomColumnInfo(MappingColumnInfo src)
        {
            Index = src.Index + 1;
            IsCustomColumn = true;

            _isUpdateChecked = false;
            OnPropertyChanged(nameof(IsUpdateChecked));
            
            // The SelectedFieldItemText and SelectedFieldDataTypeItem setters further down
            // recompute the convert button and error state from these copied values.
            SQLColumnName = "[Custom column]";
            SQLColumnDataType = "none";
            MongoFieldDataType = src.MongoFieldDataType;
            MongoFieldName = src.MongoFieldName;
            SelectedFieldItemText = src.SelectedFieldItemText;
            SelectedFieldDataTypeItem = new MongoDBFieldInfo(src.SelectedFieldDataTypeItem);
            EnableConvertButton = src.EnableConvertButton;
        }

        /// <summary>
        /// Copies only the position, the schema and the insert/update flags, not IsChecked or the
        /// target mapping. PreventRaiseEvent keeps the owner from being called, but the check
        /// setters still raise the callback, because they test _isRaiseCheckChangeEvent instead.
        /// </summary>
        public void CopyFrom(MappingColumnInfo src)
        {
            PreventRaiseEvent = true;
            
            Index = src.Index;
            DataIndex = src.DataIndex;
            IsCustomColumn = src.IsCustomColumn;
            IsDuplicateColumn = src.IsDuplicateColumn;

            SQLColumnName = src.SQLColumnName;
            SQLColumnDataType = src.SQLColumnDataType;
            SQLColumnDataTypeLength = src.SQLColumnDataTypeLength;
            SQLDataTypeIsNullable = src.SQLDataTypeIsNullable;
            IsUpdateIfNullChecked = src.IsUpdateIfNullChecked;
            IsUpdateChecked = src.IsUpdateChecked;
            IsInsertChecked = src.IsInsertChecked;
            IsInsertNotNullChecked = src.IsInsertNotNullChecked;
            AllowChangeSQLDataType = src.AllowChangeSQLDataType;
            AllowChangeSQLColumnName = src.AllowChangeSQLColumnName;
            
            PreventRaiseEvent = false;
        }

        /// <summary>
        /// Builds a copy whose field list, owner and callback can differ from this item's. With the
        /// default arguments the copy has no owner, so it has no data-type list and no convert
        /// command. Object initializers run in source order, so PreventRaiseEvent is set before the
        /// other setters run.
        /// </summary>
        public MappingColumnInfo Clone(Action<MappingColumnInfo, ConverterCheckChangeType> onCheckChanged = null, MappingModelUI mappingModelUI = null, List<MongoDBFieldInfo> mongoDbCollectionFields = null)
        {
            var newItem = new MappingColumnInfo(mongoDbCollectionFields == null ? MongoDbCollectionFields : mongoDbCollectionFields, mappingModelUI, onCheckChanged)
            {
                PreventRaiseEvent = true,
                
                Index = Index,
                DataIndex = DataIndex,
                IsCustomColumn = IsCustomColumn,
                IsDuplicateColumn = IsDuplicateColumn,
                IsChecked = IsChecked,
                IsUpdateIfNullChecked = IsUpdateIfNullChecked,
                IsUpdateChecked = IsUpdateChecked,
                IsInsertChecked = IsInsertChecked,
                IsInsertNotNullChecked = IsInsertNotNullChecked,
                IsErrorField = IsErrorField,
                SQLColumnName = SQLColumnName,
                SQLColumnDataType = SQLColumnDataType,
                SQLColumnDataTypeLength = SQLColumnDataTypeLength,
                SQLDataTypeIsNullable = SQLDataTypeIsNullable,
                AllowChangeSQLDataType = AllowChangeSQLDataType,
                AllowChangeSQLColumnName = AllowChangeSQLColumnName,
                MongoFieldDataType = MongoFieldDataType,
                MongoFieldName = MongoFieldName,
                SelectedFieldItemText = SelectedFieldItemText
            };
            // Assigned after the initializer. Its setter runs UpdateErrorValue, so the copied
            // IsErrorField is replaced by a value computed from the cloned state. The converter
            // clear is skipped because PreventRaiseEvent is still true.
            newItem.SelectedFieldDataTypeItem = SelectedFieldDataTypeItem != null ? new MongoDBFieldInfo(SelectedFieldDataTypeItem) : null;
            newItem.ConverterFunction = ConverterFunction != null ? new ConvertInfo(ConverterFunction) : null;
            newItem.CheckInsertFunction = CheckInsertFunction != null ? new SimpleConvertInfo(CheckInsertFunction) : null;
            newItem.CheckUpdateFunction = CheckUpdateFunction != null ? new SimpleConvertInfo(CheckUpdateFunction) : null;
            // These are copied last so that they overwrite the values the setters above derived,
            // leaving the clone with this item's button and converter flags.
            newItem.HasContentConverter = HasContentConverter;
            newItem.EnableConvertButton = EnableConvertButton;
            // Re-enables owner notifications once the copy is complete.
            newItem.PreventRaiseEvent = false;
            return newItem;
        }

        /// <summary>
        /// Returns false for any column whose type can be edited (Excel, CSV, API and added
        /// columns). Integer and date/time source types return true. String source types return
        /// true only when checked and mapped to DateTime, Int32 or Int64. For example, a checked
        /// "nvarchar" mapped to Int64 returns true.
        /// </summary>
        public bool IsOrderColumn()
        {
            if (AllowChangeSQLDataType) return false;
            
            switch (SQLColumnDataType)
            {
                case "bigint":
                case "long":
                    return true;
                case "date":
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                case "timestamp":
                    return true;
                case "datetimeoffset":
                    return true;
                case "int":
                case "number":
                    return true;
                case "smallint":
                    return true;
                case "time":
                    return true;
                case "tinyint":
                    return true;
                case "varchar":
                case "varchar2":
                case "nvarchar2":
                case "nvarchar":
                case "char":
                {
                    if (IsChecked && SelectedFieldDataTypeName == "DateTime") return true;
                    if (IsChecked && (SelectedFieldDataTypeName == "Int32" || SelectedFieldDataTypeName == "Int64")) return true;
                    return false;
                }
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// First accepted-type table. It covers SQL Server and Oracle names as well as names such
        /// as "string", "int32" and "double" used by the editable sources. Unknown names give
        /// Object.
        /// </summary>
        private FieldDataType ConvertSQLDataTypeToMongodbDataType()
        {
            switch (SQLColumnDataType)
            {
                case "varchar":
                case "varchar2":
                case "nvarchar2":
                case "nvarchar":
                case "ntext":
                case "text":
                case "xml":
                case "rowid":
                case "urowid":
                    return FieldDataType.String;
                case "char":
                case "nchar":
                    return FieldDataType.String;
                case "binary":
                case "varbinary":
                case "blob":
                case "clob":
                case "bfile":
                case "long raw":
                    return FieldDataType.Binary;
                case "bit":
                    return FieldDataType.Boolean;
                case "bigint":
                    return FieldDataType.Int64;
                case "date":
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                    return FieldDataType.DateTime;
                case "datetimeoffset":
                    return FieldDataType.Int64;
                case "decimal":
                case "money":
                case "numeric":
                case "smallmoney":
                    return FieldDataType.Decimal;
                case "filestream":
                case "image":
                case "rowversion":
                    return FieldDataType.Binary;
                case "timestamp":
                    return FieldDataType.Binary;
                case "float":
                    return FieldDataType.Double;
                case "int":
                    return FieldDataType.Int32;
                case "real":
                    return FieldDataType.Double;
                case "smallint":
                    return FieldDataType.Int32;
                case "sql_variant":
                    return FieldDataType.Object;
                case "time":
                    return FieldDataType.DateTime;
                case "tinyint":
                    return FieldDataType.Int32;
                case "uniqueidentifier":
                    return FieldDataType.Guid;
                case "number":
                    return FieldDataType.Int32;
                case "long":
                    return FieldDataType.Int64;
                case "string":
                    return FieldDataType.String;
                case "int32":
                    return FieldDataType.Int32;
                case "int64":
                    return FieldDataType.Int64;
                case "double":
                    return FieldDataType.Double;
                default:
                    return FieldDataType.Object;
            }
        }
        
        /// <summary>
        /// Second accepted-type table, giving an alternative MongoDB type for many source types.
        /// For example, "int" gives Int64 here but Int32 in the first table. Unknown names give
        /// BsonValue.
        /// </summary>
        private FieldDataType ConvertSQLDataTypeToMongodbDataType2()
        {
            switch (SQLColumnDataType)
            {
                case "varchar":
                case "varchar2":
                case "nvarchar2":
                case "nvarchar":
                case "ntext":
                case "text":
                case "xml":
                    return FieldDataType.String;
                case "char":
                case "nchar":
                    return FieldDataType.String;
                case "binary":
                case "varbinary":
                case "blob":
                case "clob":
                case "bfile":
                case "long raw":
                    return FieldDataType.Binary;
                case "bit":
                    return FieldDataType.Boolean;
                case "bigint":
                    return FieldDataType.Int32;
                case "date":
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                    return FieldDataType.Timestamp;
                case "datetimeoffset":
                    return FieldDataType.Int32;
                case "decimal":
                case "money":
                case "numeric":
                case "smallmoney":
                    return FieldDataType.Decimal128;
                case "filestream":
                case "image":
                case "rowversion":
                    return FieldDataType.Binary;
                case "timestamp":
                    return FieldDataType.DateTime;
                case "float":
                    return FieldDataType.Double;
                case "int":
                    return FieldDataType.Int64;
                case "real":
                    return FieldDataType.Double;
                case "smallint":
                    return FieldDataType.Int64;
                case "sql_variant":
                    return FieldDataType.Object;
                case "time":
                    return FieldDataType.Timestamp;
                case "tinyint":
                    return FieldDataType.Int64;
                case "uniqueidentifier":
                    return FieldDataType.Guid;
                case "number":
                    return FieldDataType.Int64;
                case "string":
                    return FieldDataType.Object;
                case "int32":
                    return FieldDataType.Int64;
                case "int64":
                    return FieldDataType.Int32;
                case "double":
                    return FieldDataType.Decimal;
                default:
                    return FieldDataType.BsonValue;
            }
        }
        
        /// <summary>
        /// Third accepted-type table. It has no entries for "rowid", "urowid", "long", "string",
        /// "int32", "int64" or "double", so those fall to BsonValue here.
        /// </summary>
        private FieldDataType ConvertSQLDataTypeToMongodbDataType3()
        {
            switch (SQLColumnDataType)
            {
                case "varchar":
                case "varchar2":
                case "nvarchar2":
                case "nvarchar":
                case "ntext":
                case "text":
                case "xml":
                    return FieldDataType.String;
                case "char":
                case "nchar":
                    return FieldDataType.String;
                case "binary":
                case "varbinary":
                case "blob":
                case "clob":
                case "bfile":
                case "long raw":
                    return FieldDataType.Binary;
                case "bit":
                    return FieldDataType.Boolean;
                case "bigint":
                    return FieldDataType.Int32;
                case "date":
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                    return FieldDataType.Date;
                case "datetimeoffset":
                    return FieldDataType.Int32;
                case "decimal":
                case "money":
                case "numeric":
                case "smallmoney":
                    return FieldDataType.Decimal128;
                case "filestream":
                case "image":
                case "rowversion":
                    return FieldDataType.Binary;
                case "timestamp":
                    return FieldDataType.Timestamp;
                case "float":
                    return FieldDataType.Double;
                case "int":
                    return FieldDataType.Int64;
                case "real":
                    return FieldDataType.Double;
                case "smallint":
                    return FieldDataType.Int64;
                case "sql_variant":
                    return FieldDataType.Object;
                case "time":
                    return FieldDataType.Timestamp;
                case "tinyint":
                    return FieldDataType.Int64;
                case "uniqueidentifier":
                    return FieldDataType.Guid;
                case "number":
                    return FieldDataType.Decimal;
                default:
                    return FieldDataType.BsonValue;
            }
        }

        /// <summary>
        /// Returns the source column name, which is null on an instance that has not been parsed.
        /// </summary>
        public override string ToString()
        {
            return SQLColumnName;
        }
    }
}
