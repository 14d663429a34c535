/*
 * Backs the dialog where a column's converter or checker code is edited. It builds the read-only
 * C# method signature shown above the code box, lists the sub and data queries that can feed a
 * converter, and tracks the condition-filter rows that link such a query to the mapped table. The
 * setters for converter type, references type, reference columns and the mongo-value flag re-run
 * UpdateFunctionHeader and/or UpdateEnableCodeTextBox, so the header and the code box's enabled
 * state follow every change. Selecting a query runs UpdateWhenSubQuerySelected, which fills the
 * column lists and decides whether condition filters show. Three constructors cover a column
 * converter, a column checker and a column-less HasUpdate check, and Save and Close only forward
 * to actions supplied by the host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Interfaces;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.ViewModels
{
    /// <summary>
    /// Save and Close do no work of their own; they only call the OnYesClick and OnCloseClick
    /// actions that the host assigns.
    /// </summary>
    public class ConvertFieldValueViewModel : BaseViewModel, IDialogContent
    {
        private ConvertFieldValueTypeEnum _convertFieldValueType;

        public ConvertFieldValueTypeEnum ConvertFieldValueType
        {
            get => _convertFieldValueType;
            // Changing the type re-runs both dependent checks. Switching to SubQuery with no query
            // selected disables the code box, and the header moves between the plain Convert
            // signature and the sub-query forms.
            set
            {
                _convertFieldValueType = value;
                OnPropertyChanged(nameof(ConvertFieldValueType));
                UpdateEnableCodeTextBox();
                UpdateFunctionHeader();
            }
        }

        private string _functionHeader;
        public string FunctionHeader
        {
            get => _functionHeader;
            set
            {
                _functionHeader = value;
                OnPropertyChanged(nameof(FunctionHeader));
            }
        }

        private string _functionContent;
        public string FunctionContent
        {
            get => _functionContent;
            set
            {
                _functionContent = value;
                OnPropertyChanged(nameof(FunctionContent));
            }
        }

        /// <summary>
        /// Each item's value is a query Id from AppSetting's QueryList. UpdateWhenSubQuerySelected
        /// and UpdateFunctionHeader look the query up again by that Id rather than keeping a
        /// reference to it.
        /// </summary>
        private ObservableCollection<ComboboxItem<Guid>> _subQueries;
        public ObservableCollection<ComboboxItem<Guid>> SubQueries
        {
            get => _subQueries;
            set
            {
                _subQueries = value;
                OnPropertyChanged(nameof(SubQueries));
            }
        }

        private ComboboxItem<Guid> _subQuerySelected;
        public ComboboxItem<Guid> SubQuerySelected
        {
            get => _subQuerySelected;
            // Every assignment, including null, goes through UpdateWhenSubQuerySelected, which
            // rebuilds the header, the column lists, the visibility flags and the code-box state.
            set
            {
                _subQuerySelected = value;
                OnPropertyChanged(nameof(SubQuerySelected));
                UpdateWhenSubQuerySelected();
            }
        }

        /// <summary>
        /// Starts as true. UpdateEnableCodeTextBox recomputes it after each change that can decide
        /// whether enough has been chosen for code to be written.
        /// </summary>
        private bool _isEnableCodeTextBox = true;
        public bool IsEnableCodeTextBox
        {
            get => _isEnableCodeTextBox;
            set
            {
                _isEnableCodeTextBox = value;
                OnPropertyChanged(nameof(IsEnableCodeTextBox));
            }
        }

        private bool _isEnableSelectType = true;

        /// <summary>
        /// Set to false by the checker header, the custom-column header and the HasUpdate header.
        /// Nothing in this class sets it back to true.
        /// </summary>
        public bool IsEnableSelectType
        {
            get => _isEnableSelectType;
            set
            {
                _isEnableSelectType = value;
                OnPropertyChanged(nameof(IsEnableSelectType));
            }
        }


        /// <summary>
        /// Written only by HandleWhenKeyComboboxSelectedItem, which keeps one entry per row Id, and
        /// pruned by HandleDeleteConditionFilter. UpdateEnableCodeTextBox does not read this list;
        /// it inspects the rows in ConditionFilterComboboxs.
        /// </summary>
        public List<ConditionFilterInfo> ConditionFilterSelecteds { get; set; } = new List<ConditionFilterInfo>();

        private ObservableCollection<ComboboxItem<SQLOperatorEnum>> _conditionFilterOperators;

        private bool _isVisibileConditionFilter;

        /// <summary>
        /// Set only by UpdateWhenSubQuerySelected. Besides driving the UI, it gates the filter
        /// check in UpdateEnableCodeTextBox and decides whether LoadSubQueryList restores the saved
        /// filters or drops them.
        /// </summary>
        public bool IsVisibileConditionFilter
        {
            get => _isVisibileConditionFilter;
            set
            {
                _isVisibileConditionFilter = value;
                OnPropertyChanged(nameof(IsVisibileConditionFilter));
            }
        }

        private bool _isVisibileReferences;

        /// <summary>
        /// Becomes true once a selected query is found and false when the selection is cleared. A
        /// selected Id that is missing from QueryList leaves the flag unchanged, because of the
        /// early return.
        /// </summary>
        public bool IsVisibileReferences
        {
            get => _isVisibileReferences;
            set
            {
                _isVisibileReferences = value;
                OnPropertyChanged(nameof(IsVisibileReferences));
            }
        }

        private bool _visibleCompareValue;
        /// <summary>
        /// Only the first constructor can make this true, and only when the column's
        /// SelectedFieldDataTypeName is exactly "DateTime".
        /// </summary>
        public bool VisibleCompareValue
        {
            get => _visibleCompareValue;
            set
            {
                _visibleCompareValue = value;
                OnPropertyChanged(nameof(VisibleCompareValue));
            }
        }

        private int _selectedCompareValue;
        public int SelectedCompareValue
        {
            get => _selectedCompareValue;
            set
            {
                _selectedCompareValue = value;
                OnPropertyChanged(nameof(SelectedCompareValue));
            }
        }

        private ReferencesTypeEnum _referencesType;
        public ReferencesTypeEnum ReferencesType
        {
            get => _referencesType;
            set
            {
                _referencesType = value;
                OnPropertyChanged(nameof(ReferencesType));
                UpdateEnableCodeTextBox();
                UpdateFunctionHeader();
            }
        }

        private int _referencesTypeColumnIndex = -1;

        /// <summary>
        /// A value of -1 means no column has been chosen. With OneToMany references,
        /// UpdateEnableCodeTextBox keeps the code box disabled while this is -1. This matches the
        /// blank -1 entry placed at the head of MappingColumns.
        /// </summary>
        public int ReferencesTypeColumnIndex
        {
            get => _referencesTypeColumnIndex;
            set
            {
                _referencesTypeColumnIndex = value;
                OnPropertyChanged(nameof(ReferencesTypeColumnIndex));
                UpdateEnableCodeTextBox();
            }
        }

        private int _referencesTypeColumnIndex2 = -1;

        public int ReferencesTypeColumnIndex2
        {
            get => _referencesTypeColumnIndex2;
            // The setter re-runs UpdateEnableCodeTextBox, but that method reads only
            // ReferencesTypeColumnIndex, so changing this value alone never changes its result.
            set
            {
                _referencesTypeColumnIndex2 = value;
                OnPropertyChanged(nameof(ReferencesTypeColumnIndex2));
                UpdateEnableCodeTextBox();
            }
        }

        private bool _useMongoValue;

        public bool UseMongoValue
        {
            get => _useMongoValue;
            // When true, every Convert header gains the mongoValue and mongoData parameters built
            // by GetMongoValueType. The IsValid and HasUpdate headers ignore this flag.
            set
            {
                _useMongoValue = value;
                OnPropertyChanged(nameof(UseMongoValue));
                UpdateFunctionHeader();
            }
        }

        private bool _isChecker = false;

        /// <summary>
        /// The checker constructors set this before building any header, so UpdateFunctionHeader
        /// emits the IsValid signature instead of Convert.
        /// </summary>
        public bool IsChecker
        {
            get => _isChecker;
            set
            {
                _isChecker = value;
                OnPropertyChanged(nameof(IsChecker));
            }
        }

        public System.Windows.Input.ICommand OnSave { get; set; }
        public System.Windows.Input.ICommand OnClose { get; set; }

        public System.Windows.Input.ICommand OnAddNewConditionFilter { get; set; }
        public System.Windows.Input.ICommand OnDeleteConditionFilter { get; set; }

        private Action _onCloseClick;

        public Action OnCloseClick
        {
            get => _onCloseClick;
            set => _onCloseClick = value;
        }

        private Action _onYesClick;

        public Action OnYesClick
        {
            get => _onYesClick;
            set => _onYesClick = value;
        }

        /// <summary>
        /// Any non-whitespace code makes this true. Null, empty or whitespace-only content counts
        /// as nothing written.
        /// </summary>
        public bool ConfirmWhenClose => !string.IsNullOrWhiteSpace(FunctionContent);
        
        private ObservableCollection<ConditionComboboxItemList<System.Object>> _conditionFilterComboboxs;
        /// <summary>
        /// Each constructor seeds this with a single row. HandleAddNewConditionFilter and
        /// HandleDeleteConditionFilter grow and shrink it, and UpdateEnableCodeTextBox treats a row
        /// with -1 on either side as incomplete.
        /// </summary>
        public ObservableCollection<ConditionComboboxItemList<System.Object>> ConditionFilterComboboxs
        {
            get => _conditionFilterComboboxs;
            set
            {
                _conditionFilterComboboxs = value;
                OnPropertyChanged(nameof(ConditionFilterComboboxs));
            }
        }

        public ObservableCollection<ComboboxItem<SQLOperatorEnum>> ConditionFilterOperators
        {
            get => _conditionFilterOperators;
            set
            {
                _conditionFilterOperators = value;
                OnPropertyChanged(nameof(ConditionFilterOperators));
            }
        }

        private ObservableCollection<ComboboxItem<System.Int32>> _subQueryMappingColumns;
        public ObservableCollection<ComboboxItem<System.Int32>> SubQueryMappingColumns
        {
            get => _subQueryMappingColumns;
            set
            {
                _subQueryMappingColumns = value;
                OnPropertyChanged(nameof(SubQueryMappingColumns));
            }
        }
        private ObservableCollection<ComboboxItem<System.Int32>> _mappingColumns;

        /// <summary>
        /// Built on the first query selection from the mapped table's columns and not rebuilt
        /// afterwards, since UpdateWhenSubQuerySelected fills it only while it is null.
        /// </summary>
        public ObservableCollection<ComboboxItem<System.Int32>> MappingColumns
        {
            get => _mappingColumns;
            set
            {
                _mappingColumns = value;
                OnPropertyChanged(nameof(MappingColumns));
            }
        }

        /// <summary>
        /// This is null only in the HasUpdate constructor. That is safe there because
        /// UpdateFunctionHeader returns early and LoadSubQueryList, which dereferences it, is never
        /// called.
        /// </summary>
        private MappingColumnInfo _columnInfo;
        private MappingModelUI _mappingModel;

        /// <summary>
        /// When false, the IsValid header also receives the mongoData dictionary. In the insert
        /// case that parameter is left out.
        /// </summary>
        private bool _isInsertChecker;

        /// <summary>
        /// Loads an existing converter, or defaults to Function with OneToOne references and no
        /// reference columns when the column has none. The first UpdateFunctionHeader call runs
        /// before any property is set, and each setter below rebuilds the header again as the
        /// loaded values arrive.
        /// </summary>
        public ConvertFieldValueViewModel(MappingColumnInfo columnInfo, MappingModelUI mappingModel)
        {
            _columnInfo = columnInfo;
            _mappingModel = mappingModel;

            UpdateFunctionHeader();

            
            FunctionContent = columnInfo.ConverterFunction != null ? columnInfo.ConverterFunction.Content : "";
            ConvertFieldValueType = columnInfo.ConverterFunction != null
                ? columnInfo.ConverterFunction.Type
                : ConvertFieldValueTypeEnum.Function;
            ReferencesType = columnInfo.ConverterFunction != null
                ? columnInfo.ConverterFunction.ReferencesType
                : ReferencesTypeEnum.OneToOne;
            ReferencesTypeColumnIndex = columnInfo.ConverterFunction != null
                ? columnInfo.ConverterFunction.ReferencesColumnIndex
                : -1;
            ReferencesTypeColumnIndex2 = columnInfo.ConverterFunction != null
                ? columnInfo.ConverterFunction.ReferencesColumnIndex2
                : -1;
            UseMongoValue = columnInfo.ConverterFunction != null ? columnInfo.ConverterFunction.UseMongoValue : false;
            VisibleCompareValue = columnInfo.SelectedFieldDataTypeName == "DateTime";
            SelectedCompareValue = columnInfo.ConverterFunction != null
                ? columnInfo.ConverterFunction.SelectedCompareValue
                : 0;

            // The operator list always holds these two entries, AND then OR, so a row's
            // SelectedIndex of 0 or 1 picks between them.
            ConditionFilterOperators = new ObservableCollection<ComboboxItem<SQLOperatorEnum>>();
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.AND, "And"));
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.OR, "Or"));

            ConditionFilterComboboxs = new ObservableCollection<ConditionComboboxItemList<System.Object>>();
            // A single empty row must exist before LoadSubQueryList runs, because restoring saved
            // filters writes straight into row 0.
            ConditionFilterComboboxs.Add(new ConditionComboboxItemList<System.Object>(0, false,
                HandleWhenKeyComboboxSelectedItem));
            ConditionFilterSelecteds = new List<ConditionFilterInfo>();


            OnSave = new MyICommand(HandleSave);
            OnClose = new MyICommand(HandleClose);
            OnAddNewConditionFilter = new MyICommand(HandleAddNewConditionFilter);
            OnDeleteConditionFilter = new MyICommand<ConditionComboboxItemList<System.Object>>(
                HandleDeleteConditionFilter);

            // This must run last. Restoring the saved selection triggers
            // UpdateWhenSubQuerySelected, which needs _mappingModel, and may fill or add rows in
            // ConditionFilterComboboxs created above.
            LoadSubQueryList();
        }

        /// <summary>
        /// Edits a column checker. Only the checker's Content is loaded, and the type, references
        /// and compare settings are reset to defaults. LoadSubQueryList still reads the column's
        /// own ConverterFunction, so a sub query saved on the column is selected here too.
        /// </summary>
        public ConvertFieldValueViewModel(MappingColumnInfo columnInfo, MappingModelUI mappingModel,
            SimpleConvertInfo converterFunction, bool isInsertChecker)
        {
            _columnInfo = columnInfo;
            _mappingModel = mappingModel;
            _isInsertChecker = isInsertChecker;
            // Must be set before UpdateFunctionHeader so the first header built is the IsValid
            // form.
            IsChecker = true;

            UpdateFunctionHeader();


            FunctionContent = converterFunction != null ? converterFunction.Content : "";
            ConvertFieldValueType = ConvertFieldValueTypeEnum.Function;
            ReferencesType = ReferencesTypeEnum.OneToOne;
            ReferencesTypeColumnIndex = -1;
            ReferencesTypeColumnIndex2 = -1;
            UseMongoValue = false;
            VisibleCompareValue = false;
            SelectedCompareValue = 0;

            ConditionFilterOperators = new ObservableCollection<ComboboxItem<SQLOperatorEnum>>();
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.AND, "And"));
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.OR, "Or"));

            ConditionFilterComboboxs = new ObservableCollection<ConditionComboboxItemList<System.Object>>();
            ConditionFilterComboboxs.Add(new ConditionComboboxItemList<System.Object>(0, false,
                HandleWhenKeyComboboxSelectedItem));
            ConditionFilterSelecteds = new List<ConditionFilterInfo>();


            OnSave = new MyICommand(HandleSave);
            OnClose = new MyICommand(HandleClose);
            OnAddNewConditionFilter = new MyICommand(HandleAddNewConditionFilter);
            OnDeleteConditionFilter = new MyICommand<ConditionComboboxItemList<System.Object>>(
                HandleDeleteConditionFilter);
            LoadSubQueryList();
        }

        /// <summary>
        /// Edits a row-level update check that has no column. _columnInfo stays null, so
        /// UpdateFunctionHeader does nothing. Only the HasUpdate signature from
        /// UpdateHasUpdateFunctionHeader is shown.
        /// </summary>
        public ConvertFieldValueViewModel(SimpleConvertInfo converterFunction, bool isInsertChecker)
        {
            _isInsertChecker = isInsertChecker;
            IsChecker = true;

            UpdateHasUpdateFunctionHeader();


            FunctionContent = converterFunction != null ? converterFunction.Content : "";
            // These setters still run UpdateEnableCodeTextBox. With the type fixed to Function,
            // the code box stays enabled.
            ConvertFieldValueType = ConvertFieldValueTypeEnum.Function;
            ReferencesType = ReferencesTypeEnum.OneToOne;
            ReferencesTypeColumnIndex = -1;
            ReferencesTypeColumnIndex2 = -1;
            UseMongoValue = false;

            ConditionFilterOperators = new ObservableCollection<ComboboxItem<SQLOperatorEnum>>();
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.AND, "And"));
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.OR, "Or"));

            ConditionFilterComboboxs = new ObservableCollection<ConditionComboboxItemList<System.Object>>();
            ConditionFilterComboboxs.Add(new ConditionComboboxItemList<System.Object>(0, false,
                HandleWhenKeyComboboxSelectedItem));
            ConditionFilterSelecteds = new List<ConditionFilterInfo>();


            OnSave = new MyICommand(HandleSave);
            OnClose = new MyICommand(HandleClose);
            OnAddNewConditionFilter = new MyICommand(HandleAddNewConditionFilter);
            OnDeleteConditionFilter = new MyICommand<ConditionComboboxItemList<System.Object>>(
                HandleDeleteConditionFilter);

            // An empty list is assigned directly because LoadSubQueryList would dereference the
            // null _columnInfo.
            SubQueries = new ObservableCollection<ComboboxItem<Guid>>();
        }

        /// <summary>
        /// Runs after every change of SubQuerySelected. It refreshes the header first, then
        /// prepares the column lists for condition filters, and finally re-evaluates the code box.
        /// </summary>
        private void UpdateWhenSubQuerySelected()
        {
            UpdateFunctionHeader();
            // Populated only once; later selections reuse the same mapped-table column list.
            if (MappingColumns == null && _subQuerySelected != null)
            {
                MappingColumns = new ObservableCollection<ComboboxItem<int>>();
                // The blank -1 entry lets a reference column or condition side be left unset,
                // which UpdateEnableCodeTextBox then treats as incomplete.
                MappingColumns.Add(ComboboxItem<int>.Make(-1, ""));
                foreach (var item in _mappingModel.MappingColumnInfos)
                {
                    MappingColumns.Add(ComboboxItem<int>.Make(item.Index,
                        _mappingModel.SQLConnectionInfo.NaturalTableName + "." + item.SQLColumnName));
                }
            }

            if (_subQuerySelected != null)
            {
                if (SubQueryMappingColumns == null)
                {
                    SubQueryMappingColumns = new ObservableCollection<ComboboxItem<int>>();
                }

                // Cleared on every selection so that columns from a previously chosen query never
                // mix with the new one's.
                SubQueryMappingColumns.Clear();
                var query =
                    AppSetting.Instance.QuerySetting.QueryList.Find(x => x.Query.Id == _subQuerySelected.Value);
                // When the Id is not in QueryList, this returns before the visibility flags and
                // the code-box state are updated.
                if (query == null) return;

                IsVisibileReferences = true;

                // Filters are shown for any Data query, or for a Sub query whose connection
                // differs from the mapping's own. Example: a Sub query on the same connection
                // hides them, while the same query on another server shows them.
                if (query.Query.QueryType == QueryTypeEnum.Data ||
                    !_mappingModel.SQLConnectionInfo.IsEqual(query.SQLConnectionInfo))
                {
                    IsVisibileConditionFilter = true;
                }
                else
                {
                    IsVisibileConditionFilter = false;
                }

                if (IsVisibileConditionFilter)
                {
                    // The sub query's columns are listed only when filters are shown, and unlike
                    // MappingColumns this list has no blank -1 entry.
                    foreach (var item in query.MappingInfo.MappingColumnInfos)
                    {
                        SubQueryMappingColumns.Add(ComboboxItem<int>.Make(item.Index,
                            query.SQLConnectionInfo.NaturalTableName + "." + item.SQLColumnName));
                    }
                }
            }
            else
            {
                IsVisibileReferences = false;
            }

            UpdateEnableCodeTextBox();
        }

        /// <summary>
        /// Callback given to each condition row. It copies the row's left value, right value and
        /// operator index into ConditionFilterSelecteds, updating the entry with the same Id or
        /// adding a new one, then re-checks the code box.
        /// </summary>
        private void HandleWhenKeyComboboxSelectedItem(ComboboxItemList<object> _cbbItem)
        {
            var cbbItem = _cbbItem as ConditionComboboxItemList<object>;
            var conditionFilterInfo = ConditionFilterSelecteds.Find(x => cbbItem.Id == x.Id);
            if (conditionFilterInfo != null)
            {
                conditionFilterInfo.ConditionLeftSelectedValue = cbbItem.ConditionLeftSelectedValue;
                conditionFilterInfo.ConditionRightSelectedValue = cbbItem.ConditionRightSelectedValue;
                conditionFilterInfo.ConditionOperatorSelectedIndex = cbbItem.SelectedIndex;
            }
            else
            {
                conditionFilterInfo = new ConditionFilterInfo();
                conditionFilterInfo.Id = cbbItem.Id;
                conditionFilterInfo.ConditionLeftSelectedValue = cbbItem.ConditionLeftSelectedValue;
                conditionFilterInfo.ConditionRightSelectedValue = cbbItem.ConditionRightSelectedValue;
                conditionFilterInfo.ConditionOperatorSelectedIndex = cbbItem.SelectedIndex;
                ConditionFilterSelecteds.Add(conditionFilterInfo);
            }

            UpdateEnableCodeTextBox();
        }


        /// <summary>
        /// Save does nothing unless the host has assigned OnYesClick.
        /// </summary>
        private void HandleSave()
        {
            if (OnYesClick != null)
            {
                OnYesClick();
            }
        }

        /// <summary>
        /// Close does nothing unless the host has assigned OnCloseClick.
        /// </summary>
        private void HandleClose()
        {
            if (OnCloseClick != null)
            {
                OnCloseClick();
            }
        }

        /// <summary>
        /// Decides whether code may be typed. Any type other than SubQuery enables the box.
        /// SubQuery needs a selected query, a reference column when references are OneToMany, and,
        /// when filters are shown, both sides set on every row. Example: SubQuery, OneToMany,
        /// ReferencesTypeColumnIndex 3, and one filter row with left 2 and right -1 gives false.
        /// </summary>
        private void UpdateEnableCodeTextBox()
        {
            if (ConvertFieldValueType == ConvertFieldValueTypeEnum.SubQuery)
            {
                if (SubQuerySelected != null)
                {
                    if (ReferencesType == ReferencesTypeEnum.OneToMany && ReferencesTypeColumnIndex == -1)
                    {
                        IsEnableCodeTextBox = false;
                        return;
                    }

                    if (IsVisibileConditionFilter)
                    {
                        foreach (var conditionFilterCbb in ConditionFilterComboboxs)
                        {
                            if (conditionFilterCbb.ConditionLeftSelectedValue == -1 ||
                                conditionFilterCbb.ConditionRightSelectedValue == -1)
                            {
                                IsEnableCodeTextBox = false;
                                return;
                            }
                        }
                    }

                    IsEnableCodeTextBox = true;
                    return;
                }

                IsEnableCodeTextBox = false;
                return;
            }

            IsEnableCodeTextBox = true;
        }

        private void UpdateFunctionHeader()
        {
            // Without a column, nothing here can be built, so the HasUpdate header set by its own
            // constructor is left in place.
            if (_columnInfo == null) return;
            if (IsChecker)
            {
                // Example: for an update checker this yields "public bool IsValid(SQLServerRowData
                // sqlData, object fieldValue, Dictionary<string, object> mongoData)"; the insert
                // checker stops after fieldValue.
                FunctionHeader =
                    $"public bool IsValid(SQLServerRowData sqlData, object fieldValue{(!_isInsertChecker ? ", Dictionary<string, object> mongoData" : "")})";
                IsEnableSelectType = false;
            }
            else
            {
                if (_columnInfo.IsCustomColumn)
                {
                    // Custom columns take no source value, and the mongo parameters come before
                    // rowData. Example: an Int32 field with UseMongoValue gives "public int
                    // Convert(int mongoValue, Dictionary<string, object> mongoData,
                    // SQLServerRowData rowData)".
                    FunctionHeader =
                        $"public {GetMongoReturnTypeName(_columnInfo)} Convert({(UseMongoValue ? GetMongoValueType() + ", " : "")}SQLServerRowData rowData)";
                    IsEnableSelectType = false;
                }
                else
                {
                    if (ConvertFieldValueType != ConvertFieldValueTypeEnum.SubQuery)
                    {
                        // Example: a non-nullable "int" SQL column mapped to Int64 with
                        // UseMongoValue gives "public long Convert(int value, long mongoValue,
                        // Dictionary<string, object> mongoData, SQLServerRowData rowData)".
                        FunctionHeader =
                            $"public {GetMongoReturnTypeName(_columnInfo)} Convert({GetSqlParamTypeName(_columnInfo)} value{(UseMongoValue ? ", " + GetMongoValueType() : "")}, SQLServerRowData rowData)";
                    }
                    else
                    {
                        // In SubQuery mode with nothing selected, FunctionHeader is not assigned
                        // and keeps its previous text.
                        if (SubQuerySelected != null)
                        {
                            var query = AppSetting.Instance.QuerySetting.QueryList.Find(x =>
                                x.Query.Id == SubQuerySelected.Value);
                            if (query != null)
                            {
                                // Sub queries pass SubQueryData, and other query types pass
                                // DataQueryData. OneToMany references turn the argument into a
                                // List.
                                if (query.Query.QueryType == QueryTypeEnum.Sub)
                                {
                                    if (_referencesType == ReferencesTypeEnum.OneToMany)
                                    {
                                        FunctionHeader =
                                            $"public {GetMongoReturnTypeName(_columnInfo)} Convert({GetSqlParamTypeName(_columnInfo)} value{(UseMongoValue ? ", " + GetMongoValueType() : "")}, SQLServerRowData rowData, List<SubQueryData> subQueries)";
                                    }
                                    else
                                    {
                                        FunctionHeader =
                                            $"public {GetMongoReturnTypeName(_columnInfo)} Convert({GetSqlParamTypeName(_columnInfo)} value{(UseMongoValue ? ", " + GetMongoValueType() : "")}, SQLServerRowData rowData, SubQueryData subQuery)";
                                    }
                                }
                                else
                                {
                                    // For data queries the List form also requires EnableConverter
                                    // on the column; otherwise a single DataQueryData is passed
                                    // even with OneToMany.
                                    if (_columnInfo.EnableConverter &&
                                        _referencesType == ReferencesTypeEnum.OneToMany)
                                    {
                                        FunctionHeader =
                                            $"public {GetMongoReturnTypeName(_columnInfo)} Convert({GetSqlParamTypeName(_columnInfo)} value{(UseMongoValue ? ", " + GetMongoValueType() : "")}, SQLServerRowData rowData, List<DataQueryData> dataQueries)";
                                    }
                                    else
                                    {
                                        FunctionHeader =
                                            $"public {GetMongoReturnTypeName(_columnInfo)} Convert({GetSqlParamTypeName(_columnInfo)} value{(UseMongoValue ? ", " + GetMongoValueType() : "")}, SQLServerRowData rowData, DataQueryData dataQuery)";
                                    }
                                }
                            }
                            else
                            {
                                // Clearing the selection re-enters this method through
                                // UpdateWhenSubQuerySelected. The selection is then null, so the
                                // recursion stops after one extra pass.
                                this.SubQuerySelected = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used only by the column-less constructor. The signature is fixed because no column type
        /// is involved.
        /// </summary>
        private void UpdateHasUpdateFunctionHeader()
        {
            FunctionHeader = $"public bool HasUpdate(SQLServerRowData sqlData, Dictionary<string, object> mongoData)";
            IsEnableSelectType = false;
        }

        /// <summary>
        /// Returns two parameters joined by a comma. Example: with an Int32 field it returns "int
        /// mongoValue, Dictionary&lt;string, object&gt; mongoData".
        /// </summary>
        private string GetMongoValueType()
        {
            return GetMongoReturnTypeName(_columnInfo) + " mongoValue, Dictionary<string, object> mongoData";
        }

        /// <summary>
        /// Adds a new row wired to the same callback. The second argument is true here, where the
        /// seeded row passes false.
        /// </summary>
        private void HandleAddNewConditionFilter()
        {
            // A freshly added row starts with unset sides, so the following check usually disables
            // the code box until the row is completed.
            ConditionFilterComboboxs.Add(new ConditionComboboxItemList<System.Object>(0, true,
                HandleWhenKeyComboboxSelectedItem));
            UpdateEnableCodeTextBox();
        }

        /// <summary>
        /// Removes the stored selection for that row Id along with the row itself, then re-checks.
        /// Deleting the only incomplete row can re-enable the code box.
        /// </summary>
        private void HandleDeleteConditionFilter(ConditionComboboxItemList<System.Object> cbbItem)
        {
            ConditionFilterSelecteds.RemoveAll(x => x.Id == cbbItem.Id);
            ConditionFilterComboboxs.Remove(cbbItem);
            UpdateEnableCodeTextBox();
        }
        /// <summary>
        /// Lists every Sub and Data query as "Name [table]". It then restores the column's saved
        /// query selection and saved condition rows, and must run after ConditionFilterComboboxs
        /// has been created.
        /// </summary>
        private void LoadSubQueryList()
        {
            this.SubQueries = new ObservableCollection<ComboboxItem<Guid>>();
            foreach (var item in AppSetting.Instance.QuerySetting.QueryList)
            {
                if (item.Query.QueryType == QueryTypeEnum.Sub || item.Query.QueryType == QueryTypeEnum.Data)
                {
                    // API connections show the raw TableName; all others show
                    // NaturalTableName.
                    this.SubQueries.Add(ComboboxItem<Guid>.Make(item.Query.Id,
                        $"{item.Query.Name} [{(item.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API ? item.SQLConnectionInfo.TableName : item.SQLConnectionInfo.NaturalTableName)}]"));
                }
            }

            // Only a saved converter that names a sub query restores a selection. Otherwise the
            // selection is set to null, which still runs UpdateWhenSubQuerySelected.
            if (_columnInfo.ConverterFunction != null && _columnInfo.ConverterFunction.SubQueryId != System.Guid.Empty)
            {
                // FirstOrDefault yields null when the saved query is no longer listed, which
                // clears the selection rather than throwing.
                this.SubQuerySelected = this.SubQueries.Where(x => x.Value == _columnInfo.ConverterFunction.SubQueryId)
                    .FirstOrDefault();
                // IsVisibileConditionFilter was just set by the SubQuerySelected setter above, so
                // this check depends on that assignment coming first.
                if (this.IsVisibileConditionFilter && _columnInfo.ConverterFunction.ConditionFilters != null &&
                    _columnInfo.ConverterFunction.ConditionFilters.Count > 0)
                {
                    // Row 0 already exists from the constructor. Each further saved filter first
                    // adds a row, so index i is valid when it is filled. Example: three saved
                    // filters fill row 0, then add and fill rows 1 and 2.
                    SetConditionFilterValue(0);
                    for (int i = 1; i < _columnInfo.ConverterFunction.ConditionFilters.Count; i++)
                    {
                        HandleAddNewConditionFilter();
                        SetConditionFilterValue(i);
                    }
                }
                else
                {
                    // When filters are hidden or none were saved, the column's saved
                    // ConditionFilters are set to null on the passed-in MappingColumnInfo itself.
                    _columnInfo.ConverterFunction.ConditionFilters = null;
                }
            }
            else
            {
                this.SubQuerySelected = null;
            }
        }

        /// <summary>
        /// Copies the saved filter at this index onto the row at the same index. The caller must
        /// ensure both lists have that index.
        /// </summary>
        private void SetConditionFilterValue(int index)
        {
            ConditionFilterComboboxs[index].ConditionLeftSelectedValue =
                _columnInfo.ConverterFunction.ConditionFilters[index].ConditionLeftSelectedValue;
            ConditionFilterComboboxs[index].ConditionRightSelectedValue =
                _columnInfo.ConverterFunction.ConditionFilters[index].ConditionRightSelectedValue;
            ConditionFilterComboboxs[index].SelectedIndex =
                _columnInfo.ConverterFunction.ConditionFilters[index].ConditionOperatorSelectedIndex;
        }

        /// <summary>
        /// Maps the column's SQL type name to the C# parameter type used in the header, adding "?"
        /// when the column is nullable. The match is exact and case-sensitive, so a name such as
        /// "INT" falls through to "object".
        /// </summary>
        private string GetSqlParamTypeName(MappingColumnInfo columnInfo)
        {
            switch (columnInfo.SQLColumnDataType)
            {
                case "varchar":
                case "varchar2":
                case "nvarchar2":
                case "nvarchar":
                case "ntext":
                case "text":
                case "xml":
                case "char":
                case "nchar":
                case "rowid":
                case "urowid":
                case "string":
                    // The length is compared as the string "1". Example: nullable nvarchar of
                    // length "1" gives "char?", while length "50" gives "string" whatever the
                    // nullability.
                    if (columnInfo.SQLColumnDataTypeLength == "1")
                    {
                        if (!columnInfo.SQLDataTypeIsNullable)
                            return "char";
                        return "char?";
                    }

                    return "string";
                case "binary":
                case "varbinary":
                case "blob":
                case "clob":
                case "bfile":
                case "long raw":
                    if (columnInfo.SQLColumnDataTypeLength == "1")
                    {
                        if (!columnInfo.SQLDataTypeIsNullable)
                            return "byte";
                        return "byte?";
                    }

                    return "byte[]";
                case "bit":
                    if (!columnInfo.SQLDataTypeIsNullable)
                        return "bool";
                    return "bool?";
                case "bigint":
                case "int64":
                    if (!columnInfo.SQLDataTypeIsNullable)
                        return "long";
                    return "long?";
                case "date":
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                    if (!columnInfo.SQLDataTypeIsNullable)

                        return "DateTime";
                    return "DateTime?";
                case "datetimeoffset":
                    if (!columnInfo.SQLDataTypeIsNullable)

                        return "DateTimeOffset";
                    return "DateTimeOffset?";
                case "decimal":
                case "money":
                case "numeric":
                case "smallmoney":
                    if (!columnInfo.SQLDataTypeIsNullable)
                        return "decimal";
                    return "decimal?";
                // These types always map to byte[], and nullability is not consulted.
                case "filestream":
                case "image":
                case "rowversion":
                case "timestamp":
                    return "byte[]";
                case "float":
                    if (!columnInfo.SQLDataTypeIsNullable)
                        return "double";
                    return "double?";
                case "int":
                case "number":
                case "int32":
                    if (!columnInfo.SQLDataTypeIsNullable)
                        return "int";
                    return "int?";
                case "real":
                    if (!columnInfo.SQLDataTypeIsNullable)
                        return "float";
                    return "float?";
                case "smallint":
                    if (!columnInfo.SQLDataTypeIsNullable)
                        return "short";
                    return "short?";
                // sql_variant and any unlisted type both become "object", which carries no
                // nullable marker.
                case "sql_variant":
                    return "object";
                case "time":
                    if (!columnInfo.SQLDataTypeIsNullable)
                        return "TimeSpan";
                    return "TimeSpan?";
                case "tinyint":
                    if (!columnInfo.SQLDataTypeIsNullable)
                        return "byte";
                    return "byte?";
                case "uniqueidentifier":
                    if (!columnInfo.SQLDataTypeIsNullable)
                        return "Guid";
                    return "Guid?";
                default:
                    return "object";
            }
        }

        /// <summary>
        /// Maps the Mongo field type chosen for the column to the C# return type in the header.
        /// None of these names is nullable, and array types become List of the element type.
        /// </summary>
        private string GetMongoReturnTypeName(MappingColumnInfo columnInfo)
        {
            switch (columnInfo.SelectedFieldDataTypeItem.MongoFieldDataType)
            {
                case Base.Enum.FieldDataType.Binary:
                    return "byte[]";
                case Base.Enum.FieldDataType.Boolean:
                    return "bool";
                case Base.Enum.FieldDataType.BooleanArray:
                    return "List<bool>";
                case Base.Enum.FieldDataType.BsonJavaScript:
                    return "BsonJavaScript";
                case Base.Enum.FieldDataType.BsonJavaScriptWithScope:
                    return "BsonJavaScriptWithScope";
                case Base.Enum.FieldDataType.BsonRegularExpression:
                    return "BsonRegularExpression";
                case Base.Enum.FieldDataType.BsonSymbol:
                    return "BsonSymbol";
                // Date, DateTime and Timestamp all share the DateTime return type.
                case Base.Enum.FieldDataType.Date:
                    return "DateTime";
                case Base.Enum.FieldDataType.DateTime:
                    return "DateTime";
                case Base.Enum.FieldDataType.DateTimeArray:
                    return "List<DateTime>";
                case Base.Enum.FieldDataType.Decimal:
                    return "decimal";
                case Base.Enum.FieldDataType.Decimal128:
                    return "Decimal128";
                case Base.Enum.FieldDataType.Document:
                    return "BsonDocument";
                case Base.Enum.FieldDataType.Double:
                    return "double";
                case Base.Enum.FieldDataType.DoubleArray:
                    return "List<double>";
                case Base.Enum.FieldDataType.Guid:
                    return "Guid";
                case Base.Enum.FieldDataType.Int32:
                    return "int";
                case Base.Enum.FieldDataType.Int32Array:
                    return "List<int>";
                case Base.Enum.FieldDataType.Int64:
                    return "long";
                case Base.Enum.FieldDataType.Int64Array:
                    return "List<long>";
                case Base.Enum.FieldDataType.MaxKey:
                    return "BsonMaxKey";
                case Base.Enum.FieldDataType.MinKey:
                    return "BsonMinKey";
                // Null and Object both map to object.
                case Base.Enum.FieldDataType.Null:
                    return "object";
                case Base.Enum.FieldDataType.Object:
                    return "object";
                case Base.Enum.FieldDataType.ObjectArray:
                    return "List<object>";
                case Base.Enum.FieldDataType.ObjectId:
                    return "ObjectId";
                case Base.Enum.FieldDataType.Regex:
                    return "Regex";
                case Base.Enum.FieldDataType.String:
                    return "string";
                case Base.Enum.FieldDataType.StringArray:
                    return "List<string>";
                case Base.Enum.FieldDataType.Timestamp:
                    return "DateTime";
                case Base.Enum.FieldDataType.Undefined:
                    return "BsonUndefined";
                // Any field type not listed here is typed as BsonValue.
                default:
                    return "BsonValue";
            }
        }
    }
}
