/*
 * Runs the system-management pages and their API calls against the shared stub server. Most tests
 * open MainForm, reach a tab through Pane, drive the pane's private methods through Stub.Field and
 * Stub.Call, and then check grid columns and the stub's Db or SystemActs directly. Tests that
 * switch accounts call Stub.Login and log back in as admin in finally. Rows a test adds are
 * deleted at the end, because later tests count rows and read default values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MiniExcelLibs;
using Newtonsoft.Json.Linq;
using Talvira;
using TalviraStub;
using Xunit;

namespace Talvira.Tests
{
    // 系统管理页（系统参数、管理员账号、数据字典、操作日志、数据备份）对着替身服务端
    [Collection("stub")]
    public sealed class SystemTests
    {
        /// <summary>
        /// Shared empty filter for list calls. No test adds entries to it.
        /// </summary>
        static readonly Dictionary<string, string> 无 = new Dictionary<string, string>();

        // 像 MainForm 那样点「系统管理」，再点第 i 个页签，返回那一页
        static Control Pane(MainForm mf, int i)
        {
            // Select(int) is private. The explicit parameter-type array picks the int overload.
            // The tests use 0 for settings, 1 for accounts, 2 for the dictionary, 3 for logs and 4
            // for backups.
            SystemPage sp = (SystemPage)Stub.Open(mf, "系统管理");
            typeof(SystemPage).GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null).Invoke(sp, new object[] { i });
            // _cur is the pane that Select has just made current.
            return Stub.Field<Control>(sp, "_cur");
        }

        static List<string> Col(Control pane, int col)
        {
            // Convert.ToString turns a null cell into an empty string, so blank cells appear as ""
            // in the list.
            return Stub.Field<DataGridView>(pane, "_grid").Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[col].Value)).ToList();
        }

        static Dictionary<string, string> A(params string[] kv) { return Api.A(kv); }

        /// <summary>
        /// Assert.Throws needs the exact type ApiException, not a subclass. The message is returned
        /// so callers can match the server's wording.
        /// </summary>
        static string Err(Action a) { return Assert.Throws<ApiException>(a).Message; }

        [Fact]
        public void 系统参数读出与保存()
        {
            MainForm mf = Stub.OpenMain();
            try
            {
                Control p = Pane(mf, 0);
                Assert.IsType<SettingsPane>(p);
                Dictionary<string, TextBox> boxes = Stub.Field<Dictionary<string, TextBox>>(p, "_boxes");
                // Starting value from the stub's seed data. The finally block puts it back for the
                // other tests.
                Assert.Equal("幸福村", boxes["village_name"].Text);
                Assert.Contains("print_font_family", Stub.Field<Dictionary<string, TileCombo>>(p, "_combos").Keys);
                // The empty group name lets keys from different groups go in one save. Fetch then
                // reloads the pane's boxes from the server.
                Api.I.SettingsSave("", A("village_name", "和平村", "contact_phone", "0371-5550123", "print_font_size", "18"));
                Stub.Call(p, "Fetch");
                Assert.Equal("和平村", boxes["village_name"].Text);
                // The save went to site 1, the admin's site. Site 2 still holds the seed value.
                Assert.Equal("和平村", SystemActs.Setting(1, "village_name"));
                Assert.Equal("幸福村", SystemActs.Setting(2, "village_name"));   // 按站点分开存
                List<object> print = Json.SubArr(Api.I.SettingsGet("print"), "groups");
                Assert.Single(print);
                List<string> keys = Json.SubArr(Json.Obj(print[0]), "items").Select(o => Json.Get(Json.Obj(o), "key")).ToList();
                // Checks the order of the print group's items, so a reordering on the server fails
                // here.
                Assert.Equal(new[] { "print_font_family", "print_font_size", "print_line_height", "print_title_font_size", "print_sign_font_size", "print_note_font_size", "print_sign_gap_lines" }, keys);
                // Item 1 is print_font_size, so this confirms the "18" saved above.
                Assert.Equal("18", Json.Get(Json.Obj(Json.SubArr(Json.Obj(print[0]), "items")[1]), "value"));
            }
            finally { Api.I.SettingsSave("", A("village_name", "幸福村", "print_font_size", "16")); mf.Close(); }
        }

        [Fact]
        public void 参数值不合规时拒绝并说明()
        {
            Assert.Contains("「正文字号」要填 10~40", Err(() => Api.I.SettingsSave("", A("print_font_size", "99"))));
            Assert.Contains("只能从下拉里选", Err(() => Api.I.SettingsSave("print", A("print_font_family", "Comic"))));
            // contact_phone is invalid while village_name is valid. The check at 169 uses this
            // call.
            Assert.Contains("「联系电话」只能填数字", Err(() => Api.I.SettingsSave("", A("contact_phone", "abc", "village_name", "新村"))));
            Assert.Contains("「村名」不能为空", Err(() => Api.I.SettingsSave("", A("village_name", ""))));
            // village_name exists, but not in the print group, so a group-scoped save rejects it.
            Assert.Contains("没有这个参数", Err(() => Api.I.SettingsSave("print", A("village_name", "新村"))));
            // The failed call at 166 carried a valid village_name, and the value is unchanged, so
            // a save with one bad item stores none of its items.
            Assert.Equal("幸福村", SystemActs.Setting(1, "village_name"));   // 一项不对，整批不存
        }

        [Fact]
        public void 管理员账号增改启停重置删除导出()
        {
            MainForm mf = Stub.OpenMain();
            try
            {
                Control p = Pane(mf, 1);
                Assert.Contains("系统管理员（当前账号）", Col(p, 1));
                // The page-size control's Left must not be negative, so it lies fully inside the
                // pager bar.
                Assert.True(Stub.Field<PagerBar>(p, "_pager").PageSize.Left >= 0);   // 「每页」下拉整个露在翻页条里
                // id "0" makes AdminSave create a new account. The returned id is then reused to
                // edit the same record.
                Dictionary<string, string> a = A("id", "0", "username", "zhang", "realname", "张会计", "duty", "会计", "role", "普通管理员",
                    "site_id", "2", "phone", "13800000000", "status", "1", "remark", "", "password", "123");
                // "123" is below the six-character minimum, so nothing is created.
                Assert.Contains("不得少于 6 位", Err(() => Api.I.AdminSave(a)));
                a["password"] = "zhang123";
                int id = Json.GetInt(Api.I.AdminSave(a).Map(), "id");
                a["id"] = id.ToString(); a["password"] = ""; a["realname"] = "张会计师";
                Api.I.AdminSave(a);
                Stub.Call(p, "Fetch", 1);
                Assert.Contains("张会计师", Col(p, 1));
                // Two rows, admin and zhang, show that saving with an existing id updated the
                // record instead of adding one.
                Assert.Equal(2, Col(p, 0).Count);   // 改不是新增
                // Row 1 is zhang. site_id 2 is shown in column 4 by its site name.
                Assert.Equal("东庄分站", Col(p, 4)[1]);
                Api.I.AdminToggle(id);
                // The first toggle disables the account, so logging in fails with the disabled
                // message. The second toggle enables it again.
                Assert.Contains("已停用", Err(() => Stub.Login("zhang", "zhang123")));
                Api.I.AdminToggle(id);
                Api.I.AdminReset(id, "newpass1");
                Stub.Login("zhang", "newpass1");
                // Back to admin so the export, delete and grid refresh run under that account.
                Stub.Login("admin", "admin123");
                using (MemoryStream ms = new MemoryStream(Api.I.AdminExportBytes(A("keyword", "zhang"))))
                {
                    // Query(true) makes MiniExcel read the first sheet row as column headers, so
                    // each row is keyed by the Chinese header text.
                    List<IDictionary<string, object>> rows = ms.Query(true).Cast<IDictionary<string, object>>().ToList();
                    Assert.Single(rows);
                    Assert.Equal("张会计师", rows[0]["姓名"]);
                    Assert.Equal("正常", rows[0]["状态"]);
                }
                Api.I.AdminDelete(id);
                Stub.Call(p, "Fetch", 1);
                // After the delete only the admin row is left.
                Assert.Single(Col(p, 0));
            }
            finally { Stub.Login("admin", "admin123"); mf.Close(); }
        }

        // 三种角色：系统管理员管全部；超级管理员管本村普通管理员；普通管理员只能改自己
        [Fact]
        public void 角色规则()
        {
            // Created by admin as a super admin of site 2. The finally block deletes it straight
            // from Db.
            Dictionary<string, string> a = A("id", "0", "username", "chao", "realname", "村超管", "role", "超级管理员", "site_id", "2", "status", "1", "password", "chao123");
            int chao = Json.GetInt(Api.I.AdminSave(a).Map(), "id");
            try
            {
                Stub.Login("chao", "chao123");
                // The site list comes back empty for this account.
                Assert.Empty(Api.I.Sites());
                Dictionary<string, string> b = A("id", "0", "username", "pu", "realname", "普通甲", "role", "超级管理员", "site_id", "0", "status", "1", "password", "pu1234");
                // This account may add only ordinary admins, so asking for the super role is
                // refused.
                Assert.Contains("只能新增本村的普通管理员", Err(() => Api.I.AdminSave(b)));
                b["role"] = "普通管理员";
                int pu = Json.GetInt(Api.I.AdminSave(b).Map(), "id");
                // site_id "0" was sent, yet the stored record has site 2, the creator's site.
                Assert.Equal(2, (int)Db.Find("admins", pu)["site_id"]);
                List<Dictionary<string, object>> rows = Api.I.AdminList(无).Rows().Select(Json.Obj).ToList();
                // The system administrator row is left out of this account's list.
                Assert.Equal(new[] { "chao", "pu" }, rows.Select(r => Json.Get(r, "username")));   // 看不到系统管理员
                Assert.Equal(new[] { 1, 1 }, rows.Select(r => Json.GetInt(r, "can_manage")));
                // chao may manage both rows but may not remove itself.
                Assert.Equal(new[] { 0, 1 }, rows.Select(r => Json.GetInt(r, "can_remove")));
                Assert.Contains("不能启停自己", Err(() => Api.I.AdminToggle(chao)));
                // Account 1 is admin (see the check after finally). To chao it is reported as not
                // found.
                Assert.Contains("不存在", Err(() => Api.I.AdminDelete(1)));

                Stub.Login("pu", "pu1234");
                // Logged in as pu: it may manage its own row but not chao's.
                Assert.Equal(new[] { 0, 1 }, Api.I.AdminList(无).Rows().Select(o => Json.GetInt(Json.Obj(o), "can_manage")));
                Assert.Contains("没有权限", Err(() => Api.I.AdminReset(chao, "xxxxxx")));
                Assert.Contains("仅系统管理员 / 村超管", Err(() => Api.I.AdminDelete(chao)));
                Assert.Contains("没有权限", Err(() => Api.I.DictTypes()));
                Assert.Contains("没有权限", Err(() => Api.I.LogClear(0)));
                b["id"] = pu.ToString(); b["realname"] = "普通乙"; b["role"] = "超级管理员"; b["password"] = "";
                // pu edits its own record while asking for the super role. Only the name changes,
                // as the next line reads from Db.
                Api.I.AdminSave(b);   // 改自己的资料可以，角色改不了
                Assert.Equal("普通乙|普通管理员", Db.Str(Db.Find("admins", pu)["realname"]) + "|" + Db.Str(Db.Find("admins", pu)["role"]));
                // The page built with the ordinary role lists two visible tabs.
                Assert.Equal(2, Stub.Field<List<int>>(new SystemPage("普通管理员"), "_可见").Count);   // 只有账号与日志两页
                // Built while pu is logged in, so the add button is hidden.
                Assert.False(Stub.Field<Button>(new AdminPane(), "_btnAdd").Visible);
            }
            finally
            {
                Stub.Login("admin", "admin123");
                // Deleted directly in the stub's Db, because the API refuses some of these
                // removals.
                foreach (string u in new[] { "pu", "chao" }) Db.Delete("admins", x => Db.Str(x["username"]) == u);
            }
            // Runs as admin after cleanup. Status 0 on one's own account is refused.
            Assert.Contains("不能停用自己", Err(() => Api.I.AdminSave(A("id", "1", "username", "admin", "realname", "系统管理员", "role", "系统管理员", "site_id", "1", "status", "0", "password", ""))));
        }

        [Fact]
        public void 数据字典增改启停删并进名册选项()
        {
            MainForm mf = Stub.OpenMain();
            try
            {
                DictPane p = (DictPane)Pane(mf, 2);
                // Adds a third gender entry. Db stores dict_code in the "value" column, and the
                // later checks look it up there.
                Api.I.DictSave(A("id", "0", "dict_type", "gender", "dict_code", "未知", "dict_name", "未说明", "dict_value", "", "sort_order", "9", "status", "1", "remark", ""));
                Stub.Call(p, "RefreshData");
                Assert.Contains(Stub.Field<List<Button>>(p, "_typeButtons"), b => b.Text.Contains("性别（3/3）"));
                // No type button may contain lowercase ASCII letters, so every type shows a
                // Chinese label instead of its raw code.
                Assert.All(Stub.Field<List<Button>>(p, "_typeButtons"), b => Assert.DoesNotMatch("[a-z]", b.Text));   // 每个分类都显示中文名
                DataGridViewRow row = Stub.Field<DataGridView>(p, "_grid").Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[2].Value == "未说明");
                // DictForm is internal, so it is built through Activator with non-public binding.
                // row.Tag carries the selected row's record, which gives the form its existing id.
                using (Form f = (Form)Activator.CreateInstance(typeof(DictPane).Assembly.GetType("Talvira.DictForm"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new object[] { false, row.Tag, "", Stub.Field<List<Dictionary<string, object>>>(p, "_typeRows") }, null))
                {
                    Stub.Field<TextBox>(f, "_name").Text = "未填写";
                    // Collect returns true only after the form passes its checks. It fills Args,
                    // which is then sent as the save payload.
                    Assert.True((bool)Stub.Call(f, "Collect"));
                    Api.I.DictSave(Stub.Field<Dictionary<string, string>>(f, "Args"));   // 编辑带着原编号，不会多出一条
                }
                // Exactly one entry with code 未知 exists, so the edit updated the record instead of
                // adding one.
                Assert.Single(Db.Rows("dict"), d => Db.Str(d["value"]) == "未知");
                // The villager schema's gender options are read again from the server and show the
                // renamed text.
                Assert.Contains(ModuleInfo.From(Api.I.Schema("villager")).Field("gender").Options, o => o.Value == "未知" && o.Text == "未填写");
                int id = (int)Db.Rows("dict").First(d => Db.Str(d["value"]) == "未知")["id"];
                // Code 男 already exists under gender.
                Assert.Contains("已经有编码", Err(() => Api.I.DictSave(A("id", "0", "dict_type", "gender", "dict_code", "男", "dict_name", "男"))));
                Api.I.DictToggle(id);
                // Once toggled off, the entry disappears from the schema's options.
                Assert.DoesNotContain(ModuleInfo.From(Api.I.Schema("villager")).Field("gender").Options, o => o.Value == "未知");
                Api.I.DictDelete(id);
                Stub.Call(p, "RefreshData");
                Assert.DoesNotContain("未填写", Col(p, 2));
            }
            finally { mf.Close(); }
        }

        [Fact]
        public void 操作日志列出筛选与清理()
        {
            // Written directly into Db with an old timestamp, so the 30-day clear has something to
            // remove and the date filters have a known row.
            Db.Insert("logs", new JObject { ["site_id"] = 1, ["created_at"] = "2020-01-02 08:00:00", ["admin_name"] = "admin", ["module"] = "旧模块", ["action"] = "旧操作", ["detail"] = "很早以前", ["ip"] = "" });
            MainForm mf = Stub.OpenMain();
            try
            {
                // Creates a fresh 新增 entry in the log. The finally block deletes the dict rows of
                // this type.
                Api.I.DictSave(A("id", "0", "dict_type", "logtest", "dict_code", "x", "dict_name", "日志测试项"));
                LogPane p = (LogPane)Pane(mf, 3);
                Assert.Contains("新增", Col(p, 3));
                TileCombo mod = Stub.Field<TileCombo>(p, "_mod");
                // The module filter's items include modules taken from existing log rows, such as
                // the one inserted above.
                Assert.Contains(Enumerable.Range(0, mod.Items.Count), i => mod.Items[i].ToString() == "旧模块");
                Stub.Field<TileInput>(p, "_kw").Text = "日志测试项";
                Stub.Call(p, "Fetch", 1);
                // The keyword matches only the dictionary save's log line. Column 2 holds the
                // module.
                Assert.Equal(new[] { "数据字典" }, Col(p, 2));
                Assert.Single(Api.I.LogList(A("module", "旧模块", "action_type", "旧操作")).Rows());
                Assert.Empty(Api.I.LogList(A("module", "旧模块", "action_type", "新增")).Rows());
                // Both date bounds are inclusive by day, so the old row falls inside the first
                // range and outside the second.
                Assert.Single(Api.I.LogList(A("date_start", "2020-01-01", "date_end", "2020-01-02")).Rows());
                Assert.Empty(Api.I.LogList(A("date_start", "2020-01-03", "date_end", "2020-12-31")).Rows());
                int all = Api.I.LogList(无).Count;
                Assert.Equal("已清理 1 条日志", Api.I.LogClear(30).Msg);   // 只删 30 天以前的
                // The clear removes one old row and logs its own 清理 entry, so the total is
                // unchanged.
                Assert.Equal(all, Api.I.LogList(无).Count);                 // 少了旧的一条，多了「清理」一条
                // The list is newest first, so row 0 is the clear action.
                Assert.Equal("清理", Json.Get(Json.Obj(Api.I.LogList(无).Rows()[0]), "action"));
            }
            finally { Db.Delete("dict", d => Db.Str(d["type"]) == "logtest"); mf.Close(); }
        }

        [Fact]
        public void 数据备份生成校验下载上传恢复删除()
        {
            MainForm mf = Stub.OpenMain();
            // The random name keeps the temp file from clashing with other runs. It is deleted in
            // finally.
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sql");
            try
            {
                BackupPane p = (BackupPane)Pane(mf, 4);
                string name = Json.Get(Api.I.BackupRun().Map(), "name");
                Stub.Call(p, "Fetch");
                // Earlier backup tests delete their files, so the new backup is the only row, in
                // grid row 0.
                Assert.Equal(name, Col(p, 0)[0]);
                Assert.Equal("本机生成", Col(p, 7)[0]);
                Assert.StartsWith("校验通过", Api.I.BackupVerify(name).Msg);
                File.WriteAllBytes(tmp, Api.I.BackupBytes(name));
                // The upload response carries the server's verify result nested under "verify".
                Dictionary<string, object> up = Api.I.BackupUpload(tmp);
                Assert.StartsWith("校验通过", Json.Get(Json.Sub(up, "verify"), "msg"));
                string upName = Json.Get(up, "name");

                // Added after the backup was taken, so its disappearance after restore proves the
                // restore ran.
                Api.I.DictSave(A("id", "0", "dict_type", "gender", "dict_code", "备份后", "dict_name", "备份后加的"));
                // A raw call without the typed confirmation word is refused. The BackupRestore
                // wrapper on the next line goes through.
                Assert.Contains("输入「恢复」", Err(() => Api.I.Call("api/system.php", "backup_restore", A("name", upName), true)));
                Api.I.BackupRestore(upName);
                Assert.DoesNotContain(Db.Rows("dict"), d => Db.Str(d["value"]) == "备份后");
                Api.I.Me();   // 恢复不动登录令牌，会话照旧

                // Changing a quoted value alters the file's content, so the stored checksum no
                // longer matches.
                File.WriteAllText(tmp, File.ReadAllText(tmp).Replace("\"男\"", "\"M\""));   // 改过的文件校验不过，也不能拿来恢复
                // A tampered file is still accepted on upload. Only verify and restore reject it.
                string bad = Json.Get(Api.I.BackupUpload(tmp), "name");
                Assert.Contains("校验值不一致", Err(() => Api.I.BackupVerify(bad)));
                Assert.Contains("不能用来恢复", Err(() => Api.I.BackupRestore(bad)));
                File.WriteAllText(tmp, "select 1;");
                Assert.Contains("不是本系统的备份文件", Err(() => Api.I.BackupUpload(tmp)));
                // A name that points outside the backup folder is reported as not found.
                Assert.Contains("没有这个备份文件", Err(() => Api.I.BackupVerify("../admins.json")));

                // All three files are removed so the grid ends empty for later runs.
                foreach (string n in new[] { name, upName, bad }) Api.I.BackupDelete(n);
                Stub.Call(p, "Fetch");
                Assert.Empty(Col(p, 0));
            }
            finally { File.Delete(tmp); mf.Close(); }
        }
    }
}
