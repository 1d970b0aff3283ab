/*
 * Shows households one page at a time, filtered by a member keyword, village group and person
 * status, and lets the user view a household's members or photo album, delete a whole household,
 * or export villager rows. RefreshData loads the "villager" schema once to fill the group and
 * status combos, then calls Fetch. Fetch builds the query with BuildQuery, adds page and limit,
 * and calls the household list API. It keeps the raw rows in _rows, and FillGrid and UpdatePager
 * then render them. The shared _suspend flag turns Fetch into a no-op while filters are set in
 * bulk. Grid row indexes must match _rows indexes, because Current maps the selected grid row back
 * to its data through them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira {
    /// <summary>
    /// 家庭户。
    ///
    /// 「关键词」是在这一户的成员里挑人，命中哪一户就显示哪一户。
    /// </summary>
    public sealed class HouseholdPage : UserControl, IRefreshable {
        /// <summary>
        /// Raw row objects from the last list response, in the same order as the grid rows; Current
        /// looks rows up here by grid row index.
        /// </summary>
        readonly List<object> _rows = new List<object>();
        /// <summary>
        /// Field names in grid column order; FillGrid fills cell c from field _columns[c].
        /// </summary>
        readonly List<string> _columns = new List<string>();
        /// <summary>
        /// Stays empty until the first successful schema load, so RefreshData keeps retrying
        /// LoadSchema while it is empty.
        /// </summary>
        readonly Dictionary<string, object> _schema = new Dictionary<string, object>();

        FlowLayoutPanel _filterBar;
        Panel _actionHost;

        FlowLayoutPanel _actionBar;
        DataGridView _grid;
        Panel _pager;
        FlowLayoutPanel _pagerRight;
        TileInput _kw;
        TileCombo _group, _status;
        Label _pageText;
        Label _countLabel;
        Button _btnPrev, _btnNext;
        TileCombo _pageSize;

        /// <summary>
        /// Server-reported household count; Pages derives the page count from it and _limit.
        /// </summary>
        int _total;
        int _page = 1;
        int _limit = 20;
        bool _suspend;   // 批量设置筛选项时暂时关掉联动

        public HouseholdPage() { BuildUi(); }

        void BuildUi() {
            // Held on while the controls are built, so selection changes made during setup never
            // start a request.
            _suspend = true;

            BackColor = Ui.PageBg;

            _grid = Ui.Grid();
            // RowIndex is -1 for the header row, so only a data-row double click opens the members
            // dialog.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Members(); };
            Controls.Add(_grid);

            BuildPager();
            BuildActionBar();
            BuildFilterBar();
            BuildColumns();

            _suspend = false;
        }

        void BuildFilterBar() {
            _filterBar = Ui.FilterBar();

            _kw = Ui.Input(200);
            var tip = new ToolTip();
            tip.SetToolTip(_kw, "可按 姓名／身份证／电话／住址 检索（命中的人所在的那一户会被列出来）");
            // Enter searches from page 1; SuppressKeyPress keeps the key from being processed
            // further by the input.
            _kw.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) { Fetch(1); e.SuppressKeyPress = true; }
            };
            _filterBar.Controls.Add(Ui.Filter("户内找人", _kw));

            _group = Ui.Combo(120);
            _group.Items.Add(new SelectOption { Value = "", Text = "全部小组" });
            _group.SelectedIndex = 0;
            // Any filter change restarts at page 1, because the old page number may not exist in
            // the new result.
            _group.SelectedIndexChanged += delegate { Fetch(1); };
            _filterBar.Controls.Add(Ui.Filter("村民小组", _group));

            _status = Ui.Combo(110);
            // Starts with no items; LoadSchema fills it from the schema's filter options.
            _status.SelectedIndexChanged += delegate { Fetch(1); };
            _filterBar.Controls.Add(Ui.Filter("人员状态", _status));

            _filterBar.Controls.Add(按钮("查询", true, delegate { Fetch(1); }));
            _filterBar.Controls.Add(按钮("重置", false, delegate { Reset(); }));

            Controls.Add(_filterBar);
        }

        void BuildActionBar() {
            _actionHost = Ui.Bar(52);
            _actionHost.Dock = DockStyle.Top;
            _actionBar = Ui.ButtonRow();
            _actionHost.Controls.Add(_actionBar);

            加("查看户内成员", true, delegate { Members(); });
            加("整户照片", false, delegate { Album(); });
            加("整户删除", false, delegate { DeleteHousehold(); });
            加("导出 Excel", false, delegate { Export(); });
            // Reloads the current page rather than going back to page 1.
            加("刷新", false, delegate { Fetch(); });

            _countLabel = Ui.Muted("");
            _countLabel.Anchor = AnchorStyles.Left;
            _countLabel.Margin = new Padding(14, 0, 0, 0);
            _actionBar.Controls.Add(_countLabel);

            Controls.Add(_actionHost);
        }

        /// <summary>
        /// Shared by the filter bar and the action bar, so every small button gets the same margin
        /// and anchoring.
        /// </summary>
        Button 按钮(string text, bool primary, EventHandler onClick) {
            var b = Ui.Small(text, primary);
            b.Anchor = AnchorStyles.Left;
            b.Margin = new Padding(0, 0, 8, 6);
            b.Click += onClick;
            return b;
        }

        void 加(string text, bool primary, EventHandler onClick) { _actionBar.Controls.Add(按钮(text, primary, onClick)); }

        void BuildPager() {
            _pager = Ui.Bar(50);
            _pager.Dock = DockStyle.Bottom;

            _pageText = Ui.Muted("");
            _pageText.Left = 16;
            _pageText.Top = 16;
            _pager.Controls.Add(_pageText);

            _pagerRight = new FlowLayoutPanel();
            _pagerRight.Dock = DockStyle.Right;
            // With right-to-left flow the first control added ends up at the far right: next, then
            // previous, then the page-size combo.
            _pagerRight.FlowDirection = FlowDirection.RightToLeft;
            _pagerRight.WrapContents = false;
            _pagerRight.AutoSize = true;
            _pagerRight.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _pagerRight.Padding = new Padding(0, 10, 14, 0);
            _pagerRight.BackColor = Ui.CardBg;
            _pager.Controls.Add(_pagerRight);

            _btnNext = Ui.Small("下一页", false);
            _btnNext.Anchor = AnchorStyles.Left;
            _btnNext.Click += delegate { Turn(1); };
            _pagerRight.Controls.Add(_btnNext);

            _btnPrev = Ui.Small("上一页", false);
            _btnPrev.Anchor = AnchorStyles.Left;
            _btnPrev.Click += delegate { Turn(-1); };
            _pagerRight.Controls.Add(_btnPrev);

            _pageSize = Ui.Combo(96);
            _pageSize.Anchor = AnchorStyles.Left;
            _pageSize.Margin = new Padding(14, 0, 14, 0);
            _pageSize.Items.Add(new SelectOption { Value = "20", Text = "每页 20 户" });
            _pageSize.Items.Add(new SelectOption { Value = "50", Text = "每页 50 户" });
            _pageSize.Items.Add(new SelectOption { Value = "100", Text = "每页 100 户" });
            _pageSize.Items.Add(new SelectOption { Value = "200", Text = "每页 200 户" });
            _pageSize.SelectedIndex = 0;
            // If no item is selected the size stays 20; the page resets to 1 because the old page
            // may be past the end under the new size.
            _pageSize.SelectedIndexChanged += delegate {
                var o = _pageSize.SelectedItem as SelectOption;
                int n = 20;
                if (o != null) int.TryParse(o.Value, out n);
                _limit = n;
                Fetch(1);
            };
            _pagerRight.Controls.Add(_pageSize);

            Controls.Add(_pager);
        }

        void BuildColumns() {
            // Both lists are cleared together so that column positions and field names stay
            // aligned.
            _grid.Columns.Clear();
            _columns.Clear();

            列("household_no", "户号", 96);
            列("household_head", "户主", 110);
            列("village_group", "村民小组", 110);
            列("member_count", "家庭成员数", 110);
            列("male_count", "男性", 70);
            列("female_count", "女性", 70);
            列("phone", "联系电话", 130);
            列("address", "家庭住址", 300);
        }

        /// <summary>
        /// Adds a read-only, unsortable text column and records its field name at the same position
        /// in _columns.
        /// </summary>
        void 列(string name, string title, int 宽) {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = title, Width = 宽 };
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
            col.ReadOnly = true;
            _grid.Columns.Add(col);
            _columns.Add(name);
        }

        /// <summary>
        /// Called through IRefreshable; the schema is fetched only while none has been loaded.
        /// </summary>
        public void RefreshData() {
            if (_schema.Count == 0) LoadSchema();
            Fetch();
        }

        void LoadSchema() {
            Ui.Run(delegate {
                // The schema is copied key by key into _schema inside Ui.Run, and the combos are
                // rebuilt afterwards from whatever it holds.
                var s = Api.I.Schema("villager");
                _schema.Clear();
                foreach (var k in s) _schema[k.Key] = k.Value;
            });
            // Rebuilding items and setting SelectedIndex would otherwise fire a Fetch for each
            // combo; RefreshData fetches once afterwards.
            _suspend = true;
            try {
                foreach (var f in Json.SubArr(_schema, "filters")) {
                    var m = Json.Obj(f);
                    string key = Json.Get(m, "key");
                    TileCombo combo = null;
                    if (key == "village_group") combo = _group;
                    else if (key == "status") combo = _status;
                    // Filters with keys other than village_group and status are ignored.
                    if (combo == null) continue;

                    combo.Items.Clear();
                    // Only the group combo gets a leading empty-value entry; the status combo's
                    // choices come only from the schema.
                    if (key == "village_group") combo.Items.Add(new SelectOption { Value = "", Text = "全部小组" });
                    foreach (var o in Json.SubArr(m, "options")) {
                        var om = Json.Obj(o);
                        combo.Items.Add(new SelectOption { Value = Json.Get(om, "value"), Text = Json.Get(om, "text") });
                    }
                    // The placeholder keeps SelectedIndex 0 valid; BuildQuery skips both an empty
                    // value and the value "全部".
                    if (combo.Items.Count == 0) combo.Items.Add(new SelectOption { Value = "", Text = "全部" });
                    combo.SelectedIndex = 0;

                    // For example, if options have values "a" and "b" and the default is "b",
                    // status selects index 1, but group selects index 2 because of its leading
                    // entry.
                    string def = Json.Get(m, "default");
                    if (def != "") {
                        for (int i = 0; i < combo.Items.Count; i++) {
                            var o = combo.Items[i] as SelectOption;
                            if (o != null && o.Value == def) { combo.SelectedIndex = i; break; }
                        }
                    }
                }
            } finally { _suspend = false; }
        }

        /// <summary>
        /// Shared by Fetch and Export, so both use the same filters; only non-empty values are
        /// added, and the keyword is trimmed.
        /// </summary>
        Dictionary<string, string> BuildQuery() {
            var q = new Dictionary<string, string>();
            string kw = _kw.Text.Trim();
            if (kw != "") q["keyword"] = kw;

            var g = _group.SelectedItem as SelectOption;
            var st = _status.SelectedItem as SelectOption;
            if (g != null && g.Value != "") q["village_group"] = g.Value;
            // The status value is sent under both the "status" and "state" keys.
            if (st != null && st.Value != "" && st.Value != "全部") { q["status"] = st.Value; q["state"] = st.Value; }
            return q;
        }

        void Reset() {
            // Clearing three filters under _suspend leads to a single fetch of page 1 instead of
            // one fetch per control.
            _suspend = true;
            try {
                _kw.Text = "";
                if (_group.Items.Count > 0) _group.SelectedIndex = 0;
                if (_status.Items.Count > 0) _status.SelectedIndex = 0;
            } finally { _suspend = false; }
            Fetch(1);
        }

        /// <summary>
        /// Reloads the current page, as the refresh and delete actions need.
        /// </summary>
        void Fetch() { if (_suspend) return; Fetch(_page); }

        void Fetch(int 页) {
            if (_suspend) return;
            // Numbers are formatted with the invariant culture. If the call fails or returns null,
            // the page, total and rows stay as they were.
            if (页 < 1) 页 = 1;
            var q = BuildQuery();
            q["page"] = 页.ToString(System.Globalization.CultureInfo.InvariantCulture);
            q["limit"] = _limit.ToString(System.Globalization.CultureInfo.InvariantCulture);

            ApiResult r = null;
            if (!Ui.Run(delegate { r = Api.I.HouseholdList(q); }) || r == null) return;

            _total = r.Count;
            _page = 页;
            _rows.Clear();
            foreach (var row in r.Rows()) _rows.Add(row);
            // Steps back a page when a page past the end comes back empty. For example, deleting
            // the only household on page 3 of 41 leaves 40, so page 3 is empty and page 2 is
            // fetched; this repeats until rows appear or page 1 is reached.
            if (_rows.Count == 0 && _total > 0 && 页 > 1) { Fetch(页 - 1); return; }
            FillGrid();
            UpdatePager();
        }

        void Turn(int delta) { Fetch(_page + delta); }
        /// <summary>
        /// Ceiling division: 41 households at 20 per page gives (41 + 19) / 20 = 3 pages; a total
        /// of zero still counts as one page.
        /// </summary>
        int Pages() { return _total > 0 ? (_total + _limit - 1) / _limit : 1; }

        void FillGrid() {
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (var o in _rows) {
                var r = Json.Obj(o);
                int i = _grid.Rows.Add();
                // Bounded by both counts so that a mismatch between _columns and the grid cannot
                // index a missing cell.
                for (int c = 0; c < _columns.Count && c < _grid.Columns.Count; c++)
                    _grid.Rows[i].Cells[c].Value = Json.Get(r, _columns[c]);
            }
            _grid.ResumeLayout();
            // Widths are fitted after filling so they reflect the new values; the address column
            // is then set back to left alignment.
            GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
            GridUtil.Center(_grid);
            GridUtil.LeftAlign(_grid, "address");
        }

        void UpdatePager() {
            int pages = Pages();
            // Keeps _page within 1..pages; for example, on page 3 of 3 the next button is
            // disabled.
            if (_page > pages) _page = pages;
            if (_page < 1) _page = 1;
            _pageText.Text = "共 " + _total + " 户　·　第 " + _page + " / " + pages + " 页";
            _btnPrev.Enabled = _page > 1;
            _btnNext.Enabled = _page < pages;
            if (_countLabel != null) _countLabel.Text = "共 " + _total + " 户";
        }

        /// <summary>
        /// Returns null when nothing is selected or when the selected index has no matching entry
        /// in _rows.
        /// </summary>
        Dictionary<string, object> Current() {
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= _rows.Count) return null;
            return Json.Obj(_rows[i]);
        }

        void Members() {
            var row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一户。"); return; }
            string 户号 = Json.Get(row, "household_no");
            // A row without a household number is ignored without any message.
            if (户号 == "") return;

            var 成员 = new List<object>();
            // Members are loaded before the dialog is built, so a failed request shows no dialog.
            bool ok = Ui.Run(delegate {
                var r = Api.I.HouseholdMembers(户号);
                成员.Clear();
                foreach (var x in r.Rows()) 成员.Add(x);
            });
            if (!ok) return;

            using (var dlg = new Form()) {
                dlg.Text = "户内成员 —— 户号 " + 户号 + "（户主：" + Json.Get(row, "household_head") + "）";
                dlg.Font = Ui.FBody;
                dlg.BackColor = Ui.PageBg;
                dlg.ClientSize = new Size(1060, 600);
                dlg.MinimumSize = new Size(780, 460);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ShowIcon = false; dlg.Icon = null;

                var g = Ui.Grid();
                dlg.Controls.Add(g);

                var footer = Ui.Bar(54);
                footer.Dock = DockStyle.Bottom;
                var footerRight = new FlowLayoutPanel();
                footerRight.Dock = DockStyle.Right;
                footerRight.FlowDirection = FlowDirection.RightToLeft;
                footerRight.WrapContents = false;
                footerRight.AutoSize = true;
                footerRight.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                footerRight.Padding = new Padding(0, 12, 14, 0);
                footerRight.BackColor = Ui.CardBg;
                footer.Controls.Add(footerRight);

                var close = Ui.Small("关闭", true);
                close.Anchor = AnchorStyles.Left;
                // Setting both DialogResult and CancelButton lets a click or the Esc key close the
                // modal dialog.
                close.DialogResult = DialogResult.Cancel;
                footerRight.Controls.Add(close);

                dlg.Controls.Add(footer);
                dlg.CancelButton = close;

                列(g, "name", "姓名", 110);
                列(g, "gender", "性别", 64);
                列(g, "relation", "与户主关系", 110);
                列(g, "id_card", "身份证号", 178);
                列(g, "birth_date", "出生日期", 110);
                列(g, "village_group", "村民小组", 100);
                列(g, "phone", "联系电话", 124);
                列(g, "status", "人员状态", 100);
                列(g, "address", "家庭住址", 240);

                // The dialog's field names are read back from its own grid, since the static 列
                // does not record them in _columns.
                var cols = new List<string>();
                foreach (DataGridViewColumn c in g.Columns) { cols.Add(c.Name); }
                foreach (var o in 成员) {
                    var r = Json.Obj(o);
                    int i = g.Rows.Add();
                    for (int c = 0; c < cols.Count; c++)
                        g.Rows[i].Cells[c].Value = Json.Get(r, cols[c]);
                }
                GridUtil.Fit(g, GridUtil.MinWidth, GridUtil.MaxWidth);
                GridUtil.Center(g);
                GridUtil.LeftAlign(g, "address");

                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Same column settings as the instance 列, but it leaves _columns untouched so the page
        /// grid's mapping is not affected.
        /// </summary>
        static void 列(DataGridView g, string name, string title, int 宽) {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = title, Width = 宽 };
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
            col.ReadOnly = true;
            g.Columns.Add(col);
        }

        void Album() {
            var row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一户。"); return; }
            string 户号 = Json.Get(row, "household_no");
            if (户号 == "") return;

            // The handler passed in refetches and flattens the household photos, casting its
            // sender to AlbumForm.
            var f = new AlbumForm("整户相册 —— 户号 " + 户号, new List<object>(), true,
                delegate(object s, EventArgs e) { Ui.Run(delegate { ((AlbumForm)s).SetRows(PhotoBook.Flat(Api.I.PhotoHousehold(户号).Map())); }); });
            bool ok = Ui.Run(delegate {
                f.SetRows(PhotoBook.Flat(Api.I.PhotoHousehold(户号).Map()));
            });
            // If the first load fails, the form is disposed without being shown.
            if (!ok) { f.Dispose(); return; }
            f.ShowDialog(this);
            f.Dispose();
        }

        void DeleteHousehold() {
            var row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一户。"); return; }
            string 户号 = Json.Get(row, "household_no");
            string 户主 = Json.Get(row, "household_head");
            string 人数 = Json.Get(row, "member_count");
            if (户号 == "") return;
            // The prompt names the household number, head and member count taken from the selected
            // row.
            if (!Ui.Confirm("确定整户删除吗？\r\n\r\n户号 " + 户号 + "（户主：" + 户主 + "）下的 " + 人数 + " 名成员会被全部删除，删除后无法恢复。\r\n\r\n如果只是有人迁出或死亡，请改用「户籍名册」逐条改状态，不要整户删。\r\n此操作需要「可删除」权限。")) return;
            // After a successful delete the current page is reloaded; Fetch steps back a page if
            // that page is now empty.
            if (Ui.Run(delegate { Api.I.HouseholdDelete(户号); })) Fetch();
        }

        void Export() {
            var q = BuildQuery();
            byte[] data = null;
            // Sends the current filters but no page or limit, and exports villager rows rather
            // than household rows.
            if (!Ui.Run(delegate { data = Api.I.DataExportBytes("villager", "export", q); })) return;
            // The file name gets a timestamp from FileSave.Stamp.
            string path = FileSave.Excel(data, "户籍名册_" + FileSave.Stamp());
            FileSave.Offer(path, "导出的是这些户下的村民明细（Excel 表格）。\r\n「一户几口人」这个口径在表格里请按户号自己汇总。");
        }
    }
}
