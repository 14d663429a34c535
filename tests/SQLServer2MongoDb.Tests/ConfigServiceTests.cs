using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Models;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    /// <summary>
    /// Save config / Get config as far as they run without WPF: the requests LoginApiWindow,
    /// SaveConfigWindow and GetConfigWindow send through HttpController, to the config-service
    /// stand-in started on the port of the test's App.config, read back with ApiResponse.
    /// </summary>
    public class ConfigServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "configservice-" + Guid.NewGuid().ToString("N"));
        private readonly Process _service;

        public ConfigServiceTests()
        {
            string build = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "ConfigService", "bin", "Debug", "net48");
            Directory.CreateDirectory(_folder);
            foreach (string file in new[] { "ConfigService.exe", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(build, file), Path.Combine(_folder, file));
            }
            string exe = Path.Combine(_folder, "ConfigService.exe");
            bool isMono = Type.GetType("Mono.Runtime") != null;
            _service = Process.Start(new ProcessStartInfo(isMono ? "mono" : exe, (isMono ? "\"" + exe + "\" " : "") + "5081 tester secret")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _service.StandardOutput.ReadLine(); // "listening on ..."
        }

        public void Dispose()
        {
            _service.Kill();
            _service.WaitForExit();
            Thread.Sleep(200);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ASavedConfigurationLoadsBackOnlyWithAToken()
        {
            var refused = ApiResponse.Parse(HttpController.SendGetRequest("/app/sync/sconfig", null, null).Data);
            Assert.Equal(401, refused.statusCode);
            Assert.Equal("Unauthorized", refused.message);

            var sent = HttpController.SendPostRequest("/app/auth/login", new { username = "tester", password = "secret" }, null);
            Assert.Equal(RESULT_ENUM.RS_OK, sent.Result);
            var login = ApiResponse.Parse(sent.Data);
            Assert.Equal((int)ApiResponse.StatusCode.OK, login.statusCode);
            string token = (string)login.data;

            var saved = HttpController.SendPostRequest("/app/sync/config",
                new { user_id = 1, configName = "nightly", config = "{\"QueryList\":[]}", num_config = 2 }, token);
            Assert.Equal((int)ApiResponse.StatusCode.OK, ApiResponse.Parse(saved.Data).statusCode);

            var list = ApiResponse.Parse(HttpController.SendGetRequest("/app/sync/sconfig", null, token).Data);
            var entry = ((JArray)list.data).Single();
            Assert.Equal("nightly", (string)entry["name"]);
            Assert.Equal(2, (int)entry["num_config"]);

            var one = ApiResponse.Parse(HttpController.SendGetRequest("/app/sync/getConfigById?id=" + (string)entry["id"], null, token).Data);
            Assert.Equal("{\"QueryList\":[]}", (string)((JObject)one.data)["config"]);
        }
    }
}
