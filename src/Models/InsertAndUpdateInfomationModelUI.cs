/*
 * Holds the editing state for how rows are inserted into and updated in MongoDB: which checked
 * columns form the key conditions, which act as priority columns, which column orders the reading
 * and from what start value, plus the per-field insert/update flags and check functions.
 * LoadMappingColumnInfos rebuilds every list from the mapping model's column infos. It then
 * restores earlier key, priority and order selections from backups, replaying them through the
 * same handlers the comboboxes call. The serialised lists KeyColumnSelecteds and
 * PriorityColumnSelecteds are filled by those combobox callbacks. Field and check-all changes are
 * written back to the matching mapping column by Index. Two flags stop handlers from feeding back
 * into each other: one for the whole rebuild, one while the check-all flags are recomputed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using MongoDB.Bson;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Views.Query;
using SQLServer2MongoDb.Windows;

namespace SQLServer2MongoDb.Models
{
    public class InsertAndUpdateInfomationModelUI : InsertAndUpdateInfomationModel
    {
        #region Fields

        /// <summary>
        /// Clones of the checked mapping columns that the key comboboxes choose from.
        /// </summary>
        private ObservableCollection<MappingColumnInfo> _keyColumns;

        /// <summary>
        /// One entry per key condition row; the constructor and LoadMappingColumnInfos each start
        /// it with a single combobox.
        /// </summary>
        private ObservableCollection<ComboboxItemList<MappingColumnInfo>> _keyColumnComboboxs;


        /// <summary>
        /// Separate clones of the checked mapping columns that the priority comboboxes choose from.
        /// </summary>
        private ObservableCollection<MappingColumnInfo> _priorityColumns;

        /// <summary>
        /// Priority rows; unlike the key rows this starts empty, so no priority column is required.
        /// </summary>
        private ObservableCollection<ComboboxItemList<MappingColumnInfo>> _priorityColumnComboboxs;

        /// <summary>
        /// True when the selected order column is the "[NONE]" placeholder, which carries Index -1.
        /// </summary>
        private bool _isNoneOrderColumn = false;

        private string _customOrderQuery;

        private string _customWhereQuery;

        private ObservableCollection<ComboboxItem<SQLOperatorEnum>> _keyColumnOperators;

        /// <summary>
        /// Columns whose IsOrderColumn is true, followed by the "[NONE]" entry that
        /// LoadMappingColumnInfos always appends last.
        /// </summary>
        private ObservableCollection<MappingColumnInfo> _orderColumns;

        private MappingColumnInfo _orderColumnSelected;

        private bool _allInsertSelected = true;

        private bool _allInsertNotNullSelected = true;

        private bool _allUpdateSelected = true;

        private bool _allUpdateIfNullSelected = false;

        /// <summary>
        /// This and the next two flags are driven by HandleWhenOrderColumnChange from the selected
        /// order column's SQL type.
        /// </summary>
        private bool _isVisibleStartValueInt = true;

        private bool _isVisibleStartValueDateTime;

        private bool _isVisibleCustomOrderQuery;

        /// <summary>
        /// Start value used when the order column is numeric; GetStartOrderValue returns it
        /// whenever the DateTime editor is hidden.
        /// </summary>
        private long _startOrderIntValue = 0;

        /// <summary>
        /// Defaults to midnight on 1 Jan 1970, so the DateTime start value is set until the user
        /// clears it.
        /// </summary>
        private DateTime? _startOrderDateTimeValue = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// Mapped by GetOrderOperatorString: 1 gives "&gt;=", 2 gives "=", and any other value
        /// gives "&gt;".
        /// </summary>
        private int _orderOperatorSelectedIndex;

        private bool _hasContentCheckUpdate;

        private SimpleConvertInfo _checkUpdateFunction;
        /// <summary>
        /// While false, the four HandleCheckAll methods return at once; HandleFieldCheckChanged
        /// clears it so that recomputing a check-all flag does not push that flag onto every field.
        /// </summary>
        private bool _isRaiseCheckAllEvent = true;


        /// <summary>
        /// Set for the duration of LoadMappingColumnInfos so that check callbacks from the freshly
        /// cloned fields are ignored.
        /// </summary>
        private bool _isLoadding = false;

        /// <summary>
        /// Source of the column infos; flag and check-function changes made here are copied back to
        /// its entries matched by Index.
        /// </summary>
        private MappingModelUI _mappingModel;

        #endregion

        #region Properties

        /// <summary>
        /// Serialised record of the key selections, one entry per combobox: Value is the combobox
        /// Id, Text the field text, ExData the selected index. LoadMappingColumnInfos replays it to
        /// rebuild the comboboxes.
        /// </summary>
        public List<ComboboxItem<Guid>> KeyColumnSelecteds { get; set; } = new List<ComboboxItem<Guid>>();

        /// <summary>
        /// Serialised record of the priority selections, keyed by combobox Id, also carrying
        /// SelectedIndex and the combobox's ExData.
        /// </summary>
        public List<ComboboxItemMT<Guid>> PriorityColumnSelecteds { get; set; } = new List<ComboboxItemMT<Guid>>();

        [JsonIgnore]
        public ObservableCollection<MappingColumnInfo> KeyColumns
        {
            get { return _keyColumns; }
            set
            {
                _keyColumns = value;
                OnPropertyChanged("KeyColumns");
            }
        }

        [JsonIgnore]
        public ObservableCollection<ComboboxItemList<MappingColumnInfo>> KeyColumnComboboxs
        {
            get { return _keyColumnComboboxs; }
            set
            {
                _keyColumnComboboxs = value;
                OnPropertyChanged("KeyColumnComboboxs");
            }
        }

        [JsonIgnore]
        public ObservableCollection<MappingColumnInfo> PriorityColumns
        {
            get { return _priorityColumns; }
            set
            {
                _priorityColumns = value;
                OnPropertyChanged("PriorityColumns");
            }
        }

        [JsonIgnore]
        public ObservableCollection<ComboboxItemList<MappingColumnInfo>> PriorityColumnComboboxs
        {
            get { return _priorityColumnComboboxs; }
            set
            {
                _priorityColumnComboboxs = value;
                OnPropertyChanged("PriorityColumnComboboxs");
            }
        }

        public bool IsNoneOrderColumn
        {
            get { return _isNoneOrderColumn; }
            set
            {
                _isNoneOrderColumn = value;
                OnPropertyChanged("IsNoneOrderColumn");
            }
        }

        public string CustomOrderQuery
        {
            get { return _customOrderQuery; }
            set
            {
                _customOrderQuery = value;
                OnPropertyChanged("CustomOrderQuery");
            }
        }

        public string CustomWhereQuery
        {
            get { return _customWhereQuery; }
            set
            {
                _customWhereQuery = value;
                OnPropertyChanged("CustomWhereQuery");
            }
        }

        [JsonIgnore]
        public ObservableCollection<ComboboxItem<SQLOperatorEnum>> KeyColumnOperators
        {
            get { return _keyColumnOperators; }
            set
            {
                _keyColumnOperators = value;
                OnPropertyChanged("KeyColumnOperators");
            }
        }

        [JsonIgnore]
        public ObservableCollection<MappingColumnInfo> OrderColumns
        {
            get { return _orderColumns; }
            set
            {
                _orderColumns = value;
                OnPropertyChanged("OrderColumns");
            }
        }

        /// <summary>
        /// The setter calls HandleWhenOrderColumnChange after notifying, so the start-value and
        /// custom-query flags always follow the current selection, including when it is set from
        /// LoadMappingColumnInfos or CopyFrom.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public MappingColumnInfo OrderColumnSelected
        {
            get { return _orderColumnSelected; }
            set
            {
                _orderColumnSelected = value;
                OnPropertyChanged("OrderColumnSelected");
                HandleWhenOrderColumnChange();
            }
        }

        /// <summary>
        /// Setting this pushes the value onto every field's insert flag, unless
        /// _isRaiseCheckAllEvent is false.
        /// </summary>
        [JsonIgnore]
        public bool AllInsertSelected
        {
            get { return _allInsertSelected; }
            set
            {
                _allInsertSelected = value;
                OnPropertyChanged("AllInsertSelected");
                HandleCheckAllInsertColumn();
            }
        }

        [JsonIgnore]
        public bool AllInsertNotNullSelected
        {
            get { return _allInsertNotNullSelected; }
            set
            {
                _allInsertNotNullSelected = value;
                OnPropertyChanged("AllInsertNotNullSelected");
                HandleCheckAllInsertNotNullColumn();
            }
        }

        [JsonIgnore]
        public bool AllUpdateSelected
        {
            get { return _allUpdateSelected; }
            set
            {
                _allUpdateSelected = value;
                OnPropertyChanged("AllUpdateSelected");
                HandleCheckAllUpdateColumn();
            }
        }

        [JsonIgnore]
        public bool AllUpdateIfNullSelected
        {
            get { return _allUpdateIfNullSelected; }
            set
            {
                _allUpdateIfNullSelected = value;
                OnPropertyChanged("AllUpdateIfNullSelected");
                HandleCheckAllUpdateIfNullColumn();
            }
        }

        public bool IsVisibleStartValueInt
        {
            get { return _isVisibleStartValueInt; }
            set
            {
                _isVisibleStartValueInt = value;
                OnPropertyChanged("IsVisibleStartValueInt");
            }
        }
        public bool IsVisibleStartValueDateTime
        {
            get { return _isVisibleStartValueDateTime; }
            set
            {
                _isVisibleStartValueDateTime = value;
                OnPropertyChanged("IsVisibleStartValueDateTime");
            }
        }

        public bool IsVisibleCustomOrderQuery
        {
            get { return _isVisibleCustomOrderQuery; }
            set
            {
                _isVisibleCustomOrderQuery = value;
                OnPropertyChanged("IsVisibleCustomOrderQuery");
            }
        }

        public long StartOrderIntValue
        {
            get { return _startOrderIntValue; }
            set
            {
                _startOrderIntValue = value;
                OnPropertyChanged("StartOrderIntValue");
            }
        }

        public DateTime? StartOrderDateTimeValue
        {
            get { return _startOrderDateTimeValue; }
            set
            {
                _startOrderDateTimeValue = value;
                OnPropertyChanged("StartOrderDateTimeValue");
            }
        }

        public int OrderOperatorSelectedIndex
        {
            get { return _orderOperatorSelectedIndex; }
            set
            {
                _orderOperatorSelectedIndex = value;
                OnPropertyChanged("OrderOperatorSelectedIndex");
            }
        }

        public bool HasContentCheckUpdate
        {
            get { return _hasContentCheckUpdate; }
            set
            {
                _hasContentCheckUpdate = value;
                OnPropertyChanged("HasContentCheckUpdate");
            }
        }

        public SimpleConvertInfo CheckUpdateFunction
        {
            get { return _checkUpdateFunction; }
            set
            {
                _checkUpdateFunction = value;
                OnPropertyChanged("CheckUpdateFunction");
                // True only when a function exists and its Content is non-empty; a function with
                // empty content counts as none.
                HasContentCheckUpdate = _checkUpdateFunction != null && !string.IsNullOrEmpty(_checkUpdateFunction.Content);
            }
        }

        /// <summary>
        /// Callback given by the owner; ErrorValueChanged calls it only when it is not null.
        /// </summary>
        private Action<bool> _onErrorValueChanged;

        #endregion

        #region Contructor
        /// <summary>
        /// Collections are created before the commands and comboboxes that use them. The single
        /// starting key combobox gives the view one key row to fill before any load.
        /// </summary>
        public InsertAndUpdateInfomationModelUI(MappingModelUI mappingModel, Action<bool> OnErrorValueChanged)
        {
            _onErrorValueChanged = OnErrorValueChanged;
            _mappingModel = mappingModel;

            FieldList = new ObservableCollection<MappingColumnInfo>();
            KeyColumns = new ObservableCollection<MappingColumnInfo>();
            PriorityColumns = new ObservableCollection<MappingColumnInfo>();
            OrderColumns = new ObservableCollection<MappingColumnInfo>();

            OnAddNewKeyCombobox = new MyICommand(HandleAddNewKeyCombobox);
            OnDeleteKeyCombobox = new MyICommand<ComboboxItemList<MappingColumnInfo>>(HandleDeleteKeyCombobox);


            OnAddNewPriorityCombobox = new MyICommand(HandleAddNewPriorityCombobox);
            OnDeletePriorityCombobox = new MyICommand<ComboboxItemList<MappingColumnInfo>>(HandleDeletePriorityCombobox);

            OnCheckUpdateButtonClick = new MyICommand(HandleCheckUpdateButtonClick);

            KeyColumnOperators = new ObservableCollection<ComboboxItem<SQLOperatorEnum>>();
            KeyColumnOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.AND, "And"));
            KeyColumnOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.OR, "Or"));


            KeyColumnComboboxs = new ObservableCollection<ComboboxItemList<MappingColumnInfo>>();
            KeyColumnComboboxs.Add(new ComboboxItemList<MappingColumnInfo>(0, false, HandleWhenKeyComboboxSelectedItem));
            PriorityColumnComboboxs = new ObservableCollection<ComboboxItemList<MappingColumnInfo>>();
        }

        #endregion

        #region Methods

        #region KeyColumn

        private void HandleAddNewKeyCombobox()
        {
            // A new row starts unselected, so the owner is told to re-check; IsValidInfomation
            // rejects it until a column is picked.
            KeyColumnComboboxs.Add(new ComboboxItemList<MappingColumnInfo>(0, true, HandleWhenKeyComboboxSelectedItem));
            ErrorValueChanged(true);
        }

        private void HandleDeleteKeyCombobox(ComboboxItemList<MappingColumnInfo> cbbItem)
        {
            // An entry exists in KeyColumnSelecteds only after the combobox has had a selection,
            // so removal by Id is needed only then.
            if (cbbItem.SelectedItem != null)
            {
                KeyColumnSelecteds.RemoveAll(x => x.Value == cbbItem.Id);
            }

            // Removing the row changes what IsValidInfomation sees, so the owner is notified after
            // it.
            KeyColumnComboboxs.Remove(cbbItem);
            ErrorValueChanged(true);
        }

        #endregion

        #region PriorityColumn

        private void HandleAddNewPriorityCombobox()
        {
            // Priority rows do not take part in IsValidInfomation, so no error notification
            // follows.
            PriorityColumnComboboxs.Add(new ComboboxItemList<MappingColumnInfo>(0, true, HandleWhenPriorityComboboxSelectedItem));
        }

        private void HandleDeletePriorityCombobox(ComboboxItemList<MappingColumnInfo> cbbItem)
        {
            if (cbbItem.SelectedItem != null)
            {
                // Drops the stored selection keyed by this combobox's Id so it is not replayed on
                // the next load.
                PriorityColumnSelecteds.RemoveAll(x => x.Value == cbbItem.Id);
            }

            PriorityColumnComboboxs.Remove(cbbItem);
        }
        #endregion

        /// <summary>
        /// Opens the check-function editor pre-filled with the current function. On confirm a new
        /// SimpleConvertInfo replaces it, and its setter recomputes HasContentCheckUpdate; on
        /// cancel nothing changes.
        /// </summary>
        private void HandleCheckUpdateButtonClick()
        {
            var checkValueModel = new ConvertFieldValueViewModel(CheckUpdateFunction, false);
            var dlg = new DialogWindow(new ConvertFieldValueUserControl(checkValueModel), "Check before update to mongo");
            if (dlg.ShowCustomDialog())
            {
                CheckUpdateFunction = new SimpleConvertInfo()
                {
                    Header = checkValueModel.FunctionHeader,
                    Content = checkValueModel.FunctionContent,
                };
            }
        }

        /// <summary>
        /// Upserts this combobox's selection into KeyColumnSelecteds by combobox Id. For example,
        /// combobox G picks "Name" at index 2 and stores {G, "Name", 2}; picking "Code" at index 3
        /// later updates that same entry. A cleared selection leaves any stored entry as it was.
        /// </summary>
        private void HandleWhenKeyComboboxSelectedItem(ComboboxItemList<MappingColumnInfo> cbbItem)
        {
            var srcItem = KeyColumnSelecteds.Find(x => cbbItem.Id == x.Value);
            if (srcItem != null && cbbItem.SelectedItem != null)
            {
                srcItem.Text = cbbItem.SelectedItem.SelectedFieldItemText;
                srcItem.ExData = cbbItem.SelectedIndex;
            }
            else if (cbbItem.SelectedItem != null)
            {
                srcItem = ComboboxItem<Guid>.Make(cbbItem.Id, cbbItem.SelectedItem.SelectedFieldItemText);
                srcItem.ExData = cbbItem.SelectedIndex;
                KeyColumnSelecteds.Add(srcItem);
            }

            ErrorValueChanged(true);
        }

        /// <summary>
        /// Same upsert as the key handler, but ExData comes from the combobox itself and
        /// SelectedIndex is stored on its own. The closing notification makes bindings that depend
        /// on IsNoneOrderColumn refresh.
        /// </summary>
        private void HandleWhenPriorityComboboxSelectedItem(ComboboxItemList<MappingColumnInfo> cbbItem)
        {
            var srcItem = PriorityColumnSelecteds.Find(x => cbbItem.Id == x.Value);
            if (srcItem != null && cbbItem.SelectedItem != null)
            {
                srcItem.Text = cbbItem.SelectedItem.SelectedFieldItemText;
                srcItem.ExData = cbbItem.ExData;
                srcItem.SelectedIndex = cbbItem.SelectedIndex;
            }
            else if (cbbItem.SelectedItem != null)
            {
                srcItem = ComboboxItemMT<Guid>.Make(cbbItem.Id, cbbItem.SelectedItem.SelectedFieldItemText, cbbItem.SelectedIndex);
                srcItem.ExData = cbbItem.ExData;
                PriorityColumnSelecteds.Add(srcItem);
            }

            OnPropertyChanged("IsNoneOrderColumn");
        }

        /// <summary>
        /// With no selection every option is hidden and IsNoneOrderColumn is cleared. For "[NONE]"
        /// (Index -1) only IsNoneOrderColumn is set and the start-value flags keep their previous
        /// values.
        /// </summary>
        private void HandleWhenOrderColumnChange()
        {
            if (_orderColumnSelected == null)
            {
                IsVisibleStartValueDateTime = false;
                IsVisibleStartValueInt = false;
                IsVisibleCustomOrderQuery = false;
                IsNoneOrderColumn = false;
                return;
            }
            IsVisibleCustomOrderQuery = false;
            if (_orderColumnSelected.Index == -1)
            {
                IsNoneOrderColumn = true;
                return;
            }

            IsNoneOrderColumn = false;

            // Date and time SQL types show the DateTime start editor. Character types qualify only
            // when their mapped field type is DateTime, Int32 or Int64, which also shows the
            // custom order query. Any other type shows the integer editor. For example, a varchar
            // mapped to Int64 shows the custom query and the integer editor.
            switch (_orderColumnSelected.SQLColumnDataType)
            {
                case "date":
                    {
                        IsVisibleStartValueDateTime = true;
                        IsVisibleStartValueInt = false;
                        break;
                    }
                case "datetime":
                    {
                        IsVisibleStartValueDateTime = true;
                        IsVisibleStartValueInt = false;
                        break;
                    }
                case "datetime2":
                    {
                        IsVisibleStartValueDateTime = true;
                        IsVisibleStartValueInt = false;
                        break;
                    }
                case "smalldatetime":
                    {
                        IsVisibleStartValueDateTime = true;
                        IsVisibleStartValueInt = false;
                        break;
                    }
                case "datetimeoffset":
                    {
                        IsVisibleStartValueDateTime = true;
                        IsVisibleStartValueInt = false;
                        break;
                    }
                case "timestamp":
                    {
                        IsVisibleStartValueDateTime = true;
                        IsVisibleStartValueInt = false;
                        break;
                    }
                case "nvarchar":
                case "varchar":
                case "varchar2":
                case "nvarchar2":
                case "char":
                    if (_orderColumnSelected.SelectedFieldDataTypeName == "DateTime")
                    {
                        IsVisibleCustomOrderQuery = true;
                        IsVisibleStartValueDateTime = true;
                        IsVisibleStartValueInt = false;
                    }
                    else if (_orderColumnSelected.SelectedFieldDataTypeName == "Int32" || _orderColumnSelected.SelectedFieldDataTypeName == "Int64")
                    {
                        IsVisibleCustomOrderQuery = true;
                        IsVisibleStartValueDateTime = false;
                        IsVisibleStartValueInt = true;
                    }
                    // A character column mapped to any other field type leaves both start-value
                    // flags unchanged.
                    break;
                default:
                    IsVisibleStartValueDateTime = false;
                    IsVisibleStartValueInt = true;
                    break;
            }
        }

        /// <summary>
        /// Applies the check-all value to each field. All four flags are then copied to the source
        /// column matched by Index, so the mapping model mirrors the field's full state.
        /// </summary>
        private void HandleCheckAllInsertColumn()
        {
            if (FieldList == null || !_isRaiseCheckAllEvent) return;
            foreach (var field in FieldList)
            {
                field.SetIsInsertChecked(AllInsertSelected);
                var srcField = _mappingModel.MappingColumnInfos.Find(x => x.Index == field.Index);
                if (srcField != null)
                {
                    srcField.IsInsertChecked = field.IsInsertChecked;
                    srcField.IsInsertNotNullChecked = field.IsInsertNotNullChecked;
                    srcField.IsUpdateChecked = field.IsUpdateChecked;
                    srcField.IsUpdateIfNullChecked = field.IsUpdateIfNullChecked;
                }
            }
        }

        /// <summary>
        /// Same as HandleCheckAllInsertColumn, for the insert-not-null flag.
        /// </summary>
        private void HandleCheckAllInsertNotNullColumn()
        {
            if (FieldList == null || !_isRaiseCheckAllEvent) return;
            foreach (var field in FieldList)
            {
                field.SetIsInsertNotNullChecked(AllInsertNotNullSelected);
                var srcField = _mappingModel.MappingColumnInfos.Find(x => x.Index == field.Index);
                if (srcField != null)
                {
                    srcField.IsInsertChecked = field.IsInsertChecked;
                    srcField.IsInsertNotNullChecked = field.IsInsertNotNullChecked;
                    srcField.IsUpdateChecked = field.IsUpdateChecked;
                    srcField.IsUpdateIfNullChecked = field.IsUpdateIfNullChecked;
                }
            }
        }

        /// <summary>
        /// Same as HandleCheckAllInsertColumn, for the update flag.
        /// </summary>
        private void HandleCheckAllUpdateColumn()
        {
            if (FieldList == null || !_isRaiseCheckAllEvent) return;
            foreach (var field in FieldList)
            {
                field.SetIsUpdateChecked(AllUpdateSelected);
                var srcField = _mappingModel.MappingColumnInfos.Find(x => x.Index == field.Index);
                if (srcField != null)
                {
                    srcField.IsInsertChecked = field.IsInsertChecked;
                    srcField.IsInsertNotNullChecked = field.IsInsertNotNullChecked;
                    srcField.IsUpdateChecked = field.IsUpdateChecked;
                    srcField.IsUpdateIfNullChecked = field.IsUpdateIfNullChecked;
                }
            }
        }

        /// <summary>
        /// Same as HandleCheckAllInsertColumn, for the update-if-null flag.
        /// </summary>
        private void HandleCheckAllUpdateIfNullColumn()
        {
            if (FieldList == null || !_isRaiseCheckAllEvent) return;
            foreach (var field in FieldList)
            {
                field.SetIsUpdateIfNullChecked(AllUpdateIfNullSelected);
                var srcField = _mappingModel.MappingColumnInfos.Find(x => x.Index == field.Index);
                if (srcField != null)
                {
                    srcField.IsInsertChecked = field.IsInsertChecked;
                    srcField.IsInsertNotNullChecked = field.IsInsertNotNullChecked;
                    srcField.IsUpdateChecked = field.IsUpdateChecked;
                    srcField.IsUpdateIfNullChecked = field.IsUpdateIfNullChecked;
                }
            }
        }



        /// <summary>
        /// Rebuilds all lists from the mapping model and restores earlier selections. Callers must
        /// reach it after column checks change, because the lists hold clones that do not follow
        /// the source.
        /// </summary>
        public void LoadMappingColumnInfos()
        {
            try
            {
                _isLoadding = true;
                // Backups are needed because KeyColumnSelecteds is cleared below and then refilled
                // by the combobox callbacks as rows are restored. Deep clones keep the backup
                // apart from the list being cleared.
                var bkKeyColumnSelected = KeyColumnSelecteds == null
                    ? null
                    : Util.Util.DeepClone(KeyColumnSelecteds);

                // OrderColumns is refilled with new clones, so the old selection is kept as a copy
                // and matched again by Index and SQLColumnName.
                var bkOrderColumnSelected = OrderColumnSelected == null
                    ? null
                    : OrderColumnSelected.Clone();

                var bkPriorityColumnSelected = PriorityColumnSelecteds == null
                    ? null
                    : Util.Util.DeepClone(PriorityColumnSelecteds);

                FieldList.Clear();
                KeyColumns.Clear();
                OrderColumns.Clear();

                KeyColumnComboboxs.Clear();
                KeyColumnSelecteds.Clear();

                PriorityColumns.Clear();
                PriorityColumnComboboxs.Clear();
                PriorityColumnSelecteds.Clear();

                // These become AllInsertSelected and AllUpdateSelected: true when at least one
                // checked field has the flag.
                bool hasInsertChecked = false;
                bool hasUpdateChecked = false;

                // Each checked column gets three separate clones so the key, priority and field
                // lists do not share instances. Only the field clone carries the check-changed
                // callback.
                foreach (var mc in _mappingModel.MappingColumnInfos)
                {
                    if(mc.IsOrderColumn())
                        OrderColumns.Add(mc.Clone());

                    if (mc.IsChecked)
                    {
                        KeyColumns.Add(mc.Clone());
                        PriorityColumns.Add(mc.Clone());
                        var fieldAdd = mc.Clone((field, checkChangeType) => HandleFieldCheckChanged(field, checkChangeType));
                        FieldList.Add(fieldAdd);

                        if (!hasInsertChecked && fieldAdd.IsInsertChecked)
                            hasInsertChecked = true;

                        if (!hasUpdateChecked && fieldAdd.IsUpdateChecked)
                            hasUpdateChecked = true;
                    }

                }
                // Added after the real columns so it is the last choice; Index -1 is what the rest
                // of the class tests for "[NONE]".
                OrderColumns.Add(new MappingColumnInfo() { Index = -1, SQLColumnName = "[NONE]" });

                if (bkOrderColumnSelected != null)
                {
                    // Yields null when the saved column is no longer offered; the setter then
                    // hides every order option.
                    OrderColumnSelected =
                        OrderColumns.Where(x => x.Index == bkOrderColumnSelected.Index && x.SQLColumnName == bkOrderColumnSelected.SQLColumnName)
                            .FirstOrDefault();
                }
                else
                    OrderColumnSelected = null;

                // For Excel and CSV sources, the "[NONE]" order entry is always chosen, whatever
                // was saved before.
                if (_mappingModel.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel || _mappingModel.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
                {
                    OrderColumnSelected = OrderColumns.Where(x => x.Index == -1 && x.SQLColumnName == "[NONE]").FirstOrDefault();
                }

                // IsNoneOrderColumn is set again here because the Excel and CSV override above may
                // have changed the selection.
                if (OrderColumnSelected != null && OrderColumnSelected.Index == -1)
                {
                    IsNoneOrderColumn = true;
                }
                else
                {
                    IsNoneOrderColumn = false;
                }

                // Backing fields are set directly with a manual notification, so the setters'
                // check-all handlers do not overwrite each field's loaded flags. The not-null and
                // if-null flags are not recomputed here.
                _allInsertSelected = hasInsertChecked;
                OnPropertyChanged("AllInsertSelected");

                _allUpdateSelected = hasUpdateChecked;
                OnPropertyChanged("AllUpdateSelected");

                // The first backup entry goes into this fresh combobox and each further entry into
                // a row added by HandleAddNewKeyCombobox, so row i matches backup i. For example,
                // a backup of "Id" then "Code" gives two rows holding those fields.
                KeyColumnComboboxs.Add(new ComboboxItemList<MappingColumnInfo>(0, false, HandleWhenKeyComboboxSelectedItem));
                if (bkKeyColumnSelected != null && bkKeyColumnSelected.Count > 0)
                {
                    // Matched by field text among checked key columns; a field that is no longer
                    // checked leaves the row unselected.
                    KeyColumnComboboxs[0].SelectedItem = KeyColumns.Where(x => x.IsChecked && x.SelectedFieldItemText == bkKeyColumnSelected[0].Text).FirstOrDefault();
                    KeyColumnComboboxs[0].SelectedIndex = int.Parse(bkKeyColumnSelected[0].ExData.ToString());

                    for (int i = 1; i < bkKeyColumnSelected.Count; i++)
                    {
                        this.HandleAddNewKeyCombobox();
                        KeyColumnComboboxs[i].SelectedItem = KeyColumns.Where(x => x.IsChecked && x.SelectedFieldItemText == bkKeyColumnSelected[i].Text).FirstOrDefault();
                        KeyColumnComboboxs[i].SelectedIndex = int.Parse(bkKeyColumnSelected[i].ExData.ToString());
                    }
                }

                if (bkPriorityColumnSelected != null && bkPriorityColumnSelected.Count > 0)
                {
                    // The priority list was cleared to empty, so every saved entry needs its own
                    // new row before index i can be filled.
                    for (int i = 0; i < bkPriorityColumnSelected.Count; i++)
                    {
                        this.HandleAddNewPriorityCombobox();
                        PriorityColumnComboboxs[i].SelectedItem = PriorityColumns.Where(x => x.IsChecked && x.SelectedFieldItemText == bkPriorityColumnSelected[i].Text).FirstOrDefault();
                        PriorityColumnComboboxs[i].ExData = bkPriorityColumnSelected[i].ExData == null ? null : bkPriorityColumnSelected[i].ExData.ToString();
                        PriorityColumnComboboxs[i].SelectedIndex = bkPriorityColumnSelected[i].SelectedIndex;
                    }
                }
            }
            finally
            {
                // Done in finally so that field callbacks resume and the owner re-checks validity
                // even if restoring throws.
                _isLoadding = false;
                ErrorValueChanged(true);
            }
        }

        /// <summary>
        /// Insert and Update change types open the matching check-function editor. Every other
        /// change syncs all four flags to the mapping model and recomputes the check-all flags. All
        /// of this is ignored during a load.
        /// </summary>
        private void HandleFieldCheckChanged(MappingColumnInfo columnInfo, ConverterCheckChangeType checkChangeType)
        {
            if (_isLoadding) return;
            if (checkChangeType == ConverterCheckChangeType.Insert)
            {
                HandleCheckerFieldValueClicked(columnInfo, true);
            }
            else if (checkChangeType == ConverterCheckChangeType.Update)
            {
                HandleCheckerFieldValueClicked(columnInfo, false);
            }
            else
            {
                var hasInsertChecked = false;
                var hasInsertNotNullChecked = false;
                var hasUpdateChecked = false;
                var hasUpdateIfNullChecked = false;

                // Suppresses the check-all handlers so that setting a check-all flag below does
                // not rewrite the fields just read.
                _isRaiseCheckAllEvent = false;
                foreach (var field in FieldList)
                {
                    var srcField = _mappingModel.MappingColumnInfos.Find(x => x.Index == field.Index);
                    if (srcField != null)
                    {
                        srcField.IsInsertChecked = field.IsInsertChecked;
                        srcField.IsInsertNotNullChecked = field.IsInsertNotNullChecked;
                        srcField.IsUpdateChecked = field.IsUpdateChecked;
                        srcField.IsUpdateIfNullChecked = field.IsUpdateIfNullChecked;

                        if (field.IsInsertChecked)
                        {
                            hasInsertChecked = true;
                        }
                        if (field.IsInsertNotNullChecked)
                        {
                            hasInsertNotNullChecked = true;
                        }
                        if (field.IsUpdateChecked)
                        {
                            hasUpdateChecked = true;
                        }
                        if (field.IsUpdateIfNullChecked)
                        {
                            hasUpdateIfNullChecked = true;
                        }
                    }
                }

                // Each check-all flag becomes true when any field has that flag. For example,
                // unchecking insert on the last insert-checked field turns AllInsertSelected off
                // without touching other fields.
                if (hasInsertChecked && !AllInsertSelected)
                {
                    AllInsertSelected = true;
                }
                else if (!hasInsertChecked && AllInsertSelected)
                {
                    AllInsertSelected = false;
                }

                if (hasInsertNotNullChecked && !AllInsertNotNullSelected)
                {
                    AllInsertNotNullSelected = true;
                }
                else if (!hasInsertNotNullChecked && AllInsertNotNullSelected)
                {
                    AllInsertNotNullSelected = false;
                }

                if (hasUpdateChecked && !AllUpdateSelected)
                {
                    AllUpdateSelected = true;
                }
                else if (!hasUpdateChecked && AllUpdateSelected)
                {
                    AllUpdateSelected = false;
                }

                if (hasUpdateIfNullChecked && !AllUpdateIfNullSelected)
                {
                    AllUpdateIfNullSelected = true;
                }
                else if (!hasUpdateIfNullChecked && AllUpdateIfNullSelected)
                {
                    AllUpdateIfNullSelected = false;
                }
                _isRaiseCheckAllEvent = true;
                // These flags hold only while the column and the matching action are checked and
                // the function has non-empty content.
                columnInfo.HasContentCheckInsert = columnInfo.IsChecked && columnInfo.IsInsertChecked && columnInfo.CheckInsertFunction != null &&
                                                   !string.IsNullOrEmpty(columnInfo.CheckInsertFunction.Content);
                columnInfo.HasContentCheckUpdate = columnInfo.IsChecked && columnInfo.IsUpdateChecked && columnInfo.CheckUpdateFunction != null &&
                                                   !string.IsNullOrEmpty(columnInfo.CheckUpdateFunction.Content);
            }

        }

        /// <summary>
        /// Opens the insert or update check editor pre-filled with the column's current function.
        /// On confirm, the field clone gets the new function and the source column gets a separate
        /// SimpleConvertInfo built from it. If no source column matches by Index, even the clone is
        /// left unchanged.
        /// </summary>
        public void HandleCheckerFieldValueClicked(MappingColumnInfo columnInfo, bool isInsertChecker)
        {
            var converterCheckerVm = new ConvertFieldValueViewModel(columnInfo, _mappingModel,
                isInsertChecker ? columnInfo.CheckInsertFunction : columnInfo.CheckUpdateFunction, isInsertChecker);

            var dlg = new DialogWindow(new ConvertFieldValueUserControl(converterCheckerVm), string.Format("Check {1} field {0}", columnInfo.SelectedFieldItemText, isInsertChecker ? "insert" : "update"));
            if (dlg.ShowCustomDialog())
            {
                var srcField = _mappingModel.MappingColumnInfos.Find(x => x.Index == columnInfo.Index);
                if (srcField == null)
                    return;

                if (isInsertChecker)
                {
                    columnInfo.CheckInsertFunction = new SimpleConvertInfo()
                    {
                        Header = converterCheckerVm.FunctionHeader,
                        Content = converterCheckerVm.FunctionContent,
                    };

                    srcField.CheckInsertFunction = new SimpleConvertInfo(columnInfo.CheckInsertFunction);
                }
                else
                {
                    columnInfo.CheckUpdateFunction = new SimpleConvertInfo()
                    {
                        Header = converterCheckerVm.FunctionHeader,
                        Content = converterCheckerVm.FunctionContent,
                    };

                    srcField.CheckUpdateFunction = new SimpleConvertInfo(columnInfo.CheckUpdateFunction);
                }
            }
        }

        /// <summary>
        /// Forwards to the owner's callback when one was given; the handlers above always pass
        /// true.
        /// </summary>
        public override void ErrorValueChanged(bool isError)
        {
            if (this._onErrorValueChanged != null)
            {
                this._onErrorValueChanged(isError);
            }
        }

        [JsonIgnore]
        public ICommand OnAddNewKeyCombobox { get; set; }

        [JsonIgnore]
        public ICommand OnDeleteKeyCombobox { get; set; }

        [JsonIgnore]
        public ICommand OnAddNewPriorityCombobox { get; set; }

        [JsonIgnore]
        public ICommand OnDeletePriorityCombobox { get; set; }

        [JsonIgnore]
        public ICommand OnCheckUpdateButtonClick { get; set; }

        /// <summary>
        /// False when there is no order column, no checked fields, or an empty DateTime start value
        /// while that editor is shown. Every key row must have a selection, and no two rows may
        /// hold the same column compared with ==; with zero key rows the loop passes.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation
        {
            get
            {
                if (KeyColumnComboboxs == null || OrderColumnSelected == null || FieldList.Count == 0) return false;
                if (IsVisibleStartValueDateTime)
                {
                    if (!StartOrderDateTimeValue.HasValue)
                    {
                        return false;
                    }
                }

                foreach (var cbb in KeyColumnComboboxs)
                {
                    if (cbb.SelectedItem == null) return false;

                    if (
                        KeyColumnComboboxs.Where(x => x.SelectedItem == cbb.SelectedItem && x != cbb)
                            .Count() > 0) return false;
                }



                return true;
            }
        }

        /// <summary>
        /// Null for "[NONE]" or no selection. Otherwise the DateTime value when its editor is
        /// shown, else the long start value, boxed, even when the integer editor is hidden.
        /// </summary>
        public object GetStartOrderValue()
        {
            if (IsNoneOrderColumn) return null;
            if (OrderColumnSelected == null) return null;
            if (IsVisibleStartValueDateTime)
            {
                return StartOrderDateTimeValue;
            }
            else
            {
                return StartOrderIntValue;
            }
        }

        public string GetOrderOperatorString()
        {
            if (OrderOperatorSelectedIndex == 1) return ">=";
            else if (OrderOperatorSelectedIndex == 2) return "=";
            else return ">";
        }

        /// <summary>
        /// Assigns references, so lists and objects are shared with src rather than copied.
        /// OrderColumnSelected is set before the visibility flags because its setter recalculates
        /// them; the values copied afterwards override that result. The comboboxes are not rebuilt
        /// here.
        /// </summary>
        public void CopyFrom(InsertAndUpdateInfomationModelUI src)
        {
            FieldList = src.FieldList;
            InsertedLog = src.InsertedLog;
            UpdatedLog = src.UpdatedLog;
            EnableTimestamp = src.EnableTimestamp;

            KeyColumnSelecteds = src.KeyColumnSelecteds;
            PriorityColumnSelecteds = src.PriorityColumnSelecteds;

            OrderColumnSelected = src.OrderColumnSelected;

            IsNoneOrderColumn = src.IsNoneOrderColumn;
            StartOrderDateTimeValue = src.StartOrderDateTimeValue;
            StartOrderIntValue = src.StartOrderIntValue;

            IsVisibleStartValueInt = src.IsVisibleStartValueInt;
            IsVisibleStartValueDateTime = src.IsVisibleStartValueDateTime;

            AllowKeyValueNull = src.AllowKeyValueNull;

            IsOrderByStartDay = src.IsOrderByStartDay;
            IsCurrentDate = src.IsCurrentDate;
            CustomOrderQuery = src.CustomOrderQuery;
            IsVisibleCustomOrderQuery = src.IsVisibleCustomOrderQuery;
            CustomWhereQuery = src.CustomWhereQuery;
            OrderOperatorSelectedIndex = src.OrderOperatorSelectedIndex;
            // Assigned last through the setter, which recomputes HasContentCheckUpdate from the
            // copied function.
            CheckUpdateFunction = src.CheckUpdateFunction;
        }

        #endregion
    }
}
