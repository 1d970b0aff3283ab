// 村务管理系统服务端的替身（stand-in）：系统管理 api/system.php —— 系统参数、管理员账号、数据字典、操作日志、数据备份。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MiniExcelLibs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public static class SystemActs
    {
        const string 系统 = "系统管理员", 超管 = "超级管理员", 普通 = "普通管理员";
        static readonly string[] 角色 = { 系统, 超管, 普通 };

        public static object Handle(Ctx c)
        {
            c.Need();
            switch (c.Act)
            {
                case "settings_get": return SettingsGet(c);
                case "settings_save": return SettingsSave(c);
                case "admin_list": return Page(c, Admins(c).Select(a => AdminRow(c, a)).ToList());
                case "admin_save": return AdminSave(c);
                case "admin_toggle": return AdminToggle(c);
                case "admin_reset": return AdminReset(c);
                case "admin_delete": return AdminDelete(c);
                case "admin_export": return AdminExport(c);
                case "log_modules": return LogModules(c);
                case "log_list": return Page(c, Logs(c));
                case "log_clear": return LogClear(c);
            }
            c.Need(系统);   // 数据字典与数据备份只有系统管理员能用
            switch (c.Act)
            {
                case "dict_types": return DictTypes();
                case "dict_list": return Page(c, DictRows(c));
                case "dict_save": return DictSave(c);
                case "dict_toggle": return DictToggle(c);
                case "dict_delete": return DictDelete(c);
                case "backup_list": return BackupList();
                case "backup_run": return BackupRun(c);
                case "backup_verify": return BackupVerify(c);
                case "backup_download": return Reply.File(File.ReadAllBytes(BackupPath(c.Arg("name"))), c.Arg("name"), "application/sql");
                case "backup_upload": return BackupUpload(c);
                case "backup_restore": return BackupRestore(c);
                case "backup_delete": return BackupDelete(c);
            }
            throw new Fail("未知的操作：" + c.Act);
        }

        // 分页：page、limit
        static Reply Page(Ctx c, List<JObject> rows)
        {
            int limit = Math.Max(1, c.Int("limit", 20)), page = Math.Max(1, c.Int("page", 1));
            return Reply.Page(rows, page, limit);
        }

        static bool Has(string text, string kw) { return kw == "" || text.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0; }

        // ================= 系统参数 =================

        static JArray _defs;
        static JArray Defs() { return _defs ?? (_defs = JArray.Parse(Db.Seed("settings_def.json"))); }

        static JObject Def(string key)
        {
            return Defs().SelectMany(g => g["items"]).OfType<JObject>().FirstOrDefault(i => Db.Str(i["key"]) == key);
        }

        // 站点的一项系统参数（没存过时用定义里的默认值）；模板的村级取值和打印版式都从这里读
        public static string Setting(int siteId, string key)
        {
            JObject d = Def(key);
            return Db.Setting(siteId, key, d == null ? "" : Db.Str(d["default"]));
        }

        static IEnumerable<JObject> Groups(string scope)
        {
            return Defs().OfType<JObject>().Where(g => scope == "" || Db.Str(g["scope"]) == scope);
        }

        static object SettingsGet(Ctx c)
        {
            JArray groups = new JArray();
            foreach (JObject g in Groups(c.Arg("scope")))
            {
                JArray items = new JArray();
                foreach (JObject i in g["items"])
                {
                    JObject o = new JObject { ["key"] = i["key"], ["label"] = i["label"], ["type"] = i["type"], ["value"] = Setting(c.SiteId, Db.Str(i["key"])),
                        ["hint"] = Db.Str(i["hint"]), ["placeholder"] = Db.Str(i["placeholder"]) };
                    if (i["options"] != null) o["options"] = i["options"];
                    items.Add(o);
                }
                groups.Add(new JObject { ["group"] = g["group"], ["title"] = g["title"], ["desc"] = g["desc"], ["items"] = items });
            }
            return new JObject { ["groups"] = groups };
        }

        // 一项参数的值不合规时给出原因，合规时给 ""
        public static string Check(JObject d, string v)
        {
            string label = Db.Str(d["label"]).Replace("\n", "");
            string type = Db.Str(d["type"]);
            if (type == "number")
            {
                int n, min = (int)d["min"], max = (int)d["max"];
                if (!int.TryParse(v, out n) || n < min || n > max) return "「" + label + "」要填 " + min + "~" + max + " 之间的整数";
            }
            else if (type == "select")
            {
                if (!d["options"].Any(o => Db.Str(o["value"]) == v)) return "「" + label + "」只能从下拉里选";
            }
            else
            {
                if ((bool?)d["required"] == true && v == "") return "「" + label + "」不能为空";
                if (d["max"] != null && v.Length > (int)d["max"]) return "「" + label + "」不能超过 " + d["max"] + " 个字";
                if (Db.Str(d["check"]) == "phone" && !Regex.IsMatch(v, @"^[0-9+\- ]*$")) return "「" + label + "」只能填数字和短横线";
            }
            return "";
        }

        static object SettingsSave(Ctx c)
        {
            c.Need(系统, 超管);
            List<string> keys = Groups(c.Arg("scope")).SelectMany(g => g["items"]).Select(i => Db.Str(i["key"])).ToList();
            Dictionary<string, string> values = c.Map("values");
            if (values.Count == 0) throw new Fail("没有要保存的参数");
            List<string> bad = new List<string>();
            foreach (KeyValuePair<string, string> kv in values)
            {
                if (!keys.Contains(kv.Key)) { bad.Add("没有这个参数：" + kv.Key); continue; }
                string why = Check(Def(kv.Key), kv.Value.Trim());
                if (why != "") bad.Add(why);
            }
            if (bad.Count > 0) throw new Fail(string.Join("\n", bad));
            List<string> changed = new List<string>();
            List<JObject> rows = Db.Rows("settings");
            foreach (KeyValuePair<string, string> kv in values)
            {
                string v = kv.Value.Trim();
                if (Setting(c.SiteId, kv.Key) == v) continue;
                JObject r = rows.FirstOrDefault(x => (int)x["site_id"] == c.SiteId && Db.Str(x["key"]) == kv.Key);
                if (r == null) rows.Add(r = new JObject { ["site_id"] = c.SiteId, ["key"] = kv.Key });
                r["value"] = v;
                changed.Add(Db.Str(Def(kv.Key)["label"]).Replace("\n", "") + "=" + v);
            }
            if (changed.Count == 0) return Reply.Ok(null, "没有改动");
            Db.Save("settings");
            c.Log("系统参数", "修改", string.Join("，", changed));
            return Reply.Ok(new JObject { ["warn"] = "" }, "已保存 " + changed.Count + " 项参数");
        }

        // ================= 管理员账号 =================
        // 系统管理员管全部账号；超级管理员管本村的普通管理员；普通管理员只能改自己的资料。

        static int SiteOf(JObject a) { return (int?)a["site_id"] ?? 0; }
        static bool IsSelf(Ctx c, JObject a) { return (int)a["id"] == (int)c.User["id"]; }
        static bool CanSee(Ctx c, JObject a) { return c.Role == 系统 || SiteOf(a) == c.SiteId && Db.Str(a["role"]) != 系统; }
        static bool CanManage(Ctx c, JObject a) { return IsSelf(c, a) || c.Role == 系统 || c.Role == 超管 && CanSee(c, a) && Db.Str(a["role"]) == 普通; }
        static bool CanRemove(Ctx c, JObject a) { return !IsSelf(c, a) && c.Role != 普通 && CanManage(c, a); }

        static List<JObject> Admins(Ctx c)
        {
            string kw = c.Arg("keyword").Trim(), role = c.Filter("role"), st = c.Filter("status");
            return Db.Rows("admins").Where(a => CanSee(c, a)
                && (Has(Db.Str(a["username"]), kw) || Has(Db.Str(a["realname"]), kw) || Has(Db.Str(a["phone"]), kw) || Has(Db.Str(a["duty"]), kw))
                && (role == "" || Db.Str(a["role"]) == role) && (st == "" || Db.Str(a["status"]) == st)).OrderBy(a => (int)a["id"]).ToList();
        }

        static JObject AdminRow(Ctx c, JObject a)
        {
            JObject site = Db.Find("sites", SiteOf(a));
            return new JObject
            {
                ["id"] = a["id"], ["username"] = a["username"], ["realname"] = a["realname"], ["duty"] = Db.Str(a["duty"]), ["role"] = a["role"],
                ["site_id"] = SiteOf(a), ["site_name"] = site == null ? "" : site["name"], ["phone"] = Db.Str(a["phone"]), ["status"] = a["status"],
                ["last_login_at"] = Db.Str(a["last_login"]), ["login_count"] = (int?)a["login_count"] ?? 0, ["remark"] = Db.Str(a["remark"]),
                ["created_at"] = a["created_at"], ["is_self"] = IsSelf(c, a) ? 1 : 0, ["can_manage"] = CanManage(c, a) ? 1 : 0, ["can_remove"] = CanRemove(c, a) ? 1 : 0,
            };
        }

        static JObject Admin(Ctx c)
        {
            JObject a = Db.Find("admins", c.Int("id"));
            if (a == null || !CanSee(c, a)) throw new Fail("这个账号不存在");
            return a;
        }

        static object AdminSave(Ctx c)
        {
            JObject a = c.Int("id") > 0 ? Admin(c) : null;
            if (a == null && c.Role == 普通) throw new Fail("普通管理员不能新增账号");
            if (a != null && !CanManage(c, a)) throw new Fail("没有权限修改这个账号");
            string user = c.Arg("username").Trim(), name = c.Arg("realname").Trim(), pwd = c.Arg("password"), role = c.Arg("role");
            int site = c.Int("site_id"), status = c.Int("status", 1) == 1 ? 1 : 0;
            if (c.Role == 普通) { user = Db.Str(a["username"]); role = 普通; site = SiteOf(a); status = (int)a["status"]; }
            if (user == "") throw new Fail("请填写登录账号");
            if (name == "") throw new Fail("请填写管理员姓名");
            if (Db.Rows("admins").Any(x => x != a && Db.Str(x["username"]) == user)) throw new Fail("登录账号「" + user + "」已被占用");
            if (a == null && pwd == "") throw new Fail("新增账号必须设置登录密码");
            if (pwd != "" && pwd.Length < 6) throw new Fail("登录密码不得少于 6 位");
            if (Array.IndexOf(角色, role) < 0) throw new Fail("角色只能是系统管理员、超级管理员或普通管理员");
            if (c.Role == 超管)
            {
                if (role != (a == null ? 普通 : Db.Str(a["role"]))) throw new Fail("超级管理员只能新增本村的普通管理员，不能改账号的角色");
                site = c.SiteId;
            }
            if (a != null && IsSelf(c, a) && (role != c.Role || status != 1)) throw new Fail("不能停用自己的账号，也不能改自己的角色");
            if (role == 系统 && site <= 0) site = (int)Db.Rows("sites").First(s => (int?)s["is_main"] == 1)["id"];
            if (Db.Find("sites", site) == null) throw new Fail("村级管理员账号必须指定归属村");

            bool 新 = a == null;
            if (新) a = new JObject { ["login_count"] = 0, ["last_login"] = "", ["created_at"] = Db.Now() };
            a["username"] = user; a["realname"] = name; a["duty"] = c.Arg("duty").Trim(); a["role"] = role; a["site_id"] = site;
            a["phone"] = c.Arg("phone").Trim(); a["status"] = status; a["remark"] = c.Arg("remark").Trim();
            if (pwd != "") a["password_hash"] = Auth.Hash(pwd);
            if (新) Db.Insert("admins", a); else Db.Save("admins");
            c.Log("管理员账号", 新 ? "新增" : "修改", (新 ? "新增" : "修改") + "账号 " + user + "（" + role + "）");
            return Reply.Ok(new JObject { ["id"] = a["id"] }, 新 ? "账号已新增" : "账号已保存");
        }

        // 启停、删除：系统管理员 / 超级管理员，且不能对自己
        static JObject Removable(Ctx c, string verb)
        {
            JObject a = Admin(c);
            if (IsSelf(c, a)) throw new Fail("不能" + verb + "自己的账号");
            if (!CanRemove(c, a)) throw new Fail("没有权限" + verb + "这个账号（启停与删除仅系统管理员 / 村超管可用）");
            return a;
        }

        static object AdminToggle(Ctx c)
        {
            JObject a = Removable(c, "启停");
            a["status"] = (int)a["status"] == 1 ? 0 : 1;
            Db.Save("admins");
            string verb = (int)a["status"] == 1 ? "启用" : "停用";
            c.Log("管理员账号", verb, verb + "账号 " + Db.Str(a["username"]));
            return Reply.Ok(null, "账号已" + verb);
        }

        static object AdminReset(Ctx c)
        {
            JObject a = Admin(c);
            if (!CanManage(c, a)) throw new Fail("没有权限重置这个账号的密码");
            string p = c.Arg("password");
            if (p.Length < 6) throw new Fail("登录密码不得少于 6 位");
            a["password_hash"] = Auth.Hash(p);
            Db.Save("admins");
            int id = (int)a["id"];
            Db.Delete("tokens", t => (int)t["admin_id"] == id && Db.Str(t["token"]) != c.Token);
            c.Log("管理员账号", "重置密码", "重置了 " + Db.Str(a["username"]) + " 的密码");
            return Reply.Ok(null, "密码已重置");
        }

        static object AdminDelete(Ctx c)
        {
            JObject a = Removable(c, "删除");
            int id = (int)a["id"];
            Db.Delete("admins", x => (int)x["id"] == id);
            Db.Delete("tokens", t => (int)t["admin_id"] == id);
            c.Log("管理员账号", "删除", "删除账号 " + Db.Str(a["username"]));
            return Reply.Ok(null, "账号已删除");
        }

        static object AdminExport(Ctx c)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (JObject r in Admins(c).Select(a => AdminRow(c, a)))
                rows.Add(new Dictionary<string, object>
                {
                    ["登录账号"] = Db.Str(r["username"]), ["姓名"] = Db.Str(r["realname"]), ["职务"] = Db.Str(r["duty"]), ["角色"] = Db.Str(r["role"]),
                    ["所属村"] = Db.Str(r["site_name"]), ["联系电话"] = Db.Str(r["phone"]), ["状态"] = (int)r["status"] == 1 ? "正常" : "已停用",
                    ["最后登录"] = Db.Str(r["last_login_at"]), ["登录次数"] = (int)r["login_count"], ["备注"] = Db.Str(r["remark"]), ["创建时间"] = Db.Str(r["created_at"]),
                });
            using (MemoryStream ms = new MemoryStream())
            {
                ms.SaveAs(rows, sheetName: "管理员账号", excelType: ExcelType.XLSX);
                return Reply.File(ms.ToArray(), "管理员账号.xlsx");
            }
        }

        // ================= 操作日志 =================

        static List<JObject> Logs(Ctx c)
        {
            string kw = c.Arg("keyword").Trim(), mod = c.Filter("module"), act = c.Filter("action_type"), from = c.Arg("date_start"), to = c.Arg("date_end");
            return Mobile.OfSite(c, "logs").Where(l => (mod == "" || Db.Str(l["module"]) == mod) && (act == "" || Db.Str(l["action"]) == act)
                && (Has(Db.Str(l["admin_name"]), kw) || Has(Db.Str(l["detail"]), kw) || Has(Db.Str(l["module"]), kw) || Has(Db.Str(l["action"]), kw) || Has(Db.Str(l["ip"]), kw))
                && (from == "" || string.CompareOrdinal(Db.Str(l["created_at"]), from) >= 0)
                && (to == "" || string.CompareOrdinal(Db.Str(l["created_at"]).Substring(0, 10), to) <= 0))
                .OrderByDescending(l => (int)l["id"]).ToList();
        }

        static object LogModules(Ctx c)
        {
            List<JObject> all = Mobile.OfSite(c, "logs").ToList();
            string today = Db.Now().Substring(0, 10);
            return new JObject
            {
                ["modules"] = new JArray(all.Select(l => Db.Str(l["module"])).Distinct().OrderBy(s => s, StringComparer.Ordinal).Select(s => new JObject { ["module"] = s })),
                ["actions"] = new JArray(all.Select(l => Db.Str(l["action"])).Distinct().OrderBy(s => s, StringComparer.Ordinal).Select(s => new JObject { ["action"] = s })),
                ["total"] = all.Count, ["today"] = all.Count(l => Db.Str(l["created_at"]).StartsWith(today)),
            };
        }

        static object LogClear(Ctx c)
        {
            c.Need(系统);
            int days = c.Int("keep_days", -1);
            if (days < 0) throw new Fail("保留天数要填不小于 0 的整数");
            string before = DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd");
            int site = c.SiteId;
            int n = Db.Delete("logs", l => (int?)l["site_id"] == site && (days == 0 || string.CompareOrdinal(Db.Str(l["created_at"]), before) < 0));
            c.Log("操作日志", "清理", days == 0 ? "清空了全部日志（" + n + " 条）" : "删除了 " + days + " 天以前的日志（" + n + " 条）");
            return Reply.Ok(null, "已清理 " + n + " 条日志");
        }

        // ================= 数据字典 =================
        // dict 表：{id, type, value, label, status, sort_order}，另存 ext（扩展值）与 remark；页面上叫 dict_type / dict_code / dict_name / dict_value

        static readonly Dictionary<string, string> 分类名 = new Dictionary<string, string>
        {
            { "gender", "性别" }, { "person_status", "人员状态" }, { "relation", "与户主关系" }, { "party_status", "党员身份" }, { "party_state", "党籍状态" },
            { "retired_type", "退役类别" }, { "roster_status", "在册状态" }, { "welfare_main", "保障类别" }, { "welfare_sub", "保障细类" },
            { "welfare_grade", "保障档次" }, { "supply_mode", "供养方式" }, { "disability_type", "残疾类别" }, { "disability_level", "残疾等级" }, { "bank_type", "发卡银行" },
        };

        static string TypeLabel(string t) { string s; return 分类名.TryGetValue(t, out s) ? s : t; }

        static object DictTypes()
        {
            return new JObject
            {
                ["list"] = new JArray(Db.Rows("dict").GroupBy(d => Db.Str(d["type"])).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => new JObject
                {
                    ["dict_type"] = g.Key, ["label"] = TypeLabel(g.Key), ["enabled"] = g.Count(d => (int?)d["status"] == 1), ["total"] = g.Count(),
                })),
            };
        }

        static List<JObject> DictRows(Ctx c)
        {
            string type = c.Filter("type"), kw = c.Arg("keyword").Trim(), st = c.Filter("status");
            return Db.Rows("dict").Where(d => (type == "" || Db.Str(d["type"]) == type) && (st == "" || Db.Str(d["status"]) == st)
                && (Has(Db.Str(d["value"]), kw) || Has(Db.Str(d["label"]), kw) || Has(Db.Str(d["remark"]), kw)))
                .OrderBy(d => Db.Str(d["type"]), StringComparer.Ordinal).ThenBy(d => (int?)d["sort_order"] ?? 0).ThenBy(d => (int)d["id"])
                .Select(d => new JObject
                {
                    ["id"] = d["id"], ["dict_type"] = d["type"], ["type_label"] = TypeLabel(Db.Str(d["type"])), ["dict_code"] = d["value"], ["dict_name"] = d["label"],
                    ["dict_value"] = Db.Str(d["ext"]), ["sort_order"] = (int?)d["sort_order"] ?? 0, ["status"] = d["status"], ["remark"] = Db.Str(d["remark"]),
                }).ToList();
        }

        static JObject DictItem(Ctx c)
        {
            JObject d = Db.Find("dict", c.Int("id"));
            if (d == null) throw new Fail("这个字典项不存在");
            return d;
        }

        static object DictSave(Ctx c)
        {
            JObject d = c.Int("id") > 0 ? DictItem(c) : null;
            string type = c.Arg("dict_type").Trim().ToLowerInvariant(), code = c.Arg("dict_code").Trim(), name = c.Arg("dict_name").Trim();
            if (!Regex.IsMatch(type, "^[a-z][a-z0-9_]*$")) throw new Fail("分类标识只能用小写字母、数字和下划线（如 party_status）");
            if (code == "") throw new Fail("请填写字典编码");
            if (name == "") throw new Fail("请填写字典名称");
            if (Db.Rows("dict").Any(x => x != d && Db.Str(x["type"]) == type && Db.Str(x["value"]) == code)) throw new Fail("分类「" + type + "」里已经有编码「" + code + "」");
            bool 新 = d == null;
            if (新) d = new JObject();
            d["type"] = type; d["value"] = code; d["label"] = name; d["status"] = c.Int("status", 1) == 1 ? 1 : 0;
            d["sort_order"] = c.Int("sort_order"); d["ext"] = c.Arg("dict_value").Trim(); d["remark"] = c.Arg("remark").Trim();
            if (新) Db.Insert("dict", d); else Db.Save("dict");
            c.Log("数据字典", 新 ? "新增" : "修改", type + "：" + code + " " + name);
            return Reply.Ok(new JObject { ["id"] = d["id"] }, 新 ? "字典项已新增" : "字典项已保存");
        }

        static object DictToggle(Ctx c)
        {
            JObject d = DictItem(c);
            d["status"] = (int?)d["status"] == 1 ? 0 : 1;
            Db.Save("dict");
            string verb = (int)d["status"] == 1 ? "启用" : "停用";
            c.Log("数据字典", verb, Db.Str(d["type"]) + "：" + Db.Str(d["value"]) + " " + Db.Str(d["label"]));
            return Reply.Ok(null, "字典项已" + verb);
        }

        static object DictDelete(Ctx c)
        {
            JObject d = DictItem(c);
            Db.Delete("dict", x => x == d);
            c.Log("数据字典", "删除", Db.Str(d["type"]) + "：" + Db.Str(d["value"]) + " " + Db.Str(d["label"]));
            return Reply.Ok(null, "字典项已删除");
        }

        // ================= 数据备份 =================
        // 备份 = 数据目录 backup/ 下的 .sql 文本：头部几行注释（库名、时间、表数、行数、校验值），其后每张表一段 INSERT，每行一条 JSON。

        const int 保留份数 = 10;
        const string 库名 = "talvira";

        static string BackupDir() { string d = Path.Combine(Db.Dir, "backup"); Directory.CreateDirectory(d); return d; }

        static string BackupPath(string name)
        {
            string p = Path.Combine(BackupDir(), Path.GetFileName(name ?? ""));
            if (Path.GetFileName(name ?? "") != name || !name.EndsWith(".sql") || !File.Exists(p)) throw new Fail("没有这个备份文件：" + name);
            return p;
        }

        static string Sha(string s)
        {
            using (SHA256 h = SHA256.Create()) return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        static string Quote(string s) { return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'"; }
        static string Unquote(string s) { return Regex.Replace(s, @"\\(.)", "$1"); }

        public static string Dump()
        {
            StringBuilder b = new StringBuilder();
            int tables = 0, rows = 0;
            foreach (string t in Db.TableNames())
            {
                if (t == "tokens") continue;   // 登录令牌不进备份
                tables++;
                b.Append("DROP TABLE IF EXISTS `" + t + "`;\n");
                b.Append("CREATE TABLE `" + t + "` (`row` JSON NOT NULL);\n");
                foreach (JObject r in Db.Rows(t)) { rows++; b.Append("INSERT INTO `" + t + "` VALUES (" + Quote(r.ToString(Formatting.None)) + ");\n"); }
            }
            string body = b.ToString();
            return "-- 村务管理系统数据备份（替身服务端）\n-- db_name: " + 库名 + "\n-- time: " + Db.Now() + "\n-- tables: " + tables + "\n-- rows: " + rows
                + "\n-- checksum: " + Sha(body) + "\n\n" + body;
        }

        // 读备份：头部字段、各表的行；Error 非空表示没通过校验
        sealed class 备份
        {
            public readonly Dictionary<string, string> Head = new Dictionary<string, string>();
            public readonly Dictionary<string, List<JObject>> Tables = new Dictionary<string, List<JObject>>();
            public string Error = "";
            public int Rows { get { return Tables.Values.Sum(t => t.Count); } }
            public string H(string k) { string v; return Head.TryGetValue(k, out v) ? v : ""; }
        }

        static 备份 Read(string text, bool body)
        {
            备份 r = new 备份();
            text = text.TrimStart('\uFEFF').Replace("\r\n", "\n");
            int cut = text.IndexOf("\n\n");
            foreach (string line in (cut < 0 ? text : text.Substring(0, cut)).Split('\n'))
            {
                Match m = Regex.Match(line, @"^-- (\w+): (.*)$");
                if (m.Success) r.Head[m.Groups[1].Value] = m.Groups[2].Value.Trim();
            }
            if (r.H("checksum") == "" || cut < 0) { r.Error = "不是本系统的备份文件（没有校验信息）"; return r; }
            if (!body) return r;
            string data = text.Substring(cut + 2);
            if (Sha(data) != r.H("checksum")) { r.Error = "校验值不一致，文件被改动过或不完整"; return r; }
            string[] lines = data.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                Match m;
                if (line == "" || line.StartsWith("DROP TABLE IF EXISTS `")) continue;
                if ((m = Regex.Match(line, @"^CREATE TABLE `(\w+)` ")).Success) r.Tables[m.Groups[1].Value] = new List<JObject>();
                else if ((m = Regex.Match(line, @"^INSERT INTO `(\w+)` VALUES \('(.*)'\);$")).Success && r.Tables.ContainsKey(m.Groups[1].Value))
                {
                    try { r.Tables[m.Groups[1].Value].Add(JObject.Parse(Unquote(m.Groups[2].Value))); }
                    catch (JsonException) { r.Error = "第 " + (i + 1) + " 行数据无法读取"; return r; }
                }
                else { r.Error = "第 " + (i + 1) + " 行无法识别"; return r; }
            }
            if (r.H("tables") != r.Tables.Count.ToString() || r.H("rows") != r.Rows.ToString())
                r.Error = "表数或行数与文件头记载的不一致";
            return r;
        }

        static string Ok(备份 b) { return "校验通过：" + b.Tables.Count + " 张表，" + b.Rows + " 行数据，校验值一致"; }

        static string SizeText(long n)
        {
            return n < 1024 ? n + " B" : n < 1024 * 1024 ? (n / 1024.0).ToString("0.0") + " KB" : (n / 1048576.0).ToString("0.0") + " MB";
        }

        static object BackupList()
        {
            List<FileInfo> files = new DirectoryInfo(BackupDir()).GetFiles("*.sql").OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name, StringComparer.Ordinal).ToList();
            JArray list = new JArray();
            foreach (FileInfo f in files)
            {
                备份 b = Read(File.ReadAllText(f.FullName, Encoding.UTF8), false);
                list.Add(new JObject
                {
                    ["name"] = f.Name, ["size"] = f.Length, ["size_text"] = SizeText(f.Length), ["time"] = b.H("time") == "" ? f.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") : b.H("time"),
                    ["tables"] = (int)Db.Num(b.H("tables")), ["rows"] = (int)Db.Num(b.H("rows")), ["db_name"] = b.H("db_name"), ["checksum"] = b.H("checksum"),
                    ["uploaded"] = f.Name.StartsWith("upload_") ? 1 : 0,
                });
            }
            return new JObject { ["list"] = list, ["total"] = files.Count, ["keep"] = 保留份数, ["size_all"] = files.Sum(f => f.Length), ["db_name"] = 库名 };
        }

        static string NewName(string prefix)
        {
            string stem = prefix + DateTime.Now.ToString("yyyyMMdd_HHmmss"), name = stem + ".sql";
            for (int i = 2; File.Exists(Path.Combine(BackupDir(), name)); i++) name = stem + "_" + i + ".sql";
            return name;
        }

        static object BackupRun(Ctx c)
        {
            string name = NewName("backup_");
            string text = Dump();
            File.WriteAllText(Path.Combine(BackupDir(), name), text, new UTF8Encoding(false));
            // 本机生成的只留最近 保留份数 份
            foreach (FileInfo f in new DirectoryInfo(BackupDir()).GetFiles("backup_*.sql").OrderByDescending(f => f.Name, StringComparer.Ordinal).Skip(保留份数)) f.Delete();
            备份 b = Read(text, false);
            c.Log("数据备份", "备份", "生成备份 " + name);
            return Reply.Ok(new JObject { ["name"] = name }, "备份完成：" + name + "（" + b.H("tables") + " 张表，" + b.H("rows") + " 行数据）");
        }

        static object BackupVerify(Ctx c)
        {
            备份 b = Read(File.ReadAllText(BackupPath(c.Arg("name")), Encoding.UTF8), true);
            if (b.Error != "") throw new Fail("校验不通过：" + b.Error);
            return Reply.Ok(new JObject { ["tables"] = b.Tables.Count, ["rows"] = b.Rows }, Ok(b));
        }

        static object BackupUpload(Ctx c)
        {
            Upload u = c.Files.Values.FirstOrDefault();
            if (u == null || u.Data.Length == 0) throw new Fail("没有收到备份文件");
            string text = Encoding.UTF8.GetString(u.Data);
            备份 b = Read(text, true);
            if (b.Head.Count == 0 || b.H("checksum") == "") throw new Fail("上传的不是本系统的备份文件");
            string name = NewName("upload_");
            File.WriteAllBytes(Path.Combine(BackupDir(), name), u.Data);
            c.Log("数据备份", "上传", "上传备份 " + name);
            return new JObject
            {
                ["name"] = name, ["size_text"] = SizeText(u.Data.Length),
                ["verify"] = new JObject { ["ok"] = b.Error == "" ? 1 : 0, ["msg"] = b.Error == "" ? Ok(b) : "不通过，" + b.Error },
            };
        }

        static object BackupRestore(Ctx c)
        {
            if (c.Arg("confirm") != "恢复") throw new Fail("恢复前需要输入「恢复」两个字确认");
            string name = c.Arg("name");
            备份 b = Read(File.ReadAllText(BackupPath(name), Encoding.UTF8), true);
            if (b.Error != "") throw new Fail("这份备份没有通过校验，不能用来恢复：" + b.Error);
            foreach (string t in Db.TableNames().ToList())
                if (t != "tokens" && !b.Tables.ContainsKey(t)) Db.Replace(t, new List<JObject>());
            foreach (KeyValuePair<string, List<JObject>> t in b.Tables) Db.Replace(t.Key, t.Value);
            c.Log("数据备份", "恢复", "用 " + name + " 恢复了数据（" + b.Tables.Count + " 张表，" + b.Rows + " 行）");
            return Reply.Ok(null, "已用「" + name + "」恢复数据：" + b.Tables.Count + " 张表，" + b.Rows + " 行");
        }

        static object BackupDelete(Ctx c)
        {
            string name = c.Arg("name");
            File.Delete(BackupPath(name));
            c.Log("数据备份", "删除", "删除备份 " + name);
            return Reply.Ok(null, "备份文件已删除");
        }
    }
}
