using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.WebServer;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    /// <summary>
    /// The built-in HTTP API, started as Global.StartWebServer does, on a free loopback port.
    /// </summary>
    [Collection("AppData")]
    public class HttpApiTests : IDisposable
    {
        private readonly HttpClient _client = new HttpClient();
        private readonly string _address;

        public HttpApiTests(AppDataFixture appData)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            GeneralSetting.Instance.SettingData.ApiUsername = "admin";
            GeneralSetting.Instance.SettingData.ApiPassword = "secret";
            MyHttpServer.Instance.Start(port);
            _address = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            MyHttpServer.Instance.Stop();
            _client.Dispose();
        }

        private HttpResponseMessage Post(string path, string json, string token = null)
        {
            // Sent as HttpClient sends JSON: Content-Type application/json with a charset.
            var request = new HttpRequestMessage(HttpMethod.Post, _address + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            if (token != null)
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            }
            return _client.SendAsync(request).Result;
        }

        private static JObject Body(HttpResponseMessage response)
        {
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        private string Login()
        {
            var response = Post("/api/auth", "{\"username\":\"admin\",\"password\":\"secret\"}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (string)Body(response)["accessToken"];
        }

        [Fact]
        public void AuthIssuesATokenOnlyForTheConfiguredCredentials()
        {
            Assert.False(string.IsNullOrEmpty(Login()));

            var wrong = Post("/api/auth", "{\"username\":\"admin\",\"password\":\"nope\"}");
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            Assert.Equal("Username or password incorrect", (string)Body(wrong)["message"]);

            var missing = Post("/api/auth", "{\"username\":\"admin\"}");
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            Assert.Equal("password is required", (string)Body(missing)["message"]);
        }

        [Fact]
        public void ExecRefusesMissingUnknownAndExpiredTokens()
        {
            var body = "{\"query\":\"select 1\",\"type\":\"sql\"}";
            Assert.Equal(HttpStatusCode.Unauthorized, Post("/api/exec", body).StatusCode);

            var unknown = Post("/api/exec", body, "ey0000000000000000000000000000");
            Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);
            Assert.Equal("Token mismatch", (string)Body(unknown)["message"]);

            var token = Login();
            var tokens = (System.Collections.Generic.Dictionary<string, DateTime>)typeof(Route).GetField("_tokens", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            tokens[token] = DateTime.Now.AddHours(-13);
            Assert.Equal(HttpStatusCode.Unauthorized, Post("/api/exec", body, token).StatusCode);
        }

        [Fact]
        public void ExecRefusesWriteStatementsAndUnknownServerTypes()
        {
            var token = Login();

            var insert = Post("/api/exec", "{\"query\":\"insert into t values (1)\",\"type\":\"sql\"}", token);
            Assert.Equal(HttpStatusCode.BadRequest, insert.StatusCode);
            Assert.Equal("Query not support", (string)Body(insert)["message"]);

            var mongo = Post("/api/exec", "{\"query\":\"select 1\",\"type\":\"mongo\"}", token);
            Assert.Equal(HttpStatusCode.BadRequest, mongo.StatusCode);
            Assert.Equal("Server type not support", (string)Body(mongo)["message"]);
        }

        [Fact]
        public void RootAnswersTheWelcomeText()
        {
            var response = _client.GetAsync(_address + "/").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.StartsWith("Welcome to", response.Content.ReadAsStringAsync().Result);
        }

        private class ImageServer : SimpleHttpServer
        {
            protected override FQHttpResponse ProcessRequest(HttpListenerContext context)
            {
                return FQHttpResponse.ImageJPG(new byte[] { 1, 2, 3 }, new DateTime(2026, 1, 2, 3, 4, 5));
            }
        }

        [Fact]
        public void AResponseWithABodyKeepsItsLastModifiedHeader()
        {
            var server = new ImageServer();
            server.Start(MyHttpServer.Instance.Port + 1);
            try
            {
                var response = _client.GetAsync("http://127.0.0.1:" + server.Port + "/").Result;
                Assert.Equal(new byte[] { 1, 2, 3 }, response.Content.ReadAsByteArrayAsync().Result);
                Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), response.Content.Headers.LastModified.Value.DateTime);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void TheServerStartsOnceItsPortIsFreed()
        {
            MyHttpServer.Instance.Stop();
            var occupier = new TcpListener(IPAddress.Any, MyHttpServer.Instance.Port);
            occupier.Start();
            MyHttpServer.Instance.Start(MyHttpServer.Instance.Port);
            occupier.Stop();

            Thread.Sleep(6000);
            Assert.Equal(HttpStatusCode.OK, _client.GetAsync(_address + "/").Result.StatusCode);
        }
    }
}
