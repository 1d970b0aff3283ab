/*
 * Shared types for the server client: an exception that carries a numeric code, the stored client
 * settings, and the parsed reply. AppConfig reads and writes a JSON file whose path is resolved
 * once and cached until 位置重置 clears it. Load and Save swallow every exception, so a broken file
 * gives defaults and a failed write gives no error. ApiResult keeps the reply payload as untyped
 * JSON and converts it on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Talvira
{
    public class ApiException : Exception
    {
        /// <summary>
        /// Numeric code kept alongside the message.
        /// </summary>
        public int Code;
        public ApiException(string message, int code) : base(message) { Code = code; }
    }

    public sealed class AppConfig
    {
        public string Server = "";
        public string Token = "";
        public string DeviceId = "";
        public string UserName = "";
        public bool RememberServer = true;
        /// <summary>
        /// Load turns any value other than light or dark into auto.
        /// </summary>
        public string Theme = "auto";      // auto / light / dark
        public bool RememberUser = true;    // 记住账号
        public bool RememberPwd = false;    // 记住密码（默认不记）
        public string Password = "";        // 仅 RememberPwd=true 才写入
        public long ExpireAt;

        /// <summary>
        /// Empty means the path has not been resolved yet.
        /// </summary>
        private static string _path = "";

        public static string Path
        {
            get
            {
                // Resolved through 配置位置.生效 on first access and reused after that.
                if (_path == "") _path = 配置位置.生效();
                return _path;
            }
        }

        public static void 位置重置()
        {
            // The next Path access resolves the location again.
            _path = "";
        }
        public bool AllowSelfSigned;

        public static AppConfig Load()
        {
            AppConfig c = new AppConfig();
            try
            {
                // When there is no file, nothing is read and only DeviceId gets filled below.
                if (File.Exists(Path))
                {
                    Dictionary<string, object> m = Json.Obj(Json.Parse(File.ReadAllText(Path, System.Text.Encoding.UTF8)));
                    c.Server = Json.Get(m, "server");
                    c.Token = Json.Get(m, "token");
                    c.DeviceId = Json.Get(m, "device_id");
                    c.UserName = Json.Get(m, "user_name");
                    c.AllowSelfSigned = Json.GetBool(m, "allow_self_signed", false);
                    c.RememberServer = Json.GetBool(m, "remember_server", true);
                    c.RememberUser = Json.GetBool(m, "remember_user", true);
                    c.RememberPwd = Json.GetBool(m, "remember_pwd", false);
                    // The stored text goes through 本机加密.开印 here, and Save writes it back through
                    // 本机加密.封印.
                    c.Password = 本机加密.开印(Json.Get(m, "password"));
                    c.Theme = Json.Get(m, "theme");
                    if (c.Theme != "light" && c.Theme != "dark") c.Theme = "auto";
                    long ea;
                    // An expire_at that cannot be parsed leaves ExpireAt at 0.
                    if (long.TryParse(Json.Get(m, "expire_at"), out ea)) c.ExpireAt = ea;
                }
            }
            catch (Exception) { }
            // Fields read before an exception keep their values. A missing DeviceId gets a new
            // GUID in N format, which is written to disk only when Save runs.
            if (c.DeviceId == "") c.DeviceId = Guid.NewGuid().ToString("N");
            return c;
        }

        public void Save()
        {
            try
            {
                Dictionary<string, object> m = new Dictionary<string, object>();
                m["server"] = Server;
                m["token"] = Token;
                m["expire_at"] = ExpireAt;
                m["device_id"] = DeviceId;
                m["user_name"] = UserName;
                m["allow_self_signed"] = AllowSelfSigned;
                m["remember_server"] = RememberServer;
                m["remember_user"] = RememberUser;
                m["remember_pwd"] = RememberPwd;
                // The password is written only when RememberPwd is set, otherwise the field on
                // disk is cleared.
                m["password"] = RememberPwd ? 本机加密.封印(Password) : "";
                m["theme"] = Theme == "" ? "auto" : Theme;
                string dir = System.IO.Path.GetDirectoryName(Path);
                if (dir != null && dir != "") Directory.CreateDirectory(dir);
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(Path, Json.Stringify(m), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }

    public sealed class ApiResult
    {
        public int Code;
        public string Msg = "";
        public object Data;
        /// <summary>
        /// Total record count. AdminPane passes it to the pager as the total, while Rows().Count is
        /// the row count of one page.
        /// </summary>
        public int Count;

        /// <summary>
        /// Data is converted again on every call, never cached.
        /// </summary>
        public Dictionary<string, object> Map() { return Json.Obj(Data); }
        public List<object> Rows() { return Json.Arr(Data); }
    }
}
