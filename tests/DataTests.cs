/*
 * Drives the client's site management, default parameter, bulk import and statistics pages against
 * the stub server. The tests mix API calls through Api.I, direct row edits through the stub's Db,
 * and Stub helpers that read private fields and call private methods of pages and forms by name.
 * Tests that need the UI open their own MainForm and close it at the end. Names, codes and ID
 * numbers get a per-run random or GUID part so they don't collide with rows other tests leave in
 * the shared stub. Rows that would block a later step, like a roster entry still using a site or
 * parameter, are deleted before that step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiniExcelLibs;
using Newtonsoft.Json.Linq;
using Talvira;
using Xunit;
using Db = TalviraStub.Db;

namespace Talvira.Tests
{
    // 分站管理、默认参数、批量导入、综合统计（jobs 30-33）
    [Collection("stub")]
    public sealed class DataTests
    {
        /// <summary>
        /// Id() pre-increments this before appending it to 14 fixed characters. While it stays four
        /// digits, each call gives a distinct 18-character number; _n = 1234 gives
        /// "410101198001011235".
        /// </summary>
        static int _n = new Random().Next(1000, 8000);
        /// <summary>
        /// This is the site of the logged-in session, defaulting to 0. Rows inserted straight into
        /// Db with it show up on the client's pages.
        /// </summary>
        static int Site() { return Json.GetInt(Api.I.Me(), "site_id", 0); }
        static string Id() { return "41010119800101" + ++_n; }
        /// <summary>
        /// This is the first six hex characters of a new GUID in "N" format, which has no hyphens.
        /// </summary>
        static string Uid() { return Guid.NewGuid().ToString("N").Substring(0, 6); }

        /// <summary>
        /// This inserts straight into the stub table, skipping the API's checks. crop is only
        /// written when given, which only insurance rows use.
        /// </summary>
        static JObject Person(string table, string name, string group, string crop = null)
        {
            JObject r = new JObject { ["site_id"] = Site(), ["name"] = name, ["id_card"] = Id(), ["gender"] = "男", ["village_group"] = group };
            if (crop != null) r["crop"] = crop;
            return Db.Insert(table, r);
        }

        /// <summary>
        /// The exception is returned so callers can match words in its Message.
        /// </summary>
        static ApiException Refused(Action a) { return Assert.Throws<ApiException>(() => a()); }

        /// <summary>
        /// Rows are matched on the code in each row's Tag dictionary. It returns that same Tag
        /// object, or null once the site is gone, which the deletion check relies on.
        /// </summary>
        static Dictionary<string, object> SiteRow(SitePage page, string code)
        {
            foreach (DataGridViewRow r in Stub.Field<DataGridView>(page, "_grid").Rows)
                if (Json.Get((Dictionary<string, object>)r.Tag, "code") == code) return (Dictionary<string, object>)r.Tag;
            return null;
        }

        // 编辑框（SiteForm）填好后按「确定」收集的参数
        static Dictionary<string, string> 站点框(bool 新建, Dictionary<string, object> row, string name, string code)
        {
            // SiteForm is looked up by name in SitePage's assembly and built with (新建, row).
            // Collect must return true, meaning the input was accepted, before Args holds the
            // arguments to send.
            Form f = (Form)Activator.CreateInstance(typeof(SitePage).Assembly.GetType("Talvira.SiteForm"), 新建, row);
            Stub.Field<TextBox>(f, "_name").Text = name;
            if (code != null) Stub.Field<TextBox>(f, "_code").Text = code;
            Assert.True((bool)Stub.Call(f, "Collect"));
            return Stub.Field<Dictionary<string, string>>(f, "Args");
        }

        // 30. 新增分站，再用编辑框改名（不多出一条），停用、启用，删除
        [Fact]
        public void 分站管理_新增编辑停用删除()
        {
            MainForm mf = Stub.OpenMain();
            SitePage page = (SitePage)Stub.Open(mf, "分站管理");
            string code = "x" + Uid();
            Api.I.SiteSave(站点框(true, null, "西岗分站", code));
            page.RefreshData();
            int count = Stub.Field<DataGridView>(page, "_grid").Rows.Count;
            Dictionary<string, object> row = SiteRow(page, code);
            Assert.Equal(1, Json.GetInt(row, "status", 0));
            Assert.Equal(0, Json.GetInt(row, "has_data", 1));

            Api.I.SiteSave(站点框(false, row, "西岗村", null));
            page.RefreshData();
            // An unchanged row count shows that saving with the existing row renamed the site
            // instead of adding a second one.
            Assert.Equal(count, Stub.Field<DataGridView>(page, "_grid").Rows.Count);
            row = SiteRow(page, code);
            Assert.Equal("西岗村", Json.Get(row, "name"));

            int id = Json.GetInt(row, "id", 0);
            Api.I.SiteToggle(id);
            page.RefreshData();
            Assert.Equal(0, Json.GetInt(SiteRow(page, code), "status", 1));
            // Tag is compared by reference, which works because SiteRow hands back the grid row's
            // own Tag. Cell 4 shows the status text.
            Assert.Equal("停用", Stub.Field<DataGridView>(page, "_grid").Rows.Cast<DataGridViewRow>().First(r => r.Tag == SiteRow(page, code)).Cells[4].Value);
            Refused(() => Api.I.SwitchSite(id));
            Api.I.SiteToggle(id);
            Api.I.SiteDelete(id);
            page.RefreshData();
            Assert.Null(SiteRow(page, code));
            mf.Close();
        }

        // 主站不能停用、删除、改识别码；有数据的分站不能删；识别码格式与重复
        [Fact]
        public void 分站规则()
        {
            JObject main = Db.Rows("sites").First(s => (int)s["is_main"] == 1);
            int mainId = (int)main["id"];
            Assert.Contains("主站", Refused(() => Api.I.SiteToggle(mainId)).Message);
            Assert.Contains("主站", Refused(() => Api.I.SiteDelete(mainId)).Message);
            // The main site's own name and status are kept so that only the changed code triggers
            // the refusal. The next call keeps its code and only sets status 0.
            Dictionary<string, string> a = Api.A("id", mainId.ToString(), "name", Db.Str(main["name"]), "code", "other", "status", "1");
            Assert.Contains("识别码", Refused(() => Api.I.SiteSave(a)).Message);
            a["code"] = Db.Str(main["code"]); a["status"] = "0";
            Assert.Contains("停用", Refused(() => Api.I.SiteSave(a)).Message);
            // The first call uses a code the server rejects for its format. The second reuses the
            // main site's code, which is refused as already taken.
            Assert.Contains("识别码", Refused(() => Api.I.SiteSave(Api.A("id", "0", "name", "甲", "code", "9bad"))).Message);
            Assert.Contains("已被", Refused(() => Api.I.SiteSave(Api.A("id", "0", "name", "甲", "code", Db.Str(main["code"])))).Message);

            // A single party row under the new site is enough to block deletion. Once that row is
            // removed, the same delete goes through and also cleans up the site.
            int id = Json.GetInt(Api.I.SiteSave(Api.A("id", "0", "name", "有数据村", "code", "d" + Uid())).Map(), "id", 0);
            JObject p = Db.Insert("party", new JObject { ["site_id"] = id, ["name"] = "王五", ["id_card"] = Id() });
            Assert.Contains("名册数据", Refused(() => Api.I.SiteDelete(id)).Message);
            Db.Delete("party", r => r == p);
            Api.I.SiteDelete(id);
        }

        static List<Dictionary<string, object>> Groups(ParamPage page) { return Stub.Field<List<Dictionary<string, object>>>(page, "_groups"); }

        /// <summary>
        /// This finds the parameter group by type, then the item by value. It returns null when the
        /// value is absent, which the final check uses after deletion.
        /// </summary>
        static Dictionary<string, object> Item(ParamPage page, string type, string value)
        {
            Dictionary<string, object> g = Groups(page).First(x => Json.Get(x, "type") == type);
            return Json.SubArr(g, "items").Select(Json.Obj).FirstOrDefault(i => Json.Get(i, "value") == value);
        }

        // 31. 新增参数，出现在名册表单的下拉里；改名同步到用它的记录；在用的不能删，不用的能删
        [Fact]
        public void 默认参数_新增改名删除()
        {
            MainForm mf = Stub.OpenMain();
            ParamPage page = (ParamPage)Stub.Open(mf, "默认参数");
            string v = "第九组" + Uid();
            Api.I.ParamAdd("village_group", v);
            page.RefreshData();
            Assert.Contains(Groups(page), g => Json.Get(g, "label") == "村民小组");
            // used defaults to -1 here, so a missing field can't pass as 0.
            Assert.Equal(0, Json.GetInt(Item(page, "village_group", v), "used", -1));
            Assert.Contains(ModuleInfo.From(Api.I.Schema("villager")).Field("village_group").Options, o => o.Value == v);
            Assert.Contains("已经有了", Refused(() => Api.I.ParamAdd("village_group", v)).Message);

            JObject who = Person("villager", "赵六", v);
            page.RefreshData();
            Dictionary<string, object> it = Item(page, "village_group", v);
            Assert.Equal(1, Json.GetInt(it, "used", 0));
            int id = Json.GetInt(it, "id", 0);
            Assert.Contains("不能删除", Refused(() => Api.I.ParamDelete("village_group", id)).Message);

            // The check reads the row object Db.Insert returned. It confirms the rename reached
            // the record that uses the parameter.
            Api.I.ParamSave("village_group", id, v + "改", 5);
            Assert.Equal(v + "改", Db.Str(who["village_group"]));
            // Deleting the only record that uses the value lets ParamDelete succeed.
            Db.Delete("villager", r => r == who);
            Api.I.ParamDelete("village_group", id);
            page.RefreshData();
            Assert.Null(Item(page, "village_group", v + "改"));
            mf.Close();
        }

        // 按模板表头填一份表格：说明行、表头行，再每人一行（姓名、身份证号、性别、小组）
        static string Sheet(string module, params string[][] people)
        {
            // With the header row off, MiniExcel keys each row by column letter. tpl holds the
            // explanation row (0) and header row (1), which are copied first so the output keeps
            // both above the data.
            List<IDictionary<string, object>> tpl = MiniExcel.Query(new MemoryStream(Api.I.ImportTemplateBytes(module)), false).Cast<IDictionary<string, object>>().ToList();
            List<Dictionary<string, object>> rows = tpl.Select(r => new Dictionary<string, object>(r)).ToList();
            List<string> cols = tpl[1].Keys.ToList();
            ModuleInfo mi = ModuleInfo.From(Api.I.Schema(module));
            string[] keys = { "name", "id_card", "gender", "village_group" };   // 每人依次给这几列；其余必填列填第一个选项
            foreach (string[] p in people)
            {
                Dictionary<string, object> r = new Dictionary<string, object>();
                foreach (string col in cols)
                {
                    // Required headers may begin with '*', which is stripped before matching a
                    // field title.
                    FieldDef f = mi.Fields.FirstOrDefault(x => x.Title == Convert.ToString(tpl[1][col]).TrimStart('*'));
                    int k = f == null ? -1 : Array.IndexOf(keys, f.Name);
                    // Listed fields take the person's value at their position, or "" when the
                    // array is shorter. For party {"钱一", a}, gender and village_group come out
                    // blank. Other required fields get their first option or "1", and the rest
                    // stay empty.
                    r[col] = k >= 0 ? (k < p.Length ? p[k] : "") : f != null && f.Required ? (f.HasOptions ? f.Options[0].Value : "1") : "";
                }
                rows.Add(r);
            }
            string path = Path.Combine(Path.GetTempPath(), "imp-" + Uid() + ".xlsx");
            // printHeader is off so the column letters are not written as an extra first row.
            MiniExcel.SaveAs(path, rows, printHeader: false);
            return path;
        }

        // 32. 批量导入：模板 → 填好上传，一行坏行被指出 → 跳过模式入库
        [Fact]
        public void 批量导入_模板上传入库()
        {
            MainForm mf = Stub.OpenMain();
            ImportPage page = (ImportPage)Stub.Open(mf, "批量导入");
            page.RefreshData();
            TileCombo mod = Stub.Field<TileCombo>(page, "_mod");
            Assert.Equal("villager", ((SelectOption)mod.SelectedItem).Value);
            mod.SelectedIndex = 1;
            Stub.Call(mod, "展开");
            弹出列表 弹 = Application.OpenForms.OfType<弹出列表>().Single();
            // This opens the popup for the second item and checks the list is not scrolled. The
            // popup is then closed through 定下来 with -1 and the selection goes back to villager.
            Assert.Equal(0, ((ListBox)弹.Controls[0]).TopIndex);   // 八个名册一屏放得下：列表不往下卷，第一项点得到
            Stub.Call(弹, "定下来", -1);
            mod.SelectedIndex = 0;
            string a = Id(), b = Id();
            string path = Sheet("villager", new[] { "孙一", a, "男", "第一村民小组" }, new[] { "孙二", b, "女", "第二村民小组" }, new[] { "孙三", "12345", "女", "" });
            Dictionary<string, object> res = Api.I.ImportUpload("villager", path);
            Assert.Equal(2, Json.GetInt(res, "header_row", 0));
            // Three people go in. 孙三's five-digit ID is the one invalid row.
            Assert.Equal(new[] { 3, 2, 1 }, new[] { Json.GetInt(res, "total", 0), Json.GetInt(res, "valid", 0), Json.GetInt(res, "error", 0) });
            Dictionary<string, object> err = Json.Obj(Json.SubArr(res, "errors")[0]);
            // Sheet row 5 is 孙三: the explanation row is 1, the header is 2, and the people start
            // at 3.
            Assert.Equal(5, Json.GetInt(err, "row", 0));
            Assert.Contains("身份证", Json.Get(err, "msg"));
            Stub.Call(page, "RenderPreview", res);
            DataGridView grid = Stub.Field<DataGridView>(page, "_grid");
            Assert.Equal(3, grid.Rows.Count);
            Assert.Equal("村民小组", grid.Columns["village_group"].HeaderText);

            // false is the skip mode. Only the two valid rows are added, and the bad one counts as
            // failed.
            Dictionary<string, object> m = Api.I.ImportRun("villager", Json.Get(res, "token"), false).Map();
            Assert.Equal(new[] { 2, 0, 0, 1 }, new[] { "add", "update", "skip", "failed" }.Select(k => Json.GetInt(m, k, -1)).ToArray());
            JObject row = Db.Rows("villager").First(r => Db.Str(r["id_card"]) == b);
            Assert.Equal(new object[] { "孙二", "第二村民小组", Site() }, new object[] { Db.Str(row["name"]), Db.Str(row["village_group"]), (int)row["site_id"] });
            Assert.Contains(Db.Rows("logs"), l => Db.Str(l["action"]) == "导入" && Db.Str(l["detail"]).Contains("新增 2"));
            mf.Close();
        }

        // 已有的人：跳过模式不动，覆盖模式改掉；保险名册记下作物；放弃后 token 作废；没有表头的表格被拒
        [Fact]
        public void 导入规则_两种模式_取消()
        {
            string a = Id();
            Api.I.ImportRun("party", Json.Get(Api.I.ImportUpload("party", Sheet("party", new[] { "钱一", a })), "token"), false);
            // The second row has no name, which gives the "没填" error. 钱一改 reuses a, so it matches
            // the person imported just above.
            string path = Sheet("party", new[] { "钱一改", a }, new[] { "", Id() });
            Dictionary<string, object> res = Api.I.ImportUpload("party", path);
            Assert.Contains("没填", Json.Get(Json.Obj(Json.SubArr(res, "errors")[0]), "msg"));
            Dictionary<string, object> m = Api.I.ImportRun("party", Json.Get(res, "token"), false).Map();
            Assert.Equal(new[] { 0, 1, 1 }, new[] { "add", "skip", "failed" }.Select(k => Json.GetInt(m, k, -1)).ToArray());
            Assert.Equal("钱一", Db.Str(Db.Rows("party").First(r => Db.Str(r["id_card"]) == a)["name"]));
            // The same file is uploaded again with overwrite true. Single afterwards also proves
            // no duplicate person was added.
            m = Api.I.ImportRun("party", Json.Get(Api.I.ImportUpload("party", path), "token"), true).Map();
            Assert.Equal(1, Json.GetInt(m, "update", 0));
            Assert.Equal("钱一改", Db.Str(Db.Rows("party").Single(r => Db.Str(r["id_card"]) == a)["name"]));

            string c = Id();
            // Importing under insurance_corn stores rows in the insurance table with crop set to
            // 玉米.
            Api.I.ImportRun("insurance_corn", Json.Get(Api.I.ImportUpload("insurance_corn", Sheet("insurance_corn", new[] { "李玉", c })), "token"), false);
            Assert.Equal("玉米", Db.Str(Db.Rows("insurance").Single(r => Db.Str(r["id_card"]) == c)["crop"]));

            MainForm mf = Stub.OpenMain();
            ImportPage page = (ImportPage)Stub.Open(mf, "批量导入");
            string token = Json.Get(Api.I.ImportUpload("villager", Sheet("villager", new[] { "周一", Id() })), "token");
            // The page's private _token is set by reflection so that Drop(true) has a token to
            // discard. The server then refuses that token.
            typeof(ImportPage).GetField("_token", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(page, token);
            Stub.Call(page, "Drop", true);
            Assert.Equal("", Stub.Field<string>(page, "_token"));
            Assert.Contains("重新选择", Refused(() => Api.I.ImportRun("villager", token, false)).Message);
            mf.Close();

            string bad = Path.Combine(Path.GetTempPath(), "imp-" + Uid() + ".xlsx");
            // Two loose cells with no template header row are rejected as having no header.
            MiniExcel.SaveAs(bad, new[] { new Dictionary<string, object> { ["A"] = "随便", ["B"] = "什么" } }, printHeader: false);
            Assert.Contains("表头", Refused(() => Api.I.ImportUpload("villager", bad)).Message);
        }

        // 33. 综合统计：数字与本站名册一致，导出成 .xlsx
        [Fact]
        public void 综合统计_汇总与导出()
        {
            // A unique group name makes the expected count exactly 2, whatever rows are already in
            // the stub.
            string g = "统计组" + Uid();
            Person("villager", "吴一", g);
            Person("villager", "吴二", g);
            Person("insurance", "吴三", g, "小麦");
            MainForm mf = Stub.OpenMain();
            ReportPage page = (ReportPage)Stub.Open(mf, "综合统计");
            page.RefreshData();
            Dictionary<string, object> d = Stub.Field<Dictionary<string, object>>(page, "_data");
            // This finds the item with the given label inside the group with the given title and
            // parses its value. A missing label gives 0.
            Func<string, string, double> val = (title, label) => Json.SubArr(Json.SubArr(d, "groups").Select(Json.Obj).First(x => Json.Get(x, "title") == title), "items")
                .Select(Json.Obj).Where(i => Json.Get(i, "label") == label).Select(i => double.Parse(Json.Get(i, "value"))).FirstOrDefault();
            int site = Site();
            Assert.Equal(Db.Rows("villager").Count(r => (int?)r["site_id"] == site), val("户籍人口", "总人数"));
            Assert.Equal(2, val("各村民小组人数", g));
            Assert.Equal(Db.Rows("insurance").Count(r => (int?)r["site_id"] == site && Db.Str(r["crop"]) == "小麦"), val("小麦保险投保清单", "记录数"));
            List<Control> 旧卡 = Stub.Field<FlowLayoutPanel>(page, "_wall").Controls.Cast<Control>().ToList();
            Assert.True(旧卡.Count >= 2);
            page.RefreshData();   // 再刷新一次：上一批分组卡都释放
            Assert.All(旧卡, c => Assert.True(c.IsDisposed));

            // With the header row on, each row is keyed by column title, here 统计项目 and 数值.
            List<IDictionary<string, object>> x = MiniExcel.Query(new MemoryStream(Api.I.ReportExportBytes(null)), true).Cast<IDictionary<string, object>>().ToList();
            Assert.Contains(x, r => Db.Str(JToken.FromObject(r["统计项目"])) == g && Convert.ToDouble(r["数值"]) == 2);
            mf.Close();
        }
    }
}
