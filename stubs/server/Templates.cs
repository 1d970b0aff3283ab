// 村务管理系统服务端的替身（stand-in）：打印模板 api/template.php（模板、占位字段、套打取数）。
// 模板存在 templates 表；自定义占位字段存在 template_fields 表；出厂模板随替身带在 seed/builtin_templates.json 里。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public static class Templates
    {
        static readonly string[] 文字项 = { "name", "category", "title", "content", "content_format", "font_family", "sign_org",
            "sign_extra", "sign2_org", "sign_note", "sign_mark", "sign2_mark", "remark" };
        static readonly string[] 数字项 = { "sign2_enabled", "date_mode", "sort_order", "status", "body_font_size", "body_line_height",
            "sign_font_size", "note_font_size", "sign_gap_lines", "title_font_size", "show_underline" };
        // 备份版本 / 出厂版本存的是正文、落款与版式
        static readonly string[] 版本外 = { "name", "category", "sort_order", "status", "remark" };
        static readonly string[] 分类 = { "证明", "合同", "协议", "承诺书", "申请书", "通知书", "其他" };
        static readonly string[] 名册 = { "villager", "party", "welfare", "disabled", "retired" };
        static readonly string[,] 内置字段 =
        {
            { "姓名", "名册里的姓名" }, { "性别", "名册里的性别" }, { "身份证号", "公民身份号码" }, { "出生日期", "按身份证号或出生日期" },
            { "年龄", "周岁" }, { "村民小组", "所在村民小组" }, { "户号", "户籍户号" }, { "电话", "本人联系电话" }, { "住址", "家庭住址" },
            { "村名", "系统参数里的村名" }, { "乡镇", "系统参数里的乡镇" }, { "政府名称", "系统参数里的政府名称" },
            { "落款", "模板的落款单位，没填时用系统参数里的落款" }, { "落款补充", "经办人等" }, { "联系电话", "村委会联系电话" },
            { "日期", "打印当天日期" }, { "大写日期", "打印当天日期（中文）" }, { "开始日期", "手填" }, { "结束日期", "手填" },
            { "金额", "手填，阿拉伯数字" }, { "金额大写", "留空时按金额自动写成大写" }, { "事由", "手填" },
        };
        static readonly Regex 占位式 = new Regex(@"\{\{\s*([^}\s]+)\s*\}\}");

        public static object Handle(Ctx c)
        {
            c.Need();
            switch (c.Act)
            {
                case "list": return List(c);
                case "get": return Out(Own(c, c.Int("id")));
                case "save": return Save(c);
                case "delete": return Delete(c, new List<int> { c.Int("id") });
                case "batch_delete": return Delete(c, c.Ids());
                case "toggle": return Toggle(c);
                case "template_builtin": return SetBuiltin(c);
                case "import_builtin": return ImportBuiltin(c);
                case "restore_builtin": return RestoreBuiltin(c);
                case "restore_default": return RestoreDefault(c);
                case "options": return Options(c);
                case "placeholders": return Placeholders(c);
                case "field_save": return FieldSave(c);
                case "field_delete": return FieldDelete(c);
                case "field_builtin": return FieldBuiltin(c);
                case "people": return People(c);
                case "print_data": return PrintData(c);
            }
            throw new Fail("未知的操作：" + c.Act);
        }

        static JObject Own(Ctx c, int id)
        {
            JObject t = Mobile.OfSite(c, "templates").FirstOrDefault(r => (int)r["id"] == id);
            if (t == null) throw new Fail("没有找到这个模板（可能已被删除）");
            return t;
        }

        static int I(JObject r, string k, int def = 0) { int n; return int.TryParse(Db.Str(r[k]), out n) ? n : def; }

        // 答给客户端的一条：去掉两份版本快照，换成标记
        static JObject Out(JObject t)
        {
            JObject o = (JObject)t.DeepClone();
            o.Remove("default_version"); o.Remove("factory_version"); o.Remove("builtin_key");
            o["has_default"] = t["default_version"] is JObject ? 1 : 0;
            string brief = Regex.Replace(Db.Str(t["content"]), @"\s+", " ").Trim();
            o["content_brief"] = brief.Length > 40 ? brief.Substring(0, 40) + "…" : brief;
            return o;
        }

        static JObject Version(JObject t)
        {
            JObject v = new JObject();
            foreach (string k in 文字项.Concat(数字项)) if (Array.IndexOf(版本外, k) < 0) v[k] = t[k];
            return v;
        }

        static void Apply(JObject t, JObject v)
        {
            foreach (JProperty p in v.Properties()) t[p.Name] = p.Value.DeepClone();
            t["updated_at"] = Db.Now();
        }

        static JObject New(int site)
        {
            JObject t = new JObject { ["site_id"] = site };
            foreach (string k in 文字项) t[k] = "";
            foreach (string k in 数字项) t[k] = k == "sign_gap_lines" || k == "show_underline" ? -1 : k == "status" ? 1 : 0;
            t["content_format"] = "text";
            t["is_builtin"] = 0; t["customized"] = 0; t["use_count"] = 0;
            t["created_at"] = Db.Now(); t["updated_at"] = Db.Now();
            return t;
        }

        static object List(Ctx c)
        {
            string kw = c.Arg("keyword").Trim(), cat = c.Filter("category"), st = c.Filter("status"), bi = c.Filter("is_builtin");
            List<JObject> rows = Mobile.OfSite(c, "templates").Where(t =>
                (kw == "" || new[] { "name", "title", "content", "remark" }.Any(k => Db.Str(t[k]).Contains(kw)))
                && (cat == "" || Db.Str(t["category"]) == cat)
                && (st == "" || Db.Str(t["status"]) == st)
                && (bi == "" || Db.Str(t["is_builtin"]) == bi))
                .OrderBy(t => I(t, "sort_order")).ThenBy(t => (int)t["id"]).ToList();
            int limit = Math.Max(1, c.Int("limit", 20)), page = Math.Max(1, c.Int("page", 1));
            return Reply.Page(rows, page, limit, Out);
        }

        static object Save(Ctx c)
        {
            int id = c.Int("id");
            // 只带 id 和 save_factory=1：把这份模板存成出厂版本，别的一概不动
            if (c.Arg("save_factory") == "1" && !c.Has("content"))
            {
                c.Need("系统管理员");
                JObject f = Own(c, id);
                f["factory_version"] = Version(f);
                Db.Save("templates");
                c.Log("打印模板", "存为出厂版本", "「" + Db.Str(f["name"]) + "」");
                return null;
            }
            string name = c.Arg("name").Trim();
            if (name == "") throw new Fail("请填写模板名称");
            if (c.Arg("category").Trim() == "") throw new Fail("请选择模板分类");
            if (c.Arg("content").Trim() == "") throw new Fail("模板正文不能为空");
            if (Mobile.OfSite(c, "templates").Any(r => (int)r["id"] != id && Db.Str(r["name"]) == name))
                throw new Fail("已经有叫「" + name + "」的模板了，换个名称");
            JObject t = id > 0 ? Own(c, id) : New(c.SiteId);
            foreach (string k in 文字项) if (c.Has(k)) t[k] = k == "name" ? name : c.Arg(k);
            foreach (string k in 数字项) if (c.Has(k)) t[k] = c.Int(k, I(t, k));
            t["updated_at"] = Db.Now();
            if (id > 0 && I(t, "is_builtin") == 1) t["customized"] = 1;
            if (c.Arg("save_default") == "1") t["default_version"] = Version(t);
            if (id > 0) Db.Save("templates"); else Db.Insert("templates", t);
            c.Log("打印模板", id > 0 ? "修改模板" : "新增模板", "「" + name + "」" + (c.Arg("save_default") == "1" ? "，并存为备份版本" : ""));
            return new JObject { ["id"] = t["id"] };
        }

        static object Delete(Ctx c, List<int> ids)
        {
            List<JObject> del = Mobile.OfSite(c, "templates").Where(t => ids.Contains((int)t["id"])).ToList();
            if (del.Count == 0) throw new Fail("没有找到要删除的模板");
            Db.Delete("templates", t => del.Contains(t));
            c.Log("打印模板", "删除模板", string.Join("、", del.Select(t => "「" + Db.Str(t["name"]) + "」")));
            return new JObject { ["deleted"] = del.Count };
        }

        static object Toggle(Ctx c)
        {
            JObject t = Own(c, c.Int("id"));
            t["status"] = I(t, "status", 1) == 1 ? 0 : 1;
            Db.Save("templates");
            c.Log("打印模板", (int)t["status"] == 1 ? "启用模板" : "停用模板", "「" + Db.Str(t["name"]) + "」");
            return new JObject { ["status"] = t["status"] };
        }

        static object SetBuiltin(Ctx c)
        {
            JObject t = Own(c, c.Int("id"));
            t["is_builtin"] = c.Arg("off") == "1" ? 0 : 1;
            Db.Save("templates");
            c.Log("打印模板", (int)t["is_builtin"] == 1 ? "设为内置" : "取消内置", "「" + Db.Str(t["name"]) + "」");
            return null;
        }

        // 出厂模板：替身自带的那几份，缺字段的按新模板的默认补齐
        static List<JObject> Builtins()
        {
            return JArray.Parse(Db.Seed("builtin_templates.json")).OfType<JObject>().Select(s =>
            {
                JObject v = New(0);
                foreach (JProperty p in s.Properties()) v[p.Name] = p.Value;
                return v;
            }).ToList();
        }

        static object ImportBuiltin(Ctx c)
        {
            int added = 0, updated = 0, skipped = 0, kept = 0;
            foreach (JObject b in Builtins())
            {
                string key = Db.Str(b["name"]);
                JObject t = Mobile.OfSite(c, "templates").FirstOrDefault(r => Db.Str(r["builtin_key"]) == key || Db.Str(r["name"]) == key);
                if (t == null)
                {
                    t = New(c.SiteId);
                    Apply(t, Version(b));
                    foreach (string k in 版本外) t[k] = b[k];
                    t["is_builtin"] = 1; t["builtin_key"] = key;
                    Db.Insert("templates", t);
                    added++;
                }
                else if (t["factory_version"] is JObject) kept++;
                else if (c.Arg("overwrite") == "1") { Apply(t, Version(b)); t["customized"] = 0; updated++; }
                else skipped++;
            }
            Db.Save("templates");
            c.Log("打印模板", "导入出厂模板", "新增 " + added + "，更新 " + updated + "，跳过 " + skipped + "，保留 " + kept);
            return new JObject { ["added"] = added, ["updated"] = updated, ["skipped"] = skipped, ["kept"] = kept };
        }

        static object RestoreBuiltin(Ctx c)
        {
            JObject t = Own(c, c.Int("id"));
            JObject v = t["factory_version"] as JObject;
            if (v == null)
            {
                string key = Db.Str(t["builtin_key"]) == "" ? Db.Str(t["name"]) : Db.Str(t["builtin_key"]);
                JObject b = Builtins().FirstOrDefault(x => Db.Str(x["name"]) == key);
                if (b == null) throw new Fail("这个模板没有出厂内容可以恢复");
                v = Version(b);
            }
            Apply(t, v);
            t["customized"] = 0;
            Db.Save("templates");
            c.Log("打印模板", "恢复出厂内容", "「" + Db.Str(t["name"]) + "」");
            return null;
        }

        static object RestoreDefault(Ctx c)
        {
            JObject t = Own(c, c.Int("id"));
            JObject v = t["default_version"] as JObject;
            if (v == null) throw new Fail("「" + Db.Str(t["name"]) + "」还没有保存过备份版本，无法恢复");
            Apply(t, v);
            Db.Save("templates");
            c.Log("打印模板", "恢复备份版本", "「" + Db.Str(t["name"]) + "」");
            return null;
        }

        static object Options(Ctx c)
        {
            List<JObject> all = Mobile.OfSite(c, "templates").ToList();
            IEnumerable<string> cats = 分类.Concat(all.Select(t => Db.Str(t["category"])).Where(s => s != "")).Distinct();
            int builtin = all.Count(t => I(t, "is_builtin") == 1);
            return new JObject
            {
                ["category"] = new JArray(cats.Select(s => new JObject { ["value"] = s, ["label"] = s })),
                ["stats"] = new JObject
                {
                    ["total"] = all.Count, ["builtin"] = builtin, ["custom"] = all.Count - builtin,
                    ["most_used"] = new JArray(all.Where(t => I(t, "use_count") > 0).OrderByDescending(t => I(t, "use_count")).Take(5)
                        .Select(t => new JObject { ["id"] = t["id"], ["name"] = t["name"], ["use_count"] = t["use_count"] })),
                },
            };
        }

        // ---------- 占位字段 ----------

        // 村级取值（系统参数）与当天日期
        static JObject 村级取值(Ctx c)
        {
            Func<string, string> s = k => SystemActs.Setting(c.SiteId, k);
            DateTime d = DateTime.Today;
            return new JObject
            {
                ["村名"] = s("village_name"), ["乡镇"] = s("town_name"), ["政府名称"] = s("gov_name"), ["落款"] = s("sign_name"),
                ["联系电话"] = s("contact_phone"), ["日期"] = d.Year + "年" + d.Month + "月" + d.Day + "日", ["大写日期"] = 大写日期(d),
            };
        }

        public static string 大写日期(DateTime d)
        {
            const string 数 = "〇一二三四五六七八九";
            Func<int, string> 读 = n => n < 10 ? 数[n].ToString() : (n >= 20 ? 数[n / 10].ToString() : "") + "十" + (n % 10 > 0 ? 数[n % 10].ToString() : "");
            return string.Concat(d.Year.ToString(CultureInfo.InvariantCulture).Select(ch => 数[ch - '0'])) + "年" + 读(d.Month) + "月" + 读(d.Day) + "日";
        }

        static object Placeholders(Ctx c)
        {
            JArray fields = new JArray();
            for (int i = 0; i < 内置字段.GetLength(0); i++)
                fields.Add(new JObject { ["id"] = 0, ["key"] = 内置字段[i, 0], ["desc"] = 内置字段[i, 1], ["is_builtin"] = 1, ["sort_order"] = i + 1 });
            foreach (JObject f in Mobile.OfSite(c, "template_fields").OrderBy(f => I(f, "sort_order")).ThenBy(f => (int)f["id"]))
                fields.Add(new JObject { ["id"] = f["id"], ["key"] = f["key"], ["desc"] = f["desc"], ["is_builtin"] = f["is_builtin"], ["sort_order"] = f["sort_order"] });
            return new JObject { ["values"] = 村级取值(c), ["fields"] = fields };
        }

        static JObject 自定义字段(Ctx c, bool 可改)
        {
            JObject f = Mobile.OfSite(c, "template_fields").FirstOrDefault(r => (int)r["id"] == c.Int("id"));
            if (f == null) throw new Fail("没有找到这个字段");
            if (可改 && I(f, "is_builtin") == 1) throw new Fail("「" + Db.Str(f["key"]) + "」是内置字段，不能修改或删除");
            return f;
        }

        static object FieldSave(Ctx c)
        {
            string key = c.Arg("key").Trim();
            if (key.Length < 1 || key.Length > 20 || Regex.IsMatch(key, @"[\s{}]")) throw new Fail("字段名要 1~20 个字，不能含空格或花括号");
            bool 重名 = Enumerable.Range(0, 内置字段.GetLength(0)).Any(i => 内置字段[i, 0] == key)
                || Mobile.OfSite(c, "template_fields").Any(r => Db.Str(r["key"]) == key && (int)r["id"] != c.Int("id"));
            if (重名) throw new Fail("已经有「" + key + "」这个字段了");
            JObject f = c.Int("id") > 0 ? 自定义字段(c, true) : new JObject { ["site_id"] = c.SiteId, ["is_builtin"] = 0 };
            string old = Db.Str(f["key"]);
            f["key"] = key; f["desc"] = c.Arg("desc").Trim(); f["sort_order"] = c.Int("sort_order");
            if (f["id"] == null) Db.Insert("template_fields", f); else Db.Save("template_fields");
            c.Log("打印模板", old == "" ? "新增占位字段" : "修改占位字段", old == "" || old == key ? key : old + " → " + key);
            return new JObject { ["id"] = f["id"] };
        }

        static object FieldDelete(Ctx c)
        {
            JObject f = 自定义字段(c, true);
            Db.Delete("template_fields", r => r == f);
            c.Log("打印模板", "删除占位字段", Db.Str(f["key"]));
            return null;
        }

        static object FieldBuiltin(Ctx c)
        {
            JObject f = 自定义字段(c, false);
            f["is_builtin"] = c.Arg("off") == "1" ? 0 : 1;
            Db.Save("template_fields");
            c.Log("打印模板", (int)f["is_builtin"] == 1 ? "字段设为内置" : "字段取消内置", Db.Str(f["key"]));
            return null;
        }

        // ---------- 套打 ----------

        static object People(Ctx c)
        {
            string src = c.Arg("source"), kw = c.Arg("keyword").Trim();
            if (Array.IndexOf(名册, src) < 0) return new JObject { ["list"] = new JArray() };
            IEnumerable<JObject> rows = Mobile.OfSite(c, src)
                .Where(r => kw == "" || Db.Str(r["name"]).Contains(kw) || Db.Str(r["id_card"]).Contains(kw))
                .OrderBy(r => (int)r["id"]).Take(Math.Max(1, c.Int("limit", 20)));
            return new JObject { ["list"] = new JArray(rows.Select(r => new JObject
                { ["id"] = r["id"], ["name"] = r["name"], ["id_card"] = Db.Str(r["id_card"]), ["village_group"] = r["village_group"] })) };
        }

        // 名册里一个人的取值，按占位字段名
        public static JObject 人员取值(JObject r)
        {
            DateTime? b = Mobile.BirthOf(r);
            int? age = Mobile.AgeOf(r);
            return new JObject
            {
                ["姓名"] = Db.Str(r["name"]), ["性别"] = Db.Str(r["gender"]), ["身份证号"] = Db.Str(r["id_card"]),
                ["出生日期"] = b == null ? "" : b.Value.Year + "年" + b.Value.Month + "月" + b.Value.Day + "日",
                ["年龄"] = age == null ? "" : age.Value.ToString(CultureInfo.InvariantCulture),
                ["村民小组"] = Db.Str(r["village_group"]), ["户号"] = Db.Str(r["household_no"]),
                ["电话"] = Db.Str(r["phone"]), ["住址"] = Db.Str(r["address"]),
            };
        }

        // 版式：模板自己的 → 系统参数里的打印设置 → 编辑器里写明的本村默认
        static int 版式(Ctx c, JObject t, string col, string key, int def, int min)
        {
            int v = I(t, col, -1), s;
            if (v >= min) return v;
            return int.TryParse(SystemActs.Setting(c.SiteId, key), out s) && s >= min ? s : def;
        }

        static object PrintData(Ctx c)
        {
            JObject t = Own(c, c.Int("id"));
            string src = c.Arg("source") == "" ? "blank" : c.Arg("source");
            if (src != "blank" && Array.IndexOf(名册, src) < 0) throw new Fail("不认识的名册：" + src);
            JObject values = 村级取值(c);
            if (Db.Str(t["sign_org"]) != "") values["落款"] = t["sign_org"];
            values["落款补充"] = Db.Str(t["sign_extra"]);
            string who = "";
            if (src != "blank" && c.Int("source_id") > 0)
            {
                JObject r = Mobile.OfSite(c, src).FirstOrDefault(x => (int)x["id"] == c.Int("source_id"));
                if (r == null) throw new Fail("名册里没有找到这条记录（可能已被删除）");
                values.Merge(人员取值(r));
                who = "，" + Db.Str(r["name"]);
            }
            t["use_count"] = I(t, "use_count") + 1;
            Db.Save("templates");
            c.Log("打印模板", "套打", "「" + Db.Str(t["name"]) + "」" + who);

            JObject tpl = Out(t);
            if (Db.Str(tpl["font_family"]) == "") tpl["font_family"] = SystemActs.Setting(c.SiteId, "print_font_family");
            int 字号 = 版式(c, t, "body_font_size", "print_font_size", 20, 1);
            int 行高 = 版式(c, t, "body_line_height", "print_line_height", 40, 1);
            int 落款字号 = 版式(c, t, "sign_font_size", "print_sign_font_size", 字号, 1);
            int 间距 = 版式(c, t, "sign_gap_lines", "print_sign_gap_lines", 2, 0);
            JObject layout = new JObject
            {
                ["字号"] = 字号, ["行高"] = 行高, ["标题字号"] = 版式(c, t, "title_font_size", "print_title_font_size", 35, 1),
                ["落款字号"] = 落款字号, ["落款行高"] = 落款字号 * 2, ["附注字号"] = 版式(c, t, "note_font_size", "print_note_font_size", 字号, 1),
                ["落款间距"] = 间距, ["间距像素"] = 间距 * 行高,
            };
            JArray found = new JArray(占位式.Matches(Db.Str(t["content"])).Cast<Match>().Select(m => m.Groups[1].Value).Distinct());
            return new JObject { ["template"] = tpl, ["layout"] = layout, ["values"] = values, ["placeholders"] = found, ["source"] = src };
        }
    }
}
