// 村务管理系统服务端的替身（stand-in）：默认参数 api/param.php —— list、save、delete。
// 候选值存在 params 表（id, site_id, type, value, sort_order），名册表单的下拉从这里取（Options.Of）。
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public static class Params
    {
        public static object Handle(Ctx c)
        {
            c.Need();
            switch (c.Act)
            {
                case "list": return List(c);
                case "save": return Save(c);
                case "delete": return Delete(c);
            }
            throw new Fail("未知的操作：" + c.Act);
        }

        // 哪些名册的哪一栏用这类参数：(表, 字段, 参数类别, 栏名)
        static List<string[]> Uses()
        {
            List<string[]> r = new List<string[]>();
            foreach (JObject m in Db.Rows("modules"))
            {
                string table = Import.TableOf(Db.Str(m["key"]));
                foreach (JObject f in (m["schema"]?["fields"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string type = Db.Str(f["param"]), field = Db.Str(f["field"]);
                    if (type != "" && !r.Any(u => u[0] == table && u[1] == field)) r.Add(new[] { table, field, type, Db.Str(f["title"]) });
                }
            }
            return r;
        }

        // 本站名册里用到这个值的记录
        static List<JObject> UsedBy(Ctx c, string type, string value)
        {
            List<JObject> r = new List<JObject>();
            foreach (string[] u in Uses().Where(u => u[2] == type))
                r.AddRange(Mobile.OfSite(c, u[0]).Where(x => Db.Str(x[u[1]]) == value));
            return r;
        }

        static IEnumerable<JObject> OfType(Ctx c, string type)
        {
            return Db.Rows("params").Where(p => (int?)p["site_id"] == c.SiteId && Db.Str(p["type"]) == type);
        }

        static object List(Ctx c)
        {
            List<string[]> uses = Uses();
            List<string> types = uses.Select(u => u[2]).Concat(Mobile.OfSite(c, "params").Select(p => Db.Str(p["type"]))).Distinct().ToList();
            JArray groups = new JArray();
            foreach (string type in types)
            {
                string[] first = uses.FirstOrDefault(u => u[2] == type);
                string label = first == null || first[3] == "" ? type : first[3];
                List<string> where = Db.Rows("modules").Where(m => (m["schema"]?["fields"] as JArray ?? new JArray()).Any(f => Db.Str(f["param"]) == type)).Select(m => Db.Str(m["label"])).ToList();
                JArray items = new JArray(OfType(c, type).OrderBy(p => (int?)p["sort_order"] ?? 0).ThenBy(p => (int)p["id"]).Select(p => new JObject
                {
                    ["id"] = p["id"], ["value"] = p["value"], ["sort"] = p["sort_order"] ?? 0,
                    ["used"] = UsedBy(c, type, Db.Str(p["value"])).Count, ["at"] = p["updated_at"] ?? "",
                }));
                groups.Add(new JObject
                {
                    ["type"] = type, ["label"] = label, ["items"] = items,
                    ["desc"] = "「" + label + "」一栏的下拉候选值。",
                    ["hint"] = where.Count == 0 ? "" : "用在：" + string.Join("、", where),
                });
            }
            JObject site = Db.Find("sites", c.SiteId);
            return new JObject { ["ready"] = 1, ["site"] = site == null ? "" : site["name"], ["groups"] = groups };
        }

        static object Save(Ctx c)
        {
            string type = c.Arg("type").Trim(), value = c.Arg("value").Trim();
            int id = c.Int("id");
            if (type == "") throw new Fail("缺少参数类别");
            if (value == "") throw new Fail("请填写名称");
            JObject p = id > 0 ? OfType(c, type).FirstOrDefault(x => (int)x["id"] == id) : null;
            if (id > 0 && p == null) throw new Fail("这条参数不存在或已被删除");
            if (OfType(c, type).Any(x => x != p && Db.Str(x["value"]) == value)) throw new Fail("「" + value + "」已经有了");
            if (p == null)
            {
                int sort = c.Has("sort_order") ? c.Int("sort_order") : OfType(c, type).Select(x => (int?)x["sort_order"] ?? 0).DefaultIfEmpty(0).Max() + 1;
                Db.Insert("params", new JObject { ["site_id"] = c.SiteId, ["type"] = type, ["value"] = value, ["sort_order"] = sort, ["updated_at"] = Db.Now() });
                c.Log("默认参数", "新增", "新增参数「" + value + "」（" + type + "）");
                return Reply.Ok(null, "已新增「" + value + "」");
            }
            // 改名：本站名册里用旧值的记录一起改
            string old = Db.Str(p["value"]);
            int n = 0;
            foreach (string[] u in Uses().Where(u => u[2] == type))
            {
                foreach (JObject r in Mobile.OfSite(c, u[0]).Where(x => Db.Str(x[u[1]]) == old)) { r[u[1]] = value; n++; }
                Db.Save(u[0]);
            }
            p["value"] = value;
            if (c.Has("sort_order")) p["sort_order"] = c.Int("sort_order");
            p["updated_at"] = Db.Now();
            Db.Save("params");
            c.Log("默认参数", "编辑", "参数「" + old + "」改名为「" + value + "」，同步 " + n + " 条名册记录");
            return Reply.Ok(null, "已改名" + (n > 0 ? "，同步了 " + n + " 条名册记录" : ""));
        }

        static object Delete(Ctx c)
        {
            string type = c.Arg("type").Trim();
            int id = c.Int("id");
            JObject p = OfType(c, type).FirstOrDefault(x => (int)x["id"] == id);
            if (p == null) throw new Fail("这条参数不存在或已被删除");
            int used = UsedBy(c, type, Db.Str(p["value"])).Count;
            if (used > 0) throw new Fail("「" + Db.Str(p["value"]) + "」已有 " + used + " 条名册记录在用，不能删除；可以改名");
            Db.Delete("params", x => x == p);
            c.Log("默认参数", "删除", "删除参数「" + Db.Str(p["value"]) + "」（" + type + "）");
            return Reply.Ok(null, "已删除");
        }
    }
}
