/*
 * Shows one module's records as a filterable, paged, read-only grid, with a filter bar, an action
 * row, a summary strip and a pager. Every query path (Enter in the keyword box, a year change,
 * Query, Reset, paging, page size, a view switch, Refresh) ends in Fetch. Fetch turns the filter
 * controls into a parameter dictionary through BuildQuery, loads one page plus summary figures,
 * keeps the raw rows in _rows and redraws the grid, stats and pager. Grid row i always displays
 * _rows[i], so the selection helpers read records from _rows rather than from cells. FileSave
 * turns a returned byte array into a file chosen in a save dialog and offers to open it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 农田管理与保险投保的标准册页：筛选行 + 操作行 + 总览数字 + 表格 + 分页。
    /// 有汇总视图的册页可以切换成「一人一行 / 一户一行」的归并列表。
    /// </summary>
    public sealed class FarmPage : UserControl, IRefreshable
    {
        /// <summary>
        /// Module description that drives filters, columns, script names, permissions and count
        /// units; set once in the constructor.
        /// </summary>
        private readonly ModuleInfo _info;

        private FlowLayoutPanel _filterBar;
        private Panel _actionHost;
        private FlowLayoutPanel _actionBar;
        private StatStrip _stats;
        private DataGridView _grid;
        private Panel _pager;
        private FlowLayoutPanel _pagerRight;
        private TileInput _kw;
        private TileCombo _year;
        private TileCombo _view;
        private Label _pageText;
        private Label _countLabel;
        private Button _btnPrev;
        private Button _btnNext;
        private TileCombo _pageSize;
        private Button _btnAdd;
        private Button _btnEdit;
        private Button _btnDelete;
        private Button _btnBatch;
        private Button _btnPrint;

        /// <summary>
        /// One entry per FilterDef, in _info.Filters order; BuildQuery and Reset walk it to read or
        /// clear the controls.
        /// </summary>
        private readonly List<FilterUi> _filterUis = new List<FilterUi>();
        /// <summary>
        /// Key of each grid column in the same order as _grid.Columns, so FillGrid can match cell
        /// index i to a row field; both are cleared and refilled together.
        /// </summary>
        private readonly List<string> _columns = new List<string>();
        /// <summary>
        /// Keys of the visible detail columns; an empty list means BuildColumns refills it from the
        /// preset on its next run.
        /// </summary>
        private List<string> _shown = new List<string>();

        /// <summary>
        /// Raw rows of the current page, in display order; grid row i is built from _rows[i].
        /// </summary>
        private readonly List<object> _rows = new List<object>();
        private int _page = 1;
        /// <summary>
        /// Page size, kept equal to the page-size combo; 20 matches that combo's first item.
        /// </summary>
        private int _limit = 20;
        /// <summary>
        /// Total record count reported by the server, used by UpdatePager to work out the page
        /// count.
        /// </summary>
        private int _total = 0;
        private bool _groupView = false;
        /// <summary>
        /// Raised while code changes the year combo, so its SelectedIndexChanged handler does not
        /// start a Fetch for each programmatic change.
        /// </summary>
        private bool _suspend = false;

        public FarmPage(ModuleInfo info)
        {
            _info = info;
            BuildUi();
        }

        private bool IsInsurance { get { return ModuleRoute.IsInsurance(_info.Key); } }

        private void BuildUi()
        {
            // Controls go in with the grid first and the filter bar last; WinForms lays out docked
            // controls from the last added to the first, so the later bars take their edges and
            // the grid, added first, is placed in the space they leave.
            BackColor = Ui.PageBg;

            _grid = Ui.Grid();
            // A double-click on the header row has RowIndex -1 and is ignored.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Edit(); };
            Controls.Add(_grid);

            BuildPager();
            BuildStats();
            BuildActionBar();
            BuildFilterBar();
            BuildColumns();
        }

        // ================================================================ 筛选行

        private void BuildFilterBar()
        {
            _filterBar = Ui.FilterBar();

            // An empty SearchHint falls back to the default hint text.
            var hint = _info.SearchHint == "" ? "姓名／身份证／地块编码" : _info.SearchHint;
            _kw = Ui.Input(190);
            var tip = new ToolTip();
            tip.SetToolTip(_kw, "可按" + hint + "检索");
            // Enter runs the query from page 1; SuppressKeyPress keeps the key from being passed
            // on to the text box.
            _kw.KeyDown += delegate(object s, KeyEventArgs e)
            { if (e.KeyCode == Keys.Return) { Fetch(1); e.SuppressKeyPress = true; } };
            _filterBar.Controls.Add(Ui.Filter("关键字", _kw));

            // The year combo exists only for modules with a year; it starts empty and is filled by
            // LoadYears on the first RefreshData.
            if (ModuleRoute.HasYear(_info.Key))
            {
                _year = Ui.Combo(118);
                _year.SelectedIndexChanged += delegate { if (!_suspend) Fetch(1); };
                _filterBar.Controls.Add(Ui.Filter("投保年度", _year));
            }

            foreach (FilterDef fd in _info.Filters)
            {
                FilterUi ui = new FilterUi();
                ui.Def = fd;
                // Age filters become two text boxes sent as ParamFrom and ParamTo; any other
                // filter becomes a combo led by a "默认" option with an empty Value, which
                // BuildQuery skips, so leaving it selected sends no parameter.
                if (fd.IsAge)
                {
                    ui.From = Ui.Input(48); ui.To = Ui.Input(48);
                    _filterBar.Controls.Add(Ui.FilterRange(fd.Label, ui.From, "~", ui.To));
                }
                else
                {
                    ui.Combo = Ui.Combo(104);
                    ui.Combo.Items.Add(new SelectOption { Value = "", Text = "默认" });
                    foreach (SelectOption o in fd.Options) ui.Combo.Items.Add(o);
                    ui.Combo.SelectedIndex = 0;
                    _filterBar.Controls.Add(Ui.Filter(fd.Label, ui.Combo));
                }
                _filterUis.Add(ui);
            }

            // The view combo exists only when a group view is offered; its group label depends on
            // whether this is an insurance module.
            if (_info.HasGroupView)
            {
                _view = Ui.Combo(150);
                _view.Items.Add(new SelectOption { Value = "detail", Text = "明细（一行一条记录）" });
                _view.Items.Add(new SelectOption { Value = "group", Text = IsInsurance ? "汇总（一人一行）" : "汇总（一户一行）" });
                _view.SelectedIndex = 0;
                _view.SelectedIndexChanged += delegate { SwitchView(); };
                _filterBar.Controls.Add(Ui.Filter("查看方式", _view));
            }

            Button query = Ui.Small("查询", true);
            query.Anchor = AnchorStyles.Left;
            query.Margin = new Padding(0, 0, 8, 6);
            query.Click += delegate { Fetch(1); };
            _filterBar.Controls.Add(query);

            Button reset = Ui.Small("重置", false);
            reset.Anchor = AnchorStyles.Left;
            reset.Margin = new Padding(0, 0, 14, 6);
            reset.Click += delegate { Reset(); };
            _filterBar.Controls.Add(reset);

            Controls.Add(_filterBar);
        }

        private void BuildActionBar()
        {
            _actionHost = Ui.Bar(52);
            _actionHost.Dock = DockStyle.Top;
            _actionBar = Ui.ButtonRow();
            _actionHost.Controls.Add(_actionBar);

            // Only the buttons kept in fields are enabled or disabled by SwitchView; export,
            // refresh and column settings stay active in both views, and Refresh reloads the
            // current page.
            _btnAdd = 按钮("新增", true, delegate { Add(); });
            _btnEdit = 按钮("修改", false, delegate { Edit(); });
            _btnDelete = 按钮("删除", false, delegate { Delete(); });
            _btnBatch = 按钮("批量删除", false, delegate { BatchDelete(); });
            _btnPrint = 按钮("打印证明", false, delegate { Print(); });
            按钮("导出 Excel", false, delegate { Export(); });
            按钮("刷新", false, delegate { Fetch(_page); });
            按钮("列设置", false, delegate { ChooseColumns(); });

            // The count label sits after the buttons and is rewritten by UpdatePager.
            _countLabel = Ui.Muted("");
            _countLabel.Anchor = AnchorStyles.Left;
            _countLabel.Margin = new Padding(14, 0, 0, 0);
            _actionBar.Controls.Add(_countLabel);

            Controls.Add(_actionHost);
        }

        /// <summary>
        /// Creates a small button, wires its handler and appends it to _actionBar, so _actionBar
        /// must already exist when this runs.
        /// </summary>
        private Button 按钮(string text, bool primary, EventHandler onClick)
        {
            Button b = Ui.Small(text, primary);
            b.Anchor = AnchorStyles.Left;
            b.Click += onClick;
            _actionBar.Controls.Add(b);
            return b;
        }

        private void BuildStats()
        {
            _stats = new StatStrip();
            Controls.Add(_stats);
        }

        /// <summary>
        /// _pagerRight flows right to left, so Next, added first, sits at the right edge, with Prev
        /// and then the page-size combo to its left.
        /// </summary>
        private void BuildPager()
        {
            _pager = Ui.Bar(50);
            _pager.Dock = DockStyle.Bottom;
            _pageText = Ui.Muted("");
            _pageText.Left = 16; _pageText.Top = 16;
            _pager.Controls.Add(_pageText);

            _pagerRight = new FlowLayoutPanel();
            _pagerRight.Dock = DockStyle.Right;
            _pagerRight.FlowDirection = FlowDirection.RightToLeft;
            _pagerRight.WrapContents = false; _pagerRight.AutoSize = true;
            _pagerRight.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _pagerRight.Padding = new Padding(0, 10, 14, 0);
            _pagerRight.BackColor = Ui.CardBg;
            _pager.Controls.Add(_pagerRight);

            _btnNext = Ui.Small("下一页", false); _btnNext.Anchor = AnchorStyles.Left;
            _btnNext.Click += delegate { Fetch(_page + 1); };
            _pagerRight.Controls.Add(_btnNext);
            _btnPrev = Ui.Small("上一页", false); _btnPrev.Anchor = AnchorStyles.Left;
            // Fetch raises any page below 1 to 1, so Prev can never request page 0.
            _btnPrev.Click += delegate { Fetch(_page - 1); };
            _pagerRight.Controls.Add(_btnPrev);

            _pageSize = Ui.Combo(96);
            _pageSize.Anchor = AnchorStyles.Left;
            _pageSize.Margin = new Padding(14, 0, 14, 0);
            _pageSize.Items.Add(new SelectOption { Value = "20", Text = "每页 20 条" });
            _pageSize.Items.Add(new SelectOption { Value = "50", Text = "每页 50 条" });
            _pageSize.Items.Add(new SelectOption { Value = "100", Text = "每页 100 条" });
            _pageSize.SelectedIndex = 0;
            // With no selection the size stays 20; choosing "每页 50 条" parses to 50, and the fetch
            // restarts at page 1 because the old page number may exceed the new page count.
            _pageSize.SelectedIndexChanged += delegate
            {
                SelectOption o = _pageSize.SelectedItem as SelectOption;
                int n = 20; if (o != null) int.TryParse(o.Value, out n);
                _limit = n; Fetch(1);
            };
            _pagerRight.Controls.Add(_pageSize);

            Controls.Add(_pager);
        }

        // ================================================================ 列

        private void BuildColumns()
        {
            // Columns and keys are rebuilt from scratch each time, so both lists stay aligned
            // index by index.
            _grid.Columns.Clear();
            _columns.Clear();
            if (_groupView)
            {
                // The group view has a fixed column set that comes from this code alone; it
                // returns before _shown is read or changed.
                if (IsInsurance)
                {
                    列("name", "投保人", 0);          列("id_card", "身份证号", 0);
                    列("phone", "联系电话", 0);        列("bank_name", "开户行", 0);
                    列("bank_card", "银行卡号", 0);    列("plots", "投保笔数", 0);
                    列("insured_mu", "投保面积（亩）", 2);
                    列("premium_total", "保费合计（元）", 2); 列("premium_farmer", "农户自交（元）", 2);
                }
                else
                {
                    列("name", "承包方姓名", 0);      列("id_card", "身份证号", 0);
                    列("contractor_code", "承包方编码", 0); 列("plots", "地块数", 0);
                    列("contract_mu", "合同面积（亩）", 2); 列("confirmed_mu", "确权面积（亩）", 2);
                    列("measured_mu", "实测面积（亩）", 2);
                }
                // Group columns are fitted here at once, since no preset widths apply to them.
                GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
                GridUtil.Center(_grid);
                return;
            }

            List<ColSpec> preset = Columns.Of(_info.Key);
            // An empty _shown is filled from the preset keys, or from DefaultColumns when the
            // module has no preset.
            if (_shown.Count == 0)
            {
                foreach (ColSpec c in preset) _shown.Add(c.Key);
                if (_shown.Count == 0) _shown = _info.DefaultColumns();
            }
            List<ColSpec> all = new List<ColSpec>(preset);
            // Every field missing from the preset is appended; a title containing a literal
            // backslash followed by n is turned into a real line break, giving a two-line header.
            foreach (FieldDef f in _info.Fields)
            {
                bool has = false; foreach (ColSpec c in all) if (c.Key == f.Name) { has = true; break; }
                if (!has) all.Add(new ColSpec(f.Name, f.Title.Replace("\\n", "\n"), Ui.SuggestWidth(f.Name, f.Title)));
            }

            foreach (ColSpec c in all)
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.Name = c.Key; col.HeaderText = c.Title; col.Width = c.Width;
                // Keeping columns unsortable keeps the grid's row order equal to _rows, which
                // Current and SelectedIds depend on.
                col.SortMode = DataGridViewColumnSortMode.NotSortable; col.ReadOnly = true;
                // Hidden columns are still created, so _columns keeps the same index as
                // _grid.Columns and FillGrid fills them too.
                col.Visible = _shown.Contains(c.Key);
                _grid.Columns.Add(col);
                _columns.Add(c.Key);
            }
        }

        /// <summary>
        /// Columns with decimals store that count in Tag, which FillGrid reads in group view to pad
        /// numbers, and they get at least 116 pixels of width.
        /// </summary>
        private void 列(string name, string title, int decimals)
        {
            DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
            col.Name = name; col.HeaderText = title; col.Width = Ui.SuggestWidth(name, title);
            col.SortMode = DataGridViewColumnSortMode.NotSortable; col.ReadOnly = true;
            if (decimals > 0) { col.Tag = decimals; col.Width = Math.Max(col.Width, 116); }
            _grid.Columns.Add(col);
            _columns.Add(name);
        }

        private void ChooseColumns()
        {
            if (_groupView)
            {
                Ui.Info("汇总视图的列是固定的（服务端归并后只给这几个数）。\r\n要看逐条的明细，请把上面的「查看方式」切回「明细」。");
                return;
            }
            // The candidate list is built in the same order as BuildColumns: preset columns first,
            // then the remaining fields.
            List<string> names = new List<string>(); List<string> titles = new List<string>();
            foreach (ColSpec c in Columns.Of(_info.Key)) { names.Add(c.Key); titles.Add(c.Title); }
            foreach (FieldDef f in _info.Fields) if (!names.Contains(f.Name)) { names.Add(f.Name); titles.Add(f.Title); }
            List<string> chosen = Ui.CheckList("选择要显示的列（可多选）", names, titles, _shown);
            // Cancelling or unticking everything leaves the current columns as they are.
            if (chosen == null || chosen.Count == 0) return;
            _shown = chosen;
            // Rebuilding and refilling from the rows already held changes the display without
            // another server call.
            BuildColumns();
            FillGrid();
        }

        // ================================================================ 取数

        public void RefreshData()
        {
            // Years are loaded only while the combo is empty, so a failed load is tried again on
            // the next refresh.
            if (_year != null && _year.Items.Count == 0) LoadYears();
            Fetch(_page);
        }

        /// <summary>投保册的年度从服务端取；其他册只给当年。</summary>
        private void LoadYears()
        {
            // Years are gathered inside Ui.Run and applied to the combo only when it returns true.
            List<int> years = new List<int>();
            bool ok = Ui.Run(delegate
            {
                if (IsInsurance) years.AddRange(Api.I.InsuranceYears(_info.Key));
                else years.Add(DateTime.Now.Year);
            });
            if (!ok) return;
            // If the previously selected year is in the new list it stays selected; if it is
            // missing, or nothing was selected (keep is 0), the first entry is chosen.
            int keep = SelectedYear();
            _suspend = true;
            try
            {
                _year.Items.Clear();
                foreach (int y in years) _year.Items.Add(new SelectOption { Value = y.ToString(System.Globalization.CultureInfo.InvariantCulture), Text = y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 年" });
                int pick = 0;
                for (int i = 0; i < _year.Items.Count; i++)
                {
                    SelectOption o = _year.Items[i] as SelectOption;
                    if (o != null && keep > 0 && o.Value == keep.ToString(System.Globalization.CultureInfo.InvariantCulture)) pick = i;
                }
                _year.SelectedIndex = pick;
            }
            finally { _suspend = false; }
        }

        /// <summary>
        /// Returns 0 when there is no year combo, no selection or an unparsable value; callers
        /// treat 0 as "no year".
        /// </summary>
        private int SelectedYear()
        {
            if (_year == null) return 0;
            SelectOption o = _year.SelectedItem as SelectOption;
            int n = 0;
            if (o != null) int.TryParse(o.Value, out n);
            return n;
        }

        private Dictionary<string, string> BuildQuery()
        {
            // Starts from the module's base parameters and adds only non-empty filters, so a blank
            // field sends nothing. For example, keyword "  abc " sends keyword=abc, and an age
            // range with only From "30" sends only ParamFrom. Paging keys are added by Fetch, so
            // Export and LoadGroup use the same filters without them.
            Dictionary<string, string> q = Api.ModuleExtra(_info.Key);
            string kw = _kw == null ? "" : _kw.Text.Trim();
            if (kw != "") q["keyword"] = kw;
            int year = SelectedYear();
            if (year > 0 && ModuleRoute.HasYear(_info.Key)) q["year"] = year.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (FilterUi ui in _filterUis)
            {
                if (ui.Def.IsAge)
                {
                    string a = ui.From.Text.Trim(), b = ui.To.Text.Trim();
                    if (a != "") q[ui.Def.ParamFrom] = a;
                    if (b != "") q[ui.Def.ParamTo] = b;
                }
                else
                {
                    SelectOption o = ui.Combo.SelectedItem as SelectOption;
                    if (o != null && o.Value != "") q[ui.Def.Param] = o.Value;
                }
            }
            return q;
        }

        private void Reset()
        {
            // With _suspend set, resetting the year combo does not fetch; a single Fetch(1) runs
            // once every control is cleared. The view combo is left unchanged.
            _suspend = true;
            try
            {
                _kw.Text = "";
                foreach (FilterUi ui in _filterUis)
                {
                    if (ui.Def.IsAge) { ui.From.Text = ""; ui.To.Text = ""; }
                    else if (ui.Combo.Items.Count > 0) ui.Combo.SelectedIndex = 0;
                }
                // The year goes back to the first entry of the loaded list, which is whatever year
                // the server listed first.
                if (_year != null && _year.Items.Count > 0) _year.SelectedIndex = 0;
            }
            finally { _suspend = false; }
            Fetch(1);
        }

        private void SwitchView()
        {
            SelectOption o = _view == null ? null : _view.SelectedItem as SelectOption;
            // Only the "group" value turns on the grouped view; a missing combo or selection means
            // detail.
            _groupView = o != null && o.Value == "group";
            _btnAdd.Enabled = !_groupView && _info.CanAdd;
            _btnEdit.Enabled = !_groupView;
            _btnDelete.Enabled = !_groupView && _info.CanDelete;
            _btnBatch.Enabled = !_groupView && _info.CanDelete;
            _btnPrint.Enabled = !_groupView;
            // Clearing _shown means a return to the detail view restores the preset columns,
            // dropping any earlier column choice.
            _shown = new List<string>();
            BuildColumns();
            Fetch(1);
        }

        private void Fetch(int page)
        {
            if (page < 1) page = 1;
            // The grouped view uses its own request; the detail path below adds page and limit to
            // the query itself.
            if (_groupView) { LoadGroup(page); return; }
            Dictionary<string, string> q = BuildQuery();
            q["page"] = page.ToString(System.Globalization.CultureInfo.InvariantCulture);
            q["limit"] = _limit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ApiResult res = null;
            Dictionary<string, object> sum = new Dictionary<string, object>();
            // The list and the summary load in the same Ui.Run; the summary call receives the same
            // dictionary, which by then also carries page and limit.
            bool ok = Ui.Run(delegate { res = Api.I.Call(_info.Script, "list", q, false); sum = Api.I.SummaryOf(_info.Key, q); });
            // On failure nothing is touched, so the old rows, page number and totals stay on
            // screen.
            if (!ok || res == null) return;
            _total = res.Count; _page = page;
            _rows.Clear(); foreach (object o in res.Rows()) _rows.Add(o);
            FillGrid(); UpdateStats(sum); UpdatePager();
        }

        private void LoadGroup(int page)
        {
            if (page < 1) page = 1;
            Dictionary<string, string> q = BuildQuery();
            ApiResult res = null;
            Dictionary<string, object> sum = new Dictionary<string, object>();
            // Here the year, page and limit are passed as separate arguments, so q carries only
            // the filters.
            bool ok = Ui.Run(delegate { res = Api.I.GroupList(_info.Key, SelectedYear(), q, page, _limit); sum = Api.I.SummaryOf(_info.Key, q); });
            if (!ok || res == null) return;
            _total = res.Count; _page = page;
            _rows.Clear(); foreach (object o in res.Rows()) _rows.Add(o);
            FillGrid(); UpdateStats(sum); UpdatePager();
        }

        private void FillGrid()
        {
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (object o in _rows)
            {
                // Each row is rebuilt from the stored raw object; cell i is taken from the field
                // named _columns[i], bounded by both column counts.
                Dictionary<string, object> row = Json.Obj(o);
                int ri = _grid.Rows.Add();
                for (int i = 0; i < _columns.Count && i < _grid.Columns.Count; i++)
                {
                    DataGridViewColumn col = _grid.Columns[i];
                    object dec = col.Tag;
                    // Grouped values are read raw and padded when the column's Tag holds a decimal
                    // count; detail values go through Columns.Value.
                    string val; if (_groupView) { val = Json.Get(row, _columns[i]); if (dec is int) val = Pad(val, (int)dec); }
                    else val = Columns.Value(row, _columns[i]);
                    _grid.Rows[ri].Cells[i].Value = val;
                }
            }
            _grid.ResumeLayout();
            // Columns are fitted and centred after filling, then the address, remark and _bound
            // columns are set back to left alignment.
            GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
            GridUtil.Center(_grid);
            GridUtil.LeftAlign(_grid, "address");
            GridUtil.LeftAlign(_grid, "remark");
            GridUtil.LeftAlign(_grid, "_bound");
        }

        /// <summary>
        /// Worked values with 2 decimals: "3.5" gives "3.50", "1234.567" gives "1234.57", an empty
        /// string gives "0.00" because d stays 0, and non-numeric text is returned unchanged.
        /// </summary>
        private static string Pad(string raw, int decimals)
        {
            double d = 0; if (raw != "" && !double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return raw;
            return d.ToString("0." + new string('0', decimals), System.Globalization.CultureInfo.InvariantCulture);
        }

        private void UpdateStats(Dictionary<string, object> sum)
        {
            // The grouped view shows the Summary figures and the detail view the DetailSummary
            // ones; with none defined the strip is left as it was.
            List<StatDef> defs = _groupView ? _info.Summary : _info.DetailSummary;
            if (defs == null || defs.Count == 0) return;
            _stats.Show(defs, sum);
            _stats.SetTip(_groupView ? "数字跟着上面的筛选走（不是全村合计）" : "数字跟着上面的筛选走；一行是一条" + _info.CountUnit + "记录");
        }

        private void UpdatePager()
        {
            // Ceiling division: 45 records at 20 per page gives (45 + 19) / 20 = 3 pages; a total
            // of 0 still counts as 1 page.
            int pages = _total <= 0 ? 1 : (_total + _limit - 1) / _limit;
            // The page number is only lowered for the label and the buttons; no new fetch is made.
            if (_page > pages) _page = pages;
            // Grouped counts use GroupUnit, or "条" when it is empty; detail counts use CountUnit.
            string unit = _groupView ? (_info.GroupUnit == "" ? "条" : _info.GroupUnit) : _info.CountUnit;
            _pageText.Text = "共 " + _total + " " + unit + "　·　第 " + _page + " / " + pages + " 页";
            _btnPrev.Enabled = _page > 1;
            _btnNext.Enabled = _page < pages;
            if (_countLabel != null) _countLabel.Text = "共 " + _total + " " + unit;
        }

        // ================================================================ 选中行

        private Dictionary<string, object> Current()
        {
            // Maps the grid's current row to _rows by index; returns null when no row is current
            // or the index is outside the loaded rows.
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= _rows.Count) return null;
            return Json.Obj(_rows[i]);
        }

        private int RowId(Dictionary<string, object> row)
        {
            // A null row or one without an "id" field gives 0, which callers treat as "not a real
            // record".
            return row == null ? 0 : Json.GetInt(row, "id", 0);
        }

        /// <summary>
        /// Collects the ids of all selected rows, skipping rows outside _rows and rows whose id is
        /// 0 or less.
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

        // ================================================================ 新增 · 修改 · 删除

        private void Add()
        {
            // The module's CanAdd flag blocks adding outright, whatever the view.
            if (!_info.CanAdd) { Ui.Warn("这一册没有「新增」——记录来自户籍名册，只能登记或清空。"); return; }
            Dictionary<string, string> extra = Api.ModuleExtra(_info.Key);
            // The new record gets the module's base parameters and, when the module has a year,
            // the selected year.
            if (ModuleRoute.HasYear(_info.Key) && SelectedYear() > 0) extra["year"] = SelectedYear().ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Id 0 opens the form for a new record; after a save the list returns to page 1.
            if (RecordForm.Open(_info, _info.Script, 0, extra)) Fetch(1);
        }

        private void Edit()
        {
            Dictionary<string, object> row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一行。"); return; }
            int id = RowId(row);
            // Rows without a positive id cannot be edited; the message points users back to the
            // detail view.
            if (id <= 0) { Ui.Warn("这行没有编号，无法修改。\r\n\r\n（汇总视图的行是归并出来的，不是一条真实记录 —— 请把「查看方式」切回「明细」再改。）"); return; }
            Dictionary<string, string> extra = Api.ModuleExtra(_info.Key);
            if (ModuleRoute.HasYear(_info.Key) && SelectedYear() > 0) extra["year"] = SelectedYear().ToString(System.Globalization.CultureInfo.InvariantCulture);
            // After a save the current page is reloaded, keeping the user's place.
            if (RecordForm.Open(_info, _info.Script, id, extra)) Fetch(_page);
        }

        private void Delete()
        {
            Dictionary<string, object> row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一行。"); return; }
            // A row without a positive id is ignored silently; the confirmation names the person
            // when the row has a non-empty "name".
            int id = RowId(row); if (id <= 0) return;
            string name = Json.Get(row, "name");
            if (!Ui.Confirm("确定要删除" + (name == "" ? "这条记录" : "「" + name + "」的这条记录") + "吗？\r\n删除后无法撤销。")) return;
            if (Ui.Run(delegate { Api.I.Call(_info.Script, "delete", Api.A("id", Api.S(id)), true); })) Fetch(_page);
        }

        private void BatchDelete()
        {
            List<int> ids = SelectedIds();
            if (ids.Count == 0) { Ui.Warn("请先在列表里选中要删除的行。\r\n\r\n选中多行的方法：按住 Ctrl 逐行点，或按住 Shift 点两端，或用鼠标拖选。"); return; }
            if (!Ui.Confirm("确定要删除选中的 " + ids.Count + " 条记录吗？\r\n删除后无法撤销。")) return;
            // After a batch delete the list goes back to page 1.
            if (Ui.Run(delegate { Api.I.BatchDeleteOn(_info.Script, ids); })) Fetch(1);
        }

        // ================================================================ 打印 · 导出

        private void Print()
        {
            Dictionary<string, object> row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一行再套打。"); return; }
            // Printing needs a linked villager id; the row's own id is not used here.
            int vid = Json.GetInt(row, "villager_id", 0);
            if (vid <= 0)
            {
                Ui.Warn("这条记录没有关联到户籍名册里的村民，所以套打不出文书。\r\n\r\n修改这条记录、把身份证号填成户籍名册里已有的人，保存后会自动关联。");
                return;
            }
            // The template picker gets the "villager" kind, the villager id, the row's name and
            // this control as owner.
            TemplatePicker.PickAndPrint("villager", vid, Json.Get(row, "name"), this);
        }

        /// <summary>导出就是文件下载 —— 打开对话框选保存位置。</summary>
        private void Export()
        {
            // Uses the same filters as the list but no paging; the script comes from
            // ModuleRoute.ScriptFile rather than _info.Script.
            Dictionary<string, string> q = BuildQuery();
            byte[] data = null;
            if (!Ui.Run(delegate { data = Api.I.DataExportBytes(ModuleRoute.ScriptFile(_info.Key), _info.ExportAct, q); })) return;
            string file = FileSave.Excel(data, _info.Label + "_" + FileSave.Stamp());
            // Offer does nothing when Excel returned "", which covers a cancelled dialog, empty
            // data and a failed write alike.
            FileSave.Offer(file, _info.Label + "已导出（Excel 表格）。");
        }

        /// <summary>
        /// Age filters fill From and To, and other filters fill Combo; the unused fields stay null,
        /// so callers check Def.IsAge first.
        /// </summary>
        private sealed class FilterUi
        {
            public FilterDef Def;
            public TileCombo Combo;
            public TileInput From;
            public TileInput To;
        }
    }

    /// <summary>
    /// 把脚本吐回来的二进制做成本地文件。
    /// </summary>
    public static class FileSave
    {
        /// <summary>弹出保存对话框写进磁盘；返回保存后的全路径，取消返回 ""。</summary>
        public static string Bytes(byte[] data, string 建议文件名, string 过滤器, string 扩展名)
        {
            // Missing or empty data is reported before any dialog opens, and "" is returned just
            // as for a cancel.
            if (data == null || data.Length == 0) { Ui.Warn("服务端没有返回文件内容，请稍后重试。"); return ""; }
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Title = "保存文件";
                d.Filter = 过滤器;
                d.FileName = 建议文件名;
                d.DefaultExt = 扩展名;
                if (d.ShowDialog() != DialogResult.OK) return "";
                // A write failure is shown to the user and returns "", so callers cannot tell it
                // apart from a cancel.
                try { System.IO.File.WriteAllBytes(d.FileName, data); }
                catch (Exception ex) { Ui.Warn("写文件失败：" + ex.Message); return ""; }
                return d.FileName;
            }
        }

        public static string Excel(byte[] data, string 建议文件名)
        {
            // The filter is pairs of description|pattern with an all-files fallback; DefaultExt is
            // appended when the user types a name without an extension.
            return Bytes(data, 建议文件名, "Excel 工作簿 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*", "xlsx");
        }

        public static string Sql(byte[] data, string 建议文件名)
        {
            return Bytes(data, 建议文件名, "SQL 备份文件 (*.sql)|*.sql|所有文件 (*.*)|*.*", "sql");
        }

        public static void Offer(string path, string 说明)
        {
            // An empty path means nothing was saved, so there is nothing to offer.
            if (path == null || path == "") return;
            if (!Ui.Confirm(说明 + "\r\n\r\n已经保存到：\r\n" + path + "\r\n\r\n现在打开它吗？")) return;
            Open(path);
        }

        /// <summary>
        /// 用系统默认程序打开 —— 失败时把路径显示出来，方便自己去开。
        /// </summary>
        public static void Open(string path)
        {
            try { System.Diagnostics.Process.Start(path); }
            catch (Exception ex) { Ui.Warn("没能打开文件：" + ex.Message + "\r\n\r\n可以自己到下面这个位置看：\r\n" + path); }
        }

        /// <summary>在资源管理器里定位到文件。</summary>
        public static void Reveal(string path)
        {
            // The path is quoted after /select, so paths containing spaces reach Explorer as one
            // argument.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch (Exception ex) { Ui.Warn("没能打开文件夹：" + ex.Message); }
        }

        public static string Stamp()
        {
            // Local time to the minute, giving eight digits, an underscore and four digits; two
            // exports in the same minute get the same suggested name.
            return DateTime.Now.ToString("yyyyMMdd_HHmm");
        }
    }
}
