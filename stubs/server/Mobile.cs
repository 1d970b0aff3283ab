// 村务管理系统服务端的替身（stand-in）：api/mobile.php —— 登录、身份、分站、菜单、名册字段定义、首页统计。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public static class Auth
    {
        public const int 有效秒数 = 7 * 86400;

        public static string Hash(string password)
        {
            using (SHA256 h = SHA256.Create())
                return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes("talvira:" + password)).Select(b => b.ToString("x2")));
        }

        // 站点停用或过了 expire_at 就不能用
        public static string SiteProblem(JObject site)
        {
            if (site == null) return "所属分站不存在";
            if ((int?)site["status"] != 1) return "「" + Db.Str(site["name"]) + "」已停用";
            if (Expired(site)) return "「" + Db.Str(site["name"]) + "」已过期（" + Db.Str(site["expire_at"]) + "）";
            return "";
        }

        public static bool Expired(JObject site)
        {
            DateTime t;
            string s = Db.Str(site["expire_at"]);
            return s != "" && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) && t < DateTime.Now;
        }

        public static void Attach(Ctx c)
        {
            if (c.Token == "") return;
            JObject s = Db.Rows("tokens").FirstOrDefault(t => Db.Str(t["token"]) == c.Token);
            if (s == null || (long)s["expires_at"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return;
            JObject u = Db.Find("admins", (int)s["admin_id"]);
            if (u == null || (int?)u["status"] != 1) return;
            c.Session = s;
            c.User = u;
        }
    }

    public static class Mobile
    {
        public static object Handle(Ctx c)
        {
            if (c.Act == "" && c.Has("id") || c.Act.StartsWith("photo_")) return Photos.Mobile(c);
            switch (c.Act)
            {
                case "ping": return Ping();
                case "login": return Login(c);
                case "desktop_version": return DesktopVersion();
            }
            c.Need();
            switch (c.Act)
            {
                case "logout":
                    Db.Delete("tokens", t => Db.Str(t["token"]) == c.Token);
                    return null;
                case "me": return Me(c);
                case "sites": return Sites(c);
                case "switch_site": return SwitchSite(c);
                case "modules": return Reply.Rows(Db.Rows("modules").Select(m => new JObject { ["key"] = m["key"], ["label"] = m["label"] }), Db.Rows("modules").Count);
                case "schema": return Schema(c);
                case "stats": return Stats(c);
                case "password": return Password(c);
            }
            throw new Fail("未知的操作：" + c.Act);
        }

        static JObject MainSite() { return Db.Rows("sites").FirstOrDefault(s => (int?)s["is_main"] == 1) ?? Db.Rows("sites").FirstOrDefault(); }

        static object Ping()
        {
            JObject s = MainSite();
            return new JObject { ["site_name"] = s == null ? "" : s["name"], ["server_version"] = "1.0.7-stub" };
        }

        static object Login(Ctx c)
        {
            string user = c.Arg("username").Trim();
            JObject u = Db.Rows("admins").FirstOrDefault(a => Db.Str(a["username"]) == user);
            if (u == null || Db.Str(u["password_hash"]) != Auth.Hash(c.Arg("password"))) throw new Fail("账号或密码不对");
            if ((int?)u["status"] != 1) throw new Fail("这个账号已停用，请联系系统管理员");
            JObject site = Db.Find("sites", (int)u["site_id"]);
            string why = Auth.SiteProblem(site);
            if (why != "") throw new Fail(why + "，不能登录");
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Db.Rows("tokens").Add(new JObject
            {
                ["token"] = token, ["admin_id"] = u["id"], ["site_id"] = u["site_id"], ["device"] = c.Arg("device_name"),
                ["expires_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Auth.有效秒数,
            });
            Db.Save("tokens");
            u["login_count"] = ((int?)u["login_count"] ?? 0) + 1;
            u["last_login"] = Db.Now();
            Db.Save("admins");
            c.User = u;
            c.Session = Db.Rows("tokens").Last();
            c.Log("登录", "登录", Db.Str(u["username"]) + " 从 " + c.Arg("device_name") + " 登录");
            return new JObject { ["token"] = token, ["expires_in"] = Auth.有效秒数 };
        }

        static object DesktopVersion()
        {
            JObject v = Db.Rows("desktop_version").LastOrDefault();
            return v ?? new JObject { ["enabled"] = 0, ["version_code"] = 0 };
        }

        static object Me(Ctx c)
        {
            JObject site = Db.Find("sites", c.SiteId);
            return new JObject
            {
                ["id"] = c.User["id"], ["username"] = c.User["username"], ["realname"] = c.User["realname"], ["role"] = c.User["role"],
                ["site_id"] = c.SiteId, ["site_name"] = site == null ? "" : site["name"],
            };
        }

        // 只有系统管理员能看到、切换全部分站
        static object Sites(Ctx c)
        {
            if (c.Role != "系统管理员") return Reply.Rows(new JObject[0], 0);
            List<JObject> list = Db.Rows("sites").OrderBy(s => (int?)s["sort_order"] ?? 0).ThenBy(s => (int)s["id"])
                .Select(s => new JObject { ["id"] = s["id"], ["name"] = s["name"], ["code"] = s["code"], ["status"] = s["status"], ["expired"] = Auth.Expired(s) ? 1 : 0 }).ToList();
            return Reply.Rows(list, list.Count);
        }

        static object SwitchSite(Ctx c)
        {
            c.Need("系统管理员");
            JObject site = Db.Find("sites", c.Int("site_id"));
            string why = Auth.SiteProblem(site);
            if (why != "") throw new Fail(why + "，不能切换过去");
            c.Session["site_id"] = site["id"];
            Db.Save("tokens");
            c.Log("分站", "切换分站", "切换到「" + Db.Str(site["name"]) + "」");
            return new JObject { ["site_id"] = site["id"], ["site_name"] = site["name"] };
        }

        // 名册的字段定义；下拉选项从数据字典（dict）和默认参数（param）里现取，状态筛选带上「全部」
        static object Schema(Ctx c)
        {
            string key = c.Arg("module");
            JObject m = Db.Rows("modules").FirstOrDefault(x => Db.Str(x["key"]) == key);
            if (m == null) throw new Fail("没有这个名册：" + key);
            JObject s = (JObject)m["schema"].DeepClone();
            s["key"] = key;
            s["label"] = m["label"];
            foreach (string part in new[] { "fields", "filters" })
                foreach (JObject f in (s[part] as JArray ?? new JArray()).OfType<JObject>())
                    if (f["dict"] != null || f["param"] != null)
                    {
                        JArray opts = Options.Of(c, f["dict"] != null ? "dict" : "param", Db.Str(f["dict"] ?? f["param"]));
                        if (part == "filters" && Db.Str(f["key"]) == "status") opts.Insert(0, new JObject { ["value"] = "全部", ["text"] = "全部" });
                        f["options"] = opts;
                    }
            return s;
        }

        static object Password(Ctx c)
        {
            string p = c.Arg("password");
            if (p.Length < 6) throw new Fail("新密码不能少于 6 位");
            if (c.Has("password2") && c.Arg("password2") != p) throw new Fail("两次输入的密码不一致");
            c.User["password_hash"] = Auth.Hash(p);
            Db.Save("admins");
            int me = (int)c.User["id"];
            Db.Delete("tokens", t => (int)t["admin_id"] == me && Db.Str(t["token"]) != c.Token);
            c.Log("账号", "修改密码", Db.Str(c.User["username"]) + " 修改了自己的密码");
            return null;
        }

        // 出生日期：身份证第 7~14 位，没有就看 birth_date
        public static DateTime? BirthOf(JObject r)
        {
            string id = Db.Str(r["id_card"]).Trim();
            DateTime d;
            if (id.Length == 18 && DateTime.TryParseExact(id.Substring(6, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            if (DateTime.TryParse(Db.Str(r["birth_date"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return null;
        }

        public static int? AgeOf(JObject r)
        {
            DateTime? b = BirthOf(r);
            if (b == null) return null;
            DateTime now = DateTime.Today;
            int age = now.Year - b.Value.Year;
            if (now < b.Value.AddYears(age)) age--;
            return age;
        }

        public static IEnumerable<JObject> OfSite(Ctx c, string table)
        {
            return Db.Rows(table).Where(r => (int?)r["site_id"] == c.SiteId);
        }

        static object Stats(Ctx c)
        {
            List<JObject> vs = OfSite(c, "villager").ToList();
            JObject d = new JObject();
            d["today"] = DateTime.Now.ToString("yyyy年M月d日 dddd", new CultureInfo("zh-CN"));
            d["villager"] = new JObject { ["total"] = vs.Count, ["household"] = vs.Select(v => Db.Str(v["household_no"])).Where(h => h != "").Distinct().Count() };
            foreach (string k in new[] { "party", "welfare", "disabled", "retired" })
                d[k] = new JObject { ["total"] = OfSite(c, k).Count() };
            string[] 段 = { "0-17岁", "18-35岁", "36-59岁", "60-79岁", "80岁以上" };
            int[] 上限 = { 17, 35, 59, 79, int.MaxValue };
            int[] n = new int[段.Length];
            foreach (JObject v in vs)
            {
                int? a = AgeOf(v);
                if (a == null) continue;
                int i = 0;
                while (a > 上限[i]) i++;
                n[i]++;
            }
            d["age"] = new JArray(段.Select((t, i) => new JObject { ["label"] = t, ["total"] = n[i] }));
            d["group"] = new JArray(vs.GroupBy(v => Db.Str(v["village_group"]) == "" ? "未分组" : Db.Str(v["village_group"]))
                .OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => new JObject { ["label"] = g.Key, ["total"] = g.Count() }));
            d["logs"] = new JArray(OfSite(c, "logs").Reverse().Take(10).Select(l => new JObject
            {
                ["created_at"] = l["created_at"], ["admin_name"] = l["admin_name"], ["module"] = l["module"], ["action"] = l["action"], ["detail"] = l["detail"],
            }));
            return d;
        }
    }

    // 下拉选项：数据字典（dict 表：type, value, label, status, sort_order）与默认参数（params 表：site_id, type, value, sort_order）
    public static class Options
    {
        public static JArray Of(Ctx c, string kind, string type)
        {
            if (kind == "dict")
                return new JArray(Db.Rows("dict").Where(d => Db.Str(d["type"]) == type && (int?)d["status"] == 1)
                    .OrderBy(d => (int?)d["sort_order"] ?? 0).ThenBy(d => (int)d["id"])
                    .Select(d => new JObject { ["value"] = d["value"], ["text"] = Db.Str(d["label"]) == "" ? d["value"] : d["label"] }));
            return new JArray(Db.Rows("params").Where(p => Db.Str(p["type"]) == type && (int?)p["site_id"] == c.SiteId)
                .OrderBy(p => (int?)p["sort_order"] ?? 0).ThenBy(p => (int)p["id"]).Select(p => new JObject { ["value"] = p["value"], ["text"] = p["value"] }));
        }
    }
}
