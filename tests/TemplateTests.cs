/*
 * Drives the print-template client against the shared stub: the template page, editor,
 * placeholder-field form, picker, print form and preview, plus the pure layout code in
 * PrintEngine, Paper and PrintSheet. 模板 imports the factory templates and looks one up by exact
 * name. 表 calls the internal TemplatePayload.Build to turn TemplateGet's record into a full save
 * payload. 村民 and 设置 write straight into the stub's Db. Tests that change a template or setting
 * put it back, because later tests find templates by the same names and expect their factory
 * content.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Talvira;
using Xunit;

namespace Talvira.Tests
{
    // 打印模板与套打：模板页、编辑器、占位字段、选模板、套打窗、打印预览，连着替身的 api/template.php。
    [Collection("stub")]
    public sealed class TemplateTests
    {
        // 出厂模板导入（已有的跳过），按名称取编号
        static int 模板(string name)
        {
            // Called on every lookup, so a template that an earlier test deleted is brought back
            // before the search.
            Api.I.TemplateImportBuiltin(false);
            foreach (object o in Api.I.TemplateList(Api.A("keyword", name, "limit", "50")).Rows())
                if (Json.Get(Json.Obj(o), "name") == name) return Json.GetInt(Json.Obj(o), "id", 0);
            return 0;
        }

        // 模板整条参数（客户端 TemplatePayload.Build，程序集内部类）
        static Dictionary<string, string> 表(int id)
        {
            // Build is static, so it is invoked with a null target.
            MethodInfo b = typeof(PrintForm).Assembly.GetType("Talvira.TemplatePayload").GetMethod("Build");
            return (Dictionary<string, string>)b.Invoke(null, new object[] { Api.I.TemplateGet(id) });
        }

        static int 村民(string name, string card)
        {
            // Goes straight into Db with site 1, the admin's site. Returns the new row's id.
            return (int)TalviraStub.Db.Insert("villager", new JObject { ["name"] = name, ["id_card"] = card, ["gender"] = "女",
                ["village_group"] = "第三组", ["household_no"] = "0301", ["address"] = "幸福村三组8号", ["phone"] = "13800000000", ["site_id"] = 1 })["id"];
        }

        static void 设置(string key, string value)
        {
            // Removes any existing row for this key first, so a site never holds two values. A
            // null value leaves the key unset, and the server's fallback applies.
            TalviraStub.Db.Delete("settings", r => (int)r["site_id"] == 1 && (string)r["key"] == key);
            if (value != null) TalviraStub.Db.Insert("settings", new JObject { ["site_id"] = 1, ["key"] = key, ["value"] = value });
        }

        // 19：从名册一行「打印证明」：选模板窗列出启用的模板，选定后套打窗带出这个村民
        [Fact]
        public void 打印证明_选模板后套打窗填好村民的值()
        {
            int id = 模板("村民身份证明");
            int vid = 村民("证明甲", "410101199203041225");
            // The picker's form is a private nested type. It is built with its title text as the
            // constructor's only argument.
            Type t = typeof(TemplatePicker).GetNestedType("TemplatePickForm", BindingFlags.NonPublic);
            using (Form pick = (Form)Activator.CreateInstance(t, "为「证明甲」套打"))
            {
                DataGridView g = Stub.Field<DataGridView>(pick, "_grid");
                DataGridViewRow row = g.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == "村民身份证明");
                g.CurrentCell = row.Cells[1];
                // 确定 reads the current row, so CurrentCell must point at the chosen template
                // first.
                Stub.Call(pick, "确定");
                Assert.Equal(id, Stub.Field<int>(pick, "PickedId"));
            }
            using (PrintForm pf = new PrintForm(id, "villager", vid))
            {
                Dictionary<string, string> v = Stub.Field<Dictionary<string, string>>(pf, "_values");
                Assert.Equal("证明甲", v["姓名"]);
                Assert.Equal("1992年3月4日", v["出生日期"]);
                Assert.Equal("第三组", Stub.Field<Dictionary<string, TileInput>>(pf, "_inputs")["村民小组"].Text);
                Assert.NotNull(Stub.Field<PictureBox>(pf, "_paper").Image);
                // Index 1 is the source selected when the form is opened with the "villager"
                // source.
                Assert.Equal(1, Stub.Field<TileCombo>(pf, "_sourceBox").SelectedIndex);
            }
        }

        // 20：模板页列表、统计条与筛选（分类 / 状态 / 来源 / 关键字）
        [Fact]
        public void 模板页列出并筛选模板()
        {
            int id = 模板("村民会议通知");
            // Disabled before the page opens, so the first load shows it as 停用. The finally block
            // toggles it back on.
            Api.I.TemplateToggle(id);                                  // 停用
            MainForm mf = Stub.OpenMain();
            try
            {
                TemplatePage p = (TemplatePage)Stub.Open(mf, "打印模板");
                DataGridView g = Stub.Field<DataGridView>(p, "_grid");
                Assert.Contains("出厂内置", Stub.Field<Label>(p, "_statLabel").Text);
                Assert.Contains(g.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[1].Value == "村民会议通知" && (string)r.Cells[8].Value == "停用");
                TileCombo cat = Stub.Field<TileCombo>(p, "_cat");
                for (int i = 0; i < cat.Items.Count; i++) if (((SelectOption)cat.Items[i]).Value == "通知书") cat.SelectedIndex = i;
                // Index 1 limits the list to enabled templates, so the disabled one drops out.
                Stub.Field<TileCombo>(p, "_status").SelectedIndex = 1;    // 只看启用
                p.RefreshData();
                Assert.DoesNotContain(g.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[1].Value == "村民会议通知");
                Stub.Field<TileCombo>(p, "_status").SelectedIndex = 0;
                Stub.Field<TileCombo>(p, "_builtin").SelectedIndex = 1;
                Stub.Field<TileInput>(p, "_kw").Text = "会议";
                p.RefreshData();
                Assert.Equal("村民会议通知", (string)g.Rows[0].Cells[1].Value);
                // Category 通知书 from above, any status, builtin index 1 and keyword 会议 together
                // leave exactly one row.
                Assert.Equal(1, g.Rows.Count);
                Assert.Contains("出厂内置", (string)g.Rows[0].Cells[6].Value);
                // id "0" makes the save create a copy. The statistics label must then match the
                // server's count, with limit 500 covering all templates.
                Dictionary<string, string> m = 表(id); m["id"] = "0"; m["name"] = "统计用副本"; Api.I.TemplateSave(m);
                p.RefreshData();                                                                   // 统计条跟着刷新
                Assert.Contains("模板共 " + Api.I.TemplateList(Api.A("limit", "500")).Count + " 个", Stub.Field<Label>(p, "_statLabel").Text);
                Api.I.TemplateDelete(模板("统计用副本"));
            }
            finally { Api.I.TemplateToggle(id); mf.Dispose(); }
        }

        // 21：编辑器新增模板：占位字段清单、村里的落款带进来、字段标黄 / 对不上的标红，保存后可取回
        [Fact]
        public void 编辑器新增模板并标出字段()
        {
            // Set before the editor is built, so the new template's sign field starts with the
            // site's sign name. Cleared again at the end.
            设置("sign_name", "幸福村村民委员会");
            using (TemplateEditorForm f = new TemplateEditorForm(0, new List<SelectOption> { new SelectOption { Value = "证明", Text = "证明" } }))
            {
                Assert.Contains("姓名", Stub.Field<HashSet<string>>(f, "_fieldKeys"));
                Assert.Equal("幸福村村民委员会", Stub.Field<TextBox>(f, "_signOrg").Text);
                Stub.Field<TextBox>(f, "_name").Text = "测试新模板";
                Stub.Field<TileCombo>(f, "_cat").SelectedIndex = 1;
                RichTextBox body = Stub.Field<RichTextBox>(f, "_content");
                // Line wrapping is only worked out once the window is shown.
                f.Show();                                                        // 折行要等窗口显示出来
                body.Text = string.Concat(Enumerable.Repeat("兹证明{{姓名}}，", 12));   // 一行放不下，要折行
                Stub.Call(f, "刷新正文高亮");
                Assert.Equal(0, body.GetLineFromCharIndex(9));                   // 标色的字段后面不另起一行（Mono）
                body.Text = "兹证明{{姓名}}住{{住址}}。";
                Stub.Call(f, "刷新正文高亮");
                Assert.Contains("共使用 2 个占位字段：姓名、住址", Stub.Field<Label>(f, "_contentTip").Text);
                body.Text += "{{没有这字段}}";
                Stub.Call(f, "刷新正文高亮");
                // A key not in _fieldKeys is listed as unmatched in the tip label.
                Assert.Contains("对不上（正文里已标红）：没有这字段", Stub.Field<Label>(f, "_contentTip").Text);
                // Save closes with OK even though one placeholder does not match.
                Stub.Call(f, "Save");
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
            int id = 模板("测试新模板");
            Dictionary<string, object> t = Api.I.TemplateGet(id);
            Assert.Equal("证明", Json.Get(t, "category"));
            // The editor's backup option starts checked, so the saved template already has a
            // backup version.
            Assert.Equal(1, Json.GetInt(t, "has_default", 0));             // 默认勾着「同时备份」
            using (TemplateEditorForm f = new TemplateEditorForm(id, new List<SelectOption>()))
                Assert.Contains("{{住址}}", Stub.Field<RichTextBox>(f, "_content").Text);
            Api.I.TemplateDelete(id);
            设置("sign_name", null);
        }

        // 22：复制、删除、批量删除、启停、导入出厂、恢复出厂内容、恢复备份、存为出厂版本、设/取消内置
        [Fact]
        public void 模板维护动作()
        {
            List<int> all = Api.I.TemplateList(Api.A("limit", "500")).Rows().Select(o => Json.GetInt(Json.Obj(o), "id", 0)).ToList();
            // Removes every template, so the import below must report exactly four added.
            if (all.Count > 0) Api.I.TemplateBatchDelete(all);
            Dictionary<string, object> r = Api.I.TemplateImportBuiltin(false).Map();
            Assert.Equal(4, Json.GetInt(r, "added", 0));
            int id = 模板("家庭收入证明");

            Dictionary<string, string> m = 表(id);   // 复制一份（TemplatePage.Copy 的做法）
            // The copy must not inherit the builtin flag or ask for backup and factory saves.
            m["id"] = "0"; m["name"] = "家庭收入证明 - 副本"; m["is_builtin"] = "0"; m["save_default"] = "0"; m["save_factory"] = "0";
            Api.I.TemplateSave(m);
            int copy = 模板("家庭收入证明 - 副本");
            Assert.Equal(0, Json.GetInt(Api.I.TemplateGet(copy), "is_builtin", 1));
            // The same payload again has a name that now exists.
            Assert.Throws<ApiException>(() => Api.I.TemplateSave(m));                  // 重名
            // The copy was saved without a backup version, so restoring to the backup fails.
            Assert.Contains("备份版本", Assert.Throws<ApiException>(() => Api.I.TemplateRestoreDefault(copy)).Message);

            m = 表(id);
            // save_default "1" stores this body as the backup. The next save changes the body
            // without touching the backup, which marks the template customized.
            m["content"] = "改过的正文"; m["save_default"] = "1";
            Api.I.TemplateSave(m);
            m["content"] = "又改了一次"; m["save_default"] = "0";
            Api.I.TemplateSave(m);
            Assert.Equal(1, Json.GetInt(Api.I.TemplateGet(id), "customized", 0));
            // Restoring the backup brings back the first body, not the latest one.
            Api.I.TemplateRestoreDefault(id);
            Assert.Equal("改过的正文", Json.Get(Api.I.TemplateGet(id), "content"));
            Api.I.TemplateRestoreBuiltin(id);
            // Restoring factory content brings back the shipped body with its amount field.
            Assert.Contains("{{金额大写}}", Json.Get(Api.I.TemplateGet(id), "content"));

            m = 表(id);
            m["content"] = "本村出厂版"; Api.I.TemplateSave(m);
            // Saves the current body as this template's factory version. Passing only the id
            // clears nothing, so the name stays.
            Api.I.TemplateSaveAs(id, true);
            Assert.Equal("家庭收入证明", Json.Get(Api.I.TemplateGet(id), "name"));           // 只带 id：什么都不清空
            r = Api.I.TemplateImportBuiltin(true).Map();
            // Import with overwrite updates three of the four factory templates and keeps one. The
            // restore below shows the kept one is this template with its own factory version.
            Assert.Equal(new[] { 0, 3, 0, 1 }, new[] { "added", "updated", "skipped", "kept" }.Select(k => Json.GetInt(r, k, -1)));
            Api.I.TemplateRestoreBuiltin(id);
            Assert.Equal("本村出厂版", Json.Get(Api.I.TemplateGet(id), "content"));

            Api.I.TemplateToggle(id);
            Assert.Equal(0, Json.GetInt(Api.I.TemplateGet(id), "status", 1));
            Api.I.TemplateToggle(id);
            Api.I.TemplateBuiltin(id, true);
            // After the call with true the flag reads 0. The call with false follows.
            Assert.Equal(0, Json.GetInt(Api.I.TemplateGet(id), "is_builtin", 1));
            Api.I.TemplateBuiltin(id, false);
            Api.I.TemplateDelete(copy);
            Assert.Throws<ApiException>(() => Api.I.TemplateGet(copy));
            Api.I.TemplateBatchDelete(new List<int> { id, 模板("临时救助申请书") });
            // Only the two deleted factory templates are missing, so import adds exactly two.
            Assert.Equal(2, Json.GetInt(Api.I.TemplateImportBuiltin(false).Map(), "added", 0));   // 删掉的两个又导回来
        }

        // 23：占位字段管理：新增、改名、设为内置后不能删、取消内置后删除
        [Fact]
        public void 占位字段增改删()
        {
            using (TemplateFieldsForm f = new TemplateFieldsForm())
            {
                DataGridView g = Stub.Field<DataGridView>(f, "_grid");
                // Row count before the new field is added. The final check expects it again after
                // the delete.
                int n = g.Rows.Count;
                Api.I.TemplateFieldSave(0, "承包面积", "亩", 0);
                // A custom field may not reuse a builtin name, and a name with a space is refused.
                Assert.Throws<ApiException>(() => Api.I.TemplateFieldSave(0, "姓名", "", 0));     // 与内置重名
                Assert.Throws<ApiException>(() => Api.I.TemplateFieldSave(0, "有 空格", "", 0));
                Stub.Call(f, "Fetch");
                Assert.Equal(n + 1, g.Rows.Count);
                DataGridViewRow row = g.Rows[g.Rows.Count - 1];
                Assert.Equal("自定义", (string)row.Cells[2].Value);
                int id = Json.GetInt(Json.Obj(Stub.Field<List<object>>(f, "_rows").Last()), "id", 0);
                // Sorting reorders the grid so row positions no longer follow _rows. Current must
                // still return the record of the selected row.
                g.Sort(g.Columns[2], ListSortDirection.Descending);                              // 点「来源」表头排序：自定义的排到前头
                g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "承包面积").Cells[0];
                Assert.Equal(id, Json.GetInt((Dictionary<string, object>)Stub.Call(f, "Current"), "id", 0));   // 改 / 删的是选中的这一行
                Api.I.TemplateFieldSave(id, "承包地面积", "亩", 0);
                Api.I.TemplateFieldBuiltin(id, false);
                // After the call with false the delete is refused. After the call with true on the
                // next line, it goes through.
                Assert.Throws<ApiException>(() => Api.I.TemplateFieldDelete(id));
                Api.I.TemplateFieldBuiltin(id, true);
                Stub.Call(f, "Fetch");
                Assert.Equal("承包地面积", (string)g.Rows[g.Rows.Count - 1].Cells[0].Value);
                Api.I.TemplateFieldDelete(id);
                Stub.Call(f, "Fetch");
                Assert.Equal(n, g.Rows.Count);
            }
        }

        // 24：套打：手工填、按名册找人换人、改版式重画并存为模板默认、打印预览逐页
        [Fact]
        public void 套打找人改版式并预览()
        {
            int id = 模板("临时救助申请书");
            村民("套打乙", "410101195001010011");
            using (PrintForm pf = new PrintForm(id, "blank", 0))
            {
                // This template does not print today's date, so the blank source leaves the date
                // empty for handwriting.
                Assert.Equal("", Stub.Field<Dictionary<string, string>>(pf, "_values")["日期"]);   // 不打印当天日期的模板：日期留手写
                // The paper's right edge must fall inside the preview host's width.
                Assert.InRange(Stub.Field<PictureBox>(pf, "_paper").Right, 1, Stub.Field<Panel>(pf, "_previewHost").ClientSize.Width);   // 纸居中放在预览区里
                Stub.Field<TileCombo>(pf, "_sourceBox").SelectedIndex = 1;
                TextBox 找 = Stub.Field<TextBox>(Stub.Field<TileInput>(pf, "_search"), "_edit");
                // OnEnter is called directly because Focused can still be false on entry. The hint
                // must clear anyway, so the appended text is not added after it.
                Stub.Call(找, "OnEnter", EventArgs.Empty);   // Mono 下进框时 Focused 还是 false：提示照样撤掉，敲的字不接在提示后面
                找.AppendText("套打乙");
                Stub.Call(pf, "SearchPeople");
                ListBox hits = Stub.Field<ListBox>(pf, "_hits");
                Assert.StartsWith("套打乙", (string)hits.Items[0]);
                // Picks the person from _hits, which SearchPeople filled. The form's values then
                // carry that person's name.
                Stub.Call(pf, "PickPerson");
                Assert.Equal("套打乙", Stub.Field<Dictionary<string, string>>(pf, "_values")["姓名"]);
                // Setting Text on the inner edit box raises the same change event as typing, which
                // redraws _doc.
                TextBox 落款 = Stub.Field<TextBox>(Stub.Field<Dictionary<string, TileInput>>(pf, "_inputs")["落款"], "_edit");   // 像手敲一样触发改动
                落款.Text = "临时落款";
                Assert.StartsWith("临时落款", Stub.Field<PrintEngine.Doc>(pf, "_doc").Sign1);
                落款.Text = "";                                                                  // 又清空：纸面不再留着刚才的落款
                // Clearing the box must also clear the sign line, not keep the last non-empty
                // value.
                Assert.DoesNotContain("临时落款", Stub.Field<PrintEngine.Doc>(pf, "_doc").Sign1);
                Stub.Field<NumericUpDown>(pf, "_bodySize").Value = 26;
                Assert.Contains("正文 26 磅", Stub.Field<Label>(pf, "_status").Text);
                PrintEngine.Doc d = Stub.Field<PrintEngine.Doc>(pf, "_doc");
                Dictionary<string, string> m = 表(id);    // SaveLayout 确认后的那几步
                // Api.S converts the body size for the payload. save_default "1" stores the layout
                // as the template default, and print data then reports 26.
                m["body_font_size"] = Api.S(d.BodyFont); m["save_default"] = "1";
                Api.I.TemplateSave(m);
                Assert.Equal(26, Json.GetInt(Json.Sub(Api.I.TemplatePrintData(id, "blank", 0, null), "layout"), "字号", 0));
                // Thirty paragraphs of over fifty characters each are enough for several pages,
                // which the zoom check needs.
                d.Content = string.Join("\r\n", Enumerable.Range(1, 30).Select(i => "第" + i + "段，" + new string('字', 50)));
                using (PrintPreviewForm pv = new PrintPreviewForm(d, ""))
                {
                    // The preview renders one bitmap per layout page.
                    Assert.Equal(Paper.LayoutOf(d).Pages, Stub.Field<List<Bitmap>>(pv, "_pages").Count);
                    List<Control> 旧页 = Stub.Field<FlowLayoutPanel>(pv, "_flow").Controls.Cast<Control>().ToList();
                    Stub.Call(pv, "SetZoom", 0.5f);   // 缩小：多页时旧的每一页都撤下，不留拿着已释放位图的页
                    // Needs at least two old page controls. Each must be disposed after zooming,
                    // so no control keeps a bitmap that was already released.
                    Assert.True(旧页.Count >= 2 && 旧页.All(c => c.IsDisposed));
                }
            }
            // Puts back the factory layout and body after the saved default above.
            Api.I.TemplateRestoreBuiltin(id);
        }

        // 规则：占位字段的填法（下划线、留空不可见、不带下划线的键、空白归并、金额大写自动算）
        [Fact]
        public void 占位字段填充规则()
        {
            PrintEngine.Doc d = new PrintEngine.Doc();
            d.Content = "甲 {{姓名}} 乙{{住址}}丙{{日期}}丁{{金额大写}}戊{{租金大写}}";
            // The name has outer spaces and an inner full-width space. The address is only a
            // full-width space. 金额 is set, but 金额大写 is not.
            d.Values["姓名"] = "  张　三 "; d.Values["住址"] = "　"; d.Values["日期"] = "2026年1月2日"; d.Values["金额"] = "12.5";
            List<PrintEngine.Seg> s = d.BuildLines()[0].Segs;
            Assert.Equal(new[] { "甲", "张 三", "乙", "住址", "丙", "2026年1月2日", "丁", "壹拾贰元伍角", "戊", "租金大写" }, s.Select(x => x.Text));
            // Filled fields are underlined and blank ones are invisible, except 日期, which has a
            // value but no underline.
            Assert.True(s[1].Underline && s[3].Invisible && !s[5].Underline && s[7].Underline && s[9].Invisible);
            d.Underline = false;
            Assert.False(d.BuildLines()[0].Segs[1].Underline);
            // One content line gives one built line. The blank line between "a" and "b" gives an
            // Empty line at index 1.
            Assert.True(d.BuildLines().Count == 1 && new PrintEngine.Doc { Content = "a\r\n\r\nb" }.BuildLines()[1].Empty);
        }

        [Fact]
        public void 金额写成人民币大写()
        {
            Assert.Equal("零元整", PrintEngine.AmountToChinese("0"));
            Assert.Equal("壹仟贰佰叁拾肆元伍角", PrintEngine.AmountToChinese("1234.5"));
            // Zeros inside the number become a single 零: 1005.07 gives 壹仟零伍元零柒分.
            Assert.Equal("壹仟零伍元零柒分", PrintEngine.AmountToChinese("1005.07"));
            Assert.Equal("壹拾万零伍佰元整", PrintEngine.AmountToChinese("100500"));
            Assert.Equal("壹亿元整", PrintEngine.AmountToChinese("100000000"));
            Assert.Equal("壹亿零伍佰元整", PrintEngine.AmountToChinese("100000500"));
            // 0.295 gives 叁角, so the third decimal is rounded into the second rather than cut off,
            // which would give 贰角玖分.
            Assert.Equal("叁角", PrintEngine.AmountToChinese("0.295"));
            // Negative and non-numeric input both give an empty string, not an exception.
            Assert.Equal("", PrintEngine.AmountToChinese("-3"));
            Assert.Equal("", PrintEngine.AmountToChinese("十块"));
        }

        // 规则：套打取数——版式从模板、系统参数的打印设置、本村默认依次退；村里的值和落款；名册的人
        [Fact]
        public void 套打取数的版式退路与取值()
        {
            int id = 模板("村民身份证明");
            Func<Dictionary<string, object>> pd = () => Api.I.TemplatePrintData(id, "blank", 0, null);
            // Removes these setting rows, so the layout falls back to system defaults.
            设置("print_font_size", null); 设置("print_sign_gap_lines", null);
            Dictionary<string, object> lay = Json.Sub(pd(), "layout");
            Assert.Equal("仿宋", Json.Get(Json.Sub(pd(), "template"), "font_family"));   // 和编辑器写明的「沿用默认（仿宋）」、它的纸面预览一致
            // 没有设置行时：系统参数给的默认（system.php 的定义），再没有就用编辑器写明的本村默认
            Func<string, int, int, int> 默 = (k, def, min) => { int v; return int.TryParse(TalviraStub.SystemActs.Setting(1, k), out v) && v >= min ? v : def; };
            int 字号 = 默("print_font_size", 20, 1), 行高 = 默("print_line_height", 40, 1), 间距 = 默("print_sign_gap_lines", 2, 0);
            // The sign font defaults to the body size, and 间距像素 is gap lines times line height.
            // With fallbacks of 2 and 40, that is 80.
            Assert.Equal(new[] { 字号, 行高, 默("print_title_font_size", 35, 1), 默("print_sign_font_size", 字号, 1), 间距, 间距 * 行高 },
                new[] { "字号", "行高", "标题字号", "落款字号", "落款间距", "间距像素" }.Select(k => Json.GetInt(lay, k, 0)));
            设置("print_font_size", "18"); 设置("print_sign_gap_lines", "0"); 设置("village_name", "幸福村"); 设置("sign_name", "幸福村村委会");
            Dictionary<string, object> r = pd();
            Assert.Equal(18, Json.GetInt(Json.Sub(r, "layout"), "字号", 0));
            // A gap of 0 lines is accepted, not replaced by the default.
            Assert.Equal(0, Json.GetInt(Json.Sub(r, "layout"), "落款间距", -1));
            Assert.Equal("幸福村", Json.Get(Json.Sub(r, "values"), "村名"));
            Assert.Equal("幸福村村委会", Json.Get(Json.Sub(r, "values"), "落款"));
            Assert.Contains("身份证号", Json.SubArr(r, "placeholders").Select(Json.Str));
            Dictionary<string, string> m = 表(id);
            // Values saved on the template override the site settings for both body size and the
            // sign line.
            m["body_font_size"] = "24"; m["sign_org"] = "幸福村党支部"; Api.I.TemplateSave(m);
            r = pd();
            Assert.Equal(24, Json.GetInt(Json.Sub(r, "layout"), "字号", 0));
            Assert.Equal("幸福村党支部", Json.Get(Json.Sub(r, "values"), "落款"));
            PrintEngine.Doc d = PrintEngine.Doc.From(r, null);
            // From appends （公章） to the sign organisation when building Sign1.
            Assert.Equal("幸福村党支部（公章）", d.Sign1);
            // pd has been called four times in this test, and each print-data request counts as a
            // use.
            Assert.True(Json.GetInt(Json.Sub(r, "template"), "use_count", 0) >= 3);
            Api.I.TemplateRestoreBuiltin(id);
            foreach (string k in new[] { "print_font_size", "print_sign_gap_lines", "village_name", "sign_name" }) 设置(k, null);
            // Asking for a villager id that does not exist makes the print-data call fail.
            Assert.Throws<ApiException>(() => Api.I.TemplatePrintData(id, "villager", 999999, null));
            // 客户端的退路：字号过小回到 16、行高按字号两倍、落款跟正文
            d = PrintEngine.Doc.From(Json.Obj(Json.Parse("{\"layout\":{\"字号\":3,\"行高\":0,\"落款字号\":0}}")), null);
            // A body size of 3 is too small and becomes 16. Line height 0 becomes twice the body
            // size, 32. Sign size 0 follows the body, 16.
            Assert.Equal(new[] { 16, 32, 16 }, new[] { d.BodyFont, d.LineHeight, d.SignFont });
        }

        // 规则：双落款——右边一块（上级政府、日期）与左边落款同一行起，没有落款补充时也不往上顶到正文
        [Fact]
        public void 双落款两块同一行起()
        {
            // SignGapPx 0 starts the sign blocks right after the body, which is the case where the
            // right block could ride up into it.
            PrintEngine.Doc d = new PrintEngine.Doc { Title = "证明", Content = "兹证明。", Dual = true, SignGapPx = 0,
                Sign1 = "幸福村村民委员会（公章）", Sign2 = "幸福镇人民政府", DateText = "2026年1月2日" };
            PrintEngine.Layout lay = Paper.LayoutOf(d);
            PrintEngine.Op body = lay.Ops.Last(o => o.Kind == PrintEngine.OpKind.Body);
            PrintEngine.Op s1 = lay.Ops.First(o => o.Text == d.Sign1), s2 = lay.Ops.First(o => o.Text == d.Sign2);
            Assert.Equal(s1.Y, s2.Y);
            Assert.True(s2.Y >= body.Y + body.H);
            d.Sign1 = "";
            d.SignNote = "注：仅供办事使用。";
            lay = Paper.LayoutOf(d);
            PrintEngine.Op 日期 = lay.Ops.Last(o => o.Text == d.DateText);
            // With the left sign empty and a note set, the note must start below the bottom of the
            // right block's date.
            Assert.True(lay.Ops.First(o => o.Kind == PrintEngine.OpKind.Note).Y >= 日期.Y + 日期.H);   // 左块空着时附注也不压右块的日期
        }

        // 规则：长正文分页——排版算出页数，每页只画自己的行，打印文档逐页出到最后一页
        [Fact]
        public void 长正文分页()
        {
            PrintEngine.Doc d = new PrintEngine.Doc { Name = "长文", Title = "通知", Content = string.Join("\r\n", Enumerable.Range(1, 60).Select(i => "第" + i + "段，" + new string('字', 50))) };
            PrintEngine.Layout lay = Paper.LayoutOf(d);
            Assert.True(lay.Pages >= 3);
            // The last op must land on the last page, so the page count covers every line.
            Assert.Equal(lay.Pages, lay.PageOf(lay.Ops.Last()));
            PrintSheet ps = new PrintSheet { Doc = d };
            MethodInfo begin = typeof(PrintSheet).GetMethod("OnBeginPrint", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo page = typeof(PrintSheet).GetMethod("OnPrintPage", BindingFlags.NonPublic | BindingFlags.Instance);
            // The print handlers are protected, so they are called by reflection. OnBeginPrint
            // runs first to start printing from page one.
            begin.Invoke(ps, new object[] { new PrintEventArgs() });
            int n = 0;
            using (Bitmap b = new Bitmap(794, 1123))
            using (Graphics g = Graphics.FromImage(b))
            {
                PrintPageEventArgs e;
                // Prints pages until HasMorePages is false. The cap of 20 stops the loop if it
                // never turns false.
                do { e = new PrintPageEventArgs(g, Rectangle.Empty, Rectangle.Empty, new PageSettings()); page.Invoke(ps, new object[] { e }); n++; }
                while (e.HasMorePages && n < 20);
            }
            Assert.Equal(lay.Pages, n);
        }
    }
}
