// 村务管理系统服务端的替身（stand-in）：批量导入 api/import.php?module=… 与 villager.php 的导入动作
// （template、upload、import、import_cancel）。表格用 MiniExcel 读写；解析结果按 token 暂存在内存里，确认后才入库。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MiniExcelLibs;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public static class Import
    {
        public static readonly string[] Acts = { "template", "upload", "import", "import_cancel" };

        // 解析过、还没确认入库的一份表格
        sealed class Pending
        {
            public string Module = "";
            public int SiteId, Total;
            public List<KeyValuePair<int, JObject>> Rows = new List<KeyValuePair<int, JObject>>();  // 行号 → 通过校验的记录
            public List<JObject> Errors = new List<JObject>();
        }
        static readonly Dictionary<string, Pending> _暂存 = new Dictionary<string, Pending>();

        // 名册存在哪张表：两种保险同在 insurance 表（按 crop 分），社保卡名册就是户籍表
        public static string TableOf(string module)
        {
            if (module.StartsWith("insurance_")) return "insurance";
            return module == "bank" ? "villager" : module;
        }

        public static string CropOf(string module)
        {
            return module == "insurance_wheat" ? "小麦" : module == "insurance_corn" ? "玉米" : "";
        }

        public static IEnumerable<string> RosterTables()
        {
            return Db.Rows("modules").Select(m => TableOf(Db.Str(m["key"]))).Distinct();
        }

        // 本站这个名册的记录（保险按作物分开）
        public static IEnumerable<JObject> RowsOf(Ctx c, string module)
        {
            string crop = CropOf(module);
            return Mobile.OfSite(c, TableOf(module)).Where(r => crop == "" || Db.Str(r["crop"]) == crop);
        }

        public static JObject ModuleOf(string key)
        {
            JObject m = Db.Rows("modules").FirstOrDefault(x => Db.Str(x["key"]) == key);
            if (m == null) throw new Fail("没有这个名册：" + key);
            return m;
        }

        static List<JObject> FieldsOf(JObject m)
        {
            return (m["schema"]?["fields"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        }

        public static object Handle(Ctx c)
        {
            c.Need();
            string key = c.Script == "villager" ? "villager" : c.Arg("module");
            JObject m = ModuleOf(key);
            switch (c.Act)
            {
                case "template": return Template(m);
                case "upload": return Upload(c, key, m);
                case "import": return Run(c, key, m);
                case "import_cancel":
                    _暂存.Remove(c.Arg("token"));
                    return Reply.Ok(null, "已放弃本次导入");
            }
            throw new Fail("未知的操作：" + c.Act);
        }

        // 模板：第 1 行说明，第 2 行表头（各栏的标题）
        static object Template(JObject m)
        {
            List<JObject> fs = FieldsOf(m);
            Dictionary<string, object> note = new Dictionary<string, object>(), head = new Dictionary<string, object>();
            for (int i = 0; i < fs.Count; i++)
            {
                note[Col(i)] = i == 0 ? "说明：第 2 行是表头，请保持原样；从第 3 行起每行填一条。必填："
                    + string.Join("、", fs.Where(f => (int?)f["required"] == 1).Select(f => Db.Str(f["title"]))) + "。身份证号请按文字填写。" : "";
                head[Col(i)] = Db.Str(fs[i]["title"]);
            }
            using (MemoryStream ms = new MemoryStream())
            {
                MiniExcel.SaveAs(ms, new List<Dictionary<string, object>> { note, head }, printHeader: false, sheetName: Db.Str(m["label"]),
                    configuration: new MiniExcelLibs.OpenXml.OpenXmlConfiguration { FreezeRowCount = 2, AutoFilter = false });
                return Reply.File(ms.ToArray(), Db.Str(m["label"]) + "导入模板.xlsx");
            }
        }

        static string Col(int i) { return i < 26 ? ((char)('A' + i)).ToString() : Col(i / 26 - 1) + (char)('A' + i % 26); }

        static string Cell(object v)
        {
            if (v == null) return "";
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (v is double) return ((double)v).ToString("0.############", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
        }

        // 身份证号：18 位，前 17 位数字、末位数字或 X，第 7~14 位是真实日期
        public static bool IdCardOk(string id)
        {
            DateTime d;
            return Regex.IsMatch(id, "^[0-9]{17}[0-9X]$")
                && DateTime.TryParseExact(id.Substring(6, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        static object Upload(Ctx c, string key, JObject m)
        {
            Upload file = c.Files.Values.FirstOrDefault();
            if (file == null || file.Data.Length == 0) throw new Fail("请选择要导入的表格");
            List<JObject> fs = FieldsOf(m);
            string sheet;
            List<IDictionary<string, object>> rows;
            try
            {
                using (MemoryStream ms = new MemoryStream(file.Data))
                {
                    sheet = MiniExcel.GetSheetNames(ms).FirstOrDefault() ?? "";
                    ms.Position = 0;
                    rows = MiniExcel.Query(ms, useHeaderRow: false, sheetName: sheet).Cast<IDictionary<string, object>>().ToList();
                }
            }
            catch (Exception) { throw new Fail("读不了这个表格，请用模板另存为 .xlsx 再试"); }

            // 表头行：前 10 行里第一行能对上至少两栏标题的
            Dictionary<string, string> cols = null;
            int headerIdx = -1;
            for (int i = 0; i < rows.Count && i < 10 && cols == null; i++)
            {
                Dictionary<string, string> map = new Dictionary<string, string>();
                foreach (KeyValuePair<string, object> kv in rows[i])
                {
                    string t = Cell(kv.Value).Trim('*', ' ');
                    JObject f = fs.FirstOrDefault(x => Db.Str(x["title"]) == t || Db.Str(x["field"]) == t);
                    if (f != null && !map.ContainsValue(Db.Str(f["field"]))) map[kv.Key] = Db.Str(f["field"]);
                }
                if (map.Count >= Math.Min(2, fs.Count)) { cols = map; headerIdx = i; }
            }
            if (cols == null) throw new Fail("没找到表头行：请用「下载导入模板」得到的表格，表头保持原样");
            foreach (JObject f in fs.Where(f => (int?)f["required"] == 1))
                if (!cols.ContainsValue(Db.Str(f["field"]))) throw new Fail("表格里缺少必填的一栏「" + Db.Str(f["title"]) + "」");

            Pending p = new Pending { Module = key, SiteId = c.SiteId };
            JArray preview = new JArray();
            HashSet<string> have = new HashSet<string>(RowsOf(c, key).Select(r => Db.Str(r["id_card"])).Where(s => s != ""));
            for (int i = headerIdx + 1; i < rows.Count; i++)
            {
                JObject rec = new JObject();
                foreach (KeyValuePair<string, string> kv in cols)
                    rec[kv.Value] = rows[i].ContainsKey(kv.Key) ? Cell(rows[i][kv.Key]) : "";
                if (rec.Properties().All(x => Db.Str(x.Value) == "")) continue;
                if (rec["id_card"] != null) rec["id_card"] = Db.Str(rec["id_card"]).ToUpperInvariant();
                p.Total++;
                List<string> bad = new List<string>();
                foreach (JObject f in fs.Where(f => (int?)f["required"] == 1))
                    if (Db.Str(rec[Db.Str(f["field"])]) == "") bad.Add("「" + Db.Str(f["title"]) + "」没填");
                string id = Db.Str(rec["id_card"]);
                if (id != "" && !IdCardOk(id)) bad.Add("身份证号格式不对");
                string note = string.Join("；", bad);
                if (bad.Count > 0) p.Errors.Add(new JObject { ["row"] = i + 1, ["name"] = rec["name"] ?? "", ["msg"] = note });
                else
                {
                    p.Rows.Add(new KeyValuePair<int, JObject>(i + 1, rec));
                    note = have.Contains(id) ? "已在名册里（按所选方式跳过或覆盖）" : "";
                }
                if (preview.Count < 200)
                {
                    JObject pr = (JObject)rec.DeepClone();
                    pr["row"] = i + 1;
                    pr["note"] = note;
                    preview.Add(pr);
                }
            }
            string token = Guid.NewGuid().ToString("N");
            _暂存[token] = p;
            return new JObject
            {
                ["token"] = token, ["sheet"] = sheet, ["header_row"] = headerIdx + 1,
                ["total"] = p.Total, ["valid"] = p.Rows.Count, ["error"] = p.Errors.Count,
                ["preview_cols"] = new JArray(fs.Where(f => cols.ContainsValue(Db.Str(f["field"]))).Select(f => new JObject { ["field"] = f["field"], ["title"] = f["title"] })),
                ["preview"] = preview, ["errors"] = new JArray(p.Errors.Take(200)),
            };
        }

        // 入库：按身份证号对上已有记录；mode=skip 跳过、update 覆盖；校验没过的行记为失败
        static object Run(Ctx c, string key, JObject m)
        {
            Pending p;
            if (!_暂存.TryGetValue(c.Arg("token"), out p) || p.Module != key || p.SiteId != c.SiteId)
                throw new Fail("这份表格已导入、已放弃或已过期，请重新选择表格解析");
            _暂存.Remove(c.Arg("token"));
            bool update = c.Arg("mode") == "update";
            string table = TableOf(key), crop = CropOf(key);
            int add = 0, upd = 0, skip = 0;
            foreach (KeyValuePair<int, JObject> kv in p.Rows)
            {
                JObject rec = kv.Value;
                string id = Db.Str(rec["id_card"]);
                JObject old = id == "" ? null : RowsOf(c, key).FirstOrDefault(r => Db.Str(r["id_card"]) == id);
                if (old != null && !update) { skip++; continue; }
                if (old != null)
                {
                    foreach (JProperty f in rec.Properties()) old[f.Name] = f.Value;
                    old["updated_at"] = Db.Now();
                    upd++;
                    continue;
                }
                JObject row = new JObject { ["site_id"] = c.SiteId };
                if (crop != "") row["crop"] = crop;
                row.Merge(rec);
                row["created_at"] = Db.Now();
                row["updated_at"] = Db.Now();
                Db.Rows(table).Add(row);
                row["id"] = Db.Rows(table).Max(r => (int?)r["id"] ?? 0) + 1;
                add++;
            }
            Db.Save(table);
            string label = Db.Str(m["label"]);
            c.Log(label, "导入", "批量导入" + label + "：新增 " + add + "，更新 " + upd + "，跳过 " + skip + "，失败 " + p.Errors.Count);
            return new JObject
            {
                ["add"] = add, ["update"] = upd, ["skip"] = skip, ["failed"] = p.Errors.Count, ["detail"] = new JArray(p.Errors),
            };
        }
    }
}
