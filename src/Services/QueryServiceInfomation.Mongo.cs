/*
 * Keeps a MongoDB collection in step with a SQL Server, Oracle, Excel or CSV source, working on
 * the query held in _query. The data-integrity pass reads the mapped fields of the collection's
 * documents and pairs each document with an equal source row. It then deletes or flags every
 * document left without a partner. The save path finds an existing document from the key columns,
 * chooses insert or update, and advances the last order value. Reset, Stop and the sub-query
 * helpers share _isRunning, _isSyncing and _lockCS with the sync loop. They also walk sub-queries
 * recursively through the converter settings of the mapping columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data.SqlClient;
using Oracle.DataAccess.Client;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Core;
using System.Threading;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Runs only when data integrity is enabled. mongoDb is passed by ref, so a connection
        /// opened here is handed back to the caller. Each Mongo document is matched against
        /// sqlDataValues on every mapped value, and a matched row is consumed. A document with no
        /// match is removed, or flagged when AddFieldToCollection is set.
        /// </summary>
        private void RunDataIntegrity(ref MongoDb mongoDb, List<Dictionary<string, object>> sqlDataValues)
        {

            if (this._query.Query.DataIntegrity.Enable)
            {
                try
                {
                    _query.AddLog(LogItem.Normal("Get data integrity..."));
                    if (mongoDb == null)
                    {
                        // Connects lazily, and only when the caller has no connection yet.
                        mongoDb = MongoDbHelper.ConnectMongoDb(this._query.MongoDBConnectionInfo);
                    }
                    MongoDbCollection<BsonDocument> col = mongoDb.GetCollection<BsonDocument>(this._query.MongoDBConnectionInfo.CollectionName);
                    Dictionary<string, object> queryFilter = this._query.Query.DataIntegrity.GetQueryFilter();
                    List<string> fields = this._query.Query.DataIntegrity.GetSelectFields(_query);
                    // Reads only the documents selected by the integrity filter, projected to the
                    // mapped fields.
                    List<BsonDocument> mongoValues = col.Find(queryFilter, fields);
                    if (mongoValues.Count == 0)
                    {
                        return;
                    }
                    _query.AddLog(LogItem.Success("Get success {0} documents on mongodb...", mongoValues.Count));
                    // Turns the documents into values keyed by SQL column name, so they can be
                    // compared directly with source rows.
                    List<MongoDataValueCls> documents = ParseMongoDataList(mongoValues, fields);
                    if (documents.Count == 0)
                    {
                        return;
                    }
                    // For folder sync the caller's rows are ignored and the source is read again.
                    // The loop keeps appending batches from GetDeleteSQLDataValue until it returns
                    // null, then clears _syncedFiles.
                    if (this._query.SQLConnectionInfo.IsFolderSync == true)
                    {
                        sqlDataValues = new List<Dictionary<string, object>>();
                        while (true)
                        {
                            // Only the keys of the first document's values are used, as the list
                            // of columns to read.
                            var deleteData = GetDeleteSQLDataValue(documents[0].MongoValues);
                            if (deleteData == null)
                            {
                                break;
                            }
                            foreach (var item in deleteData)
                            {
                                sqlDataValues.Add(item);
                            }
                        }
                        _syncedFiles = null;
                    }

                    // With no source rows there is nothing to compare against, so an empty source
                    // deletes and flags nothing.
                    if (sqlDataValues == null || sqlDataValues.Count == 0)
                    {
                        _query.AddLog(LogItem.Info("No data for integrity"));
                        return;
                    }
                    _query.AddLog(LogItem.Info(string.Format("Checking deleted {0} records - {1} documents", sqlDataValues.Count, documents.Count)));
                    _query.AddLog(LogItem.Info("Start checking deleted {0} doucments", documents.Count));
                    int totalCount = 0;
                    int currentCount = 0;
                    int totalDataCount = documents.Count;
                    // Walks backwards so that documents.RemoveAt(i) at the end of each pass never
                    // shifts an item that has not been visited yet.
                    for (int i = documents.Count - 1; i >= 0; i--)
                    {
                        // Stop clears _isRunning, so a stop request ends the loop between two
                        // documents.
                        if (!_isRunning)
                        {
                            break;
                        }
                        currentCount++;
                        _query.UpdateQueryStatusText(string.Format("Checking deleted {0}/{1} doucments", currentCount, totalDataCount), false);
                        try
                        {
                            var document = documents[i];
                            if (document.FirstValueKey != null)
                            {
                                bool isExist = false;
                                // Each matched source row is removed, so a row can pair with at
                                // most one document. For example, rows {Id=1},{Id=2} and documents
                                // Id=1, Id=1, Id=3 leave the second Id=1 and the Id=3 document
                                // without a match.
                                for (int j = sqlDataValues.Count - 1; j >= 0; j--)
                                {
                                    var sqlValues = sqlDataValues[j];
                                    bool isEqual = true;
                                    foreach (var mongoValue in document.MongoValues)
                                    {
                                        // Excel and CSV sources are compared with IsEqualString,
                                        // and every other source with IsEqualObject. A mapped key
                                        // missing from the row throws, and the inner catch logs it
                                        // and skips the document.
                                        if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
                                        {
                                            if (Util.Util.IsEqualString(sqlValues[mongoValue.Key], mongoValue.Value) == true)
                                            {
                                                continue;
                                            }
                                            isEqual = false;
                                            break;
                                        }
                                        if (Util.Util.IsEqualObject(sqlValues[mongoValue.Key], mongoValue.Value) == false)
                                        {
                                            isEqual = false;
                                            break;
                                        }
                                    }
                                    if (isEqual == true)
                                    {
                                        isExist = true;
                                        sqlDataValues.RemoveAt(j);
                                        break;
                                    }
                                }
                                if (!isExist)
                                {
                                    if (_query.Query.DataIntegrity.AddFieldToCollection)
                                    {
                                        // Flags the document instead of deleting it. deleted_at is
                                        // stored in local time, unlike created_at and updated_at,
                                        // which InsertToMongo writes in UTC.
                                        BsonDocument updateDoc = new BsonDocument();
                                        updateDoc.Add(_query.Query.DataIntegrity.DeletedField, BsonValue.Create(true));
                                        updateDoc.Add("deleted_at", BsonValue.Create(DateTime.Now));
                                        var updateResult = col.UpdateOne(document.MongoId, updateDoc);
                                        // A zero ModifiedCount is logged as a failure, together
                                        // with the serialized update result.
                                        if (updateResult.ModifiedCount > 0)
                                        {
                                            this._query.AddLog(LogItem.Success(string.Format("{0}: {1} = {2}", _query.Query.DataIntegrity.Log, document.FirstValueKey, document.MongoValues[document.FirstValueKey].ToString())));
                                        }
                                        else
                                        {
                                            this._query.AddLog(LogItem.Error(string.Format("Delete fail: {0} = {1}, {2}", document.FirstValueKey, document.MongoValues[document.FirstValueKey].ToString(), JsonConvert.SerializeObject(updateResult))));
                                        }
                                    }
                                    else
                                    {
                                        var deleteResult = col.DeleteOne(document.MongoId);
                                        if (deleteResult.DeletedCount > 0)
                                        {
                                            this._query.AddLog(LogItem.Success(string.Format("{0}: {1} = {2}", _query.Query.DataIntegrity.Log, document.FirstValueKey, document.MongoValues[document.FirstValueKey].ToString())));
                                        }
                                        else
                                        {
                                            this._query.AddLog(LogItem.Error(string.Format("Delete fail: {0} = {1}, {2}", document.FirstValueKey, document.MongoValues[document.FirstValueKey].ToString(), JsonConvert.SerializeObject(deleteResult))));
                                        }
                                    }
                                    // Counted whether or not the write reported a change, so the
                                    // final total includes failed deletes and failed flags.
                                    totalCount++;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _query.AddLog(LogItem.Error(ex));
                        }
                        // Runs after both success and a caught exception, so each document is
                        // visited once.
                        documents.RemoveAt(i);
                    }
                    this._query.AddLog(LogItem.Normal("Check delete done:"));
                    this._query.AddLog(LogItem.NorTimeNormal("Delete success: \t{0} rows", totalCount));
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns, so the status
                    // text is reset even when nothing was checked.
                    this._query.UpdateQueryStatusText("Sync done", true);
                }
            }
        }

        /// <summary>
        /// Keeps only documents that have an _id. Their values are stored under the SQL column name
        /// of the first checked mapping column whose Mongo field matches, and fields with no such
        /// mapping are dropped.
        /// </summary>
        private List<MongoDataValueCls> ParseMongoDataList(List<BsonDocument> items, List<string> selectFields)
        {
            // This removes _id from the caller's list itself, the same list RunDataIntegrity
            // passed to Find, so _id is never treated as a mapped value.
            selectFields.Remove("_id");
            List<MongoDataValueCls> mongoDatas = new List<MongoDataValueCls>();
            foreach (var item in items)
            {
                if (item.TryGetValue("_id", out BsonValue mongoid) == true)
                {
                    var mongoData = new MongoDataValueCls();
                    foreach (var mongoField in selectFields)
                    {
                        if (mongoData.MongoValues.ContainsKey(mongoField))
                        {
                            continue;
                        }
                        if (item.TryGetValue(mongoField, out BsonValue value) == false)
                        {
                            continue;
                        }
                        // Only checked mapping columns count, and the first matching column wins.
                        var column = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked == true && x.SelectedFieldItemText == mongoField);
                        if (column == null)
                        {
                            continue;
                        }
                        mongoData.MongoValues.Add(column.SQLColumnName, value.RawValue);
                        // FirstValueKey is the first mapped field in selectFields order.
                        // RunDataIntegrity uses it in its log messages.
                        if (mongoData.FirstValueKey == null)
                        {
                            mongoData.FirstValueKey = column.SQLColumnName;
                        }
                    }
                    // A document with no mapped values is dropped, because an empty value set
                    // would compare equal to any source row.
                    if (mongoData.MongoValues.Count > 0)
                    {
                        // The _id is kept as it is, so an id mapped from a source column (a
                        // number or a string) is matched as well as an ObjectId.
                        mongoData.MongoId = mongoid;
                        mongoDatas.Add(mongoData);
                    }
                }
            }
            return mongoDatas;
        }

        /// <summary>
        /// Returns every source row, reduced to the columns named by the keys of selectColumns; the
        /// values in selectColumns are ignored. Excel and CSV rows come from the file readers.
        /// Other sources are read with a SELECT that has no WHERE, so the whole table is returned.
        /// </summary>
        private List<Dictionary<string, object>> GetDeleteSQLDataValue(Dictionary<string, object> selectColumns)
        {
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
            {
                return ParseCSVExcelDeleteData(ReadExcelFileData(true), selectColumns);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                return ParseCSVExcelDeleteData(ReadCSVFileData(true), selectColumns);
            }

            // Builds, for example, SELECT <Id>,<Code> FROM <table>, with each name formatted by
            // GetSyntaxColumnName. The trailing comma is cut off next.
            string sql = "SELECT ";
            foreach (var item in selectColumns)
            {
                sql += _query.SQLConnectionInfo.GetSyntaxColumnName(item.Key) + ",";
            }
            sql = sql.Substring(0, sql.Length - 1);
            sql += " FROM " + _query.SQLConnectionInfo.TableName;

            List<Dictionary<string, object>> sqlData = null;
            // Only SQL Server is handled here. Every other non-file server type goes through the
            // Oracle helper.
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
            {
                sqlData = SQLServerHelper.GetData<Dictionary<string, object>>(_query.SQLConnectionInfo, sql, new Func<SqlDataReader, Dictionary<string, object>>(da =>
                {
                    return ParseDeleteSQLDataValue(da, selectColumns);
                }), -1);
            }
            else
            {
                sqlData = OracleServerHelper.GetData<Dictionary<string, object>>(_query.SQLConnectionInfo, sql, new Func<OracleDataReader, Dictionary<string, object>>(da =>
                {
                    return ParseDeleteOracleDataValue(da, selectColumns);
                }), -1);
            }
            return sqlData;
        }

        /// <summary>
        /// Reads one reader row into a dictionary keyed by the selected columns, turning DBNull
        /// into null so that the equality checks see null.
        /// </summary>
        private Dictionary<string, object> ParseDeleteSQLDataValue(SqlDataReader da, Dictionary<string, object> selectColumns)
        {
            var deleteValues = new Dictionary<string, object>();
            foreach (var item in selectColumns)
            {
                deleteValues.Add(item.Key, da[item.Key] != DBNull.Value ? da[item.Key] : null);
            }
            return deleteValues;
        }

        /// <summary>
        /// Same as the SQL Server version, but for an Oracle reader.
        /// </summary>
        private Dictionary<string, object> ParseDeleteOracleDataValue(OracleDataReader da, Dictionary<string, object> selectColumns)
        {
            var deleteValues = new Dictionary<string, object>();
            foreach (var item in selectColumns)
            {
                deleteValues.Add(item.Key, da[item.Key] != DBNull.Value ? da[item.Key] : null);
            }
            return deleteValues;
        }

        /// <summary>
        /// A null rows list returns null, which ends the folder-sync loop in RunDataIntegrity.
        /// Within a row, only columns named in selectColumns are kept, and rows with none of them
        /// are skipped.
        /// </summary>
        private List<Dictionary<string, object>> ParseCSVExcelDeleteData(List<RowInfo> rows, Dictionary<string, object> selectColumns)
        {
            if (rows == null)
            {
                return null;
            }
            var deleteDatas = new List<Dictionary<string, object>>();
            foreach (var row in rows)
            {
                var deleteValues = new Dictionary<string, object>();
                foreach (var data in row.ColumnDatas)
                {
                    if (selectColumns.ContainsKey(data.SQLColumnName))
                    {
                        deleteValues.Add(data.SQLColumnName, data.SQLDataValue);
                    }
                }
                if (deleteValues.Count > 0)
                {
                    deleteDatas.Add(deleteValues);
                }
            }
            return deleteDatas;
        }
        /// <summary>
        /// Starts each open query tab that is not syncing, has no schedule and is set to run after
        /// this query's Id.
        /// </summary>
        private void RunQueryAfter()
        {
            //run query after
            foreach (var qr in Global.LayoutViewModel.QueryTabs)
            {
                if (qr.IsSyncing == false && qr.Query.IsEnableSchedule == false && qr.Query.Schedule.Enable == false && qr.Query.RunAfterQueryId == this._query.Query.Id)
                {
                    qr.RunQueryAsync();
                }
            }
        }
        /// <summary>
        /// Drops the cached parent data, column names and last sub-query results, and empties both
        /// per-column dictionaries. The dictionaries must already exist for Clear to work. Init
        /// then runs again.
        /// </summary>
        public void Reset()
        {
            this._parentSQLData = null;
            this.selectColumnNames = null;
            this._lastRunSubQueryData = null;
            this._lastRunSubQueryDyData = null;
            this._columnSessionIdDict.Clear();
            this._columnSQLDataDict.Clear();
            this.Init();
        }

        /// <summary>
        /// Resets every sub-query reachable from the mapping columns before resetting this
        /// instance.
        /// </summary>
        private void ResetAllSubQueryData()
        {
            foreach (var item in this._query.MappingInfo.MappingColumnInfos)
            {
                ResetAllSubQueryData(item);
            }
            this.Reset();
        }
        /// <summary>
        /// Clears _isRunning under _lockCS, then polls every 10 ms until _isSyncing is false. The
        /// returned task completes only after the running sync has noticed the flag and finished.
        /// </summary>
        public Task Stop()
        {
            return Task.Factory.StartNew(() =>
            {
                lock (this._lockCS)
                {
                    this._isRunning = false;
                }
                while (this._isSyncing == true)
                {
                    Thread.Sleep(10);
                }
            });
        }
        /// <summary>
        /// Follows checked, non-custom columns whose converter is a sub-query. It resets that
        /// sub-query and recurses into its own mapping columns. An unknown sub-query id ends that
        /// branch.
        /// </summary>
        private void ResetAllSubQueryData(MappingColumnInfo column)
        {
            if (column.IsChecked == false || column.IsCustomColumn == true)
            {
                return;
            }
            if (column.EnableConverter == true && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    var subQuery = Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                    if (subQuery == null)
                    {
                        return;
                    }
                    QueryService.Instance.Reset(subQuery);
                    foreach (var item in subQuery.MappingInfo.MappingColumnInfos)
                    {
                        this.ResetAllSubQueryData(item);
                    }
                }
            }
        }
        /// <summary>
        /// Sets IsSyncing on every nested sub-query reached through the mapping columns, using the
        /// same walk as the reset path.
        /// </summary>
        private void SetSyncingAllSubQuery(bool isSyncing)
        {
            foreach (var item in this._query.MappingInfo.MappingColumnInfos)
            {
                this.RunningAllSubQuery(item, isSyncing);
            }
        }
        private void RunningAllSubQuery(MappingColumnInfo column, bool isSyncing)
        {
            if (column.IsChecked == false || column.IsCustomColumn == true)
            {
                return;
            }
            if (column.EnableConverter == true && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                if (column.ConverterFunction.SubQueryId != Guid.Empty)
                {
                    QueryViewModel subQuery = Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                    // A sub-query id no longer in the layout is skipped, as in the reset path.
                    // Sub-queries of the main query type are not marked as syncing and are
                    // not descended into.
                    if (subQuery != null && subQuery.Query.QueryType != QueryTypeEnum.Main)
                    {
                        subQuery.IsSyncing = isSyncing;
                        foreach (var item in subQuery.MappingInfo.MappingColumnInfos)
                        {
                            this.RunningAllSubQuery(item, isSyncing);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns Insert or Update on success. It returns InsertError without an exception when a
        /// key is null and that is allowed. A row already marked as an error throws straight into
        /// the catch and yields Error.
        /// </summary>
        private SaveStatusEnum SaveToMongo(RowInfo row, MongoDbCollection<BsonDocument> dbCollection)
        {
            SaveStatusEnum result = SaveStatusEnum.Error;
            try
            {
                if (row.IsError == true)
                {
                    throw new Exception("SaveToMongo: row id = " + (_query.InsertAndUpdateInfo.IsNoneOrderColumn ? "" : row.GetSQLColumnValue(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)) + ", error = " + row.ErrorMsg);
                }
                // keyIsNullOrEmpty is true only when GetFindQueryParms returned null, which it
                // does only when AllowKeyValueNull is set and the row is the last sub-query
                // insert.
                bool keyIsNullOrEmpty;
                BsonDocument foundData = FindMongoDataByKey(row, dbCollection, out keyIsNullOrEmpty);
                if (keyIsNullOrEmpty == true)
                {
                    return SaveStatusEnum.InsertError;
                }
                // An empty found document is treated as not found, so the row is inserted.
                result = foundData == null || foundData.ElementCount == 0 ? SaveStatusEnum.Insert : SaveStatusEnum.Update;
                if (result == SaveStatusEnum.Insert)
                {
                    ExecuteRowAfter(row);
                    bool insertResult = InsertToMongo(row, dbCollection);
                    row.MappingOldValueToValue();
                    if (insertResult == true && row.HasInsertField == true)
                    {
                        _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.InsertedLog, _logInsertedFields));
                    }
                }
                else
                {
                    // The existing document is loaded into the row before ExecuteRowAfter runs and
                    // before the update is written.
                    row.SetMongoData(foundData, _query);
                    ExecuteRowAfter(row);
                    bool updateResult = UpdateToMongo(row, dbCollection);
                    row.MappingOldValueToValue();
                    if (updateResult == true && row.HasUpdateField == true)
                    {
                        _query.AddLog(row.GetFormatLog(_query.InsertAndUpdateInfo.UpdatedLog, _logUpdatedFields));
                    }
                }
                // The last order value advances only after a successful save, and only for
                // main queries that have an order column.
                if (_query.Query.QueryType == QueryTypeEnum.Main && _query.InsertAndUpdateInfo.IsNoneOrderColumn == false)
                {
                    _query.LastOrderValue = row.GetSQLColumnValue(this._query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                }
                return result;
            }
            catch (Exception ex)
            {
                row.IsError = true;
                row.ErrorMsg = ex.Message;
                _query.AddLog(LogItem.Error(ex));
                if (result == SaveStatusEnum.Error)
                {
                    return result;
                }
                // The status reached before the failure decides the error kind. A failure before
                // the insert-or-update choice stays Error, and a failure after it becomes
                // InsertError or UpdateError.
                return result == SaveStatusEnum.Insert ? SaveStatusEnum.InsertError : SaveStatusEnum.UpdateError;
            }
        }

        /// <summary>
        /// With no priority columns this is a single FindOne on the key filter. Otherwise all
        /// documents matching the key filter are read and sorted by the index-6 priority columns.
        /// The first document that passes every other priority filter is returned, or the first
        /// sorted document when none passes.
        /// </summary>
        private BsonDocument FindMongoDataByKey(RowInfo sqlDataRow, MongoDbCollection<BsonDocument> dbCollection, out bool keyIsNullOrEmpty)
        {
            keyIsNullOrEmpty = false;
            Dictionary<string, object> parms = GetFindQueryParms(sqlDataRow);
            if (parms == null)
            {
                keyIsNullOrEmpty = true;
                return null;
            }
            var priorityColumns = _query.InsertAndUpdateInfo.PriorityColumnSelecteds;
            if (priorityColumns != null && priorityColumns.Count > 0)
            {
                List<BsonDocument> foundDatas = dbCollection.FindAll(parms);
                if (foundDatas == null)
                {
                    return null;
                }
                if (foundDatas.Count > 1)
                {
                    // order documents descending by the priority column
                    foreach (var priorityColumn in priorityColumns)
                    {
                        // Only columns with SelectedIndex 6 reorder the list, largest value first.
                        if (priorityColumn.SelectedIndex == 6)
                        {
                            for (int i = 0; i < foundDatas.Count; i++)
                            {
                                for (int j = i + 1; j < foundDatas.Count; j++)
                                {
                                    BsonDocument first = foundDatas[i];
                                    BsonDocument second = foundDatas[j];
                                    // Swaps only when both documents have the field, the types are
                                    // the same or a mix of Int32 and Int64, and the first value is
                                    // smaller. For example, 3,7,5 becomes 7,3,5 and then 7,5,3.
                                    // Any other type pair stays in place.
                                    if (first.TryGetValue(priorityColumn.Text, out BsonValue firstValue) && second.TryGetValue(priorityColumn.Text, out BsonValue secondValue))
                                    {
                                        bool isLess = false;
                                        if (firstValue.BsonType == BsonType.DateTime && secondValue.BsonType == BsonType.DateTime)
                                        {
                                            isLess = firstValue.AsBsonDateTime < secondValue.AsBsonDateTime;
                                        }
                                        else if (firstValue.BsonType == BsonType.Timestamp && secondValue.BsonType == BsonType.Timestamp)
                                        {
                                            isLess = firstValue.AsBsonTimestamp < secondValue.AsBsonTimestamp;
                                        }
                                        else if (firstValue.BsonType == BsonType.Int32 && secondValue.BsonType == BsonType.Int32)
                                        {
                                            isLess = firstValue.AsInt32 < secondValue.AsInt32;
                                        }
                                        else if (firstValue.BsonType == BsonType.Int64 && secondValue.BsonType == BsonType.Int64)
                                        {
                                            isLess = firstValue.AsInt64 < secondValue.AsInt64;
                                        }
                                        else if (firstValue.BsonType == BsonType.Int32 && secondValue.BsonType == BsonType.Int64)
                                        {
                                            isLess = firstValue.AsInt32 < secondValue.AsInt64;
                                        }
                                        else if (firstValue.BsonType == BsonType.Int64 && secondValue.BsonType == BsonType.Int32)
                                        {
                                            isLess = firstValue.AsInt64 < secondValue.AsInt32;
                                        }
                                        else if (firstValue.BsonType == BsonType.Double && secondValue.BsonType == BsonType.Double)
                                        {
                                            isLess = firstValue.AsDouble < secondValue.AsDouble;
                                        }
                                        if (isLess)
                                        {
                                            BsonDocument temp = first;
                                            foundDatas[i] = foundDatas[j];
                                            foundDatas[j] = temp;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    foreach (var document in foundDatas)
                    {
                        bool isMatch = true;
                        foreach (var priorityColumn in priorityColumns)
                        {
                            // Index 6, index 7 and a null ExData add no filter. A document missing
                            // the field is not rejected, but a BSON null value rejects it.
                            if (priorityColumn.SelectedIndex == 6 || priorityColumn.SelectedIndex == 7 || priorityColumn.ExData == null)
                            {
                                continue;
                            }
                            if (document.TryGetValue(priorityColumn.Text, out BsonValue value) == false)
                            {
                                continue;
                            }
                            if (value.BsonType == BsonType.Null)
                            {
                                isMatch = false;
                                continue;
                            }
                            // Values are compared as trimmed, lower-cased strings, so numbers
                            // compare as text. For example, 10 against 9 compares "10" with "9",
                            // and "10" sorts first.
                            string fieldValue = value.RawValue.ToString().Trim().ToLower();
                            string compareValue = priorityColumn.ExData.ToString().Trim().ToLower();
                            // Index 1 keeps values below ExData, 2 keeps values above it, 3 keeps
                            // values at or above it, 4 keeps values at or below it, 5 keeps values
                            // not equal to it, and any other index keeps only equal values.
                            switch (priorityColumn.SelectedIndex)
                            {
                                case 1:
                                    if (fieldValue.CompareTo(compareValue) >= 0)
                                    {
                                        isMatch = false;
                                    }
                                    break;
                                case 2:
                                    if (fieldValue.CompareTo(compareValue) <= 0)
                                    {
                                        isMatch = false;
                                    }
                                    break;
                                case 3:
                                    if (fieldValue.CompareTo(compareValue) < 0)
                                    {
                                        isMatch = false;
                                    }
                                    break;
                                case 4:
                                    if (fieldValue.CompareTo(compareValue) > 0)
                                    {
                                        isMatch = false;
                                    }
                                    break;
                                case 5:
                                    if (fieldValue == compareValue)
                                    {
                                        isMatch = false;
                                    }
                                    break;
                                default:
                                    if (fieldValue != compareValue)
                                    {
                                        isMatch = false;
                                    }
                                    break;
                            }
                        }
                        if (isMatch)
                        {
                            return document;
                        }
                    }
                    // When no document passes the filters, the top document after sorting is used.
                    return foundDatas[0];
                }
                // Reached with zero or one document, so no sorting or filtering is needed.
                if (foundDatas.Count <= 0)
                {
                    return null;
                }
                return foundDatas[0];
            }
            return dbCollection.FindOne(parms);
        }
        /// <summary>
        /// Needs at least one key column, because KeyColumnSelecteds[0] is read unconditionally.
        /// The first key must be non-null. An empty string is rejected only when it is the sole
        /// key. A failing key returns null when AllowKeyValueNull is set and the row is the last
        /// sub-query insert; otherwise it throws.
        /// </summary>
        private Dictionary<string, object> GetFindQueryParms(RowInfo sqlDataRow)
        {
            string findFirstStr = _query.InsertAndUpdateInfo.KeyColumnSelecteds[0].Text;
            var mongoFirstColumn = sqlDataRow.GetMongoField(findFirstStr);
            object firstValue = mongoFirstColumn == null ? null : mongoFirstColumn.MongoDataValue;
            if (firstValue == null || _query.InsertAndUpdateInfo.KeyColumnSelecteds.Count == 1 && firstValue.ToString() == string.Empty)
            {
                if (_query.InsertAndUpdateInfo.AllowKeyValueNull == true && sqlDataRow.IsInsertLastSubQuery() == true)
                {
                    return null;
                }
                throw new Exception("Key field " + findFirstStr + " is null or empty");
            }

            Dictionary<string, object> parms = new Dictionary<string, object>();
            if (mongoFirstColumn != null && mongoFirstColumn.CompareValueType > 0)
            {
                // A positive CompareValueType changes the filter key. For example, type 2 on field
                // code gives "cv__15_code".
                parms.Add("cv__1" + (3 + mongoFirstColumn.CompareValueType) + "_" + findFirstStr, firstValue);
            }
            else
            {
                parms.Add(findFirstStr, firstValue);
            }
            for (int i = 1; i < _query.InsertAndUpdateInfo.KeyColumnSelecteds.Count; i++)
            {
                string findStr = _query.InsertAndUpdateInfo.KeyColumnSelecteds[i].Text;
                var mongoColumn = sqlDataRow.GetMongoField(findStr);
                object findValue = mongoColumn == null ? null : mongoColumn.MongoDataValue;
                // ExData is parsed as an int with a default of 0, and that value decides whether
                // this key is combined as AND.
                int findType = Util.Util.ParseInt(_query.InsertAndUpdateInfo.KeyColumnSelecteds[i].ExData, 0);

                // A null value on a key that is not AND is simply left out of the filter.
                if (findValue == null) // value is null
                {
                    if (findType == (int)SQLOperatorEnum.AND)
                    {
                        if (_query.InsertAndUpdateInfo.AllowKeyValueNull == true && sqlDataRow.IsInsertLastSubQuery() == true)
                        {
                            return null;
                        }
                        throw new Exception("Key field " + findStr + " is null or empty");
                    }
                }
                else
                {
                    if (findType == (int)SQLOperatorEnum.AND)
                    {
                        if (mongoColumn != null && mongoColumn.CompareValueType > 0)
                        {
                            parms.Add("cv__1" + (3 + mongoColumn.CompareValueType) + "_" + findStr, findValue);
                        }
                        else
                        {
                            parms.Add(findStr, findValue);
                        }
                    }
                    else
                    {
                        if (mongoColumn != null && mongoColumn.CompareValueType > 0)
                        {
                            // Keys that are not AND get the "or__12_" prefix, placed after any
                            // "cv__1" prefix. For example, "cv__15_or__12_code".
                            parms.Add("cv__1" + (3 + mongoColumn.CompareValueType) + "_or__12_" + findStr, findValue);
                        }
                        else
                        {
                            parms.Add("or__12_" + findStr, findValue);
                        }
                    }
                }
            }

            return parms;
        }

        /// <summary>
        /// Gives the row a new ObjectId even when nothing is written. Only checked, insert-enabled
        /// columns that pass IsValidInsert go into the document. A required column with a null
        /// value throws, which SaveToMongo reports as InsertError. This method returns true on
        /// every path that does not throw.
        /// </summary>
        private bool InsertToMongo(RowInfo sqlDataRow, MongoDbCollection<BsonDocument> dbCollection)
        {
            sqlDataRow.MongoId = ObjectId.GenerateNewId();
            if (sqlDataRow.HasInsertField == true)
            {
                BsonDocument doc = new BsonDocument();
                foreach (var columnData in sqlDataRow.ColumnDatas)
                {
                    if (columnData.IsChecked == true && columnData.IsInsertChecked == true && this.IsValidInsert(columnData, sqlDataRow) == true)
                    {
                        if (columnData.IsInsertNotNullChecked == true && columnData.MongoDataValue == null)
                        {
                            throw new Exception("Field " + columnData.SelectedFieldItemText + " is required");
                        }
                        doc.Add(columnData.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                    }
                }
                // An empty document is not inserted at all.
                if (doc.ElementCount > 0)
                {
                    // A mapped _id column takes precedence over the generated ObjectId.
                    if (doc.Contains("_id") == false)
                    {
                        doc.Add("_id", sqlDataRow.MongoId);
                    }
                    if (_query.InsertAndUpdateInfo.EnableTimestamp == true)
                    {
                        doc.Add("created_at", DateTime.UtcNow);
                        doc.Add("updated_at", DateTime.UtcNow);
                    }
                    dbCollection.InsertOne(doc);
                }
            }
            // Copies each checked column's value into OldMongoDataValue, including when no
            // document was inserted.
            foreach (var columnData in sqlDataRow.ColumnDatas)
            {
                if (columnData.IsChecked == true)
                {
                    columnData.OldMongoDataValue = columnData.MongoDataValue;
                }
            }
            return true;
        }
    }
}
