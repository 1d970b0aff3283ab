// 村务管理系统服务端的替身（stand-in）：综合统计 api/report.php —— summary（按本站名册现算的分组计数与合计）、export（.xlsx）。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiniExcelLibs;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public static class Report
    {
        public static object Handle(Ctx c)
        {
            c.Need();
            switch (c.Act)
            {
                case "summary": return Summary(c);
                case "export": return Export(c);
            }
            throw new Fail("未知的操作：" + c.Act);
        }

        static JObject Item(string key, string label, double value, string unit, int decimals = 0)
        {
            return new JObject { ["key"] = key, ["label"] = label, ["value"] = Math.Round(value, Math.Max(decimals, 0)), ["unit"] = unit, ["decimals"] = decimals };
        }

        static JObject Summary(Ctx c)
        {
            JArray groups = new JArray();
            List<JObject> vs = Mobile.OfSite(c, "villager").ToList();
            groups.Add(new JObject
            {
                ["title"] = "户籍人口",
                ["items"] = new JArray(
                    Item("total", "总人数", vs.Count, "人"),
                    Item("household", "户数", vs.Select(v => Db.Str(v["household_no"])).Where(h => h != "").Distinct().Count(), "户"),
                    Item("male", "男", vs.Count(v => Db.Str(v["gender"]) == "男"), "人"),
                    Item("female", "女", vs.Count(v => Db.Str(v["gender"]) == "女"), "人")),
            });
            string[] 段 = { "0-17岁", "18-35岁", "36-59岁", "60-79岁", "80岁以上" };
            int[] 下限 = { 0, 18, 36, 60, 80 };
            List<int> ages = vs.Select(v => Mobile.AgeOf(v)).Where(a => a != null).Select(a => a.Value).ToList();
            groups.Add(new JObject
            {
                ["title"] = "年龄结构",
                ["items"] = new JArray(段.Select((t, i) => Item("age" + i, t, ages.Count(a => a >= 下限[i] && (i == 段.Length - 1 || a < 下限[i + 1])), "人"))),
            });
            groups.Add(new JObject
            {
                ["title"] = "各村民小组人数",
                ["items"] = new JArray(vs.GroupBy(v => Db.Str(v["village_group"]) == "" ? "未分组" : Db.Str(v["village_group"]))
                    .OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => Item(g.Key, g.Key, g.Count(), "人"))),
            });
            // 其余名册：记录数，加上 schema 的 summary 里各栏的合计
            foreach (JObject m in Db.Rows("modules"))
            {
                string key = Db.Str(m["key"]);
                if (key == "villager" || Import.TableOf(key) == "villager") continue;
                List<JObject> rows = Import.RowsOf(c, key).ToList();
                string unit = Db.Str(m["schema"]?["count_unit"]);
                JArray items = new JArray(Item("count", "记录数", rows.Count, unit == "" ? "条" : unit));
                foreach (JObject s in (m["schema"]?["summary"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string f = Db.Str(s["field"]);
                    if (f == "") continue;
                    items.Add(Item(Db.Str(s["key"]) == "" ? f : Db.Str(s["key"]), Db.Str(s["label"]) == "" ? f : Db.Str(s["label"]),
                        rows.Sum(r => Db.Num(Db.Str(r[f]))), Db.Str(s["unit"]), (int?)s["decimals"] ?? 0));
                }
                groups.Add(new JObject { ["title"] = m["label"], ["items"] = items });
            }
            JObject site = Db.Find("sites", c.SiteId);
            return new JObject { ["site_name"] = site == null ? "" : site["name"], ["today"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), ["groups"] = groups };
        }

        static object Export(Ctx c)
        {
            JObject d = Summary(c);
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (JObject g in d["groups"].OfType<JObject>())
                foreach (JObject it in g["items"].OfType<JObject>())
                    rows.Add(new Dictionary<string, object>
                    {
                        ["统计类别"] = Db.Str(g["title"]), ["统计项目"] = Db.Str(it["label"]), ["数值"] = (double)it["value"],
                        ["单位"] = Db.Str(it["unit"]), ["备注"] = Db.Str(d["site_name"]) + "，截至 " + Db.Str(d["today"]),
                    });
            using (MemoryStream ms = new MemoryStream())
            {
                MiniExcel.SaveAs(ms, rows, sheetName: "综合统计");
                return Reply.File(ms.ToArray(), "综合统计.xlsx");
            }
        }
    }
}
