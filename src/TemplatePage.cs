/*
 * A WinForms page that lists print templates from the server API in a grid, lets the user filter
 * them, and runs one server call per button against the selected row. The constructor builds the
 * grid, the stat bar, the two-row action bar, the filter bar and the columns. Fetch is the single
 * reload path: inside Ui.Run it queries the template list and the options, then refills _rows and
 * the grid together so that a grid row index points at the same entry in _rows. Every row action
 * reads the row through Current or CurrentId, calls one Api.I method inside Ui.Run, and calls
 * Fetch again when that succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>打印模板：表格化维护用于套打的纸面文档模板。</summary>
    /// <remarks>
    /// 这一页只做维护；真正的套打在列表里选中行后点「套打」。
    /// </remarks>
    public sealed class TemplatePage : UserControl, IRefreshable
    {
        private readonly MainForm _main;
        /// <summary>
        /// One ToolTip instance serves the page; only the print button registers a tip with it.
        /// </summary>
        private readonly ToolTip _tip = new ToolTip();

        private FlowLayoutPanel _filterBar;
        private FlowLayoutPanel _actionBar;
        private FlowLayoutPanel _actionBar2;
        private DataGridView _grid;
        private TileInput _kw;
        private TileCombo _cat, _status, _builtin;
        private Label _countLabel;
        private Label _statLabel;
        private Button _btnPrint;

        /// <summary>
        /// Raw JSON rows in the same order as the grid rows. Current and SelectedIds look up an
        /// entry here by the grid row index, so the two lists must always be cleared and filled
        /// together.
        /// </summary>
        private readonly List<object> _rows = new List<object>();
        /// <summary>
        /// Category options from the server. They are filled on the first fetch that finds this
        /// list empty and are passed to every TemplateEditorForm, so the editor sees the same
        /// categories as the filter combo.
        /// </summary>
        private readonly List<SelectOption> _cats = new List<SelectOption>();

        public TemplatePage(MainForm main)
        {
            _main = main;
            BuildUi();
        }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            _grid = Ui.Grid();
            // Header clicks give RowIndex -1 and are ignored, so only a double-click on a data row
            // opens the editor.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Edit(); };
            Controls.Add(_grid);

            // Each bar is docked Top and added to Controls after the grid, so the order of these
            // calls decides how the bars stack; reordering them moves the bars.
            BuildStatBar();
            BuildActionBar();
            BuildFilterBar();
            BuildColumns();
        }

        private void BuildStatBar()
        {
            // A 64-pixel strip: the statistics text fills the left side and the print button sits
            // in a right-docked panel.
            Panel bar = Ui.Bar(64);
            bar.Dock = DockStyle.Top;
            bar.BackColor = Ui.SoftBg;

            _statLabel = new Label();
            _statLabel.Dock = DockStyle.Fill;
            _statLabel.Font = Ui.FBody;
            _statLabel.ForeColor = Ui.TextMain;
            _statLabel.Padding = new Padding(16, 0, 16, 0);
            _statLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _statLabel.Text = "正在统计…";
            bar.Controls.Add(_statLabel);

            _btnPrint = Ui.Button("套打（打印证明）", true);
            _btnPrint.Font = Ui.FBold;
            _btnPrint.Width = Draw2D.Width("套打（打印证明）", Ui.FBold) + 40;
            _btnPrint.Click += delegate { Print(); };
            FlowLayoutPanel right = new FlowLayoutPanel();
            right.Dock = DockStyle.Right;
            right.FlowDirection = FlowDirection.RightToLeft;
            right.WrapContents = false;
            right.AutoSize = true;
            right.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            right.BackColor = Ui.SoftBg;
            right.Padding = new Padding(0, 14, 14, 0);
            right.Controls.Add(_btnPrint);
            bar.Controls.Add(right);
            // The tooltip text tells the user to pick a template in the list first, which matches
            // the check in Print.
            _tip.SetToolTip(_btnPrint, "按名册带出一个人，把纸面上的字段填好再打印。\r\n先在下面的列表里选中要用的模板。");

            // The Fill-docked label has to be at the front of the z-order so it is laid out last
            // and takes only the space the right-docked button panel leaves.
            _statLabel.BringToFront();
            Controls.Add(bar);
        }

        private void BuildFilterBar()
        {
            _filterBar = Ui.FilterBar();
            _filterBar.Dock = DockStyle.Top;

            _kw = Ui.Input(180);
            // Enter in the keyword box runs the query. SuppressKeyPress stops the key from also
            // reaching the control as a keystroke.
            _kw.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { Fetch(); e.SuppressKeyPress = true; } };
            _filterBar.Controls.Add(Ui.Filter("关键字", _kw));

            _cat = Ui.Combo(128);
            // An empty Value means no category filter. Server categories are appended after this
            // entry inside Fetch.
            _cat.Items.Add(new SelectOption { Value = "", Text = "全部分类" });
            _cat.SelectedIndex = 0;
            _filterBar.Controls.Add(Ui.Filter("分类", _cat));

            _status = Ui.Combo(96);
            // The status filter sends the literal "全部" for all states, while the source filter
            // uses an empty string for its all option.
            _status.Items.Add(new SelectOption { Value = "全部", Text = "全部状态" });
            _status.Items.Add(new SelectOption { Value = "1", Text = "启用" });
            _status.Items.Add(new SelectOption { Value = "0", Text = "停用" });
            _status.SelectedIndex = 0;
            _filterBar.Controls.Add(Ui.Filter("状态", _status));

            _builtin = Ui.Combo(112);
            _builtin.Items.Add(new SelectOption { Value = "", Text = "全部来源" });
            _builtin.Items.Add(new SelectOption { Value = "1", Text = "出厂内置" });
            _builtin.Items.Add(new SelectOption { Value = "0", Text = "村级自定义" });
            _builtin.SelectedIndex = 0;
            _filterBar.Controls.Add(Ui.Filter("来源", _builtin));

            Button btn = Ui.Small("查询", true);
            btn.Anchor = AnchorStyles.Left;
            btn.Margin = new Padding(0, 0, 8, 6);
            btn.Click += delegate { Fetch(); };
            _filterBar.Controls.Add(btn);

            btn = Ui.Small("重置", false);
            btn.Anchor = AnchorStyles.Left;
            btn.Margin = new Padding(0, 0, 0, 6);
            // Reset puts every filter back to its first entry and then queries again, so the grid
            // always matches the cleared filters.
            btn.Click += delegate { _kw.Text = ""; _cat.SelectedIndex = 0; _status.SelectedIndex = 0; _builtin.SelectedIndex = 0; Fetch(); };
            _filterBar.Controls.Add(btn);

            Controls.Add(_filterBar);
        }

        /// <summary>两行按钮：主要操作一行，维护操作一行。</summary>
        private void BuildActionBar()
        {
            // The host holds two wrapping button rows plus a 1-pixel separator line. Its height is
            // not automatic and is kept in step by the handler below.
            Panel host = new Panel();
            host.Dock = DockStyle.Top;
            host.BackColor = Ui.CardBg;
            Controls.Add(host);

            _actionBar = 按钮行(10, 6);
            _actionBar2 = 按钮行(2, 14);
            // _actionBar2 is added before _actionBar; since both dock Top, this order decides
            // which row appears above the other.
            host.Controls.Add(_actionBar2);
            host.Controls.Add(_actionBar);
            Panel under = new Panel();
            under.Dock = DockStyle.Bottom;
            under.Height = 1;
            under.BackColor = Ui.Line;
            host.Controls.Add(under);
            // BringToFront makes the separator dock first, so it stays on the bottom edge of the
            // host under both rows.
            under.BringToFront();

            // Keeps the host tall enough for both auto-sized rows. For example, rows of 40 and 48
            // pixels give a host height of 89, which includes the separator line.
            EventHandler 自适应 = delegate
            {
                int want = _actionBar.Height + _actionBar2.Height + 1;
                if (want > 0 && host.Height != want) host.Height = want;
            };
            // The rows wrap when the page gets narrower and grow taller, and this handler resizes
            // the host to follow.
            _actionBar.SizeChanged += 自适应;
            _actionBar2.SizeChanged += 自适应;

            _actionBar.Controls.Add(B("新增模板", true, delegate { Add(); }));
            _actionBar.Controls.Add(B("修改", false, delegate { Edit(); }));
            _actionBar.Controls.Add(B("复制一份", false, delegate { Copy(); }));
            _actionBar.Controls.Add(B("删除", false, delegate { Delete(); }));
            _actionBar.Controls.Add(B("批量删除", false, delegate { BatchDelete(); }));
            _actionBar.Controls.Add(B("启用 / 停用", false, delegate { Toggle(); }));
            _actionBar.Controls.Add(B("导出 Excel", false, delegate { Export(); }));
            _actionBar.Controls.Add(B("刷新", false, delegate { Fetch(); }));

            _countLabel = Ui.Muted("");
            _countLabel.Anchor = AnchorStyles.Left;
            _countLabel.Margin = new Padding(14, 0, 0, 0);
            _actionBar.Controls.Add(_countLabel);

            _actionBar2.Controls.Add(B("导入出厂模板", false, delegate { ImportBuiltin(); }));
            _actionBar2.Controls.Add(B("恢复出厂内容", false, delegate { RestoreBuiltin(); }));
            _actionBar2.Controls.Add(B("恢复备份版本", false, delegate { RestoreDefault(); }));
            _actionBar2.Controls.Add(B("存为出厂版本", false, delegate { SaveFactory(); }));
            _actionBar2.Controls.Add(B("设为内置 / 取消内置", false, delegate { ToggleBuiltin(); }));
            _actionBar2.Controls.Add(B("占位字段管理", false, delegate { Fields(); }));

            // One explicit call sets the starting height, because the rows may not raise
            // SizeChanged before the page is first shown.
            自适应(null, EventArgs.Empty);
        }

        private static FlowLayoutPanel 按钮行(int 上留白, int 下留白)
        {
            // WrapContents together with AutoSize lets a row drop its buttons onto a second line
            // and grow in height; that growth is what the resize handler responds to.
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                BackColor = Ui.CardBg,
                Padding = new Padding(12, 上留白, 12, 下留白),
            };
        }

        private static Button B(string text, bool primary, EventHandler onClick)
        {
            Button b = Ui.Small(text, primary);
            b.Anchor = AnchorStyles.Left;
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// The column order here fixes the cell indexes 0 to 10 that Fetch writes, so adding or
        /// moving a column means changing those indexes as well.
        /// </summary>
        private void BuildColumns()
        {
            _grid.Columns.Clear();
            列("id", "编号", 1);
            列("name", "模板名称", 0);
            列("category", "分类", 1);
            列("title", "纸面标题", 0);
            列("layout", "版式摘要", 0);
            列("sign", "落款", 0);
            列("flags", "状态标记", 0);
            列("use_count", "打印次数", 1);
            列("status_text", "状态", 1);
            列("updated_at", "最后修改", 0);
            列("remark", "说明", 0);
        }

        private void 列(string name, string title, int 宽)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
            c.Name = name;
            c.HeaderText = title;
            // A width of 0 or 1 simply results in the column's minimum width. The real widths are
            // set by GridUtil.Fit once data has loaded.
            c.Width = Math.Max(宽, c.MinimumWidth);   // Mono 下低于最小宽度会抛异常
            c.ReadOnly = true;
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            _grid.Columns.Add(c);
        }

        /// <summary>
        /// This is the IRefreshable entry point, and it does the same full reload as the refresh
        /// button.
        /// </summary>
        public void RefreshData() { Fetch(); }

        // ============================================================
        // 数据
        // ============================================================

        private string 取(TileCombo c)
        {
            // Returns an empty string when nothing is selected or the selected item is not a
            // SelectOption.
            SelectOption o = c.SelectedItem as SelectOption;
            return o == null ? "" : o.Value;
        }

        private void Fetch()
        {
            // These locals are captured by the delegate, filled inside Ui.Run, and read
            // afterwards. When Ui.Run reports failure the method returns and the grid keeps its
            // old content.
            List<object> rows = new List<object>();
            int total = 0;
            string 统计 = "";

            string 分类 = 取(_cat), 状态 = 取(_status), 来源 = 取(_builtin), 关键字 = _kw.Text.Trim();
            bool ok = Ui.Run(delegate
            {
                var r = Api.I.TemplateList(Api.A("keyword", 关键字, "category", 分类, "status", 状态,
                    "is_builtin", 来源, "page", "1", "limit", "500"));
                rows = r.Rows(); total = r.Count;

                var opt = Api.I.TemplateOptions();          // 统计条每次跟着刷新；分类只在头一次装进下拉
                var st = Json.Sub(opt, "stats");
                if (_cats.Count == 0)
                {
                    foreach (object c in Json.SubArr(opt, "category"))
                    {
                        var co = Json.Obj(c);
                        SelectOption o = new SelectOption { Value = Json.Get(co, "value"), Text = Json.Get(co, "label") };
                        _cats.Add(o);
                        _cat.Items.Add(o);
                    }
                }
                string mu = "";
                // Only the first most_used entry is shown, for example "打印最多：X（12 次）".
                List<object> most = Json.SubArr(st, "most_used");
                if (most.Count > 0)
                {
                    var m = Json.Obj(most[0]);
                    mu = "　打印最多：" + Json.Get(m, "name") + "（" + Json.GetInt(m, "use_count", 0) + " 次）";
                }
                统计 = "模板共 " + Json.GetInt(st, "total", 0) + " 个　出厂内置 "
                    + Json.GetInt(st, "builtin", 0) + " 个　村级自定义 " + Json.GetInt(st, "custom", 0) + " 个" + mu;
            });
            if (!ok) return;

            // The stat text changes only when the delegate produced a non-empty string, so the
            // placeholder or previous text stays otherwise.
            if (统计 != "") _statLabel.Text = 统计;

            _rows.Clear();
            _grid.Rows.Clear();
            foreach (object r in rows)
            {
                var o = Json.Obj(r);
                _rows.Add(r);
                int idx = _grid.Rows.Add();
                _grid.Rows[idx].Cells[0].Value = Json.Get(o, "id");
                _grid.Rows[idx].Cells[1].Value = Json.Get(o, "name");
                _grid.Rows[idx].Cells[2].Value = Json.Get(o, "category");
                _grid.Rows[idx].Cells[3].Value = Json.Get(o, "title");
                _grid.Rows[idx].Cells[4].Value = 版式摘要(o);
                _grid.Rows[idx].Cells[5].Value = 落款摘要(o);
                _grid.Rows[idx].Cells[6].Value = 标记(o);
                _grid.Rows[idx].Cells[7].Value = Json.Get(o, "use_count");
                // A missing status counts as 1, so such a row shows as enabled.
                _grid.Rows[idx].Cells[8].Value = Json.GetInt(o, "status", 1) == 1 ? "启用" : "停用";
                _grid.Rows[idx].Cells[9].Value = Json.Get(o, "updated_at");
                _grid.Rows[idx].Cells[10].Value = Json.Get(o, "remark");
            }
            // Layout helpers run after every row is added, because fitting needs the cell
            // contents; 340 is passed to Fit as a second width value.
            GridUtil.Fit(_grid, GridUtil.MinWidth, 340);
            GridUtil.Center(_grid);
            GridUtil.LeftAlign(_grid, "remark");
            GridUtil.LeftAlign(_grid, "layout");
            _countLabel.Text = "共 " + total + " 个模板";
            if (_grid.Rows.Count > 0)
            {
                // Selecting row 0 and setting CurrentCell makes Current() return the first
                // template right after a refresh, so the action buttons work without a click.
                _grid.Rows[0].Selected = true;
                _grid.CurrentCell = _grid.Rows[0].Cells[1];
            }
        }

        private static string 版式摘要(Dictionary<string, object> o)
        {
            // For example, body 12, line height 0 and title 22 give "正文 12 磅 · 行高 沿用默认 · 标题 22 磅".
            return "正文 " + 号(o, "body_font_size") + " · 行高 " + 号(o, "body_line_height")
                + " · 标题 " + 号(o, "title_font_size");
        }

        private static string 号(Dictionary<string, object> o, string key)
        {
            int v = Json.GetInt(o, key, 0);
            // A zero, negative or missing value reads as the default wording instead of a size.
            return v <= 0 ? "沿用默认" : v + " 磅";
        }

        private static string 落款摘要(Dictionary<string, object> o)
        {
            string org = Json.Get(o, "sign_org");
            string extra = Json.Get(o, "sign_extra");
            string s = (org == "" ? "（用本村落款）" : org);
            if (extra != "") s += " / " + extra;
            if (Json.GetInt(o, "sign2_enabled", 0) == 1)
                s += "　+　" + (Json.Get(o, "sign2_org") == "" ? "上级政府" : Json.Get(o, "sign2_org"));
            return s;
        }

        private static string 标记(Dictionary<string, object> o)
        {
            List<string> m = new List<string>();
            // The source tag is always present. The other tags are added only when their flag is
            // exactly 1.
            m.Add(Json.GetInt(o, "is_builtin", 0) == 1 ? "出厂内置" : "村级自定义");
            if (Json.GetInt(o, "customized", 0) == 1) m.Add("已按本村改过");
            if (Json.GetInt(o, "has_default", 0) == 1) m.Add("有备份版本");
            if (Json.GetInt(o, "date_mode", 0) == 1) m.Add("打印当天日期");
            // The default of -1 means a missing show_underline adds neither underline tag, while
            // an explicit 0 adds the "不带下划线" tag.
            if (Json.GetInt(o, "show_underline", -1) == 1) m.Add("变量带下划线");
            else if (Json.GetInt(o, "show_underline", -1) == 0) m.Add("变量不带下划线");
            return string.Join("、", m.ToArray());
        }

        // ============================================================
        // 当前行 / 勾选行
        // ============================================================

        private Dictionary<string, object> Current()
        {
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            // Returns null when there is no current row or when its index is outside _rows.
            // Callers then treat the id as 0.
            return (i < 0 || i >= _rows.Count) ? null : Json.Obj(_rows[i]);
        }

        private int CurrentId()
        {
            Dictionary<string, object> o = Current();
            return o == null ? 0 : Json.GetInt(o, "id", 0);
        }

        private string CurrentName()
        {
            Dictionary<string, object> o = Current();
            // The name is wrapped in 「」 for use in messages; Copy trims these brackets off again
            // to build its default new name.
            return o == null ? "这个模板" : "「" + Json.Get(o, "name") + "」";
        }

        private List<int> SelectedIds()
        {
            List<int> ids = new List<int>();
            foreach (DataGridViewRow r in _grid.SelectedRows)
            {
                // Rows whose index falls outside _rows and rows whose id is 0 or less are skipped,
                // so the list can be shorter than the selection.
                if (r.Index < 0 || r.Index >= _rows.Count) continue;
                int id = Json.GetInt(Json.Obj(_rows[r.Index]), "id", 0);
                if (id > 0) ids.Add(id);
            }
            return ids;
        }

        // ============================================================
        // 动作
        // ============================================================

        private void Add()
        {
            // Passing 0 as the id opens the editor for a new template, and the list reloads only
            // when the editor returns OK.
            using (TemplateEditorForm frm = new TemplateEditorForm(0, _cats))
                if (frm.ShowDialog(this) == DialogResult.OK) Fetch();
        }

        private void Edit()
        {
            int id = CurrentId();
            if (id <= 0) { Ui.Warn("请先在列表里选中一个模板。"); return; }
            using (TemplateEditorForm frm = new TemplateEditorForm(id, _cats))
                if (frm.ShowDialog(this) == DialogResult.OK) Fetch();
        }

        /// <summary>复用原模板的正文与版式另存一份。</summary>
        private void Copy()
        {
            int id = CurrentId();
            if (id <= 0) { Ui.Warn("请先在列表里选中一个模板。"); return; }
            string 新名 = Ui.Input("复制模板", "新模板名称（不能与现有的重名）", CurrentName().Trim('「', '」') + " - 副本");
            // A null or empty name stops the copy before any server call is made.
            if (新名 == null || 新名 == "") return;

            Ui.Run(delegate
            {
                var 原 = Api.I.TemplateGet(id);
                // The copy is built from the full server record and not from the list row, because
                // the list row holds only summary fields.
                var 表 = TemplatePayload.Build(原);
                // The id is set to 0, the same value Add passes for a new template. The builtin,
                // default-save and factory-save flags are all cleared, so the copy starts as a
                // plain custom template.
                表["id"] = "0";
                表["name"] = 新名;
                表["is_builtin"] = "0";
                表["save_default"] = "0";
                表["save_factory"] = "0";
                Api.I.TemplateSave(表);
                Fetch();
            });
        }

        private void Delete()
        {
            int id = CurrentId();
            if (id <= 0) { Ui.Warn("请先在列表里选中一个模板。"); return; }
            if (!Ui.Confirm("确定要删除 " + CurrentName() + " 吗？\r\n\r\n内置模板删除后，还可以用「导入出厂模板」找回来。")) return;
            bool ok = Ui.Run(delegate { Api.I.TemplateDelete(id); });
            if (ok) Fetch();
        }

        private void BatchDelete()
        {
            List<int> ids = SelectedIds();
            if (ids.Count == 0) { Ui.Warn("请先在列表里选中要删除的模板（按住 Ctrl 或 Shift 多选）。"); return; }
            if (!Ui.Confirm("确定要删除选中的 " + ids.Count + " 个模板吗？\r\n删除后无法撤销。")) return;
            bool ok = Ui.Run(delegate { Api.I.TemplateBatchDelete(ids); });
            if (ok) Fetch();
        }

        private void Toggle()
        {
            int id = CurrentId();
            if (id <= 0) { Ui.Warn("请先在列表里选中一个模板。"); return; }
            // The state is read before the call, because the message has to describe the change
            // and Fetch afterwards replaces the row data.
            bool was = Json.GetInt(Current(), "status", 1) == 1;
            bool ok = Ui.Run(delegate { Api.I.TemplateToggle(id); });
            if (ok) { Ui.Info(was ? "已停用。停用的模板在套打时不再出现在选择列表里。" : "已启用。"); Fetch(); }
        }

        private void Print()
        {
            int id = CurrentId();
            if (id <= 0) { Ui.Warn("请先在列表里选中一个模板。"); return; }
            // Fetch runs however the dialog was closed, so columns such as the print count are
            // reloaded.
            using (PrintForm pf = new PrintForm(id, "blank", 0)) pf.ShowDialog(this);
            Fetch();
        }

        private void Export()
        {
            // The timestamp in the file name is precise to the minute. An empty return value means
            // nothing was written, and then no message is shown.
            string file = GridUtil.Export(_grid, "打印模板清单", "打印模板清单_" + System.DateTime.Now.ToString("yyyyMMdd_HHmm"));
            if (file != "") Ui.Info("已导出到：\r\n" + file);
        }

        private void ImportBuiltin()
        {
            if (!Ui.Confirm("把系统出厂内置的模板全部导入一遍？\r\n\r\n已经存在的同名模板默认**不覆盖**；由你保存过「出厂版本」的模板也会跳过。\r\n需要覆盖已有的正文，请先在网页端勾选「覆盖」——这里是安全模式。")) return;
            Dictionary<string, object> rt = null;
            // false is the non-overwrite mode that the confirm text describes. rt stays null if
            // the delegate fails before Map returns.
            bool ok = Ui.Run(delegate { rt = Api.I.TemplateImportBuiltin(false).Map(); });
            if (!ok || rt == null) return;
            Ui.Info("导入完成：\r\n\r\n新增 " + Json.GetInt(rt, "added", 0) + " 个\r\n更新 " + Json.GetInt(rt, "updated", 0) + " 个\r\n跳过 " + Json.GetInt(rt, "skipped", 0)
                + " 个\r\n保留（你已存过出厂版本） " + Json.GetInt(rt, "kept", 0) + " 个");
            Fetch();
        }

        private void RestoreBuiltin()
        {
            int id = CurrentId();
            if (id <= 0) { Ui.Warn("请先在列表里选中一个模板。"); return; }
            if (!Ui.Confirm("把 " + CurrentName() + " 的正文与版式恢复成**系统出厂内容**？\r\n\r\n本村的修改会丢失（如果存过「备份版本」，之后还能恢复回来）。")) return;
            bool ok = Ui.Run(delegate { Api.I.TemplateRestoreBuiltin(id); });
            if (ok) { Ui.Info("已恢复成出厂内容。"); Fetch(); }
        }

        private void RestoreDefault()
        {
            int id = CurrentId();
            if (id <= 0) { Ui.Warn("请先在列表里选中一个模板。"); return; }
            if (!Ui.Confirm("把 " + CurrentName() + " 恢复成你在网页端保存过的「备份版本」？\r\n\r\n没有备份版本时这一步会提示失败。")) return;
            bool ok = Ui.Run(delegate { Api.I.TemplateRestoreDefault(id); });
            if (ok) { Ui.Info("已恢复成备份版本。"); Fetch(); }
        }

        private void SaveFactory()
        {
            int id = CurrentId();
            if (id <= 0) { Ui.Warn("请先在列表里选中一个模板。"); return; }
            Dictionary<string, object> o = Current();
            // The builtin flag is checked on the client before asking the user, so custom
            // templates never reach the server call.
            if (Json.GetInt(o, "is_builtin", 0) != 1)
            { Ui.Warn("「存为出厂版本」只对出厂内置的模板有意义 ——\r\n它会把当前内容写成全站共享的出厂内容，所有村都以此为准。"); return; }
            if (!Ui.Confirm("把 " + CurrentName() + " 的当前内容写成**全站出厂版本**？\r\n\r\n所有村都会以这份为准，之后「导入出厂模板」不再覆盖它。\r\n仅系统管理员可做这一步。")) return;
            bool ok = Ui.Run(delegate { Api.I.TemplateSaveAs(id, true); });
            if (ok) { Ui.Info("已存为出厂版本。"); Fetch(); }
        }

        private void ToggleBuiltin()
        {
            int id = CurrentId();
            if (id <= 0) { Ui.Warn("请先在列表里选中一个模板。"); return; }
            bool was = Json.GetInt(Current(), "is_builtin", 0) == 1;
            // The current builtin state is passed to the server, and the message picks its wording
            // from that same value.
            bool ok = Ui.Run(delegate { Api.I.TemplateBuiltin(id, was); });
            if (ok) { Ui.Info(was ? "已取消内置。这一条变成村级自定义模板。" : "已设为内置（出厂共享）。"); Fetch(); }
        }

        private void Fields()
        {
            // No Fetch follows, because the list columns do not show placeholder fields.
            using (TemplateFieldsForm frm = new TemplateFieldsForm()) frm.ShowDialog(this);
        }
    }
}
