// 村务管理系统服务端的替身（stand-in）：数据表存成数据目录里的 JSON 文件，重启后还在；首次启动从 seed/ 铺底。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public static class Db
    {
        public static readonly object Lock = new object();
        public static string Dir = "";
        static readonly Dictionary<string, List<JObject>> _表 = new Dictionary<string, List<JObject>>();

        public static void Open(string dir)
        {
            lock (Lock)
            {
                Dir = Path.GetFullPath(dir);
                Directory.CreateDirectory(Dir);
                _表.Clear();
                Assembly a = typeof(Db).Assembly;
                foreach (string res in a.GetManifestResourceNames())
                {
                    if (!res.StartsWith("seed/")) continue;
                    string target = Path.Combine(Dir, res.Substring(5));
                    if (File.Exists(target)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream s = a.GetManifestResourceStream(res))
                    using (FileStream f = File.Create(target)) s.CopyTo(f);
                }
            }
        }

        // 种子文件（seed/ 里的原样内容），如内置模板
        public static string Seed(string name)
        {
            using (Stream s = typeof(Db).Assembly.GetManifestResourceStream("seed/" + name))
            using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
        }

        public static List<JObject> Rows(string table)
        {
            List<JObject> t;
            if (_表.TryGetValue(table, out t)) return t;
            string f = Path.Combine(Dir, table + ".json");
            t = File.Exists(f) ? JArray.Parse(File.ReadAllText(f, Encoding.UTF8)).OfType<JObject>().ToList() : new List<JObject>();
            _表[table] = t;
            return t;
        }

        public static void Save(string table)
        {
            File.WriteAllText(Path.Combine(Dir, table + ".json"), new JArray(Rows(table)).ToString(Formatting.Indented), new UTF8Encoding(false));
        }

        // 整表换掉（恢复备份用）
        public static void Replace(string table, List<JObject> rows)
        {
            _表[table] = rows;
            Save(table);
        }

        public static IEnumerable<string> TableNames()
        {
            return Directory.GetFiles(Dir, "*.json").Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(n => n, StringComparer.Ordinal);
        }

        public static JObject Insert(string table, JObject row)
        {
            List<JObject> t = Rows(table);
            int id = 0;
            foreach (JObject r in t) id = Math.Max(id, (int?)r["id"] ?? 0);
            row["id"] = id + 1;
            t.Add(row);
            Save(table);
            return row;
        }

        public static JObject Find(string table, int id)
        {
            return Rows(table).FirstOrDefault(r => ((int?)r["id"] ?? 0) == id);
        }

        public static int Delete(string table, Func<JObject, bool> which)
        {
            int n = Rows(table).RemoveAll(r => which(r));
            if (n > 0) Save(table);
            return n;
        }

        public static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        public static string Str(JToken t) { return t == null || t.Type == JTokenType.Null ? "" : t.ToString(); }

        public static double Num(string s)
        {
            double d;
            return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        // 站点的一项设置（settings 表：site_id, key, value），没有时给默认值
        public static string Setting(int siteId, string key, string def = "")
        {
            JObject r = Rows("settings").FirstOrDefault(x => (int)x["site_id"] == siteId && Str(x["key"]) == key);
            return r == null ? def : Str(r["value"]);
        }
    }
}
