/*
 * Compiles user-written C# converter and check functions into in-memory assemblies at runtime,
 * caches one instance per generated class name, and invokes them by reflection on SQL Server row
 * data and MongoDB values. The public entry points only build an argument array matching the
 * function's expected signature, then hand off to one of two private workers that derive a cache
 * key, compile on first use, and invoke. Initialize must run before the first compile, because
 * both workers use the provider and parameters it creates. Cache access, compilation and
 * invocation all happen under one static lock.
 */
using MongoDB.Bson;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.ViewModels;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SQLServer2MongoDb.Util
{
    /// <summary>
    /// Every member is static, so the cache and the compiler settings are shared by the whole
    /// process.
    /// </summary>
    public class CSharpScriptEngine
    {
        /// <summary>
        /// Holds the referenced assemblies and the library and in-memory options set in Initialize,
        /// and is shared by every compile.
        /// </summary>
        private static CompilerParameters _compilerParameters = null;
        /// <summary>
        /// Created by Initialize; the workers use it without a null check, so Initialize must run
        /// first.
        /// </summary>
        private static Microsoft.CSharp.CSharpCodeProvider _codeProvider = null;

        /// <summary>
        /// Maps a generated class name to a tuple of the entry method, the instance it runs on, and
        /// that instance's Set__Mongo__Db method. Per-column keys start with "a" plus the query Id,
        /// and query-level update checks start with "gu" plus the Id; ClearQueryConverter matches
        /// on these prefixes.
        /// </summary>
        private static Dictionary<string, Tuple<MethodInfo, object, MethodInfo>> _queryMethodInfoDict = new Dictionary<string, Tuple<MethodInfo, object, MethodInfo>>();

        /// <summary>
        /// Guards the cache and also the pair of calls that sets the collection and then invokes. A
        /// cached instance keeps Collection and MongoDb in fields, so another caller could
        /// otherwise overwrite them between the two calls.
        /// </summary>
        private static object _lockCS = new object();

        /// <summary>
        /// Prepended to every generated source so scripts can use these namespaces without writing
        /// using directives; each namespace must be covered by an assembly referenced in
        /// Initialize.
        /// </summary>
        private const string _converterFunctionHeader = @"
                using System;
                using System.Text;
                using System.Linq;
                using System.Threading;
                using System.Threading.Tasks;
                using MongoDB.Bson;
                using MongoDB.Driver;
                using System.Collections.Generic;
                using System.Collections.ObjectModel;
                using Newtonsoft.Json;
                using System.Xml;
                using System.Dynamic;
                using System.Drawing;
        ";

        /// <summary>
        /// Builds the argument list for a column converter in the order the script's Convert must
        /// declare. A custom column gets no SQL value: either (rowData) or, with UseMongoValue and
        /// existing column data, (oldMongoValue, mongoData, rowData). Other columns lead with
        /// SQLDataValue, and a SubQuery converter appends subQueryData last, e.g. (sqlValue,
        /// rowData, subQuery).
        /// </summary>
        public static object ExcuteQueryConverter(MongoDbCollection<BsonDocument> mongoDbCollection, QueryViewModel query, MappingColumnInfo columnInfo,
            ColumnDataObj columnData, Dictionary<string, object> mongoData, object sqlServerRowData, object subQueryData)
        {
            object[] par = null;
            if (columnInfo.IsCustomColumn)
            {
                // The longer shape with the Mongo values is chosen only when the setting is on and
                // columnData is not null; otherwise the shorter shape is passed.
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                {
                    par = new object[] { columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                }
                else
                {
                    par = new object[] { sqlServerRowData };
                }
            }
            else if (columnInfo.ConverterFunction.Type != ConvertFieldValueTypeEnum.SubQuery)
            {
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                {
                    par = new object[] { columnInfo.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData, };
                }
                else
                {
                    par = new object[] { columnInfo.SQLDataValue, sqlServerRowData };
                }
            }
            else
            {
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                {
                    par = new object[] { columnInfo.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData, subQueryData };
                }
                else
                {
                    par = new object[] { columnInfo.SQLDataValue, sqlServerRowData, subQueryData };
                }
            }

            return ExcuteQueryConverter(mongoDbCollection, query, columnInfo, par);
        }

        /// <summary>
        /// Builds the same argument shapes as the overload above, for callers that have no
        /// sub-query result. A SubQuery converter cannot be called without one, so that case throws
        /// instead of invoking.
        /// </summary>
        public static object ExcuteQueryConverter(MongoDbCollection<BsonDocument> mongoDbCollection, QueryViewModel query, MappingColumnInfo columnInfo,
            ColumnDataObj columnData, Dictionary<string, object> mongoData, object sqlServerRowData)
        {
            object[] par = null;
            if (columnInfo.IsCustomColumn)
            {
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                {
                    par = new object[] { columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                }
                else
                {
                    par = new object[] { sqlServerRowData };
                }
            }
            else if (columnInfo.ConverterFunction.Type != ConvertFieldValueTypeEnum.SubQuery)
            {
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                {
                    par = new object[] { columnInfo.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData, };
                }
                else
                {
                    par = new object[] { columnInfo.SQLDataValue, sqlServerRowData };
                }
            }
            else
            {
                throw new Exception("ExcuteQueryConverter: not found subQueryData");
            }

            return ExcuteQueryConverter(mongoDbCollection, query, columnInfo, par);
        }

        /// <summary>
        /// Runs a column's validity check. A non-null mongoData means a document already exists, so
        /// the update check runs with (rowData, mongoFieldValue, mongoData) under prefix "u".
        /// Otherwise the insert check runs with (rowData, mongoFieldValue) under prefix "i". Both
        /// call a method named IsValid and return its result.
        /// </summary>
        public static object ExcuteInValidFun(MongoDbCollection<BsonDocument> mongoDbCollection, QueryViewModel query, MappingColumnInfo columnInfo, object mongoFieldValue,
            object sqlServerRowData, Dictionary<string, object> mongoData)
        {
            object[] par = null;
            if (mongoData != null)
            {
                par = new object[] { sqlServerRowData, mongoFieldValue, mongoData };
                return ExcuteQueryConverter(mongoDbCollection, query, columnInfo, par, columnInfo.CheckUpdateFunction.Header, columnInfo.CheckUpdateFunction.Content, "u", "IsValid");
            }
            else
            {
                par = new object[] { sqlServerRowData, mongoFieldValue };
                return ExcuteQueryConverter(mongoDbCollection, query, columnInfo, par, columnInfo.CheckInsertFunction.Header, columnInfo.CheckInsertFunction.Content, "i", "IsValid");
            }
        }

        /// <summary>
        /// Runs the query-level HasUpdate check with (rowData, mongoData). The null column makes
        /// the worker key the function by query only, so each query has one such function.
        /// </summary>
        public static object ExcuteInValidFun(MongoDbCollection<BsonDocument> mongoDbCollection, QueryViewModel query, SimpleConvertInfo simpleConvert,
            object sqlServerRowData, Dictionary<string, object> mongoData)
        {
            object[] par = new object[] { sqlServerRowData, mongoData };
            return ExcuteQueryConverter(mongoDbCollection, query, null, par, simpleConvert.Header, simpleConvert.Content, "gu", "HasUpdate");
        }

        /// <summary>
        /// Worker for column converters. It derives the class name from the query and field,
        /// compiles the column's ConverterFunction on first use, and invokes its Convert with par.
        /// </summary>
        private static object ExcuteQueryConverter(MongoDbCollection<BsonDocument> mongoDbCollection, QueryViewModel query, MappingColumnInfo columnInfo, object[] par)
        {
            // The leading "a" makes the class name start with a letter, and the replacements
            // remove characters that cannot appear in an identifier. Example: an Id rendering as
            // "x-y" and field text " Order Date " give "ax_y_orderdate".
            var funNameKey = "a" + query.Query.Id.ToString().Replace("-", "_") + "_" + columnInfo.SelectedFieldItemText.Trim().ToLower()
                .Replace(" ", "").Replace("-", "_").Replace(".", "").Replace("\"", "").Replace("'", "");

            lock (_lockCS)
            {
                if (_queryMethodInfoDict.ContainsKey(funNameKey) == true)
                {
                    var data = _queryMethodInfoDict[funNameKey];
                    // When no collection is passed, the instance keeps whatever Collection and
                    // MongoDb were set on an earlier call.
                    if (mongoDbCollection != null)
                    {
                        data.Item3.Invoke(data.Item2, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db });
                    }

                    return data.Item1.Invoke(data.Item2, par);
                }
                else
                {
                    StringBuilder code = new StringBuilder(_converterFunctionHeader);
                    code.Append("namespace FunctionConverter{\n");
                    code.Append("public class " + funNameKey + "{\n");
                    code.Append("private IMongoCollection<BsonDocument> Collection = null;");
                    code.Append("private IMongoDatabase MongoDb = null;");
                    code.Append("public void Set__Mongo__Db(IMongoCollection<BsonDocument> _collection, IMongoDatabase _db){");
                    code.Append("Collection = _collection;MongoDb = _db;");
                    code.Append("}");

                    // The compiled assembly references only the libraries listed in Initialize, so
                    // the program's own parameter types in the header are rewritten as dynamic.
                    // The replacements match exact text, so a header spaced differently keeps the
                    // original type name.
                    code.Append(columnInfo.ConverterFunction.Header
                        .Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                        .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                        .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                        .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                        .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                        .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                        .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)")
                        );
                    code.Append("\n{\n");
                    code.Append(columnInfo.ConverterFunction.Content + "\n");
                    code.Append("}\n");
                    code.Append("}\n");
                    code.Append("}\n");

                    var source = code.ToString();
                    // Compiles the single source text into a library using the shared parameters;
                    // this line is why Initialize is required.
                    var compiler = _codeProvider.CompileAssemblyFromSource(_compilerParameters, new string[] { source });

                    // Collects every compiler error into one message; warnings alone do not fail.
                    // Nothing is cached when compilation fails, so the next call compiles again.
                    if (compiler.Errors.HasErrors)
                    {
                        string errorMsg = string.Format("ExcuteQueryConverter field {0} ERROR: ", columnInfo.SelectedFieldItemText);

                        for (int i = 0; i < compiler.Errors.Count; i++)
                        {
                            errorMsg = errorMsg + compiler.Errors[i].ErrorText + "\n";
                        }

                        throw new Exception(errorMsg);
                    }
                    // The full name must match the namespace and class written into the source
                    // above.
                    var obj = compiler.CompiledAssembly.CreateInstance("FunctionConverter." + funNameKey);

                    var type = obj.GetType();
                    // GetMethod finds only public methods, so the script header must declare a
                    // public Convert.
                    var method = type.GetMethod("Convert");
                    var setMongoDbMethod = type.GetMethod("Set__Mongo__Db");

                    // The instance is cached before the first invocation, so an exception thrown
                    // by the script still leaves the compiled function cached.
                    _queryMethodInfoDict.Add(funNameKey, new Tuple<MethodInfo, object, MethodInfo>(method, obj, setMongoDbMethod));
                    if (mongoDbCollection != null)
                    {
                        setMongoDbMethod.Invoke(obj, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db });
                    }

                    return method.Invoke(obj, par);
                }
            }
        }

        /// <summary>
        /// Worker for check functions. It works like the converter worker, but the caller supplies
        /// the header, the body and the entry method name, and prefix keeps different functions for
        /// the same field apart.
        /// </summary>
        private static object ExcuteQueryConverter(MongoDbCollection<BsonDocument> mongoDbCollection, QueryViewModel query, MappingColumnInfo columnInfo, object[] par,
            string header, string content, string prefix, string functionName)
        {
            // With a column, the name is "a", the Id, "_", the prefix and the cleaned field text,
            // so ClearQueryConverter's "a" match also removes these entries. Without a column, the
            // name is just the prefix, the Id and "_", e.g. "guX_Y_" for Id "X-Y".
            string funNameKey = columnInfo == null ? prefix + query.Query.Id.ToString().Replace("-", "_") + "_" :
                "a" + query.Query.Id.ToString().Replace("-", "_") + "_" + prefix + columnInfo.SelectedFieldItemText.Trim().ToLower()
                .Replace(" ", "").Replace("-", "_").Replace(".", "").Replace("\"", "").Replace("'", "");

            lock (_lockCS)
            {
                if (_queryMethodInfoDict.ContainsKey(funNameKey) == true)
                {
                    var data = _queryMethodInfoDict[funNameKey];
                    if (mongoDbCollection != null)
                    {
                        data.Item3.Invoke(data.Item2, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db });
                    }

                    return data.Item1.Invoke(data.Item2, par);
                }
                else
                {
                    StringBuilder code = new StringBuilder(_converterFunctionHeader);
                    code.Append("namespace FunctionConverter{\n");
                    code.Append("public class " + funNameKey + "{\n");
                    code.Append("private IMongoCollection<BsonDocument> Collection = null;");
                    code.Append("private IMongoDatabase MongoDb = null;");
                    code.Append("public void Set__Mongo__Db(IMongoCollection<BsonDocument> _collection, IMongoDatabase _db){");
                    code.Append("Collection = _collection;MongoDb = _db;");
                    code.Append("}");

                    // Only the leading sqlData parameter is rewritten as dynamic; any other
                    // program type in the header stays as written.
                    code.Append(header.Replace("(SQLServerRowData sqlData", "(dynamic sqlData"));

                    code.Append("\n{\n");
                    code.Append(content + "\n");
                    code.Append("}\n");
                    code.Append("}\n");
                    code.Append("}\n");

                    var source = code.ToString();
                    var compiler = _codeProvider.CompileAssemblyFromSource(_compilerParameters, new string[] { source });

                    if (compiler.Errors.HasErrors)
                    {
                        // The message names the field when there is one and the header text
                        // otherwise, so the failing function can be identified.
                        if (columnInfo != null)
                        {
                            string errorMsg = string.Format("ExcuteQueryConverter field {0} ERROR: ", columnInfo.SelectedFieldItemText);
                            for (int i = 0; i < compiler.Errors.Count; i++)
                            {
                                errorMsg = errorMsg + compiler.Errors[i].ErrorText + "\n";
                            }
                            throw new Exception(errorMsg);
                        }
                        else
                        {
                            string errorMsg = string.Format("ExcuteQueryConverter {0} ERROR: ", header);
                            for (int i = 0; i < compiler.Errors.Count; i++)
                            {
                                errorMsg = errorMsg + compiler.Errors[i].ErrorText + "\n";
                            }
                            throw new Exception(errorMsg);
                        }
                    }
                    var obj = compiler.CompiledAssembly.CreateInstance("FunctionConverter." + funNameKey);

                    var type = obj.GetType();
                    // Looked up by the caller's name, IsValid or HasUpdate here, which must be
                    // public in the compiled class.
                    var method = type.GetMethod(functionName);
                    var setMongoDbMethod = type.GetMethod("Set__Mongo__Db");

                    _queryMethodInfoDict.Add(funNameKey, new Tuple<MethodInfo, object, MethodInfo>(method, obj, setMongoDbMethod));
                    if (mongoDbCollection != null)
                    {
                        setMongoDbMethod.Invoke(obj, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db });
                    }

                    return method.Invoke(obj, par);
                }
            }
        }

        /// <summary>
        /// Drops one query's cached functions so that changed scripts are compiled again on next
        /// use. The "a" prefix covers its converters and per-column checks, and the "gu" prefix
        /// covers its HasUpdate function.
        /// </summary>
        public static void ClearQueryConverter(QueryViewModel query)
        {
            string funNameKey = "a" + query.Query.Id.ToString().Replace("-", "_") + "_";

            lock (_lockCS)
            {
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                List<string> removeKeys = new List<string>();
                foreach (var item in _queryMethodInfoDict)
                {
                    if (item.Key.StartsWith(funNameKey))
                    {
                        removeKeys.Add(item.Key);
                    }
                }

                foreach (var key in removeKeys)
                {
                    _queryMethodInfoDict.Remove(key);
                }
            }


            funNameKey = "gu" + query.Query.Id.ToString().Replace("-", "_") + "_";

            lock (_lockCS)
            {
                List<string> removeKeys = new List<string>();
                foreach (var item in _queryMethodInfoDict)
                {
                    if (item.Key.StartsWith(funNameKey))
                    {
                        removeKeys.Add(item.Key);
                    }
                }

                foreach (var key in removeKeys)
                {
                    _queryMethodInfoDict.Remove(key);
                }
            }
        }

        /// <summary>
        /// Must run before any converter or check is compiled. Calling it again replaces the
        /// provider and parameters used by later compiles but leaves cached functions in place.
        /// </summary>
        public static void Initialize()
        {
            // Asks the C# provider for the v4.0 compiler.
            _codeProvider = new Microsoft.CSharp.CSharpCodeProvider(new Dictionary<string, string>() {
                { "CompilerVersion", "v4.0" }
              });
            _compilerParameters = new CompilerParameters();
            // The generated code can use only assemblies on this list; the header's using
            // directives and any type a script names must come from here.
            _compilerParameters.ReferencedAssemblies.Add("system.dll");
            _compilerParameters.ReferencedAssemblies.Add("Microsoft.CSharp.dll");
            _compilerParameters.ReferencedAssemblies.Add("System.Core.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.drawing.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.linq.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.threading.dll");
            _compilerParameters.ReferencedAssemblies.Add("MongoDB.Bson.dll");
            _compilerParameters.ReferencedAssemblies.Add("MongoDB.Driver.dll");
            _compilerParameters.ReferencedAssemblies.Add("MongoDB.Driver.Core.dll");
            _compilerParameters.ReferencedAssemblies.Add("Newtonsoft.Json.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.xml.dll");

            // A library target with GenerateInMemory means the result is loaded into this process
            // and read back through CompiledAssembly rather than from a named output file.
            _compilerParameters.CompilerOptions = "/t:library";
            _compilerParameters.GenerateInMemory = true;
        }
    }
}
