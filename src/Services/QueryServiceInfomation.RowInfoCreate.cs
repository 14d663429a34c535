/*
 * Builds RowInfo rows, one ColumnDataObj per mapped column, for moving relational rows into
 * MongoDB. Each Create overload walks the query's mapping columns and keeps a column if it is in
 * the selected-name set, is a checked custom column, or is the chosen order column. It copies that
 * column's flags, with insert and update flags gated on IsChecked, and attaches a value. The
 * Oracle overload reads the value from the reader and converts it with GetOracleDataValue by
 * declared type name. The other overload copies values from an existing RowInfo, and can rebuild
 * that row's sub-rows one level deep. A failing column marks the row as errored and logs the
 * failure, but the column is still added.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Oracle.DataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System.Linq;
using MongoDB.Bson;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        public partial class RowInfo
        {
            /// <summary>
            /// Builds one row from the reader's current record. Column order in ColumnDatas follows
            /// MappingColumnInfos, not the reader. The row-level flags HasColumnConverter,
            /// HasInsertField and HasUpdateField become true if any kept column qualifies.
            /// </summary>
            public static RowInfo Create(OracleDataReader row, QueryViewModel _query, SortedSet<string> selectColumnNames)
            {
                var newSQLData = new RowInfo();
                foreach (var fieldCheckItem in _query.MappingInfo.MappingColumnInfos)
                {
                    // The order-column test only reads OrderColumnSelected when IsNoneOrderColumn
                    // is false, because && short-circuits. For example, with selection {"Id"},
                    // order column "Seq" and an unchecked, non-custom column "Name", "Name" is
                    // skipped, while "Seq" is kept even if it was not selected.
                    if (selectColumnNames.Contains(fieldCheckItem.SQLColumnName) || (fieldCheckItem.IsChecked && fieldCheckItem.IsCustomColumn) || (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && fieldCheckItem.SQLColumnName == _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))
                    {
                        ColumnDataObj colData = new ColumnDataObj();
                        colData.IsChecked = fieldCheckItem.IsChecked;
                        colData.IsCustomColumn = fieldCheckItem.IsCustomColumn;
                        colData.IsDuplicateColumn = fieldCheckItem.IsDuplicateColumn;
                        colData.SQLColumnName = fieldCheckItem.SQLColumnName;
                        colData.SelectedFieldItemText = fieldCheckItem.SelectedFieldItemText;
                        // An unchecked column always gets false for all four insert and update
                        // flags, whatever the mapping item holds. The later checks therefore only
                        // need to test these copied flags.
                        colData.IsInsertChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsInsertChecked : false;
                        colData.IsInsertNotNullChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsInsertNotNullChecked : false;

                        colData.IsUpdateChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsUpdateChecked : false;
                        colData.IsUpdateIfNullChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsUpdateIfNullChecked : false;

                        // Stays 0 unless the column is checked, has a content converter and has a
                        // converter function. Only then is the function's selected compare value
                        // used.
                        colData.CompareValueType = fieldCheckItem.IsChecked && fieldCheckItem.HasContentConverter && fieldCheckItem.ConverterFunction != null ? fieldCheckItem.ConverterFunction.SelectedCompareValue : 0;

                        // Because IsInsertChecked is already false for unchecked columns, this
                        // needs a checked column, the insert flag, a non-null check function and
                        // IsValid all together. The update variant on the next line follows the
                        // same rule.
                        colData.HasCheckInsertFunc = colData.IsInsertChecked && fieldCheckItem.CheckInsertFunction != null && fieldCheckItem.CheckInsertFunction.IsValid;
                        colData.HasCheckUpdateFunc = colData.IsUpdateChecked && fieldCheckItem.CheckUpdateFunction != null && fieldCheckItem.CheckUpdateFunction.IsValid;
                        try
                        {
                            // Custom columns are never read from the reader. A DBNull value is not
                            // converted, so SQLDataValue keeps its default null. Any exception
                            // from the reader lookup or the type conversion lands in the catch
                            // below rather than leaving Create.
                            if (!fieldCheckItem.IsCustomColumn && row[fieldCheckItem.SQLColumnName] != System.DBNull.Value)
                            {
                                colData.SQLDataValue = GetOracleDataValue(row, fieldCheckItem, _query);
                            }
                            // Null, from DBNull or a failed branch, or an empty string counts as
                            // missing. A char(1) column holding "" converts to '\0', whose
                            // ToString is not empty, so it passes this check.
                            if (!fieldCheckItem.IsCustomColumn && colData.IsInsertNotNullChecked)
                            {
                                if (colData.SQLDataValue == null || colData.SQLDataValue.ToString() == "")
                                {
                                    // Caught by this loop's own catch, so it only marks this row
                                    // and does not stop the remaining columns.
                                    throw new Exception($"Column {colData.SQLColumnName} is required");
                                }
                            }
                            // These row flags are set only after the value steps succeed. A column
                            // that throws above does not contribute HasColumnConverter,
                            // HasInsertField or HasUpdateField.
                            if (fieldCheckItem.IsChecked && fieldCheckItem.EnableConverter)
                            {
                                newSQLData.HasColumnConverter = true;
                            }

                            if (colData.IsInsertChecked)
                            {
                                newSQLData.HasInsertField = true;
                            }
                            if (colData.IsUpdateChecked)
                            {
                                newSQLData.HasUpdateField = true;
                            }
                        }
                        catch (Exception exSql)
                        {
                            // Each later failing column overwrites ErrorMsg, so the row keeps only
                            // the last message, while every failure is logged. The loop then goes
                            // on to the next column.
                            newSQLData.IsError = true;
                            newSQLData.ErrorMsg = exSql.Message;
                            _query.AddLog(LogItem.Error(exSql));
                        }
                        // Runs for errored columns too, so the column is added with whatever value
                        // was set before the exception, possibly null.
                        newSQLData.ColumnDatas.Add(colData);
                    }

                }
                return newSQLData;
            }
            /// <summary>
            /// Rebuilds a row from an existing RowInfo instead of a reader. Values come from
            /// GetSQLColumnValue as stored, with no DBNull test and no type conversion, but the
            /// same column selection, flag gating and required check apply.
            /// </summary>
            public static RowInfo Create(RowInfo parentSQLData, QueryViewModel _query, Guid multiParentQuerySubId, SortedSet<string> selectColumnNames)
            {
                // Takes the sub-row path only when the parent has at least one sub-row and the
                // given sub-id equals this query's id. The returned wrapper gets only SubRowInfos,
                // and this method sets no column data or row flags on the wrapper itself.
                if (parentSQLData.SubRowInfos != null && parentSQLData.SubRowInfos.Count > 0 && multiParentQuerySubId == _query.Query.Id)
                {
                    var newParentSQLData = new RowInfo();
                    newParentSQLData.SubRowInfos = new List<RowInfo>();
                    // Each sub-row becomes a new RowInfo in the same order, built only from that
                    // sub-row's values. An error in one sub-row marks only that sub-row.
                    foreach (var subParent in parentSQLData.SubRowInfos)
                    {
                        var newSQLData = new RowInfo();
                        foreach (var fieldCheckItem in _query.MappingInfo.MappingColumnInfos)
                        {
                            if (selectColumnNames.Contains(fieldCheckItem.SQLColumnName) || (fieldCheckItem.IsChecked && fieldCheckItem.IsCustomColumn) || (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && fieldCheckItem.SQLColumnName == _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))
                            {
                                ColumnDataObj colData = new ColumnDataObj();
                                colData.IsChecked = fieldCheckItem.IsChecked;
                                colData.IsCustomColumn = fieldCheckItem.IsCustomColumn;
                                colData.IsDuplicateColumn = fieldCheckItem.IsDuplicateColumn;
                                colData.SQLColumnName = fieldCheckItem.SQLColumnName;
                                colData.SelectedFieldItemText = fieldCheckItem.SelectedFieldItemText;
                                colData.IsInsertChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsInsertChecked : false;
                                colData.IsInsertNotNullChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsInsertNotNullChecked : false;

                                colData.IsUpdateChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsUpdateChecked : false;
                                colData.IsUpdateIfNullChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsUpdateIfNullChecked : false;

                                colData.CompareValueType = fieldCheckItem.IsChecked && fieldCheckItem.HasContentConverter && fieldCheckItem.ConverterFunction != null ? fieldCheckItem.ConverterFunction.SelectedCompareValue : 0;

                                colData.HasCheckInsertFunc = colData.IsInsertChecked && fieldCheckItem.CheckInsertFunction != null && fieldCheckItem.CheckInsertFunction.IsValid;
                                colData.HasCheckUpdateFunc = colData.IsUpdateChecked && fieldCheckItem.CheckUpdateFunction != null && fieldCheckItem.CheckUpdateFunction.IsValid;
                                try
                                {
                                    // Reads from the current sub-row, not from the parent. A
                                    // custom column is left with a null value.
                                    if (!fieldCheckItem.IsCustomColumn)
                                    {
                                        colData.SQLDataValue = subParent.GetSQLColumnValue(fieldCheckItem.SQLColumnName);
                                    }
                                    if (!fieldCheckItem.IsCustomColumn && colData.IsInsertNotNullChecked)
                                    {
                                        if (colData.SQLDataValue == null || colData.SQLDataValue.ToString() == "")
                                        {
                                            throw new Exception($"Column {colData.SQLColumnName} is required");
                                        }
                                    }
                                    if (fieldCheckItem.IsChecked && fieldCheckItem.EnableConverter)
                                    {
                                        newSQLData.HasColumnConverter = true;
                                    }

                                    if (colData.IsInsertChecked)
                                    {
                                        newSQLData.HasInsertField = true;
                                    }
                                    if (colData.IsUpdateChecked)
                                    {
                                        newSQLData.HasUpdateField = true;
                                    }
                                }
                                catch (Exception exSql)
                                {
                                    newSQLData.IsError = true;
                                    newSQLData.ErrorMsg = exSql.Message;
                                    _query.AddLog(LogItem.Error(exSql));
                                }
                                newSQLData.ColumnDatas.Add(colData);
                            }
                        }
                        // Added even when the sub-row is errored, so the wrapper always has one
                        // entry per parent sub-row.
                        newParentSQLData.SubRowInfos.Add(newSQLData);
                    }
                    return newParentSQLData;
                }
                else
                {
                    // Used when the parent has no sub-rows or the sub-id does not match. This
                    // method copies only the parent's own column values, and any sub-rows the
                    // parent has are not carried into the result.
                    var newSQLData = new RowInfo();
                    foreach (var fieldCheckItem in _query.MappingInfo.MappingColumnInfos)
                    {
                        if (selectColumnNames.Contains(fieldCheckItem.SQLColumnName) || (fieldCheckItem.IsChecked && fieldCheckItem.IsCustomColumn) || (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && fieldCheckItem.SQLColumnName == _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))
                        {
                            ColumnDataObj colData = new ColumnDataObj();
                            colData.IsChecked = fieldCheckItem.IsChecked;
                            colData.IsCustomColumn = fieldCheckItem.IsCustomColumn;
                            colData.IsDuplicateColumn = fieldCheckItem.IsDuplicateColumn;
                            colData.SQLColumnName = fieldCheckItem.SQLColumnName;
                            colData.SelectedFieldItemText = fieldCheckItem.SelectedFieldItemText;
                            colData.IsInsertChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsInsertChecked : false;
                            colData.IsInsertNotNullChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsInsertNotNullChecked : false;

                            colData.IsUpdateChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsUpdateChecked : false;
                            colData.IsUpdateIfNullChecked = fieldCheckItem.IsChecked ? fieldCheckItem.IsUpdateIfNullChecked : false;

                            colData.CompareValueType = fieldCheckItem.IsChecked && fieldCheckItem.HasContentConverter && fieldCheckItem.ConverterFunction != null ? fieldCheckItem.ConverterFunction.SelectedCompareValue : 0;

                            colData.HasCheckInsertFunc = colData.IsInsertChecked && fieldCheckItem.CheckInsertFunction != null && fieldCheckItem.CheckInsertFunction.IsValid;
                            colData.HasCheckUpdateFunc = colData.IsUpdateChecked && fieldCheckItem.CheckUpdateFunction != null && fieldCheckItem.CheckUpdateFunction.IsValid;
                            try
                            {
                                if (!fieldCheckItem.IsCustomColumn)
                                {
                                    // Reads the value by SQL column name from the parent row
                                    // itself.
                                    colData.SQLDataValue = parentSQLData.GetSQLColumnValue(fieldCheckItem.SQLColumnName);
                                }
                                if (!fieldCheckItem.IsCustomColumn && colData.IsInsertNotNullChecked)
                                {
                                    if (colData.SQLDataValue == null || colData.SQLDataValue.ToString() == "")
                                    {
                                        throw new Exception($"Column {colData.SQLColumnName} is required");
                                    }
                                }
                                if (fieldCheckItem.IsChecked && fieldCheckItem.EnableConverter)
                                {
                                    newSQLData.HasColumnConverter = true;
                                }

                                if (colData.IsInsertChecked)
                                {
                                    newSQLData.HasInsertField = true;
                                }
                                if (colData.IsUpdateChecked)
                                {
                                    newSQLData.HasUpdateField = true;
                                }
                            }
                            catch (Exception exSql)
                            {
                                newSQLData.IsError = true;
                                newSQLData.ErrorMsg = exSql.Message;
                                _query.AddLog(LogItem.Error(exSql));
                            }
                            newSQLData.ColumnDatas.Add(colData);
                        }
                    }
                    return newSQLData;
                }
            }
            /// <summary>
            /// Converts a SqlDataReader value to a CLR value chosen by the exact, case-sensitive
            /// type name in SQLColumnDataType. An unlisted name falls to default and returns the
            /// raw value. Casts and Parse calls throw on a value of an unexpected kind. Unlike the
            /// Oracle conversion, timestamp here is treated as bytes.
            /// </summary>
            private static object GetSQLDataValue(SqlDataReader reader, MappingColumnInfo columnInfo, QueryViewModel query)
            {
                // The raw value is used with no DBNull test in this method. A DBNull reaching a
                // cast or a ToString-based parse below would fail or give an empty string.
                object value = reader[columnInfo.SQLColumnName];
                switch (columnInfo.SQLColumnDataType)
                {
                    case "varchar":
                    case "nvarchar":
                    case "ntext":
                    case "text":
                    case "xml":
                    case "char":
                    case "nchar":
                        var strValue = value.ToString();
                        // A length of exactly "1" returns a char instead of a string: "abc" gives
                        // 'a' and "" gives '\0'. Any other length string, including null, returns
                        // the whole string.
                        return columnInfo.SQLColumnDataTypeLength == "1" ? (strValue.Length > 0 ? strValue[0] : '\0') : (object)strValue;

                    case "binary":
                    case "varbinary":
                    case "blob":
                    case "clob":
                    case "bfile":
                    case "long raw":

                        // The cast requires the reader value to be a byte array. With length "1"
                        // only the first byte is returned, so an empty array would throw at index
                        // 0.
                        var byteValue = (byte[])value;
                        if (columnInfo.SQLColumnDataTypeLength == "1")
                        {
                            // Boxing a non-null Nullable<T> yields a boxed T, so both arms of
                            // these nullable checks return the same runtime type. For example, new
                            // byte?(5) and (byte)5 both box to a byte.
                            return columnInfo.SQLDataTypeIsNullable ? new byte?(byteValue[0]) : byteValue[0];

                        }
                        else
                        {
                            return byteValue;
                        }

                    case "bit":
                        return columnInfo.SQLDataTypeIsNullable ? new bool?((bool)value) : (bool)value;

                    case "bigint":
                        // The numeric cases round-trip through ToString and Parse, both using the
                        // current culture. For example, a value 42 gives "42" and then 42L, while
                        // text that does not fit the target type throws.
                        return columnInfo.SQLDataTypeIsNullable ? new long?(long.Parse(value.ToString())) : long.Parse(value.ToString());
                    case "datetime":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            // The null test only catches a null reference. A DBNull would reach
                            // the cast in the next arm and throw.
                            return value != null ? (System.DateTime?)value : default(System.DateTime?);
                        }
                        else
                        {
                            return (System.DateTime)value;
                        }
                    case "date":
                    case "datetime2":
                    case "smalldatetime":
                        return columnInfo.SQLDataTypeIsNullable ? new System.DateTime?((System.DateTime)value) : (System.DateTime)value;
                    case "datetimeoffset":
                        return columnInfo.SQLDataTypeIsNullable ? new DateTimeOffset?((DateTimeOffset)value) : (DateTimeOffset)value;

                    case "decimal":
                    case "money":
                    case "numeric":
                    case "smallmoney":
                        return columnInfo.SQLDataTypeIsNullable ? new decimal?(decimal.Parse(value.ToString())) : decimal.Parse(value.ToString());

                    case "filestream":
                    case "image":
                    case "rowversion":
                    case "timestamp":
                        // These type names always return the raw bytes, with no length "1"
                        // handling and no nullable wrapping.
                        return (byte[])value;
                    case "float":
                        return columnInfo.SQLDataTypeIsNullable ? new double?(double.Parse(value.ToString())) : double.Parse(value.ToString());
                    case "int":
                        return columnInfo.SQLDataTypeIsNullable ? new int?(int.Parse(value.ToString())) : int.Parse(value.ToString());

                    case "real":
                        return columnInfo.SQLDataTypeIsNullable ? new float?(float.Parse(value.ToString())) : float.Parse(value.ToString());

                    case "smallint":
                        return columnInfo.SQLDataTypeIsNullable ? new short?(short.Parse(value.ToString())) : short.Parse(value.ToString());
                    case "sql_variant":
                        return value;
                    case "time":
                        return columnInfo.SQLDataTypeIsNullable ? new System.TimeSpan?((TimeSpan)value) : (TimeSpan)value;

                    case "tinyint":
                        return columnInfo.SQLDataTypeIsNullable ? new byte?(byte.Parse(value.ToString())) : byte.Parse(value.ToString());
                    case "uniqueidentifier":
                        return columnInfo.SQLDataTypeIsNullable ? new Guid?((Guid)value) : (Guid)value;
                    default:
                        // Unknown type names, and sql_variant above, pass the reader value through
                        // unchanged.
                        return value;
                }
            }
            /// <summary>
            /// Oracle counterpart of the conversion above, reached from the Oracle Create only when
            /// the value is not DBNull. It adds Oracle type names: varchar2, nvarchar2, rowid and
            /// urowid as text, long as bigint, number as int, and timestamp as DateTime instead of
            /// bytes.
            /// </summary>
            private static object GetOracleDataValue(OracleDataReader reader, MappingColumnInfo columnInfo, QueryViewModel query)
            {
                object value = reader[columnInfo.SQLColumnName];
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
                        var strValue = value.ToString();
                        return columnInfo.SQLColumnDataTypeLength == "1" ? (strValue.Length > 0 ? strValue[0] : '\0') : (object)strValue;

                    case "binary":
                    case "varbinary":
                    case "blob":
                    case "clob":
                    case "bfile":
                    case "long raw":

                        var byteValue = (byte[])value;
                        if (columnInfo.SQLColumnDataTypeLength == "1")
                        {
                            return columnInfo.SQLDataTypeIsNullable ? new byte?(byteValue[0]) : byteValue[0];

                        }
                        else
                        {
                            return byteValue;
                        }

                    case "bit":
                        return columnInfo.SQLDataTypeIsNullable ? new bool?((bool)value) : (bool)value;

                    case "bigint":
                    case "long":
                        return columnInfo.SQLDataTypeIsNullable ? new long?(long.Parse(value.ToString())) : long.Parse(value.ToString());
                    case "datetime":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return value != null ? (System.DateTime?)value : default(System.DateTime?);
                        }
                        else
                        {
                            return (System.DateTime)value;
                        }
                    case "date":
                    case "datetime2":
                    case "smalldatetime":
                    // Here timestamp is read as a DateTime, unlike the SQL Server conversion,
                    // which returns it as bytes.
                    case "timestamp":
                        return columnInfo.SQLDataTypeIsNullable ? new System.DateTime?((System.DateTime)value) : (System.DateTime)value;
                    case "datetimeoffset":
                        return columnInfo.SQLDataTypeIsNullable ? new DateTimeOffset?((DateTimeOffset)value) : (DateTimeOffset)value;

                    case "decimal":
                    case "money":
                    case "numeric":
                    case "smallmoney":
                        return columnInfo.SQLDataTypeIsNullable ? new decimal?(decimal.Parse(value.ToString())) : decimal.Parse(value.ToString());

                    case "filestream":
                    case "image":
                    case "rowversion":
                        return (byte[])value;
                    case "float":
                        return columnInfo.SQLDataTypeIsNullable ? new double?(double.Parse(value.ToString())) : double.Parse(value.ToString());
                    case "int":
                    // A number value goes through int.Parse. For example, "12.5" throws a
                    // FormatException and 3000000000 throws an OverflowException. Create catches
                    // either one and records it as a row error.
                    case "number":
                        return columnInfo.SQLDataTypeIsNullable ? new int?(int.Parse(value.ToString())) : int.Parse(value.ToString());

                    case "real":
                        return columnInfo.SQLDataTypeIsNullable ? new float?(float.Parse(value.ToString())) : float.Parse(value.ToString());

                    case "smallint":
                        return columnInfo.SQLDataTypeIsNullable ? new short?(short.Parse(value.ToString())) : short.Parse(value.ToString());
                    case "sql_variant":
                        return value;
                    case "time":
                        return columnInfo.SQLDataTypeIsNullable ? new System.TimeSpan?((TimeSpan)value) : (TimeSpan)value;

                    case "tinyint":
                        return columnInfo.SQLDataTypeIsNullable ? new byte?(byte.Parse(value.ToString())) : byte.Parse(value.ToString());
                    case "uniqueidentifier":
                        return columnInfo.SQLDataTypeIsNullable ? new Guid?((Guid)value) : (Guid)value;
                    default:
                        return value;
                }
            }
        }

    }
    /// <summary>
    /// Per-column carrier filled by Create with the mapping flags and the source value. The two
    /// Mongo value properties are not set anywhere in this code.
    /// </summary>
    public class ColumnDataObj
    {
        public object SQLDataValue { get; set; }
        public object MongoDataValue { get; set; }
        public object OldMongoDataValue { get; set; }

        public string SQLColumnName { get; set; }

        public string SelectedFieldItemText { get; set; }
        public bool IsChecked { get; set; }
        public bool IsInsertChecked { get; set; }
        public bool IsInsertNotNullChecked { get; set; }
        public bool IsUpdateChecked { get; set; }
        public bool IsUpdateIfNullChecked { get; set; }
        public bool IsCustomColumn { get; set; }
        public bool IsDuplicateColumn { get; set; }
        public bool HasCheckInsertFunc { get; set; }
        public bool HasCheckUpdateFunc { get; set; }

        /// <summary>
        /// 0 when the column has no active content converter. Otherwise it holds the converter's
        /// selected compare value.
        /// </summary>
        public int CompareValueType { get; set; }
    }
    public class MongoDataValueCls
    {
        public Dictionary<string, object> MongoValues { get; set; }
        public BsonValue MongoId { get; set; }
        public string FirstValueKey { get; set; }

        /// <summary>
        /// Creates MongoValues up front, so a new instance can be filled without a null check.
        /// </summary>
        public MongoDataValueCls()
        {
            MongoValues = new Dictionary<string, object>();
        }
    }

}
