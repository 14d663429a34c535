/*
 * Holds one query's identity, type, run-after link, schedule, script and data integrity settings
 * for binding, raising a change notice from each setter. Read-only values derived from Name and
 * QueryType (DisplayName, QueryTypeText, IsMainQuery) have no setter, so the setters they depend
 * on announce them too. The callback given to the constructor is shared with the schedule, and
 * validation results reach it through ErrorValueChanged. The schedule, script and data integrity
 * objects are created once in the constructor and kept; CopyFrom fills them in place rather than
 * replacing them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Identity, type and schedule of a query (first page of the query wizard), with its script
    /// and data integrity settings.
    /// </summary>
    public class QueryModelUI : ValidateBindableBase
    {
        /// <summary>
        /// Every new instance gets a fresh Id, which CopyFrom later overwrites with the source's.
        /// LoadQueryTypeList must run here, because QueryTypeText searches that list.
        /// </summary>
        public QueryModelUI(Action<bool> OnErrorValueChanged)
        {
            _onErrorValueChanged = OnErrorValueChanged;
            Id = Guid.NewGuid();
            Schedule = new QueryScheduleModelUI(OnErrorValueChanged);
            ExecuteScript = new ExecuteScriptModel();
            DataIntegrity = new DataIntegrityModel();
            LoadQueryTypeList();
        }

        #region Private variables
        private Guid _id;
        private string _name;
        /// <summary>
        /// A new query starts as a main query, so IsMainQuery is true until the type is changed.
        /// </summary>
        private QueryTypeEnum _queryType = QueryTypeEnum.Main;
        private Guid _runAfterQueryId;
        private QueryScheduleModelUI _schedule;
        private ExecuteScriptModel _executeScript;
        private DataIntegrityModel _dataIntegrity;

        /// <summary>
        /// May be null; ErrorValueChanged then does nothing.
        /// </summary>
        private Action<bool> _onErrorValueChanged;
        #endregion

        #region Properties
        public Guid Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        /// <summary>
        /// Required: a change re-validates and reports through ErrorValueChanged.
        /// </summary>
        [Required]
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged("Name");
                // DisplayName is computed from Name, so bound views only refresh it through this
                // extra notice.
                OnPropertyChanged("DisplayName");
            }
        }

        [JsonIgnore]
        public string DisplayName => Name;

        public QueryTypeEnum QueryType
        {
            get => _queryType;
            set
            {
                _queryType = value;
                OnPropertyChanged("QueryType");
                // Both values are computed from QueryType, so they are announced here.
                OnPropertyChanged("QueryTypeText");
                OnPropertyChanged("IsMainQuery");
            }
        }

        /// <summary>
        /// Looks up the label built in LoadQueryTypeList; for example, Sub gives "Sub query".
        /// </summary>
        [JsonIgnore]
        public string QueryTypeText => QueryTypeList.Find(x => x.Value == QueryType).Text;

        [JsonIgnore]
        public bool IsMainQuery => QueryType == QueryTypeEnum.Main;

        [JsonIgnore]
        public List<ComboboxItem<QueryTypeEnum>> QueryTypeList { get; private set; }

        /// <summary>
        /// Id of the main query after whose run this query starts, when it has no schedule of its
        /// own; Guid.Empty for none.
        /// </summary>
        public Guid RunAfterQueryId
        {
            get => _runAfterQueryId;
            set
            {
                _runAfterQueryId = value;
                OnPropertyChanged("RunAfterQueryId");
            }
        }

        /// <summary>
        /// Choices for RunAfterQueryId: "[NONE]" and every other main query.
        /// </summary>
        [JsonIgnore]
        public List<ComboboxItem<Guid>> RunAfterQueryList
        {
            get
            {
                // A new list is built on every read; the first entry pairs Guid.Empty with
                // "[NONE]", the value RunAfterQueryId uses for no link.
                var list = new List<ComboboxItem<Guid>> { ComboboxItem<Guid>.Make(Guid.Empty, "[NONE]") };
                if (Global.LayoutViewModel != null)
                {
                    // This query's own Id is filtered out so it cannot be chosen to run after
                    // itself; without a layout view model only "[NONE]" is offered.
                    list.AddRange(Global.LayoutViewModel.GetAllMainQuery().FindAll(x => x.Value != Id));
                }
                return list;
            }
        }

        public QueryScheduleModelUI Schedule
        {
            get => _schedule;
            set
            {
                _schedule = value;
                OnPropertyChanged("Schedule");
            }
        }

        /// <summary>
        /// False when no schedule object is set.
        /// </summary>
        [JsonIgnore]
        public bool IsEnableSchedule => Schedule != null && Schedule.Enable;

        public ExecuteScriptModel ExecuteScript
        {
            get => _executeScript;
            set
            {
                _executeScript = value;
                OnPropertyChanged("ExecuteScript");
            }
        }

        public DataIntegrityModel DataIntegrity
        {
            get => _dataIntegrity;
            set
            {
                _dataIntegrity = value;
                OnPropertyChanged("DataIntegrity");
            }
        }
        #endregion

        #region Validate
        /// <summary>
        /// Forwards each validation result to the callback passed to the constructor.
        /// </summary>
        public override void ErrorValueChanged(bool isError)
        {
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(isError);
            }
        }

        /// <summary>
        /// Only Name is checked, the one property marked Required.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation => !string.IsNullOrWhiteSpace(Name);
        #endregion

        #region Util
        /// <summary>
        /// The schedule, script and data integrity are copied into the objects this query already
        /// holds, so their callbacks stay attached.
        /// </summary>
        public void CopyFrom(QueryModelUI src)
        {
            // The Id is copied as well, so after this call the query carries the source's
            // identity.
            this.Id = src.Id;
            this.Name = src.Name;
            this.QueryType = src.QueryType;
            this.RunAfterQueryId = src.RunAfterQueryId;
            // Both src.Schedule, src.ExecuteScript and src.DataIntegrity must be non-null; this
            // query's own objects always exist from the constructor.
            this.Schedule.CopyFrom(src.Schedule);
            this.ExecuteScript.CopyFrom(src.ExecuteScript);
            this.DataIntegrity.CopyFrom(src.DataIntegrity);
        }

        private void LoadQueryTypeList()
        {
            QueryTypeList = new List<ComboboxItem<QueryTypeEnum>>();
            // Insertion order is the order the combo box shows.
            QueryTypeList.Add(ComboboxItem<QueryTypeEnum>.Make(QueryTypeEnum.Main, "Main query"));
            QueryTypeList.Add(ComboboxItem<QueryTypeEnum>.Make(QueryTypeEnum.Sub, "Sub query"));
            QueryTypeList.Add(ComboboxItem<QueryTypeEnum>.Make(QueryTypeEnum.Data, "Data query"));
        }
        #endregion
    }
}
