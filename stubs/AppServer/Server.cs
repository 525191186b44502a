// Stand-in for the app's server: statistics, log upload, app lists, subscribe state and the apps' files, on loopback only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AppServer
{
    /// <summary>One user's record for one app (mid, union_id, cid).</summary>
    public class UserRecord
    {
        public string Mid, UnionId, Cid, OpenId, ActivateTime, LastUseTime, UseProgress = "", Other = "";
        public int UsedTime;
    }

    /// <summary>
    /// GET /res/path answers the file res/path beside the data file (the apps' files, images); every other request is
    /// answered with {"errno":0|n,"errmsg":"...","data":...}. The app lists, purchases and subscriptions
    /// come from the data file; everything else is kept in memory for the server's lifetime (across Stop and Start).
    /// </summary>
    public class Server
    {
        private readonly JObject store;
        private readonly string resFolder;
        private readonly object gate = new object();
        private HttpListener listener;
        /// <summary>Download count per "mid/cid".</summary>
        public readonly Dictionary<string, int> Downloads = new Dictionary<string, int>();
        /// <summary>User records by openId.</summary>
        public readonly Dictionary<string, UserRecord> Users = new Dictionary<string, UserRecord>();
        /// <summary>Uploaded log files by id.</summary>
        public readonly Dictionary<int, byte[]> Files = new Dictionary<int, byte[]>();
        /// <summary>Log file ids linked to each union_id.</summary>
        public readonly Dictionary<string, List<int>> Logs = new Dictionary<string, List<int>>();

        public string BaseUrl { get; private set; }

        public Server(string dataFile)
        {
            store = JObject.Parse(File.ReadAllText(dataFile));
            resFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "res");
        }

        public void Start(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            HttpListener l = listener = new HttpListener();
            l.Prefixes.Add(BaseUrl);
            l.Start();
            Task.Run(() => Serve(l));
        }

        public void Stop()
        {
            listener.Close();
        }

        private async Task Serve(HttpListener l)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await l.GetContextAsync(); }
                catch (Exception) { return; } // closed by Stop
                Answer(ctx);
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            if (AnswerFile(ctx))
                return;
            JObject reply;
            try
            {
                MemoryStream ms = new MemoryStream();
                req.InputStream.CopyTo(ms);
                byte[] body = ms.ToArray();
                lock (gate)
                {
                    switch (req.HttpMethod + " " + req.Url.AbsolutePath)
                    {
                        case "GET /updateAppDownloadCount": reply = CountDownload(req.QueryString["mid"], req.QueryString["cid"]); break;
                        case "PUT /getAppUserInfo": reply = GetUser(Json(body)); break;
                        case "PUT /updateAppUserInfo": reply = UpdateUser(Json(body)); break;
                        case "POST /uploadLogFile": reply = UploadLog(FormFile(req.ContentType, body)); break;
                        case "POST /saveUpdateLog": reply = SaveLog(FormFile(req.ContentType, body)); break;
                        case "PUT /getFreeAppList": reply = AppList(Json(body), true); break;
                        case "PUT /getAppList": reply = AppList(Json(body), false); break;
                        case "PUT /getSubscribeState": reply = Subscribe(Json(body)); break;
                        default: ctx.Response.StatusCode = 404; reply = Error(404, "no such request: " + req.HttpMethod + " " + req.Url.AbsolutePath); break;
                    }
                }
            }
            catch (Exception e) // a body the request can't be read from
            {
                ctx.Response.StatusCode = 400;
                reply = Error(400, "bad request: " + e.Message);
            }
            byte[] text = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = text.Length;
            ctx.Response.OutputStream.Write(text, 0, text.Length);
            ctx.Response.Close();
        }

        /// <summary>Sends res/path for GET /res/path when that file exists.</summary>
        private bool AnswerFile(HttpListenerContext ctx)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            string file = path.StartsWith("/res/") ? resFolder + path.Substring(4) : null;
            if (ctx.Request.HttpMethod != "GET" || !File.Exists(file))
                return false;
            byte[] data = File.ReadAllBytes(file);
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
            return true;
        }

        private static JObject Json(byte[] body)
        {
            return JObject.Parse(Encoding.UTF8.GetString(body));
        }

        private static JObject Ok(JToken data)
        {
            return new JObject { ["errno"] = 0, ["errmsg"] = "", ["data"] = data };
        }

        private static JObject Error(int errno, string errmsg)
        {
            return new JObject { ["errno"] = errno, ["errmsg"] = errmsg };
        }

        private static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private JObject CountDownload(string mid, string cid)
        {
            if (string.IsNullOrEmpty(mid) || string.IsNullOrEmpty(cid))
                return Error(1, "mid and cid are required");
            string key = mid + "/" + cid;
            Downloads.TryGetValue(key, out int count);
            Downloads[key] = ++count;
            return Ok(new JObject { ["cid"] = cid, ["count"] = count });
        }

        /// <summary>The user's record for the app, made with a new openId on first use.</summary>
        private JObject GetUser(JObject j)
        {
            string mid = (string)j["mid"], unionId = (string)j["union_id"], cid = (string)j["cid"];
            if (string.IsNullOrEmpty(mid) || string.IsNullOrEmpty(unionId) || string.IsNullOrEmpty(cid))
                return Error(1, "mid, union_id and cid are required");
            UserRecord u = Users.Values.FirstOrDefault(r => r.Mid == mid && r.UnionId == unionId && r.Cid == cid);
            if (u == null)
            {
                string now = Now();
                u = new UserRecord { Mid = mid, UnionId = unionId, Cid = cid, OpenId = Guid.NewGuid().ToString("N"), ActivateTime = now, LastUseTime = now };
                Users[u.OpenId] = u;
            }
            return Ok(UserJson(u));
        }

        /// <summary>Adds the minutes used, stores the progress and the other data.</summary>
        private JObject UpdateUser(JObject j)
        {
            string openId = (string)j["openId"];
            if (openId == null || !Users.TryGetValue(openId, out UserRecord u))
                return Error(2, "unknown openId: " + openId);
            u.UsedTime += int.Parse((string)j["usedTime"] ?? "0");
            u.UseProgress = (string)j["useProgress"] ?? u.UseProgress;
            u.Other = (string)j["other"] ?? u.Other;
            u.LastUseTime = Now();
            return Ok(UserJson(u));
        }

        private static JObject UserJson(UserRecord u)
        {
            // percent: the share of the progress positions that are done.
            int done = u.UseProgress.Count(c => c != '0');
            return new JObject
            {
                ["openId"] = u.OpenId, ["activateTime"] = u.ActivateTime, ["lastUseTime"] = u.LastUseTime,
                ["usedTime"] = u.UsedTime.ToString(), ["useProgress"] = u.UseProgress,
                ["percent"] = (u.UseProgress.Length == 0 ? 0 : done * 100 / u.UseProgress.Length).ToString(), ["other"] = u.Other,
            };
        }

        /// <summary>Stores the file; the id, size and md5 are answered beside errno, as the app reads them.</summary>
        private JObject UploadLog(byte[] file)
        {
            if (file == null)
                return Error(3, "form field file is missing");
            int id = Files.Count + 1;
            Files[id] = file;
            JObject reply = Error(0, "");
            reply["id"] = id;
            reply["size"] = file.Length;
            reply["md5"] = Convert.ToHexStringLower(MD5.HashData(file));
            return reply;
        }

        /// <summary>Links an uploaded file to the user; form field "file" holds {mid, union_id, file_id}.</summary>
        private JObject SaveLog(byte[] file)
        {
            if (file == null)
                return Error(3, "form field file is missing");
            JObject j = Json(file);
            string unionId = (string)j["union_id"];
            if (!int.TryParse((string)j["file_id"], out int id) || !Files.ContainsKey(id))
                return Error(4, "unknown file id: " + (string)j["file_id"]);
            if (string.IsNullOrEmpty(unionId))
                return Error(1, "union_id is required");
            if (!Logs.TryGetValue(unionId, out List<int> ids))
                Logs[unionId] = ids = new List<int>();
            ids.Add(id);
            return Ok(new JObject { ["file_id"] = id, ["union_id"] = unionId });
        }

        /// <summary>The free apps of a mid, or its paid apps with Has telling whether union_id bought each.</summary>
        private JObject AppList(JObject j, bool free)
        {
            string mid = (string)j["mid"], unionId = (string)j["union_id"];
            if (string.IsNullOrEmpty(mid) || (!free && string.IsNullOrEmpty(unionId)))
                return Error(1, free ? "mid is required" : "mid and union_id are required");
            JArray list = new JArray();
            foreach (JToken app in store["apps"]?[mid] ?? new JArray())
            {
                if ((bool)app["free"] != free)
                    continue;
                string cid = (string)app["Cid"];
                list.Add(new JObject
                {
                    ["Cid"] = cid, ["Cname"] = app["Cname"], ["Url"] = app["Url"],
                    ["Has"] = free || Listed("purchases", unionId, cid),
                });
            }
            return Ok(list);
        }

        private JObject Subscribe(JObject j)
        {
            string mid = (string)j["mid"], unionId = (string)j["union_id"];
            if (string.IsNullOrEmpty(mid) || string.IsNullOrEmpty(unionId))
                return Error(1, "mid and union_id are required");
            return Ok(new JArray(new JObject { ["subscribe"] = Listed("subscriptions", unionId, mid) ? "1" : "0" }));
        }

        /// <summary>Whether the data file lists value under section[unionId].</summary>
        private bool Listed(string section, string unionId, string value)
        {
            return unionId != null && store[section]?[unionId] is JArray a && a.Any(v => (string)v == value);
        }

        /// <summary>The content of the multipart form field "file", or null.</summary>
        private static byte[] FormFile(string contentType, byte[] body)
        {
            int b = contentType == null ? -1 : contentType.IndexOf("boundary=", StringComparison.Ordinal);
            if (b < 0)
                return null;
            byte[] sep = Encoding.ASCII.GetBytes("--" + contentType.Substring(b + 9).Split(';')[0].Trim().Trim('"'));
            int at = Find(body, sep, 0);
            while (at >= 0)
            {
                int start = at + sep.Length + 2, next = Find(body, sep, start), head = Find(body, CrLf2, start);
                if (next < 0 || head < 0 || head > next)
                    return null;
                string headers = Encoding.UTF8.GetString(body, start, head - start);
                int name = headers.IndexOf("; name=", StringComparison.Ordinal);
                if (name >= 0 && headers.Substring(name + 7).Split(';', '\r')[0].Trim('"') == "file") // quoted or not
                    return body[(head + 4)..(next - 2)];
                at = next;
            }
            return null;
        }

        private static readonly byte[] CrLf2 = { 13, 10, 13, 10 };

        private static int Find(byte[] data, byte[] what, int from)
        {
            int i = from > data.Length ? -1 : data.AsSpan(from).IndexOf(what);
            return i < 0 ? -1 : i + from;
        }
    }
}
