/*
 * Works out which mapped fields of a source row should be written to an existing MongoDB document,
 * writes them, and picks the source reader for rows still to sync. UpdateToMongo filters each
 * column by its check flags and old-versus-new values. It runs the optional per-column C# script
 * checks, then an optional whole-row check, before one UpdateOne keyed by the row's MongoId. The
 * checks and the readers share the `_query` settings. Each check fills the row's SQLServerRowData
 * on first use.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using Newtonsoft.Json;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Database;
using ICSharpCode.AvalonEdit.Document;
using System.IO.Compression;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Columns without an insert check always pass. A column whose field name has no mapping
        /// entry fails. Otherwise the script decides, and it gets null where the update checks pass
        /// the other mapped values.
        /// </summary>
        private bool IsValidInsert(ColumnDataObj columnData, RowInfo sqlDataRow)
        {
            if (!columnData.HasCheckInsertFunc)
            {
                return true;
            }
            var item = _query.MappingInfo.MappingColumnInfos.Find(x => x.SelectedFieldItemText == columnData.SelectedFieldItemText);
            if (item == null)
            {
                return false;
            }
            // The source row data is built only here, when a script actually needs it, and then
            // stays on the row.
            if (sqlDataRow.SQLServerRowData == null)
            {
                sqlDataRow.InitSQLServerRowData();
            }
            return CSharpScriptEngine.ExcuteInValidFun(_mongoDbCollection, _query, item, columnData.MongoDataValue, sqlDataRow.SQLServerRowData, null);
        }

        /// <summary>
        /// Returns true only when the update matched a document. It returns false when the row has
        /// no update fields, nothing changed, or the row-level check rejects the row.
        /// </summary>
        private bool UpdateToMongo(RowInfo sqlDataRow, MongoDbCollection<BsonDocument> dbCollection)
        {
            if (sqlDataRow.HasUpdateField)
            {
                BsonDocument updateBson = new BsonDocument();
                foreach (ColumnDataObj columnData in sqlDataRow.ColumnDatas)
                {
                    if (columnData.IsChecked && columnData.IsUpdateChecked && columnData.SelectedFieldItemText != "_id")
                    {
                        // A field that is null both in the source and in MongoDB has nothing to
                        // write.
                        if (columnData.MongoDataValue == null && columnData.OldMongoDataValue == null)
                        {
                            continue;
                        }
                        // In update-if-null mode a field is written only into an empty slot. Old
                        // null and new "abc" is written. Old "x" and new "y" is skipped, and so is
                        // a new empty string.
                        if (columnData.IsUpdateIfNullChecked)
                        {
                            if (columnData.OldMongoDataValue == null && columnData.MongoDataValue != null && columnData.MongoDataValue.ToString() != "")
                            {
                                if (IsValidUpdate(columnData, sqlDataRow))
                                {
                                    updateBson.Add(columnData.SelectedFieldItemText, MongoDB.Bson.BsonValue.Create(columnData.MongoDataValue));
                                }
                            }
                        }
                        else
                        {
                            // The null cases are tested first so that IsEqualObject only decides
                            // between two present values. A value that disappeared is written as
                            // null through BsonValue.Create.
                            bool isValueRemoved = columnData.MongoDataValue == null && columnData.OldMongoDataValue != null;
                            bool isValueAdded = columnData.MongoDataValue != null && columnData.OldMongoDataValue == null;
                            if (isValueRemoved || isValueAdded || !Util.Util.IsEqualObject(columnData.MongoDataValue, columnData.OldMongoDataValue))
                            {
                                if (IsValidUpdate(columnData, sqlDataRow))
                                {
                                    updateBson.Add(columnData.SelectedFieldItemText, MongoDB.Bson.BsonValue.Create(columnData.MongoDataValue));
                                }
                            }
                        }
                    }
                }
                // The deleted flag is added only if no mapped column already set it. It counts as
                // an element, so a row with only this flag still gets updated.
                if (sqlDataRow.IsNeedUpdateDelted && !updateBson.Contains(_query.Query.DataIntegrity.DeletedField))
                {
                    updateBson.Add(_query.Query.DataIntegrity.DeletedField, false);
                }
                // With nothing to write, no database call is made.
                if (updateBson.ElementCount == 0)
                {
                    return false;
                }
                // The row-level check runs last, so it is only evaluated when something would
                // actually change.
                if (_query.InsertAndUpdateInfo.HasContentCheckUpdate)
                {
                    if (!IsValidUpdate(sqlDataRow))
                    {
                        return false;
                    }
                }
                var updateResult = dbCollection.UpdateOne(sqlDataRow.MongoId, updateBson);
                return updateResult.MatchedCount > 0;
            }
            return false;
        }
        /// <summary>
        /// Per-column update check. The script gets a map of every checked column to its effective
        /// value. That value is the old one when the new one is null or the column is custom, and
        /// the new one otherwise.
        /// </summary>
        private bool IsValidUpdate(ColumnDataObj columnData, RowInfo sqlDataRow)
        {
            if (!columnData.HasCheckUpdateFunc)
            {
                return true;
            }
            var item = _query.MappingInfo.MappingColumnInfos.Find(x => x.SelectedFieldItemText == columnData.SelectedFieldItemText);
            if (item == null)
            {
                return false;
            }
            if (sqlDataRow.SQLServerRowData == null)
            {
                sqlDataRow.InitSQLServerRowData();
            }
            Dictionary<string, object> otherMappingData = new Dictionary<string, object>();
            foreach (var item2 in sqlDataRow.ColumnDatas)
            {
                if (item2.IsChecked)
                {
                    otherMappingData.Add(item2.SelectedFieldItemText, (item2.MongoDataValue == null || item2.IsCustomColumn) ? item2.OldMongoDataValue : item2.MongoDataValue);
                }
            }
            return CSharpScriptEngine.ExcuteInValidFun(_mongoDbCollection, _query, item, columnData.MongoDataValue, sqlDataRow.SQLServerRowData, otherMappingData);
        }
        /// <summary>
        /// Builds the same effective-value map but runs the query's row-level CheckUpdateFunction
        /// instead of a column's mapping item.
        /// </summary>
        private bool IsValidUpdate(RowInfo sqlDataRow)
        {
            if (sqlDataRow.SQLServerRowData == null)
            {
                sqlDataRow.InitSQLServerRowData();
            }
            Dictionary<string, object> otherMappingData = new Dictionary<string, object>();
            foreach (var item2 in sqlDataRow.ColumnDatas)
            {
                if (item2.IsChecked)
                {
                    otherMappingData.Add(item2.SelectedFieldItemText, (item2.MongoDataValue == null || item2.IsCustomColumn) ? item2.OldMongoDataValue : item2.MongoDataValue);
                }
            }
            return CSharpScriptEngine.ExcuteInValidFun(_mongoDbCollection, _query, _query.InsertAndUpdateInfo.CheckUpdateFunction, sqlDataRow.SQLServerRowData, otherMappingData);
        }
        /// <summary>
        /// True as soon as one checked mapping column is enabled for insert or for update.
        /// </summary>
        private bool IsHasInsertAndUpdateColumn()
        {
            foreach (var column in _query.MappingInfo.MappingColumnInfos)
            {
                if (column.IsChecked && (column.IsInsertChecked || column.IsUpdateChecked))
                {
                    return true;
                }
            }
            return false;
        }
        private List<RowInfo> GetDataNotYetSync()
        {
            // Without any insert or update column the source is not read at all.
            if (!IsHasInsertAndUpdateColumn())
            {
                return new List<RowInfo>();
            }
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
            {
                return ReadExcelFileData(false);
            }
            else if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                return ReadCSVFileData(false);
            }
            else if(_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                return GetAPIData();
            }
            // Any server type other than Excel, CSV or API falls through to the SQL reader.
            return GetSQLDataNotYetSync();
        }
    }
}
