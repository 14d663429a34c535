/*
 * Holds one source row as a list of per-column records. It builds Mongo documents, log text and
 * comparisons from that row. Create reads a SqlDataReader row into the records, copying flags from
 * the query's column mappings. SetMongoData then stores values from an existing Mongo document as
 * each column's old value. MappingOldValueToValue merges those old values into the values that
 * will be written, and GetDynamicMongoData builds the document. EqualValues compares two rows,
 * either by their serialized snapshots built by InitSQLServerRowData or column by column.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Text;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Models;
using MongoDB.Bson;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        public partial class RowInfo
        {
            #region Method
            /// <summary>
            /// Decides whether this row's source values match those of src. If both rows have a
            /// snapshot from InitSQLServerRowData, the two snapshots are compared as JSON text, so
            /// key order matters; that order follows each row's ColumnDatas order. Otherwise, rows
            /// with different column counts differ. Rows with equal counts are compared column by
            /// column.
            /// </summary>
            public bool EqualValues(QueryServiceInfomation.RowInfo src)
            {
                // Both snapshots must exist for this path to be taken. If only one row called
                // InitSQLServerRowData, the comparison falls through to the column checks.
                if (SQLServerRowData != null && src.SQLServerRowData != null)
                {
                    return JsonConvert.SerializeObject(SQLServerRowData) == JsonConvert.SerializeObject(src.SQLServerRowData);
                }
                else if (ColumnDatas.Count != src.ColumnDatas.Count)// case custom select query
                {
                    return false;
                }
                else
                {
                    // Only this row's checked columns are tested, each looked up by SQL column
                    // name in src. A column missing from src reads as null. Unchecked columns
                    // never make the rows differ.
                    foreach (ColumnDataObj col in ColumnDatas)
                    {
                        if (col.IsChecked)
                        {
                            object old = src.GetSQLColumnValueOrDefault(col.SQLColumnName);
                            // When both values are null the column counts as equal and the
                            // comparison for it is skipped. For example, null on both sides
                            // passes, but null against 5 goes to IsEqualObject.
                            if (old != null || col.SQLDataValue != null)
                            {
                                if (!Util.Util.IsEqualObject(old, col.SQLDataValue))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
                // Reached when the snapshots are missing and every checked column matched, or when
                // there are no checked columns at all.
                return true;
            }
            /// <summary>
            /// Looks up the first column whose SQL name matches exactly. It throws only when no
            /// such column exists. A column that exists but holds null returns null.
            /// </summary>
            public object GetSQLColumnValue(string columnName)
            {
                ColumnDataObj find = ColumnDatas.Find(x => x.SQLColumnName == columnName);
                if (find == null)
                {
                    throw new Exception("GetSQLColumnValue: " + columnName + " value is null");
                }
                return find.SQLDataValue;
            }
            /// <summary>
            /// Same lookup as GetSQLColumnValue, but a missing column gives null instead of an
            /// exception. So a missing column and a null value cannot be told apart here;
            /// EqualValues relies on this.
            /// </summary>
            public object GetSQLColumnValueOrDefault(string columnName)
            {
                ColumnDataObj find = ColumnDatas.Find(x => x.SQLColumnName == columnName);
                if (find == null)
                {
                    return null;
                }
                return find.SQLDataValue;
            }
            /// <summary>
            /// Matches a checked column by its mapped field name. If no checked column has that
            /// name, Find returns null and reading SQLDataValue throws. Callers can test first with
            /// ContainsField.
            /// </summary>
            public object GetSQLColumnValueFromField(string fieldName)
            {
                return ColumnDatas.Find(x => x.IsChecked && x.SelectedFieldItemText == fieldName).SQLDataValue;
            }
            /// <summary>
            /// Same lookup as GetSQLColumnValueFromField, but returns the value prepared for Mongo.
            /// It likewise throws when no checked column carries fieldName.
            /// </summary>
            public object GetMongoFieldValue(string fieldName)
            {
                return ColumnDatas.Find(x => x.IsChecked && x.SelectedFieldItemText == fieldName).MongoDataValue;
            }
            /// <summary>
            /// Returns the whole column record, or null when no checked column maps to fieldName.
            /// </summary>
            public ColumnDataObj GetMongoField(string fieldName)
            {
                return ColumnDatas.Find(x => x.IsChecked && x.SelectedFieldItemText == fieldName);
            }

            public bool ContainsField(string fieldName)
            {
                return ColumnDatas.Find(x => x.IsChecked && x.SelectedFieldItemText == fieldName) != null;
            }
            /// <summary>
            /// Builds the snapshot that EqualValues compares as JSON. It is rebuilt from scratch on
            /// each call, so later changes to ColumnDatas show up only after calling this again.
            /// </summary>
            public void InitSQLServerRowData()
            {
                SQLServerRowData = new ExpandoObject();
                IDictionary<string, object> d = SQLServerRowData as IDictionary<string, object>;
                foreach (ColumnDataObj c in ColumnDatas)
                {
                    // Custom and duplicate columns are left out, so only real source columns are
                    // compared. If two columns share a SQL name, the first one's value is kept and
                    // adding the second is skipped, since adding an existing key would throw.
                    if (!c.IsCustomColumn && !c.IsDuplicateColumn && !d.ContainsKey(c.SQLColumnName))
                    {
                        d.Add(c.SQLColumnName, c.SQLDataValue);
                    }
                }
            }
            /// <summary>
            /// Builds the document to write as an ExpandoObject. It starts with _id, taken from
            /// MongoId and converted through BsonTypeMapper, and the given save status.
            /// </summary>
            public object GetDynamicMongoData(SaveStatusEnum saveStatus)
            {
                var obj = new ExpandoObject();
                var dic = obj as IDictionary<string, Object>;
                dic.Add("_id", BsonTypeMapper.MapToDotNetValue(MongoId));
                // The status is stored as the enum value itself. The document also carries "_id"
                // and "__saveStatus".
                dic.Add("__saveStatus", saveStatus);
                foreach (ColumnDataObj col in ColumnDatas)
                {
                    // Only checked columns are written, keyed by mapped field name. A column
                    // mapped to "_id" or "__saveStatus", or a second column mapped to an already
                    // used field, is skipped because the key already exists.
                    if (col.IsChecked && !dic.ContainsKey(col.SelectedFieldItemText))
                    {
                        dic.Add
                            (
                                col.SelectedFieldItemText,
                                col.MongoDataValue
                            );
                    }
                }
                return obj;
            }
            /// <summary>
            /// Fills a log template by replacing each "{field}" placeholder with that column's
            /// Mongo value. For example, "Saved {Code}" with Code = 42 becomes "Saved 42". An empty
            /// or null template returns null rather than a log item.
            /// </summary>
            public LogItem GetFormatLog(string logContent, List<string> logFields)
            {
                if(string.IsNullOrEmpty(logContent))
                {
                    return null;
                }
                logContent = String.Copy(logContent);
                foreach (var columnName in logFields)
                {
                    // Every name in logFields must match some column's SelectedFieldItemText,
                    // checked or not. Otherwise columnInfo is null and the next lines throw.
                    var columnInfo = ColumnDatas.Find(x => x.SelectedFieldItemText == columnName);
                    var fieldWrap = "{" + columnName + "}";
                    // A null Mongo value replaces the placeholder with an empty string.
                    // Placeholders for fields not listed in logFields stay in the text unchanged.
                    logContent = logContent.Replace(fieldWrap, columnInfo.MongoDataValue != null ? columnInfo.MongoDataValue.ToString() : "");
                }
                return LogItem.Success(logContent);
            }
            /// <summary>
            /// Decides each column's final Mongo value. An old value read from Mongo by
            /// SetMongoData always wins when present. Without one, an existing Mongo value is kept,
            /// and a null Mongo value falls back to the SQL value. For example, Mongo null, old
            /// null, SQL 7 gives 7, while Mongo 3 and old 5 gives 5.
            /// </summary>
            public void MappingOldValueToValue()
            {
                foreach(var column in ColumnDatas)
                {
                    // When both MongoDataValue and OldMongoDataValue are null, the SQL value is
                    // used. If that is also null, the column stays null.
                    if(column.MongoDataValue == null)
                    {
                        if(column.OldMongoDataValue != null)
                        {
                            column.MongoDataValue = column.OldMongoDataValue;
                        }
                        else if(column.SQLDataValue != null)
                        {
                            column.MongoDataValue = column.SQLDataValue;
                        }
                    }
                    else if(column.MongoDataValue != null && column.OldMongoDataValue != null)
                    {
                        column.MongoDataValue = column.OldMongoDataValue;
                    }
                }
            }
            /// <summary>
            /// Reads a stored Mongo document into this row. It records the document's _id, notes
            /// whether the document is flagged as deleted, and stores each mapped field as
            /// OldMongoDataValue for MappingOldValueToValue to use. An empty document changes
            /// nothing.
            /// </summary>
            public void SetMongoData(BsonDocument mongoData, QueryViewModel query)
            {
                if(mongoData.ElementCount == 0)
                {
                    return;
                }
                foreach(BsonElement element in mongoData.Elements)
                {
                    if(element.Name == "_id")
                    {
                        // Kept as it is, so an _id mapped from a source column is updated too.
                        this.MongoId = element.Value;
                    }
                    // The deleted flag counts only when adding that field is enabled and the field
                    // holds the boolean true. A value of 1 or "true" does not set it.
                    if(query.Query.DataIntegrity.AddFieldToCollection && element.Name == query.Query.DataIntegrity.DeletedField && element.Value.BsonType == BsonType.Boolean && element.Value.AsBoolean)
                    {
                        this.IsNeedUpdateDelted = true;
                    }
                    // Document field names are matched to checked mappings ignoring case. The
                    // column is then found by the mapping's exact field text, so a name differing
                    // only in case still reaches the right column.
                    var columnInfo = query.MappingInfo.MappingColumnInfos.Find(x =>
                        x.IsChecked && x.SelectedFieldItemText.ToLower() == element.Name.ToLower());
                    if(columnInfo != null)
                    {
                        var findRowData = this.ColumnDatas.Find(x => x.IsChecked && x.SelectedFieldItemText == columnInfo.SelectedFieldItemText);
                        if(findRowData != null)
                        {
                            // Fields with no checked mapping, or whose mapping has no column in
                            // this row, are ignored.
                            findRowData.OldMongoDataValue = GetMongoDataValue(element, columnInfo);
                        }
                    }
                }
            }
            /// <summary>
            /// Converts a BSON value to the .NET type that the mapping expects. Numeric targets
            /// accept any numeric BSON type or a parsable string. When a conversion does not apply,
            /// most cases fall back to BsonTypeMapper's own value. BSON null always gives null.
            /// </summary>
            private object GetMongoDataValue(BsonElement element, MappingColumnInfo columnInfo)
            {
                if(element.Value.BsonType == BsonType.Null)
                {
                    return null;
                }
                var fieldDataType = columnInfo.SelectedFieldDataTypeItem.MongoFieldDataType;
                switch (fieldDataType)
                {
                    case FieldDataType.Int32:
                        {
                            if(element.Value.BsonType == BsonType.Int32)
                            {
                                return element.Value.AsInt32;
                            }
                            if (element.Value.BsonType == BsonType.Int64)
                            {
                                // Wider values are narrowed by a cast, and doubles lose their
                                // fraction: 3.9 becomes 3.
                                return (int)element.Value.AsInt64;
                            }
                            if (element.Value.BsonType == BsonType.Double)
                            {
                                return (int)element.Value.AsDouble;
                            }
                            if (element.Value.BsonType == BsonType.Decimal128)
                            {
                                var val = element.Value.AsDecimal128;
                                // A Decimal128 is parsed through its string form, so "12" gives
                                // 12. A value like "1.5" fails to parse and ends at the mapper
                                // fallback below.
                                if(Int32.TryParse(val.ToString(), out int val2))
                                {
                                    return val2;
                                }
                            }
                            // Strings are parsed the same way. For example, "42" gives 42, while
                            // "abc" falls through to the mapper and stays a string.
                            if (element.Value.BsonType == BsonType.String)
                            {
                                var val = element.Value.AsString;
                                if(Int32.TryParse(val.ToString(), out int val2))
                                {
                                    return val2;
                                }
                            }
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    case FieldDataType.Int64:
                        {
                            if (element.Value.BsonType == BsonType.Int32)
                            {
                                return (Int64)element.Value.AsInt32;
                            }
                            if (element.Value.BsonType == BsonType.Int64)
                            {
                                return element.Value.AsInt64;
                            }
                            if (element.Value.BsonType == BsonType.Double)
                            {
                                // Casting a double truncates toward zero: -2.7 becomes -2.
                                return (Int64)element.Value.AsDouble;
                            }
                            if (element.Value.BsonType == BsonType.Decimal128)
                            {
                                var val = element.Value.AsDecimal128;
                                if (Int64.TryParse(val.ToString(), out Int64 val2))
                                {
                                    return val2;
                                }
                            }
                            if (element.Value.BsonType == BsonType.String)
                            {
                                var val = element.Value.AsString;
                                if (Int64.TryParse(val.ToString(), out Int64 val2))
                                {
                                    return val2;
                                }
                            }
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    case FieldDataType.Double:
                        {
                            if (element.Value.BsonType == BsonType.Int32)
                            {
                                return (double)element.Value.AsInt32;
                            }
                            if (element.Value.BsonType == BsonType.Int64)
                            {
                                return (double)element.Value.AsInt64;
                            }
                            if (element.Value.BsonType == BsonType.Double)
                            {
                                return element.Value.AsDouble;
                            }
                            if (element.Value.BsonType == BsonType.Decimal128)
                            {
                                var val = element.Value.AsDecimal128;
                                if (Double.TryParse(val.ToString(), out Double val2))
                                {
                                    return val2;
                                }
                            }
                            if (element.Value.BsonType == BsonType.String)
                            {
                                var val = element.Value.AsString;
                                if (Double.TryParse(val.ToString(), out Double val2))
                                {
                                    return val2;
                                }
                            }
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    case FieldDataType.Decimal:
                        {
                            if (element.Value.BsonType == BsonType.Int32)
                            {
                                return (decimal)element.Value.AsInt32;
                            }
                            if (element.Value.BsonType == BsonType.Int64)
                            {
                                return (decimal)element.Value.AsInt64;
                            }
                            if (element.Value.BsonType == BsonType.Double)
                            {
                                // This cast converts the double to decimal, so the result carries
                                // the double's precision rather than its exact text.
                                return (decimal)element.Value.AsDouble;
                            }
                            if (element.Value.BsonType == BsonType.Decimal128)
                            {
                                var val = element.Value.AsDecimal128;
                                if (Decimal.TryParse(val.ToString(), out decimal val2))
                                {
                                    return val2;
                                }
                            }
                            if (element.Value.BsonType == BsonType.String)
                            {
                                var val = element.Value.AsString;
                                if (Decimal.TryParse(val.ToString(), out decimal val2))
                                {
                                    return val2;
                                }
                            }
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    case FieldDataType.Binary:
                        {
                            if(element.Value.BsonType == BsonType.Binary)
                            {
                                return BsonTypeMapper.MapToDotNetValue(element.Value);
                            }
                            if (element.Value.BsonType == BsonType.String)
                            {
                                // A string is stored as its UTF-8 bytes when the target is binary.
                                // For example, "AB" becomes two bytes.
                                return Encoding.UTF8.GetBytes(element.Value.AsString);
                            }
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    case FieldDataType.ObjectArray:
                    case FieldDataType.StringArray:
                    case FieldDataType.Int32Array:
                    case FieldDataType.Int64Array:
                    case FieldDataType.ObjectIdArray:
                    case FieldDataType.DoubleArray:
                    case FieldDataType.DateTimeArray:
                    case FieldDataType.BooleanArray:
                        {
                            // Unlike the numeric cases, a value that is not a BSON array becomes
                            // null rather than passing through unchanged.
                            return element.Value.BsonType == BsonType.Array ?
                                BsonTypeMapper.MapToDotNetValue(element.Value) : null;

                        }
                    case FieldDataType.Date:
                        {
                            if (element.Value.BsonType == BsonType.DateTime)
                            {
                                // Dates are taken in UTC with the time of day dropped. For
                                // example, 23:30 UTC keeps that day's date at midnight.
                                return element.Value.ToUniversalTime().Date;
                            }
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    case FieldDataType.DateTime:
                        {
                            // DateTime and ObjectId targets accept only their matching BSON type.
                            // Any other type yields null.
                            return element.Value.BsonType == BsonType.DateTime ?
                                BsonTypeMapper.MapToDotNetValue(element.Value) : null;
                        }
                    case FieldDataType.Boolean:
                        {
                            if(element.Value.BsonType == BsonType.Boolean)
                            {
                                return element.Value.AsBoolean;
                            }
                            if (element.Value.BsonType == BsonType.Int32)
                            {
                                // Numbers map to a boolean by testing for non-zero, so 0 is false
                                // and -1 is true.
                                return element.Value.AsInt32 != 0;
                            }
                            if (element.Value.BsonType == BsonType.Int64)
                            {
                                return element.Value.AsInt64 != 0;
                            }
                            if(element.Value.BsonType == BsonType.String)
                            {
                                // Only the text "true", ignoring case, gives true. Any other
                                // string, including "1" or "yes", gives false.
                                return element.Value.AsString.ToLower() == "true";
                            }
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    case FieldDataType.ObjectId:
                        {
                            return element.Value.BsonType == BsonType.ObjectId ?
                                BsonTypeMapper.MapToDotNetValue(element.Value) : null;
                        }
                    default:
                        {
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                }
            }

            #endregion
            /// <summary>
            /// Starts with an empty column list, so the lookups and loops above work even before
            /// Create fills it.
            /// </summary>
            public RowInfo()
            {
                ColumnDatas = new List<ColumnDataObj>();
            }
            /// <summary>
            /// Builds a row from the reader's current record, following the query's column mappings
            /// in their order. A failure on one column marks the row as an error and logs it, but
            /// the remaining columns are still read. The row is returned in either case.
            /// </summary>
            public static RowInfo Create(SqlDataReader row, QueryViewModel _query, SortedSet<string> selectColumnNames)
            {
                RowInfo rowInfo = new RowInfo();
                foreach (MappingColumnInfo colInfo in _query.MappingInfo.MappingColumnInfos)
                {
                    // A mapping is included when its SQL column was selected, or when it is a
                    // checked custom column. It is also included when it is the chosen order
                    // column and the query uses one. The && binds tighter than ||, so each of the
                    // last two tests stands as one condition.
                    if (selectColumnNames.Contains(colInfo.SQLColumnName) || 
                        colInfo.IsChecked && colInfo.IsCustomColumn ||
                        !_query.InsertAndUpdateInfo.IsNoneOrderColumn && colInfo.SQLColumnName == _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName
                        )
                    {
                        ColumnDataObj sqlServerColumnData = new ColumnDataObj();
                        sqlServerColumnData.IsChecked = colInfo.IsChecked;
                        sqlServerColumnData.IsCustomColumn = colInfo.IsCustomColumn;
                        sqlServerColumnData.IsDuplicateColumn = colInfo.IsDuplicateColumn;
                        sqlServerColumnData.SQLColumnName = colInfo.SQLColumnName;
                        sqlServerColumnData.SelectedFieldItemText = colInfo.SelectedFieldItemText;
                        // The insert and update flags of unchecked columns are forced to false, so
                        // such columns never set HasInsertField or HasUpdateField.
                        sqlServerColumnData.IsInsertChecked = colInfo.IsChecked ? colInfo.IsInsertChecked : false;
                        sqlServerColumnData.IsInsertNotNullChecked = colInfo.IsChecked ? colInfo.IsInsertNotNullChecked : false;
                        sqlServerColumnData.IsUpdateChecked = colInfo.IsChecked ? colInfo.IsUpdateChecked : false;
                        sqlServerColumnData.IsUpdateIfNullChecked = colInfo.IsChecked ? colInfo.IsUpdateIfNullChecked : false;
                        // The compare type is 0 unless the column is checked, has a content
                        // converter and defines a converter function.
                        sqlServerColumnData.CompareValueType = (colInfo.IsChecked && colInfo.HasContentConverter && colInfo.ConverterFunction != null ? colInfo.ConverterFunction.SelectedCompareValue : 0);
                        sqlServerColumnData.HasCheckInsertFunc = sqlServerColumnData.IsInsertChecked && colInfo.CheckInsertFunction != null && colInfo.CheckInsertFunction.IsValid;
                        sqlServerColumnData.HasCheckUpdateFunc = sqlServerColumnData.IsUpdateChecked && colInfo.CheckUpdateFunction != null && colInfo.CheckUpdateFunction.IsValid;
                        try
                        {
                            // Custom columns are never read from the reader, so no reader column
                            // is needed for them. A DBNull value leaves SQLDataValue null.
                            if (!colInfo.IsCustomColumn && row[colInfo.SQLColumnName] != DBNull.Value)
                            {
                                sqlServerColumnData.SQLDataValue = GetSQLDataValue(row, colInfo, _query);
                            }

                            //Check Insert NotNull Error
                            if (!colInfo.IsCustomColumn && sqlServerColumnData.IsInsertNotNullChecked)
                            {
                                // An empty string counts as missing, as does null. For example, a
                                // required column holding "" throws "Column X is required".
                                if (sqlServerColumnData.SQLDataValue == null || sqlServerColumnData.SQLDataValue.ToString() == "")
                                {
                                    throw new Exception(String.Format("Column {0} is required", sqlServerColumnData.SQLColumnName));
                                }
                            }

                            if (colInfo.IsChecked && colInfo.EnableConverter)
                            {
                                rowInfo.HasColumnConverter = true;
                            }
                            if (sqlServerColumnData.IsInsertChecked)
                            {
                                rowInfo.HasInsertField = true;
                            }
                            if (sqlServerColumnData.IsUpdateChecked)
                            {
                                rowInfo.HasUpdateField = true;
                            }
                        }
                        catch (Exception e)
                        {
                            // An error sets IsError and ErrorMsg, and a later error on another
                            // column replaces the message. The flags after the failing step in
                            // this try are not set for that column.
                            rowInfo.IsError = true;
                            rowInfo.ErrorMsg = e.Message;
                            _query.AddLog(LogItem.Error(e));
                        }
                        // The column is added even after an error, so ColumnDatas keeps one entry
                        // per included mapping. Its SQLDataValue may still be null.
                        rowInfo.ColumnDatas.Add(sqlServerColumnData);
                    }
                }
                return rowInfo;
            }
        }
    }
}
