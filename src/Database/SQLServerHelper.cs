/*
 * Connects to SQL Server through System.Data.SqlClient to test connection details, list a
 * database's tables and views, run queries into DataTables, dictionaries or mapped objects, and
 * convert read times to UTC. Connection strings come from either SQLConnectionModelUI or
 * SettingModel, and EnableAccount chooses between a SQL login and Windows integrated security.
 * Most helpers open and close their own connection per call, while GetDataTable(SqlConnection,
 * ...) works on one the caller opened. The connection test returns a TimeZoneInfo derived from
 * SYSDATETIMEOFFSET, and the conversion methods read SQLServerTimeZone from the model and throw if
 * it is unset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using SQLServer2MongoDb.Models;

namespace SQLServer2MongoDb.Database
{
    public class SQLServerHelper
    {
        /// <summary>
        /// Runs the check on a pool thread so it can be awaited; failures after the empty-name
        /// check come back in ErrorMsg.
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
            // Declared outside try so finally can close it on every path once it has been
            // assigned.
            SqlConnection conn = null;
            try
            {
                string connString = GetSqlConnectionString(sqlServerConnectionInfo);
                conn = new SqlConnection(connString);
                conn.Open();
                
                var dataList = new List<SQLTableAndViewModel>();
                // Both catalog queries share the open connection. INFORMATION_SCHEMA.TABLES lists
                // both kinds of object, and TABLE_TYPE separates base tables from views. The
                // TABLE_CATALOG filter compares against the same name that was given as Initial
                // Catalog.
                DataTable tableList = GetDataTable(conn, "SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_CATALOG = @databaseName AND TABLE_TYPE='BASE TABLE'", new Dictionary<string, object>() { { "@databaseName", sqlServerConnectionInfo.DatabaseName } });
                DataTable viewList = GetDataTable(conn, "SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_CATALOG = @databaseName AND TABLE_TYPE='VIEW'", new Dictionary<string, object>() { { "@databaseName", sqlServerConnectionInfo.DatabaseName } });

                if (tableList.Rows.Count == 0 && viewList.Rows.Count == 0)
                {
                    throw new Exception("Not found any table and view in database " + sqlServerConnectionInfo.DatabaseName);
                }
                var rootTable = SQLTableAndViewModel.MakeRoot("Table");
                foreach (DataRow table in tableList.Rows)
                {
                    // Name and schema must both be present; rows missing either are skipped rather
                    // than failing the listing. Unlike the Oracle helper, each entry keeps its
                    // schema, for example 'dbo' with 'Orders'.
                    if (table["TABLE_NAME"] != DBNull.Value && table["TABLE_SCHEMA"] != DBNull.Value)
                    {
                        var tableSchema = table["TABLE_SCHEMA"].ToString();
                        var tableName = table["TABLE_NAME"].ToString();
                        if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(tableSchema))
                        {
                            rootTable.Children.Add(SQLTableAndViewModel.MakeTable(tableSchema, tableName));
                        }
                    }
                }
                dataList.Add(rootTable);

                var rootView = SQLTableAndViewModel.MakeRoot("View");
                foreach (DataRow view in viewList.Rows)
                {
                    if (view["TABLE_NAME"] != DBNull.Value && view["TABLE_SCHEMA"] != DBNull.Value)
                    {
                        var viewSchema = view["TABLE_SCHEMA"].ToString();
                        var viewName = view["TABLE_NAME"].ToString();
                        if (!string.IsNullOrEmpty(viewName) && !string.IsNullOrEmpty(viewSchema))
                        {
                            rootView.Children.Add(SQLTableAndViewModel.MakeView(viewSchema, viewName));
                        }
                    }
                }
                dataList.Add(rootView);

                // Read only after the listing succeeds, over a separate connection; errors in the
                // lookup are swallowed and replaced by the local offset.
                var timeZone = GetSQLServerTimeZone(sqlServerConnectionInfo);
                return new TestConnectDbResult()
                {
                    TableAndViewList = dataList,
                    SQLServerTimeZone = timeZone
                };
            }
            catch (Exception ex)
            {
                // Only the message is returned, without the inner message or stack trace that the
                // Oracle helper appends.
                return new TestConnectDbResult()
                {
                    ErrorMsg = ex.Message
                };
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
        /// Checks only that the global SQL Server settings open a connection; the task result is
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
            if (string.IsNullOrWhiteSpace(setting.SQLServerName))
            {
                return "Server name is empty";
            }
            SqlConnection conn = null;
            try
            {
                // Null selects the top-level SQL Server fields of SettingModel rather than an
                // entry of the named list.
                string connString = GetSqlConnectionString(setting, null);
                conn = new SqlConnection(connString);
                conn.Open();
                // Null means success; finally still closes the connection.
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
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
        /// Opens a connection from the UI model for a single query and closes it in finally; the
        /// time-zone lookup uses this overload.
        /// </summary>
        public static DataTable GetDataTable(SQLConnectionModelUI sqlServerConnectionInfo, string query, Dictionary<string, object> data = null)
        {
            SqlConnection conn = null;
            try
            {
                string connString = GetSqlConnectionString(sqlServerConnectionInfo);
                conn = new SqlConnection(connString);
                conn.Open();
                using (var cmd = new SqlCommand(query, conn))
                {
                    // In seconds, which is five hours.
                    cmd.CommandTimeout = 18000;
                    using (SqlDataAdapter adap = new SqlDataAdapter(cmd))
                    {
                        if (data != null && data.Count > 0)
                        {
                            foreach (var item in data)
                            {
                                // AddWithValue infers the SQL type from each value's .NET type.
                                // Keys must carry the '@' used in the query, as in
                                // '@databaseName'.
                                cmd.Parameters.AddWithValue(item.Key, item.Value);
                            }
                        }
                        var tableList = new DataTable();
                        adap.Fill(tableList);
                        return tableList;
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
        /// Works like the Oracle counterpart. A null connectionName uses the top-level settings, an
        /// empty one the first SqlServers entry, and other text a trimmed, case-insensitive name
        /// match. Each row becomes a dictionary from column name to value, with DBNull.Value for
        /// SQL NULL.
        /// </summary>
        public static List<Dictionary<string, object>> GetDataTableString(SettingModel setting,
            string query, string connectionName)
        {
            SqlConnection conn = null;
            try
            {
                DataTable tableList = new DataTable();
                // An unknown connection name throws here, before any connection exists, and the
                // catch rethrows it.
                var connString = GetSqlConnectionString(setting, connectionName);
                conn = new SqlConnection(connString);
                conn.Open();
                // /api/exec only reads: whatever the statement changes is rolled back
                using (var tran = conn.BeginTransaction())
                using (var cmd = new SqlCommand(query, conn, tran))
                {
                    // SqlClient rejects a command on a connection with a pending local transaction
                    // unless the command is enlisted in it, so cmd was created with tran. Fill
                    // then runs inside that transaction, and the rollback undoes any changes while
                    // the rows already read are kept.
                    SqlDataAdapter adap = new SqlDataAdapter(cmd);
                    adap.Fill(tableList);
                    tran.Rollback();
                    var list = new List<Dictionary<string, object>>();
                    // DataTable column names are unique, so dict.Add cannot meet a duplicate key.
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
        /// The limit here matches the Oracle helper: a positive limit yields up to limit rows. Keys
        /// must include the "@" prefix used in the query.
        /// </summary>
        public static List<T> GetData<T>(SQLConnectionModelUI sqlServerConnectionInfo, string query, Func<SqlDataReader, T> format, int limit, Dictionary<string, object> data = null)
        {
            SqlConnection conn = null;
            try
            {
                string connString = GetSqlConnectionString(sqlServerConnectionInfo);
                conn = new SqlConnection(connString);
                conn.Open();
                // format sees the live reader on each row and must copy what it needs before the
                // next Read.
                var list = new List<T>();
                using (var cmd = new SqlCommand(query, conn))
                {
                    cmd.CommandTimeout = 18000;
                    if (data != null && data.Count > 0)
                    {
                        foreach (var item in data)
                        {
                            cmd.Parameters.AddWithValue(item.Key, item.Value);
                        }
                    }
                    // Rows are streamed rather than buffered, and reading stops at the limit,
                    // leaving any remaining rows unread.
                    using (var dr = cmd.ExecuteReader())
                    {
                        int count = 0;
                        bool hasLimit = limit > 0;
                        while (dr.Read())
                        {
                            if (hasLimit)
                            {
                                if (count++ >= limit)
                                {
                                    break;
                                }
                            }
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
        /// Uses a connection the caller opened and keeps owning; it is not closed here, so
        /// TestConnectionProc can run both catalog queries on one connection.
        /// </summary>
        public static DataTable GetDataTable(SqlConnection conn, string query, Dictionary<string, object> data = null)
        {
            try
            {
                using (var cmd = new SqlCommand(query, conn))
                {
                    cmd.CommandTimeout = 18000;
                    using (SqlDataAdapter adap = new SqlDataAdapter(cmd))
                    {
                        if (data != null && data.Count > 0)
                        {
                            foreach (var item in data)
                            {
                                cmd.Parameters.AddWithValue(item.Key, item.Value);
                            }
                        }
                        var tableList = new DataTable();
                        adap.Fill(tableList);
                        return tableList;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Each system zone's base offset is written as '+hh:mm' or '-hh:mm', and the first one
        /// equal to the server's text wins; otherwise the local zone is returned. For example,
        /// '+07:00' returns the first zone in GetSystemTimeZones order whose standard offset is
        /// seven hours, and daylight saving is not considered.
        /// </summary>
        private static TimeZoneInfo GetSQLServerTimeZone(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            var strTimeZone = GetSQLServerTimeZoneString(sqlServerConnectionInfo);
            foreach (var item in TimeZoneInfo.GetSystemTimeZones())
            {
                var baseTimeZone = $"{(item.BaseUtcOffset.Hours < 0 ? "-" : "+" )}{Math.Abs(item.BaseUtcOffset.Hours).ToString().PadLeft(2, '0')}:{Math.Abs(item.BaseUtcOffset.Minutes).ToString().PadLeft(2, '0')}";
                if (baseTimeZone == strTimeZone)
                {
                    return item;
                }
            }
            return TimeZoneInfo.Local;
        }

        private static string GetSQLServerTimeZoneString(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            try
            {
                // The value is parsed as a DateTimeOffset and kept in its own offset, so "%K"
                // yields the server's offset, e.g. "+07:00".
                var dataTable = GetDataTable(sqlServerConnectionInfo, " SELECT SYSDATETIMEOFFSET()");
                DateTimeOffset sqlDateTimeOffset;
                // If no row comes back or the text does not parse, control drops to the
                // local-offset fallback below, and so does any exception.
                if (dataTable.Rows.Count > 0 && DateTimeOffset.TryParse(dataTable.Rows[0][0].ToString(), out sqlDateTimeOffset))
                {
                    return sqlDateTimeOffset.ToString("%K");
                }
            }
            catch
            {
                
            }
            // DateTime.Now has Local kind, so ToLocalTime changes nothing and '%K' prints the
            // machine's own offset.
            var now = DateTime.Now;
            now = now.ToLocalTime();
            return now.ToString("%K");
        }

        /// <summary>
        /// Years below 1000 are treated as placeholder dates and give null. Otherwise the value, as
        /// read from the database with no Kind, is taken as server zone time and converted to UTC.
        /// </summary>
        public static DateTime? ConvertToUnitTimeNull(DateTime time, SQLConnectionModelUI sqlServerConnectionInfo)
        {
            // Checked first, so a missing zone throws even for placeholder dates.
            if (sqlServerConnectionInfo.SQLServerTimeZone == null)
            {
                throw new Exception("SQL server time zone is null");
            }
            if (time.Year < 1000)
            {
                return null;
            }
            // For example, 2020-01-01 08:00 with a zone whose base offset is +07:00 and no
            // daylight saving becomes 01:00 UTC. ConvertTimeToUtc checks a value whose Kind is Utc
            // or Local against the zone and can throw.
            return TimeZoneInfo.ConvertTimeToUtc(time, sqlServerConnectionInfo.SQLServerTimeZone);
        }

        /// <summary>
        /// Like ConvertToUnitTimeNull but without the year check, so every date, including very
        /// early ones, is converted.
        /// </summary>
        public static DateTime ConvertToUnitTime(DateTime time, SQLConnectionModelUI sqlServerConnectionInfo)
        {
            if (sqlServerConnectionInfo.SQLServerTimeZone == null)
            {
                throw new Exception("SQL server time zone is null");
            }
            return TimeZoneInfo.ConvertTimeToUtc(time, sqlServerConnectionInfo.SQLServerTimeZone);
        }

        /// <summary>
        /// EnableAccount picks a SQL login with UserName and PassWord. Otherwise Windows integrated
        /// security is used and the stored credentials are not placed in the string.
        /// </summary>
        private static string GetSqlConnectionString(SQLConnectionModelUI sqlServerConnectionInfo)
        {
            if (sqlServerConnectionInfo.EnableAccount)
            {
                return $@"Data Source={sqlServerConnectionInfo.ServerName};Initial Catalog={sqlServerConnectionInfo.DatabaseName};User ID={sqlServerConnectionInfo.UserName};Password={sqlServerConnectionInfo.PassWord}";
            }
            return $@"Data Source={sqlServerConnectionInfo.ServerName};Initial Catalog={sqlServerConnectionInfo.DatabaseName};Integrated Security=True";
        }

        /// <summary>
        /// Follows the same selection rules as the Oracle settings overload. Null uses the
        /// top-level fields, an empty string the first SqlServers entry, and other text the first
        /// name equal ignoring case and surrounding spaces; an unknown name throws. Each chosen
        /// entry has its own EnableAccount flag.
        /// </summary>
        private static string GetSqlConnectionString(SettingModel setting, string connectionName)
        {
            if (connectionName is null)
            {
                if (setting.EnableAccount)
                {
                    return $@"Data Source={setting.SQLServerName};Initial Catalog={setting.SQLDatabaseName};User ID={setting.SQLUserName};Password={setting.SQLPassWord}";
                }
                return $@"Data Source={setting.SQLServerName};Initial Catalog={setting.SQLDatabaseName};Integrated Security=True";
            }
            else
            {
                var conn = connectionName == string.Empty ? setting.SqlServers[0] : setting.SqlServers.Find(x => x.SqlServerConnectionName != null && x.SqlServerConnectionName.ToLower().Trim() == connectionName.ToLower().Trim());
                if (conn == null)
                {
                    throw new Exception("Connection name " + connectionName + " does not exist");
                }

                if (conn.EnableAccount)
                {
                    return $@"Data Source={conn.SQLServerName};Initial Catalog={conn.SQLDatabaseName};User ID={conn.SQLUserName};Password={conn.SQLPassWord}";
                }
                return $@"Data Source={conn.SQLServerName};Initial Catalog={conn.SQLDatabaseName};Integrated Security=True";
            }
            
        }
    }
}
