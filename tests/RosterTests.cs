/*
 * Tests the roster pages opened from the main window: list, farm and insurance, bank card and
 * household. It also tests the API calls behind them against the stub server. Areas covered are
 * searching, paging, computed columns, the record form, deletes, xlsx export, yearly insurance
 * views, bank-card registration, households and the server's saving rules. Records are created
 * through Api.I.DataSave, not the stub Db, so they pass the same checks as client saves. Private
 * members are reached through Stub.Field, Stub.Call and a local reflection setter, which lets a
 * test shrink the page size or call LoadPage directly. Each test uses its own name prefix and
 * fresh ID numbers and filters by keyword, so rows left by other tests don't change its counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MiniExcelLibs;
using Talvira;
using Xunit;

namespace Talvira.Tests
{
    // 名册：列表、录入、删除、导出，土地与保险，社保卡，家庭户 —— 都经主窗打开的页面走替身服务端
    [Collection("stub")]
    public sealed class RosterTests
    {
        /// <summary>
        /// Static, so every test in the class draws from one rising sequence and no ID number
        /// repeats within a run.
        /// </summary>
        static int _序 = 1000;

        // 出生于 year 年的一个新身份证号（每次都不重样）
        static string 身份证(int year) { return "410101" + year + "0101" + (_序++).ToString("0000"); }

        static int 存(string module, params string[] kv)
        {
            // Api.A turns alternating key/value strings into a dictionary. The id comes from the
            // response map, or 0 if it is missing.
            ApiResult r = Api.I.DataSave(module, Api.A(kv));
            return Json.GetInt(r.Map(), "id", 0);
        }

        static int 村民(string name, string idCard, params string[] kv)
        {
            // Joins the extra pairs with name, ID number and status "正常", then flattens them back
            // into alternating strings for 存.
            return 存("villager", Api.A(kv).Concat(Api.A("name", name, "id_card", idCard, "status", "正常"))
                .SelectMany(p => new[] { p.Key, p.Value }).ToArray());
        }

        static void 设(object o, string name, object v)
        {
            // Only private instance fields are found. A wrong name gives null from GetField, so
            // SetValue throws NullReferenceException.
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, v);
        }

        static List<string> 列(DataGridView g, string col)
        {
            // Reads one column by its name as strings; Convert.ToString turns a null cell into "".
            return g.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[col].Value)).ToList();
        }

        static List<IDictionary<string, object>> 读表(byte[] xlsx)
        {
            // Query(true) takes the first sheet row as headers, so each row becomes a dictionary
            // keyed by header text.
            return new MemoryStream(xlsx).Query(true).Cast<IDictionary<string, object>>().ToList();
        }

        static T 开<T>(MainForm mf, string menu) where T : Control { return (T)Stub.Open(mf, menu); }

        // 11. 名册列表：关键字、分页，算出来的列（年龄、户主、身份标记）
        [Fact]
        public void 名册列表按关键字分页并显示算出的列()
        {
            string 张 = 身份证(1960);
            村民("列表甲户主", 张, "household_no", "L-001", "relation", "户主", "gender", "男");
            村民("列表甲妻", 身份证(1962), "household_no", "L-001", "relation", "配偶");
            int 子 = 村民("列表甲子", 身份证(1990), "household_no", "L-001", "relation", "子");
            存("party", "name", "列表甲户主", "id_card", 张, "party_status", "正式党员", "status", "正常");
            using (MainForm mf = Stub.OpenMain())
            {
                ListPage p = 开<ListPage>(mf, "户籍名册");
                Stub.Field<TileInput>(p, "_kw").Text = "列表甲";
                // With limit 2 the three matching people split into page 1 (head and wife) and
                // page 2 (son).
                设(p, "_limit", 2);
                p.RefreshData();
                DataGridView g = Stub.Field<DataGridView>(p, "_grid");
                Assert.Equal(3, Stub.Field<int>(p, "_total"));
                Assert.Equal(new[] { "列表甲户主", "列表甲妻" }, 列(g, "name"));
                Assert.Equal((DateTime.Today.Year - 1960) + "岁", 列(g, "age_text")[0]);
                // The wife's row shows the household head's name, and only the head has the
                // party-member flag; the others show "—".
                Assert.Equal("列表甲户主", 列(g, "household_head")[1]);
                Assert.Equal(new[] { "党员", "—" }, 列(g, "_flags"));
                Stub.Call(p, "LoadPage", 2);
                Assert.Equal(new[] { "列表甲子" }, 列(g, "name"));
                // After the son is deleted only two rows match. Refreshing while on page 2 falls
                // back to page 1 of 1.
                Api.I.DataDelete("villager", 子);   // 删光末页：再取这一页得到新的末页
                p.RefreshData();
                Assert.Equal(new[] { "列表甲户主", "列表甲妻" }, 列(g, "name"));
                Assert.EndsWith("第 1 / 1 页", Stub.Field<Label>(p, "_pageText").Text);
            }
        }

        // 12. 新增 / 修改：RecordForm 按字段定义长出输入框，取回原值；保存发的就是它读出的值；必填项拦下
        [Fact]
        public void 记录表单取回原值保存后列表跟着变()
        {
            int id = 村民("表单乙", 身份证(1980), "gender", "女", "phone", "13800000001");
            using (MainForm mf = Stub.OpenMain())
            {
                ModuleInfo info = mf.Schema("villager");
                Type t = typeof(RecordForm);
                // The constructor is non-public, so it is invoked by reflection with the schema,
                // the endpoint and the record id. OnLoad is called directly so the inputs are
                // built without showing the form.
                RecordForm f = (RecordForm)t.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0].Invoke(new object[] { info, "api/villager.php", id });
                Stub.Call(f, "OnLoad", EventArgs.Empty);
                Dictionary<string, Control> inputs = Stub.Field<Dictionary<string, Control>>(f, "_inputs");
                Assert.Equal("13800000001", inputs["phone"].Text);
                TileCombo 性别 = (TileCombo)inputs["gender"];
                性别.Items.Insert(0, "甲");   // 在选中项前面插入、删除，选中的仍是原来那项
                Assert.Equal("女", ((SelectOption)性别.SelectedItem).Value);
                性别.Items.RemoveAt(0);
                Assert.Equal("女", ((SelectOption)性别.SelectedItem).Value);
                inputs["phone"].Text = "13900000002";
                // Save() 发出去的内容：原记录 + 每个输入框读出的值（成功后它会弹提示框，这里直接发）
                Dictionary<string, string> payload = Api.A("id", Api.S(id));
                // Mirrors Save: the original record fields come first, then each field's ReadValue
                // overwrites its own key. The new phone number therefore reaches the server.
                foreach (KeyValuePair<string, object> kv in Stub.Field<Dictionary<string, object>>(f, "_record")) if (!payload.ContainsKey(kv.Key)) payload[kv.Key] = Json.Str(kv.Value);
                foreach (FieldDef d in Stub.Field<List<FieldDef>>(f, "_fields")) payload[d.Name] = (string)Stub.Call(f, "ReadValue", d);
                Assert.Equal("保存成功", Api.I.Call("api/villager.php", "save", payload, true).Msg);
                f.Dispose();

                ListPage p = 开<ListPage>(mf, "户籍名册");
                Stub.Field<TileInput>(p, "_kw").Text = "表单乙";
                p.RefreshData();
                Assert.Equal(new[] { "13900000002" }, 列(Stub.Field<DataGridView>(p, "_grid"), "phone"));

                // Id 0 opens an empty new record. Save stops at the first missing required field,
                // the name.
                RecordForm nf = (RecordForm)t.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0].Invoke(new object[] { info, "api/villager.php", 0 });
                Stub.Call(nf, "OnLoad", EventArgs.Empty);
                Stub.Call(nf, "Save");
                Assert.Equal("请填写「姓名」。", Ui.最后警告);
                nf.Dispose();
            }
        }

        // 13. 删除与批量删除：按表格里选中的行取编号
        [Fact]
        public void 删除和批量删除选中的行()
        {
            for (int i = 0; i < 3; i++) 存("disabled", "name", "删除丙" + i, "id_card", 身份证(1970), "disability_type", "肢体", "status", "在册");
            using (MainForm mf = Stub.OpenMain())
            {
                ListPage p = 开<ListPage>(mf, "残疾人名册");
                Stub.Field<TileInput>(p, "_kw").Text = "删除丙";
                p.RefreshData();
                DataGridView g = Stub.Field<DataGridView>(p, "_grid");
                g.ClearSelection();
                g.Rows[0].Selected = true;
                // With only the first row selected, SelectedIds yields that one id. The two later
                // rows stay, in their original order.
                Api.I.DataDelete("disabled", ((List<int>)Stub.Call(p, "SelectedIds"))[0]);
                p.RefreshData();
                Assert.Equal(new[] { "删除丙1", "删除丙2" }, 列(g, "name"));
                g.SelectAll();
                Api.I.BatchDeleteOn("api/disabled.php", (List<int>)Stub.Call(p, "SelectedIds"));
                p.RefreshData();
                Assert.Equal(0, g.Rows.Count);
            }
        }

        // 14. 导出表格：可见列的表头与每一行做成 xlsx，用 Excel 读得回来
        [Fact]
        public void 名册表格导出成能打开的xlsx()
        {
            存("welfare", "name", "导出丁", "id_card", 身份证(1950), "category_main", "低保", "member_count", "2", "monthly_amount", "650", "status", "在册");
            using (MainForm mf = Stub.OpenMain())
            {
                ListPage p = 开<ListPage>(mf, "兜底保障名册");
                Stub.Field<TileInput>(p, "_kw").Text = "导出丁";
                p.RefreshData();
                DataGridView g = Stub.Field<DataGridView>(p, "_grid");
                List<DataGridViewColumn> cols = g.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
                // The workbook is built from visible headers and the cells as the grid displays
                // them. The export therefore holds formatted text such as "2 人" and "650.00", not
                // the stored numbers.
                byte[] b = Xlsx.Build("兜底保障名册", "兜底保障名册", cols.Select(c => c.HeaderText).ToList(),
                    g.Rows.Cast<DataGridViewRow>().Select(r => cols.Select(c => Convert.ToString(r.Cells[c.Index].Value)).ToList()).ToList());
                IDictionary<string, object> row = 读表(b).Single();
                Assert.Equal("导出丁", row["姓名"]);
                Assert.Equal("2 人", row["保障人数"]);
                Assert.Equal("650.00", row["月金额"]);
            }
        }

        // 15. 保险：年度下拉（当年总在、新的在前）、明细与统计、一人一行的汇总、导出
        [Fact]
        public void 保险清单按年度列出统计汇总并导出()
        {
            string 今年 = DateTime.Now.Year.ToString();
            using (MainForm mf = Stub.OpenMain())
            {
                TileCombo year = Stub.Field<TileCombo>(开<FarmPage>(mf, "小麦保险投保清单"), "_year");
                // With no policies yet, the year list holds only the current year.
                Assert.Equal(1, year.Items.Count);   // 还没有保单：只有当年，一项的下拉也要能展开、选中
                Exception 错 = null;
                // Errors from UI event handlers go to Application.ThreadException, not to the
                // test, so they are captured here and asserted null after the click.
                System.Threading.ThreadExceptionEventHandler 记 = (s, e) => 错 = e.Exception;
                Application.ThreadException += 记;
                try
                {
                    Stub.Call(year, "展开");
                    // The short DoEvents loop lets the popup form open before the test looks for
                    // it.
                    for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                    ListBox 列表 = (ListBox)Application.OpenForms.OfType<弹出列表>().Single().Controls[0];
                    // The first item must fit inside the list's client area, and clicking it must
                    // close the popup and select the current year.
                    Assert.True(列表.GetItemRectangle(0).Bottom <= 列表.ClientSize.Height);
                    Stub.Call(列表, "OnClick", EventArgs.Empty);
                    Assert.Null(错);
                    Assert.Empty(Application.OpenForms.OfType<弹出列表>());
                    Assert.Equal(今年, ((SelectOption)year.SelectedItem).Value);
                }
                finally { Application.ThreadException -= 记; }
            }
            string 戊 = 身份证(1966);
            存("insurance_wheat", "crop", "小麦", "year", "2023", "name", "保险戊", "id_card", 戊, "insured_mu", "1");
            // Wheat gets one 2023 policy and two 2024 plots; corn gets one 2024 policy for the
            // same person.
            存("insurance_wheat", "crop", "小麦", "year", "2024", "name", "保险戊", "id_card", 戊, "plot_code", "P1", "insured_mu", "2.5", "premium_total", "30", "premium_farmer", "6");
            存("insurance_wheat", "crop", "小麦", "year", "2024", "name", "保险戊", "id_card", 戊, "plot_code", "P2", "insured_mu", "1.5", "premium_total", "18", "premium_farmer", "3.6");
            int 玉米 = 存("insurance_corn", "crop", "玉米", "year", "2024", "name", "保险戊", "id_card", 戊, "insured_mu", "9");
            using (MainForm mf = Stub.OpenMain())
            {
                FarmPage p = 开<FarmPage>(mf, "小麦保险投保清单");
                Stub.Field<TileInput>(p, "_kw").Text = "保险戊";
                p.RefreshData();
                TileCombo year = Stub.Field<TileCombo>(p, "_year");
                List<string> years = Enumerable.Range(0, year.Items.Count).Select(i => ((SelectOption)year.Items[i]).Value).ToList();
                // The year list puts the current year first, then years that have policies, newest
                // first.
                Assert.Equal(new[] { 今年, "2024", "2023" }, years);
                year.SelectedIndex = years.IndexOf("2024");
                DataGridView g = Stub.Field<DataGridView>(p, "_grid");
                Assert.Equal(new[] { "2.50 亩", "1.50 亩" }, 列(g, "insured_mu"));
                Dictionary<string, object> sum = Api.I.SummaryOf("insurance_wheat", (Dictionary<string, string>)Stub.Call(p, "BuildQuery"));
                Assert.Equal("2", Json.Get(sum, "records"));
                // Only the 2024 wheat rows count: 2 records, farmer premium 6 + 3.6 = 9.6.
                Assert.Equal("9.6", Json.Get(sum, "premium_farmer"));

                // Index 1 switches to one row per person: 2 plots and premium total 30 + 18 =
                // 48.00. The stat strip switches to summary figures.
                Stub.Field<TileCombo>(p, "_view").SelectedIndex = 1;
                Assert.Equal(new[] { "2" }, 列(g, "plots"));
                Assert.Equal(new[] { "48.00" }, 列(g, "premium_total"));
                StatCard 首张 = Stub.Field<List<StatCard>>(Stub.Field<StatStrip>(p, "_stats"), "_cards")[0];
                Assert.Equal("投保人数", Stub.Field<Label>(首张, "_title").Text);   // 汇总视图换成汇总的统计项

                byte[] x = Api.I.DataExportBytes("insurance", "export", (Dictionary<string, string>)Stub.Call(p, "BuildQuery"));
                Assert.Equal(new[] { "P1", "P2" }, 读表(x).Select(r => (string)r["地块编码"]));
                // The delete call carries no crop. The log entry must still name the corn roster,
                // which the last log row shows.
                Api.I.DataDelete("insurance_corn", 玉米);   // 删除不带 crop，操作日志仍记到玉米那一册
                lock (TalviraStub.Db.Lock) Assert.Equal("玉米保险投保清单", (string)TalviraStub.Db.Rows("logs").Last()["module"]);
            }
        }

        // 16. 社保卡：登记、统计、清空、导出
        [Fact]
        public void 社保卡登记统计清空和导出()
        {
            int a = 村民("社保己甲", 身份证(1975)), b = 村民("社保己乙", 身份证(1976));
            using (MainForm mf = Stub.OpenMain())
            {
                BankPage p = 开<BankPage>(mf, "社保卡名册");
                int done = Json.GetInt(Api.I.BankStats("正常"), "done");
                Api.I.BankSave(a, "中国农业银行", "6228480000001");
                Api.I.BankSave(b, "", "6228480000002");
                Stub.Field<TileInput>(p, "_kw").Text = "社保己";
                p.RefreshData();
                DataGridView g = Stub.Field<DataGridView>(p, "_grid");
                Assert.Equal(new[] { "6228480000001", "6228480000002" }, 列(g, "bank_card"));
                Dictionary<string, object> st = Api.I.BankStats("正常");
                Assert.Equal(done + 2, Json.GetInt(st, "done"));
                Assert.Equal(Json.GetInt(st, "total") - done - 2, Json.GetInt(st, "todo"));
                Api.I.BankClearOne(a);
                // Clears one card singly and one in a batch, then re-registers one. An export
                // filtered to registered cards yields only the new number.
                Api.I.BankClear(new List<int> { b });
                p.RefreshData();
                Assert.Equal(new[] { "未登记", "未登记" }, 列(g, "bank_card"));
                Api.I.BankSave(a, "", "6228480000003");
                byte[] x = Api.I.DataExportBytes("villager", "bank_export", Api.A("keyword", "社保己", "bank_state", "已登记"));
                Assert.Equal(new[] { "6228480000003" }, 读表(x).Select(r => (string)r["社保卡号"]));
            }
        }

        // 17. 家庭户：找人命中整户，成员、导出、整户删除
        [Fact]
        public void 家庭户列出成员导出并整户删除()
        {
            // The wife is saved before the head. The member list must still put the head first.
            村民("户庚妻", 身份证(1971), "household_no", "H-017", "relation", "配偶", "gender", "女");
            村民("户庚", 身份证(1970), "household_no", "H-017", "relation", "户主", "gender", "男", "address", "幸福村 8 号");
            村民("户庚子", 身份证(1995), "household_no", "H-017", "relation", "子", "gender", "男");
            using (MainForm mf = Stub.OpenMain())
            {
                HouseholdPage p = 开<HouseholdPage>(mf, "家庭户");
                Stub.Field<TileInput>(p, "_kw").Text = "户庚子";
                p.RefreshData();
                DataGridView g = Stub.Field<DataGridView>(p, "_grid");
                // Searching a member's name returns the whole household: 3 members, 2 men, 1
                // woman, with the head's name and address.
                Assert.Equal(new[] { "H-017", "户庚", "3", "2", "1", "幸福村 8 号" },
                    new[] { "household_no", "household_head", "member_count", "male_count", "female_count", "address" }.Select(c => 列(g, c)[0]));
                Assert.Equal(new[] { "户庚", "户庚妻", "户庚子" }, Api.I.HouseholdMembers("H-017").Rows().Select(r => Json.Get(Json.Obj(r), "name")));
                // Export uses the page's own query, so it contains all three members.
                byte[] x = Api.I.DataExportBytes("villager", "export", (Dictionary<string, string>)Stub.Call(p, "BuildQuery"));
                Assert.Equal(3, 读表(x).Count);
                Api.I.HouseholdDelete("H-017");
                p.RefreshData();
                Assert.Equal(0, g.Rows.Count);
            }
        }

        // 规则：下拉筛选与年龄段（schema 的 param_from/param_to），默认的「正常」状态，党龄与户籍状态
        [Fact]
        public void 筛选项按下拉值和年龄段过滤()
        {
            村民("筛选辛老", 身份证(1940), "gender", "男");
            村民("筛选辛少", 身份证(2000), "gender", "女");
            int gone = 村民("筛选辛迁", 身份证(1990), "gender", "女");
            // The 1990 villager is moved out, so the default "正常" status hides them.
            Api.I.DataSave("villager", Api.A("id", Api.S(gone), "status", "迁出"));
            存("party", "name", "筛选辛老", "id_card", 身份证(1940), "party_status", "正式党员", "status", "正常", "join_date", DateTime.Today.AddYears(-30).ToString("yyyy-MM-dd"));
            Func<string[], string[]> 名 = kv => Api.I.Data("villager", Api.A(new[] { "keyword", "筛选辛" }.Concat(kv).ToArray())).Rows().Select(r => Json.Get(Json.Obj(r), "name")).ToArray();
            // With no status filter the API returns all three people. "全部" keeps the moved-out
            // woman, while "正常" with age_to 40 leaves only the person born in 2000.
            Assert.Equal(new[] { "筛选辛老", "筛选辛少", "筛选辛迁" }, 名(new string[0]));
            Assert.Equal(new[] { "筛选辛少", "筛选辛迁" }, 名(new[] { "gender", "女", "status", "全部" }));
            Assert.Equal(new[] { "筛选辛少" }, 名(new[] { "status", "正常", "age_to", "40" }));
            Assert.Equal(new[] { "筛选辛老" }, 名(new[] { "age_from", "60" }));
            using (MainForm mf = Stub.OpenMain())
            {
                ListPage p = 开<ListPage>(mf, "户籍名册");
                Stub.Field<TileInput>(p, "_kw").Text = "筛选辛";
                p.RefreshData();
                // The page applies status "正常" by default, so its total is 2 where the bare API
                // call gave 3.
                Assert.Equal(2, Stub.Field<int>(p, "_total"));   // 人员状态默认「正常」
                Dictionary<string, object> party = Json.Obj(Api.I.Data("party", Api.A("keyword", "筛选辛老")).Rows()[0]);
                // The join date is exactly 30 years back, so the party age reads "30年".
                Assert.Equal("30年", Json.Get(party, "party_age_text"));
            }
        }

        // 规则：必填项、数字项由服务端把关；只存字段定义里的字段；新建时所有必填都要有
        [Fact]
        public void 保存只收字段定义里的字段且查必填()
        {
            ApiException e = Assert.Throws<ApiException>(() => Api.I.DataSave("villager", Api.A("name", "必填壬", "status", "正常")));
            // A new record without the ID number fails the required check. A non-numeric area
            // fails the number check.
            Assert.Equal("请填写「公民身份号码」", e.Message);
            e = Assert.Throws<ApiException>(() => 存("land", "name", "必填壬", "id_card", 身份证(1960), "plot_code", "X1", "contract_mu", "两亩"));
            Assert.Equal("「合同面积（亩）」要填数字", e.Message);
            // The unknown key "secret" is dropped. The supplied age_text is replaced by the age
            // worked out from the ID number.
            int id = 村民("必填壬", 身份证(1960), "age_text", "99岁", "secret", "x");
            Dictionary<string, object> row = Api.I.DataGet("villager", id);
            Assert.False(row.ContainsKey("secret"));
            Assert.Equal((DateTime.Today.Year - 1960) + "岁", Json.Get(row, "age_text"));
            // An update whose name is only a space counts as empty and is refused.
            e = Assert.Throws<ApiException>(() => Api.I.DataSave("villager", Api.A("id", Api.S(id), "name", " ")));
            Assert.Equal("请填写「姓名」", e.Message);
        }

        // 规则：土地 / 保险按身份证号关联到户籍名册里的人；没关联的不能套打
        [Fact]
        public void 土地按身份证号关联村民()
        {
            string 癸 = 身份证(1958);
            int vid = 村民("关联癸", 癸);
            int linked = 存("land", "name", "关联癸", "id_card", 癸, "plot_code", "G-1", "bound_east", "河", "bound_north", "路");
            存("land", "name", "关联癸外", "id_card", 身份证(1959), "plot_code", "G-2");
            // Saving land with a roster person's ID number stores that person's id as villager_id.
            // The second plot's ID number matches no villager.
            Assert.Equal(vid, Json.GetInt(Api.I.DataGet("land", linked), "villager_id"));
            using (MainForm mf = Stub.OpenMain())
            {
                FarmPage p = 开<FarmPage>(mf, "土地确权明细");
                Stub.Field<TileInput>(p, "_kw").Text = "关联癸";
                p.RefreshData();
                DataGridView g = Stub.Field<DataGridView>(p, "_grid");
                // The boundary column joins the east and north sides with an ideographic space.
                Assert.Equal("东：河\u3000北：路", 列(g, "_bound")[0]);
                g.CurrentCell = g.Rows[1].Cells[0];
                // Printing the second, unlinked plot is refused with a warning.
                Stub.Call(p, "Print");
                Assert.Contains("没有关联到户籍名册", Ui.最后警告);
            }
        }

        // 规则：土地汇总一户一行（承包方编码），统计数字跟着筛选走
        [Fact]
        public void 土地汇总按承包方归并并合计面积()
        {
            存("land", "name", "合计子", "id_card", 身份证(1961), "contractor_code", "C-900", "plot_code", "A1", "contract_mu", "1.25", "measured_mu", "1.3", "village_group", "第一村民小组");
            存("land", "name", "合计子", "id_card", 身份证(1961), "contractor_code", "C-900", "plot_code", "A2", "contract_mu", "2", "village_group", "第一村民小组");
            存("land", "name", "合计丑", "id_card", 身份证(1962), "contractor_code", "C-901", "plot_code", "A3", "contract_mu", "4", "village_group", "第二村民小组");
            // Plots are grouped by contractor code. C-900 has 2 plots, contract area 1.25 + 2 =
            // 3.25, and measured area 1.3, because only one plot has a measured value.
            List<object> rows = Api.I.GroupList("land", 0, Api.A("keyword", "合计"), 1, 20).Rows();
            Dictionary<string, object> a = Json.Obj(rows[0]);
            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "C-900", "2", "3.25", "1.3" }, new[] { "contractor_code", "plots", "contract_mu", "measured_mu" }.Select(k => Json.Get(a, k)));
            // Filtering the summary to the first village group keeps only C-900: 1 household, 2
            // plots, 3.25 mu.
            Dictionary<string, object> s = Api.I.SummaryOf("land", Api.A("keyword", "合计", "village_group", "第一村民小组"));
            Assert.Equal(new[] { "1", "2", "3.25" }, new[] { "households", "plots", "contract_mu" }.Select(k => Json.Get(s, k)));
        }
    }
}
