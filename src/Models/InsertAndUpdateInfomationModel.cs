using System.Collections.ObjectModel;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The saved insert/update options of a query; InsertAndUpdateInfomationModelUI adds the key,
    /// order and priority selection.
    /// </summary>
    public class InsertAndUpdateInfomationModel : ValidateBindableBase
    {
        private ObservableCollection<MappingColumnInfo> _fieldList;
        private string _insertedLog = "";
        private string _updatedLog = "";
        private bool _enableTimestamp;
        private bool _allowKeyValueNull;
        private bool _isOrderByStartDay;
        private bool _isCurrentDate;

        /// <summary>
        /// Clones of the checked mapping columns shown on the page; rebuilt from the mapping each
        /// time the page is entered, so it is not saved.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<MappingColumnInfo> FieldList
        {
            get => _fieldList;
            set
            {
                _fieldList = value;
                OnPropertyChanged("FieldList");
            }
        }

        /// <summary>
        /// Log line written for each inserted document; "{field}" is replaced by the field's value.
        /// </summary>
        public string InsertedLog
        {
            get => _insertedLog;
            set
            {
                _insertedLog = value;
                OnPropertyChanged("InsertedLog");
            }
        }

        /// <summary>
        /// Log line written for each updated document, with the same placeholders.
        /// </summary>
        public string UpdatedLog
        {
            get => _updatedLog;
            set
            {
                _updatedLog = value;
                OnPropertyChanged("UpdatedLog");
            }
        }

        public bool EnableTimestamp
        {
            get => _enableTimestamp;
            set
            {
                _enableTimestamp = value;
                OnPropertyChanged("EnableTimestamp");
            }
        }

        public bool AllowKeyValueNull
        {
            get => _allowKeyValueNull;
            set
            {
                _allowKeyValueNull = value;
                OnPropertyChanged("AllowKeyValueNull");
            }
        }

        /// <summary>
        /// Compares a date order column from the start of the last value's day.
        /// </summary>
        public bool IsOrderByStartDay
        {
            get => _isOrderByStartDay;
            set
            {
                _isOrderByStartDay = value;
                OnPropertyChanged("IsOrderByStartDay");
            }
        }

        /// <summary>
        /// Compares a date order column with the current date instead of the last value.
        /// </summary>
        public bool IsCurrentDate
        {
            get => _isCurrentDate;
            set
            {
                _isCurrentDate = value;
                OnPropertyChanged("IsCurrentDate");
            }
        }
    }
}
