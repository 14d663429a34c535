using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Data integrity of a query: after a full sync, documents whose key values no longer come
    /// from the source are deleted, or flagged with DeletedField when AddFieldToCollection is set.
    /// Filters limit which documents are checked.
    /// </summary>
    public class DataIntegrityModel : BindableBase
    {
        private bool _enable;
        private bool _addFieldToCollection;
        private string _deletedField = "";
        private string _log = "Deleted";
        private ObservableCollection<DataIntegrityFilter> _filters = new ObservableCollection<DataIntegrityFilter>();

        public bool Enable
        {
            get => _enable;
            set
            {
                _enable = value;
                OnPropertyChanged("Enable");
            }
        }

        public bool AddFieldToCollection
        {
            get => _addFieldToCollection;
            set
            {
                _addFieldToCollection = value;
                OnPropertyChanged("AddFieldToCollection");
            }
        }

        /// <summary>
        /// Field set to true on a document that is flagged instead of deleted.
        /// </summary>
        public string DeletedField
        {
            get => _deletedField;
            set
            {
                _deletedField = value;
                OnPropertyChanged("DeletedField");
            }
        }

        /// <summary>
        /// Text that starts the log line of each deleted or flagged document.
        /// </summary>
        public string Log
        {
            get => _log;
            set
            {
                _log = value;
                OnPropertyChanged("Log");
            }
        }

        public ObservableCollection<DataIntegrityFilter> Filters
        {
            get => _filters;
            set
            {
                _filters = value;
                OnPropertyChanged("Filters");
            }
        }

        /// <summary>
        /// Field name to value, all combined with AND. An operator other than "=" is written as
        /// the key prefix that MongoDbCollection.Find reads (e.g. "_gt__3age").
        /// </summary>
        public Dictionary<string, object> GetQueryFilter()
        {
            var result = new Dictionary<string, object>();
            foreach (var filter in Filters)
            {
                if (string.IsNullOrWhiteSpace(filter.Field))
                {
                    continue;
                }
                result[filter.GetKeyPrefix() + filter.Field.Trim()] = filter.GetTypedValue();
            }
            return result;
        }

        /// <summary>
        /// "_id" and the document fields of the key columns: the integrity check compares only the
        /// key values of each document with those read from the source.
        /// </summary>
        public List<string> GetSelectFields(QueryViewModel query)
        {
            var fields = new List<string> { "_id" };
            foreach (var key in query.InsertAndUpdateInfo.KeyColumnSelecteds)
            {
                if (!string.IsNullOrEmpty(key.Text) && !fields.Contains(key.Text))
                {
                    fields.Add(key.Text);
                }
            }
            return fields;
        }

        public void RemoveEmptyFilter()
        {
            foreach (var filter in Filters.Where(x => string.IsNullOrWhiteSpace(x.Field)).ToList())
            {
                Filters.Remove(filter);
            }
        }

        /// <summary>
        /// A copy for the edit dialog, so cancelling leaves this instance unchanged.
        /// </summary>
        public DataIntegrityModel CloneUI()
        {
            var clone = new DataIntegrityModel();
            clone.CopyFrom(this);
            return clone;
        }

        public void CopyFrom(DataIntegrityModel src)
        {
            Enable = src.Enable;
            AddFieldToCollection = src.AddFieldToCollection;
            DeletedField = src.DeletedField;
            Log = src.Log;
            Filters = new ObservableCollection<DataIntegrityFilter>(src.Filters.Select(x => x.Clone()));
        }
    }

    /// <summary>
    /// One row of the data integrity filter grid: Field Operator Value.
    /// </summary>
    public class DataIntegrityFilter : BindableBase
    {
        private string _field;
        private string _operator = "=";
        private string _value;

        /// <summary>
        /// The operators offered in the grid.
        /// </summary>
        public static List<string> Operators { get; } = new List<string> { "=", "!=", "<", "<=", ">", ">=" };

        public string Field
        {
            get => _field;
            set
            {
                _field = value;
                OnPropertyChanged("Field");
            }
        }

        public string Operator
        {
            get => _operator;
            set
            {
                _operator = value;
                OnPropertyChanged("Operator");
            }
        }

        /// <summary>
        /// Typed as text; "true"/"false" and numbers are compared as such, see GetTypedValue.
        /// </summary>
        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged("Value");
            }
        }

        public DataIntegrityFilter Clone()
        {
            return new DataIntegrityFilter() { Field = this.Field, Operator = this.Operator, Value = this.Value };
        }

        internal string GetKeyPrefix()
        {
            switch (Operator)
            {
                case "!=": return "_ne__3";
                case "<": return "_lt__3";
                case "<=": return "_lte__3";
                case ">": return "_gt__3";
                case ">=": return "_gte__3";
                default: return "";
            }
        }

        /// <summary>
        /// The grid only holds text, while documents hold booleans and numbers, which never equal
        /// text in a MongoDB query.
        /// </summary>
        internal object GetTypedValue()
        {
            var text = Value == null ? "" : Value.Trim();
            if (bool.TryParse(text, out bool boolValue))
            {
                return boolValue;
            }
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long longValue))
            {
                return longValue;
            }
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleValue))
            {
                return doubleValue;
            }
            return Value;
        }
    }
}
