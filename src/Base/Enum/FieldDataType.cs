/*
 * Names field value types, from plain numbers and strings through BSON kinds such as ObjectId,
 * Decimal128, Timestamp, MinKey and MaxKey. It also has typed array members, a general BsonValue
 * and a None member.
 */
namespace SQLServer2MongoDb.Base.Enum
{
    public enum FieldDataType
    {
        Int32,
        Int64,        
        String,
        ObjectId,
        Decimal,
        Decimal128,
        Double,
        Binary,
        Boolean,
        Date,
        DateTime,
        Timestamp,
        Object,
        Regex,
        BsonRegularExpression,
        BsonSymbol,
        BsonJavaScript,
        BsonJavaScriptWithScope,
        MaxKey,
        MinKey,
        Null,
        Undefined,
        Guid,
        Document,
        ObjectArray,
        StringArray,
        Int32Array,
        Int64Array,
        ObjectIdArray,
        DoubleArray,
        DateTimeArray,
        BooleanArray,
        BsonValue,
        None
    }
}
