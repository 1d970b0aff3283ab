/*
 * A generic list page for one module: it builds the filter bar, action buttons, grid and pager
 * from a ModuleInfo, then fetches rows through Api with the module's "list" call. Every reload
 * goes through LoadPage, which reads the filter controls as they are at that moment and adds page
 * and limit. The fetched rows are kept in _rows, and FillGrid copies them into the grid in that
 * same order. Current and SelectedIds use that order to map a grid row index back to its record.
 * Edit, delete and the other actions then reload either page 1 or the current page.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 一个通用的「列表页」。
    /// 只要告诉它这个模块是什么样，筛选栏、表格、按钮和翻页条它自己长出来。
    /// </summary>
    public sealed class ListPage : UserControl, IRefreshable
    {
        /// <summary>
        /// Module description that every build step, query and action reads: columns, filters,
        /// script key, labels and count unit.
        /// </summary>
        private readonly ModuleInfo _info;

        private FlowLayoutPanel _filterBar;
        private FlowLayoutPanel _actionBar;
        private Panel _pager;
        private FlowLayoutPanel _pagerRight;
        private DataGridView _grid;

        private TileInput _kw;
        private readonly List<FilterUi> _filterUis = new List<FilterUi>();
        private Label _pageText;
        private Button _btnPrev;
        private Button _btnNext;
        private TileCombo _pageSize;
        private Label _countLabel;

        private readonly List<ColSpec> _cols = new List<ColSpec>();
        /// <summary>
        /// Kept in step with _grid.Columns because BuildColumns fills both in one loop, so FillGrid
        /// can address cells by the same index.
        /// </summary>
        private readonly List<string> _columns = new List<string>();           // 表格里「全部列」的键，按列的顺序
        private List<string> _shown = new List<string>();                      // 「选择列」弹窗改完就成它，不写进本地
        /// <summary>
        /// Raw row objects from the last successful list call; grid row i is always _rows[i], which
        /// is why the columns are made not sortable.
        /// </summary>
        private readonly List<object> _rows = new List<object>();
        /// <summary>
        /// One-based; only changes after a successful load and may then be clamped by UpdatePager.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Starts at 20 to match the first page-size item; that item is selected before the change
        /// handler is attached, so building the UI triggers no load.
        /// </summary>
        private int _limit = 20;
        /// <summary>
        /// Total record count reported by the server, not the number of rows on the current page.
        /// </summary>
        private int _total;

        public ListPage(MainForm main, ModuleInfo info)
        {
            _info = info;
            // Only builds controls; no data is loaded until something calls LoadPage, such as
            // RefreshData.
            BuildUi();
        }

        // ============================================================
        //  摆放
        // ============================================================

        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            // -------- 表格 --------
            _grid = Ui.Grid();
            // RowIndex is -1 for header clicks, so only a double-click on a data row opens the
            // editor.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Edit(); };
            Controls.Add(_grid);

            // -------- 底部翻页条 --------
            BuildPager();

            // -------- 顶部操作条 --------
            BuildActionBar();

            // -------- 顶部筛选条 --------
            BuildFilterBar();

            // -------- 列 --------
            BuildColumns();
        }

        /// <summary>
        /// Builds the keyword box, one control per FilterDef, and the query and reset buttons. It
        /// records each control in _filterUis so BuildQuery and ResetFilters can walk them in the
        /// same order.
        /// </summary>
        private void BuildFilterBar()
        {
            _filterBar = Ui.FilterBar();
            // An empty SearchHint falls back to the generic name/ID/phone wording, which is only
            // used in the tooltip.
            string hint = _info.SearchHint == "" ? "姓名／身份证／电话" : _info.SearchHint;

            _kw = Ui.Input(190);
            ToolTip tip = new ToolTip();
            tip.SetToolTip(_kw, "可按" + hint + "检索");
            _kw.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter runs a search from page 1, and suppressing the key press keeps Return from
                // being handed on to the input.
                if (e.KeyCode == Keys.Return) { LoadPage(1); e.SuppressKeyPress = true; }
            };
            _filterBar.Controls.Add(Ui.Filter("关键字", _kw));

            foreach (FilterDef f in _info.Filters)
            {
                FilterUi fu = new FilterUi();
                fu.Def = f;
                // Age filters are two free-text bounds with no validation here; any other filter
                // is a drop-down.
                if (f.IsAge)
                {
                    fu.From = Ui.Input(48);
                    fu.To = Ui.Input(48);
                    _filterBar.Controls.Add(Ui.FilterRange(f.Label, fu.From, "~", fu.To));
                }
                else
                {
                    fu.Combo = Ui.Combo(104);

                    // 自己的下拉里明确带了「全部」就不再加；
                    // 状态这类下拉不加「全部」，否则会出现两个「全部」。
                    bool hasAll = false;
                    foreach (SelectOption o in f.Options) { if (o.Value == "") { hasAll = true; break; } }
                    // The added "全部" item has an empty value, and BuildQuery drops empty values,
                    // so choosing it sends no parameter for this filter.
                    if (!hasAll && f.Key != "status") fu.Combo.Items.Add(new SelectOption { Value = "", Text = "全部" });
                    foreach (SelectOption o in f.Options) fu.Combo.Items.Add(o);
                    回到出厂(fu.Combo, f);

                    _filterBar.Controls.Add(Ui.Filter(f.Label, fu.Combo));
                }
                _filterUis.Add(fu);
            }

            Button btnQ = Ui.Small("查询", true);
            btnQ.Anchor = AnchorStyles.Left;
            btnQ.Margin = new Padding(6, 0, 8, 6);
            btnQ.Click += delegate { LoadPage(1); };
            _filterBar.Controls.Add(btnQ);

            Button btnR = Ui.Small("重置", false);
            btnR.Anchor = AnchorStyles.Left;
            btnR.Margin = new Padding(0, 0, 14, 6);
            btnR.Click += delegate { ResetFilters(); };
            _filterBar.Controls.Add(btnR);

            Controls.Add(_filterBar);
        }

        /// <summary>
        /// Scans the items in order and selects the first one whose value matches. An empty value
        /// or no match leaves the current selection as it is.
        /// </summary>
        private static void SelectDefault(TileCombo combo, string 值)
        {
            if (值 == "") return;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                SelectOption o = combo.Items[i] as SelectOption;
                if (o != null && o.Value == 值) { combo.SelectedIndex = i; return; }
            }
        }

        /// <summary>
        /// 回到「什么都没动过」的样子：没有默认值时选第一项（状态下拉不选），
        /// 有默认值时选中默认值那一项。
        /// </summary>
        private static void 回到出厂(TileCombo combo, FilterDef f)
        {
            // With no items there is nothing to select, and setting an index would throw.
            if (combo.Items.Count == 0) return;

            if (f.Default == "")
            {
                // Status drop-downs have no "全部" item, so they start with nothing selected, which
                // also sends no parameter.
                combo.SelectedIndex = f.Key == "status" ? -1 : 0;
                return;
            }

            // Selecting item 0 first means that a default matching no item still leaves the first
            // item chosen instead of a stale selection.
            combo.SelectedIndex = 0;
            SelectDefault(combo, f.Default);
        }

        /// <summary>
        /// Each action button forwards to a method below; the count label at the end is filled in
        /// by FillGrid.
        /// </summary>
        private void BuildActionBar()
        {
            _actionBar = Ui.ButtonRow();
            Panel host = Ui.Bar(52);
            host.Dock = DockStyle.Top;
            host.Controls.Add(_actionBar);
            _actionBar.BringToFront();

            _actionBar.Controls.Add(Action("新增", true, delegate { Add(); }));
            _actionBar.Controls.Add(Action("修改", false, delegate { Edit(); }));
            _actionBar.Controls.Add(Action("删除", false, delegate { Delete(); }));
            _actionBar.Controls.Add(Action("批量删除", false, delegate { BatchDelete(); }));
            _actionBar.Controls.Add(Action("照片", false, delegate { Photos(); }));
            _actionBar.Controls.Add(Action("打印证明", false, delegate { Print(); }));
            _actionBar.Controls.Add(Action("导出 Excel", false, delegate { Export(); }));
            // Reloads the current page, but with whatever the filter controls hold now, not the
            // filters of the last search.
            _actionBar.Controls.Add(Action("刷新", false, delegate { LoadPage(_page); }));
            _actionBar.Controls.Add(Action("列设置", false, delegate { ChooseColumns(); }));

            _countLabel = Ui.Muted("");
            _countLabel.Anchor = AnchorStyles.Left;
            _countLabel.Margin = new Padding(14, 0, 0, 0);
            _actionBar.Controls.Add(_countLabel);

            Controls.Add(host);
        }

        private Button Action(string text, bool primary, EventHandler onClick)
        {
            Button b = Ui.Small(text, primary);
            b.Anchor = AnchorStyles.Left;
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// The right-hand panel flows right to left, so the control added first sits at the far
        /// right. On screen the order is page size, previous, next.
        /// </summary>
        private void BuildPager()
        {
            _pager = Ui.Bar(50);
            _pager.Dock = DockStyle.Bottom;

            _pageText = Ui.Muted("");
            _pageText.Top = 16;
            _pageText.Left = 16;
            _pager.Controls.Add(_pageText);

            _pagerRight = new FlowLayoutPanel();
            _pagerRight.Dock = DockStyle.Right;
            _pagerRight.FlowDirection = FlowDirection.RightToLeft;
            _pagerRight.WrapContents = false;
            _pagerRight.AutoSize = true;
            _pagerRight.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _pagerRight.Padding = new Padding(0, 10, 14, 0);
            _pagerRight.BackColor = Ui.CardBg;
            _pager.Controls.Add(_pagerRight);

            _btnNext = Ui.Small("下一页", false);
            _btnNext.Anchor = AnchorStyles.Left;
            // LoadPage does not cap the upper end, but this button is disabled on the last page by
            // UpdatePager.
            _btnNext.Click += delegate { LoadPage(_page + 1); };
            _pagerRight.Controls.Add(_btnNext);

            _btnPrev = Ui.Small("上一页", false);
            _btnPrev.Anchor = AnchorStyles.Left;
            // Page 0 is raised to 1 by LoadPage, and the button is disabled on page 1 anyway.
            _btnPrev.Click += delegate { LoadPage(_page - 1); };
            _pagerRight.Controls.Add(_btnPrev);

            _pageSize = Ui.Combo(76);
            _pageSize.Anchor = AnchorStyles.Left;
            _pageSize.Margin = new Padding(14, 0, 14, 0);
            _pageSize.Items.Add(new SelectOption { Value = "20", Text = "每页 20 条" });
            _pageSize.Items.Add(new SelectOption { Value = "50", Text = "每页 50 条" });
            _pageSize.Items.Add(new SelectOption { Value = "100", Text = "每页 100 条" });
            _pageSize.SelectedIndex = 0;
            _pageSize.SelectedIndexChanged += delegate
            {
                SelectOption o = _pageSize.SelectedItem as SelectOption;
                if (o == null) return;
                int n = 20;
                int.TryParse(o.Value, out n);
                _limit = n;
                // A new page size always returns to page 1, because the old page number may not
                // exist at the new size.
                LoadPage(1);
            };
            _pagerRight.Controls.Add(_pageSize);
            Controls.Add(_pager);
        }

        // ============================================================
        //  列
        // ============================================================

        private void BuildColumns()
        {
            // Column specs are worked out once; later calls, such as from ChooseColumns, only
            // rebuild the grid columns from the cached _cols.
            if (_cols.Count == 0) BuildColSpecs();
            _grid.Columns.Clear();
            _columns.Clear();

            foreach (ColSpec c in _cols)
            {
                DataGridViewTextBoxColumn dgc = new DataGridViewTextBoxColumn();
                dgc.Name = c.Key;
                dgc.HeaderText = c.Title;
                dgc.Width = c.Width;
                dgc.SortMode = DataGridViewColumnSortMode.NotSortable;
                dgc.ReadOnly = true;
                // Every spec becomes a grid column. Ones not in _shown are only hidden, so
                // FillGrid can still fill cells by position.
                dgc.Visible = _shown.Contains(c.Key);
                _grid.Columns.Add(dgc);
                _columns.Add(c.Key);
            }
        }

        /// <summary>
        /// Builds _cols from the module preset or, failing that, from the module's default columns.
        /// Only those columns are marked as shown. Every remaining field is then appended as a
        /// hidden column that the user can turn on.
        /// </summary>
        private void BuildColSpecs()
        {
            _cols.Clear();

            List<ColSpec> preset = Columns.Of(_info.Key);
            if (preset.Count > 0) _cols.AddRange(preset);
            if (_cols.Count == 0)
            {
                foreach (string k in _info.DefaultColumns())
                {
                    FieldDef f = _info.Field(k);
                    if (f != null) _cols.Add(new ColSpec(f.Name, f.Title, Ui.SuggestWidth(f.Name, f.Title)));
                }
            }
            // Seeds the visible set only when nothing is chosen yet, and before the extra fields
            // below are appended, which is why those start hidden.
            if (_shown.Count == 0) foreach (ColSpec c in _cols) _shown.Add(c.Key);
            // 规则里有但没显示出来的列，不主动显示——交给「选择列」里自己勾。
            foreach (FieldDef f in _info.Fields)
            {
                bool has = false;
                foreach (ColSpec c in _cols) if (c.Key == f.Name) { has = true; break; }
                // A literal backslash-n in a field title becomes a real line break in the header.
                if (!has) _cols.Add(new ColSpec(f.Name, f.Title.Replace("\\n", "\n"), Ui.SuggestWidth(f.Name, f.Title)));
            }
        }

        private void ChooseColumns()
        {
            // 全部列都展示出来由自己点选
            List<string> keys = new List<string>();
            List<string> names = new List<string>();
            foreach (ColSpec c in _cols) { keys.Add(c.Key); names.Add(c.Title); }
            List<string> picked = Ui.CheckList("选择要显示的列（可多选）", keys, names, _shown);
            // A cancelled dialog or an empty pick keeps the current columns, so the grid never
            // ends up with none visible.
            if (picked == null || picked.Count == 0) return;

            _shown = picked;
            BuildColumns();
            // Rebuilding the columns clears the grid, so the rows are refilled from the cached
            // _rows without a new request.
            FillGrid();
        }

        /// <summary>
        /// Keeps the current page and the current contents of the filter controls.
        /// </summary>
        public void RefreshData()
        {
            LoadPage(_page);
        }

        // ============================================================
        //  查数
        // ============================================================

        private Dictionary<string, string> BuildQuery()
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            string kw = _kw.Text.Trim();
            // A blank or whitespace-only keyword sends no keyword parameter at all.
            if (kw != "") q["keyword"] = kw;

            foreach (FilterUi fu in _filterUis)
            {
                if (fu.Def.IsAge)
                {
                    string a = fu.From.Text.Trim(), b = fu.To.Text.Trim();
                    // Either bound may be sent alone; for example, entering only 60 in the first
                    // box sends just ParamFrom=60.
                    if (a != "") q[fu.Def.ParamFrom] = a;
                    if (b != "") q[fu.Def.ParamTo] = b;
                }
                else
                {
                    SelectOption o = fu.Combo.SelectedItem as SelectOption;
                    if (o != null && o.Value != "") q[fu.Def.Param] = o.Value;
                }
            }
            return q;
        }

        /// <summary>
        /// Clears the text inputs, puts each drop-down back to its starting state through 回到出厂, and
        /// searches again from page 1.
        /// </summary>
        private void ResetFilters()
        {
            _kw.Text = "";
            foreach (FilterUi fu in _filterUis)
            {
                if (fu.Def.IsAge)
                {
                    fu.From.Text = "";
                    fu.To.Text = "";
                }
                else
                {
                    回到出厂(fu.Combo, fu.Def);
                }
            }
            LoadPage(1);
        }

        private void LoadPage(int page)
        {
            if (page < 1) page = 1;

            Dictionary<string, string> q = BuildQuery();
            // page and limit are set after the filters, so they overwrite any filter whose
            // parameter has the same name.
            q["page"] = page.ToString(CultureInfo.InvariantCulture);
            q["limit"] = _limit.ToString(CultureInfo.InvariantCulture);

            string script = Api.ScriptOf(_info.Key);
            ApiResult r = null;
            bool ok = Ui.Run(delegate { r = Api.I.Call(script, "list", q, false); });
            // On failure or no result, _page, _total, _rows and the grid all keep their previous
            // values.
            if (!ok || r == null) return;

            _total = r.Count;
            _page = page;

            _rows.Clear();
            foreach (object o in r.Rows()) _rows.Add(o);

            FillGrid();
            UpdatePager();
        }

        /// <summary>
        /// Copies _rows into the grid by column position, resizes and aligns the columns, and
        /// updates the count label. It does not touch paging state.
        /// </summary>
        private void FillGrid()
        {
            _grid.SuspendLayout();
            _grid.Rows.Clear();

            foreach (object o in _rows)
            {
                Dictionary<string, object> r = Json.Obj(o);
                int row = _grid.Rows.Add();
                // Both bounds are checked so that a mismatch between _columns and the grid columns
                // cannot index past either list.
                for (int i = 0; i < _columns.Count && i < _grid.Columns.Count; i++)
                {
                    _grid.Rows[row].Cells[i].Value = Columns.Value(r, _columns[i]);
                }
            }

            _grid.ResumeLayout();

            GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
            GridUtil.Center(_grid);          // 表头和正文都水平居中
            // 地址/备注是长文本列，仍然靠左（放在上一行之后，别让它把表头也靠左了）
            string[] longCols = new string[] { "address", "remark", "note", "_bound", "bound" };
            foreach (string c in longCols)
            {
                // Only columns that exist in this module are left-aligned; other names in the list
                // are ignored.
                if (_columns.Contains(c)) GridUtil.LeftAlign(_grid, c);
            }

            if (_countLabel != null) _countLabel.Text = "共 " + _total + " " + _info.CountUnit;
        }

        private void UpdatePager()
        {
            // Rounds up; for example, 45 records at 20 per page gives (45 + 19) / 20 = 3 pages.
            // Zero records still counts as one page.
            int pages = _total <= 0 ? 1 : (_total + _limit - 1) / _limit;
            // Only corrects the displayed page number and button state. The rows already shown are
            // whatever the server returned for the requested page.
            if (_page > pages) _page = pages;

            _pageText.Text = "共 " + _total + " " + _info.CountUnit + "　·　第 " + _page + " / " + pages + " 页";
            _btnPrev.Enabled = _page > 1;
            _btnNext.Enabled = _page < pages;
            _pageText.Top = 16;
        }

        // ============================================================
        //  编辑
        // ============================================================

        private Dictionary<string, object> Current()
        {
            // Maps the grid's current row to the cached record by index, and returns null when
            // there is no current row or the index falls outside _rows.
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= _rows.Count) return null;
            return Json.Obj(_rows[i]);
        }

        private string RowName(Dictionary<string, object> row)
        {
            string n = Json.Get(row, "name");
            // An empty name gives a generic phrase, so the delete prompt still reads naturally.
            return n == "" ? "这条记录" : "「" + n + "」";
        }

        private int RowId(Dictionary<string, object> row)
        {
            // A null row or a missing id both give 0, which the callers treat as not usable.
            return row == null ? 0 : Json.GetInt(row, "id", 0);
        }

        /// <summary>
        /// Rows without a positive id are left out silently, so the count in the confirmation may
        /// be lower than the number of highlighted rows.
        /// </summary>
        private List<int> SelectedIds()
        {
            List<int> ids = new List<int>();
            foreach (DataGridViewRow r in _grid.SelectedRows)
            {
                if (r.Index < 0 || r.Index >= _rows.Count) continue;
                int id = RowId(Json.Obj(_rows[r.Index]));
                if (id > 0) ids.Add(id);
            }
            return ids;
        }

        private void Add()
        {
            // Id 0 opens the form for a new record. A new record is loaded from page 1 because its
            // position in the list is not known here.
            if (RecordForm.Open(_info, Api.ScriptOf(_info.Key), 0)) LoadPage(1);
        }

        private void Edit()
        {
            Dictionary<string, object> row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一行。"); return; }
            int id = RowId(row);
            // Unlike Delete, Photos and Print, a row without an id gets a warning here instead of
            // silently doing nothing.
            if (id <= 0) { Ui.Warn("这行记录没有编号，无法修改。"); return; }

            if (RecordForm.Open(_info, Api.ScriptOf(_info.Key), id)) LoadPage(_page);
        }

        private void Delete()
        {
            Dictionary<string, object> row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一行。"); return; }
            int id = RowId(row);
            if (id <= 0) return;

            if (!Ui.Confirm("确定要删除 " + RowName(row) + " 吗？\r\n删除后无法撤销。")) return;

            string script = Api.ScriptOf(_info.Key);
            // The delete result is ignored; only whether Ui.Run succeeded decides if the page
            // reloads.
            bool ok = Ui.Run(delegate { Api.I.Call(script, "delete", Api.A("id", Api.S(id)), true); });
            if (!ok) return;
            LoadPage(_page);
        }

        private void BatchDelete()
        {
            List<int> ids = SelectedIds();
            if (ids.Count == 0)
            {
                Ui.Warn("请先在列表里选中要删除的行。\r\n\r\n" +
                    "选中多行的方法：按住 Ctrl 逐行点，或按住 Shift 点两端，或用鼠标拖选。");
                return;
            }
            if (!Ui.Confirm("确定要删除选中的 " + ids.Count + " 条记录吗？\r\n删除后无法撤销。")) return;

            string script = Api.ScriptOf(_info.Key);
            bool ok = Ui.Run(delegate { Api.I.BatchDeleteOn(script, ids); });
            if (!ok) return;
            // Goes back to page 1 because several deletions can leave the current page empty or
            // past the end.
            LoadPage(1);
        }

        private void Photos()
        {
            Dictionary<string, object> row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一行。"); return; }
            int id = RowId(row);
            if (id <= 0) return;

            // The dialog is disposed when it closes; nothing on the page reloads afterwards.
            using (PhotoDialog d = new PhotoDialog(_info.Key, id, Json.Get(row, "name")))
            {
                d.ShowDialog(this);
            }
        }

        private void Print()
        {
            Dictionary<string, object> row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一行再套打。"); return; }
            int id = RowId(row);
            if (id <= 0) return;

            TemplatePicker.PickAndPrint(_info.Key, id, Json.Get(row, "name"), this);
        }

        // ============================================================
        //  导出
        // ============================================================

        private void Export()
        {
            // The file name is the module label plus a timestamp to the minute, so two exports in
            // the same minute get the same suggested name.
            string path = GridUtil.Export(_grid, _info.Label, _info.Label + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm"));
            // An empty path means nothing was written, so no message is shown.
            if (path == "") return;
            Ui.Info("已导出到：\r\n" + path + "\r\n\r\n双击这个文件就能用 Excel 打开。");
        }

        // ============================================================
        //  内部
        // ============================================================

        private sealed class FilterUi
        {
            /// <summary>
            /// Exactly one shape is filled per instance: Combo for drop-down filters, or From and
            /// To for age ranges, decided by Def.IsAge.
            /// </summary>
            public FilterDef Def;
            public TileCombo Combo;
            public TileInput From;
            public TileInput To;
        }
    }
}
