/*
 * Wraps every call the desktop client makes to the server's HTTP API behind one shared instance,
 * which holds the configuration, the bearer token and the cached profile. Most public methods name
 * a server script and an action, then go through Call. Call adds the act parameter and sends a GET
 * or a form-encoded POST through Send, which turns the JSON envelope of code, msg, data and count
 * into an ApiResult or an ApiException. Binary downloads skip that envelope through DownloadBytes,
 * while photo and file uploads build multipart bodies by hand and read replies through the same
 * body reader. Server address input is cleaned by Normalize and, when no scheme is typed, probed
 * over https first and http second, and login stores the token that every later request carries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;

namespace Talvira
{
    public sealed class Api
    {
        /// <summary>
        /// Sent as the User-Agent suffix on every request and as app_version on login.
        /// </summary>
        public const string Version = "1.0.7";
        /// <summary>
        /// Combined with the machine name to form the device_name sent on login.
        /// </summary>
        public const string DeviceName = "Windows 桌面端";

        /// <summary>
        /// Created once when the type initializes; all other code reaches the API through this
        /// field.
        /// </summary>
        public static readonly Api I = new Api();

        /// <summary>
        /// Holds Server, Token, ExpireAt, UserName, DeviceId and AllowSelfSigned as read here;
        /// every request reads Server and Token from it at call time, so a change affects the next
        /// call.
        /// </summary>
        public AppConfig Cfg = new AppConfig();

        /// <summary>
        /// Profile map cached by Me and cleared by Logout; it stays null until Me succeeds.
        /// </summary>
        public Dictionary<string, object> 我的;

        /// <summary>
        /// Connect and response timeout in milliseconds that Create gives each new request, 20
        /// seconds by default; 试得通 swaps it briefly while probing.
        /// </summary>
        public int 请求超时 = 20000;

        private Api()
        {
        }

        public static string Normalize(string url)
        {
            string s = (url == null ? "" : url).Trim();
            if (s == "") return "";
            if (s.IndexOf("://") < 0) s = "http://" + s;
            s = s.TrimEnd('/');
            int p = s.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
            if (p > 0) s = s.Substring(0, p);
            p = s.IndexOf("/app/", StringComparison.OrdinalIgnoreCase);
            if (p > 0) s = s.Substring(0, p);
            string[] del = new string[] { "/login.php", "/index.php", "/install.php" };
            foreach (string d in del)
            {
                if (s.EndsWith(d, StringComparison.OrdinalIgnoreCase))
                    s = s.Substring(0, s.Length - d.Length);
            }
            return s.TrimEnd('/');
        }

        public static bool 写了协议(string s)
        {
            string t = (s == null ? "" : s).Trim();
            return t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        public static List<string> 候补(string 输入)
        {
            List<string> list = new List<string>();
            string raw = (输入 == null ? "" : 输入).Trim();
            if (raw == "") return list;
            if (raw.IndexOf("://") >= 0)
            {
                string one = Normalize(raw);
                if (one != "") list.Add(one);
                return list;
            }
            string https = Normalize("https://" + raw);
            string http = Normalize(raw);
            if (https != "") list.Add(https);
            if (http != "" && http != https) list.Add(http);
            return list;
        }

        /// <summary>
        /// Probes an address by pointing Cfg.Server and 请求超时 at it, calling Ping, and restoring
        /// both in finally whatever happens. Any exception counts as unreachable, including an
        /// ApiException for a nonzero code or a non-JSON reply. While it runs, any other call on
        /// this instance also uses the probe address and timeout.
        /// </summary>
        public bool 试得通(string 地址, int 超时毫秒)
        {
            string 旧地址 = Cfg.Server;
            int 旧超时 = 请求超时;
            try
            {
                Cfg.Server = 地址;
                请求超时 = 超时毫秒;
                // Ping returns the data map of a successful ping; a null map also counts as a
                // failure here.
                return Ping() != null;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Cfg.Server = 旧地址;
                请求超时 = 旧超时;
            }
        }

        public string 识别地址(string 输入, out string 说明)
        {
            说明 = "";
            string pure = Normalize(输入);
            if (pure == "") return "";
            if (写了协议(输入)) return pure;
            List<string> cand = 候补(输入);
            // Reached only when 候补 produced nothing for input that Normalize accepted; returning
            // pure still gives a usable value.
            if (cand.Count == 0) return pure;
            if (试得通(cand[0], 3000))
            {
                说明 = "已自动识别：" + cand[0] + "（这台服务器支持 https）";
                return cand[0];
            }
            if (cand.Count > 1 && 试得通(cand[1], 3000))
            {
                if (cand[0] != cand[1]) 说明 = "已自动识别：这台服务器没开 https，改用 " + cand[1];
                return cand[1];
            }
            // When no candidate answers, a one-candidate list returns that candidate and a
            // two-candidate list returns the http form, with 说明 left empty, so the saved address
            // still works once the server comes up.
            return cand[cand.Count - 1];
        }

        /// <summary>
        /// Only tests that a token is stored; ExpireAt is not compared with Now here.
        /// </summary>
        public bool HasToken
        {
            get { return Cfg.Token != ""; }
        }

        /// <summary>
        /// Local sign-out: clears the token and expiry, saves the config and drops the cached
        /// profile, while UserName is left in place. ServerLogout calls this after telling the
        /// server.
        /// </summary>
        public void Logout()
        {
            Cfg.Token = "";
            Cfg.ExpireAt = 0;
            Cfg.Save();
            我的 = null;
        }

        /// <summary>
        /// Returns "" before Me has filled the cache or after Logout.
        /// </summary>
        public string 我的角色()
        {
            return 我的 == null ? "" : Json.Get(我的, "role");
        }

        /// <summary>
        /// Builds a GET request with the shared defaults; callers change Method or Timeout
        /// afterwards as needed. Connections are not kept alive and no proxy is used. The
        /// Authorization header is added only when a token is stored, so login and ping on a fresh
        /// config go out without it. ReadWriteTimeout is fixed at 30 seconds, independent of 请求超时.
        /// </summary>
        private HttpWebRequest Create(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = "TalviraDesktop/" + Version;
            req.Timeout = 请求超时;
            req.ReadWriteTimeout = 30000;
            req.KeepAlive = false;
            req.Proxy = null;
            if (Cfg.Token != "") req.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Cfg.Token);
            return req;
        }

        /// <summary>
        /// Performs one request and returns the reply text only after it proves to be a JSON
        /// envelope with code 0; every other outcome throws ApiException. Error statuses that still
        /// carry a body are read like successes, so the server's own msg and code reach the caller.
        /// Only a failure with no body becomes a network hint with code 0. The returned text has
        /// its leading BOM and whitespace removed, and Call parses it again.
        /// </summary>
        private string Send(string method, string url, string body)
        {
            try
            {
                // ServicePointManager settings are process-wide, so they are set again on every
                // call; an exception while setting the protocols is ignored and the request
                // continues with whatever was already in effect.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception) { }
            // Also process-wide. With the option on, a certificate is accepted if it has no errors
            // or only chain errors, while a name mismatch or a missing certificate still fails.
            // Uploads through Post do not set this themselves and run under whatever the latest
            // Send left.
            if (Cfg.AllowSelfSigned)
            {
                ServicePointManager.ServerCertificateValidationCallback =
                    (sender, cert, chain, errors) =>
                        errors == SslPolicyErrors.None || errors == SslPolicyErrors.RemoteCertificateChainErrors;
            }
            else ServicePointManager.ServerCertificateValidationCallback = null;   // 取消勾选后回到系统默认校验
            HttpWebRequest req = Create(url);
            req.Method = method;
            // POST bodies are UTF-8 form-encoded; ContentLength is set before GetRequestStream,
            // and the stream is closed before GetResponse.
            if (method == "POST")
            {
                byte[] data = Encoding.UTF8.GetBytes(body == null ? "" : body);
                req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            string text = "";
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    text = ReadBody(resp);
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (WebResponse resp = ex.Response)
                        text = ReadBody(resp);
                }
                // A body from an error response, even a non-JSON one, skips this throw and goes
                // through the checks below, which then describe what came back.
                if (text == "") throw new ApiException(NetworkHint(ex), 0);
            }
            // A BOM or leading whitespace would otherwise fail the first-character test below.
            text = text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (text == "") throw new ApiException("服务器没有返回内容，请检查服务器地址是否正确", 0);
            // A reply starting with anything other than { or [ is reported as web page content
            // rather than API data.
            if (text.Length > 0 && text[0] != '{' && text[0] != '[')
                throw new ApiException("服务器返回的不是接口数据，请确认服务器地址是否填对（当前返回的是网页内容）", 0);
            Dictionary<string, object> res = Json.Obj(Json.Parse(text));
            // An empty map from Json.Obj is treated as unreadable even if the text parsed.
            if (res.Count == 0) throw new ApiException("服务器返回的数据无法识别", 0);
            ApiResult r = new ApiResult();
            r.Code = Json.GetInt(res, "code", 0);
            r.Msg = Json.Get(res, "msg");
            r.Data = res.ContainsKey("data") ? res["data"] : null;
            r.Count = Json.GetInt(res, "count", 0);
            // A nonzero code throws with the server message, or a generic failure text when msg is
            // empty, and carries the server code so callers can branch on it.
            if (r.Code != 0) throw new ApiException(r.Msg == "" ? "操作失败" : r.Msg, r.Code);
            return text;
        }

        /// <summary>
        /// Buffers the whole body in memory in 8 KB reads and decodes it as UTF-8, regardless of
        /// any charset the server declared. A missing stream gives "".
        /// </summary>
        private string ReadBody(WebResponse resp)
        {
            using (Stream s = resp.GetResponseStream())
            {
                if (s == null) return "";
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[8192];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Turns a WebException that has no body into a hint for the user. The status checks run
        /// first; only after them is the message searched for SSL or 证书 to suggest the self-signed
        /// option. Anything else falls back to the raw message.
        /// </summary>
        private string NetworkHint(WebException ex)
        {
            if (ex.Status == WebExceptionStatus.Timeout)
                return "连接服务器超时，请确认服务器已开机、地址和端口是否正确";
            if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                return "找不到这台服务器，请检查地址是否填错";
            if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.ConnectionClosed)
                return "连不上服务器，请确认服务器上的服务是否已启动";
            if (ex.Message.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("证书", StringComparison.Ordinal) >= 0)
                return "服务器证书校验失败。若是内网自建证书，请在设置里勾选「允许自签名证书」";
            return "网络请求失败：" + ex.Message;
        }

        /// <summary>
        /// Joins pairs as key=value with &amp;, escaping both sides with Uri.EscapeDataString; null
        /// values become empty and null args give "". Keys act and q with values list and "a b"
        /// give act=list&amp;q=a%20b, in the dictionary's enumeration order.
        /// </summary>
        private string Encode(IDictionary<string, string> args)
        {
            if (args == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in args)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key));
                sb.Append('=');
                sb.Append(Uri.EscapeDataString(kv.Value == null ? "" : kv.Value));
            }
            return sb.ToString();
        }

        public ApiResult Call(string script, string act, IDictionary<string, string> args, bool post)
        {
            if (Cfg.Server == "") throw new ApiException("还没有设置服务器地址", 0);
            Dictionary<string, string> q = new Dictionary<string, string>();
            if (args != null) foreach (KeyValuePair<string, string> kv in args) q[kv.Key] = kv.Value;
            q["act"] = act;
            string url = Cfg.Server + "/" + script.TrimStart('/');
            string text;
            if (post)
            {
                text = Send("POST", url, Encode(q));
            }
            else
            {
                text = Send("GET", url + "?" + Encode(q), null);
            }
            // Parses the text Send already checked and copies its fields into ApiResult; Data is
            // null when the reply has no data key, and Code and Count default to 0.
            Dictionary<string, object> r = Json.Obj(Json.Parse(text));
            ApiResult res = new ApiResult();
            res.Code = Json.GetInt(r, "code", 0);
            res.Msg = Json.Get(r, "msg");
            res.Data = r.ContainsKey("data") ? r["data"] : null;
            res.Count = Json.GetInt(r, "count", 0);
            if (res.Code != 0) throw new ApiException(res.Msg == "" ? "操作失败" : res.Msg, res.Code);
            return res;
        }

        /// <summary>
        /// Fetches raw bytes with GET and no envelope check, so the caller puts act into args
        /// itself, as the export helpers do through Merge. Unlike Call, there is no empty-server
        /// check and no error translation: a failed status surfaces as the WebException from
        /// GetResponse. A null response stream yields an empty array.
        /// </summary>
        public byte[] DownloadBytes(string script, IDictionary<string, string> args)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            if (args != null) foreach (KeyValuePair<string, string> kv in args) q[kv.Key] = kv.Value;
            string url = Cfg.Server + "/" + script.TrimStart('/') + "?" + Encode(q);
            HttpWebRequest req = Create(url);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[16384];
                int n;
                while (s != null && (n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Builds a GET URL that carries the token as the _cw_token query parameter instead of the
        /// Authorization header, so the link works for a request that Create does not build. An
        /// empty token is still added as an empty value, and no act is added.
        /// </summary>
        public string UrlWithToken(string script, IDictionary<string, string> args)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            if (args != null) foreach (KeyValuePair<string, string> kv in args) q[kv.Key] = kv.Value;
            q["_cw_token"] = Cfg.Token;
            return Cfg.Server + "/" + script.TrimStart('/') + "?" + Encode(q);
        }

        /// <summary>
        /// Uploads one photo as multipart form data and reports the result as a string: "" on
        /// success, otherwise a message for the user. Only a missing server address throws. A
        /// missing file, a size over 8 MB (8,388,608 bytes), a network failure or a nonzero code
        /// all come back as text. The part is named photo plus the lowercased extension, or .jpg
        /// when there is none, so "IMG_1.JPEG" is sent as "photo.jpeg".
        /// </summary>
        public string UploadPhoto(string module, int recordId, string filePath, string note)
        {
            if (Cfg.Server == "") throw new ApiException("还没有设置服务器地址", 0);
            if (!File.Exists(filePath)) return "找不到文件：" + filePath;
            FileInfo fi = new FileInfo(filePath);
            if (fi.Length > 8 * 1024 * 1024) return "「" + fi.Name + "」超过 8MB，请先压缩再上传。";
            string ext = fi.Extension == "" ? ".jpg" : fi.Extension.ToLowerInvariant();
            string boundary = "----TalviraBoundary" + Guid.NewGuid().ToString("N");
            string url = Cfg.Server + "/api/mobile.php?act=photo_upload";
            HttpWebRequest req = Create(url);
            req.Method = "POST";
            // A 60-second response timeout for photos replaces the 请求超时 value that Create applied.
            req.Timeout = 60000;
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            // The whole body is built in memory first, so ContentLength is known before the
            // request stream opens. Parts go in the order module, record_id, optional note, then
            // the file, followed by the closing boundary with its trailing dashes.
            using (MemoryStream body = new MemoryStream())
            {
                WriteField(body, boundary, "module", module);
                WriteField(body, boundary, "record_id", recordId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Skipped only for an empty string; a null note is written as an empty field by
                // WriteField.
                if (note != "") WriteField(body, boundary, "note", note);
                WriteFilePart(body, boundary, "file", "photo" + ext, File.ReadAllBytes(filePath));
                byte[] end = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                body.Write(end, 0, end.Length);
                byte[] all = body.ToArray();
                req.ContentLength = all.Length;
                using (Stream s = req.GetRequestStream()) s.Write(all, 0, all.Length);
            }
            string text = "";
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    text = ReadBody(resp);
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (WebResponse resp = ex.Response) text = ReadBody(resp);
                }
                // Unlike Send, a failure with no body is returned as the hint text instead of
                // thrown.
                if (text == "") return NetworkHint(ex);
            }
            // Only a BOM is stripped, and nothing checks that the text is JSON, so any reply is
            // handed to the parser as it is.
            Dictionary<string, object> res = Json.Obj(Json.Parse(text.TrimStart('\uFEFF')));
            int code = Json.GetInt(res, "code", 0);
            if (code != 0)
            {
                string msg = Json.Get(res, "msg");
                return msg == "" ? "上传失败" : msg;
            }
            return "";
        }

        /// <summary>
        /// Writes one text part: the boundary line, Content-Disposition with the field name, a
        /// blank line, the UTF-8 value, and a CRLF that ends the part before the next boundary.
        /// Null values are written as empty.
        /// </summary>
        private void WriteField(Stream body, string boundary, string name, string value)
        {
            string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n";
            byte[] h = Encoding.UTF8.GetBytes(head);
            byte[] v = Encoding.UTF8.GetBytes(value == null ? "" : value);
            byte[] crlf = Encoding.UTF8.GetBytes("\r\n");
            body.Write(h, 0, h.Length);
            body.Write(v, 0, v.Length);
            body.Write(crlf, 0, crlf.Length);
        }

        /// <summary>
        /// Same layout as WriteField, plus a filename and the application/octet-stream content
        /// type; the file bytes are written unchanged.
        /// </summary>
        private void WriteFilePart(Stream body, string boundary, string name, string fileName, byte[] data)
        {
            string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name
                + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n";
            byte[] h = Encoding.UTF8.GetBytes(head);
            byte[] crlf = Encoding.UTF8.GetBytes("\r\n");
            body.Write(h, 0, h.Length);
            body.Write(data, 0, data.Length);
            body.Write(crlf, 0, crlf.Length);
        }

        /// <summary>
        /// 试得通 uses this call as its reachability test.
        /// </summary>
        public Dictionary<string, object> Ping()
        {
            return Call("api/mobile.php", "ping", null, false).Map();
        }

        public Dictionary<string, object> DesktopVersion()
        {
            return Call("api/mobile.php", "desktop_version", null, false).Map();
        }

        /// <summary>
        /// Signs in with a POST and stores the session: token, user name and ExpireAt, then saves
        /// the config before returning the data map. ExpireAt is the current Unix second plus
        /// expires_in, so expires_in 7200 means two hours from now, and a missing value makes it
        /// equal to now. A code-0 reply without a token throws and leaves the stored session
        /// unchanged.
        /// </summary>
        public Dictionary<string, object> Login(string user, string password)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["username"] = user;
            p["password"] = password;
            p["device_id"] = Cfg.DeviceId;
            p["device_name"] = DeviceName + "（" + Environment.MachineName + "）";
            p["app_version"] = Version;
            Dictionary<string, object> d = Call("api/mobile.php", "login", p, true).Map();
            string tk = Json.Get(d, "token");
            if (tk == "") throw new ApiException("登录成功但服务器没有下发令牌，请联系系统管理员", 0);
            Cfg.Token = tk;
            Cfg.UserName = user;
            Cfg.ExpireAt = Now() + Json.GetInt(d, "expires_in", 0);
            Cfg.Save();
            return d;
        }

        /// <summary>
        /// Best effort: the server logout is tried only when a token is stored, any error is
        /// ignored, and the local Logout always runs afterwards.
        /// </summary>
        public void ServerLogout()
        {
            try { if (Cfg.Token != "") Call("api/mobile.php", "logout", null, false); } catch (Exception) { }
            Logout();
        }

        /// <summary>
        /// Refreshes the profile cache read by 我的角色; on failure the exception propagates and the
        /// old cache is kept.
        /// </summary>
        public Dictionary<string, object> Me()
        {
            我的 = Call("api/mobile.php", "me", null, false).Map();
            return 我的;
        }

        public List<object> Sites()
        {
            return Call("api/mobile.php", "sites", null, false).Rows();
        }

        /// <summary>
        /// The id is written with the invariant culture, as S does, so the digits never depend on
        /// the user's locale.
        /// </summary>
        public Dictionary<string, object> SwitchSite(int siteId)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["site_id"] = siteId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return Call("api/mobile.php", "switch_site", p, true).Map();
        }

        public List<object> Modules()
        {
            return Call("api/mobile.php", "modules", null, false).Rows();
        }

        public Dictionary<string, object> Schema(string module)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["module"] = module;
            return Call("api/mobile.php", "schema", p, false).Map();
        }

        public Dictionary<string, object> Stats()
        {
            return Call("api/mobile.php", "stats", null, false).Map();
        }

        /// <summary>
        /// Returns only the url field of the reply map.
        /// </summary>
        public string WebTicket(string to)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["to"] = to;
            return Json.Get(Call("api/mobile.php", "web_ticket", p, false).Map(), "url");
        }

        public static string ScriptOf(string module)
        {
            return ModuleRoute.Script(module);
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, truncated toward zero; Login uses it for
        /// ExpireAt.
        /// </summary>
        public static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// The first 8 bytes of the MD5 of the UTF-8 text as lowercase hex, which is always 16
        /// characters. Text must not be null, because encoding a null string throws.
        /// </summary>
        public static string ShortHash(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            byte[] h = MD5.Create().ComputeHash(data);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 8 && i < h.Length; i++) sb.Append(h[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Builds an argument map from alternating key and value strings. A trailing key without a
        /// value is dropped, a null key skips its pair, a null value becomes "", and a repeated key
        /// keeps the last value: A("id","5","id","6","x") gives only id=6.
        /// </summary>
        public static Dictionary<string, string> A(params string[] kv)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                if (kv[i] != null) d[kv[i]] = kv[i + 1] == null ? "" : kv[i + 1];
            }
            return d;
        }

        /// <summary>
        /// Copies a and then applies the pairs with the same rules as A, so a pair overrides a key
        /// already in a; Merge(args,"act","export") forces the export action.
        /// </summary>
        public static Dictionary<string, string> Merge(IDictionary<string, string> a, params string[] kv)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            if (a != null) foreach (KeyValuePair<string, string> x in a) d[x.Key] = x.Value;
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                if (kv[i] != null) d[kv[i]] = kv[i + 1] == null ? "" : kv[i + 1];
            }
            return d;
        }

        /// <summary>
        /// Integer to text with the invariant culture, used for every numeric argument so the
        /// server sees plain digits.
        /// </summary>
        public static string S(int v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The Data helpers route a module to its script through ScriptOf and use the same action
        /// names for every module; save and delete go as POST.
        /// </summary>
        public ApiResult Data(string module, IDictionary<string, string> args)
        {
            return Call(ScriptOf(module), "list", args, false);
        }

        /// <summary>
        /// Script is a bare name: "villager" becomes "api/villager.php".
        /// </summary>
        public ApiResult Data2(string script, string act, IDictionary<string, string> args)
        {
            return Call("api/" + script + ".php", act, args, false);
        }

        public Dictionary<string, object> DataOne(string module, string act, IDictionary<string, string> args)
        {
            return Call(ScriptOf(module), act, args, false).Map();
        }

        public Dictionary<string, object> DataGet(string module, int id)
        {
            return Call(ScriptOf(module), "get", A("id", S(id)), false).Map();
        }

        public ApiResult DataSave(string module, IDictionary<string, string> args)
        {
            return Call(ScriptOf(module), "save", args, true);
        }

        public ApiResult DataDelete(string module, int id)
        {
            return Call(ScriptOf(module), "delete", A("id", S(id)), true);
        }

        /// <summary>
        /// Sends the ids as indexed form keys ids[0], ids[1] and so on, in list order, as a POST;
        /// an empty list sends only act.
        /// </summary>
        public ApiResult BatchDeleteOn(string script, List<int> ids)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            for (int i = 0; i < ids.Count; i++) p["ids[" + S(i) + "]"] = S(ids[i]);
            return Call(script, "batch_delete", p, true);
        }

        public ApiResult DataBatchDelete(string module, List<int> ids)
        {
            return BatchDeleteOn(ScriptOf(module), ids);
        }

        public Dictionary<string, object> DataOptions(string module)
        {
            return Call(ScriptOf(module), "options", null, false).Map();
        }

        public ApiResult HouseholdList(IDictionary<string, string> args)
        {
            return Call("api/villager.php", "household_list", args, false);
        }

        public ApiResult HouseholdMembers(string householdNo)
        {
            return Call("api/villager.php", "household_members", A("household_no", householdNo), false);
        }

        public ApiResult HouseholdDelete(string householdNo)
        {
            return Call("api/villager.php", "household_delete", A("household_no", householdNo), true);
        }

        public string NextHouseholdNo(string address)
        {
            return Json.Get(Call("api/villager.php", "next_household_no", A("address", address), false).Map(), "household_no");
        }

        public ApiResult BankList(IDictionary<string, string> args)
        {
            return Call("api/villager.php", "bank_list", args, false);
        }

        public Dictionary<string, object> BankStats(string status)
        {
            return Call("api/villager.php", "bank_stats", A("status", status), false).Map();
        }

        public ApiResult BankSave(int id, string bankType, string bankCard)
        {
            return Call("api/villager.php", "bank_save", A("id", S(id), "bank_type", bankType, "bank_card", bankCard), true);
        }

        public ApiResult BankClearOne(int id)
        {
            return Call("api/villager.php", "bank_clear", A("id", S(id)), true);
        }

        public ApiResult BankClear(List<int> ids)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            for (int i = 0; i < ids.Count; i++) p["ids[" + S(i) + "]"] = S(ids[i]);
            return Call("api/villager.php", "bank_batch_clear", p, true);
        }

        /// <summary>
        /// Copies a and then b into a new map, so b wins on a shared key; either map may be null.
        /// </summary>
        public static Dictionary<string, string> Combine(IDictionary<string, string> a, IDictionary<string, string> b)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            if (a != null) foreach (KeyValuePair<string, string> x in a) d[x.Key] = x.Value;
            if (b != null) foreach (KeyValuePair<string, string> x in b) d[x.Key] = x.Value;
            return d;
        }

        public static Dictionary<string, string> ModuleExtra(string module)
        {
            return ModuleRoute.ExtraParams(module);
        }

        /// <summary>
        /// Filters override the module's extra parameters when keys collide.
        /// </summary>
        public Dictionary<string, object> SummaryOf(string module, IDictionary<string, string> filters)
        {
            return Call(ScriptOf(module), "summary", Combine(ModuleExtra(module), filters), false).Map();
        }

        /// <summary>
        /// Collects distinct positive years in reply order and skips values that do not parse as
        /// integers, so values "5","5","x","0" give [5]. An empty result becomes the current local
        /// year, so callers always get at least one entry.
        /// </summary>
        public List<int> InsuranceYears(string module)
        {
            List<int> years = new List<int>();
            Dictionary<string, object> m = Call("api/insurance.php", "years", ModuleExtra(module), false).Map();
            foreach (object v in Json.SubArr(m, "years"))
            {
                int y = 0;
                if (int.TryParse(Json.Str(v), out y) && y > 0 && !years.Contains(y)) years.Add(y);
            }
            if (years.Count == 0) years.Add(DateTime.Now.Year);
            return years;
        }

        public Dictionary<string, object> FetchVillager(string module, string idCard)
        {
            return Call(ScriptOf(module), "fetch_villager", A("id_card", idCard), false).Map();
        }

        /// <summary>
        /// Filters override the module extras. Then year (only when positive), page and limit
        /// override both, so the paging arguments always come from the parameters.
        /// </summary>
        public ApiResult GroupList(string module, int year, IDictionary<string, string> filters, int page, int limit)
        {
            Dictionary<string, string> args = Combine(ModuleExtra(module), filters);
            if (year > 0) args["year"] = S(year);
            args["page"] = S(page);
            args["limit"] = S(limit);
            return Call(ScriptOf(module), "group_list", args, false);
        }

        public ApiResult TemplateList(IDictionary<string, string> args)
        {
            return Call("api/template.php", "list", args, false);
        }

        public Dictionary<string, object> TemplateGet(int id)
        {
            return Call("api/template.php", "get", A("id", S(id)), false).Map();
        }

        public ApiResult TemplateSave(IDictionary<string, string> args)
        {
            return Call("api/template.php", "save", args, true);
        }

        public ApiResult TemplateDelete(int id)
        {
            return Call("api/template.php", "delete", A("id", S(id)), true);
        }

        public ApiResult TemplateBatchDelete(List<int> ids)
        {
            return BatchDeleteOn("api/template.php", ids);
        }

        public ApiResult TemplateToggle(int id)
        {
            return Call("api/template.php", "toggle", A("id", S(id)), true);
        }

        public ApiResult TemplateImportBuiltin(bool overwrite)
        {
            return Call("api/template.php", "import_builtin", A("overwrite", (overwrite ? "1" : "0")), true);
        }

        public ApiResult TemplateRestoreBuiltin(int id)
        {
            return Call("api/template.php", "restore_builtin", A("id", S(id)), true);
        }

        public ApiResult TemplateRestoreDefault(int id)
        {
            return Call("api/template.php", "restore_default", A("id", S(id)), true);
        }

        /// <summary>
        /// Both forms go to the save action with the id; factory sends save_factory=1, and
        /// otherwise save_default=1 is sent.
        /// </summary>
        public ApiResult TemplateSaveAs(int id, bool factory)
        {
            if (factory) return Call("api/template.php", "save", A("id", S(id), "save_factory", "1"), true);
            return Call("api/template.php", "save", A("id", S(id), "save_default", "1"), true);
        }

        public ApiResult TemplateBuiltin(int id, bool off)
        {
            return Call("api/template.php", "template_builtin", A("id", S(id), "off", (off ? "1" : "0")), true);
        }

        public ApiResult TemplateCategories()
        {
            return Call("api/template.php", "categories", null, false);
        }

        public Dictionary<string, object> TemplatePlaceholders()
        {
            return Call("api/template.php", "placeholders", null, false).Map();
        }

        public ApiResult TemplateFieldSave(int id, string key, string desc, int sort)
        {
            return Call("api/template.php", "field_save", A("id", S(id), "key", key, "desc", desc, "sort_order", S(sort)), true);
        }

        public ApiResult TemplateFieldDelete(int id)
        {
            return Call("api/template.php", "field_delete", A("id", S(id)), true);
        }

        public ApiResult TemplateFieldBuiltin(int id, bool off)
        {
            return Call("api/template.php", "field_builtin", A("id", S(id), "off", (off ? "1" : "0")), true);
        }

        /// <summary>
        /// Each entry of values is sent as a values[key] form field next to content, source and
        /// source_id, so its keys cannot collide with those three.
        /// </summary>
        public Dictionary<string, object> TemplatePreview(string content, string source, int sourceId, IDictionary<string, string> values)
        {
            Dictionary<string, string> p = A("content", content, "source", source, "source_id", S(sourceId));
            if (values != null) foreach (KeyValuePair<string, string> kv in values) p["values[" + kv.Key + "]"] = kv.Value;
            return Call("api/template.php", "preview", p, true).Map();
        }

        public Dictionary<string, object> TemplatePrintData(int id, string source, int sourceId, IDictionary<string, string> values)
        {
            Dictionary<string, string> p = A("id", S(id), "source", source, "source_id", S(sourceId));
            if (values != null) foreach (KeyValuePair<string, string> kv in values) p["values[" + kv.Key + "]"] = kv.Value;
            return Call("api/template.php", "print_data", p, true).Map();
        }

        public Dictionary<string, object> TemplatePeople(string source, string keyword, int limit)
        {
            return Call("api/template.php", "people", A("source", source, "keyword", keyword, "limit", S(limit)), false).Map();
        }

        public Dictionary<string, object> TemplateOptions()
        {
            return Call("api/template.php", "options", null, false).Map();
        }

        public byte[] TemplateExportBytes(IDictionary<string, string> args)
        {
            return DownloadBytes("api/template.php", Merge(args, "act", "export"));
        }

        public Dictionary<string, object> ReportSummary(IDictionary<string, string> args)
        {
            return Call("api/report.php", "summary", args, false).Map();
        }

        public byte[] ReportExportBytes(IDictionary<string, string> args)
        {
            return DownloadBytes("api/report.php", Merge(args, "act", "export"));
        }

        /// <summary>
        /// The villager module has its own import script and takes no module parameter; every other
        /// module goes to the shared import script with module set by ImportArgs.
        /// </summary>
        private static string ImportScript(string module)
        {
            return module == "villager" ? "api/villager.php" : "api/import.php";
        }

        private static Dictionary<string, string> ImportArgs(string module)
        {
            return module == "villager" ? new Dictionary<string, string>() : A("module", module);
        }

        /// <summary>
        /// act=template is merged last and overrides nothing, since ImportArgs never sets act.
        /// </summary>
        public byte[] ImportTemplateBytes(string module)
        {
            return DownloadBytes(ImportScript(module), Combine(ImportArgs(module), A("act", "template")));
        }

        /// <summary>
        /// The upload path carries act and module in its query because UploadFile sends only the
        /// file part in the body; the module name is escaped here because it is joined by hand.
        /// </summary>
        public Dictionary<string, object> ImportUpload(string module, string filePath)
        {
            string q = ImportScript(module) + "?act=upload";
            if (module != "villager") q += "&module=" + Uri.EscapeDataString(module);
            return UploadFile(q, filePath, "file");
        }

        /// <summary>
        /// update true sends mode=update and false sends mode=skip; token is passed through
        /// unchanged.
        /// </summary>
        public ApiResult ImportRun(string module, string token, bool update)
        {
            return Call(ImportScript(module), "import", Combine(ImportArgs(module), A("token", token, "mode", (update ? "update" : "skip"))), true);
        }

        public ApiResult ImportCancel(string module, string token)
        {
            return Call(ImportScript(module), "import_cancel", Combine(ImportArgs(module), A("token", token)), true);
        }

        public Dictionary<string, object> ParamList()
        {
            return Call("api/param.php", "list", null, false).Map();
        }

        public ApiResult ParamSave(string type, int id, string value, int sort)
        {
            return Call("api/param.php", "save", A("type", type, "id", S(id), "value", value, "sort_order", S(sort)), true);
        }

        public ApiResult ParamAdd(string type, string value)
        {
            // Id 0 goes to the same save action as ParamSave, and no sort_order is sent.
            return Call("api/param.php", "save", A("type", type, "id", "0", "value", value), true);
        }

        public ApiResult ParamDelete(string type, int id)
        {
            return Call("api/param.php", "delete", A("type", type, "id", S(id)), true);
        }

        public ApiResult SiteList()
        {
            return Call("api/sites.php", "list", null, false);
        }

        public ApiResult SiteSave(IDictionary<string, string> args)
        {
            return Call("api/sites.php", "save", args, true);
        }

        public ApiResult SiteToggle(int id)
        {
            return Call("api/sites.php", "toggle", A("id", S(id)), true);
        }

        public ApiResult SiteDelete(int id)
        {
            return Call("api/sites.php", "delete", A("id", S(id)), true);
        }

        public Dictionary<string, object> SettingsGet(string scope)
        {
            return Call("api/system.php", "settings_get", A("scope", scope), false).Map();
        }

        /// <summary>
        /// values is enumerated with no null check, so it must be non-null; each entry becomes a
        /// values[key] field next to scope.
        /// </summary>
        public ApiResult SettingsSave(string scope, IDictionary<string, string> values)
        {
            Dictionary<string, string> q = A("scope", scope);
            foreach (KeyValuePair<string, string> kv in values)
                q["values[" + kv.Key + "]"] = kv.Value;
            return Call("api/system.php", "settings_save", q, true);
        }

        public ApiResult AdminList(IDictionary<string, string> args)
        {
            return Call("api/system.php", "admin_list", args, false);
        }

        public ApiResult AdminSave(IDictionary<string, string> args)
        {
            return Call("api/system.php", "admin_save", args, true);
        }

        public ApiResult AdminToggle(int id)
        {
            return Call("api/system.php", "admin_toggle", A("id", S(id)), true);
        }

        public ApiResult AdminReset(int id, string password)
        {
            return Call("api/system.php", "admin_reset", A("id", S(id), "password", password), true);
        }

        public ApiResult AdminDelete(int id)
        {
            return Call("api/system.php", "admin_delete", A("id", S(id)), true);
        }

        public ApiResult DictTypes()
        {
            return Call("api/system.php", "dict_types", null, false);
        }

        public ApiResult DictList(IDictionary<string, string> args)
        {
            return Call("api/system.php", "dict_list", args, false);
        }

        public ApiResult DictSave(IDictionary<string, string> args)
        {
            return Call("api/system.php", "dict_save", args, true);
        }

        public ApiResult DictToggle(int id)
        {
            return Call("api/system.php", "dict_toggle", A("id", S(id)), true);
        }

        public ApiResult DictDelete(int id)
        {
            return Call("api/system.php", "dict_delete", A("id", S(id)), true);
        }

        public ApiResult LogList(IDictionary<string, string> args)
        {
            return Call("api/system.php", "log_list", args, false);
        }

        public Dictionary<string, object> LogModules()
        {
            return Call("api/system.php", "log_modules", null, false).Map();
        }

        public ApiResult LogClear(int keepDays)
        {
            return Call("api/system.php", "log_clear", A("keep_days", S(keepDays)), true);
        }

        public Dictionary<string, object> BackupList()
        {
            return Call("api/system.php", "backup_list", null, false).Map();
        }

        public ApiResult BackupRun()
        {
            return Call("api/system.php", "backup_run", null, true);
        }

        public ApiResult BackupDelete(string name)
        {
            return Call("api/system.php", "backup_delete", A("name", name), true);
        }

        public ApiResult BackupVerify(string name)
        {
            return Call("api/system.php", "backup_verify", A("name", name), true);
        }

        /// <summary>
        /// Always sends the fixed confirm value along with the backup name.
        /// </summary>
        public ApiResult BackupRestore(string name)
        {
            return Call("api/system.php", "backup_restore", A("name", name, "confirm", "恢复"), true);
        }

        /// <summary>
        /// act is set inside the args here because DownloadBytes adds none.
        /// </summary>
        public byte[] BackupBytes(string name)
        {
            return DownloadBytes("api/system.php", A("act", "backup_download", "name", name));
        }

        public Dictionary<string, object> BackupUpload(string filePath)
        {
            return UploadFile("api/system.php?act=backup_upload", filePath, "file");
        }

        public byte[] AdminExportBytes(IDictionary<string, string> args)
        {
            return DownloadBytes("api/system.php", Merge(args, "act", "admin_export"));
        }

        public byte[] DataExportBytes(string script, string act, IDictionary<string, string> args)
        {
            return DownloadBytes("api/" + script + ".php", Merge(args, "act", act));
        }

        public Dictionary<string, object> PhotoCounts()
        {
            return Call("api/photo.php", "counts", null, false).Map();
        }

        public ApiResult PhotoList(IDictionary<string, string> args)
        {
            return Call("api/photo.php", "list", args, false);
        }

        public ApiResult PhotoAlbum(int villagerId)
        {
            return Call("api/photo.php", "album", A("villager_id", S(villagerId)), false);
        }

        public ApiResult PhotoHousehold(string householdNo)
        {
            return Call("api/photo.php", "household", A("household_no", householdNo), false);
        }

        public ApiResult PhotoDelete(int id)
        {
            return Call("api/photo.php", "delete", A("id", S(id)), true);
        }

        /// <summary>
        /// Generic file upload used by import and backup. Unlike UploadPhoto, it throws
        /// ApiException for every failure and returns the reply's data map on success. The limit is
        /// 20 MB (20,971,520 bytes), and both timeouts are raised to 300 seconds for large files.
        /// pathAndQuery must already carry act and any other query arguments. The part is named
        /// upload plus the lowercased extension, or .xlsx when there is none.
        /// </summary>
        public Dictionary<string, object> UploadFile(string pathAndQuery, string filePath, string fieldName)
        {
            if (Cfg.Server == "") throw new ApiException("还没有设置服务器地址", 0);
            if (!File.Exists(filePath)) throw new ApiException("找不到文件：" + filePath, 0);
            FileInfo fi = new FileInfo(filePath);
            if (fi.Length > 20 * 1024 * 1024)
                throw new ApiException("「" + fi.Name + "」超过 20MB，请先拆分后再上传。", 0);
            string boundary = "----TalviraBoundary" + Guid.NewGuid().ToString("N");
            string url = Cfg.Server + "/" + pathAndQuery.TrimStart('/');
            HttpWebRequest req = Create(url);
            req.Method = "POST";
            req.Timeout = 300000;
            req.ReadWriteTimeout = 300000;
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            using (MemoryStream body = new MemoryStream())
            {
                string fileName = "upload" + (fi.Extension == "" ? ".xlsx" : fi.Extension.ToLowerInvariant());
                WriteFilePart(body, boundary, fieldName, fileName, File.ReadAllBytes(filePath));
                byte[] end = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                body.Write(end, 0, end.Length);
                byte[] all = body.ToArray();
                req.ContentLength = all.Length;
                using (Stream s = req.GetRequestStream()) s.Write(all, 0, all.Length);
            }
            string text = Post(req);
            Dictionary<string, object> res = Json.Obj(Json.Parse(text.TrimStart('\uFEFF')));
            int code = Json.GetInt(res, "code", 0);
            if (code != 0)
            {
                string msg = Json.Get(res, "msg");
                // Only code 401 calls RaiseSessionExpiredApi, and the call runs before the
                // exception is thrown, so it happens even if the caller catches the exception.
                if (code == 401) RaiseSessionExpiredApi();
                throw new ApiException(msg == "" ? "上传失败" : msg, code);
            }
            return Json.Sub(res, "data");
        }

        /// <summary>
        /// Reads the reply of a prepared request, including the body of an error status, and throws
        /// ApiException with a network hint only when no body came back. The text is returned
        /// unchecked, leaving JSON handling to the caller.
        /// </summary>
        private string Post(HttpWebRequest req)
        {
            string text = "";
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    text = ReadBody(resp);
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (WebResponse resp = ex.Response) text = ReadBody(resp);
                }
                if (text == "") throw new ApiException(NetworkHint(ex), 0);
            }
            return text;
        }

        /// <summary>
        /// Passes the session-expired signal on to Ui.RaiseSessionExpired; UploadFile calls it on
        /// code 401.
        /// </summary>
        private static void RaiseSessionExpiredApi()
        {
            Ui.RaiseSessionExpired();
        }
    }
}
