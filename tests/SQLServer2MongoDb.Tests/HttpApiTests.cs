using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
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
            // The server reads a body only when Content-Type is exactly application/json.
            var request = new HttpRequestMessage(HttpMethod.Post, _address + path) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes(json)) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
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
        public void ExecRefusesMissingAndUnknownTokens()
        {
            var body = "{\"query\":\"select 1\",\"type\":\"sql\"}";
            Assert.Equal(HttpStatusCode.Unauthorized, Post("/api/exec", body).StatusCode);

            var unknown = Post("/api/exec", body, "ey0000000000000000000000000000");
            Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);
            Assert.Equal("Token mismatch", (string)Body(unknown)["message"]);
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
    }
}
