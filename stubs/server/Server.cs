// 村务管理系统服务端的替身（stand-in）：按桌面端的调用在本机做真实的存取，供试用和测试；不是正式的 PHP 服务端。
// 传输层：HttpListener 收 /api/<脚本>.php?act=…，答 {code,msg,data,count}；下载答原始字节，出错时答非 2xx。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public sealed class Fail : Exception
    {
        public int Code;
        public Fail(string msg, int code = 1) : base(msg) { Code = code; }
    }

    public sealed class Upload
    {
        public string Name = "", FileName = "";
        public byte[] Data = new byte[0];
    }

    // 接口的答复：Data 放进 data；Count 放进 count；有 Bytes 时直接下发文件。
    public sealed class Reply
    {
        public object Data;
        public int Count;
        public string Msg = "ok";
        public byte[] Bytes;
        public string ContentType = "application/octet-stream", FileName = "";

        public static Reply Ok(object data, string msg = "ok") { return new Reply { Data = data, Msg = msg }; }
        public static Reply Rows(IEnumerable<JObject> rows, int count) { return new Reply { Data = new JArray(rows), Count = count }; }
        // 分页的列表：页码过了末页就答末页（客户端删空末页后仍按原页码取，再把页码降到末页）
        public static Reply Page(List<JObject> rows, int page, int limit, Func<JObject, JObject> map = null)
        {
            page = Math.Min(page, Math.Max(1, (rows.Count + limit - 1) / limit));
            return Rows(rows.Skip((page - 1) * limit).Take(limit).Select(map ?? (r => r)), rows.Count);
        }
        public static Reply File(byte[] bytes, string fileName, string type = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
        { return new Reply { Bytes = bytes, FileName = fileName, ContentType = type }; }
    }

    // 一次请求：参数、上传的文件、登录身份。
    public sealed class Ctx
    {
        public string Script = "", Act = "", Ip = "", Token = "";
        public readonly Dictionary<string, string> Args = new Dictionary<string, string>();
        public readonly Dictionary<string, Upload> Files = new Dictionary<string, Upload>();
        public JObject User;     // 没登录时为 null
        public JObject Session;  // tokens 表里的那一行
        public int SiteId { get { return Session == null ? 0 : (int)Session["site_id"]; } }
        public string Role { get { return User == null ? "" : (string)User["role"]; } }

        public bool Has(string k) { return Args.ContainsKey(k); }
        public string Arg(string k, string def = "") { string v; return Args.TryGetValue(k, out v) ? v : def; }
        public int Int(string k, int def = 0) { int n; return int.TryParse(Arg(k), out n) ? n : def; }
        public double Num(string k) { return Db.Num(Arg(k)); }

        // 筛选值："" 与「全部」都是不筛
        public string Filter(string k) { string v = Arg(k).Trim(); return v == "全部" ? "" : v; }

        // ids[0]、ids[1] …
        public List<string> List(string name)
        {
            List<string> r = new List<string>();
            foreach (KeyValuePair<string, string> kv in Args)
                if (kv.Key.StartsWith(name + "[") && kv.Key.EndsWith("]")) r.Add(kv.Value);
            return r;
        }

        public List<int> Ids(string name = "ids")
        {
            List<int> r = new List<int>();
            foreach (string s in List(name)) { int n; if (int.TryParse(s, out n)) r.Add(n); }
            return r;
        }

        // values[key] → key
        public Dictionary<string, string> Map(string name)
        {
            Dictionary<string, string> r = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in Args)
                if (kv.Key.StartsWith(name + "[") && kv.Key.EndsWith("]")) r[kv.Key.Substring(name.Length + 1, kv.Key.Length - name.Length - 2)] = kv.Value;
            return r;
        }

        public void Need(params string[] roles)
        {
            if (User == null) throw new Fail("登录已失效，请重新登录", 401);
            if (roles.Length > 0 && Array.IndexOf(roles, Role) < 0) throw new Fail("没有权限做这个操作");
        }

        // 每次改动都记一行操作日志
        public void Log(string module, string action, string detail)
        {
            JObject r = new JObject();
            r["site_id"] = SiteId;
            r["created_at"] = Db.Now();
            r["admin_id"] = User == null ? 0 : (int)User["id"];
            r["admin_name"] = User == null ? "" : (string)User["username"];
            r["module"] = module;
            r["action"] = action;
            r["detail"] = detail;
            r["ip"] = Ip;
            Db.Insert("logs", r);
        }
    }

    public static class Server
    {
        // 各 php 脚本由哪段代码答
        static readonly Dictionary<string, Func<Ctx, object>> 脚本 = new Dictionary<string, Func<Ctx, object>>
        {
            { "mobile", Mobile.Handle },
            { "villager", Rosters.Handle }, { "party", Rosters.Handle }, { "retired", Rosters.Handle },
            { "disabled", Rosters.Handle }, { "welfare", Rosters.Handle }, { "land", Rosters.Handle },
            { "insurance", Rosters.Handle }, { "photo", Photos.Handle },
            { "template", Templates.Handle },
            { "system", SystemActs.Handle }, { "sites", Sites.Handle }, { "param", Params.Handle },
            { "import", Import.Handle }, { "report", Report.Handle },
        };

        static HttpListener _http;
        static Thread _loop;

        public static void Start(int port, string dataDir)
        {
            Db.Open(dataDir);
            _http = new HttpListener();
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _http.Start();
            _loop = new Thread(Loop) { IsBackground = true, Name = "stub-server" };
            _loop.Start();
        }

        public static void Stop()
        {
            try { if (_http != null) _http.Stop(); } catch (Exception) { }
            _http = null;
        }

        static void Loop()
        {
            HttpListener http = _http;
            while (http != null && http.IsListening)
            {
                HttpListenerContext hc;
                try { hc = http.GetContext(); }
                catch (Exception) { return; }
                lock (Db.Lock)
                {
                    try { Answer(hc); }
                    catch (Exception) { }
                    finally { try { hc.Response.Close(); } catch (Exception) { } }
                }
            }
        }

        static void Answer(HttpListenerContext hc)
        {
            Ctx c = new Ctx();
            c.Ip = hc.Request.RemoteEndPoint == null ? "" : hc.Request.RemoteEndPoint.Address.ToString();
            Parse(hc.Request.Url.Query.TrimStart('?'), c.Args);
            byte[] body;
            using (MemoryStream ms = new MemoryStream()) { hc.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
            string type = hc.Request.ContentType ?? "";
            if (type.StartsWith("multipart/form-data")) Multipart(body, type, c);
            else if (body.Length > 0) Parse(Encoding.UTF8.GetString(body), c.Args);
            c.Act = c.Arg("act");
            string path = hc.Request.Url.AbsolutePath;
            string file = Path.GetFileName(path);
            c.Script = file.EndsWith(".php") ? file.Substring(0, file.Length - 4) : file;

            string auth = hc.Request.Headers["Authorization"] ?? "";
            c.Token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : c.Arg("_cw_token");
            Auth.Attach(c);

            Reply r;
            try
            {
                Func<Ctx, object> h;
                if (!脚本.TryGetValue(c.Script, out h)) throw new Fail("没有这个接口：" + path, 404);
                if (c.Script == "villager" && Array.IndexOf(Import.Acts, c.Act) >= 0) h = Import.Handle;
                object o = h(c);
                r = o as Reply ?? Reply.Ok(o);
            }
            catch (Fail f)
            {
                if (IsDownload(c)) { Send(hc, 400 + (f.Code == 401 ? 1 : 0), Encoding.UTF8.GetBytes(f.Message), "text/plain; charset=utf-8"); return; }
                SendJson(hc, f.Code, f.Message, null, 0);
                return;
            }
            catch (Exception e)
            {
                if (IsDownload(c)) { Send(hc, 500, Encoding.UTF8.GetBytes(e.Message), "text/plain; charset=utf-8"); return; }
                SendJson(hc, 500, "服务器出错：" + e.Message, null, 0);
                return;
            }
            if (r.Bytes != null)
            {
                if (r.FileName != "") hc.Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(r.FileName));
                Send(hc, 200, r.Bytes, r.ContentType);
                return;
            }
            SendJson(hc, 0, r.Msg, r.Data, r.Count);
        }

        // 下载类的动作出错时答非 2xx（DownloadBytes 认这个）
        static bool IsDownload(Ctx c)
        {
            return c.Act.EndsWith("export") || c.Act == "template" || c.Act == "backup_download" || c.Act == "raw"
                || (c.Script == "mobile" && c.Act == "" && c.Has("id"));
        }

        static void SendJson(HttpListenerContext hc, int code, string msg, object data, int count)
        {
            JObject o = new JObject();
            o["code"] = code;
            o["msg"] = msg;
            o["data"] = data == null ? JValue.CreateNull() : JToken.FromObject(data);
            o["count"] = count;
            Send(hc, 200, Encoding.UTF8.GetBytes(o.ToString(Formatting.None)), "application/json; charset=utf-8");
        }

        static void Send(HttpListenerContext hc, int status, byte[] b, string type)
        {
            hc.Response.StatusCode = status;
            hc.Response.ContentType = type;
            hc.Response.ContentLength64 = b.Length;
            hc.Response.OutputStream.Write(b, 0, b.Length);
        }

        static void Parse(string s, Dictionary<string, string> into)
        {
            foreach (string part in s.Split('&'))
            {
                if (part == "") continue;
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq);
                string v = eq < 0 ? "" : part.Substring(eq + 1);
                into[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
        }

        // multipart/form-data：普通字段进 Args，文件进 Files
        static void Multipart(byte[] body, string type, Ctx c)
        {
            int bi = type.IndexOf("boundary=");
            if (bi < 0) return;
            byte[] sep = Encoding.ASCII.GetBytes("--" + type.Substring(bi + 9).Trim('"'));
            int pos = IndexOf(body, sep, 0);
            while (pos >= 0)
            {
                int start = pos + sep.Length + 2;
                int next = IndexOf(body, sep, start);
                if (next < 0 || start >= body.Length) break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int dataStart = headEnd + 4, dataLen = next - 2 - dataStart;
                string name = Between(head, "name=\"", "\"");
                if (head.Contains("filename=\""))
                {
                    Upload u = new Upload { Name = name, FileName = Between(head, "filename=\"", "\""), Data = new byte[Math.Max(0, dataLen)] };
                    Array.Copy(body, dataStart, u.Data, 0, u.Data.Length);
                    c.Files[name] = u;
                }
                else c.Args[name] = Encoding.UTF8.GetString(body, dataStart, Math.Max(0, dataLen));
                pos = next;
            }
        }

        static string Between(string s, string a, string b)
        {
            int i = s.IndexOf(a);
            if (i < 0) return "";
            i += a.Length;
            int j = s.IndexOf(b, i);
            return j < 0 ? s.Substring(i) : s.Substring(i, j - i);
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = Math.Max(0, from); i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
