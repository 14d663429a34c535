/*
 * Reads the next batch of source rows for a sync query, either from a SQL Server or Oracle table
 * or from Excel or CSV files, and turns each source row into a RowInfo. For tables,
 * GetSQLDataNotYetSync builds a SELECT filtered on the selected order column against
 * _query.LastOrderValue and splices in any custom WHERE text. It logs the query with parameter
 * values filled in, runs it through the helper for the server type, and passes the rows to
 * GroupSqlRowData. For files, ReadExcelFileData and ReadCSVFileData build column filters from the
 * mapping and then read either one configured file or the next unread file of a folder.
 * ParseExcelData and ParseCSVData build each RowInfo, and GetExcelDataValue supplies the typed
 * cell values. Folder mode keeps state across calls: _syncingFiles holds the folder listing,
 * _syncingFilePath holds the file being read, and FilesSynced and _syncedFiles hold the files to
 * skip.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        private List<RowInfo> GetSQLDataNotYetSync()
        {
            // The seed is taken only when an order column is in use and nothing has been recorded
            // yet. It happens before the null check below, so GetStartOrderValue runs even when
            // the later check fails. In the unordered full-table mode LastOrderValue is never
            // read.
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn &&
                _query.LastOrderValue == null)
            {
                _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
            }

            // Every ordered branch below dereferences OrderColumnSelected. A missing selection
            // therefore ends the read with a logged error and a null result instead of an
            // exception.
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn &&
                _query.InsertAndUpdateInfo.OrderColumnSelected == null)
            {
                _query.AddLog(LogItem.Error("Order column is null"));
                return null;
            }

            // Holds @maxKeyId for the ordered queries and stays empty for the unordered select.
            // The same dictionary is used later to build the logged query text.
            var parameters = new Dictionary<string, object>();

            string sql = null;
            // When non-null, this expression is used verbatim in WHERE and ORDER BY in place of
            // the quoted order column name.
            var customOrderColumn = GetCustomOrderColumn();
            var standardizedQuery = GetSelectColumn();
            // A positive LimitedData passes through, and null, zero or a negative value become -1.
            // For example, 500 stays 500 and 0 becomes -1. The value goes to the data helpers and
            // to GroupSqlRowData. In the custom-column branches an ORDER BY is appended only when
            // this is -1.
            var limitedData = _query.SQLConnectionInfo.LimitedData != null &&
                              _query.SQLConnectionInfo.LimitedData > 0
                ? _query.SQLConnectionInfo.LimitedData.Value
                : -1;
            if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn)
            {
                // The source order column holds text. The next test chooses between an
                // integer-style key (the target Mongo field is an integer) and a date-style key
                // read through the column's converter format.
                if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                {
                    if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
                    {
                        if (customOrderColumn == null)
                        {
                            // A last value that is already a string is bound unchanged. Any other
                            // type is turned into text and passed through ParseInt, so a stored
                            // long 1024 is bound as the result of ParseInt("1024").
                            parameters.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(string)
                                ? _query.LastOrderValue
                                : _query.LastOrderValue.ToString().ParseInt());
                            // The comparison is >=, so rows whose key equals the last recorded
                            // value are read again on the next run.
                            sql = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ",
                                _query.SQLConnectionInfo.TableName,
                                _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo
                                    .OrderColumnSelected.SQLColumnName),
                                limitedData != -1 ? "" : "",
                                standardizedQuery);
                        }
                        else
                        {
                            parameters.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(string)
                                ? _query.LastOrderValue
                                : _query.LastOrderValue.ToString().ParseInt());
                            // With a custom order column the comparison is a strict >, so the row
                            // holding the last value is not read again. Format slot {3} is filled
                            // with an empty string, so the column list follows {2} directly.
                            sql = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} > @maxKeyId 
                        {5}",
                                                       _query.SQLConnectionInfo.TableName,
                                                       customOrderColumn,
                                                       limitedData != -1 ? "" : "",
                                                       "",
                                                       standardizedQuery,
                                                       limitedData != -1 ? "" : "ORDER BY " + customOrderColumn);
                        }
                    }
                    else
                    {
                    if (customOrderColumn == null)
                    {
                        // The format comes from the column's converter. It is used to render the
                        // DateTime parameter as text, so the string column is compared against
                        // text in that same format.
                        var lastDate = FindDateTimeFormatFromConverter();

                        // A DateTime last value is formatted with the converter format, or today's
                        // date is used when IsCurrentDate is set. A last value of any other type
                        // is bound unchanged, and IsCurrentDate has no effect on it.
                        parameters.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(DateTime)
                            ? (!_query.InsertAndUpdateInfo.IsCurrentDate
                                ? ((DateTime)_query.LastOrderValue).ToString(lastDate)
                                : DateTime.Now.Date.ToString(lastDate))
                            : _query.LastOrderValue);
                        sql = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} >= @maxKeyId ",
                            _query.SQLConnectionInfo.TableName,
                            _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName),
                            limitedData != -1 ? "" : "",
                            standardizedQuery);
                    }
                    else
                    {
                        var lastDate = FindDateTimeFormatFromConverter();

                            // This branch converts the other way: a string last value is parsed
                            // back to a DateTime with the converter format and the invariant
                            // culture. ParseExact throws when the stored text does not match that
                            // format. Non-string last values are bound unchanged.
                            parameters.Add("@maxKeyId", _query.LastOrderValue.GetType() == typeof(string)
                            ? (!_query.InsertAndUpdateInfo.IsCurrentDate ?
                                DateTime.ParseExact(_query.LastOrderValue.ToString(), lastDate, CultureInfo.InvariantCulture)
                                : DateTime.Now.Date)
                            : _query.LastOrderValue);
                        // Slot {3} is empty when the format contains "ss" and is "=" otherwise.
                        // For example, "yyyy-MM-dd HH:mm:ss" gives a strict > and "yyyy-MM-dd"
                        // gives >=. With a format that only goes to the day, rows from the last
                        // recorded day are read again.
                        sql = string.Format(@"SELECT {2} {4} FROM {0} 
                        WHERE {1} >{3} @maxKeyId 
                        {5}",
                            _query.SQLConnectionInfo.TableName,
                            customOrderColumn,
                            limitedData != -1 ? "" : "",
                            lastDate.Contains("ss") ? "" : "=",
                            standardizedQuery,
                            limitedData != -1 ? "" : "ORDER BY " + customOrderColumn);
                    }
                    }
                }
                else
                {
                    // For a non-string order column, IsCurrentDate replaces a DateTime last value
                    // with today at midnight. IsOrderByStartDay truncates it to midnight of its
                    // own day, so 14:30 becomes 00:00 of that day. Otherwise the exact DateTime is
                    // bound.
                    if (_query.LastOrderValue.GetType() == typeof(DateTime))
                    {
                        parameters.Add("@maxKeyId", 
                            _query.InsertAndUpdateInfo.IsCurrentDate?
                            DateTime.Now.Date : 
                            (_query.InsertAndUpdateInfo.IsOrderByStartDay ? ((DateTime)_query.LastOrderValue).Date : (DateTime)_query.LastOrderValue));
                    }
                    else
                    {
                        parameters.Add("@maxKeyId", _query.LastOrderValue);
                    }

                    // GetOrderOperatorString supplies the comparison operator. This branch always
                    // sorts by the order column, whether or not a row limit is set.
                    sql = string.Format(@"SELECT {2} {3} FROM {0} 
                        WHERE {1} {4} @maxKeyId 
                        ORDER BY {1}",
                        _query.SQLConnectionInfo.TableName,
                        _query.SQLConnectionInfo.GetSyntaxColumnName(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName),
                        limitedData != -1 ? "" : "",
                        standardizedQuery,
                        _query.InsertAndUpdateInfo.GetOrderOperatorString());
                }
            }
            else
            {
                // Without an order column the whole table is selected, with no parameter and no
                // ORDER BY. Only CustomWhereQuery can narrow it.
                sql = string.Format(@"SELECT {1} FROM {0}",
                    _query.SQLConnectionInfo.TableName,
                    standardizedQuery);
            }

            // The custom text is spliced into the SQL string rather than bound as a parameter.
            // Where it goes depends on whether it contains JOIN, whether the built SQL already has
            // a WHERE, and the keyword the text starts with.
            if (!string.IsNullOrEmpty(_query.InsertAndUpdateInfo.CustomWhereQuery))
            {
                // [now] becomes the current local time, quoted as 'yyyy-MM-dd HH:mm:ss'. [date]
                // becomes today's date followed by 00:00:00, also quoted. TrimStart lets the
                // StartsWith checks below see the first keyword even when the text begins with
                // spaces.
                var whereQuery = _query.InsertAndUpdateInfo.CustomWhereQuery.TrimStart().Replace("[now]", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'").Replace("[date]", "'" + DateTime.Now.ToString("yyyy-MM-dd") + " 00:00:00'");

                // Text containing "JOIN " in any case is appended at the very end unchanged, after
                // any WHERE or ORDER BY already built.
                if (whereQuery.ToUpper().Contains("JOIN "))
                {
                    sql += " " + whereQuery;
                }
                else if (sql.Contains(" WHERE "))
                {
                    // 7 is the length of " WHERE ", so the index lands on the first character of
                    // the existing condition. Inserting at that index puts the custom condition
                    // before it.
                    int whereValueStartIndex = sql.LastIndexOf(" WHERE ") + 7;
                    if (whereValueStartIndex < sql.Length)
                    {
                        if (whereQuery.ToUpper().Contains("WHERE "))
                        {
                            // Every "WHERE " in the custom text is replaced by a space, ignoring
                            // case, and the result is joined to the existing condition with AND.
                            // For example, "WHERE Status = 1" yields " Status = 1 AND" followed by
                            // the existing key comparison.
                            sql = sql.Insert(whereValueStartIndex, Regex.Replace(whereQuery, "WHERE ", " ", RegexOptions.IgnoreCase) + " AND ");
                        }
                        else if (whereQuery.ToUpper().StartsWith("OR "))
                        {
                            // An OR clause has to follow the existing condition. It is inserted
                            // one character before "ORDER BY" when the SQL has one, and appended
                            // at the end otherwise.
                            var orderIndex = sql.IndexOf("ORDER BY", whereValueStartIndex);
                            if (orderIndex == -1)
                            {
                                sql += " " + whereQuery;
                            }
                            else
                            {
                                sql = sql.Insert(orderIndex - 1, " " + whereQuery);
                            }
                        }
                        else
                        {
                            // Any other text is placed in front of the existing condition and
                            // joined with AND, so both conditions must hold.
                            sql = sql.Insert(whereValueStartIndex, whereQuery + " AND ");
                        }
                    }
                }
                else
                {
                    // Only the unordered select reaches this branch, and it has no condition to
                    // join to. A leading "OR " is removed first, then a leading "AND ", so "OR AND
                    // x" loses both.
                    if (whereQuery.ToUpper().StartsWith("OR "))
                    {
                        whereQuery = whereQuery.Substring(3);
                    }

                    if (whereQuery.ToUpper().StartsWith("AND "))
                    {
                        whereQuery = whereQuery.Substring(4);
                    }

                    // Text that already contains a WHERE keyword is appended as it stands.
                    // Otherwise WHERE is added, so "Status = 1" gives "SELECT cols FROM table
                    // WHERE Status = 1".
                    if (whereQuery.ToUpper().Contains("WHERE "))
                    {
                        sql = sql + " " + whereQuery;
                    }
                    else
                    {
                        sql += " WHERE " + whereQuery;
                    }
                }
            }

            // This copy is only for the log line. Each parameter name is replaced by its value's
            // text, while the SQL that is executed keeps @maxKeyId as a bound parameter.
            var rawQueryString = string.Copy(sql);
            if (parameters != null)
            {
                foreach (var current in parameters)
                {
                    rawQueryString = rawQueryString.Replace(current.Key, current.Value.ToString());
                }
            }

            _query.AddLog(LogItem.Info("Execute query: " + rawQueryString));

            List<RowInfo> listSqlRowData = null;

            // Only SQL Server and Oracle are handled. Any other ServerType leaves listSqlRowData
            // null, and the method then returns null.
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
            {
                // Each reader row becomes a RowInfo through RowInfo.Create, using the query and
                // selectColumnNames. The row limit and the parameters go to the helper together
                // with the final SQL.
                listSqlRowData = SQLServerHelper.GetData<RowInfo>(_query.SQLConnectionInfo, sql,
                            (reader) =>
                            {
                                return RowInfo.Create(reader, _query, selectColumnNames);

                            }, limitedData, parameters);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
            {
                // The Oracle path uses the same SQL text, the same @maxKeyId parameter name and
                // the same row conversion as the SQL Server path.
                listSqlRowData = OracleServerHelper.GetData<RowInfo>(_query.SQLConnectionInfo, sql,
                                        (reader) =>
                                        {
                                            return RowInfo.Create(reader, _query, selectColumnNames);

                                        }, limitedData, parameters);
            }

            // Null and an empty list both become null, so callers see a single "nothing new"
            // result.
            if (listSqlRowData == null || listSqlRowData.Count == 0)
            {
                return null;
            }

            // Grouping gets the same limit that was used for the read. A null result from it also
            // becomes null for the caller.
            listSqlRowData = GroupSqlRowData(listSqlRowData, limitedData);

            if (listSqlRowData == null)
            {
                return null;
            }

            return listSqlRowData;
        }

        /// <summary>
        /// In folder mode a call returns the rows of the first unread file that yields data, or an
        /// empty list when the first file read is empty. It returns null when every listed file was
        /// skipped or threw. In single-file mode it returns the file's rows, or an empty list on
        /// empty data or any error. isNeedGetAll switches the skip list from the saved FilesSynced
        /// to the in-memory _syncedFiles.
        /// </summary>
        private List<RowInfo> ReadExcelFileData(bool isNeedGetAll = false)
        {
            GetSelectColumn();
            // Maps each checked, non-custom column's DataIndex to its import info: the
            // ToUnsignedLowerText name, the original name and the lower-cased name. When several
            // mappings share a DataIndex, the first one wins.
            var filterColumns = new Dictionary<int, ColumnImportInfo>();
            foreach (var current in _query.MappingInfo.MappingColumnInfos)
            {
                if (current.IsChecked && !current.IsCustomColumn && !filterColumns.ContainsKey(current.DataIndex))
                {
                    var columnInfo = new ColumnImportInfo(current.SQLColumnName.ToUnsignedLowerText(), current.SQLColumnName, current.SQLColumnName.ToLower());
                    filterColumns.Add(current.DataIndex, columnInfo);
                }
            }

            var filterColumnsByColumnName = new Dictionary<string, string>();
            // Each selected key column is matched to the first checked mapping whose
            // SelectedFieldItemText equals the key's Text. Unmatched and custom keys are skipped.
            // Dictionary.Add throws if two keys share the same normalized name.
            foreach (var current in _query.InsertAndUpdateInfo.KeyColumnSelecteds)
            {
                var keyCol = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == current.Text);
                if (keyCol == null || keyCol.IsCustomColumn)
                {
                    continue;
                }
                filterColumnsByColumnName.Add(keyCol.SQLColumnName.ToUnsignedLowerText(), keyCol.SQLColumnName);
            }

            if(_query.SQLConnectionInfo.IsFolderSync)
            {
                // The folder is listed only on the first call and cached in _syncingFiles. Later
                // calls walk the same list, so files added afterwards are not seen while the cache
                // lasts. DatabaseName is passed as the folder here.
                if (_syncingFiles == null)
                {
                    _syncingFiles = ExcelHelper.GetAllFileOnFolder(_query.SQLConnectionInfo.DatabaseName, _query.SQLConnectionInfo.SortFileBy, _query.SQLConnectionInfo.SyncFolderLevel, _query.SQLConnectionInfo.EqualsFileName, out string searchDirPath);
                    _query.AddLog(LogItem.Info("Found {0} excel files in the folder {1}", _syncingFiles.Length, searchDirPath));
                    if (_query.SQLConnectionInfo.FilesSynced != null)
                    {
                        // This loop only logs files already recorded as synced. The actual
                        // skipping happens in the loop below.
                        foreach (var current in _syncingFiles)
                        {
                            if (!isNeedGetAll && _query.SQLConnectionInfo.FilesSynced.Contains(current))
                            {
                                _query.AddLog(LogItem.Normal("File {0} is synchronized", current));
                            }
                        }
                    }
                }

                // Each call returns at the first file that is not skipped and does not throw. A
                // file that throws is logged and the loop moves on. In saved-list mode such a file
                // is not added to FilesSynced, so a later call tries it again.
                foreach (var current in _syncingFiles)
                {
                    // Starting at false means the finally block records a file only when it
                    // yielded no rows. A file with rows is recorded by Run once they are synced.
                    bool needToSaveFilesSync = false;
                    try
                    {
                        if (_query.SQLConnectionInfo.FilesSynced == null)
                        {
                            _query.SQLConnectionInfo.FilesSynced = new List<string>();
                        }
                        // In normal mode the saved FilesSynced list decides what to skip, so files
                        // recorded in earlier runs are never read again.
                        if (!isNeedGetAll && _query.SQLConnectionInfo.FilesSynced.Contains(current))
                        {
                            continue;
                        }

                        // In get-all mode the saved list is ignored and _syncedFiles is the skip
                        // list. A file is added to it before it is read, so a file that throws is
                        // not retried in the same pass.
                        if (isNeedGetAll && _syncedFiles == null)
                        {
                            _syncedFiles = new List<string>();
                        }

                        if (isNeedGetAll && _syncedFiles.Contains(current))
                        {
                            continue;
                        }
                        if (isNeedGetAll) _syncedFiles.Add(current);
                        // The finally block reads _syncingFilePath to record the file. Per the
                        // existing comment, Run also uses it for files that returned rows.
                        _syncingFilePath = current;

                        _query.AddLog(LogItem.Normal("Read file: {0}", current));
                        // TotalColumn is passed as the column count only when the file has no
                        // header, and -1 otherwise. ParseExcelData converts each row that is read.
                        var datas = ExcelHelper.ReadExcel<RowInfo>(current,
                            _query.SQLConnectionInfo.NaturalTableName,
                            _query.SQLConnectionInfo.FileEncoding,
                            filterColumnsByColumnName,
                            filterColumns,
                            ParseExcelData, _query.SQLConnectionInfo.StartRowIndex,
                            _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1, null, false);
                        // An empty file still counts as read. The flag makes the finally block
                        // record it, and the empty list (not null) tells the caller a file was
                        // handled while more may remain.
                        if (datas == null || datas.Count == 0)
                        {
                            needToSaveFilesSync = true;
                            return new List<RowInfo>();
                        }

                        // File data is grouped with a limit of 0, unlike the SQL path, which
                        // passes its row limit.
                        datas = GroupSqlRowData(datas, 0);
                        if (datas == null)
                        {
                            needToSaveFilesSync = true;
                            return new List<RowInfo>();
                        }
                        return datas;
                    }catch (Exception e)
                    {
                        _query.AddLog(LogItem.Error(e));
                        continue;
                    }
                    finally
                    {
                        // The finally block runs on every exit from the try: return, continue or a
                        // caught exception. Only flagged reads add the path to FilesSynced, save
                        // it through AppSetting.Instance.SaveFilesSynced and clear
                        // _syncingFilePath.
                        if (needToSaveFilesSync && _syncingFilePath != null)
                        {
                            if (_query.SQLConnectionInfo.FilesSynced == null)
                            {
                                _query.SQLConnectionInfo.FilesSynced = new List<string>();
                            }
                            _query.SQLConnectionInfo.FilesSynced.Add(_syncingFilePath);
                            AppSetting.Instance.SaveFilesSynced(_query);
                            _syncingFilePath = null;
                        }
                    }
                }

                // Reached only after every listed file was skipped or threw, which tells the
                // caller there is nothing left to read in the folder.
                return null;
            }
            else
            {
                try
                {
                    // DatabaseName is passed as the file to read. Nothing is recorded in
                    // single-file mode, so every call reads the whole file again. Any exception is
                    // logged and becomes an empty list.
                    var datas = ExcelHelper.ReadExcel<RowInfo>(_query.SQLConnectionInfo.DatabaseName, _query.SQLConnectionInfo.NaturalTableName, _query.SQLConnectionInfo.FileEncoding,
                            filterColumnsByColumnName,
                            filterColumns,
                            ParseExcelData, _query.SQLConnectionInfo.StartRowIndex,
                             _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1, null, false);
                    if (datas == null || datas.Count == 0)
                    {
                        return new List<RowInfo>();
                    }

                    datas = GroupSqlRowData(datas, 0);
                    if (datas == null)
                    {
                        return new List<RowInfo>();
                    }
                    return datas;
                }
                catch (Exception e)
                {
                    _query.AddLog(LogItem.Error(e));
                    return new List<RowInfo>();
                }
            }
        }

        /// <summary>
        /// Called for each DataRow the reader produces. It builds one RowInfo with a ColumnDataObj
        /// for each qualifying mapping. A failure in one column marks the whole row as an error,
        /// but that column is still added and the remaining columns are still processed.
        /// </summary>
        private RowInfo ParseExcelData(DataRow row, ReadExcelProcessInfo processInfo)
        {
            RowInfo data = new RowInfo();
            foreach (var current in _query.MappingInfo.MappingColumnInfos)
            {
                // A mapping is kept when its DataIndex is among the columns read, when it is a
                // checked custom column, or when it is the order column. The order column is kept
                // even if unchecked, so its value is available for ordering.
                if (!processInfo.SupportColumnsInfo.ContainsKey(current.DataIndex) 
                    && !(current.IsChecked && current.IsCustomColumn) 
                    && !(!_query.InsertAndUpdateInfo.IsNoneOrderColumn && current.SQLColumnName == _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))
                {
                    continue;
                }

                var columnData = new ColumnDataObj();
                columnData.IsChecked = current.IsChecked;
                columnData.IsCustomColumn = current.IsCustomColumn;
                columnData.IsDuplicateColumn = current.IsDuplicateColumn;
                columnData.SQLColumnName = current.SQLColumnName;
                columnData.SelectedFieldItemText = current.SelectedFieldItemText;
                // Insert and update flags are forced to false for unchecked mappings, so an
                // unchecked column never takes part in inserts or updates even when it is carried
                // along.
                columnData.IsInsertChecked = current.IsChecked ? current.IsInsertChecked : false;
                columnData.IsInsertNotNullChecked = current.IsChecked ? current.IsInsertNotNullChecked : false;
                columnData.IsUpdateChecked = current.IsChecked ? current.IsUpdateChecked : false;
                columnData.IsUpdateIfNullChecked = current.IsChecked ? current.IsUpdateIfNullChecked : false;
                // A nonzero compare type is copied only from a checked column whose content
                // converter has a function. Every other column gets 0.
                columnData.CompareValueType = (current.IsChecked && current.HasContentConverter && current.ConverterFunction != null ? current.ConverterFunction.SelectedCompareValue : 0);
                // A check function counts only when the matching insert or update flag is set and
                // the function reports IsValid.
                columnData.HasCheckInsertFunc = columnData.IsInsertChecked && current.CheckInsertFunction != null && current.CheckInsertFunction.IsValid;
                columnData.HasCheckUpdateFunc = columnData.IsUpdateChecked && current.CheckUpdateFunction != null && current.CheckUpdateFunction.IsValid;

                try
                {
                    if (!current.IsCustomColumn)
                    {
                        // Custom columns get no value from the file, so their SQLDataValue stays
                        // at its default here.
                        columnData.SQLDataValue = GetExcelDataValue(row, current, processInfo);
                    }

                    // Null or empty text fails the required check. String columns turn empty cells
                    // into "", so they fail too, and the thrown message goes into the catch below.
                    if ((!current.IsCustomColumn) && columnData.IsInsertNotNullChecked && (columnData.SQLDataValue == null || columnData.SQLDataValue.ToString() == ""))
                    {
                        throw new Exception(string.Format("Column {0} is required", columnData.SQLColumnName));
                    }

                    // These row-level flags are only ever set to true, so one qualifying column is
                    // enough to set each one for the row.
                    if (current.IsChecked && current.EnableConverter)
                    {
                        data.HasColumnConverter = true;
                    }

                    if (columnData.IsInsertChecked)
                    {
                        data.HasInsertField = true;
                    }

                    if (columnData.IsUpdateChecked)
                    {
                        data.HasUpdateField = true;
                    }
                }
                catch (Exception e)
                {
                    // Each failure overwrites ErrorMsg, so only the last error's message remains.
                    // A parse exception from GetExcelDataValue also lands here, and then the value
                    // and the flags set after it are left unset.
                    data.IsError = true;
                    data.ErrorMsg = e.Message;
                    _query.AddLog(LogItem.Error(e));
                }

                data.ColumnDatas.Add(columnData);
            }
            return data;
        }

        /// <summary>
        /// Works like ReadExcelFileData but reads through CSVHelper with the configured Delimiter
        /// and ParseCSVData. It uses the same _syncingFiles, _syncedFiles and _syncingFilePath
        /// fields, so Excel and CSV folder reads share one file cache.
        /// </summary>
        private List<RowInfo> ReadCSVFileData(bool isNeedGetAll = false)
        {
            GetSelectColumn();
            // Built the same way as the Excel filter: DataIndex maps to import info, and the first
            // mapping for an index wins.
            var filterColumns = new Dictionary<int, ColumnImportInfo>();
            foreach (var current in _query.MappingInfo.MappingColumnInfos)
            {
                if (current.IsChecked && !current.IsCustomColumn && !filterColumns.ContainsKey(current.DataIndex))
                {
                    var columnInfo = new ColumnImportInfo(current.SQLColumnName.ToUnsignedLowerText(),
                        current.SQLColumnName, current.SQLColumnName.ToLower());
                    filterColumns.Add(current.DataIndex, columnInfo);
                }
            }

            var filterColumnsByColumnName = new Dictionary<string, string>();
            // Key columns are matched by SelectedFieldItemText against checked mappings. Custom
            // and unmatched keys are left out of the name filter.
            foreach (var current in _query.InsertAndUpdateInfo.KeyColumnSelecteds)
            {
                var keyCol = _query.MappingInfo.MappingColumnInfos.Find(x =>
                    x.IsChecked && x.SelectedFieldItemText == current.Text);
                if (keyCol == null || keyCol.IsCustomColumn)
                {
                    continue;
                }

                filterColumnsByColumnName.Add(keyCol.SQLColumnName.ToUnsignedLowerText(), keyCol.SQLColumnName);
            }

            if (_query.SQLConnectionInfo.IsFolderSync)
            {
                // The CSV folder listing is also cached on the first call. SortFileBy,
                // SyncFolderLevel and EqualsFileName control what is listed.
                if (_syncingFiles == null)
                {
                    _syncingFiles = CSVHelper.GetAllFileOnFolder(_query.SQLConnectionInfo.DatabaseName, _query.SQLConnectionInfo.SortFileBy, _query.SQLConnectionInfo.SyncFolderLevel, _query.SQLConnectionInfo.EqualsFileName, out string searchDirPath);
                    _query.AddLog(LogItem.Info("Found {0} csv files in the folder {1}", _syncingFiles.Length, searchDirPath));
                    if (_query.SQLConnectionInfo.FilesSynced != null)
                    {
                        foreach (var current in _syncingFiles)
                        {
                            if (!isNeedGetAll && _query.SQLConnectionInfo.FilesSynced.Contains(current))
                            {
                                _query.AddLog(LogItem.Normal("File {0} is synchronized", current));
                            }
                        }
                    }
                }

                foreach (var current in _syncingFiles)
                {
                    // As in the Excel loop, the flag stays false unless the file yields no rows,
                    // so the finally block records only empty files.
                    bool needToSaveFilesSync = false;
                    try
                    {
                        if (_query.SQLConnectionInfo.FilesSynced == null)
                        {
                            _query.SQLConnectionInfo.FilesSynced = new List<string>();
                        }
                        // Files recorded in FilesSynced from earlier runs are skipped unless
                        // get-all mode is on.
                        if (!isNeedGetAll && _query.SQLConnectionInfo.FilesSynced.Contains(current))
                        {
                            continue;
                        }

                        if (isNeedGetAll && _syncedFiles == null)
                        {
                            _syncedFiles = new List<string>();
                        }

                        // Get-all mode uses _syncedFiles, so a file is read at most once per pass,
                        // even if its read fails.
                        if (isNeedGetAll && _syncedFiles.Contains(current))
                        {
                            continue;
                        }
                        if (isNeedGetAll) _syncedFiles.Add(current);
                        _syncingFilePath = current;

                        _query.AddLog(LogItem.Normal("Read file: {0}", current));

                        // The delimiter from the connection settings splits the fields.
                        // TotalColumn is used only when the file has no header, and -1 otherwise.
                        var datas = CSVHelper.ReadData<RowInfo>(current,
                            _query.SQLConnectionInfo.NaturalTableName,
                            _query.SQLConnectionInfo.FileEncoding,
                            _query.SQLConnectionInfo.Delimiter,
                            filterColumnsByColumnName,
                            filterColumns,
                            ParseCSVData, _query.SQLConnectionInfo.StartRowIndex,
                            _query.SQLConnectionInfo.NoFileHeader ? _query.SQLConnectionInfo.TotalColumn : -1, null, false);

                        // An empty result is recorded as synced through the finally block, and an
                        // empty list is returned to mark one handled file.
                        if (datas == null || datas.Count == 0)
                        {
                            needToSaveFilesSync = true;
                            return new List<RowInfo>();
                        }

                        // Grouping uses a limit of 0, as the Excel path does.
                        datas = GroupSqlRowData(datas, 0);
                        if (datas == null)
                        {
                            needToSaveFilesSync = true;
                            return new List<RowInfo>();
                        }
                        return datas;
                    }
                    catch (Exception e)
                    {
                        _query.AddLog(LogItem.Error(e));
                        continue;
                    }
                    finally
                    {
                        // Recording and saving happen only for flagged reads, so files that threw
                        // or returned rows are not saved here.
                        if (needToSaveFilesSync && _syncingFilePath != null)
                        {
                            if (_query.SQLConnectionInfo.FilesSynced == null)
                            {
                                _query.SQLConnectionInfo.FilesSynced = new List<string>();
                            }
                            _query.SQLConnectionInfo.FilesSynced.Add(_syncingFilePath);
                            AppSetting.Instance.SaveFilesSynced(_query);
                            _syncingFilePath = null;
                        }
                    }
                }

                // Null means no unskipped file in the cached listing could be read.
                return null;
            }
            else
            {
                try
                {
                    // In single-file mode DatabaseName is the CSV path. Nothing is recorded, so
                    // each call reads the whole file again, and errors become an empty list.
                    var datas = CSVHelper.ReadData<RowInfo>(_query.SQLConnectionInfo.DatabaseName,
                        _query.SQLConnectionInfo.NaturalTableName,
                        _query.SQLConnectionInfo.FileEncoding,
                        _query.SQLConnectionInfo.Delimiter,
                        filterColumnsByColumnName,
                        filterColumns,
                        ParseCSVData, _query.SQLConnectionInfo.StartRowIndex,
                        _query.SQLConnectionInfo.NoFileHeader
                            ? _query.SQLConnectionInfo.TotalColumn
                            : -1, null, false);

                    if (datas == null || datas.Count == 0)
                    {
                        return new List<RowInfo>();
                    }

                    datas = GroupSqlRowData(datas, 0);
                    if (datas == null)
                    {
                        return new List<RowInfo>();
                    }
                    return datas;
                }
                catch (Exception e)
                {
                    _query.AddLog(LogItem.Error(e));
                    return new List<RowInfo>();
                }
            }
        }

        /// <summary>
        /// Uses the same selection rules and the same GetExcelDataValue conversion as
        /// ParseExcelData, so CSV cells are typed the same way as Excel cells.
        /// </summary>
        private RowInfo ParseCSVData(DataRow row, ReadExcelProcessInfo processInfo)
        {
            RowInfo data = new RowInfo();
            foreach (var current in _query.MappingInfo.MappingColumnInfos)
            {
                // A column qualifies if it was read, if it is a checked custom column, or if it is
                // the order column.
                if (!processInfo.SupportColumnsInfo.ContainsKey(current.DataIndex)
                    && !(current.IsChecked && current.IsCustomColumn)
                    && !(!_query.InsertAndUpdateInfo.IsNoneOrderColumn && current.SQLColumnName == _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName))
                {
                    continue;
                }

                var columnData = new ColumnDataObj();
                columnData.IsChecked = current.IsChecked;
                columnData.IsCustomColumn = current.IsCustomColumn;
                columnData.IsDuplicateColumn = current.IsDuplicateColumn;
                columnData.SQLColumnName = current.SQLColumnName;
                columnData.SelectedFieldItemText = current.SelectedFieldItemText;
                // Unchecked mappings are kept with every insert and update flag false.
                columnData.IsInsertChecked = current.IsChecked ? current.IsInsertChecked : false;
                columnData.IsInsertNotNullChecked = current.IsChecked ? current.IsInsertNotNullChecked : false;
                columnData.IsUpdateChecked = current.IsChecked ? current.IsUpdateChecked : false;
                columnData.IsUpdateIfNullChecked = current.IsChecked ? current.IsUpdateIfNullChecked : false;
                columnData.CompareValueType = (current.IsChecked && current.HasContentConverter && current.ConverterFunction != null ? current.ConverterFunction.SelectedCompareValue : 0);
                columnData.HasCheckInsertFunc = columnData.IsInsertChecked && current.CheckInsertFunction != null && current.CheckInsertFunction.IsValid;
                columnData.HasCheckUpdateFunc = columnData.IsUpdateChecked && current.CheckUpdateFunction != null && current.CheckUpdateFunction.IsValid;

                try
                {
                    if (!current.IsCustomColumn)
                    {
                        columnData.SQLDataValue = GetExcelDataValue(row, current, processInfo);
                    }

                    // Required columns with null or empty values throw, so the row is marked as an
                    // error.
                    if ((!current.IsCustomColumn) && columnData.IsInsertNotNullChecked && (columnData.SQLDataValue == null || columnData.SQLDataValue.ToString() == ""))
                    {
                        throw new Exception(string.Format("Column {0} is required", columnData.SQLColumnName));
                    }

                    if (current.IsChecked && current.EnableConverter)
                    {
                        data.HasColumnConverter = true;
                    }

                    if (columnData.IsInsertChecked)
                    {
                        data.HasInsertField = true;
                    }

                    if (columnData.IsUpdateChecked)
                    {
                        data.HasUpdateField = true;
                    }
                }
                catch (Exception e)
                {
                    // Only the last column error's message is kept. Processing continues with the
                    // next column.
                    data.IsError = true;
                    data.ErrorMsg = e.Message;
                    _query.AddLog(LogItem.Error(e));
                }

                data.ColumnDatas.Add(columnData);
            }
            return data;
        }

        /// <summary>
        /// The cell text comes from GetStringColumnValue with "" as the default and is converted
        /// according to SQLColumnDataType. For nullable types, empty or unparsable text gives null.
        /// For non-nullable types Parse throws on such text, and the Parse* callers catch it. For
        /// example, "12" gives the int 12 for int32, and "abc" gives null if nullable but throws
        /// otherwise. Parsing uses the current culture.
        /// </summary>
        private object GetExcelDataValue(DataRow row, MappingColumnInfo columnInfo, ReadExcelProcessInfo processInfo)
        {
            var stringValue = GetStringColumnValue(columnInfo.DataIndex, row, processInfo, "");
            // Null becomes "", so string columns return "" rather than null, and the Parse calls
            // below see an empty string instead of null.
            if (string.IsNullOrEmpty(stringValue))
            {
                stringValue = string.Empty;
            }
            switch (columnInfo.SQLColumnDataType)
            {
                // String columns return the text unchanged, including "" for empty cells.
                case "string":
                    return stringValue;
                case "int32":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        if (string.IsNullOrEmpty(stringValue))
                        {
                            return null;
                        }

                        if (int.TryParse(stringValue, out int intValue))
                        {
                            return intValue;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // int.Parse throws a FormatException on "" or non-numeric text, and an
                        // OverflowException beyond the Int32 range.
                        return int.Parse(stringValue);
                    }
                case "int64":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        if (string.IsNullOrEmpty(stringValue))
                        {
                            return null;
                        }

                        if (long.TryParse(stringValue, out long longValue))
                        {
                            return longValue;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // Values beyond the Int64 range or non-numeric text throw here, while the
                        // nullable path returns null for the same input.
                        return long.Parse(stringValue);
                    }
                case "double":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        if (string.IsNullOrEmpty(stringValue))
                        {
                            return null;
                        }
                        // The double branch accepts the decimal separator of the current culture,
                        // so "1.5" and "1,5" may parse differently on different machines.
                        if (double.TryParse(stringValue, out double doubleValue))
                        {
                            return doubleValue;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return double.Parse(stringValue);
                    }
                case "decimal":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        if (string.IsNullOrEmpty(stringValue))
                        {
                            return null;
                        }
                        // The decimal branch follows the same nullable rules as the others: empty
                        // or unparsable text gives null.
                        if (decimal.TryParse(stringValue, out decimal decimalValue))
                        {
                            return decimalValue;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return decimal.Parse(stringValue);
                    }
                case "datetime":
                case "date":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        if (string.IsNullOrEmpty(stringValue))
                        {
                            return null;
                        }
                        // "datetime" and "date" share this branch. Both keep any time part that
                        // TryParse reads, using the current culture.
                        if (DateTime.TryParse(stringValue, out DateTime dateTimeValue))
                        {
                            return dateTimeValue;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return DateTime.Parse(stringValue);
                    }
                // Any other type name falls back to the raw cell text.
                default:
                    return stringValue;

            }
        }
    }
}
