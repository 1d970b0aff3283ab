/*
 * Runs a WinForms page for recording villagers' social security cards, with a filter bar, action
 * buttons, a stats strip, a paged grid and a pager. The filter controls feed BuildQuery. Fetch
 * sends that query, plus page and limit, to Api.I.BankList and Api.I.BankStats, keeps the returned
 * rows in _rows, then redraws the grid, stats and pager. Grid rows and columns stay parallel to
 * _rows and _columns, which is how Current and SelectedIds map a selected grid row back to its
 * record. RefreshData runs LoadSchema once, before its first fetch, to fill the dropdowns from
 * Api.I.Schema("bank"), and the register and clear actions write through the API and refetch the
 * current page on success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>社保卡登记</summary>
    public sealed class BankPage : UserControl, IRefreshable
    {
        private DataGridView _grid;
        private FlowLayoutPanel _filterBar;
        private Panel _actionHost;
        private FlowLayoutPanel _actionBar;
        private StatStrip _stats;
        private Panel _pager;
        private FlowLayoutPanel _pagerRight;
        private TileInput _kw;
        private TileCombo _state;
        private TileCombo _bank, _gender;
        private TileInput _ageFrom, _ageTo;
        private TileCombo _group, _personStatus;
        private Label _pageText;
        private Label _countLabel;
        private Button _btnPrev, _btnNext;
        private TileCombo _pageSize;
        /// <summary>
        /// _page is the page last loaded successfully, _limit is the page size chosen in the pager
        /// combo, and _total is the row count the server reported, which UpdatePager turns into a
        /// page count.
        /// </summary>
        private int _page = 1, _limit = 20, _total;
        /// <summary>
        /// While true, Fetch returns at once. LoadSchema and Reset set it in a try/finally so that
        /// changing several combos in code doesn't make each SelectedIndexChanged handler send its
        /// own request.
        /// </summary>
        private bool _suspend;
        /// <summary>
        /// Holds the bank schema from the API. RefreshData treats an empty dictionary as not loaded
        /// yet and loads it before fetching.
        /// </summary>
        private readonly Dictionary<string, object> _schema = new Dictionary<string, object>();
        /// <summary>
        /// Column keys in the same order as _grid.Columns, so FillGrid can use a column index to
        /// find the data key for that cell.
        /// </summary>
        private readonly List<string> _columns = new List<string>();
        /// <summary>
        /// Raw row objects from the last successful fetch, in display order, so grid row i shows
        /// _rows[i].
        /// </summary>
        private readonly List<object> _rows = new List<object>();

        // 登记情况口径：汇总数字跟着「人员状态」下拉框走。
        private static List<StatDef> 建口径()
        {
            // The keys here must match the keys in the dictionary from Api.I.BankStats that
            // _stats.Show reads. Only the rate shows one decimal place.
            return new List<StatDef>
            {
                新项("total", "在册村民", "人", 0),
                新项("done", "已登记社保卡", "人", 0),
                新项("todo", "还没登记", "人", 0),
                新项("rate", "登记率", "%", 1),
            };
        }

        private static StatDef 新项(string key, string label, string unit, int decimals)
        {
            return new StatDef { Key = key, Label = label, Unit = unit, Decimals = decimals };
        }
        /// <summary>
        /// Built once when the class loads and shared by every BankPage instance.
        /// </summary>
        private static readonly List<StatDef> Stats = 建口径();

        /// <summary>
        /// Column names that start hidden whatever default flag the caller of 列 passes. The column
        /// chooser can still show them.
        /// </summary>
        private static readonly List<string> 隐藏 = 建隐藏();

        private static List<string> 建隐藏()
        {
            return new List<string> { "household_no" };
        }

        public BankPage() { BuildUi(); }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;
            _grid = Ui.Grid();
            // Double-clicking a data row opens the register dialog. The header row has index -1
            // and is ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Register(); };
            Controls.Add(_grid);
            BuildPager();
            BuildStats();
            BuildActionBar();
            BuildFilterBar();
            BuildColumns();
        }

        private void BuildFilterBar()
        {
            _filterBar = Ui.FilterBar();

            _kw = Ui.Input(140);
            ToolTip tip = new ToolTip();
            tip.SetToolTip(_kw, "可按 姓名／身份证／社保卡号／户主／电话／住址 检索");
            // Enter in the keyword box runs the search from page 1 and suppresses the key press so
            // the text box doesn't handle it as well.
            _kw.KeyDown += (s, e) =>
                { if (e.KeyCode == Keys.Return) { Fetch(1); e.SuppressKeyPress = true; } };
            _filterBar.Controls.Add(Ui.Filter("关键字", _kw));

            _state = Ui.Combo(92);
            // Each combo's first option has an empty Value, which 加选 treats as no filter.
            // SelectedIndex is set before the handler is attached, so this initial selection
            // triggers no fetch.
            _state.Items.Add(new SelectOption { Value = "", Text = "全部" });
            _state.Items.Add(new SelectOption { Value = "已登记", Text = "已登记" });
            _state.Items.Add(new SelectOption { Value = "未登记", Text = "未登记" });
            _state.SelectedIndex = 0;
            // Every filter change restarts at page 1, because the old page number may be beyond
            // the new result's page count.
            _state.SelectedIndexChanged += (s, e) => Fetch(1);
            _filterBar.Controls.Add(Ui.Filter("登记情况", _state));

            // Only the 全部 option is added here. LoadSchema appends the bank list taken from the
            // schema's bank_type field.
            _bank = Ui.Combo(130);
            _bank.Items.Add(new SelectOption { Value = "", Text = "全部" });
            _bank.SelectedIndex = 0;
            _bank.SelectedIndexChanged += (s, e) => Fetch(1);
            _filterBar.Controls.Add(Ui.Filter("发卡银行", _bank));

            _gender = Ui.Combo(76);
            // LoadSchema clears and rebuilds the gender and group items from the schema's filters.
            _gender.Items.Add(new SelectOption { Value = "", Text = "全部" });
            _gender.SelectedIndex = 0;
            _gender.SelectedIndexChanged += (s, e) => Fetch(1);
            _filterBar.Controls.Add(Ui.Filter("性别", _gender));

            // The age bounds have no change handler of their own, so they take effect on the next
            // fetch.
            _ageFrom = Ui.Input(40);
            _ageTo = Ui.Input(40);
            _filterBar.Controls.Add(Ui.FilterRange("年龄", _ageFrom, "~", _ageTo));

            _group = Ui.Combo(110);
            _group.Items.Add(new SelectOption { Value = "", Text = "全部" });
            _group.SelectedIndex = 0;
            _group.SelectedIndexChanged += (s, e) => Fetch(1);
            _filterBar.Controls.Add(Ui.Filter("村民小组", _group));

            // Starts with no items. LoadSchema fills it and may preselect the schema's default
            // status.
            _personStatus = Ui.Combo(96);
            _personStatus.SelectedIndexChanged += (s, e) => Fetch(1);
            _filterBar.Controls.Add(Ui.Filter("人员状态", _personStatus));

            _filterBar.Controls.Add(按钮("查询", true, (s, e) => Fetch(1)));
            _filterBar.Controls.Add(按钮("重置", false, (s, e) => Reset()));
            Controls.Add(_filterBar);
        }

        private void BuildActionBar()
        {
            // The action buttons sit in a ButtonRow inside a fixed-height bar docked to the top.
            _actionHost = Ui.Bar(52);
            _actionHost.Dock = DockStyle.Top;
            _actionBar = Ui.ButtonRow();
            _actionHost.Controls.Add(_actionBar);

            加按钮("登记 / 修改社保卡", true, (s, e) => Register());
            加按钮("清空社保卡", false, (s, e) => ClearOne());
            加按钮("批量清空", false, (s, e) => BatchClear());
            加按钮("导出 Excel", false, (s, e) => Export());
            // Refresh reloads the current page with the current filters.
            加按钮("刷新", false, (s, e) => Fetch(_page));
            加按钮("列设置", false, (s, e) => ChooseColumns());
            // Shows the total count next to the buttons. UpdatePager sets its text.
            _countLabel = Ui.Muted("");
            _countLabel.Anchor = AnchorStyles.Left;
            _countLabel.Margin = new Padding(14, 0, 0, 0);
            _actionBar.Controls.Add(_countLabel);
            Controls.Add(_actionHost);
        }

        /// <summary>
        /// Shared factory for the small left-anchored buttons in the filter and action bars.
        /// </summary>
        private Button 按钮(string text, bool primary, EventHandler onClick)
        {
            Button b = Ui.Small(text, primary);
            b.Anchor = AnchorStyles.Left;
            b.Margin = new Padding(0, 0, 8, 6);
            b.Click += onClick;
            return b;
        }

        private void 加按钮(string text, bool primary, EventHandler onClick)
        {
            _actionBar.Controls.Add(按钮(text, primary, onClick));
        }

        // ===== 求和条 =====
        private void BuildStats()
        {
            // The tip says the stats follow the filters, but Fetch passes only the person status
            // to BankStats.
            _stats = new StatStrip();
            _stats.SetTip("数字跟着上面的筛选走");
            Controls.Add(_stats);
        }

        // ===== 底部翻页条 =====
        private void BuildPager()
        {
            // Builds the bottom bar, with the page text on the left and the previous, next and
            // size controls on the right.
            _pager = Ui.Bar(50);
            _pager.Dock = DockStyle.Bottom;
            _pageText = Ui.Muted("");
            _pageText.Left = 16;
            _pageText.Top = 16;
            _pager.Controls.Add(_pageText);

            _pagerRight = new FlowLayoutPanel(); // 从右往左排：下一页、上一页、每页条数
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
            // UpdatePager disables Previous on page 1 and Next on the last page, and Fetch also
            // raises any page below 1 to 1.
            _btnNext.Click += (s, e) => Fetch(_page + 1);
            _pagerRight.Controls.Add(_btnNext);

            _btnPrev = Ui.Small("上一页", false);
            _btnPrev.Anchor = AnchorStyles.Left;
            _btnPrev.Click += (s, e) => Fetch(_page - 1);
            _pagerRight.Controls.Add(_btnPrev);

            _pageSize = Ui.Combo(96);
            _pageSize.Anchor = AnchorStyles.Left;
            _pageSize.Margin = new Padding(14, 0, 14, 0);
            _pageSize.Items.Add(new SelectOption { Value = "20", Text = "每页 20 条" });
            _pageSize.Items.Add(new SelectOption { Value = "50", Text = "每页 50 条" });
            _pageSize.Items.Add(new SelectOption { Value = "100", Text = "每页 100 条" });
            // Set before the handler below is attached, so this initial selection triggers no
            // fetch.
            _pageSize.SelectedIndex = 0;
            // A size change restarts at page 1 because the old page may no longer exist. For
            // example, page 5 of 90 people at 20 per page is out of range at 100 per page, where
            // there is only one page.
            _pageSize.SelectedIndexChanged += (s, e) =>
                {
                    SelectOption o = _pageSize.SelectedItem as SelectOption;
                    int n = 20;
                    // If the selected item isn't a SelectOption, n keeps its default of 20.
                    if (o != null) int.TryParse(o.Value, out n);
                    _limit = n;
                    Fetch(1);
                };
            _pagerRight.Controls.Add(_pageSize);
            Controls.Add(_pager);
        }

        /// <summary>
        /// Rebuilds the grid columns and _columns together: first the columns listed by
        /// Columns.Of("bank"), then four extra columns that start hidden.
        /// </summary>
        private void BuildColumns()
        {
            _grid.Columns.Clear();
            _columns.Clear();
            foreach (ColSpec col in Columns.Of("bank"))
                列(col.Key, col.Title, col.Width);

            // 这几列默认藏起来，可在「列设置」里选出来。
            列("household_no", "户号", 110, true);
            列("phone", "联系电话", 124, true);
            列("age_text", "年龄", 70, true);
            列("address", "家庭住址", 240, true);
        }

        private void 列(string name, string title, int 宽)
        {
            列(name, title, 宽, false);
        }

        /// <summary>
        /// Adds one read-only, unsortable text column and records its key in _columns at the same
        /// index. Sorting is off so grid row order keeps matching _rows, which Current and
        /// SelectedIds depend on.
        /// </summary>
        private void 列(string name, string title, int 宽, bool 默认隐藏)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
            c.Name = name;
            c.HeaderText = title;
            c.Width = 宽;
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            c.ReadOnly = true;
            // A column is visible only if it is neither in 隐藏 nor flagged hidden by default.
            c.Visible = !隐藏.Contains(name) && !默认隐藏;
            _grid.Columns.Add(c);
            _columns.Add(name);
        }

        /// <summary>
        /// Returns the names of the currently visible columns, used to pre-tick the column chooser.
        /// </summary>
        private List<string> 已显示()
        {
            List<string> r = new List<string>();
            foreach (DataGridViewColumn c in _grid.Columns)
                if (c.Visible) r.Add(c.Name);
            return r;
        }

        /// <summary>
        /// Offers every grid column in the chooser with the visible ones ticked. A null or empty
        /// result leaves the columns as they were, so the grid can't be left with no visible
        /// column. FillGrid then runs again to refit the widths.
        /// </summary>
        private void ChooseColumns()
        {
            List<string> 名 = new List<string>(), 标 = new List<string>();
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                名.Add(c.Name);
                标.Add(c.HeaderText);
            }
            List<string> 保留 = Ui.CheckList("选择要显示的列（可多选）", 名, 标, 已显示());
            if (保留 == null || 保留.Count == 0) return;
            foreach (DataGridViewColumn c in _grid.Columns)
                c.Visible = 保留.Contains(c.Name);
            FillGrid();
        }

        /// <summary>
        /// Implements IRefreshable. The schema loads only while _schema is empty, so a failed load
        /// is retried on the next refresh, and then the current page is fetched again.
        /// </summary>
        public void RefreshData()
        {
            if (_schema.Count == 0) LoadSchema();
            Fetch(_page);
        }

        /// <summary>候选项里没有「全部」时，在前头补一个空值的「全部」。</summary>
        internal static List<SelectOption> 补空档(List<SelectOption> 候选)
        {
            // An option whose Value is 全部 counts as already present. For example, [男, 女] becomes
            // [全部 (empty value), 男, 女], while [全部, A] is returned as is. A null list gives just
            // the empty 全部 option.
            bool 有 = false;
            if (候选 != null)
                foreach (SelectOption o in 候选)
                    if (o.Value == "全部") { 有 = true; break; }
            List<SelectOption> r = new List<SelectOption>();
            if (!有) r.Add(new SelectOption { Value = "", Text = "全部" });
            if (候选 != null) r.AddRange(候选);
            return r;
        }

        /// <summary>
        /// Loads the schema, then fills the bank, gender, group and status dropdowns from it.
        /// Nothing is fetched here; RefreshData fetches afterwards.
        /// </summary>
        private void LoadSchema()
        {
            bool ok = Ui.Run(() =>
            {
                // Cleared inside the call, so a request that fails before copying leaves it empty
                // and the next RefreshData tries again.
                _schema.Clear();
                Dictionary<string, object> m = Api.I.Schema("bank");
                foreach (KeyValuePair<string, object> p in m) _schema[p.Key] = p.Value;
            });
            if (!ok) return;

            // _suspend keeps the combo rebuilds below, which change SelectedIndex, from each
            // firing a fetch.
            _suspend = true;
            try
            {
                // 发卡银行是登记表单上的「银行」列表（bank_type）。
                foreach (object f in Json.SubArr(_schema, "fields"))
                {
                    Dictionary<string, object> o = Json.Obj(f);
                    // Only the bank_type field supplies bank options, and they are appended after
                    // the existing 全部 entry.
                    if (Json.Get(o, "field") != "bank_type") continue;
                    foreach (object opt in Json.SubArr(o, "options"))
                    {
                        Dictionary<string, object> m = Json.Obj(opt);
                        _bank.Items.Add(new SelectOption { Value = Json.Get(m, "value"), Text = Json.Get(m, "text") });
                    }
                }
                foreach (object f in Json.SubArr(_schema, "filters"))
                {
                    Dictionary<string, object> o = Json.Obj(f);
                    string key = Json.Get(o, "key");
                    TileCombo box = null;
                    // Only these three filter keys are mapped. Any other key in the schema is
                    // skipped.
                    if (key == "gender") box = _gender;
                    else if (key == "village_group") box = _group;
                    else if (key == "status") box = _personStatus;
                    if (box == null) continue;
                    List<SelectOption> options = new List<SelectOption>();
                    foreach (object opt in Json.SubArr(o, "options"))
                    {
                        Dictionary<string, object> m = Json.Obj(opt);
                        options.Add(new SelectOption { Value = Json.Get(m, "value"), Text = Json.Get(m, "text") });
                    }
                    // The items are cleared and rebuilt through 补空档, then the first item is
                    // selected.
                    box.Items.Clear();
                    foreach (SelectOption x in 补空档(options)) box.Items.Add(x);
                    box.SelectedIndex = 0;
                    string 默认 = Json.Get(o, "default");
                    // Only the status filter honours a schema default. If several options share
                    // that value, the loop leaves the last one selected.
                    if (key == "status" && 默认 != "")
                    {
                        for (int i = 0; i < box.Items.Count; i++)
                        {
                            SelectOption x = box.Items[i] as SelectOption;
                            if (x != null && x.Value == 默认) box.SelectedIndex = i;
                        }
                    }
                }
            }
            finally { _suspend = false; }
        }

        /// <summary>
        /// Builds the filter part of a request, leaving out blank text and empty-valued options, so
        /// no filters gives an empty dictionary. Fetch adds page and limit; Export uses this
        /// dictionary as is, so exports are not paged.
        /// </summary>
        private Dictionary<string, string> BuildQuery()
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            string kw = _kw.Text.Trim();
            if (kw != "") q["keyword"] = kw;
            加选(q, "bank_state", _state);
            加选(q, "bank_type", _bank);
            加选(q, "gender", _gender);
            加选(q, "village_group", _group);
            SelectOption status = _personStatus.SelectedItem as SelectOption;
            // The person status is sent under both status and state. An empty value or 全部 sends
            // neither key.
            if (status != null && status.Value != "" && status.Value != "全部")
            {
                q["status"] = status.Value;
                q["state"] = status.Value;
            }
            // Age bounds are sent as typed text, with no check that they are numbers.
            string af = _ageFrom.Text.Trim(), at = _ageTo.Text.Trim();
            if (af != "") q["age_from"] = af;
            if (at != "") q["age_to"] = at;
            return q;
        }

        /// <summary>
        /// Adds the key only when the selected option has a non-empty Value.
        /// </summary>
        private static void 加选(Dictionary<string, string> q, string key, TileCombo box)
        {
            SelectOption o = box.SelectedItem as SelectOption;
            if (o != null && o.Value != "") q[key] = o.Value;
        }

        /// <summary>
        /// Clears every filter under _suspend so the combo handlers don't fetch, then fetches page
        /// 1 once after the flag is cleared. Combos with no items are skipped, since setting index
        /// 0 on them would throw.
        /// </summary>
        private void Reset()
        {
            _suspend = true;
            try
            {
                _kw.Text = "";
                _ageFrom.Text = "";
                _ageTo.Text = "";
                if (_state.Items.Count > 0) _state.SelectedIndex = 0;
                if (_bank.Items.Count > 0) _bank.SelectedIndex = 0;
                if (_gender.Items.Count > 0) _gender.SelectedIndex = 0;
                if (_group.Items.Count > 0) _group.SelectedIndex = 0;
                if (_personStatus.Items.Count > 0) _personStatus.SelectedIndex = 0;
            }
            finally { _suspend = false; }
            Fetch(1);
        }

        /// <summary>
        /// Loads one page with the current filters and the stats. On failure or a null result,
        /// nothing on screen and neither _page nor _rows changes. For example, page 0 becomes 1,
        /// and page 3 with limit 20 asks for the third block of 20 rows.
        /// </summary>
        private void Fetch(int page)
        {
            if (_suspend) return;
            if (page < 1) page = 1;
            Dictionary<string, string> q = BuildQuery();
            q["page"] = page.ToString(System.Globalization.CultureInfo.InvariantCulture);
            q["limit"] = _limit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ApiResult res = null;
            Dictionary<string, object> stat = new Dictionary<string, object>();
            // Stats are requested with only the person status from 人员状态, not the full filter
            // dictionary.
            bool ok = Ui.Run(() => { res = Api.I.BankList(q); stat = Api.I.BankStats(人员状态()); });
            if (!ok || res == null) return;
            // State is updated only after both calls succeed, so _page keeps pointing to the last
            // page that loaded.
            _total = res.Count;
            _page = page;
            _rows.Clear();
            foreach (object r in res.Rows()) _rows.Add(r);
            FillGrid();
            _stats.Show(Stats, stat);
            UpdatePager();
        }

        /// <summary>「人员状态」下拉框当前选中的值，汇总跟着它走；没选或选「全部」时为「全部」。</summary>
        private string 人员状态()
        {
            SelectOption o = _personStatus.SelectedItem as SelectOption;
            if (o == null || o.Value == "" || o.Value == "全部") return "全部";
            return o.Value;
        }

        /// <summary>
        /// Rebuilds every grid row from _rows. Cell c gets the value for _columns[c], hidden
        /// columns included, so showing a column later needs no refetch.
        /// </summary>
        private void FillGrid()
        {
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (object o in _rows)
            {
                Dictionary<string, object> m = Json.Obj(o);
                int r = _grid.Rows.Add();
                // Both bounds are checked so a length mismatch between _columns and the grid can't
                // index past either.
                for (int c = 0; c < _columns.Count && c < _grid.Columns.Count; c++)
                {
                    string key = _columns[c];
                    string val = Columns.Value(m, key);
                    // An empty card number shows as 未登记, and any other empty value shows as a
                    // dash.
                    if (key == "bank_card" && val == "") val = "未登记";
                    if (val == "") val = "—";
                    _grid.Rows[r].Cells[c].Value = val;
                }
            }
            _grid.ResumeLayout();
            // Widths are refitted after filling and text is centred, except the address column,
            // which is left-aligned.
            GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
            GridUtil.Center(_grid);
            GridUtil.LeftAlign(_grid, "address");
        }

        private void UpdatePager()
        {
            // The page count rounds up, with a minimum of one: 45 people at 20 per page gives (45
            // + 19) / 20 = 3, and 0 people gives 1. _page is then lowered to that count if it is
            // larger.
            int pages = _total <= 0 ? 1 : (_total + _limit - 1) / _limit;
            if (_page > pages) _page = pages;
            _pageText.Text = "共 " + _total + " 人　·　第 " + _page + " / " + pages + " 页";
            _btnPrev.Enabled = _page > 1;
            _btnNext.Enabled = _page < pages;

            if (_countLabel != null) _countLabel.Text = "共 " + _total + " 人";
        }

        // ===== 登记 =====
        private Dictionary<string, object> Current()
        {
            // Returns the record behind the grid's current row, or null when there is none. The
            // index check covers a grid and _rows of different lengths.
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= _rows.Count) return null;
            return Json.Obj(_rows[i]);
        }

        /// <summary>
        /// Collects the positive ids of all selected rows. Rows whose id is missing or 0 are
        /// skipped, so the list can be shorter than the selection.
        /// </summary>
        private List<int> SelectedIds()
        {
            List<int> ids = new List<int>();
            foreach (DataGridViewRow row in _grid.SelectedRows)
            {
                if (row.Index < 0 || row.Index >= _rows.Count) continue;
                int id = Json.GetInt(Json.Obj(_rows[row.Index]), "id", 0);
                if (id > 0) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Opens a modal dialog, prefilled from the row, to set the selected villager's issuing
        /// bank and card number. A row without a positive id does nothing.
        /// </summary>
        private void Register()
        {
            Dictionary<string, object> row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一位村民。"); return; }
            int id = Json.GetInt(row, "id", 0);
            if (id <= 0) return;

            string name = Json.Get(row, "name");
            string bankType = Json.Get(row, "bank_type");
            string bankCard = Json.Get(row, "bank_card");

            // 起一个带「保存 / 取消」的对话框；填得不对就提示后留在对话框里重填。
            using (Form f = new Form())
            {
                f.Text = "登记社保卡 —— " + name;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ClientSize = new Size(460, 216);
                f.Font = Ui.FBody;
                f.BackColor = Ui.CardBg;
                f.ShowIcon = false;

                Label bankLabel = Ui.Label("发卡银行");
                bankLabel.ForeColor = Ui.TextMuted;
                bankLabel.Left = 24;
                bankLabel.Top = 22;
                f.Controls.Add(bankLabel);
                TileCombo box = Ui.Combo(400);
                box.Left = 24;
                box.Top = 44;
                box.DropDownStyle = ComboBoxStyle.DropDownList;
                box.Items.Add(new SelectOption { Value = "", Text = "未登记" });
                // The dialog offers 未登记 with an empty value, then the same option objects as the
                // bank filter, including its 全部 entry.
                foreach (object o in _bank.Items) box.Items.Add(o);
                SelectCombo(box, bankType);
                f.Controls.Add(box);

                Label cardLabel = Ui.Label("社保卡号（数字或字母，8～50 位）");
                cardLabel.ForeColor = Ui.TextMuted;
                cardLabel.Left = 24;
                cardLabel.Top = 82;
                f.Controls.Add(cardLabel);
                TextBox num = Ui.TextBox(400);
                num.Left = 24;
                num.Top = 104;
                num.Text = bankCard;
                // MaxLength matches the 50-character upper limit that 是合法卡号 checks.
                num.MaxLength = 50;
                f.Controls.Add(num);

                Button ok = Ui.Button("保存", true);
                ok.Left = 250;
                ok.Top = 160;
                ok.Width = 84;
                // DialogResult on the buttons closes the form and makes ShowDialog return that
                // result.
                ok.DialogResult = DialogResult.OK;
                Button cancel = Ui.Button("取消", false);
                cancel.Left = 348;
                cancel.Top = 160;
                cancel.Width = 76;
                cancel.DialogResult = DialogResult.Cancel;
                f.Controls.Add(ok);
                f.Controls.Add(cancel);
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                // The same form is shown again after each warning and is disposed only when the
                // using block ends, so the controls keep what the user typed. The loop ends on
                // cancel, on a failed save, or after a successful save and refetch.
                while (f.ShowDialog(this) == DialogResult.OK)
                {
                    SelectOption so = box.SelectedItem as SelectOption;
                    string 银行值 = so == null ? "" : so.Value.Trim();
                    string 卡号值 = num.Text.Trim();
                    // Both fields empty is refused. Either one alone may be saved, for example a
                    // bank with no card number yet.
                    if (银行值 == "" && 卡号值 == "")
                    {
                        Ui.Warn("请至少填写社保卡号，或者选择发卡银行。");
                        continue;
                    }
                    // For example, 12345678 passes, while 1234567 (seven characters) or 1234 5678
                    // (inner space) fails.
                    if (卡号值 != "" && !是合法卡号(卡号值))
                    {
                        Ui.Warn("社保卡号只能填数字、字母，长度 8～50 位，请核对后重填。");
                        continue;
                    }
                    bool done = Ui.Run(() => Api.I.BankSave(id, 银行值, 卡号值));
                    // A failed save closes the dialog without refetching.
                    if (!done) break;
                    Fetch(_page);
                    break;
                }
            }
        }

        /// <summary>社保卡号只能填数字和字母，8～50 位。</summary>
        private static bool 是合法卡号(string s)
        {
            // Length is checked first, then each character must be an ASCII digit or letter.
            // Anything else, including full-width digits, fails.
            if (s.Length < 8 || s.Length > 50) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (!((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))) return false;
            }
            return true;
        }

        /// <summary>
        /// Selects the option whose Value equals value. If none matches and value is not empty, a
        /// （原值） option is inserted at index 1, after 未登记, and selected. An empty value selects
        /// index 0.
        /// </summary>
        private static void SelectCombo(TileCombo box, string value)
        {
            for (int i = 0; i < box.Items.Count; i++)
            {
                SelectOption o = box.Items[i] as SelectOption;
                if (o != null && o.Value == value) { box.SelectedIndex = i; return; }
            }
            // 不在可选范围里的值照样显示并进保存——否则就清掉别人登记的东西了
            if (value != "")
            {
                box.Items.Insert(1, new SelectOption { Value = value, Text = value + "（原值）" });
                box.SelectedIndex = 1;
            }
            else
            {
                box.SelectedIndex = 0;
            }
        }

        // ===== 清空 =====
        private void ClearOne()
        {
            // Clears the current row's card after confirmation. A row with no card number gets a
            // warning and no API call. The page is refetched only when the call succeeds.
            Dictionary<string, object> row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一位村民。"); return; }
            int id = Json.GetInt(row, "id", 0);
            if (id <= 0) return;
            string card = Json.Get(row, "bank_card");
            if (card == "") { Ui.Warn("这位村民还没有登记社保卡，不用清空。"); return; }
            string name = Json.Get(row, "name");
            if (!Ui.Confirm("确定清空「" + name + "」的社保卡信息吗？\r\n\r\n卡号 " + card + " 会被清除，之后可以重新登记。\r\n此操作需要「可删除」权限。")) return;
            bool ok = Ui.Run(() => Api.I.BankClearOne(id));
            if (ok) Fetch(_page);
        }

        /// <summary>
        /// Clears the cards of every selected row with a positive id after confirming the count.
        /// Unlike ClearOne, it doesn't skip rows that have no card.
        /// </summary>
        private void BatchClear()
        {
            List<int> ids = SelectedIds();
            if (ids.Count == 0) { Ui.Warn("请先在列表里选中要清空的行。\r\n\r\n选中多行的方法：按住 Ctrl 逐行点，或按住 Shift 点两端，或用鼠标拖选。"); return; }
            if (!Ui.Confirm("确定要清空选中的 " + ids.Count + " 人的社保卡信息吗？\r\n\r\n清空后可以重新登记，但原卡号不会留档。\r\n此操作需要「可删除」权限。")) return;
            bool ok = Ui.Run(() => Api.I.BankClear(ids));
            if (ok) Fetch(_page);
        }

        // ===== 导出 =====
        private void Export()
        {
            // Exports with the same filters as the grid but without page or limit. Nothing is
            // saved when the download call fails.
            Dictionary<string, string> q = BuildQuery();
            byte[] data = null;
            bool ok = Ui.Run(() => data = Api.I.DataExportBytes("villager", "bank_export", q));
            if (!ok) return;
            // The file name is 社保卡名册_ plus FileSave.Stamp(), and the path FileSave.Excel returns
            // is what Offer presents.
            string path = FileSave.Excel(data, "社保卡名册_" + FileSave.Stamp());
            FileSave.Offer(path, "社保卡名册已导出（Excel 表格）。");
        }
    }
}
