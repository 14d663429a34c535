using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A document field, or a data type entry, offered in the mapping combo boxes.
    /// </summary>
    public class MongoDBFieldInfo
    {
        public MongoDBFieldInfo()
        {
        }

        public MongoDBFieldInfo(MongoDBFieldInfo src)
        {
            MongoFieldName = src.MongoFieldName;
            MongoFieldDataType = src.MongoFieldDataType;
        }

        public string MongoFieldName { get; set; }

        public FieldDataType MongoFieldDataType { get; set; }
    }
}
