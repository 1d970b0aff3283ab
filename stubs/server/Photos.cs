// 村务管理系统服务端的替身（stand-in）：照片 api/photo.php 与 mobile.php 的 photo_*、mobile.php?id=N 的原图。
// 图片存成数据目录 photos/ 下的文件，photos 表记一行（名册、记录、身份证号、备注、拍摄人）。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public static class Photos
    {
        static readonly string[] 名册表 = { "villager", "party", "retired", "disabled", "welfare", "land", "insurance" };
        static readonly string[] 图片类型 = { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" };

        public static object Mobile(Ctx c)
        {
            c.Need();
            switch (c.Act)
            {
                case "": return Raw(c, 0);
                case "photo_upload": return Upload(c);
                case "photo_list": return OfRecord(c);
                case "photo_delete": return Delete(c);
            }
            throw new Fail("未知的操作：" + c.Act);
        }

        public static object Handle(Ctx c)
        {
            c.Need();
            switch (c.Act)
            {
                case "counts": return Counts(c);
                case "list": return List(c);
                case "household": return Household(c);
                case "raw": return Raw(c, c.Int("w"));
                case "delete": return Delete(c);
            }
            throw new Fail("未知的操作：" + c.Act);
        }

        // insurance_wheat / insurance_corn 的记录都在 insurance 表
        static string TableOf(string module) { return module.StartsWith("insurance") ? "insurance" : module; }

        static string Label(string module)
        {
            JObject m = Db.Rows("modules").FirstOrDefault(x => Db.Str(x["key"]) == module);
            return m == null ? module : Db.Str(m["label"]);
        }

        static string FileOf(JObject p) { return Path.Combine(Db.Dir, "photos", Db.Str(p["file"])); }

        // Mobile 在这里是本类的方法名，所以借个短名
        static IEnumerable<JObject> 本村(Ctx c, string table) { return TalviraStub.Mobile.OfSite(c, table); }

        // 当前村的一张照片；不在本村的当作没有
        static JObject Find(Ctx c, int id)
        {
            JObject p = 本村(c, "photos").FirstOrDefault(r => (int)r["id"] == id);
            if (p == null) throw new Fail("照片不存在或已删除");
            return p;
        }

        // 照片行：人名、身份证号、户号按记录现在的样子取（记录删了就用上传时记下的）
        static JObject View(JObject p)
        {
            string module = Db.Str(p["module"]);
            int site = (int)p["site_id"], rid = (int?)p["record_id"] ?? 0;
            JObject rec = Db.Rows(TableOf(module)).FirstOrDefault(r => (int?)r["id"] == rid && (int?)r["site_id"] == site);
            string card = rec == null ? Db.Str(p["id_card"]) : Db.Str(rec["id_card"]);
            JObject v = card == "" ? null : Db.Rows("villager").FirstOrDefault(r => (int?)r["site_id"] == site && Db.Str(r["id_card"]) == card);
            string hh = v != null ? Db.Str(v["household_no"]) : rec != null && rec["household_no"] != null ? Db.Str(rec["household_no"]) : Db.Str(p["household_no"]);
            return new JObject
            {
                ["id"] = p["id"], ["module"] = module, ["origin_label"] = Label(module), ["record_id"] = rid,
                ["person"] = rec == null ? p["person"] : rec["name"], ["id_card"] = card, ["household_no"] = hh,
                ["note"] = p["note"], ["admin_name"] = p["admin_name"], ["created_at"] = p["created_at"],
            };
        }

        static List<JObject> Views(Ctx c) { return 本村(c, "photos").Select(View).OrderByDescending(v => (int)v["id"]).ToList(); }

        static object Upload(Ctx c)
        {
            string module = c.Arg("module");
            int rid = c.Int("record_id");
            if (Array.IndexOf(名册表, TableOf(module)) < 0) throw new Fail("不认识的名册：" + module);
            JObject rec = 本村(c, TableOf(module)).FirstOrDefault(r => (int?)r["id"] == rid);
            if (rec == null) throw new Fail("这条记录不存在或不属于当前村");
            Upload f;
            if (!c.Files.TryGetValue("file", out f) || f.Data.Length == 0) throw new Fail("没有收到照片文件");
            string ext = Path.GetExtension(f.FileName).ToLowerInvariant();
            if (Array.IndexOf(图片类型, ext) < 0) throw new Fail("只能上传 jpg、png、webp、bmp、gif 图片");
            if (f.Data.Length > 8 * 1024 * 1024) throw new Fail("照片超过 8MB，请先压缩再上传");

            JObject v = Db.Rows("villager").FirstOrDefault(r => (int?)r["site_id"] == c.SiteId && Db.Str(r["id_card"]) != "" && Db.Str(r["id_card"]) == Db.Str(rec["id_card"]));
            JObject p = new JObject
            {
                ["site_id"] = c.SiteId, ["module"] = module, ["record_id"] = rid, ["id_card"] = Db.Str(rec["id_card"]),
                ["person"] = Db.Str(rec["name"]), ["household_no"] = Db.Str((v ?? rec)["household_no"]), ["note"] = c.Arg("note").Trim(),
                ["file"] = "", ["admin_id"] = c.User["id"], ["admin_name"] = c.User["realname"] ?? c.User["username"], ["created_at"] = Db.Now(),
            };
            Db.Insert("photos", p);
            p["file"] = p["id"] + ext;
            Directory.CreateDirectory(Path.Combine(Db.Dir, "photos"));
            File.WriteAllBytes(FileOf(p), f.Data);
            Db.Save("photos");
            c.Log("照片", "上传照片", "「" + Db.Str(rec["name"]) + "」（" + Label(module) + "）上传一张照片");
            return new JObject { ["id"] = p["id"] };
        }

        // 这个人的全部照片：同一身份证号在各名册下的照片，加上挂在这条记录上的
        static object OfRecord(Ctx c)
        {
            string module = c.Arg("module");
            int rid = c.Int("record_id");
            JObject rec = Array.IndexOf(名册表, TableOf(module)) < 0 ? null
                : 本村(c, TableOf(module)).FirstOrDefault(r => (int?)r["id"] == rid);
            string card = rec == null ? "" : Db.Str(rec["id_card"]);
            List<JObject> rows = Views(c).Where(v => Db.Str(v["module"]) == module && (int)v["record_id"] == rid
                || card != "" && Db.Str(v["id_card"]) == card).ToList();
            return Reply.Rows(rows, rows.Count);
        }

        static object Counts(Ctx c)
        {
            JObject m = new JObject();
            foreach (string t in 名册表) m[t] = 0;
            foreach (JObject p in 本村(c, "photos")) { string k = Db.Str(p["module"]); m[k] = ((int?)m[k] ?? 0) + 1; }
            return new JObject { ["total"] = 本村(c, "photos").Count(), ["modules"] = m };
        }

        static object List(Ctx c)
        {
            string kw = c.Filter("keyword"), hh = c.Filter("household_no"), module = c.Filter("module");
            List<JObject> rows = Views(c).Where(v =>
                (module == "" || Db.Str(v["module"]) == module) && (hh == "" || Db.Str(v["household_no"]) == hh)
                && (kw == "" || new[] { "person", "id_card", "household_no", "note", "admin_name" }.Any(k => Db.Str(v[k]).Contains(kw)))).ToList();
            int page = Math.Max(1, c.Int("page", 1)), limit = Math.Max(1, c.Int("limit", 24));
            return Reply.Page(rows, page, limit);
        }

        // 整户相册：这一户的每个人和他（在各名册下）的照片
        static object Household(Ctx c)
        {
            string hh = c.Arg("household_no").Trim();
            if (hh == "") throw new Fail("请指定户号");
            List<JObject> views = Views(c);
            JArray people = new JArray();
            List<string> cards = new List<string>();
            foreach (JObject m in 本村(c, "villager").Where(r => Db.Str(r["household_no"]) == hh))
            {
                string card = Db.Str(m["id_card"]);
                cards.Add(card);
                people.Add(new JObject { ["id"] = m["id"], ["name"] = m["name"], ["id_card"] = card,
                    ["photos"] = new JArray(views.Where(v => card != "" && Db.Str(v["id_card"]) == card)) });
            }
            // 记录已删、只在照片上留着户号的人
            foreach (IGrouping<string, JObject> g in views.Where(v => Db.Str(v["household_no"]) == hh && !cards.Contains(Db.Str(v["id_card"]))).GroupBy(v => Db.Str(v["id_card"])))
                people.Add(new JObject { ["id"] = 0, ["name"] = g.First()["person"], ["id_card"] = g.Key, ["photos"] = new JArray(g) });
            return new JObject { ["household_no"] = hh, ["people"] = people };
        }

        // 原图；w>0 时缩成不超过 w×w 的 JPEG 缩略图
        static object Raw(Ctx c, int w)
        {
            JObject p = Find(c, c.Int("id"));
            string path = FileOf(p);
            if (!File.Exists(path)) throw new Fail("照片文件已被清理");
            byte[] b = File.ReadAllBytes(path);
            string ext = Path.GetExtension(path).TrimStart('.');
            string type = "image/" + (ext == "jpg" ? "jpeg" : ext);
            if (w <= 0) return Reply.File(b, "", type);
            try
            {
                using (MemoryStream ms = new MemoryStream(b))
                using (Image img = Image.FromStream(ms))
                {
                    if (img.Width <= w && img.Height <= w) return Reply.File(b, "", type);
                    double k = Math.Min((double)w / img.Width, (double)w / img.Height);
                    using (Bitmap bmp = new Bitmap(Math.Max(1, (int)(img.Width * k)), Math.Max(1, (int)(img.Height * k))))
                    using (MemoryStream o = new MemoryStream())
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
                        }
                        bmp.Save(o, ImageFormat.Jpeg);
                        return Reply.File(o.ToArray(), "", "image/jpeg");
                    }
                }
            }
            catch (ArgumentException) { return Reply.File(b, "", type); }  // 读不了的格式（如 webp）给原图
        }

        static object Delete(Ctx c)
        {
            JObject p = Find(c, c.Int("id"));
            JObject v = View(p);
            if (File.Exists(FileOf(p))) File.Delete(FileOf(p));
            Db.Delete("photos", r => r == p);
            c.Log("照片", "删除照片", "删除「" + Db.Str(v["person"]) + "」（" + Db.Str(v["origin_label"]) + "）的一张照片");
            return null;
        }
    }
}
