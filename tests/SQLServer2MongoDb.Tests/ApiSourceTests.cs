using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    public class ApiSourceTests : IDisposable
    {
        private const string Token = "eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiJ0ZXN0In0.c2lnbmF0dXJlLXNpZ25hdHVyZS1zaWduYXR1cmU";

        /// <summary>
        /// A request as the test server saw it.
        /// </summary>
        private class Seen
        {
            public string Method, Url, Body, ContentType;
            public NameValueCollection Headers;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentQueue<Seen> _seen = new ConcurrentQueue<Seen>();
        private readonly string _url;

        /// <summary>
        /// Answers by path: status and body; "slow" answers after two seconds.
        /// </summary>
        private readonly Dictionary<string, Tuple<int, string>> _answers = new Dictionary<string, Tuple<int, string>>();

        public ApiSourceTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(_url + "/");
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch (Exception) { return; }
                    Task.Run(() => Answer(context));
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body = new StreamReader(request.InputStream, request.ContentEncoding).ReadToEnd();
            _seen.Enqueue(new Seen { Method = request.HttpMethod, Url = request.RawUrl, Body = body, ContentType = request.ContentType, Headers = new NameValueCollection(request.Headers) });
            if (request.Url.AbsolutePath == "/slow") Thread.Sleep(2000);
            var answer = _answers.TryGetValue(request.Url.AbsolutePath, out var found) ? found : Tuple.Create(404, "");
            try
            {
                context.Response.StatusCode = answer.Item1;
                var bytes = System.Text.Encoding.UTF8.GetBytes(answer.Item2);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client gave up waiting.
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private Seen Last(string path)
        {
            return _seen.Last(x => x.Url.StartsWith(path));
        }

        private static ObservableCollection<CustomApiHeaderModel> Headers(params string[] keyValues)
        {
            var headers = new ObservableCollection<CustomApiHeaderModel>();
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                headers.Add(new CustomApiHeaderModel { Key = keyValues[i], Value = keyValues[i + 1] });
            }
            return headers;
        }

        /// <summary>
        /// GetData as QueryServiceInfomation.GetAPIData calls it, here with JSON, UTF-8 and GET;
        /// messages are thrown rather than shown.
        /// </summary>
        private List<string> GetNames(string path, string tokenUrl, ObservableCollection<CustomApiHeaderModel> headers, string user, string password,
            List<string> log, string dataPath = "")
        {
            return ApiHelper.GetData(_url + path, tokenUrl, headers, "", user, password, 0, 0, 0, dataPath,
                record => record["name"]?.ToString(), (msg, type) => log.Add(type + " " + msg), false);
        }

        [Fact]
        public void GetDataReadsTheRecordsAtTheDataPath()
        {
            _answers["/items"] = Tuple.Create(200, "{\"status\":\"ok\",\"result\":{\"count\":2,\"items\":[{\"name\":\"a\"},{\"name\":\"b\"}]}}");
            var log = new List<string>();
            Assert.Equal(new[] { "a", "b" }, GetNames("/items?from=[from]&to=[to]", null, null, "", "", log, "result.items"));
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            Assert.Equal("GET", Last("/items").Method);
            Assert.Equal("from=" + today + " 00:00:00&to=" + today + " 23:59:59", Uri.UnescapeDataString(new Uri(_url + Last("/items").Url).Query.TrimStart('?')));
            Assert.Contains("Success Get api data success", log);
        }

        [Fact]
        public void ReadFieldsTypesTheColumnsOfTheFirstRecord()
        {
            _answers["/fields"] = Tuple.Create(200, "[{\"id\":1,\"price\":2.5,\"name\":\"x\",\"at\":\"2020-05-01T10:00:00\",\"none\":null},{\"id\":\"later\"}]");
            var table = ApiHelper.ReadFields(_url + "/fields", "", null, "{\"q\":1}", "", "", (int)HTTP_CONTENT_TYPE.JSON, 0, 1, "", false);
            Assert.Equal(new[] { "id:int64", "price:double", "name:string", "at:datetime", "none:string" },
                table.Rows.Cast<System.Data.DataRow>().Select(x => x["COLUMN_NAME"] + ":" + x["DATA_TYPE"]));
            Assert.Equal("POST", Last("/fields").Method);
            Assert.Equal("{\"q\":1}", Last("/fields").Body);
            Assert.StartsWith("application/json", Last("/fields").ContentType);
        }

        [Fact]
        public void TokenIsRequestedWithTheCredentialsAndSentWithTheCustomHeaders()
        {
            _answers["/login"] = Tuple.Create(200, "{\"code\":0,\"data\":{\"expires\":3600,\"accessToken\":\"" + Token + "\"}}");
            _answers["/items"] = Tuple.Create(200, "[{\"name\":\"a\"}]");
            var headers = Headers("X-Api-Key", "k1", "", "ignored", "X-Empty", " ");
            var log = new List<string>();
            Assert.Equal(new[] { "a" }, GetNames("/items", _url + "/login", headers, "user", "pass", log));

            var login = Last("/login");
            Assert.Equal("POST", login.Method);
            Assert.Equal("{\"UserName\":\"user\",\"Password\":\"pass\"}", login.Body);
            Assert.Equal("k1", login.Headers["X-Api-Key"]);
            var items = Last("/items");
            Assert.Equal("Bearer " + Token, items.Headers["Authorization"]);
            Assert.Equal("k1", items.Headers["X-Api-Key"]);
            Assert.Null(items.Headers["X-Empty"]);
            Assert.Contains("Success Get api token success", log);

            // Without a token address the credentials go as basic authentication, and the
            // caller's header list is left as it was.
            GetNames("/items", "", headers, "user", "pass", log);
            Assert.Equal("Basic dXNlcjpwYXNz", Last("/items").Headers["Authorization"]);
            Assert.Equal(3, headers.Count);
        }

        [Fact]
        public void TokenFailuresStopOrBareTheRequest()
        {
            _answers["/login"] = Tuple.Create(401, "bad password");
            _answers["/items"] = Tuple.Create(200, "[{\"name\":\"a\"}]");
            var log = new List<string>();
            var error = Assert.Throws<Exception>(() => GetNames("/items", _url + "/login", null, "user", "wrong", log));
            Assert.Equal("Get api token fail: 401 Unauthorized: bad password", error.Message);
            Assert.DoesNotContain(_seen, x => x.Url == "/items");

            // An answer holding no token lets the request go without one.
            _answers["/login"] = Tuple.Create(200, "{\"code\":0,\"data\":{\"token\":\"short\"}}");
            Assert.Equal(new[] { "a" }, GetNames("/items", _url + "/login", null, "user", "pass", log));
            Assert.Null(Last("/items").Headers["Authorization"]);
            Assert.Contains("Error Not found api token", log);
        }

        [Fact]
        public void ReadFieldsReportsFailedAnswersAndBadDataPaths()
        {
            _answers["/fail"] = Tuple.Create(500, "boom");
            _answers["/object"] = Tuple.Create(200, "{\"result\":{\"items\":[]}}");
            Func<string, string, System.Data.DataTable> readFields = (path, dataPath) =>
                ApiHelper.ReadFields(_url + path, "", null, "", "", "", 0, 0, 0, dataPath, false);

            Assert.Equal("Get api data fail: 500 Internal Server Error: boom", Assert.Throws<Exception>(() => readFields("/fail", "")).Message);
            Assert.Equal("Not found field rows in result.rows", Assert.Throws<Exception>(() => readFields("/object", "result.rows")).Message);
            Assert.Throws<Exception>(() => readFields("/object", "result"));
            // An empty list still gives one nameless column.
            Assert.Equal("", readFields("/object", "result.items").Rows.Cast<System.Data.DataRow>().Single()["COLUMN_NAME"]);
        }

        [Fact]
        public void RequestsReportTimeoutAndRefusedConnection()
        {
            var slow = HttpController.SendRequestWithHeader(_url + "/slow", "GET", HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8, null, null, null, 300);
            Assert.Equal(RESULT_ENUM.RS_TIMEOUT, slow.Result);
            Assert.Equal("No answer from " + _url + "/slow within 300 ms", slow.Data);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var closedUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var refused = HttpController.SendRequestWithHeader(closedUrl, "GET", HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8, null, null, null, 5000);
            Assert.Equal(RESULT_ENUM.RS_EXCEPTION, refused.Result);
            Assert.NotEmpty(refused.Data.ToString());
        }

        [Fact]
        public void BodyFollowsContentTypeMethodAndContentHeaders()
        {
            _answers["/echo"] = Tuple.Create(200, "[]");
            Func<HTTP_CONTENT_TYPE, string, object, Dictionary<string, string>, Seen> send = (type, method, body, headers) =>
            {
                Assert.Equal(RESULT_ENUM.RS_OK, HttpController.SendRequestWithHeader(_url + "/echo", method, type, HTTP_CONTENT_ENCODING.UTF8, body, headers, null, 5000).Result);
                return Last("/echo");
            };

            var form = send(HTTP_CONTENT_TYPE.FORM_URLENCODED, "PUT", "a=1&b=x%20y", null);
            Assert.Equal("a=1&b=x%20y", form.Body);
            Assert.StartsWith("application/x-www-form-urlencoded", form.ContentType);
            var multipart = send(HTTP_CONTENT_TYPE.FORM_DATA, "POST", "{\"a\":1,\"b\":\"x\"}", null);
            Assert.StartsWith("multipart/form-data", multipart.ContentType);
            Assert.Matches("name=\"?a\"?\\r\\n(.+\\r\\n)*\\r\\n1\\r\\n", multipart.Body);
            // A Content-Type header among the custom headers replaces the body's own.
            Assert.Equal("application/vnd.test+json", send(HTTP_CONTENT_TYPE.JSON, "POST", new { a = 1 }, new Dictionary<string, string> { { "Content-Type", "application/vnd.test+json" } }).ContentType);
            Assert.Equal("", send(HTTP_CONTENT_TYPE.JSON, "GET", "{\"a\":1}", null).Body);
        }
    }
}
