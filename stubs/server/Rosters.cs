// 村务管理系统服务端的替身（stand-in）：名册 api/villager.php、party、retired、disabled、welfare、land、insurance。
// 表名就是名册的键；字段以 seed/modules.json 里的字段定义为准，算出来的列（年龄、户主、身份标记等）在答复时现算。
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using MiniExcelLibs;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public static class Rosters
    {
        static readonly string[] 搜索列 = { "name", "id_card", "phone", "address", "household_no", "household_head", "plot_code", "contractor_code", "bank_card" };

        public static object Handle(Ctx c)
        {
            c.Need();
            string t = c.Script;
            if (t == "villager")
                switch (c.Act)
                {
                    case "household_list": return HouseholdList(c);
                    case "household_members": return HouseholdMembers(c);
                    case "household_delete": return HouseholdDelete(c);
                    case "export": return HouseholdExport(c);
                    case "bank_list": return BankList(c);
                    case "bank_stats": return BankStats(c);
                    case "bank_save": return BankSave(c);
                    case "bank_clear": return BankClear(c, new List<int> { c.Int("id") });
                    case "bank_batch_clear": return BankClear(c, c.Ids());
                    case "bank_export": return BankExport(c);
                }
            switch (c.Act)
            {
                case "list": return List(c);
                case "get": return Get(c);
                case "save": return Save(c);
                case "delete": return Delete(c, new List<int> { c.Int("id") });
                case "batch_delete": return Delete(c, c.Ids());
            }
            if (t == "land" || t == "insurance")
                switch (c.Act)
                {
                    case "summary": return Summary(c);
                    case "group_list": return GroupList(c);
                    case "export": return FarmExport(c);
                    case "years":
                        if (t != "insurance") break;
                        return new JObject { ["years"] = new JArray(Mobile.OfSite(c, t).Where(r => Db.Str(r["crop"]) == c.Arg("crop"))
                            .Select(r => (int?)r["year"] ?? 0).Where(y => y > 0).Concat(new[] { DateTime.Now.Year }).Distinct().OrderByDescending(y => y)) };
                }
            throw new Fail("未知的操作：" + c.Act);
        }

        // ---------------------------------------------------------------- 字段定义

        // 保险按农作物分两册，共用 insurance 表
        static string ModuleKey(Ctx c)
        {
            if (c.Script == "insurance") return c.Arg("crop") == "玉米" ? "insurance_corn" : "insurance_wheat";
            return c.Script;
        }

        static JObject Module(string key) { return Db.Rows("modules").First(m => Db.Str(m["key"]) == key); }
        static JObject Schema(string key) { return (JObject)Module(key)["schema"]; }
        static IEnumerable<JObject> Items(JObject schema, string part) { return (schema[part] as JArray ?? new JArray()).OfType<JObject>(); }

        // ---------------------------------------------------------------- 算出来的列

        // 同一分站里按身份证号查各名册，按户号查户主
        sealed class 查
        {
            public readonly Dictionary<string, JObject> 村民 = new Dictionary<string, JObject>();
            public readonly Dictionary<string, Dictionary<string, JObject>> 名册 = new Dictionary<string, Dictionary<string, JObject>>();
            public readonly Dictionary<string, string> 户主 = new Dictionary<string, string>();

            public 查(Ctx c)
            {
                foreach (string t in new[] { "party", "retired", "disabled", "welfare" })
                {
                    名册[t] = new Dictionary<string, JObject>();
                    foreach (JObject r in Mobile.OfSite(c, t)) { string k = Db.Str(r["id_card"]); if (k != "" && !名册[t].ContainsKey(k)) 名册[t][k] = r; }
                }
                foreach (JObject v in Mobile.OfSite(c, "villager"))
                {
                    string k = Db.Str(v["id_card"]), h = Db.Str(v["household_no"]);
                    if (k != "" && !村民.ContainsKey(k)) 村民[k] = v;
                    if (h != "" && Db.Str(v["relation"]) == "户主" && !户主.ContainsKey(h)) 户主[h] = Db.Str(v["name"]);
                }
            }

            public JObject In(string table, JObject r)
            {
                JObject x;
                return 名册[table].TryGetValue(Db.Str(r["id_card"]), out x) ? x : null;
            }
        }

        static JObject Out(string t, JObject r, 查 q)
        {
            JObject o = (JObject)r.DeepClone();
            int? age = Mobile.AgeOf(r);
            o["age"] = age;
            o["age_text"] = age == null ? "" : age + "岁";
            DateTime? birth = Mobile.BirthOf(r);
            if (Db.Str(r["birth_date"]) == "" && birth != null && t != "land" && t != "insurance") o["birth_date"] = birth.Value.ToString("yyyy-MM-dd");
            if (t == "villager")
            {
                string h = Db.Str(r["household_no"]), head;
                o["household_head"] = h != "" && q.户主.TryGetValue(h, out head) ? head : "";
                o["is_party"] = q.In("party", r) != null ? 1 : 0;
                o["is_welfare"] = q.In("welfare", r) != null ? 1 : 0;
                o["is_disabled"] = q.In("disabled", r) != null ? 1 : 0;
                JObject rt = q.In("retired", r);
                o["retired_type"] = rt == null ? "" : Db.Str(rt["retired_type"]);
            }
            else if (t == "party")
            {
                DateTime j;
                o["party_age_text"] = DateTime.TryParse(Db.Str(r["join_date"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out j) ? 整年(j) + "年" : "";
                JObject v;
                o["person_status"] = q.村民.TryGetValue(Db.Str(r["id_card"]), out v) ? Db.Str(v["status"]) : "";
            }
            else if (t == "land" || t == "insurance")
            {
                JObject v;
                o["villager_id"] = q.村民.TryGetValue(Db.Str(r["id_card"]), out v) ? (int)v["id"] : 0;
            }
            else
            {
                // 保障身份：这个人在别的名册里的身份
                List<string> parts = new List<string>();
                JObject x;
                if (t != "party" && q.In("party", r) != null) parts.Add("党员");
                if (t != "welfare" && (x = q.In("welfare", r)) != null) parts.Add(Db.Str(x["category_main"]) == "" ? "兜底保障" : Db.Str(x["category_main"]));
                if (t != "disabled" && (x = q.In("disabled", r)) != null) parts.Add("残疾" + Db.Str(x["disability_level"]));
                if (t != "retired" && q.In("retired", r) != null) parts.Add("退役军人");
                o["identity_text"] = string.Join(" · ", parts);
            }
            return o;
        }

        static int 整年(DateTime from)
        {
            DateTime now = DateTime.Today;
            int n = now.Year - from.Year;
            if (now < from.AddYears(n)) n--;
            return Math.Max(0, n);
        }

        // ---------------------------------------------------------------- 列表与筛选

        // 关键字、schema 里的每个筛选项（下拉值、年龄段），保险再按农作物与年度
        static List<JObject> Filtered(Ctx c, string t, JObject schema)
        {
            查 q = new 查(c);
            IEnumerable<JObject> rows = Mobile.OfSite(c, t).OrderBy(r => (int)r["id"]).Select(r => Out(t, r, q));
            if (t == "insurance")
            {
                string crop = c.Filter("crop");
                if (crop != "") rows = rows.Where(r => Db.Str(r["crop"]) == crop);
                if (c.Int("year") > 0) rows = rows.Where(r => ((int?)r["year"] ?? 0) == c.Int("year"));
            }
            rows = 关键字(c, rows);
            foreach (JObject f in Items(schema, "filters"))
            {
                if (Db.Str(f["type"]) == "age") rows = 年龄(c, rows, Db.Str(f["param_from"]), Db.Str(f["param_to"]));
                else
                {
                    string key = Db.Str(f["key"]), v = c.Filter(Db.Str(f["param"]) == "" ? key : Db.Str(f["param"]));
                    if (v != "") rows = rows.Where(r => Db.Str(r[key]) == v);
                }
            }
            return rows.ToList();
        }

        static IEnumerable<JObject> 关键字(Ctx c, IEnumerable<JObject> rows)
        {
            string kw = c.Arg("keyword").Trim();
            if (kw == "") return rows;
            return rows.Where(r => 搜索列.Any(k => Db.Str(r[k]).IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        static IEnumerable<JObject> 年龄(Ctx c, IEnumerable<JObject> rows, string from, string to)
        {
            int a, b;
            bool hasA = int.TryParse(c.Arg(from).Trim(), out a), hasB = int.TryParse(c.Arg(to).Trim(), out b);
            if (!hasA && !hasB) return rows;
            return rows.Where(r => r["age"].Type == JTokenType.Integer && (!hasA || (int)r["age"] >= a) && (!hasB || (int)r["age"] <= b));
        }

        static Reply Page(Ctx c, List<JObject> rows)
        {
            int page = Math.Max(1, c.Int("page", 1)), limit = c.Int("limit", 20);
            if (limit <= 0) limit = 20;
            return Reply.Page(rows, page, limit);
        }

        static object List(Ctx c)
        {
            return Page(c, Filtered(c, c.Script, Schema(ModuleKey(c))));
        }

        // ---------------------------------------------------------------- 单条

        static JObject Find(Ctx c, string t, int id)
        {
            JObject r = Db.Find(t, id);
            if (r == null || (int?)r["site_id"] != c.SiteId) throw new Fail("这条记录不存在或已被删除");
            return r;
        }

        static object Get(Ctx c)
        {
            return Out(c.Script, Find(c, c.Script, c.Int("id")), new 查(c));
        }

        // 只存字段定义里有的字段；必填项没填就退回
        static object Save(Ctx c)
        {
            string t = c.Script, key = ModuleKey(c);
            int id = c.Int("id");
            JObject row = id > 0 ? Find(c, t, id) : new JObject();
            List<JObject> fields = Items(Schema(key), "fields").ToList();
            foreach (JObject f in fields)
            {
                string name = Db.Str(f["field"]), v = c.Arg(name).Trim(), title = Db.Str(f["title"]);
                if ((int?)f["required"] == 1 && v == "" && (id == 0 || c.Has(name))) throw new Fail("请填写「" + title + "」");
                string type = Db.Str(f["type"]);
                double d;
                if ((type == "number" || type == "money") && v != "" && !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    throw new Fail("「" + title + "」要填数字");
            }
            foreach (JObject f in fields)
            {
                string name = Db.Str(f["field"]);
                if (c.Has(name) || id == 0) row[name] = c.Arg(name).Trim();
            }
            if (t == "insurance" && id == 0)
            {
                string crop = c.Arg("crop");
                if (crop != "小麦" && crop != "玉米") throw new Fail("请指明农作物（小麦或玉米）");
                row["crop"] = crop;
                row["year"] = c.Int("year") > 0 ? c.Int("year") : DateTime.Now.Year;
            }
            if (t == "land" || t == "insurance")
            {
                JObject v = Mobile.OfSite(c, "villager").FirstOrDefault(x => Db.Str(x["id_card"]) == Db.Str(row["id_card"]));
                row["villager_id"] = v == null ? 0 : (int)v["id"];
            }
            row["updated_at"] = Db.Now();
            string label = Db.Str(Module(key)["label"]);
            if (id > 0) Db.Save(t);
            else
            {
                row["site_id"] = c.SiteId;
                row["created_at"] = Db.Now();
                Db.Insert(t, row);
            }
            c.Log(label, id > 0 ? "修改" : "新增", (id > 0 ? "修改了「" : "新增了「") + Db.Str(row["name"]) + "」");
            return Reply.Ok(new JObject { ["id"] = row["id"] }, "保存成功");
        }

        static object Delete(Ctx c, List<int> ids)
        {
            string t = c.Script;
            List<JObject> rows = ids.Select(id => Db.Find(t, id)).Where(r => r != null && (int?)r["site_id"] == c.SiteId).ToList();
            if (rows.Count == 0) throw new Fail(ids.Count > 1 ? "请先选中要删除的记录" : "这条记录不存在或已被删除");
            Db.Delete(t, r => rows.Contains(r));
            // 删除时客户端不带 crop：保险按记录自己的农作物记到哪一册
            string key = t == "insurance" && Db.Str(rows[0]["crop"]) == "玉米" ? "insurance_corn" : ModuleKey(c);
            c.Log(Db.Str(Module(key)["label"]), ids.Count > 1 ? "批量删除" : "删除",
                "删除了 " + string.Join("、", rows.Select(r => "「" + Db.Str(r["name"]) + "」")));
            return Reply.Ok(null, "已删除 " + rows.Count + " 条");
        }

        // ---------------------------------------------------------------- 土地与保险：统计、汇总、导出

        // 汇总视图：保险一人一行（身份证号），土地一户一行（承包方编码，没有时按身份证号）
        static string 组键(string t, JObject r)
        {
            string k = t == "land" ? Db.Str(r["contractor_code"]) : "";
            if (k == "") k = Db.Str(r["id_card"]);
            return k == "" ? Db.Str(r["name"]) : k;
        }

        static double 和(IEnumerable<JObject> rows, string field)
        {
            return Math.Round(rows.Sum(r => Db.Num(Db.Str(r[field]))), 2);
        }

        // 统计项：有 field 的求和；people / households 数人数户数；其余数记录条数
        static object Summary(Ctx c)
        {
            JObject schema = Schema(ModuleKey(c));
            List<JObject> rows = Filtered(c, c.Script, schema);
            JObject d = new JObject();
            foreach (JObject s in Items(schema, "summary").Concat(Items(schema, "detail_summary")))
            {
                string key = Db.Str(s["key"]), field = Db.Str(s["field"]);
                if (field != "") d[key] = 和(rows, field);
                else if (key == "people" || key == "households") d[key] = rows.Select(r => 组键(c.Script, r)).Distinct().Count();
                else d[key] = rows.Count;
            }
            return d;
        }

        static object GroupList(Ctx c)
        {
            string t = c.Script;
            List<JObject> groups = Filtered(c, t, Schema(ModuleKey(c))).GroupBy(r => 组键(t, r)).Select(g =>
            {
                JObject o = new JObject();
                foreach (string k in new[] { "name", "id_card", "phone", "bank_name", "bank_card", "contractor_code", "village_group" })
                    o[k] = g.Select(r => Db.Str(r[k])).FirstOrDefault(v => v != "") ?? "";
                o["plots"] = g.Count();
                string[] sums = t == "land" ? new[] { "contract_mu", "confirmed_mu", "measured_mu" } : new[] { "insured_mu", "premium_total", "premium_farmer" };
                foreach (string k in sums) o[k] = 和(g, k);
                return o;
            }).ToList();
            return Page(c, groups);
        }

        static object FarmExport(Ctx c)
        {
            JObject schema = Schema(ModuleKey(c));
            List<JObject> fields = Items(schema, "fields").ToList();
            List<string> heads = fields.Select(f => Db.Str(f["title"])).ToList(), keys = fields.Select(f => Db.Str(f["field"])).ToList();
            if (c.Script == "insurance") { heads.Add("投保年度"); keys.Add("year"); }
            return 表格(Db.Str(Module(ModuleKey(c))["label"]), heads, keys, Filtered(c, c.Script, schema));
        }

        // .xlsx 文件（MiniExcel），每格按文字写
        static Reply 表格(string name, List<string> heads, List<string> keys, List<JObject> rows)
        {
            DataTable dt = new DataTable("Sheet1");
            foreach (string h in heads) dt.Columns.Add(h, typeof(string));
            foreach (JObject r in rows) dt.Rows.Add(keys.Select(k => (object)Db.Str(r[k])).ToArray());
            using (MemoryStream ms = new MemoryStream())
            {
                ms.SaveAs(dt, true, name, ExcelType.XLSX);
                return Reply.File(ms.ToArray(), name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx");
            }
        }

        // ---------------------------------------------------------------- 家庭户

        static List<JObject> 村民(Ctx c)
        {
            查 q = new 查(c);
            return Mobile.OfSite(c, "villager").OrderBy(r => (int)r["id"]).Select(r => Out("villager", r, q)).ToList();
        }

        // 户里有人命中（关键字、小组、状态）这一户就算命中；户主排在成员最前
        static List<IGrouping<string, JObject>> 命中的户(Ctx c)
        {
            List<JObject> all = 村民(c);
            IEnumerable<JObject> hit = 关键字(c, all);
            string g = c.Filter("village_group"), s = c.Filter("status");
            if (g != "") hit = hit.Where(r => Db.Str(r["village_group"]) == g);
            if (s != "") hit = hit.Where(r => Db.Str(r["status"]) == s);
            HashSet<string> nos = new HashSet<string>(hit.Select(r => Db.Str(r["household_no"])).Where(h => h != ""));
            return all.Where(r => nos.Contains(Db.Str(r["household_no"])))
                .OrderBy(r => Db.Str(r["relation"]) == "户主" ? 0 : 1)
                .GroupBy(r => Db.Str(r["household_no"])).OrderBy(x => x.Key, StringComparer.Ordinal).ToList();
        }

        static string 首个(IEnumerable<JObject> rows, string k) { return rows.Select(r => Db.Str(r[k])).FirstOrDefault(v => v != "") ?? ""; }

        static object HouseholdList(Ctx c)
        {
            return Page(c, 命中的户(c).Select(h => new JObject
            {
                ["household_no"] = h.Key, ["household_head"] = Db.Str(h.First()["household_head"]),
                ["village_group"] = 首个(h, "village_group"), ["member_count"] = h.Count(),
                ["male_count"] = h.Count(r => Db.Str(r["gender"]) == "男"), ["female_count"] = h.Count(r => Db.Str(r["gender"]) == "女"),
                ["phone"] = 首个(h, "phone"), ["address"] = 首个(h, "address"),
            }).ToList());
        }

        static object HouseholdMembers(Ctx c)
        {
            string no = c.Arg("household_no");
            List<JObject> rows = 村民(c).Where(r => no != "" && Db.Str(r["household_no"]) == no).OrderBy(r => Db.Str(r["relation"]) == "户主" ? 0 : 1).ToList();
            return Reply.Rows(rows, rows.Count);
        }

        static object HouseholdDelete(Ctx c)
        {
            string no = c.Arg("household_no").Trim();
            if (no == "") throw new Fail("没有指明户号");
            int n = Db.Delete("villager", r => (int?)r["site_id"] == c.SiteId && Db.Str(r["household_no"]) == no);
            if (n == 0) throw new Fail("户号 " + no + " 下没有成员");
            c.Log("户籍名册", "整户删除", "删除了户号 " + no + " 的 " + n + " 名成员");
            return Reply.Ok(null, "已删除 " + n + " 名成员");
        }

        static object HouseholdExport(Ctx c)
        {
            return 表格("户籍名册", new List<string> { "户号", "户主", "姓名", "性别", "与户主关系", "公民身份号码", "出生日期", "村民小组", "联系电话", "人员状态", "家庭住址" },
                new List<string> { "household_no", "household_head", "name", "gender", "relation", "id_card", "birth_date", "village_group", "phone", "status", "address" },
                命中的户(c).SelectMany(h => h).ToList());
        }

        // ---------------------------------------------------------------- 社保卡（村民库里的 bank_type / bank_card）

        static List<JObject> 卡筛选(Ctx c)
        {
            IEnumerable<JObject> rows = 关键字(c, 村民(c));
            foreach (string k in new[] { "bank_type", "gender", "village_group", "status" })
            {
                string v = c.Filter(k);
                if (v != "") rows = rows.Where(r => Db.Str(r[k]) == v);
            }
            string st = c.Filter("bank_state");
            if (st != "") rows = rows.Where(r => (Db.Str(r["bank_card"]) != "") == (st == "已登记"));
            return 年龄(c, rows, "age_from", "age_to").ToList();
        }

        static object BankList(Ctx c) { return Page(c, 卡筛选(c)); }

        static object BankStats(Ctx c)
        {
            string s = c.Filter("status");
            List<JObject> rows = Mobile.OfSite(c, "villager").Where(r => s == "" || Db.Str(r["status"]) == s).ToList();
            int done = rows.Count(r => Db.Str(r["bank_card"]) != "");
            return new JObject
            {
                ["total"] = rows.Count, ["done"] = done, ["todo"] = rows.Count - done,
                ["rate"] = rows.Count == 0 ? 0 : Math.Round(done * 100.0 / rows.Count, 1),
            };
        }

        static object BankSave(Ctx c)
        {
            JObject r = Find(c, "villager", c.Int("id"));
            string type = c.Arg("bank_type").Trim(), card = c.Arg("bank_card").Trim();
            if (type == "" && card == "") throw new Fail("请至少填写社保卡号，或者选择发卡银行");
            if (card != "" && (card.Length < 8 || card.Length > 50 || !card.All(char.IsLetterOrDigit))) throw new Fail("社保卡号只能填数字、字母，长度 8～50 位");
            r["bank_type"] = type;
            r["bank_card"] = card;
            r["updated_at"] = Db.Now();
            Db.Save("villager");
            c.Log("社保卡名册", "登记", "登记了「" + Db.Str(r["name"]) + "」的社保卡");
            return Reply.Ok(null, "已登记");
        }

        static object BankClear(Ctx c, List<int> ids)
        {
            List<JObject> rows = ids.Select(id => Db.Find("villager", id)).Where(r => r != null && (int?)r["site_id"] == c.SiteId).ToList();
            if (rows.Count == 0) throw new Fail("请先选中要清空的村民");
            foreach (JObject r in rows) { r["bank_type"] = ""; r["bank_card"] = ""; r["updated_at"] = Db.Now(); }
            Db.Save("villager");
            c.Log("社保卡名册", "清空", "清空了 " + string.Join("、", rows.Select(r => "「" + Db.Str(r["name"]) + "」")) + " 的社保卡");
            return Reply.Ok(null, "已清空 " + rows.Count + " 人");
        }

        static object BankExport(Ctx c)
        {
            return 表格("社保卡名册", new List<string> { "姓名", "性别", "公民身份号码", "户主", "与户主关系", "村民小组", "发卡银行", "社保卡号", "人员状态", "联系电话", "家庭住址" },
                new List<string> { "name", "gender", "id_card", "household_head", "relation", "village_group", "bank_type", "bank_card", "status", "phone", "address" },
                卡筛选(c));
        }
    }
}
