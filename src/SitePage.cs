/*
 * Lists sites in a grid and lets the user add, edit, enable or disable, and delete them. Fetch
 * loads Api.I.SiteList, fills one grid row per site with the source object in the row's Tag, and
 * updates the StatStrip counts. Current reads that Tag from the selected row, and every action
 * starts from it. Each action confirms or opens SiteForm, calls the matching Api method, and on
 * success calls Fetch before showing the server's message. SyncButtons keeps the action buttons in
 * step with the selection.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 站点管理（平台管理）。
    ///   list   → SiteList()        → data.list: [{id,code,name,domain,is_main,status,expire_at,expired,created_at,sort_order,remark,has_data}]
    ///   edit   → SiteSave(args)    → args 由编辑对话框给出
    ///   toggle → SiteToggle(id)
    ///   del    → SiteDelete(id)    → 有业务数据时在确认框里提前提示
    /// </summary>
    public sealed class SitePage : UserControl, IRefreshable
    {
        private Panel _bar;
        private StatStrip _stats;
        /// <summary>
        /// Each row carries its site object in Tag; BuildColumns adds the columns in the order that
        /// Fetch fills by cell index.
        /// </summary>
        private DataGridView _grid;
        private Button _btnAdd;
        private Button _btnEdit;
        private Button _btnToggle;
        private Button _btnDel;

        private readonly List<Dictionary<string, object>> _rows = new List<Dictionary<string, object>>();

        public SitePage()
        {
            BuildUi();
        }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            _grid = Ui.Grid();
            // RowIndex -1 is the header row, so double-clicking a header does not open the editor.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Edit(); };
            _grid.SelectionChanged += delegate { SyncButtons(); };
            Controls.Add(_grid);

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

            _btnAdd = Ui.Small("新增分站", true);
            // Edit(null) opens SiteForm in new-site mode.
            _btnAdd.Click += delegate { Edit(null); };
            row.Controls.Add(_btnAdd);

            _btnEdit = Ui.Small("编辑", false);
            _btnEdit.Click += delegate { Edit(); };
            row.Controls.Add(_btnEdit);

            _btnToggle = Ui.Small("启用 / 停用", false);
            _btnToggle.Click += delegate { Toggle(); };
            row.Controls.Add(_btnToggle);

            _btnDel = Ui.Small("删除", false);
            _btnDel.ForeColor = Ui.Danger;
            _btnDel.Click += delegate { Delete(); };
            row.Controls.Add(_btnDel);

            Button refresh = Ui.Small("刷新", false);
            refresh.Click += delegate { Fetch(); };
            row.Controls.Add(refresh);

            Label tip = Ui.Muted("主站不可停用、不可删除；有业务数据的分站也不能删。");
            tip.Dock = DockStyle.Right;
            tip.TextAlign = ContentAlignment.MiddleRight;
            tip.Padding = new Padding(0, 0, 16, 0);
            _bar.Controls.Add(tip);

            Controls.Add(_bar);
        }

        private void BuildStats()
        {
            _stats = new StatStrip();
            // Shows the four stat labels with null numbers until the first Fetch supplies counts.
            _stats.Show(口径(), null);
            _stats.SetTip("");
            Controls.Add(_stats);
        }

        private void BuildColumns()
        {
            // Fetch writes cells by index 0–9, so the order here fixes which value lands in which
            // column.
            _grid.Columns.Add("name", "村（站点）名称");
            _grid.Columns.Add("code", "识别码");
            _grid.Columns.Add("domain", "绑定域名");
            _grid.Columns.Add("kind", "类型");
            _grid.Columns.Add("status", "状态");
            _grid.Columns.Add("expire_at", "到期时间");
            _grid.Columns.Add("data", "业务数据");
            _grid.Columns.Add("sort_order", "排序");
            _grid.Columns.Add("remark", "备注");
            _grid.Columns.Add("created_at", "创建时间");
            GridUtil.Center(_grid);
        }

        private static List<StatDef> 口径()
        {
            // The keys total, on, off and data must match the keys Fetch puts into nums.
            return new List<StatDef>
            {
                Mk("total", "站点总数", "个"),
                Mk("on", "启用中", "个"),
                Mk("off", "已停用", "个"),
                Mk("data", "已有数据", "个")
            };
        }

        private static StatDef Mk(string key, string label, string unit)
        {
            StatDef d = new StatDef();
            d.Key = key; d.Label = label; d.Unit = unit;
            return d;
        }

        // ---------------------------------------------------------------
        //  取数 / 刷新
        // ---------------------------------------------------------------

        public void RefreshData()
        {
            Fetch();
        }

        private void Fetch()
        {
            ApiResult res = null;
            // On failure the grid and counts keep their previous contents.
            if (!Ui.Run(delegate { res = Api.I.SiteList(); })) return;

            _rows.Clear();
            Dictionary<string, object> map = res.Map();
            List<object> arr = Json.SubArr(map, "list");

            // 启用中 / 写过数据
            int on = 0;
            int data = 0;

            // Layout is suspended while all rows are rebuilt and columns fitted, then resumed
            // once.
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (object o in arr)
            {
                Dictionary<string, object> r = Json.Obj(o);
                // Missing fields take defaults: is_main and expired become 0, status becomes 1 and
                // has_data false, so a site without status counts as enabled.
                bool isMain = Json.GetInt(r, "is_main", 0) == 1;
                bool st = Json.GetInt(r, "status", 1) == 1;
                bool hasData = Json.GetBool(r, "has_data", false);
                bool expired = Json.GetInt(r, "expired", 0) == 1;

                int i = _grid.Rows.Add();
                _rows.Add(r);
                if (st) on++;
                if (hasData) data++;

                // An expired site gets a suffix on its name rather than a separate column.
                _grid.Rows[i].Cells[0].Value = Json.Get(r, "name") + (expired ? "（已过期）" : "");
                _grid.Rows[i].Cells[1].Value = Json.Get(r, "code");
                _grid.Rows[i].Cells[2].Value = Json.Get(r, "domain");
                _grid.Rows[i].Cells[3].Value = isMain ? "主站" : "分站";
                _grid.Rows[i].Cells[4].Value = st ? "启用" : "停用";
                _grid.Rows[i].Cells[5].Value = Json.Get(r, "expire_at");
                _grid.Rows[i].Cells[6].Value = hasData ? "有" : "空";
                _grid.Rows[i].Cells[7].Value = Json.GetInt(r, "sort_order", 0).ToString();
                _grid.Rows[i].Cells[8].Value = Json.Get(r, "remark");
                _grid.Rows[i].Cells[9].Value = Json.Get(r, "created_at");

                // The type, status and data cells are coloured by the same flags that chose their
                // text.
                _grid.Rows[i].Cells[3].Style.ForeColor = isMain ? Ui.Primary : Ui.TextMuted;
                _grid.Rows[i].Cells[4].Style.ForeColor = st ? Ui.Ok : Ui.Danger;
                _grid.Rows[i].Cells[6].Style.ForeColor = hasData ? Ui.TextMain : Ui.TextMuted;
                // Current, Edit, Toggle and Delete read this object back from Tag.
                _grid.Rows[i].Tag = r;
            }
            GridUtil.Center(_grid);
            GridUtil.LeftAlign(_grid, "remark");
            GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
            // No row stays selected after a reload, so SyncButtons below disables edit, toggle and
            // delete until a row is picked.
            _grid.ClearSelection();
            _grid.ResumeLayout();

            Dictionary<string, object> nums = new Dictionary<string, object>();
            nums["total"] = arr.Count.ToString();
            nums["on"] = on.ToString();
            // The disabled count is total minus enabled; 5 sites with 3 enabled show off = 2.
            nums["off"] = (arr.Count - on).ToString();
            nums["data"] = data.ToString();
            _stats.Show(口径(), nums);
            SyncButtons();
        }

        private Dictionary<string, object> Current()
        {
            // With no selection this returns null; otherwise only the first entry of SelectedRows
            // is used.
            if (_grid.SelectedRows.Count == 0) return null;
            return _grid.SelectedRows[0].Tag as Dictionary<string, object>;
        }

        private void SyncButtons()
        {
            Dictionary<string, object> cur = Current();
            if (cur == null)
            {
                _btnEdit.Enabled = false;
                _btnToggle.Enabled = false;
                _btnDel.Enabled = false;
                return;
            }
            bool isMain = Json.GetInt(cur, "is_main", 0) == 1;
            _btnEdit.Enabled = true;
            // The main site can be edited but never toggled or deleted from here.
            _btnToggle.Enabled = !isMain;
            _btnDel.Enabled = !isMain;
        }

        // ---------------------------------------------------------------
        //  增改
        // ---------------------------------------------------------------

        private void Edit()
        {
            // A null Current() makes this behave like the add button.
            Edit(Current());
        }

        private void Edit(Dictionary<string, object> row)
        {
            // row == null selects new-site mode; the using block disposes the dialog whether or
            // not it was confirmed.
            using (SiteForm dlg = new SiteForm(row == null, row))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                ApiResult res = null;
                // Args is read after OK, while the dialog is still alive inside the using block.
                Dictionary<string, string> args = dlg.Args;
                if (!Ui.Run(delegate { res = Api.I.SiteSave(args); })) return;
                Fetch();
                Ui.Info(res.Msg);
            }
        }

        // ---------------------------------------------------------------
        //  启停 / 删除
        // ---------------------------------------------------------------

        private void Toggle()
        {
            Dictionary<string, object> cur = Current();
            if (cur == null) return;
            string name = Json.Get(cur, "name");
            // status defaults to 1, so a site without status is treated as enabled and the prompt
            // offers to disable it.
            bool st = Json.GetInt(cur, "status", 1) == 1;
            // The extra warning about failed logins appears only when disabling.
            if (!Ui.Confirm((st ? "停用" : "启用") + "分站「" + name + "」吗？"
                + (st ? "\r\n\r\n停用后该村的人员登录会失败，但数据完好保留。" : "")))
                return;

            ApiResult res = null;
            // A missing id is sent as 0.
            int id = Json.GetInt(cur, "id", 0);
            if (!Ui.Run(delegate { res = Api.I.SiteToggle(id); })) return;
            Fetch();
            Ui.Info(res.Msg);
        }

        private void Delete()
        {
            Dictionary<string, object> cur = Current();
            if (cur == null) return;
            string name = Json.Get(cur, "name");
            bool hasData = Json.GetBool(cur, "has_data", false);

            // has_data only adds a warning; the user can still confirm and the request is sent,
            // leaving any refusal to the server.
            string extra = hasData
                ? "\r\n\r\n注意：这个站点下还有业务数据（村民 / 党员 / 保险等），服务端不允许直接删除。\r\n"
                  + "请先把数据迁移或清空，再回来删。"
                : "";
            if (!Ui.Confirm("确定删除分站「" + name + "」吗？" + extra)) return;

            ApiResult res = null;
            int id = Json.GetInt(cur, "id", 0);
            if (!Ui.Run(delegate { res = Api.I.SiteDelete(id); })) return;
            // Fetch runs before the message, so the grid already reflects the deletion when the
            // message appears.
            Fetch();
            Ui.Info(res.Msg);
        }
    }
}
