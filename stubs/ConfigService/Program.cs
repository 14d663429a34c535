// Stand-in for the program maker's config web service (which cannot be had). It serves what
// SaveConfigWindow, GetConfigWindow and LoginApiWindow call, on 127.0.0.1:
//   POST /app/auth/login {username, password}  -> data: token (only the user given on the command line)
//   POST /app/sync/config {configName, config, num_config} -> stores the config with a new id
//   GET  /app/sync/sconfig                      -> data: [{id, name, num_config}] (no config text)
//   GET  /app/sync/getConfigById?id=            -> data: {id, name, config, num_config}
// Every answer is the envelope {statusCode, message, data}, sent with HTTP status 200 because the
// program reads the status from the envelope; the sync calls answer {statusCode: 401, message:
// "Unauthorized"} without a valid "Authorization: Bearer <token>". Tokens live in memory; configs
// are kept in configs.json beside the executable.
// Usage: mono ConfigService.exe <port> <user name> <password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ConfigService
{
    public class StoredConfig
    {
        public string id { get; set; }
        public string name { get; set; }
        public string config { get; set; }
        public int num_config { get; set; }
    }

    public class Answer
    {
        public int statusCode { get; set; }
        public string message { get; set; }
        public object data { get; set; }
    }

    public static class Program
    {
        private static string _userName;
        private static string _password;
        private static readonly HashSet<string> _tokens = new HashSet<string>();
        private static readonly string _storePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configs.json");
        private static List<StoredConfig> _configs;

        public static int Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: ConfigService.exe <port> <user name> <password>");
                return 1;
            }
            _userName = args[1];
            _password = args[2];
            _configs = File.Exists(_storePath)
                ? JsonConvert.DeserializeObject<List<StoredConfig>>(File.ReadAllText(_storePath)) ?? new List<StoredConfig>()
                : new List<StoredConfig>();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Config service stand-in listening on http://127.0.0.1:" + port + "/, configs in " + _storePath);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Answer answer;
                try
                {
                    answer = Handle(context.Request);
                }
                catch (Exception ex)
                {
                    answer = Envelope(400, ex.Message, null);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + answer.statusCode);
            }
        }

        private static Answer Envelope(int statusCode, string message, object data)
        {
            return new Answer() { statusCode = statusCode, message = message, data = data };
        }

        private static Answer Handle(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "POST" && path == "/app/auth/login")
            {
                JObject body = ReadBody(request);
                if ((string)body["username"] != _userName || (string)body["password"] != _password)
                {
                    return Envelope(401, "Wrong user name or password", null);
                }
                string token = Guid.NewGuid().ToString("N");
                _tokens.Add(token);
                return Envelope(200, "OK", token);
            }
            if (!path.StartsWith("/app/sync/"))
            {
                return Envelope(404, "Not found", null);
            }

            string auth = request.Headers["Authorization"];
            if (auth == null || !auth.StartsWith("Bearer ") || !_tokens.Contains(auth.Substring(7).Trim()))
            {
                return Envelope(401, "Unauthorized", null);
            }

            if (request.HttpMethod == "POST" && path == "/app/sync/config")
            {
                JObject body = ReadBody(request);
                string name = (string)body["configName"];
                string text = (string)body["config"];
                if (string.IsNullOrWhiteSpace(name) || text == null)
                {
                    return Envelope(400, "configName and config are required", null);
                }
                StoredConfig config = new StoredConfig()
                {
                    id = ((_configs.Count == 0 ? 0 : _configs.Max(x => int.Parse(x.id))) + 1).ToString(),
                    name = name,
                    config = text,
                    num_config = (int?)body["num_config"] ?? 0
                };
                _configs.Add(config);
                File.WriteAllText(_storePath, JsonConvert.SerializeObject(_configs, Formatting.Indented));
                return Envelope(200, "OK", "Config \"" + name + "\" saved with id " + config.id);
            }
            if (request.HttpMethod == "GET" && path == "/app/sync/sconfig")
            {
                return Envelope(200, "OK", _configs.Select(x => new { x.id, x.name, x.num_config }).ToList());
            }
            if (request.HttpMethod == "GET" && path == "/app/sync/getConfigById")
            {
                StoredConfig config = _configs.Find(x => x.id == request.QueryString["id"]);
                if (config == null)
                {
                    return Envelope(404, "Config not found", null);
                }
                return Envelope(200, "OK", config);
            }
            return Envelope(404, "Not found", null);
        }

        private static JObject ReadBody(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }
    }
}
