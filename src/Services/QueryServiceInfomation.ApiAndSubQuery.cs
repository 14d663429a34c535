/*
 * Loads the rows of one query, either from an API through ApiHelper or from SQL Server through
 * SQLServerHelper, and turns each record into a RowInfo of ColumnDataObj entries based on the
 * mapping columns. GetSelectColumn rebuilds the shared selectColumnNames set, which ParseAPIData
 * and RowInfo.Create filter on, so it runs before any record is parsed. When a checked column
 * holds a one-to-many sub-query converter, GroupSqlRowData merges rows that share the reference
 * column values. Sub-query lookups build the sub-row from the parent's current row when both
 * queries use the same connection. Otherwise they load and cache all sub-query rows per field and
 * session id, then search them with the condition filters. ExecuteRowBefore then copies a row's
 * values into the mapping columns and computes their Mongo values.
 */
using MongoDB.Driver;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        #region convert data

        /// <summary>
        /// Converts one raw API value to the CLR type named by SQLColumnDataType. Nullable numeric
        /// and date types give null for empty or unparsable text, for example "1.5" as int32 gives
        /// null. Non-nullable ones use Parse, which throws on such text, and ParseAPIData catches
        /// that and marks the row as an error. Parse and TryParse run here without a format
        /// provider, so they follow the current culture.
        /// </summary>
        private object GetApiDataValue(object value, MappingColumnInfo columnInfo)
        {
            string strValue = value != null ? value.ToString() : "";
            // Also covers a value whose ToString returns null, so later steps always see a
            // non-null string.
            if (string.IsNullOrEmpty(strValue)) strValue = string.Empty;
            switch (columnInfo.SQLColumnDataType)
            {
                // Text columns, and any type name not listed (see default), are returned as the
                // raw string, including the empty string for a null input.
                case "string":
                    return strValue;

                case "int32":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        if (string.IsNullOrEmpty(strValue))
                            return null;
                        int intValue;
                        // For example "42" gives 42, while "" was already turned into null above.
                        return int.TryParse(strValue, out intValue) ? intValue : (int?)null;
                    }
                    else return int.Parse(strValue);

                case "int64":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        if (string.IsNullOrEmpty(strValue))
                            return null;
                        long longValue;
                        return long.TryParse(strValue, out longValue) ? longValue : (long?)null;
                    }
                    else return long.Parse(strValue);

                case "double":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        if (string.IsNullOrEmpty(strValue))
                            return null;
                        double doubleValue;
                        return double.TryParse(strValue, out doubleValue) ? doubleValue : (double?)null;
                    }
                    else return double.Parse(strValue);

                case "decimal":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        if (string.IsNullOrEmpty(strValue))
                            return null;
                        decimal decimalValue;
                        return decimal.TryParse(strValue, out decimalValue) ? decimalValue : (decimal?)null;
                    }
                    else return decimal.Parse(strValue);

                // Both date types share one parse path, so "2020-01-02" and "2020-01-02 10:00"
                // both give a DateTime.
                case "datetime":
                case "date":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        if (string.IsNullOrEmpty(strValue))
                            return null;
                        DateTime datetimeValue;
                        return DateTime.TryParse(strValue, out datetimeValue) ? datetimeValue : (DateTime?)null;
                    }
                    else return DateTime.Parse(strValue);

                default:
                    return strValue;
            }
        }

        #endregion


        #region get data from mongo

        /// <summary>
        /// Fetches every record for an API-backed query and returns the grouped rows.
        /// GetSelectColumn is called first so that selectColumnNames is filled before ApiHelper
        /// calls ParseAPIData for each record. Any exception is logged to the query and turned into
        /// an empty list.
        /// </summary>
        private List<RowInfo> GetAPIData()
        {
            try
            {
                //prepare parrams
                GetSelectColumn();
                // ParseAPIData is passed as the per-record converter, and the lambda forwards
                // ApiHelper's messages to the query log with their log type.
                var rowInfos = ApiHelper.GetData<RowInfo>(_query.SQLConnectionInfo.ServerName, _query.SQLConnectionInfo.ApiGetTokenAddress, _query.SQLConnectionInfo.CustomApiHeaderList, _query.SQLConnectionInfo.ServiceName, _query.SQLConnectionInfo.UserName, _query.SQLConnectionInfo.PassWord,
                    _query.SQLConnectionInfo.SortFileBy, _query.SQLConnectionInfo.FileEncoding, _query.SQLConnectionInfo.Delimiter, _query.SQLConnectionInfo.DatabaseName, ParseAPIData, (msg, logType) => {
                        this._query.AddLog(LogItem.Log(msg, logType));
                    }, false);

                // An empty API result returns at once, so grouping never runs on an empty list.
                if (rowInfos == null || rowInfos.Count == 0)
                {
                    return new List<RowInfo>();
                }

                //group sql data
                rowInfos = GroupSqlRowData(rowInfos, limit: 0);


                // The grouping above uses limit 0. Any limit other than -1 makes GroupSqlRowData
                // drop the group headed by the last record when two or more groups exist.
                if (rowInfos == null)
                {
                    return new List<RowInfo>();
                }

                return rowInfos;
            }
            catch (Exception ex)
            {
                _query.AddLog(LogItem.Error(ex));
                return new List<RowInfo>();
            }


        }

        /// <summary>
        /// Builds one RowInfo from an API record keyed by SQL column name. It keeps only mapping
        /// columns that are selected, checked custom columns, or the current order column. A
        /// column's insert, update and check-function flags are taken only when it is checked, so
        /// an unchecked column is never inserted or updated.
        /// </summary>
        private RowInfo ParseAPIData(Dictionary<string, object> dict)
        {

            RowInfo r = new RowInfo();
            foreach (MappingColumnInfo c in _query.MappingInfo.MappingColumnInfos)
            {
                // OrderColumnSelected is read only when IsNoneOrderColumn is false, because the ||
                // short-circuits first.
                if (this.selectColumnNames.Contains(c.SQLColumnName) || (c.IsChecked && c.IsCustomColumn) || (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && c.SQLColumnName == _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))
                {
                    ColumnDataObj dataObj = new ColumnDataObj
                    {
                        IsChecked = c.IsChecked,
                        IsCustomColumn = c.IsCustomColumn,
                        IsDuplicateColumn = c.IsDuplicateColumn,
                        SQLColumnName = c.SQLColumnName,
                        SelectedFieldItemText = c.SelectedFieldItemText,
                        IsInsertChecked = c.IsChecked ? c.IsInsertChecked : false,
                        IsInsertNotNullChecked = c.IsChecked ? c.IsInsertNotNullChecked : false,
                        IsUpdateChecked = c.IsChecked ? c.IsUpdateChecked : false,
                        IsUpdateIfNullChecked = c.IsChecked ? c.IsUpdateIfNullChecked : false,
                        CompareValueType = c.IsChecked && c.HasContentConverter && c.ConverterFunction != null ? c.ConverterFunction.SelectedCompareValue : 0,
                        HasCheckInsertFunc = c.IsChecked && c.IsInsertChecked && c.CheckInsertFunction != null && c.CheckInsertFunction.IsValid,
                        HasCheckUpdateFunc = c.IsChecked && c.IsUpdateChecked && c.CheckUpdateFunction != null && c.CheckUpdateFunction.IsValid
                    };


                    // A failure here marks the whole row as an error and keeps the latest message.
                    // The column object is still added below, and the remaining columns are still
                    // parsed.
                    try
                    {
                        // Custom columns never read the record. A missing key or a null value
                        // leaves SQLDataValue unset, and the required check below then rejects it.
                        if (!c.IsCustomColumn && dict.ContainsKey(c.SQLColumnName) && dict[c.SQLColumnName] != null)
                        {
                            dataObj.SQLDataValue = GetApiDataValue(dict[c.SQLColumnName], c);

                        }

                        // A required field fails when its value is null or prints as empty, for
                        // example a string column whose API value is "".
                        if (!c.IsCustomColumn && dataObj.IsInsertNotNullChecked)
                        {
                            if (dataObj.SQLDataValue == null || dataObj.SQLDataValue.ToString() == "")
                            {
                                throw new Exception($"Column {dataObj.SQLColumnName} is required");
                            }
                        }

                        // These row-level flags are set after the required check, so a column that
                        // throws above does not set HasColumnConverter, HasInsertField or
                        // HasUpdateField.
                        if (c.IsChecked && c.EnableConverter)
                        {
                            r.HasColumnConverter = true;

                        }

                        if (dataObj.IsInsertChecked)
                        {
                            r.HasInsertField = true;
                        }

                        if (dataObj.IsUpdateChecked)
                        {
                            r.HasUpdateField = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        r.IsError = true;
                        r.ErrorMsg = ex.Message;
                        _query.AddLog(LogItem.Error(ex));
                    }

                    r.ColumnDatas.Add(dataObj);
                }
            }
            return r;
        }

        /// <summary>
        /// Reads a cell by a logical column key that processInfo.SupportColumnsIndex maps to a
        /// position in the DataRow. It returns defaultValue when the key is unmapped, the position
        /// is past the row's end, the cell is null, or the trimmed text is empty. A DBNull cell
        /// prints as an empty string, so it also yields the default.
        /// </summary>
        private string GetStringColumnValue(int columnKey, DataRow row, ReadExcelProcessInfo processInfo, string defaultValue = "")
        {
            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
                return defaultValue;
            var colIndex = processInfo.SupportColumnsIndex[columnKey];
            if (colIndex >= row.ItemArray.Length)
                return defaultValue;
            if (row.ItemArray[colIndex] == null)
                return defaultValue;
            var value = row.ItemArray[colIndex].ToString().Trim();
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            return value;
        }
        #endregion

        #region get data from sql server

        /// <summary>
        /// Rebuilds the shared selectColumnNames set and returns it as a comma-separated SELECT
        /// list. Because the set is a SortedSet, duplicates collapse and names come out in sorted
        /// order, whatever order they were added in. For example, the names {"B","A","B"} produce
        /// the formatted A, then B.
        /// </summary>
        private string GetSelectColumn()
        {
            selectColumnNames = new SortedSet<string>();
            // The JOIN test is a case-insensitive substring match on the custom WHERE text. When
            // it matches, each name is formatted with the table name passed as well, so columns
            // shared by joined tables can be told apart.
            bool containsJoin = !string.IsNullOrEmpty(_query.InsertAndUpdateInfo.CustomWhereQuery) && _query.InsertAndUpdateInfo.CustomWhereQuery.ToUpper().Contains("JOIN");
            //set select column
            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                //Add first sortby column
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                    selectColumnNames.Add(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);

                // Non-Data queries select only checked, non-custom columns, plus columns taken in
                // from same-connection sub-queries by the overload below.
                foreach (var c in _query.MappingInfo.MappingColumnInfos)
                {
                    GetSelectColumn(c);
                }
            }
            else
            {
                // Data queries select every mapping column, checked or not.
                selectColumnNames = new SortedSet<string>();
                foreach (var c in _query.MappingInfo.MappingColumnInfos)
                {
                    selectColumnNames.Add(c.SQLColumnName);
                }
            }
            // Finding no column at all is an error, because the SELECT would otherwise be empty.
            if (selectColumnNames.Count == 0)
                throw new Exception("Get select column fail");

            string colNames = "";
            foreach (var colName in selectColumnNames)
            {
                if (containsJoin)
                {
                    colNames += _query.SQLConnectionInfo.GetSyntaxColumnName(colName, _query.SQLConnectionInfo.TableName) + ",";
                }
                else
                {
                    colNames += _query.SQLConnectionInfo.GetSyntaxColumnName(colName) + ",";
                }
            }
            // Drops the trailing comma left by the loop.
            return colNames.Substring(0, colNames.Length - 1);



        }




        /// <summary>
        /// Adds one mapping column and, for a checked SubQuery converter, recurses into the
        /// referenced sub-query. This happens only when that query is of type Sub and IsEqual to
        /// this query's connection. Such sub-rows are later built from the parent row itself (see
        /// GetSQLDataByConditionFilter), so their order column and columns must be selected here.
        /// </summary>
        private void GetSelectColumn(MappingColumnInfo column)
        {
            if (!column.IsChecked || column.IsCustomColumn)
                return;
            selectColumnNames.Add(column.SQLColumnName);

            // ConverterFunction is read only when EnableConverter is true. Nested sub-queries are
            // followed through the recursive call below.
            if (column.EnableConverter && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    var subQuery = Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                    if (subQuery != null && subQuery.Query.QueryType == QueryTypeEnum.Sub && subQuery.SQLConnectionInfo.IsEqual(_query.SQLConnectionInfo))
                    {
                        //Add first sortby column
                        if (!subQuery.InsertAndUpdateInfo.IsNoneOrderColumn)
                            selectColumnNames.Add(subQuery.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                        foreach (var col in subQuery.MappingInfo.MappingColumnInfos)
                        {
                            GetSelectColumn(col);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Takes the first quoted literal after "DateTime.ParseExact(" in the order column's
        /// converter text as the date format, falling back to "yyyy-MM-dd HH:mm:ss". For example,
        /// DateTime.ParseExact(v, "dd/MM/yyyy", null) yields dd/MM/yyyy.
        /// </summary>
        private string FindDateTimeFormatFromConverter()
        {
            if (!_query.InsertAndUpdateInfo.OrderColumnSelected.EnableConverter)
                return "yyyy-MM-dd HH:mm:ss";
            var index = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("DateTime.ParseExact(");
            if (index == -1)
                return "yyyy-MM-dd HH:mm:ss";
            index = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("\"", index);
            if (index == -1)
                return "yyyy-MM-dd HH:mm:ss";
            // The closing quote is searched from two characters after the opening one, so the
            // format must be at least one character long.
            var endIndex = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("\"", index + 2);
            if (endIndex == -1)
                return "yyyy-MM-dd HH:mm:ss";
            return _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.Substring(index + 1, endIndex - index - 1);
        }

        /// <summary>
        /// Returns the custom ORDER text only when it is visible and not blank, and null otherwise.
        /// </summary>
        private string GetCustomOrderColumn()
        {
            if (!_query.InsertAndUpdateInfo.IsVisibleCustomOrderQuery || string.IsNullOrWhiteSpace(_query.InsertAndUpdateInfo.CustomOrderQuery))
                return null;
            return _query.InsertAndUpdateInfo.CustomOrderQuery;
        }

        /// <summary>
        /// If both queries use the same connection (IsEqual), the sub-row is built straight from
        /// the parent's current row, with no lookup. A main query on a different connection gets
        /// null. Any other case loads and searches all of the sub-query's rows.
        /// </summary>
        private RowInfo GetSQLDataByConditionFilter(QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, Guid runSubQuerySessionId, SortedSet<string> selectColumnNames)
        {
            if (parentQuery._query.SQLConnectionInfo.IsEqual(this._query.SQLConnectionInfo))
            {
                return RowInfo.Create(parentQuery._parentSQLData, this._query, parentQuery._oneToManySubQueryId, selectColumnNames);
            }
            else if (_query.Query.QueryType == QueryTypeEnum.Main)
                return null;

            //is sub query
            var allColumnSQLData = LoadAllSubQuerySqlData(columnInfo, runSubQuerySessionId);
            // Each matched condition appends "name = value, ". The final ", " is cut off for the
            // error message, so "Id = 5, " becomes "Id = 5".
            string shortNote = "";
            var rowInfo = GetRowByConditionFilter(0, parentQuery, columnInfo, allColumnSQLData, ref shortNote);
            if (shortNote.Length > 0)
                shortNote = shortNote.Substring(0, shortNote.Length - 2);
            if (rowInfo == null)
            {
                throw new Exception("Not found sub query data WHERE " + shortNote);
            }
            return rowInfo;
        }

        /// <summary>
        /// Applies the column's condition filters from conditionFilterIndex onward to the loaded
        /// sub-query rows. The left value comes from the parent's current row, using SQLDataValue
        /// or OldMongoDataValue depending on UseMongoValue. The first row whose right column Equals
        /// that value is taken. If it is the last filter, or the next filter's operator is OR, that
        /// row is returned. Otherwise the next filter searches the full list again, and its result,
        /// even null, is returned without trying later rows. No match at all returns null.
        /// </summary>
        private RowInfo GetRowByConditionFilter(int conditionFilterIndex, QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, List<RowInfo> allSqlData, ref string queryText)
        {
            // Callers start at index 0, so ConditionFilters must be non-empty.
            var conditionInfo = columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex];
            // Both sides are located by the mapping column Index stored in the filter: the left
            // side in the parent's mapping, the right side in this query's mapping.
            var leftColumn = parentQuery._query.MappingInfo.MappingColumnInfos.Find(x => x.Index == conditionInfo.ConditionLeftSelectedValue);
            if (leftColumn == null)
            {
                throw new Exception(string.Format("Condition Filter field {0} fail, left column null or empty", columnInfo.SelectedFieldItemText));
            }
            // The left value is found among the parent row's checked column data by matching
            // SelectedFieldItemText, not by SQL column name.
            var leftColInfo = parentQuery._parentSQLData.ColumnDatas.Find(x => x.IsChecked && x.SelectedFieldItemText == leftColumn.SelectedFieldItemText);
            if (!columnInfo.ConverterFunction.UseMongoValue)
            {
                if (leftColInfo == null || leftColInfo.SQLDataValue == null || leftColInfo.SQLDataValue.ToString() == "")
                {
                    throw new Exception(string.Format("Condition Filter field {0} fail, left column null or empty", columnInfo.SelectedFieldItemText));
                }
            }

            if (columnInfo.ConverterFunction.UseMongoValue)
            {
                if (leftColInfo == null || leftColInfo.OldMongoDataValue == null || leftColInfo.OldMongoDataValue.ToString() == "")
                {
                    throw new Exception(string.Format("Condition Filter field {0} fail, left column null or empty", columnInfo.SelectedFieldItemText));
                }
            }
            var rightColumn = _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == conditionInfo.ConditionRightSelectedValue);
            if (rightColumn == null)
            {
                throw new Exception(string.Format("Condition Filter field {0} fail, right column null", columnInfo.SelectedFieldItemText));
            }

            if (columnInfo.ConverterFunction.UseMongoValue)
            {
                queryText += rightColumn.SelectedFieldItemText + " = " + leftColInfo.OldMongoDataValue.ToString() + ", ";
                foreach (var row in allSqlData)
                {
                    var val = row.GetSQLColumnValue(rightColumn.SQLColumnName);
                    // Equals on boxed values also compares types, so an int 5 does not match a
                    // long 5.
                    if (val != null && val.Equals(leftColInfo.OldMongoDataValue))
                    {
                        if (columnInfo.ConverterFunction.ConditionFilters.Count == conditionFilterIndex + 1)
                        {

                            return row;
                        }
                        if (columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex + 1].ConditionOperatorSelectedIndex == (int)SQLOperatorEnum.OR)
                        {
                            //OR
                            return row;
                        }
                        return GetRowByConditionFilter(conditionFilterIndex + 1, parentQuery, columnInfo, allSqlData, ref queryText);

                    }
                }
            }
            else
            {
                // In SQL mode the note records the SQL column name, while the Mongo branch above
                // records the field text.
                queryText += rightColumn.SQLColumnName + " = " + leftColInfo.SQLDataValue.ToString() + ", ";
                foreach (var row in allSqlData)
                {
                    var val = row.GetSQLColumnValue(rightColumn.SQLColumnName);
                    if (val != null && val.Equals(leftColInfo.SQLDataValue))
                    {
                        if (columnInfo.ConverterFunction.ConditionFilters.Count == conditionFilterIndex + 1)
                        {

                            return row;
                        }
                        if (columnInfo.ConverterFunction.ConditionFilters[conditionFilterIndex + 1].ConditionOperatorSelectedIndex == (int)SQLOperatorEnum.OR)
                        {
                            //OR
                            return row;
                        }
                        return GetRowByConditionFilter(conditionFilterIndex + 1, parentQuery, columnInfo, allSqlData, ref queryText);

                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns every row of this sub-query, cached per parent field text and reloaded when
        /// runSubQuerySessionId changes. For example, two calls with session S1 load once, and a
        /// later call with S2 loads again. Loading calls GetSelectColumn, which also refreshes
        /// selectColumnNames for RowInfo.Create, and an empty result throws with the SQL text.
        /// </summary>
        private List<RowInfo> LoadAllSubQuerySqlData(MappingColumnInfo columnInfo, Guid runSubQuerySessionId)
        {
            bool needLoadData = false;
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                // A new field starts with Guid.Empty and no cached rows, so its first call always
                // loads.
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, Guid.Empty);
            }
            if (_columnSessionIdDict[columnInfo.SelectedFieldItemText] != runSubQuerySessionId || !_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                needLoadData = true;
            }
            if (!needLoadData)
            {
                return _columnSQLDataDict[columnInfo.SelectedFieldItemText];
            }
            string colNames = GetSelectColumn();
            string sqlQuery = null;
            // ORDER BY is added only when an order column exists and the query is not a Data
            // query, with the column name wrapped in square brackets.
            if (this._query.InsertAndUpdateInfo.IsNoneOrderColumn || this._query.Query.QueryType == QueryTypeEnum.Data)
                sqlQuery = string.Format("SELECT {1} FROM {0}", _query.SQLConnectionInfo.TableName, colNames);
            else
                sqlQuery = string.Format("SELECT {2} FROM {0} ORDER BY {1}", _query.SQLConnectionInfo.TableName, $"[{_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName}]", colNames);
            var rowInfos = SQLServerHelper.GetData(this._query.SQLConnectionInfo, sqlQuery, (SqlDataReader reader) =>
            {
                return RowInfo.Create(reader, this._query, selectColumnNames);

            }, -1, null);

            if (rowInfos == null || rowInfos.Count == 0)
            {
                throw new Exception("Query " + sqlQuery + " return empty");
            }

            //group sql data
            rowInfos = GroupSqlRowData(rowInfos, limit: -1);
            if (!_columnSQLDataDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSQLDataDict.Add(columnInfo.SelectedFieldItemText, rowInfos);
            }
            else
            {
                _columnSQLDataDict[columnInfo.SelectedFieldItemText] = rowInfos;
            }
            if (!_columnSessionIdDict.ContainsKey(columnInfo.SelectedFieldItemText))
            {
                _columnSessionIdDict.Add(columnInfo.SelectedFieldItemText, runSubQuerySessionId);
            }
            else
            {
                _columnSessionIdDict[columnInfo.SelectedFieldItemText] = runSubQuerySessionId;
            }
            return rowInfos;
        }


        /// <summary>
        /// When a one-to-many reference is configured, merges rows that share the reference value
        /// or value pair. The rows are walked from last to first, so each group's head is the last
        /// row with that key. Rows with a null first key are dropped. For example, keys A,B,A give
        /// groups [A:(A2,A1), B] and then [B, A] after the reverse. Any limit other than -1 first
        /// removes the group headed by the input's last row, leaving [B]. Without a reference, the
        /// list is returned unchanged.
        /// </summary>
        private List<RowInfo> GroupSqlRowData(List<RowInfo> rowInfos, int limit)
        {
            this.GetReferencesOneToManyConvert(out string foreignColName1, out string foreignColName2);
            if (foreignColName1 != null)
            {
                bool haveColName2 = foreignColName2 != null;
                List<RowInfo> mergeGroupRowInfos = new List<RowInfo>();
                for (int i = rowInfos.Count - 1; i >= 0; i--)
                {
                    var rowInfo = rowInfos[i];
                    var val = rowInfo.GetSQLColumnValue(foreignColName1);
                    if (val != null)
                    {
                        object val2 = null;
                        if (haveColName2)
                            val2 = rowInfo.GetSQLColumnValue(foreignColName2);
                        RowInfo rowInfoBefore = null;
                        // When the second key of a row is null, only the first key is compared, so
                        // that row can join a group whose GroupValue2 is set.
                        if (haveColName2 && val2 != null)
                            rowInfoBefore = mergeGroupRowInfos.Find(x => x.GroupValue.Equals(val) && object.Equals(x.GroupValue2, val2));
                        else
                            rowInfoBefore = mergeGroupRowInfos.Find(x => x.GroupValue.Equals(val));
                        if (rowInfoBefore == null)
                        {
                            mergeGroupRowInfos.Add(rowInfo);
                            rowInfo.GroupValue = val;
                            rowInfo.GroupValue2 = val2;
                            // A new group lists its head as its first sub-row, so every group has
                            // at least one SubRowInfo.
                            rowInfo.SubRowInfos = new List<RowInfo>();
                            rowInfo.SubRowInfos.Add(rowInfo);
                        }
                        else
                        {
                            rowInfoBefore.SubRowInfos.Add(rowInfo);
                        }

                    }
                }
                if (limit != -1 && mergeGroupRowInfos.Count > 1)
                {
                    mergeGroupRowInfos.RemoveAt(0);
                }
                mergeGroupRowInfos.Reverse();
                return mergeGroupRowInfos;
            }
            return rowInfos;
        }

        /// <summary>
        /// Finds the first checked column whose converter is a one-to-many SubQuery with a
        /// sub-query id, and records that id in the shared _oneToManySubQueryId. That id is set
        /// even if the reference column cannot be found. In that case both names stay null and
        /// grouping is skipped.
        /// </summary>
        private void GetReferencesOneToManyConvert(out string foreignColName1, out string foreignColName2)
        {
            foreignColName1 = null;
            foreignColName2 = null;
            _oneToManySubQueryId = Guid.Empty;
            foreach (var col in _query.MappingInfo.MappingColumnInfos)
            {
                if (col.IsChecked && col.EnableConverter && col.ConverterFunction.ReferencesType == ReferencesTypeEnum.OneToMany && col.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery && col.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    _oneToManySubQueryId = col.ConverterFunction.SubQueryId;
                    var col1 = _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == col.ConverterFunction.ReferencesColumnIndex);
                    if (col1 == null)
                        return;
                    foreignColName1 = col1.SQLColumnName;
                    // A ReferencesColumnIndex2 of -1 means no second grouping column.
                    var col2 = col.ConverterFunction.ReferencesColumnIndex2 == -1 ? null : _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == col.ConverterFunction.ReferencesColumnIndex2);
                    if (col2 != null)
                        foreignColName2 = col2.SQLColumnName;
                    break;

                }
            }
        }


        /// <summary>
        /// Prepares a row before it is written. Error rows are skipped. Rows with a converter, and
        /// all Data-query rows, get InitSQLServerRowData. For non-Data queries, each value is
        /// copied into the matching checked mapping column, then its MongoDataValue is computed.
        /// The mapping columns are shared state, so afterwards they hold this row's values.
        /// </summary>
        void ExecuteRowBefore(RowInfo rowInfo)
        {
            if (rowInfo.IsError)
                return;

            if (rowInfo.HasColumnConverter || _query.Query.QueryType == QueryTypeEnum.Data)
            {
                rowInfo.InitSQLServerRowData();
            }

            //set new value for row
            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                foreach (var columnInfo in rowInfo.ColumnDatas)
                {
                    var mappingColumn = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == columnInfo.SelectedFieldItemText);
                    if (mappingColumn != null)
                    {
                        // The mapping column is updated first, so it already carries this row's
                        // value when it is passed to GetMongoDataValueBefore.
                        mappingColumn.SQLDataValue = columnInfo.SQLDataValue;
                        columnInfo.MongoDataValue = GetMongoDataValueBefore(mappingColumn, rowInfo);
                    }
                }
            }
        }

        #endregion

    }
}
