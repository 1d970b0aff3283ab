/*
 * Shows the operation log as a read-only paged grid, with a keyword, module, action and date-range
 * filter row, a stats strip and a toolbar. Every query goes through Fetch, which builds parameters
 * from the current filter controls and pager, calls Api.I.LogList and rebuilds all grid rows.
 * LoadModules separately refills the module and action dropdowns and the stats strip from
 * Api.I.LogModules. RefreshData runs LoadModules and then Fetch(1). The _suspend flag is raised
 * while the code changes controls itself, so the page-size handler does not start an extra query.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>"操作日志"页。日志只增不改，列表只读。</summary>
    public sealed class LogPane : UserControl, IRefreshable
    {
        /// <summary>
        /// Set once in the constructor from 角色; BuildBar reads it to decide whether to add the
        /// clear button and which tip text to show.
        /// </summary>
        private readonly bool _可清理;
        private Panel _bar;
        private StatStrip _stats;
        private Panel _filter;
        private DataGridView _grid;
        private PagerBar _pager;
        private TileInput _kw;
        private TileCombo _mod;
        private TileCombo _act;
        private DateTimePicker _from;
        private DateTimePicker _to;
        /// <summary>
        /// Raised around programmatic changes to the pager and filters; the page-size handler
        /// checks it, so a change made by the code does not fire another Fetch(1).
        /// </summary>
        private bool _suspend;
        /// <summary>
        /// Current 1-based page; Prev, Next and Refresh compute from it, and Fetch stores the
        /// clamped value back here.
        /// </summary>
        private int _page = 1;

        public LogPane(string 角色)
        {
            // This must run before BuildUi, because BuildBar reads _可清理 while building the
            // toolbar.
            _可清理 = 角色 == "" || 角色 == "系统管理员";
            BuildUi();
        }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            _grid = Ui.Grid();
            Controls.Add(_grid);

            _pager = new PagerBar();
            // On page 1 this passes 0, which Fetch clamps back to 1.
            _pager.Prev.Click += (s, e) => Fetch(_page - 1);
            _pager.Next.Click += (s, e) => Fetch(_page + 1);
            // A page-size change reloads from page 1, unless _suspend shows that the change came
            // from Fetch's own pager update.
            _pager.PageSize.SelectedIndexChanged += (s, e) => { if (!_suspend) Fetch(1); };
            Controls.Add(_pager);

            // The grid is added first and the toolbar last; with Top docking, later-added panels
            // sit above earlier ones, so the toolbar ends up above the filter row.
            BuildFilter();
            BuildStats();
            BuildBar();
            BuildColumns();
        }

        private void BuildBar()
        {
            _bar = Ui.Bar(54);
            _bar.Dock = DockStyle.Top;

            FlowLayoutPanel row = Ui.ButtonRow();
            _bar.Controls.Add(row);

            Button b = Ui.Small("刷新", true);
            // Reloads the dropdowns and stats, then repeats the current page instead of jumping
            // back to page 1.
            b.Click += (s, e) => { LoadModules(); Fetch(_page); };
            row.Controls.Add(b);

            if (_可清理)
            {
                Button c = Ui.Small("清理历史日志", false);
                c.Click += (s, e) => ClearLog();
                row.Controls.Add(c);
            }

            Label tip = Ui.Muted(_可清理
                ? "日志只增不改；清理是不可恢复的操作，建议先导出留档。"
                : "日志只增不改，可导出留档；清理日志请联系系统管理员。");
            tip.Dock = DockStyle.Right;
            tip.TextAlign = ContentAlignment.MiddleRight;
            tip.Padding = new Padding(0, 0, 16, 0);
            _bar.Controls.Add(tip);

            Controls.Add(_bar);
        }

        private void BuildStats()
        {
            _stats = new StatStrip();
            // The strip starts with labels and no data; LoadModules later calls Show again with
            // the same definitions and the LogModules response.
            _stats.Show(口径(), null);
            _stats.SetTip("");
            Controls.Add(_stats);
        }

        private void BuildFilter()
        {
            _filter = Ui.Bar(50);
            _filter.Dock = DockStyle.Top;

            FlowLayoutPanel row = Ui.ButtonRow();
            _filter.Controls.Add(row);

            _kw = Ui.Input(150);
            _kw.KeyDown += (s, e) =>
            {
                // Enter queries from page 1; SuppressKeyPress stops the key from also reaching the
                // text box.
                if (e.KeyCode == Keys.Return) { Fetch(1); e.SuppressKeyPress = true; }
            };
            row.Controls.Add(Ui.Filter("关键字", _kw));

            _mod = Ui.Combo(140);
            _mod.Items.Add("全部");
            // Index 0 is the "全部" entry, which BuildQuery turns into an empty filter value.
            _mod.SelectedIndex = 0;
            row.Controls.Add(Ui.Filter("模块", _mod));

            _act = Ui.Combo(120);
            _act.Items.Add("全部");
            _act.SelectedIndex = 0;
            row.Controls.Add(Ui.Filter("操作", _act));

            _from = 日期();
            row.Controls.Add(Ui.Filter("从", _from));
            _to = 日期();
            row.Controls.Add(Ui.Filter("到", _to));

            Button b = Ui.Small("查询", true);
            b.Anchor = AnchorStyles.Left;
            b.Click += (s, e) => Fetch(1);
            row.Controls.Add(b);

            Button rs = Ui.Small("重置", false);
            rs.Anchor = AnchorStyles.Left;
            rs.Click += (s, e) =>
            {
                // All filters are cleared under _suspend, then a single Fetch(1) runs with the
                // cleared values.
                _suspend = true;
                try
                {
                    _kw.Text = "";
                    _mod.SelectedIndex = 0;
                    _act.SelectedIndex = 0;
                    // Unchecked pickers drop their date bound, because BuildQuery sends a date
                    // only when Checked is true.
                    _from.Checked = false;
                    _to.Checked = false;
                }
                finally { _suspend = false; }
                Fetch(1);
            };
            row.Controls.Add(rs);

            Controls.Add(_filter);
        }

        private static DateTimePicker 日期()
        {
            // ShowCheckBox starting unchecked makes each date bound optional; the format matches
            // the yyyy-MM-dd string that BuildQuery sends.
            return new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
                ShowCheckBox = true,
                Checked = false,
                Width = 118,
                Font = Ui.FBody
            };
        }

        private void BuildColumns()
        {
            _grid.Columns.Add("created_at", "时间");
            _grid.Columns.Add("admin_name", "操作人");
            _grid.Columns.Add("module", "模块");
            _grid.Columns.Add("action", "操作");
            _grid.Columns.Add("detail", "详情");
            _grid.Columns.Add("ip", "IP");
            GridUtil.Center(_grid);
        }

        private static List<StatDef> 口径()
        {
            return new List<StatDef> { Mk("total", "记录总数", "条"), Mk("today", "今日新增", "条") };
        }

        private static StatDef Mk(string key, string label, string unit)
        {
            return new StatDef { Key = key, Label = label, Unit = unit };
        }

        // ---- 数据 ----

        public void RefreshData()
        {
            LoadModules();
            Fetch(1);
        }

        private void LoadModules()
        {
            Dictionary<string, object> d = null;
            if (!Ui.Run(() => { d = Api.I.LogModules(); })) { return; }
            _suspend = true;
            try
            {
                填下拉(_mod, Json.SubArr(d, "modules"), "module");
                填下拉(_act, Json.SubArr(d, "actions"), "action");
            }
            finally { _suspend = false; }
            _stats.Show(口径(), d);
        }

        private static void 填下拉(TileCombo box, List<object> rows, string 键)
        {
            // The chosen text is kept, not the index, because the list is rebuilt; index 0 ("全部")
            // counts as no choice.
            string before = box.SelectedIndex > 0 ? box.SelectedItem.ToString() : "";
            box.Items.Clear();
            box.Items.Add("全部");
            foreach (object v in rows)
            {
                Dictionary<string, object> r = Json.Obj(v);
                string s = Json.Get(r, 键);
                // Empty and repeated values are skipped, so each distinct value appears once after
                // "全部".
                if (s != "" && !box.Items.Contains(s)) { box.Items.Add(s); }
            }
            // For example, if "用户" was selected and still comes back at index 3, index 3 is
            // reselected; if it no longer exists, the box stays on "全部".
            box.SelectedIndex = 0;
            if (before != "")
                for (int i = 0; i < box.Items.Count; i++)
                    if (box.Items[i].ToString() == before) { box.SelectedIndex = i; break; }
        }

        private Dictionary<string, string> BuildQuery(int page)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            q["keyword"] = _kw.Text.Trim();
            // A test of <= 0 covers both "全部" (0) and no selection (-1).
            q["module"] = _mod.SelectedIndex <= 0 ? "" : _mod.SelectedItem.ToString();
            q["action_type"] = _act.SelectedIndex <= 0 ? "" : _act.SelectedItem.ToString();
            q["date_start"] = _from.Checked ? _from.Value.ToString("yyyy-MM-dd") : "";
            q["date_end"] = _to.Checked ? _to.Value.ToString("yyyy-MM-dd") : "";
            q["page"] = page.ToString();
            q["limit"] = _pager.Limit().ToString();
            return q;
        }

        private void Fetch(int page)
        {
            // Guards the Prev button on page 1; there is no upper clamp here.
            if (page < 1) { page = 1; }
            _page = page;
            Dictionary<string, string> q = BuildQuery(page);
            ApiResult res = null;
            // When Ui.Run reports failure, the method returns before touching the grid, so the
            // previous rows stay visible.
            if (!Ui.Run(() => { res = Api.I.LogList(q); }))
            {
                return;
            }
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (object v in res.Rows())
            {
                Dictionary<string, object> o = Json.Obj(v);
                int i = _grid.Rows.Add();
                _grid.Rows[i].Cells["created_at"].Value = Json.Get(o, "created_at");
                _grid.Rows[i].Cells["admin_name"].Value = Json.Get(o, "admin_name");
                _grid.Rows[i].Cells["module"].Value = Json.Get(o, "module");
                _grid.Rows[i].Cells["action"].Value = Json.Get(o, "action");
                _grid.Rows[i].Cells["detail"].Value = Json.Get(o, "detail");
                _grid.Rows[i].Cells["ip"].Value = Json.Get(o, "ip");
                // Tag keeps the whole row dictionary, including fields that have no column.
                _grid.Rows[i].Tag = o;
            }
            GridUtil.Center(_grid);
            GridUtil.LeftAlign(_grid, "detail");
            // Alignment and column fitting run after every refill, because widths depend on the
            // new cell contents.
            GridUtil.Fit(_grid, GridUtil.MinWidth, 520);
            _grid.ClearSelection();
            _grid.ResumeLayout();
            _suspend = true;
            try
            {
                // Update gets the page, the page size, res.Count and the number of rows returned;
                // _suspend keeps any page-size change this causes from re-querying.
                _pager.Update(_page, _pager.Limit(), res.Count, res.Rows().Count);
            }
            finally { _suspend = false; }
        }

        private void ClearLog()
        {
            // Returns null on cancel; "90" is prefilled as the default number of days.
            string s = Ui.Input("清理历史日志", "只删除多少天以前的日志？（填 0 = 全部清空）", "90");
            if (s == null) { return; }   // 点了取消
            int days = 0;
            // For example, " 30 " trims to 30 and passes, while "-5" or "abc" shows the warning; 0
            // is valid and means clear everything.
            if (s.Trim() == "" || !int.TryParse(s.Trim(), out days) || days < 0)
            {
                Ui.Warn("请填一个不小于 0 的整数。\r\n填 0 表示清空全部日志。");
                return;
            }
            // The confirmation text depends on days, so a full wipe gets its own stronger wording.
            string 确认 = days == 0
                ? "确定清空全部操作日志吗？\r\n\r\n清空后无法恢复，也不会有记录留存。"
                : "确定删除 " + days + " 天以前的日志吗？\r\n\r\n删除后无法恢复。";
            if (!Ui.Confirm(确认))
            {
                return;
            }
            ApiResult res = null;
            if (!Ui.Run(() => { res = Api.I.LogClear(days); }))
            {
                return;
            }
            LoadModules();   // 模块/操作下拉是从日志表里取的，清理后该同步刷新
            Fetch(1);
            // The server message is shown only after the list and dropdowns have been reloaded.
            Ui.Info(res.Msg);
        }
    }
}
