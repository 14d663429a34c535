/*
 * Connects to Oracle through ODP.NET to test connection details, list a schema's tables and views,
 * and run queries into DataTables, dictionaries or mapped objects. Two input models are used:
 * SQLConnectionModelUI carries per-job details, and SettingModel carries global settings plus a
 * list of named servers. Each model has its own GetConnectionString overload, which builds a TCP
 * descriptor string so no tnsnames entry is needed. Most query helpers open their own connection
 * and close it in finally, while GetDataTable(OracleConnection, ...) runs on a connection the
 * caller already opened. The schema test also reads the database time zone and matches it to a
 * system TimeZoneInfo, using a second connection for that lookup.
 */
using Oracle.DataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using SQLServer2MongoDb.Models;

namespace SQLServer2MongoDb.Database
{
    public class OracleServerHelper
    {
        /// <summary>
        /// Runs the schema check on a pool thread so a caller can await it while showing progress;
        /// failures inside the connection and queries come back in ErrorMsg rather than as a
        /// faulted task.
        /// </summary>
        public static Task<TestConnectDbResult> TestConnection(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            return Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1000); //wait for show loading
                return TestConnectionProc(sqlServerConnectionInfo);
            });
        }

        private static TestConnectDbResult TestConnectionProc(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            if (string.IsNullOrWhiteSpace(sqlServerConnectionInfo.ServerName))
            {
                return new TestConnectDbResult()
                {
                    ErrorMsg = "Server name is empty"
                };
            }
            // Declared outside try so finally can close it whether Open, a query or the result
            // building fails; it stays null if building the connection string throws.
            OracleConnection conn = null;
            try
            {
                string connString = GetConnectionString(sqlServerConnectionInfo);
                conn = new OracleConnection(connString);
                conn.Open();
                var dataList = new List<SQLTableAndViewModel>();

                // Looked up before the catalog queries. It goes through
                // GetDataTable(SQLConnectionModelUI, ...), which opens a separate connection of
                // its own; errors there are swallowed and replaced by the local machine offset.
                var timeZone = GetOracleServerTimeZone(sqlServerConnectionInfo);
                // Oracle stores unquoted owner names in upper case, so the database name is
                // upper-cased to match OWNER. The key has no colon because BindByName matches it
                // to the ':owner' placeholder by plain name. A null DatabaseName throws here and
                // the message ends up in ErrorMsg.
                var ownerParameter = new Dictionary<string, object>()
                {
                    { "owner", sqlServerConnectionInfo.DatabaseName.ToUpper() }
                };
                // The exclusions drop the listed system and replication tables by exact name or by
                // prefix. In LIKE, '_' is a single-character wildcard, so a pattern such as
                // 'AQ$_%' matches any name that starts with 'AQ$' and has at least one more
                // character.
                DataTable tableList = GetDataTable(conn, @"SELECT TABLE_NAME FROM dba_tables WHERE OWNER = :owner
                        AND TABLE_NAME NOT LIKE 'LOGMNRC_%' 
                        AND TABLE_NAME NOT LIKE 'LOGMNR_%'
                        AND TABLE_NAME NOT LIKE 'LOGSTDBY$%' 
                        AND TABLE_NAME NOT LIKE 'ROLLING%'
                        AND TABLE_NAME NOT LIKE 'MVIEW$_%' 
                        AND TABLE_NAME NOT LIKE 'AQ$_%'
                        AND TABLE_NAME <> 'SCHEDULER_PROGRAM_ARGS_TBL'
                        AND TABLE_NAME <> 'SCHEDULER_JOB_ARGS_TBL'
                        AND TABLE_NAME <> 'HELP'
                        AND TABLE_NAME <> 'SQLPLUS_PRODUCT_PROFILE'
                        AND TABLE_NAME <> 'OL$'
                        AND TABLE_NAME <> 'OL$HINTS'
                        AND TABLE_NAME <> 'OL$NODES'
                        AND TABLE_NAME <> 'REDO_DB'
                        AND TABLE_NAME <> 'REDO_LOG'", ownerParameter);
                // Same owner binding as the table query; views are excluded only by exact name.
                DataTable viewList = GetDataTable(conn, @"SELECT VIEW_NAME FROM dba_views WHERE OWNER = :owner
                        AND VIEW_NAME <> 'MVIEW_FILTER'
                        AND VIEW_NAME <> 'MVIEW_LOG'
                        AND VIEW_NAME <> 'MVIEW_FILTERINSTANCE'
                        AND VIEW_NAME <> 'MVIEW_RECOMMENDATIONS'
                        AND VIEW_NAME <> 'MVIEW_EVALUATIONS'
                        AND VIEW_NAME <> 'MVIEW_EXCEPTIONS'
                        AND VIEW_NAME <> 'SCHEDULER_PROGRAM_ARGS'
                        AND VIEW_NAME <> 'SCHEDULER_JOB_ARGS'
                        AND VIEW_NAME <> 'PRODUCT_PRIVS'", ownerParameter);

                // An empty schema is reported as a failure: the exception goes to the catch below,
                // its message becomes ErrorMsg, and the caller gets no tree.
                if (tableList.Rows.Count == 0 && viewList.Rows.Count == 0)
                {
                    throw new Exception("Not found any table and view in database " + sqlServerConnectionInfo.DatabaseName);
                }
                // On success the result holds two roots, 'Table' then 'View', each with one child
                // per non-empty name in query order.
                var rootTable = SQLTableAndViewModel.MakeRoot("Table");
                foreach (DataRow table in tableList.Rows)
                {
                    if (table["TABLE_NAME"] != DBNull.Value)
                    {
                        // Oracle entries carry an empty schema, unlike the SQL Server helper,
                        // which fills TABLE_SCHEMA; the owner is implied by DatabaseName.
                        var tableSchema = "";
                        var tableName = table["TABLE_NAME"].ToString();
                        if (!string.IsNullOrEmpty(tableName))
                        {
                            rootTable.Children.Add(SQLTableAndViewModel.MakeTable(tableSchema, tableName));
                        }
                    }
                }
                dataList.Add(rootTable);

                var rootView = SQLTableAndViewModel.MakeRoot("View");
                foreach (DataRow view in viewList.Rows)
                {
                    if (view["VIEW_NAME"] != DBNull.Value)
                    {
                        var viewSchema = "";
                        var viewName = view["VIEW_NAME"].ToString();
                        if (!string.IsNullOrEmpty(viewName))
                        {
                            rootView.Children.Add(SQLTableAndViewModel.MakeView(viewSchema, viewName));
                        }
                    }
                }
                dataList.Add(rootView);

                return new TestConnectDbResult()
                {
                    TableAndViewList = dataList,
                    SQLServerTimeZone = timeZone
                };
            }
            catch (Exception ex)
            {
                // The text is the message, then the inner message appended with no separator, then
                // a newline and the stack trace. For example, 'Timeout' with no inner exception
                // gives 'Timeout\n' followed by the trace.
                return new TestConnectDbResult()
                {
                    ErrorMsg = ex.Message + (ex.InnerException is null ? "" : ex.InnerException.Message) + "\n" + ex.StackTrace
                };
            }
            finally
            {
                // Runs on every path once conn was assigned, including after the successful return
                // from the try.
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Checks only that the global Oracle settings can open a connection. The task result is
        /// null on success and the error text otherwise.
        /// </summary>
        public static Task<string> TestConnection(SettingModel setting)
        {
            return Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1000); //wait for show loading
                return TestConnectionProc(setting);
            });
        }

        private static string TestConnectionProc(SettingModel setting)
        {
            if (string.IsNullOrWhiteSpace(setting.OracleServerAddress))
            {
                return "Server name is empty";
            }
            OracleConnection conn = null;
            try
            {
                // Passing null selects the top-level Oracle fields of SettingModel rather than an
                // entry of the named server list.
                string connString = GetConnectionString(setting, null);
                conn = new OracleConnection(connString);
                conn.Open();
                // Success is signalled by null, so a caller must treat any non-null string as the
                // error; finally still closes the connection.
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message + (ex.InnerException is null ? "" : ex.InnerException.Message) + "\n" + ex.StackTrace;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs a statement against the server chosen by connectionName and turns each row into a
        /// dictionary from column name to value. Values stay as provider objects, so SQL NULL
        /// arrives as DBNull.Value, not null.
        /// </summary>
        public static List<Dictionary<string, object>> GetDataTableString(SettingModel setting, string query, string connectionName)
        {
            DataTable tableList = new DataTable();
            // Resolved before the using block, so an unknown name throws before any connection is
            // opened.
            var connString = GetConnectionString(setting, connectionName);
            using (OracleConnection conn = new OracleConnection(connString))
            {
                conn.Open();
                // /api/exec only reads: whatever the statement changes is rolled back
                using (var tran = conn.BeginTransaction())
                using (var cmd = new OracleCommand(query, conn))
                {
                    OracleDataAdapter adap = new OracleDataAdapter(cmd);
                    // ODP.NET runs a command in the connection's open local transaction, so Fill's
                    // work belongs to tran. The rollback after it undoes any changes, while the
                    // rows already read into tableList are kept.
                    adap.Fill(tableList);
                    tran.Rollback();
                    var list = new List<Dictionary<string, object>>();
                    // Columns are walked in DataTable order, so each dictionary's keys follow the
                    // query's column order. DataTable column names are unique, so dict.Add cannot
                    // hit a duplicate key.
                    foreach (DataRow item in tableList.Rows)
                    {
                        var dict = new Dictionary<string, object>();
                        foreach (DataColumn col in tableList.Columns)
                        {
                            dict.Add(col.ColumnName, item[col]);
                        }
                        list.Add(dict);
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Runs a query on a connection the caller opened and still owns; it is not closed here,
        /// which lets TestConnectionProc run both catalog queries over one connection. A null or
        /// empty dictionary binds no parameters.
        /// </summary>
        public static DataTable GetDataTable(OracleConnection conn, string query, Dictionary<string, object> data = null)
        {
            try
            {
                using (var cmd = new OracleCommand(query, conn))
                {
                    // In seconds, which is two hours, for long catalog or data reads.
                    cmd.CommandTimeout = 7200;
                    // ODP.NET binds parameters by position unless BindByName is set. With it set,
                    // each dictionary key is matched to the ':name' placeholder of the same name,
                    // so key order does not matter and keys are given without the colon, as with
                    // 'owner' above.
                    cmd.BindByName = true;
                    using (OracleDataAdapter adap = new OracleDataAdapter(cmd))
                    {
                        if (data != null && data.Count > 0)
                        {
                            foreach (var item in data)
                            {
                                // Parameters are added after the adapter wraps cmd; this works
                                // because the adapter keeps the same command object and only reads
                                // its parameters when Fill runs.
                                cmd.Parameters.Add(item.Key, item.Value);
                            }
                        }
                        var dataTable = new DataTable();
                        adap.Fill(dataTable);
                        return dataTable;
                    }
                }
                
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same as the overload above, but opens its own connection from the UI model and closes it
        /// in finally, so each call costs a full connect; the DBTIMEZONE lookup uses this one.
        /// </summary>
        public static DataTable GetDataTable(SQLConnectionModelUI sqlServerConnectionInfo, string query, Dictionary<string, object> data = null)
        {
            OracleConnection conn = null;
            try
            {
                string connString = GetConnectionString(sqlServerConnectionInfo);
                conn = new OracleConnection(connString);
                conn.Open();
                using (var cmd = new OracleCommand(query, conn))
                {
                    cmd.CommandTimeout = 7200;
                    cmd.BindByName = true;
                    using (OracleDataAdapter adap = new OracleDataAdapter(cmd))
                    {
                        if (data != null && data.Count > 0)
                        {
                            foreach (var item in data)
                            {
                                cmd.Parameters.Add(item.Key, item.Value);
                            }
                        }
                        var dataTable = new DataTable();
                        adap.Fill(dataTable);
                        return dataTable;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Streams rows through an OracleDataReader and maps each one with format, so large results
        /// are not buffered into a DataTable. A positive limit caps the row count, and zero or a
        /// negative value reads everything. Parameter keys are given with a one-character prefix
        /// and are rewritten to Oracle form before binding.
        /// </summary>
        public static List<T> GetData<T>(SQLConnectionModelUI sqlServerConnectionInfo, string query, Func<OracleDataReader, T> format, int limit, Dictionary<string, object> data = null)
        {
            OracleConnection conn = null;
            try
            {
                string connString = GetConnectionString(sqlServerConnectionInfo);
                conn = new OracleConnection(connString);
                conn.Open();

                // For example, with key '@id' and query 'WHERE ID = @id', the query becomes 'WHERE
                // ID = :id' and the parameter is bound as 'id' with the same value. The first
                // character of each key is dropped, whatever it is.
                if (data != null && data.Count > 0)
                {
                    var parameters = new Dictionary<string, object>();
                    foreach (var item in data)
                    {
                        var oracleKey = ":" + item.Key.Substring(1);
                        query = query.Replace(item.Key, oracleKey);
                        parameters.Add(item.Key.Substring(1), item.Value);
                    }
                    // The rebuilt dictionary replaces data, so the binding loop below sees the
                    // colon-less names.
                    data = parameters;
                }

                var list = new List<T>();
                using (var cmd = new OracleCommand(query, conn))
                {
                    cmd.CommandTimeout = 7200;
                    cmd.BindByName = true;
                    if (data != null && data.Count > 0)
                    {
                        foreach (var item in data)
                        {
                            // With BindByName set, these names match the ':name' placeholders
                            // written into the query above.
                            cmd.Parameters.Add(new OracleParameter(item.Key, item.Value));
                        }
                    }
                    using (var dr = cmd.ExecuteReader())
                    {
                        int count = 0;
                        bool hasLimit = limit > 0;
                        while (dr.Read())
                        {
                            if (hasLimit)
                            {
                                // The test runs before the increment, so the break comes once
                                // count has reached limit. With limit 2, rows 1 and 2 are added
                                // and the third read ends the loop, giving limit rows.
                                if (count++ >= limit)
                                {
                                    break;
                                }
                            }
                            // format is called while the reader sits on the current row, so it
                            // must copy out whatever it needs before the next Read.
                            list.Add(format.Invoke(dr));
                        }
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds a descriptor from ServerName in 'host:port' form plus ServiceName. The split is
        /// at the last colon, so 'db1:1600' gives host 'db1' and port '1600'. With no colon, or a
        /// colon as the first character, the whole text becomes the host and the port is left
        /// empty.
        /// </summary>
        private static string GetConnectionString(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            int splitPosition = sqlServerConnectionInfo.ServerName.LastIndexOf(':');
            string host = "";
            string post = "";
            if (splitPosition > 0)
            {
                host = sqlServerConnectionInfo.ServerName.Substring(0, splitPosition);
                post = sqlServerConnectionInfo.ServerName.Substring(splitPosition + 1);
            }
            else
            {
                host = sqlServerConnectionInfo.ServerName;
            }
            return $@"Data Source=(DESCRIPTION =(ADDRESS = (PROTOCOL = TCP)(HOST = {host})(PORT = {post}))(CONNECT_DATA =(SERVER = DEDICATED)(SERVICE_NAME = {sqlServerConnectionInfo.ServiceName})));User Id={sqlServerConnectionInfo.UserName};Password={sqlServerConnectionInfo.PassWord};";
        }

        /// <summary>
        /// Chooses the Oracle settings to use. A null connectionName means the top-level fields, an
        /// empty string means the first entry of OracleServers, and any other text finds the first
        /// entry whose name is equal ignoring case and surrounding spaces, so ' Prod ' matches
        /// 'prod'. An unknown name throws; the host and port are then split as in the other
        /// overload.
        /// </summary>
        private static string GetConnectionString(SettingModel setting, string connectionName)
        {
            if (connectionName is null)
            {
                int splitPosition = setting.OracleServerAddress.LastIndexOf(':');
                string host = "";
                string post = "";
                if (splitPosition > 0)
                {
                    host = setting.OracleServerAddress.Substring(0, splitPosition);
                    post = setting.OracleServerAddress.Substring(splitPosition + 1);
                }
                else
                {
                    host = setting.OracleServerAddress;
                }
                return $@"Data Source=(DESCRIPTION =(ADDRESS = (PROTOCOL = TCP)(HOST = {host})(PORT = {post}))(CONNECT_DATA =(SERVER = DEDICATED)(SERVICE_NAME = {setting.OracleServiceName})));User Id={setting.OracleUserName};Password={setting.OraclePassWord};";
            }
            else
            {
                var conn = connectionName == string.Empty ? setting.OracleServers[0] : setting.OracleServers.Find(x => x.OracleServerConnectionName != null && x.OracleServerConnectionName.ToLower().Trim() == connectionName.ToLower().Trim());
                if (conn == null)
                {
                    throw new Exception("Connection name " + connectionName + " does not exist");
                }

                int splitPosition = conn.OracleServerAddress.LastIndexOf(':');
                string host = "";
                string post = "";
                if (splitPosition > 0)
                {
                    host = conn.OracleServerAddress.Substring(0, splitPosition);
                    post = conn.OracleServerAddress.Substring(splitPosition + 1);
                }
                else
                {
                    host = conn.OracleServerAddress;
                }
                return $@"Data Source=(DESCRIPTION =(ADDRESS = (PROTOCOL = TCP)(HOST = {host})(PORT = {post}))(CONNECT_DATA =(SERVER = DEDICATED)(SERVICE_NAME = {conn.OracleServiceName})));User Id={conn.OracleUserName};Password={conn.OraclePassWord};";
            }

        }

        /// <summary>
        /// Turns the server's offset text into a TimeZoneInfo by writing each system zone's base
        /// offset as '+hh:mm' or '-hh:mm' and returning the first equal one. Base offsets ignore
        /// daylight saving and several zones share an offset, so the result is the first zone in
        /// GetSystemTimeZones order with that standard offset. Text that matches none falls back to
        /// the machine's local zone.
        /// </summary>
        private static TimeZoneInfo GetOracleServerTimeZone(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            var strTimeZone = GetOracleServerTimeZoneString(sqlServerConnectionInfo);
            foreach (var item in TimeZoneInfo.GetSystemTimeZones())
            {
                // For offsets such as -03:30, Minutes is negative too, so both parts are written
                // without their sign, giving "-03:30".
                var baseTimeZone = $"{(item.BaseUtcOffset.Hours < 0 ? "-" : "+" )}{Math.Abs(item.BaseUtcOffset.Hours).ToString().PadLeft(2, '0')}:{Math.Abs(item.BaseUtcOffset.Minutes).ToString().PadLeft(2, '0')}";
                if (baseTimeZone == strTimeZone)
                {
                    return item;
                }
            }
            return TimeZoneInfo.Local;
        }

        /// <summary>
        /// Asks Oracle for DBTIMEZONE over a new connection and returns the first cell as text. Any
        /// error is swallowed and, like an empty result, falls through to the machine's own offset.
        /// </summary>
        private static string GetOracleServerTimeZoneString(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            try
            {
                var dataTable = GetDataTable(sqlServerConnectionInfo, "select DBTIMEZONE from dual");
                if (dataTable.Rows.Count > 0)
                {
                    return dataTable.Rows[0][0].ToString();
                }
            }
            catch
            {

            }
            // DateTime.Now already has Local kind, so ToLocalTime leaves it unchanged; '%K' on a
            // Local value prints the local offset, such as '+07:00', the same shape the zone
            // matching compares against.
            var now = DateTime.Now;
            now = now.ToLocalTime();
            return now.ToString("%K");
        }
    }
}
