// 村务管理系统服务端的替身（stand-in）：分站管理 api/sites.php —— list、save、toggle、delete。
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TalviraStub
{
    public static class Sites
    {
        public static object Handle(Ctx c)
        {
            c.Need("系统管理员");
            switch (c.Act)
            {
                case "list": return List();
                case "save": return Save(c);
                case "toggle": return Toggle(c);
                case "delete": return Delete(c);
            }
            throw new Fail("未知的操作：" + c.Act);
        }

        static bool IsMain(JObject s) { return (int?)s["is_main"] == 1; }

        // 站点下有没有名册数据
        public static bool HasData(int siteId)
        {
            return Import.RosterTables().Any(t => Db.Rows(t).Any(r => (int?)r["site_id"] == siteId));
        }

        static object List()
        {
            JArray list = new JArray(Db.Rows("sites").OrderBy(s => (int?)s["sort_order"] ?? 0).ThenBy(s => (int)s["id"]).Select(s =>
            {
                JObject r = (JObject)s.DeepClone();
                r["expired"] = Auth.Expired(s) ? 1 : 0;
                r["has_data"] = HasData((int)s["id"]) ? 1 : 0;
                return r;
            }));
            return new JObject { ["list"] = list };
        }

        static JObject Get(Ctx c)
        {
            JObject s = Db.Find("sites", c.Int("id"));
            if (s == null) throw new Fail("没有这个分站");
            return s;
        }

        static object Save(Ctx c)
        {
            int id = c.Int("id");
            JObject s = id > 0 ? Get(c) : new JObject { ["is_main"] = 0, ["created_at"] = Db.Now() };
            string name = c.Arg("name").Trim(), code = c.Arg("code").Trim().ToLowerInvariant();
            if (name == "") throw new Fail("请填写村（站点）名称");
            if (IsMain(s))
            {
                if (code != "" && code != Db.Str(s["code"])) throw new Fail("主站的识别码不能改");
                if (c.Arg("status", "1") != "1") throw new Fail("主站不能停用");
                code = Db.Str(s["code"]);
            }
            else if (!Regex.IsMatch(code, "^[a-z][a-z0-9_]{1,29}$")) throw new Fail("识别码要小写字母开头，2~30 位小写字母、数字或下划线");
            if (Db.Rows("sites").Any(x => x != s && Db.Str(x["code"]) == code)) throw new Fail("识别码「" + code + "」已被别的站点用了");
            s["name"] = name;
            s["code"] = code;
            s["remark"] = c.Arg("remark").Trim();
            if (!IsMain(s))
            {
                s["domain"] = c.Arg("domain").Trim();
                s["sort_order"] = c.Int("sort_order");
                s["status"] = c.Arg("status", "1") == "1" ? 1 : 0;
                s["expire_at"] = c.Arg("expire_at").Trim();
            }
            if (id > 0) Db.Save("sites"); else Db.Insert("sites", s);
            c.Log("分站", id > 0 ? "编辑" : "新增", (id > 0 ? "编辑分站「" : "新增分站「") + name + "」（" + code + "）");
            return Reply.Ok(new JObject { ["id"] = s["id"] }, id > 0 ? "已保存" : "已新增分站「" + name + "」");
        }

        static object Toggle(Ctx c)
        {
            JObject s = Get(c);
            if (IsMain(s)) throw new Fail("主站不能停用");
            s["status"] = (int?)s["status"] == 1 ? 0 : 1;
            Db.Save("sites");
            string what = (int)s["status"] == 1 ? "启用" : "停用";
            c.Log("分站", what, what + "分站「" + Db.Str(s["name"]) + "」");
            return Reply.Ok(new JObject { ["status"] = s["status"] }, "已" + what);
        }

        static object Delete(Ctx c)
        {
            JObject s = Get(c);
            if (IsMain(s)) throw new Fail("主站不能删除");
            int id = (int)s["id"];
            if (HasData(id)) throw new Fail("「" + Db.Str(s["name"]) + "」下还有名册数据，不能删除");
            Db.Delete("sites", x => x == s);
            c.Log("分站", "删除", "删除分站「" + Db.Str(s["name"]) + "」");
            return Reply.Ok(null, "已删除");
        }
    }
}
