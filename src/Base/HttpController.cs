using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Outcome of an HTTP request: Data is the response text on success and the reason otherwise.
    /// </summary>
    public class FQResult
    {
        public RESULT_ENUM Result { get; set; }

        public object Data { get; set; }
    }

    /// <summary>
    /// Synchronous HTTP requests for the REST API data source and for the configuration service,
    /// whose address is the ConfigServiceAddress entry of the application's appSettings.
    /// </summary>
    public static class HttpController
    {
        private const string ConfigServiceAddressKey = "ConfigServiceAddress";
        private const int ConfigServiceTimeout = 30000;

        /// <summary>
        /// Each request has its own time limit through a cancellation token, so the shared client
        /// has none.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        #region Configuration service

        /// <summary>
        /// GET on the configuration service; every caller passes data as null.
        /// </summary>
        public static FQResult SendGetRequest(string path, object data, string token)
        {
            return SendToConfigService(path, "GET", null, token);
        }

        /// <summary>
        /// POST of data as JSON to the configuration service.
        /// </summary>
        public static FQResult SendPostRequest(string path, object data, string token)
        {
            return SendToConfigService(path, "POST", data, token);
        }

        /// <summary>
        /// The service answers in its own JSON envelope even for a refused request, so Data is the
        /// response text whatever the status; only an empty answer gives the status line instead.
        /// </summary>
        private static FQResult SendToConfigService(string path, string method, object data, string token)
        {
            string baseAddress = ConfigurationManager.AppSettings[ConfigServiceAddressKey];
            string url = baseAddress.Trim().TrimEnd('/') + "/" + path.TrimStart('/');
            return Send(url, method, HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8, data, null, token, ConfigServiceTimeout, false);
        }

        #endregion

        #region REST API

        /// <summary>
        /// Sends body as JSON, multipart form data or a url-encoded form: a string body is sent as
        /// it is (for form data it is split into fields, from a JSON object or from
        /// "a=1&amp;b=2"; a url-encoded body is a string), any other object is serialised. No body goes with GET or HEAD. A token is
        /// sent as "Authorization: Bearer". Timeout is in milliseconds; 0 or less waits without
        /// limit. A failure gives the reason in Data: the status with the response text, the time
        /// limit, or the error of the connection.
        /// </summary>
        public static FQResult SendRequestWithHeader(string url, string method, HTTP_CONTENT_TYPE contentType, HTTP_CONTENT_ENCODING encoding,
            object body, Dictionary<string, string> headers, string token, int timeout)
        {
            return Send(url, method, contentType, encoding, body, headers, token, timeout, true);
        }

        #endregion

        #region Utils

        private static FQResult Send(string url, string method, HTTP_CONTENT_TYPE contentType, HTTP_CONTENT_ENCODING encoding,
            object body, Dictionary<string, string> headers, string token, int timeout, bool isStatusInReason)
        {
            Encoding textEncoding = GetEncoding(encoding);
            using (var cancellation = new CancellationTokenSource())
            {
                try
                {
                    using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                    {
                        if (body != null && request.Method != HttpMethod.Get && request.Method != HttpMethod.Head)
                        {
                            request.Content = MakeContent(contentType, textEncoding, body);
                        }
                        if (headers != null)
                        {
                            foreach (var header in headers)
                            {
                                // Content headers such as Content-Type belong to the body.
                                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
                                {
                                    request.Content.Headers.Remove(header.Key);
                                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(token))
                        {
                            request.Headers.Authorization = token.StartsWith("Bearer ")
                                ? new AuthenticationHeaderValue("Bearer", token.Substring(7))
                                : new AuthenticationHeaderValue("Bearer", token);
                        }
                        if (timeout > 0)
                        {
                            cancellation.CancelAfter(timeout);
                        }

                        // The whole answer is read under the time limit; Task.Run keeps the
                        // caller's synchronization context out of the wait.
                        using (var response = Task.Run(() => _client.SendAsync(request, cancellation.Token)).GetAwaiter().GetResult())
                        {
                            string text = ReadText(response, textEncoding);
                            if (response.IsSuccessStatusCode)
                            {
                                return new FQResult { Result = RESULT_ENUM.RS_OK, Data = text };
                            }
                            string status = (int)response.StatusCode + " " + response.ReasonPhrase;
                            return new FQResult
                            {
                                Result = RESULT_ENUM.RS_FAIL,
                                Data = string.IsNullOrWhiteSpace(text) ? status : (isStatusInReason ? status + ": " + text : text)
                            };
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    return new FQResult { Result = RESULT_ENUM.RS_TIMEOUT, Data = "No answer from " + url + " within " + timeout + " ms" };
                }
                catch (Exception ex)
                {
                    // HttpRequestException only says that sending failed; the cause is inside.
                    string reason = ex.Message;
                    for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    {
                        if (!reason.Contains(inner.Message))
                        {
                            reason += " " + inner.Message;
                        }
                    }
                    return new FQResult { Result = RESULT_ENUM.RS_EXCEPTION, Data = reason };
                }
            }
        }

        private static HttpContent MakeContent(HTTP_CONTENT_TYPE contentType, Encoding textEncoding, object body)
        {
            switch (contentType)
            {
                case HTTP_CONTENT_TYPE.FORM_DATA:
                    var multipart = new MultipartFormDataContent();
                    foreach (var field in ToFields(body))
                    {
                        multipart.Add(new StringContent(field.Value, textEncoding), field.Key);
                    }
                    return multipart;
                case HTTP_CONTENT_TYPE.FORM_URLENCODED:
                    return new StringContent((string)body, textEncoding, "application/x-www-form-urlencoded");
                default:
                    return new StringContent(body as string ?? JsonConvert.SerializeObject(body), textEncoding, "application/json");
            }
        }

        /// <summary>
        /// Name and value pairs of an object, of a JSON object text, or of a "a=1&amp;b=2" text.
        /// Nested values are given as JSON text.
        /// </summary>
        private static List<KeyValuePair<string, string>> ToFields(object data)
        {
            var fields = new List<KeyValuePair<string, string>>();
            string text = data as string;
            if (text != null && !text.TrimStart().StartsWith("{"))
            {
                foreach (string part in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int equalIndex = part.IndexOf('=');
                    string name = equalIndex == -1 ? part : part.Substring(0, equalIndex);
                    string value = equalIndex == -1 ? "" : part.Substring(equalIndex + 1);
                    fields.Add(new KeyValuePair<string, string>(WebUtility.UrlDecode(name.Trim()), WebUtility.UrlDecode(value)));
                }
                return fields;
            }
            JObject obj = text != null ? JObject.Parse(text) : JObject.FromObject(data);
            foreach (var property in obj.Properties())
            {
                string value = property.Value.Type == JTokenType.Null ? ""
                    : property.Value.Type == JTokenType.String ? (string)property.Value
                    : property.Value.ToString(Formatting.None);
                fields.Add(new KeyValuePair<string, string>(property.Name, value));
            }
            return fields;
        }

        /// <summary>
        /// Decodes with the request's encoding.
        /// </summary>
        private static string ReadText(HttpResponseMessage response, Encoding encoding)
        {
            byte[] bytes = response.Content == null ? new byte[0] : response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            return encoding.GetString(bytes);
        }

        private static Encoding GetEncoding(HTTP_CONTENT_ENCODING encoding)
        {
            switch (encoding)
            {
                case HTTP_CONTENT_ENCODING.ASCII:
                    return Encoding.ASCII;
                case HTTP_CONTENT_ENCODING.SHIFT_JIS:
                    return Encoding.GetEncoding(932);
                default:
                    return new UTF8Encoding(false);
            }
        }

        #endregion
    }
}
