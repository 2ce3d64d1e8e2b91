// A stand-in for the model service (sign-in, models, files, parses) and the update service (checkVersion,
// zip download): not the real thing, written from the requests the add-ins send and the replies they parse.
// Usage: ModelService.exe <port> [<folder of update zips: <version>.zip, optional <version>.txt notes>]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ModelService
{
    public class Server
    {
        private class StoredFile
        {
            public byte[] Data;
        }

        private class Model
        {
            public string Key;
            public string Name;
            public string Owner;
            public string Db;
            public DateTime Created;
            public bool Cancelled;
            public Dictionary<string, StoredFile> Files = new Dictionary<string, StoredFile>();
            public Dictionary<string, int> Groups = new Dictionary<string, int>();
        }

        private readonly string m_updatesDir;
        private readonly HttpListener m_listener = new HttpListener();
        private readonly object m_lock = new object();
        private readonly JObject m_config;
        private readonly Dictionary<string, JObject> m_tokens = new Dictionary<string, JObject>();
        private readonly Dictionary<string, Model> m_models = new Dictionary<string, Model>();
        private Thread m_thread;

        public Server(int port, string updatesDir)
        {
            m_updatesDir = updatesDir;
            string dir = Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath);
            m_config = JObject.Parse(File.ReadAllText(Path.Combine(dir, "users.json"), Encoding.UTF8));
            m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            m_listener.Start();
            m_thread = new Thread(Listen) { IsBackground = true, Name = "ModelService" };
            m_thread.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
            m_listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = m_listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                var req = ctx.Request;
                string[] segs = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                string method = req.HttpMethod;
                if (segs.Length == 4 && segs[0] == "bospersonnelservice" && segs[2] == "users" && segs[3] == "login" && method == "POST")
                    Login(ctx, segs[1]);
                else if (segs.Length >= 4 && segs.Length <= 5 && segs[0] == "norsavan3dengine" && segs[1] == "api" && segs[3] == "models")
                    Models(ctx, segs[2], segs.Length == 5 ? segs[4] : "");
                else if (segs.Length == 3 && segs[0] == "api" && segs[1] == "plugins" && segs[2] == "checkVersion" && method == "POST")
                    CheckVersion(ctx);
                else if (segs.Length == 4 && segs[0] == "api" && segs[1] == "plugins" && segs[2] == "files" && method == "GET")
                    SendZip(ctx, segs[3]);
                else
                    Reply(ctx, "NOT_FOUND", "接口不存在", null);
            }
            catch (Exception ex)
            {
                try { Reply(ctx, "SYSTEM_ERROR", ex.Message, null); } catch (Exception) { }
            }
        }

        private static void Reply(HttpListenerContext ctx, string code, string message, object data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { code, message, data }));
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static string Now(DateTime t)
        {
            return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // ---------- sign-in ----------

        private void Login(HttpListenerContext ctx, string appKey)
        {
            var form = ParseMultipart(ctx.Request);
            string name = form.ContainsKey("name") ? form["name"].Text : "";
            string password = form.ContainsKey("password") ? form["password"].Text : "";
            if (!m_config["appKeys"].Values<string>().Contains(appKey))
            {
                Reply(ctx, "APP_NO_EXIST_ERROR", "应用不存在", null);
                return;
            }
            var user = m_config["users"].Children<JObject>().FirstOrDefault(u => (string)u["name"] == name);
            if (user == null)
            {
                Reply(ctx, "USER_NO_EXIST", "用户不存在", null);
                return;
            }
            if ((string)user["password"] != password)
            {
                Reply(ctx, "LOGIN_ERROR", "用户名或密码错误", null);
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            lock (m_lock)
            {
                m_tokens[token] = user;
            }
            var userData = (JObject)user.DeepClone();
            userData.Remove("password");
            userData.Remove("modelDb");
            userData["lastLoginTime"] = Now(DateTime.Now);
            Reply(ctx, "SUCCESS", "登录成功", new
            {
                access_token = token,
                expires = "86400",
                isFirstLogin = "false",
                modelDb = user["modelDb"],
                user = userData
            });
        }

        // ---------- model service ----------

        private void Models(HttpListenerContext ctx, string db, string sub)
        {
            var req = ctx.Request;
            string token = req.Headers["Authorization"] ?? "";
            string route = req.HttpMethod + " " + sub;
            lock (m_lock)
            {
                JObject user;
                if (!m_tokens.TryGetValue(token, out user))
                {
                    Reply(ctx, "ACCOUNT_NO_EXIST", "账户不存在或登录已过期", null);
                    return;
                }
                string owner = (string)user["name"];
                if (route == "POST ")
                {
                    var body = ReadJson(req);
                    var model = new Model
                    {
                        Key = Guid.NewGuid().ToString("N"),
                        Name = (string)body["modelName"],
                        Owner = owner,
                        Db = db,
                        Created = DateTime.Now
                    };
                    m_models[model.Key] = model;
                    Reply(ctx, "SUCCESS", "创建成功", new { modelKey = model.Key, type = "model" });
                }
                else if (route == "GET list")
                {
                    var list = m_models.Values.Where(m => m.Owner == owner && m.Db == db).OrderBy(m => m.Created).Select(m => new
                    {
                        modelName = m.Name,
                        modelKey = m.Key,
                        modelSize = (m.Files.Values.Sum(f => (long)f.Data.Length) / 1048576.0).ToString("0.00", CultureInfo.InvariantCulture),
                        // "0" parsing, "3" once the 单文件 group is parsed, "4" cancelled.
                        status = m.Cancelled ? "4" : m.Groups.ContainsKey("单文件") ? "3" : "0",
                        timestamp = Now(m.Created)
                    }).ToArray();
                    Reply(ctx, "SUCCESS", "查询成功", list);
                }
                else if (route == "POST files" || route == "POST parses" || route == "GET status" || route == "POST cancel")
                {
                    ModelCall(ctx, route, owner, db);
                }
                else
                {
                    Reply(ctx, "NOT_FOUND", "接口不存在", null);
                }
            }
        }

        // Calls that name a model: by form field, query string or JSON body.
        private void ModelCall(HttpListenerContext ctx, string route, string owner, string db)
        {
            var req = ctx.Request;
            Dictionary<string, Part> form = null;
            JObject body = null;
            string key;
            if (route == "POST files")
            {
                form = ParseMultipart(req);
                key = form.ContainsKey("modelKey") ? form["modelKey"].Text : null;
            }
            else if (req.HttpMethod == "GET")
            {
                key = req.QueryString["modelKey"];
            }
            else
            {
                body = ReadJson(req);
                key = (string)body["modelKey"];
            }
            Model model;
            if (key == null || !m_models.TryGetValue(key, out model) || model.Owner != owner || model.Db != db)
            {
                Reply(ctx, "MODEL_NO_EXIST", "模型不存在", null);
                return;
            }
            switch (route)
            {
                case "POST files":
                    {
                        if (!form.ContainsKey("file"))
                        {
                            Reply(ctx, "MISSING_REQUIRED_PARAMETERS", "缺少文件", null);
                            return;
                        }
                        string fileKey = Guid.NewGuid().ToString("N");
                        model.Files[fileKey] = new StoredFile { Data = form["file"].Data };
                        Reply(ctx, "SUCCESS", "上传成功", new { key = fileKey });
                        return;
                    }
                case "POST parses":
                    {
                        string type = (string)body["type"];
                        string group = (string)(type == "drawing" ? body["drawingName"] : body["familyName"]) ?? "";
                        model.Groups[group] = 2;
                        Reply(ctx, "SUCCESS", "解析请求已接收", new
                        {
                            percetage = "100",
                            remark = type + ":" + group,
                            modelKey = model.Key,
                            status = "2",
                            timestamp = Now(DateTime.Now)
                        });
                        return;
                    }
                case "GET status":
                    {
                        // A flat object, group name -> status, empty before any parse; NetMethods strips quotes/braces
                        // and splits on ',' and ':'.
                        JObject data = new JObject();
                        foreach (var g in model.Groups)
                            data[g.Key] = g.Value;
                        Reply(ctx, "SUCCESS", "查询成功", data);
                        return;
                    }
                default: // POST cancel
                    model.Cancelled = true;
                    Reply(ctx, "SUCCESS", "取消成功", new { remark = "已取消解析" });
                    return;
            }
        }

        // ---------- update service ----------

        private void CheckVersion(HttpListenerContext ctx)
        {
            var body = ReadJson(ctx.Request);
            string asked = (string)body["version"] ?? "";
            string newest = null;
            if (!string.IsNullOrEmpty(m_updatesDir) && Directory.Exists(m_updatesDir))
            {
                foreach (string zip in Directory.GetFiles(m_updatesDir, "*.zip"))
                {
                    string v = Path.GetFileNameWithoutExtension(zip);
                    if (newest == null || CompareVersions(v, newest) > 0)
                        newest = v;
                }
            }
            if (newest == null || CompareVersions(newest, asked) <= 0)
            {
                Reply(ctx, "SUCCESS", "已是最新版本", null);
                return;
            }
            string zipPath = Path.Combine(m_updatesDir, newest + ".zip");
            string notes = Path.Combine(m_updatesDir, newest + ".txt");
            Reply(ctx, "SUCCESS", "有新版本", new
            {
                id = newest,
                version = newest,
                url = ctx.Request.Url.GetLeftPart(UriPartial.Authority) + "/api/plugins/files/" + Uri.EscapeDataString(newest + ".zip"),
                updateDate = File.GetLastWriteTime(zipPath).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                updates = File.Exists(notes) ? File.ReadAllText(notes, Encoding.UTF8) : "",
                type = (string)body["type"]
            });
        }

        private void SendZip(HttpListenerContext ctx, string name)
        {
            string path = string.IsNullOrEmpty(m_updatesDir) ? null : Path.Combine(m_updatesDir, Path.GetFileName(name));
            if (path == null || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                // The one non-200 reply: a download of a zip that is not there.
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }
            byte[] bytes = File.ReadAllBytes(path);
            ctx.Response.ContentType = "application/zip";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // Same rule as the loader: four dot-separated integers, missing or non-numeric parts count as 0.
        private static int CompareVersions(string a, string b)
        {
            string[] sa = a.Split('.'), sb = b.Split('.');
            for (int i = 0; i < 4; i++)
            {
                int x = 0, y = 0;
                if (i < sa.Length) int.TryParse(sa[i], out x);
                if (i < sb.Length) int.TryParse(sb[i], out y);
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }

        // ---------- request bodies ----------

        private class Part
        {
            public byte[] Data;
            public string Text { get { return Encoding.UTF8.GetString(Data); } }
        }

        private static byte[] ReadBody(HttpListenerRequest req)
        {
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static JObject ReadJson(HttpListenerRequest req)
        {
            string text = Encoding.UTF8.GetString(ReadBody(req));
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
        }

        // multipart/form-data: parts between "--boundary" lines, headers then a blank line, then the raw bytes.
        private static Dictionary<string, Part> ParseMultipart(HttpListenerRequest req)
        {
            var parts = new Dictionary<string, Part>();
            var m = Regex.Match(req.ContentType ?? "", "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (!m.Success)
                return parts;
            byte[] body = ReadBody(req);
            byte[] first = Encoding.ASCII.GetBytes("--" + m.Groups[1].Value);
            byte[] delim = Encoding.ASCII.GetBytes("\r\n--" + m.Groups[1].Value);
            byte[] blank = Encoding.ASCII.GetBytes("\r\n\r\n");
            int pos = IndexOf(body, first, 0);
            if (pos < 0)
                return parts;
            pos += first.Length;
            while (pos + 2 <= body.Length && !(body[pos] == '-' && body[pos + 1] == '-'))
            {
                int start = pos + 2; // skip CRLF after the boundary
                int headEnd = IndexOf(body, blank, start);
                int next = IndexOf(body, delim, start);
                if (headEnd < 0 || next < 0 || headEnd > next)
                    break;
                string headers = Encoding.UTF8.GetString(body, start, headEnd - start);
                var name = Regex.Match(headers, "(?:^|;)\\s*name=\"?([^\";\\r\\n]*)\"?", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                int dataStart = headEnd + blank.Length;
                var data = new byte[next - dataStart];
                Buffer.BlockCopy(body, dataStart, data, 0, data.Length);
                if (name.Success)
                    parts[name.Groups[1].Value] = new Part { Data = data };
                pos = next + delim.Length;
            }
            return parts;
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j])
                    j++;
                if (j == needle.Length)
                    return i;
            }
            return -1;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            var server = new Server(port, args.Length > 1 ? args[1] : null);
            server.Start();
            Console.WriteLine("ModelService listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
