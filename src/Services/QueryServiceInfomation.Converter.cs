/*
 * Turns each SQL row's column values into MongoDB values in two phases during a query run. The
 * "before" phase runs a column's converter script against the raw SQL row, unless the converter is
 * set to use Mongo values. The "after" phase handles only those Mongo-value converters and also
 * gives them a dictionary of the row's checked column values. For a sub-query converter on a
 * non-custom column, both phases first store the row in _parentSQLData and run the sub-query, then
 * keep its result on the row as LastSubQueryMongoData, which IsInsertLastSubQuery reads.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Threading;
using Oracle.DataAccess.Client;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        public partial class RowInfo
        {
            public List<RowInfo> SubRowInfos { get; set; }

            public object GroupValue { get; set; }

            public object GroupValue2 { get; set; }

            public List<ColumnDataObj> ColumnDatas { get; set; }

            /// <summary>
            /// Defaults to ObjectId.Empty, so a row never given an id holds the empty ObjectId
            /// rather than null.
            /// </summary>
            public BsonValue MongoId { get; set; } = ObjectId.Empty;

            public bool HasColumnConverter { get; set; }

            public bool HasUpdateField { get; set; }

            public bool HasInsertField { get; set; }

            public bool IsError { get; set; }

            public string ErrorMsg { get; set; }

            public dynamic SQLServerRowData { get; set; }

            public dynamic LastSubQueryMongoData { get; set; }

            /// <summary>
            /// Check if need update column is_delted = 0 in a row
            /// 
            /// Rule: 
            ///     isDelete = 0 if row not in sub query.
            ///     
            /// note: LastSubQueryMongoData is dynamic type cause exception, 
            ///         we convert to Dictionary<string, object> to work correctly 
            /// </summary>
            public bool IsNeedUpdateDelted { get; set; }

            /// <summary>
            /// Returns false only when the last sub-query data is a dictionary whose "__saveStatus"
            /// entry is SaveStatusEnum.Update. A null value, a non-dictionary value, a missing key
            /// or any other status all count as an insert.
            /// </summary>
            public bool IsInsertLastSubQuery()
            {
                if (LastSubQueryMongoData == null)
                {
                    return true;
                }

                // The "as" cast yields null instead of throwing when the dynamic value is not a
                // string-keyed dictionary.
                IDictionary<string, object> bsonDocument = LastSubQueryMongoData as IDictionary<string, object>;

                // Short-circuit order matters: ContainsKey runs before the indexer, so a missing
                // key returns true rather than throwing KeyNotFoundException.
                if (bsonDocument != null && bsonDocument.ContainsKey("__saveStatus") && (SaveStatusEnum)bsonDocument["__saveStatus"] == SaveStatusEnum.Update)
                {
                    return false;
                }

                return true;
            }

        }
        /// <summary>
        /// Gives null column data and a null value cache to the converter, because no Mongo values
        /// exist for the row yet. Columns without a converter, or with a Mongo-value converter,
        /// keep the raw SQLDataValue here.
        /// </summary>
        private object GetMongoDataValueBefore(MappingColumnInfo columnInfo, RowInfo rowInfo)
        {
            if (columnInfo.EnableConverter && !columnInfo.ConverterFunction.UseMongoValue)
            {
                //column.IsCustomColumn: if is column on top. Hide behind Converter in top.
                if (columnInfo.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery && !columnInfo.IsCustomColumn)
                {
                    QueryViewModel subQuery = Global.LayoutViewModel.FindQueryById(columnInfo.ConverterFunction.SubQueryId);

                    if (subQuery == null)
                    {
                        throw new Exception("Not found sub/data query for converter column " + columnInfo.SelectedFieldItemText);
                    }

                    // Set before the sub-query runs, so the field holds the current row for the
                    // whole of that run.
                    _parentSQLData = rowInfo;

                    QueryService.Instance.RunSubQuery(subQuery, 
                                                    this,
                                                    columnInfo,
                                                    _runSessionId, 
                                                    selectColumnNames
                                                    );
                    
                    // RunSubQuery reports its result only through columnInfo.SubQueryMongoData.
                    // Null is treated as failure: it is logged and null is returned instead of
                    // throwing.
                    if (columnInfo.SubQueryMongoData == null)
                    {
                        _query.AddLog(LogItem.Error("Run sub query " + subQuery.Query.Name + " fail"));
                        return null;
                    }

                    // Kept on the row so IsInsertLastSubQuery can later decide between insert and
                    // update from this result.
                    rowInfo.LastSubQueryMongoData = columnInfo.SubQueryMongoData;

                    return CSharpScriptEngine.ExcuteQueryConverter(_mongoDbCollection, _query, columnInfo, null, null, rowInfo.SQLServerRowData, columnInfo.SubQueryMongoData);
                }

                return CSharpScriptEngine.ExcuteQueryConverter(_mongoDbCollection, _query, columnInfo, null, null, rowInfo.SQLServerRowData);
            }

            return columnInfo.SQLDataValue;
        }

        /// <summary>
        /// Skips rows already marked as errors and queries of type Data. A null result from the
        /// after phase leaves the column's MongoDataValue from the before phase in place.
        /// </summary>
        private void ExecuteRowAfter(RowInfo rowInfo)
        {
            if (rowInfo.IsError)
            {
                return;
            }

            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                foreach (var columnInfo in rowInfo.ColumnDatas)
                {
                    // Find returns only the first checked mapping with a matching text, so any
                    // later duplicates are ignored.
                    MappingColumnInfo columnMapping = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == columnInfo.SelectedFieldItemText);

                    if (columnMapping != null)
                    {
                        var value = GetMongoDataValueAfter(columnMapping, columnInfo, rowInfo);

                        if (value != null)
                        {
                            columnInfo.MongoDataValue = value;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Mirrors GetMongoDataValueBefore, but only for converters that use Mongo values. It also
        /// passes the column and a snapshot of the row's current values.
        /// </summary>
        private object GetMongoDataValueAfter(MappingColumnInfo columnInfo, ColumnDataObj columnData, RowInfo rowInfo)
        {
            if (columnInfo.EnableConverter && columnInfo.ConverterFunction.UseMongoValue)
            {
                Dictionary<string, object> cacheColumnData = new Dictionary<string, object>();

                foreach (var item in rowInfo.ColumnDatas)
                {
                    if (item.IsChecked)
                    {
                        // Falls back to OldMongoDataValue when the new value is null or the column
                        // is custom. For example, a checked column with MongoDataValue null and
                        // OldMongoDataValue 5 is cached as 5. Add throws if two checked columns
                        // share a SelectedFieldItemText.
                        cacheColumnData.Add(item.SelectedFieldItemText, item.MongoDataValue == null || item.IsCustomColumn ? item.OldMongoDataValue : item.MongoDataValue);
                    }
                }


                //column.IsCustomColumn: if is column on top. Hide behind Converter in top.
                if (columnInfo.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery && !columnInfo.IsCustomColumn)
                {
                    QueryViewModel subQuery = Global.LayoutViewModel.FindQueryById(columnInfo.ConverterFunction.SubQueryId);

                    if (subQuery == null)
                    {
                        throw new Exception("Not found sub/data query for converter column " + columnInfo.SelectedFieldItemText);
                    }

                    _parentSQLData = rowInfo;

                    QueryService.Instance.RunSubQuery(subQuery, this,
                                                            columnInfo,
                                                            _runSessionId,
                                                            selectColumnNames
                                                            );

                    if (columnInfo.SubQueryMongoData == null)
                    {
                        _query.AddLog(LogItem.Error("Run sub query " + subQuery.Query.Name + " fail"));
                        return null;
                    }

                    rowInfo.LastSubQueryMongoData = columnInfo.SubQueryMongoData;

                    return CSharpScriptEngine.ExcuteQueryConverter(_mongoDbCollection, _query, columnInfo, columnData, cacheColumnData, rowInfo.SQLServerRowData, columnInfo.SubQueryMongoData);
                }

                return CSharpScriptEngine.ExcuteQueryConverter(_mongoDbCollection, _query, columnInfo, columnData, cacheColumnData, rowInfo.SQLServerRowData);
            }

            // Null tells ExecuteRowAfter to keep the column's existing value.
            return null;
        }

    }
}
