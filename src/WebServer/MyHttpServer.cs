/*
 * Serves a small token-protected HTTP API. MyHttpServer passes every request to Route.Process,
 * which picks a handler by URL path prefix: a login, a named-query runner, or an executor for
 * ad-hoc SQL Server or Oracle queries. Login checks the credentials held in the general settings
 * and issues a random bearer token. The token is stored with its creation time in a static
 * dictionary that all requests share under one lock. The two query endpoints call ValidToken
 * before doing any work and read their parameters through GetRequestData, which merges a JSON body
 * with the query string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLServer2MongoDb.WebServer
{
    public class MyHttpServer : SimpleHttpServer
    {
        public MyHttpServer() : base()
        {
        }

        /// <summary>
        /// Created on the first read of Instance and reused after that; the constructor stays
        /// public as well.
        /// </summary>
        private static MyHttpServer _instance;

        /// <summary>
        /// Replaces the base class's 404 default; all path handling lives in Route.
        /// </summary>
        protected override FQHttpResponse ProcessRequest(System.Net.HttpListenerContext context)
        {
            return Route.Process(context);
        }

        public static MyHttpServer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MyHttpServer();
                }
                return _instance;
            }
        }
    }

    public class Route
    {
        #region static
        /// <summary>
        /// Maps each issued token to its DateTime.Now creation time. Entries are removed only
        /// during a later login, so an expired token can stay in the map until then, but ValidToken
        /// rejects it.
        /// </summary>
        private static Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        /// <summary>
        /// Token lifetime in hours, compared against TotalHours both when pruning at login and when
        /// validating.
        /// </summary>
        private const int _tokenExpiredHour = 12;
        /// <summary>
        /// Guards _tokens, because each request is handled on its own listener callback thread and
        /// several can run at once.
        /// </summary>
        private static object _lock = new object();

        private static FQHttpResponse Login(System.Net.HttpListenerContext context)
        {
            // Only POST is accepted; any other method gets a 405 before the body is read.
            if (context.Request.HttpMethod != "POST")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            var requestData = GetRequestData(context);
            if (!requestData.ContainsKey("username"))
            {
                return FQHttpResponse.BadRequest("username is required");
            }

            if (!requestData.ContainsKey("password"))
            {
                return FQHttpResponse.BadRequest("password is required");
            }
            // C# string inequality is ordinal and case-sensitive, so both values must match the
            // stored API credentials exactly. Either mismatch returns the same 400 message.
            if (Settings.GeneralSetting.Instance.SettingData.ApiUsername != requestData["username"]
                || Settings.GeneralSetting.Instance.SettingData.ApiPassword != requestData["password"])
            {
                return FQHttpResponse.BadRequest("Username or password incorrect");
            }


            var token = GenerateToken();
            var createDate = DateTime.Now;
            lock (_lock)
            {
                _tokens.Add(token, createDate);

                //  xóa bớt token đã hết hạn
                var tmp = new List<string>();
                // Expired keys are collected first and removed in a second loop, because a
                // Dictionary cannot be changed while it is being enumerated. Example with the
                // 12-hour limit: a token created 12.5 hours before this login is removed, while
                // one created 11 hours before stays.
                foreach (var item in _tokens)
                {
                    if ((createDate - item.Value).TotalHours > _tokenExpiredHour)
                    {
                        tmp.Add(item.Key);
                    }
                }
                foreach (var item in tmp)
                {
                    _tokens.Remove(item);
                }
            }

            // The expired field carries the creation time itself; ValidToken accepts the token
            // until 12 hours after that moment.
            var obj = new
            {
                accessToken = token,
                tokenType = "Bearer",
                expired = createDate,
                mesage = "login successfully",
                code = 200
            };
            return FQHttpResponse.Json(obj);
        }

        private static FQHttpResponse RunQuery(System.Net.HttpListenerContext context)
        {
            // Only GET is accepted; the query name comes from the URL's query string, not a body.
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            // ValidToken returns null when the token is valid; otherwise it returns the 401
            // response, which is sent back unchanged.
            var validToken = ValidToken(context);
            if (validToken != null) return validToken;

            var queryName = context.Request.QueryString["name"];
            if (string.IsNullOrEmpty(queryName))
            {
                return FQHttpResponse.BadRequest("query name is required");
            }

            // RunQueryByApi returns null on success and an error text otherwise; that text becomes
            // the 400 message.
            var error = Base.Global.LayoutViewModel.RunQueryByApi(queryName);
            if (error != null)
            {
                return FQHttpResponse.BadRequest(error);
            }

            var obj = new
            {
                message = $"Run query {queryName} successful",
                code = 200
            };
            return FQHttpResponse.Json(obj);
        }

        private static FQHttpResponse ExecuteQuery(System.Net.HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            var validToken = ValidToken(context);
            if (validToken != null) return validToken;

            // Parameters may arrive in a JSON body or in the query string, with body values taking
            // precedence.
            var requestData = GetRequestData(context);
            if (!requestData.ContainsKey("query"))
            {
                return FQHttpResponse.BadRequest("query is required");
            }

            if (!requestData.ContainsKey("type"))
            {
                return FQHttpResponse.BadRequest("type is required");
            }

            List<Dictionary<string, object>> data = null;
            try
            {
                string query = requestData["query"];

                // Each check lower-cases the whole query and looks for keyword pairs. For example,
                // "UPDATE t SET x=1" becomes "update t set x=1", which contains both "update " and
                // "set", so it is rejected with 400 before any database call.
                if (query.ToLower().Contains("insert ") && query.ToLower().Contains("values"))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                if (query.ToLower().Contains("update ") && query.ToLower().Contains("set"))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                if (query.ToLower().Contains("delete ") && query.ToLower().Contains("from "))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                if (query.ToLower().Contains("drop table "))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                if (query.ToLower().Contains("truncate table "))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                if (query.ToLower().Contains("alter table "))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }

                // When connectionName is absent, the helpers receive an empty string.
                string connectionName = requestData.ContainsKey("connectionName") ? requestData["connectionName"] : string.Empty;
                // The type value is matched exactly and case-sensitively against "sql" and
                // "oracle"; a value such as "SQL" falls through to the unsupported-type reply.
                if (requestData["type"] == "sql")
                {
                    data = Database.SQLServerHelper.GetDataTableString(Settings.GeneralSetting.Instance.SettingData, query, connectionName);
                }
                else if (requestData["type"] == "oracle")
                {
                    data = Database.OracleServerHelper.GetDataTableString(Settings.GeneralSetting.Instance.SettingData, query, connectionName);
                }
                else
                {
                    return FQHttpResponse.BadRequest("Server type not support");
                }

                var obj = new
                {
                    message = $"execute query success",
                    code = 200,
                    data = data
                };
                return FQHttpResponse.Json(obj);


            }
            catch (Exception ex)
            {
                // Any exception from the database helpers is returned as a 400 carrying the
                // exception message.
                return FQHttpResponse.BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Requires an Authorization header of at least 20 characters. The first seven characters
        /// (the length of "Bearer ") are dropped without being checked, and the remainder is looked
        /// up in _tokens. Returns null when the token exists and is at most 12 hours old.
        /// </summary>
        private static FQHttpResponse ValidToken(System.Net.HttpListenerContext context)
        {
            var tokenHeader = context.Request.Headers.AllKeys.Contains("Authorization");
            if (!tokenHeader)
            {
                return FQHttpResponse.Unauthorized("Token invalid");
            }

            var token = context.Request.Headers.Get("Authorization");
            if (string.IsNullOrEmpty(token) || token.Length < 20)
            {
                return FQHttpResponse.Unauthorized("Token invalid");
            }

            // Example: "Bearer eyAbc.eyDef.Ghi" becomes "eyAbc.eyDef.Ghi".
            token = token.Substring(7);
            lock (_lock)
            {
                // Validation accepts a token up to and including 12 hours old, and pruning removes
                // only tokens older than 12 hours, so the two checks agree at the boundary.
                if (_tokens.TryGetValue(token, out var createDate) && (DateTime.Now - createDate).TotalHours <= _tokenExpiredHour)
                {
                    return null;
                }
                return FQHttpResponse.Unauthorized("Token mismatch");
            }
        }

        /// <summary>
        /// Builds a three-part, dot-separated string from random GUIDs. Each GUID's 16 bytes encode
        /// to 24 Base64 characters; removing '=', '/' and '+' leaves at most 22 characters per
        /// chunk. The header is "ey" plus one chunk, the payload is "ey" plus three chunks, and the
        /// signature is two chunks. The result carries no claims and only serves as a key into
        /// _tokens.
        /// </summary>
        private static string GenerateToken()
        {
            var header = "ey" + (Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "").Replace("/", "").Replace("+", ""));
            var payload = "ey" + (Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "").Replace("/", "").Replace("+", ""))
                + (Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "").Replace("/", "").Replace("+", ""))
                + (Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "").Replace("/", "").Replace("+", ""));

            var signature = (Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "").Replace("/", "").Replace("+", ""))
                + (Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "").Replace("/", "").Replace("+", ""));
            return header + "." + payload + "." + signature;
        }
        #endregion

        /// <summary>
        /// Prefixes are tested in order with StartsWith, so a path such as "/api/authx" still
        /// reaches Login. Any other path beginning with "/" gets a 200 plain-text welcome reply;
        /// NotFound is returned only for a path without a leading slash.
        /// </summary>
        public static FQHttpResponse Process(System.Net.HttpListenerContext context)
        {
            var apiPath = context.Request.Url.AbsolutePath;
            if (apiPath.StartsWith("/api/auth"))
            {
                return Login(context);
            }
            else if (apiPath.StartsWith("/api/query/run"))
            {
                return RunQuery(context);
            }
            else if (apiPath.StartsWith("/api/exec"))
            {
                return ExecuteQuery(context);
            }
            else if (apiPath.StartsWith("/"))
            {
                return FQHttpResponse.Ok("Welcome to http://sync-service.example");
            }
            return FQHttpResponse.NotFound();
        }

        /// <summary>
        /// The body is parsed only for a POST with a non-blank body whose Content-Type media type
        /// is application/json; parameters after ';' are dropped and case is ignored. The body must
        /// be a flat JSON object with string values. Query-string keys are added only when the body
        /// lacks them. Example: body {"query":"a"} with ?query=b&amp;type=sql yields query=a and
        /// type=sql.
        /// </summary>
        private static Dictionary<string, string> GetRequestData(System.Net.HttpListenerContext context)
        {
            var dictQueryString = new Dictionary<string, string>();
            if (context.Request.HttpMethod == "POST")
            {
                string requestBody;
                // Reading the body to the end consumes the input stream, so this can be done only
                // once per request.
                using (var inputStream = new System.IO.StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    requestBody = inputStream.ReadToEnd();
                }
                if (!string.IsNullOrWhiteSpace(requestBody))
                {
                    if ((context.Request.ContentType ?? "").Split(';')[0].Trim().ToLower() == "application/json")
                    {
                        dictQueryString = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(requestBody);
                    }
                }
            }
            foreach (var key in context.Request.QueryString.AllKeys)
            {
                if (!dictQueryString.ContainsKey(key))
                {
                    dictQueryString.Add(key, context.Request.QueryString[key]);
                }
            }
            return dictQueryString;
        }
    }
}
