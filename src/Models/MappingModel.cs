using System.Collections.Generic;
using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The saved column mapping of a query; MappingModelUI adds loading and editing.
    /// </summary>
    public class MappingModel : ValidateBindableBase
    {
        private List<MappingColumnInfo> _mappingColumnInfos;
        private string _sqlTableName;
        private string _mongoCollectionName;

        /// <summary>
        /// Null until the mapping page loads the columns for the first time.
        /// </summary>
        public List<MappingColumnInfo> MappingColumnInfos
        {
            get => _mappingColumnInfos;
            set
            {
                _mappingColumnInfos = value;
                OnPropertyChanged("MappingColumnInfos");
            }
        }

        public string SQLTableName
        {
            get => _sqlTableName;
            set
            {
                _sqlTableName = value;
                OnPropertyChanged("SQLTableName");
            }
        }

        public string MongoCollectionName
        {
            get => _mongoCollectionName;
            set
            {
                _mongoCollectionName = value;
                OnPropertyChanged("MongoCollectionName");
            }
        }
    }
}
