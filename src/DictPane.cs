/*
 * Shows a two-level browser for dictionary items: a left column of type buttons built from the
 * server's type list, and a paged grid of the chosen type's items, narrowed by a keyword and a
 * status filter. Every grid reload goes through Fetch, which builds the query from the selected
 * type code, the filter controls and the pager, then hands the rows to Fill. Each grid row keeps
 * its source dictionary in Tag, so Edit, Toggle and Delete act on whatever row is selected. Adding
 * and editing open DictForm, and its Args are sent to the save call only after the dialog returns
 * OK. After a save, toggle or delete, both the type counts and the grid are reloaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 数据字典：左侧是一串「分类」（党员状态 / 企业经营状态 …），点哪个就出哪一档的字典项。
    ///
    /// 分类按钮上的数字是这一档里启用的条数 / 总数。停用的项不会被删掉，
    /// 只是不再出现在表单里——历史数据照旧能反查出当时的中文。
    /// </summary>
    public sealed class DictPane : UserControl, IRefreshable
    {
        private Panel _bar;
        private Panel _filter;
        private Panel _typeBox;
        private FlowLayoutPanel _typeList;
        private DataGridView _grid;
        private PagerBar _pager;
        private TileInput _kw;
        private TileCombo _status;
        private Button _btnAdd, _btnEdit, _btnToggle, _btnDel;
        /// <summary>
        /// Rebuilt on every LoadTypes; the old buttons are disposed first so repeated refreshes do
        /// not pile up controls.
        /// </summary>
        private readonly List<Button> _typeButtons = new List<Button>();
        /// <summary>
        /// Raw type rows from the last successful LoadTypes, read both for the button counts and
        /// for the DictForm type drop-down.
        /// </summary>
        private readonly List<Dictionary<string, object>> _typeRows = new List<Dictionary<string, object>>();
        /// <summary>
        /// Code of the selected type, where an empty string is the "all" button; it is sent as the
        /// query's type and matched against each button's Tag.
        /// </summary>
        private string _type = "";
        /// <summary>
        /// Last page requested, kept so refresh, toggle and delete can reload the same page instead
        /// of jumping back to page 1.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Raised only while the pager is being updated, so a page-size change fired during that
        /// update does not start another fetch.
        /// </summary>
        private bool _suspend;

        private static Color 选中底色
        {
            get { return Ui.PrimarySoft; }
        }

        /// <summary>
        /// Builds controls only; nothing is loaded until RefreshData is called.
        /// </summary>
        public DictPane()
        {
            BuildUi();
        }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            _grid = Ui.Grid();
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Edit(); };
            _grid.SelectionChanged += (s, e) => SyncButtons();
            // WinForms docks controls starting from the last one added, so adding order matters:
            // the type box, added last, takes the full left edge before the two top bars, and the
            // grid, added first, is laid out last.
            Controls.Add(_grid);

            _pager = new PagerBar();
            _pager.Prev.Click += (s, e) => Fetch(_page - 1);
            _pager.Next.Click += (s, e) => Fetch(_page + 1);
            // Changing the page size goes back to page 1 unless the change came from Fetch's own
            // pager update.
            _pager.PageSize.SelectedIndexChanged += (s, e) => { if (!_suspend) Fetch(1); };
            Controls.Add(_pager);

            BuildFilter();
            BuildBar();
            BuildTypeBox();
            BuildColumns();
        }

        private void BuildTypeBox()
        {
            _typeBox = new Panel();
            _typeBox.Dock = DockStyle.Left;
            _typeBox.Width = 208;
            _typeBox.BackColor = Ui.CardBg;

            _typeList = new FlowLayoutPanel();
            _typeList.Dock = DockStyle.Fill;
            _typeList.FlowDirection = FlowDirection.TopDown;
            _typeList.WrapContents = false;
            _typeList.AutoScroll = true;
            _typeList.BackColor = Ui.CardBg;
            _typeList.Padding = new Padding(10, 8, 10, 8);
            _typeBox.Controls.Add(_typeList);

            Label title = Ui.Label("字典分类");
            title.Font = Ui.FBold;
            title.ForeColor = Ui.TextMain;
            title.Dock = DockStyle.Top;
            title.Height = 40;
            title.Padding = new Padding(14, 14, 0, 0);
            title.BackColor = Ui.CardBg;
            _typeBox.Controls.Add(title);

            // Added last so it docks first and runs the full height of the box's right edge, with
            // the title and the list laid out beside it.
            Panel line = new Panel();
            line.Dock = DockStyle.Right;
            line.Width = 1;
            line.BackColor = Ui.Line;
            _typeBox.Controls.Add(line);

            Controls.Add(_typeBox);
        }

        private void BuildFilter()
        {
            _filter = Ui.Bar(50);
            _filter.Dock = DockStyle.Top;
            FlowLayoutPanel fp = Ui.ButtonRow();
            _filter.Controls.Add(fp);

            _kw = Ui.Input(180);
            _kw.KeyDown += (sd, ev) => { if (ev.KeyCode == Keys.Enter) { Fetch(1); ev.SuppressKeyPress = true; } };
            fp.Controls.Add(Ui.Filter("关键字", _kw));

            _status = Ui.Combo(100);
            _status.Items.Add("全部");
            _status.Items.Add("启用");
            _status.Items.Add("停用");
            _status.SelectedIndex = 0;
            fp.Controls.Add(Ui.Filter("状态", _status));

            Button q = Ui.Small("查询", true);
            q.Anchor = AnchorStyles.Left;
            q.Click += (s, e) => Fetch(1);
            fp.Controls.Add(q);
            Button r = Ui.Small("重置", false);
            r.Anchor = AnchorStyles.Left;
            r.Click += (s, e) => { _kw.Text = ""; _status.SelectedIndex = 0; Fetch(1); };
            fp.Controls.Add(r);

            Controls.Add(_filter);
        }

        private void BuildBar()
        {
            _bar = Ui.Bar(54);
            _bar.Dock = DockStyle.Top;
            FlowLayoutPanel fp = Ui.ButtonRow();
            _bar.Controls.Add(fp);

            _btnAdd = Ui.Small("新增字典项", true);
            _btnAdd.Click += (s, e) => Add();
            fp.Controls.Add(_btnAdd);
            _btnEdit = Ui.Small("编辑", false);
            _btnEdit.Click += (s, e) => Edit();
            fp.Controls.Add(_btnEdit);
            _btnToggle = Ui.Small("启用 / 停用", false);
            _btnToggle.Click += (s, e) => Toggle();
            fp.Controls.Add(_btnToggle);
            _btnDel = Ui.Small("删除", false);
            _btnDel.ForeColor = Ui.Danger;
            _btnDel.Click += (s, e) => Delete();
            fp.Controls.Add(_btnDel);
            Button rf = Ui.Small("刷新", false);
            rf.Click += (s, e) => Fetch(_page);
            fp.Controls.Add(rf);

            Label tip = Ui.Muted("数据字典只有系统管理员能维护；停用的字典项不再出现在下拉里，但历史数据不受影响。");
            tip.Dock = DockStyle.Right;
            tip.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            tip.Padding = new Padding(0, 0, 16, 0);
            _bar.Controls.Add(tip);

            Controls.Add(_bar);
        }

        private void BuildColumns()
        {
            // Fill writes cells by index, so this column order must match the cell indexes 0 to 6
            // used there.
            _grid.Columns.Add("type_label", "分类");
            _grid.Columns.Add("dict_code", "编码");
            _grid.Columns.Add("dict_name", "名称");
            _grid.Columns.Add("dict_value", "扩展值");
            _grid.Columns.Add("sort_order", "排序");
            _grid.Columns.Add("status", "状态");
            _grid.Columns.Add("remark", "备注");
            GridUtil.Center(_grid);
        }

        /// <summary>
        /// Types are loaded before the first page so the buttons and their counts are in place when
        /// the grid fills.
        /// </summary>
        public void RefreshData()
        {
            LoadTypes();
            Fetch(1);
        }

        private void LoadTypes()
        {
            ApiResult res = null;
            // If the call does not succeed, the method returns early and the previous type rows
            // and buttons stay as they were.
            if (!Ui.Run(() => res = Api.I.DictTypes()))
                return;
            _typeRows.Clear();
            foreach (object o in Json.SubArr(res.Map(), "list"))
                _typeRows.Add(Json.Obj(o));

            BuildTypeButtons();
        }

        private void BuildTypeButtons()
        {
            _typeList.SuspendLayout();
            // The buttons are disposed before the containers are cleared, because clearing the
            // collection only detaches them.
            foreach (Button b in _typeButtons)
                b.Dispose();
            _typeList.Controls.Clear();
            _typeButtons.Clear();

            // The "all" button shows the sums over every type; for example, types at 3/5 and 2/2
            // give enabled 5 and total 7.
            int 总 = 0, 启用 = 0;
            foreach (Dictionary<string, object> t in _typeRows)
            {
                总 += Json.GetInt(t, "total", 0);
                启用 += Json.GetInt(t, "enabled", 0);
            }
            AddTypeBtn("全部", "", 启用, 总);

            foreach (Dictionary<string, object> t in _typeRows)
            {
                string code = Json.Get(t, "dict_type");
                string label = Json.Get(t, "label");
                // A type without a label falls back to its code, so no button is left blank.
                if (label == "") label = code;
                AddTypeBtn(label, code, Json.GetInt(t, "enabled", 0), Json.GetInt(t, "total", 0));
            }
            _typeList.ResumeLayout();
            SyncTypeStyle();
        }

        private void AddTypeBtn(string text, string code, int enabled, int total)
        {
            Button b = new Button();
            // Shows the enabled/total counts in full-width brackets, e.g. three spaces, the label,
            // then "（3/5）".
            b.Text = "   " + text + "（" + enabled + "/" + total + "）";
            b.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Ui.CardBg;
            b.ForeColor = Ui.TextMain;
            b.Font = Ui.FBody;
            b.Width = 186;
            b.Height = 40;
            b.Margin = new Padding(0, 0, 0, 6);
            b.Cursor = Cursors.Hand;
            // The type code rides on Tag; the click handler reads it back from the sender instead
            // of capturing code.
            b.Tag = code;
            b.Click += (s, e) =>
            {
                _type = (string)((Button)s).Tag;
                SyncTypeStyle();
                Fetch(1);
            };
            _typeList.Controls.Add(b);
            _typeButtons.Add(b);
        }

        /// <summary>选中那颗用主色点亮，其余保持卡片底。</summary>
        private void SyncTypeStyle()
        {
            foreach (Button b in _typeButtons)
            {
                // If the stored code no longer matches any rebuilt button, no button is
                // highlighted, while the query still uses that code.
                bool on = (string)b.Tag == _type;
                b.BackColor = on ? 选中底色 : Ui.CardBg;
                b.ForeColor = on ? Ui.Primary : Ui.TextMain;
                b.Font = on ? Ui.FBold : Ui.FBody;
            }
        }

        private Dictionary<string, string> BuildQuery(int page)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            q["type"] = _type;
            q["keyword"] = _kw.Text.Trim();
            // Index 0 or no selection means no status filter; the second item maps to "1" and the
            // third to "0", so the server receives an empty string, "1" or "0".
            string s = _status.SelectedIndex <= 0 ? "" : _status.SelectedItem.ToString();
            q["status"] = s == "启用" ? "1" : (s == "停用" ? "0" : "");
            q["page"] = page.ToString();
            q["limit"] = _pager.Limit().ToString();
            return q;
        }

        private void Fetch(int page)
        {
            // Prev on page 1 asks for page 0; this clamps it back to 1 before it is stored in
            // _page.
            if (page < 1) page = 1;
            _page = page;
            Dictionary<string, string> q = BuildQuery(page);
            ApiResult res = null;
            // When the call does not succeed, both the grid and the pager keep their previous
            // content.
            if (!Ui.Run(() => res = Api.I.DictList(q)))
                return;
            Fill(res);
            _suspend = true;
            // Passes the server's total count and the number of rows on this page so the pager can
            // set its labels and buttons.
            try { _pager.Update(_page, _pager.Limit(), res.Count, res.Rows().Count); }
            finally { _suspend = false; }
        }

        private void Fill(ApiResult res)
        {
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (object o in res.Rows())
            {
                Dictionary<string, object> d = Json.Obj(o);
                // Only status 1 counts as enabled; any other value or a missing field shows the
                // second label in the muted colour.
                int 启用 = Json.GetInt(d, "status", 0);
                int row = _grid.Rows.Add();
                _grid.Rows[row].Cells[0].Value = Json.Get(d, "type_label");
                _grid.Rows[row].Cells[1].Value = Json.Get(d, "dict_code");
                _grid.Rows[row].Cells[2].Value = Json.Get(d, "dict_name");
                _grid.Rows[row].Cells[3].Value = Json.Get(d, "dict_value");
                _grid.Rows[row].Cells[4].Value = Json.GetInt(d, "sort_order", 0).ToString();
                _grid.Rows[row].Cells[5].Value = 启用 == 1 ? "启用" : "停用";
                _grid.Rows[row].Cells[6].Value = Json.Get(d, "remark");
                _grid.Rows[row].Cells[5].Style.ForeColor = 启用 == 1 ? Ui.Ok : Ui.TextMuted;
                // The whole source row is kept so Current can return it later without another
                // server call.
                _grid.Rows[row].Tag = d;
            }
            GridUtil.Center(_grid);
            GridUtil.LeftAlign(_grid, "remark");
            GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
            // Selection is cleared after filling, so the edit, toggle and delete buttons start
            // disabled until the user picks a row.
            _grid.ClearSelection();
            _grid.ResumeLayout();
            SyncButtons();
        }

        /// <summary>
        /// Returns the first selected row's dictionary, or null when nothing is selected.
        /// </summary>
        private Dictionary<string, object> Current()
        {
            if (_grid.SelectedRows.Count == 0)
                return null;
            return _grid.SelectedRows[0].Tag as Dictionary<string, object>;
        }

        /// <summary>
        /// Edit, toggle and delete all share one rule: they are enabled only while a row is
        /// selected.
        /// </summary>
        private void SyncButtons()
        {
            _btnEdit.Enabled = _grid.SelectedRows.Count > 0;
            _btnToggle.Enabled = _btnEdit.Enabled;
            _btnDel.Enabled = _btnEdit.Enabled;
        }

        private void Add() { Edit(null); }
        private void Edit() { Edit(Current()); }

        /// <summary>
        /// A null row opens the dialog in add mode; the current type is passed so a new item
        /// defaults to the type being viewed.
        /// </summary>
        private void Edit(Dictionary<string, object> row)
        {
            using (DictForm f = new DictForm(row == null, row, _type, _typeRows))
            {
                if (f.ShowDialog(this) != DialogResult.OK)
                    return;
                ApiResult res = null;
                if (!Ui.Run(() => res = Api.I.DictSave(f.Args)))
                    return;
                // Types are reloaded as well, because a save can change counts or introduce a new
                // type typed into the dialog.
                LoadTypes();
                Fetch(1);
                Ui.Info(res.Msg);
            }
        }

        private void Toggle()
        {
            Dictionary<string, object> d = Current();
            if (d == null) return;
            string name = Json.Get(d, "dict_name");
            // The confirmation wording and the extra note depend on the current status: enabled
            // rows are offered a disable, anything else an enable.
            bool 启用 = Json.GetInt(d, "status", 0) == 1;
            if (!Ui.Confirm((启用 ? "停用" : "启用") + "字典项「" + name + "」吗？" +
                (启用 ? "\r\n\r\n停用后它不再出现在表单下拉里，已登记的数据不受影响。" : "")))
                return;
            ApiResult res = null;
            // A row without an id is sent as 0.
            int id = Json.GetInt(d, "id", 0);
            if (!Ui.Run(() => res = Api.I.DictToggle(id)))
                return;
            // Stays on the current page, then refreshes the counts shown on the type buttons.
            Fetch(_page);
            LoadTypes();
            Ui.Info(res.Msg);
        }

        private void Delete()
        {
            Dictionary<string, object> d = Current();
            if (d == null) return;
            string name = Json.Get(d, "dict_name");
            // The prompt points users toward enable/disable as the alternative when they only want
            // to hide an item.
            if (!Ui.Confirm("确定删除字典项「" + name + "」吗？删除后无法恢复。\r\n\r\n如果只是暂时不用，请改用「启用 / 停用」。"))
                return;
            ApiResult res = null;
            int id = Json.GetInt(d, "id", 0);
            if (!Ui.Run(() => res = Api.I.DictDelete(id)))
                return;
            Fetch(_page);
            LoadTypes();
            Ui.Info(res.Msg);
        }
    }

    /// <summary>
    /// Modal editor for one item; it only collects and checks input into Args, and the caller
    /// performs the save.
    /// </summary>
    internal sealed class DictForm : Form
    {
        /// <summary>
        /// Filled by Collect only when every check passes; the caller reads it after ShowDialog
        /// returns OK.
        /// </summary>
        public readonly Dictionary<string, string> Args = new Dictionary<string, string>();
        private readonly bool _新建;
        private readonly int _id;
        private readonly TileCombo _type = new TileCombo();
        private readonly TextBox _code = new TextBox();
        private readonly TextBox _name = new TextBox();
        private readonly TextBox _value = new TextBox();
        private readonly TextBox _sort = new TextBox();
        private readonly TextBox _remark = new TextBox();
        private readonly TileCombo _status = new TileCombo();

        public DictForm(bool 新建, Dictionary<string, object> row, string 当前分类,
            List<Dictionary<string, object>> types)
        {
            _新建 = 新建;
            // New items carry id 0 in Args.
            _id = row == null ? 0 : Json.GetInt(row, "id", 0);
            Text = 新建 ? "新增字典项" : "编辑字典项";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(444, 396);
            Font = Ui.FBody;
            Icon = 程序图标.取();
            BackColor = Ui.CardBg;
            int y = 20;

            _type.DropDownStyle = ComboBoxStyle.DropDown;   // 允许手填新分类
            // Only non-empty type codes become choices; codes can still be typed freely in the
            // box.
            foreach (Dictionary<string, object> t in types)
            {
                string code = Json.Get(t, "dict_type");
                if (code != "")
                    _type.Items.Add(code);
            }
            // The type being viewed is preset; when viewing all types, the first listed code is
            // used if there is one.
            if (当前分类 != "")
                _type.Text = 当前分类;
            else if (_type.Items.Count > 0)
                _type.SelectedIndex = 0;
            // Each row takes 34 pixels starting at y 20, so after six rows the remark label and
            // box start at y 224.
            y = 一行("分类 *", _type, y);

            _code.MaxLength = 50;
            y = 一行("编码 *", _code, y);
            _name.MaxLength = 50;
            y = 一行("名称 *", _name, y);
            y = 一行("扩展值", _value, y);
            _sort.Text = "0";
            y = 一行("排序", _sort, y);

            _status.DropDownStyle = ComboBoxStyle.DropDownList;
            _status.Items.Add("启用");
            _status.Items.Add("停用");
            _status.SelectedIndex = 0;
            y = 一行("状态", _status, y);

            Label bzl = new Label();
            bzl.Text = "备注";
            bzl.Left = 20; bzl.Top = y + 4; bzl.Width = 76;
            bzl.ForeColor = Ui.TextMuted;
            Controls.Add(bzl);
            _remark.Multiline = true;
            _remark.Height = 50;
            _remark.Left = 104; _remark.Top = y;
            _remark.Width = 314;
            _remark.ScrollBars = ScrollBars.Vertical;
            Controls.Add(_remark);
            // Leaves room for the 50-pixel remark box plus a gap, putting the buttons at y 292 in
            // the 396-high client area.
            y += 62;

            // Prefilling runs after the defaults are set, so a row's values replace the preset
            // type, sort and status.
            if (row != null)
                预填(row);

            Button ok = Ui.Button("确定", true);
            ok.Width = 88;
            ok.Left = 228; ok.Top = y + 6;
            // DialogResult is set only when Collect succeeds, so the form stays open on invalid
            // input.
            ok.Click += (s, e) => { if (Collect()) DialogResult = DialogResult.OK; };
            Controls.Add(ok);
            Button cancel = Ui.Button("取消", false);
            cancel.Width = 88;
            cancel.Left = 330; cancel.Top = y + 6;
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Places a label at x 20 and the input at x 104, 314 wide, then returns the y for the next
        /// row.
        /// </summary>
        private int 一行(string label, Control input, int y)
        {
            Label l = new Label();
            l.Text = label;
            l.Left = 20; l.Top = y + 4; l.Width = 76;
            l.ForeColor = Ui.TextMuted;
            Controls.Add(l);
            input.Left = 104;
            input.Top = y;
            input.Width = 314;
            input.Font = Ui.FBody;
            Controls.Add(input);
            return y + 34;
        }

        private void 预填(Dictionary<string, object> row)
        {
            _type.Text = Json.Get(row, "dict_type");
            _code.Text = Json.Get(row, "dict_code");
            _name.Text = Json.Get(row, "dict_name");
            _value.Text = Json.Get(row, "dict_value");
            _sort.Text = Json.GetInt(row, "sort_order", 0).ToString();
            // A missing status defaults to 1, so such rows open as enabled (index 0).
            _status.SelectedIndex = Json.GetInt(row, "status", 1) == 1 ? 0 : 1;
            _remark.Text = Json.Get(row, "remark");
        }

        private bool Collect()
        {
            // The type code is trimmed and lower-cased, so "Party_Status" is saved as
            // "party_status".
            string t = _type.Text.Trim().ToLower();
            string c = _code.Text.Trim();
            string n = _name.Text.Trim();
            string sort = _sort.Text.Trim();
            if (t == "") { Ui.Warn("请填写或选择分类标识（如 party_status）。"); _type.Focus(); return false; }
            if (c == "") { Ui.Warn("请填写字典编码。");                          _code.Focus(); return false; }
            if (n == "") { Ui.Warn("请填写字典名称。");                          _name.Focus(); return false; }
            int sortVal = 0;
            // An empty sort box is allowed and gives 0; text such as "abc" or "1.5" fails TryParse
            // and keeps the dialog open with focus on that box.
            if (sort != "" && !int.TryParse(sort, out sortVal))
            { Ui.Warn("排序号要填数字（留空或填 0 都可以）。"); _sort.Focus(); return false; }

            // Cleared first, so a failed earlier attempt cannot leave stale keys behind.
            Args.Clear();
            Args["id"] = _id.ToString();
            Args["dict_type"] = t;
            Args["dict_code"] = c;
            Args["dict_name"] = n;
            Args["dict_value"] = _value.Text.Trim();
            Args["sort_order"] = sortVal.ToString();
            // Index 0 in the status box maps to "1" and index 1 to "0", the reverse of how the
            // item was prefilled.
            Args["status"] = _status.SelectedIndex == 0 ? "1" : "0";
            Args["remark"] = _remark.Text.Trim();
            return true;
        }
    }
}
