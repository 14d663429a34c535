/*
 * Calls a configured HTTP API and turns its JSON reply either into a column list (ReadFields) or
 * into typed items (GetData). Both public methods take the same path: GetToken may log in first,
 * time placeholders in the URL are filled in, ConvertHeaders builds the header map, HttpController
 * sends the request, and ParseResponseData walks the dotted data path down to the JSON array that
 * is then deserialized. Errors go through ShowErrorMessage, which either shows a box and lets the
 * caller return null or throws, so isShowErrMsg decides whether a failure reaches the caller as
 * null or as an exception.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Text;
using System.Windows;

namespace SQLServer2MongoDb.Database
{
    public static class ApiHelper
    {
        #region Read Schema

        /// <summary>
        /// Infers a schema from the first record of the reply. Each key becomes one row: INDEX
        /// counts from 1, COLUMN_NAME is the key, DATA_TYPE comes from the runtime type of the
        /// value, and IS_NULLABLE is always "True". On failure it returns null when isShowErrMsg is
        /// true; when the flag is false the catch block rethrows instead.
        /// </summary>
        public static DataTable ReadFields(string apiUrl, string tokenUrl, ObservableCollection<CustomApiHeaderModel> headers, string body, string userName, string password,
            int httpContentType, int httpContentEncoding, int method, string dataPath, bool isShowErrMsg = true)
        {
            try
            {
                // A null token means no login step was configured, and the request below is then
                // sent without one.
                string token = GetToken(tokenUrl, userName, password, httpContentEncoding, headers);

                apiUrl = apiUrl.Replace("[now]", DateTime.UtcNow.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss \"GMT\"zzz")); // API URL placeholder for current time
                // [from] becomes today's local date at 00:00:00, and [to] becomes the same date
                // with the fixed text 23:59:59, so together they span the whole local day.
                apiUrl = apiUrl.Replace("[from]", DateTime.UtcNow.ToLocalTime().Date.ToString("yyyy-MM-dd HH:mm:ss"));
                apiUrl = apiUrl.Replace("[to]", DateTime.UtcNow.ToLocalTime().Date.ToString("yyyy-MM-dd 23:59:59"));

                FQResult result = HttpController.SendRequestWithHeader(
                    apiUrl,
                    GetMethod(method),
                    (HTTP_CONTENT_TYPE)httpContentType,
                    (HTTP_CONTENT_ENCODING)httpContentEncoding,
                    body,
                    ConvertHeaders(headers, tokenUrl, userName, password),
                    token,
                    10000);
                // When isShowErrMsg is true, the box is shown and null is returned. When it is
                // false, ShowErrorMessage throws, the catch below calls it again with the same
                // flag, and the exception leaves the method.
                if (result.Result != RESULT_ENUM.RS_OK || result.Data == null)
                {
                    if (result.Data != null)
                    {
                        ShowErrorMessage(isShowErrMsg, "Get api data fail: " + result.Data.ToString());
                    }
                    else
                    {
                        ShowErrorMessage(isShowErrMsg, "Get api data fail");
                    }
                    return null;
                }

                // ParseResponseData returns the JSON text at dataPath, or the whole reply when the
                // path is blank. That text must be an array of objects, or deserialization throws
                // into the catch below.
                List<Dictionary<string, object>> datas = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(ParseResponseData(result.Data.ToString(), dataPath));
                DataTable table = new DataTable();
                table.Columns.Add("INDEX", typeof(string));
                table.Columns.Add("COLUMN_NAME", typeof(string));
                table.Columns.Add("DATA_TYPE", typeof(string));
                table.Columns.Add("IS_NULLABLE", typeof(string));

                // An empty array or a literal null reply yields one placeholder row, with an empty
                // name and type string, rather than an empty table.
                if (datas == null || datas.Count == 0)
                {
                    DataRow row = table.NewRow();
                    row["INDEX"] = "1";
                    row["COLUMN_NAME"] = "";
                    row["DATA_TYPE"] = "string";
                    row["IS_NULLABLE"] = true.ToString();
                    table.Rows.Add(row);
                }
                else
                {
                    // Only the first record's keys become columns, so keys that appear only in
                    // later records are not seen.
                    var fileds = datas[0];
                    int ordinal = 1;
                    foreach (var field in fileds)
                    {
                        DataRow row = table.NewRow();
                        row["INDEX"] = (ordinal++).ToString();
                        row["COLUMN_NAME"] = field.Key;

                        if (field.Value != null)
                        {
                            // By default Newtonsoft returns JSON integers as long, fractions as
                            // double and date-like strings as DateTime. For example, {"id": 7,
                            // "price": 1.5, "ok": true} gives int64, double and string, because
                            // bool and nested objects fall through to the last branch.
                            Type type = field.Value.GetType();
                            if (type == typeof(int) ||
                                type == typeof(short))
                            {
                                row["DATA_TYPE"] = "int32";
                            }
                            else if (type == typeof(long))
                            {
                                row["DATA_TYPE"] = "int64";
                            }
                            else if (type == typeof(decimal))
                            {
                                row["DATA_TYPE"] = "decimal";
                            }
                            else if (type == typeof(float) ||
                                type == typeof(double))
                            {
                                row["DATA_TYPE"] = "double";
                            }
                            else if (type == typeof(DateTime))
                            {
                                row["DATA_TYPE"] = "datetime";
                            }
                            else
                            {
                                row["DATA_TYPE"] = "string";
                            }
                        }
                        else
                        {
                            // A JSON null has no type to infer from, so the column is typed
                            // string.
                            row["DATA_TYPE"] = "string";
                        }
                        row["IS_NULLABLE"] = true.ToString();
                        table.Rows.Add(row);
                    }
                }

                return table;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(isShowErrMsg, ex.Message);
                return null;
            }
        }

        #endregion

        #region Read API content

        /// <summary>
        /// Maps one JSON record to an item; returning null drops that record from the result list.
        /// </summary>
        public delegate T Func_APIToItem<T>(Dictionary<string, object> dict);

        /// <summary>
        /// Follows the same request path as ReadFields, but logs each step and hands every record
        /// of the array at dataPath to parseData. Records for which parseData returns null are left
        /// out; when T is a value type, no item can be null, so every record is kept.
        /// </summary>
        public static List<T> GetData<T>(string apiUrl, string tokenUrl, ObservableCollection<CustomApiHeaderModel> headers, string body, string userName, string password,
            int httpContentType, int httpContentEncoding, int method, string dataPath, Func_APIToItem<T> parseData, Action<string, LogTypeEnum> log, bool isShowErrMsg = true)
        {
            try
            {
                string token = GetToken(tokenUrl, userName, password, httpContentEncoding, headers, log);

                apiUrl = apiUrl.Replace("[now]", DateTime.UtcNow.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss \"GMT\"zzz")); // API URL placeholder for current time
                apiUrl = apiUrl.Replace("[from]", DateTime.UtcNow.ToLocalTime().Date.ToString("yyyy-MM-dd HH:mm:ss"));
                apiUrl = apiUrl.Replace("[to]", DateTime.UtcNow.ToLocalTime().Date.ToString("yyyy-MM-dd 23:59:59"));

                log("Get api data: " + apiUrl, LogTypeEnum.Info);
                FQResult result = HttpController.SendRequestWithHeader(
                    apiUrl,
                    GetMethod(method),
                    (HTTP_CONTENT_TYPE)httpContentType,
                    (HTTP_CONTENT_ENCODING)httpContentEncoding,
                    body,
                    ConvertHeaders(headers, tokenUrl, userName, password),
                    token,
                    3600000);
                if (result.Result != RESULT_ENUM.RS_OK || result.Data == null)
                {
                    if (result.Data != null)
                    {
                        ShowErrorMessage(isShowErrMsg, "Get api data fail: " + result.Data.ToString());
                    }
                    else
                    {
                        ShowErrorMessage(isShowErrMsg, "Get api data fail");
                    }
                    return null;
                }

                log("Get api data success", LogTypeEnum.Success);
                List<Dictionary<string, object>> rootList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(ParseResponseData(result.Data.ToString(), dataPath, log));
                List<T> results = new List<T>();
                foreach (var dict in rootList)
                {
                    T itm = parseData(dict);
                    if (itm != null)
                    {
                        results.Add(itm);
                    }
                }
                return results;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(isShowErrMsg, ex.Message);
                return null;
            }
        }

        #endregion

        #region Utils

        /// <summary>
        /// Logs in by POSTing {UserName, Password} as JSON to tokenUrl, then searches the reply for
        /// a token. It returns null without sending anything when any of the three values is blank.
        /// A failed request or an unparsable reply throws through ShowErrorMessage(false, ...),
        /// whatever flag the caller passed, so login errors always end in the caller's catch block.
        /// </summary>
        private static string GetToken(string tokenUrl, string userName, string password, int httpContentEncoding, ObservableCollection<CustomApiHeaderModel> headers, Action<string, LogTypeEnum> log = null)
        {
            if (string.IsNullOrWhiteSpace(tokenUrl) || string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            {
                return null;
            }
            if (log != null)
            {
                log("Get api token: " + tokenUrl, LogTypeEnum.Info);
            }
            var loginData = new
            {
                UserName = userName,
                Password = password
            };
            FQResult result = HttpController.SendRequestWithHeader(
                  tokenUrl,
                  "POST",
                  HTTP_CONTENT_TYPE.JSON,
                  (HTTP_CONTENT_ENCODING)httpContentEncoding,
                  loginData,
                  ConvertHeaders(headers, tokenUrl, userName, password),
                  null,
                  30000);

            if (result.Result != RESULT_ENUM.RS_OK || result.Data == null)
            {
                if (result.Data != null)
                {
                    ShowErrorMessage(false, "Get api token fail: " + result.Data.ToString());
                }
                else
                {
                    ShowErrorMessage(false, "Get api token fail");
                }
                return null;
            }

            // Get token from 1th level
            Dictionary<string, object> tokens = JsonConvert.DeserializeObject<Dictionary<string, object>>(result.Data.ToString());
            // ShowErrorMessage(false, ...) throws, so a null dictionary never reaches the loop
            // below.
            if (tokens == null)
            {
                ShowErrorMessage(false, "Parse token fail: " + result.Data.ToString());
            }
            // A top-level value counts as a token when it is longer than 50 characters and starts
            // with "Bearer " or "eyJ". The first such value in key order is returned as it stands,
            // prefix included; for example, in {"ok": true, "access": "eyJ…" with 60 characters}
            // the second value is returned.
            foreach (var root in tokens)
            {
                if (root.Value != null && root.Value.ToString().Length > 50)
                {
                    if (root.Value.ToString().StartsWith("Bearer ") || root.Value.ToString().StartsWith("eyJ"))
                    {
                        if (log != null)
                        {
                            log("Get api token success", LogTypeEnum.Success);
                            // The length was checked to be above 50, so taking 50 characters stays
                            // in range, and only this prefix goes to the log.
                            log(root.Value.ToString().Substring(0, 50) + "...", LogTypeEnum.Normal);
                        }
                        return root.Value.ToString();
                    }
                    continue;
                }
            }

            // Get token from sub levels
            string subToken = GetTokenSubDict(tokens, log);
            // This is reached only when no top-level value matched; GetTokenSubDict applies the
            // same test one nesting level at a time. Its results are always longer than 50
            // characters, so the Substring below is in range.
            if (subToken != null)
            {
                if (log != null)
                {
                    log("Get api token success", LogTypeEnum.Success);
                    log(subToken.Substring(0, 50) + "...", LogTypeEnum.Normal);
                }
                return subToken;
            }
            // log is optional, hence the null-conditional call. Returning null makes the main
            // request go out without a token.
            log?.Invoke("Not found api token", LogTypeEnum.Error);

            return null;
        }

        /// <summary>
        /// Newtonsoft returns nested objects as JSON objects whose text starts with "{", so such a
        /// value is parsed again and searched. The search descends into the first such value and
        /// returns whatever that descent finds, even null, so keys after it at the same level are
        /// not examined. The log is not passed down.
        /// </summary>
        private static string GetTokenSubDict(Dictionary<string, object> dict, Action<string, LogTypeEnum> log = null)
        {
            foreach (var root in dict)
            {
                if (root.Value != null && root.Value.ToString().StartsWith("{"))
                {
                    Dictionary<string, object> subDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(root.Value.ToString());
                    if (subDict != null)
                    {
                        return GetTokenSubDict(subDict);
                    }
                }

                if (root.Value != null && root.Value.ToString().Length > 50)
                {
                    if (root.Value.ToString().StartsWith("Bearer ") || root.Value.ToString().StartsWith("eyJ"))
                    {
                        return root.Value.ToString();
                    }
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks dataPath, a dot-separated list of keys, down through nested objects and returns
        /// the JSON text under the last key. A blank path returns the whole reply unchanged. On the
        /// way it builds an outline of each visited level for the log: each followed key is opened
        /// as a block, the final key is shown as [...], and sibling fields appear with their
        /// values. A missing key throws "Not found field ...", which the callers' catch blocks
        /// handle.
        /// </summary>
        private static string ParseResponseData(string responseData, string dataPath, Action<string, LogTypeEnum> log = null)
        {
            if (string.IsNullOrWhiteSpace(dataPath))
            {
                if (log != null)
                {
                    log("[...]", LogTypeEnum.Normal);
                }
                return responseData;
            }
            StringBuilder sb = new StringBuilder("{\n");
            string data = responseData;
            string[] pathArr = dataPath.Split(new char[] { '.' });
            int pathIndex = 0;
            bool haveParent = false;
            string tab = "   ";
            foreach (var path in pathArr)
            {
                bool isLast = pathIndex + 1 == pathArr.Length;
                // Each step parses the text of the previous level, so every key except the last
                // must name a JSON object, or deserialization throws.
                Dictionary<string, object> parentDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                if (parentDict.ContainsKey(path))
                {
                    // Example: with path result.items and reply
                    // {"code":0,"result":{"total":2,"items":[...]}}, the first pass writes code: 0
                    // and opens result. The second pass writes total: 2 and items: [...], and data
                    // ends as the text of the items array.
                    foreach (KeyValuePair<string, object> field in parentDict)
                    {
                        if (!isLast && field.Key == path)
                        {
                            if (haveParent)
                            {
                                sb.Append(tab + "}\n");
                            }
                            sb.Append(tab + field.Key + ": {\n");
                            haveParent = true;
                            tab += "   ";
                            continue;
                        }
                        if (isLast && field.Key == path)
                        {
                            sb.Append(tab + field.Key + ": [...]\n");
                            continue;
                        }
                        if (field.Value != null)
                        {
                            if (field.Value.GetType() == typeof(string))
                            {
                                sb.Append(tab + field.Key + ": \"" + field.Value?.ToString() + "\"\n");
                            }
                            else
                            {
                                sb.Append(tab + field.Key + ": " + field.Value?.ToString() + "\n");
                            }
                        }
                        else
                        {
                            sb.Append(tab + field.Key + ": null\n");
                        }
                    }
                    // The value's ToString gives its JSON text, which the next step parses or,
                    // after the last key, the caller deserializes.
                    data = parentDict[path].ToString();
                }
                else
                {
                    throw new Exception("Not found field " + path + " in " + dataPath);
                }
                pathIndex++;
            }
            if (haveParent)
            {
                sb.Append("   }\n");
                haveParent = false;
            }
            sb.Append("}");
            if (log != null)
            {
                log(sb.ToString(), LogTypeEnum.Normal);
            }
            return data;
        }

        /// <summary>
        /// Maps the stored method index 0 to 4 onto GET, POST, PUT, PATCH and DELETE; any other
        /// number falls back to GET.
        /// </summary>
        private static string GetMethod(int method)
        {
            switch (method)
            {
                case 0:
                    {
                        return "GET";
                    }
                case 1:
                    {
                        return "POST";
                    }
                case 2:
                    {
                        return "PUT";
                    }
                case 3:
                    {
                        return "PATCH";
                    }
                case 4:
                    {
                        return "DELETE";
                    }
            }
            return "GET";
        }

        /// <summary>
        /// Builds the request header map from the user's headers. When there is no token URL but
        /// both a user name and a password are given, it adds a Basic Authorization header: the
        /// base64 of "user:password" encoded as ISO-8859-1, so "a" and "b" give "Basic YTpi".
        /// </summary>
        private static Dictionary<string, string> ConvertHeaders(ObservableCollection<CustomApiHeaderModel> headers, string tokenUrl, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(tokenUrl) && (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password)))
            {
                if (headers == null)
                {
                    headers = new ObservableCollection<CustomApiHeaderModel>();
                }
                else
                {
                    // Works on a copy, so the caller's collection is not changed and repeated
                    // calls do not pile up Authorization entries in it.
                    ObservableCollection<CustomApiHeaderModel> tmp = new ObservableCollection<CustomApiHeaderModel>();
                    foreach (var header in headers)
                    {
                        tmp.Add(header);
                    }
                    headers = tmp;
                }
                string rawData = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));

                headers.Add(new CustomApiHeaderModel
                {
                    Key = "Authorization",
                    Value = "Basic " + rawData
                });
            }
            // Returns null rather than an empty map when there are no headers. The same result
            // comes from the loop below when every header has a blank key or value.
            if (headers == null || headers.Count == 0)
            {
                return null;
            }
            Dictionary<string, string> hdrs = null;
            foreach (CustomApiHeaderModel header in headers)
            {
                if (!string.IsNullOrWhiteSpace(header.Key) && !string.IsNullOrWhiteSpace(header.Value))
                {
                    if (hdrs == null)
                    {
                        hdrs = new Dictionary<string, string>();
                    }

                    // Keys are compared case-sensitively, and a later header replaces an earlier
                    // one with the same key. The Basic header is added last, so it wins over a
                    // user header named exactly Authorization.
                    if (!hdrs.ContainsKey(header.Key))
                    {
                        hdrs.Add(header.Key, header.Value);
                    }
                    else
                    {
                        hdrs[header.Key] = header.Value;
                    }
                }
            }
            return hdrs;
        }

        /// <summary>
        /// When isShowMsgBox is true, the message is shown and control returns to the caller, which
        /// then returns null. When it is false, the method throws; this is how GetToken's failures
        /// reach the public methods' catch blocks.
        /// </summary>
        private static void ShowErrorMessage(bool isShowMsgBox, string msg)
        {
            if (isShowMsgBox)
            {
                ShowMessageBox(msg);
            }
            else
            {
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Kept apart, as in CSVHelper, so that WPF is loaded only when a box is shown and the
        /// thrown errors of background reads need no UI.
        /// </summary>
        private static void ShowMessageBox(string msg)
        {
            MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #endregion
    }
}
