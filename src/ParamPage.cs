/*
 * A settings page that lists, by category, the candidate values offered in roster form drop-downs,
 * and lets the user add, rename and delete them through Api.I. Fetch loads the whole payload into
 * _groups and FillNav rebuilds the category buttons. SelectGroup(_cur) then highlights one button,
 * and Render fills the grid from that group's items. Each grid row keeps its item dictionary in
 * Tag, which Current reads back for Edit and Delete. After each successful add, rename or delete,
 * Fetch runs again so the page is redrawn from server data. SyncButtons gates the buttons on
 * _ready, on any group existing and on a selected row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 默认参数页：按分类维护各名册表单下拉里的候选值，可新增、改名、删除。
    /// </summary>
    public sealed class ParamPage : UserControl, IRefreshable
    {
        // 左侧分类栏宽度按最长那条分类文字实测宽度给，限定在这两个值之间。
        private const int 分类栏下限 = 190;
        private const int 分类栏上限 = 320;

        /// <summary>
        /// Holds one dictionary per category in server order. A position here matches a nav
        /// button's Tag and _cur.
        /// </summary>
        private readonly List<Dictionary<string, object>> _groups = new List<Dictionary<string, object>>();
        /// <summary>左侧分类按钮，放在可滚动的 FlowLayoutPanel 里，选中态跟着按钮走</summary>
        private readonly List<Button> _navButtons = new List<Button>();
        /// <summary>分类名可能很长，用悬浮提示看全文</summary>
        private readonly ToolTip _tip = new ToolTip();

        private static Color 选中底色 => Ui.PrimarySoft;

        private Panel _head, _nav, _tipBar, _foot;
        private FlowLayoutPanel _navList;
        private DataGridView _grid;
        private Label _site, _desc, _hint;
        private Button _btnAdd, _btnEdit, _btnDel;
        /// <summary>
        /// _cur is the index of the selected category. It survives a refresh and is reset to 0 in
        /// Fetch when the new list is too short.
        /// </summary>
        private int _cur;
        private bool _ready = true;          // 数据表是否已用新结构建好

        public ParamPage()
        {
            BuildUi();
        }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            _grid = Ui.Grid();
            // Double-clicking a data row opens the rename dialog; the header row (RowIndex -1) is
            // ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) this.Edit(); };
            _grid.SelectionChanged += (s, e) => SyncButtons();
            Controls.Add(_grid);

            // Docking is resolved from the last-added control backwards. So head claims the top
            // first, then nav the left, then the tip bar and footer. The grid, added first, is
            // laid out last in the space that remains.
            BuildFoot();
            BuildTip();
            BuildNav();
            BuildHead();
        }

        private void BuildHead()
        {
            _head = Ui.Bar(50);
            _head.Dock = DockStyle.Top;

            var text = Ui.Muted("这里维护的候选值，会直接出现在各名册表单的下拉里。");
            text.AutoSize = true;
            text.Left = 16;
            text.Top = 17;
            _head.Controls.Add(text);

            _site = Ui.Label("");
            _site.Font = Ui.FBold;
            _site.ForeColor = Ui.Primary;
            _site.Dock = DockStyle.Right;
            _site.TextAlign = ContentAlignment.MiddleRight;
            _site.Padding = new Padding(0, 0, 16, 0);
            // The width is fixed at 220 px. Docked right, the label's height follows the bar and
            // its text stays right-aligned inside the padding.
            _site.Width = 220;
            _head.Controls.Add(_site);

            Controls.Add(_head);
        }

        // ---------------------------------------------------------------
        // 左侧分类
        // ---------------------------------------------------------------

        private void BuildNav()
        {
            _nav = new Panel();
            _nav.Dock = DockStyle.Left;
            // This is only the start width; FillNav resizes the panel to fit the longest category
            // caption.
            _nav.Width = 分类栏下限;
            _nav.BackColor = Ui.CardBg;
            _navList = new FlowLayoutPanel();
            _navList.Dock = DockStyle.Fill;
            _navList.FlowDirection = FlowDirection.TopDown;
            _navList.WrapContents = false;          // 窄侧栏不换行，超出用滚动
            _navList.AutoScroll = true;             // 分类多时竖向滚动
            _navList.BackColor = Ui.CardBg;
            _navList.Padding = new Padding(10, 8, 10, 8);
            _nav.Controls.Add(_navList);

            var title = Ui.Label("参数分类");
            title.Font = Ui.FBold;
            title.ForeColor = Ui.TextMain;
            title.Dock = DockStyle.Top;
            title.Height = 40;
            title.Padding = new Padding(14, 14, 0, 0);
            title.BackColor = Ui.CardBg;
            _nav.Controls.Add(title);

            // A one-pixel right-docked panel draws the divider between the category list and the
            // page.
            var div = new Panel();
            div.Dock = DockStyle.Right;
            div.Width = 1;
            div.BackColor = Ui.Line;
            _nav.Controls.Add(div);

            Controls.Add(_nav);
        }

        // ---------------------------------------------------------------
        // 说明条
        // ---------------------------------------------------------------

        private void BuildTip()
        {
            _tipBar = Ui.Bar(80);
            _tipBar.Dock = DockStyle.Top;

            _desc = Ui.Label("");
            _desc.ForeColor = Ui.TextMain;
            _desc.AutoSize = true;
            // A maximum width of 900 with height 0 lets AutoSize wrap a long description at 900 px
            // while the label grows downward.
            _desc.MaximumSize = new Size(900, 0);
            _desc.Left = 14;
            _desc.Top = 12;
            _tipBar.Controls.Add(_desc);

            _hint = Ui.Muted("");
            _hint.AutoSize = true;
            _hint.MaximumSize = new Size(900, 0);
            _hint.Left = 14;
            _hint.Top = 42;
            _tipBar.Controls.Add(_hint);

            Controls.Add(_tipBar);
        }

        // ---------------------------------------------------------------
        // 底部按钮
        // ---------------------------------------------------------------

        private void BuildFoot()
        {
            _foot = Ui.Bar(54);
            _foot.Dock = DockStyle.Bottom;

            var row = Ui.ButtonRow();
            _foot.Controls.Add(row);

            _btnAdd = Ui.Small("新增参数", true);
            _btnAdd.Click += (s, e) => Add();
            row.Controls.Add(_btnAdd);

            _btnEdit = Ui.Small("修改名称", false);
            _btnEdit.Click += (s, e) => Edit();
            row.Controls.Add(_btnEdit);

            _btnDel = Ui.Small("删除", false);
            _btnDel.ForeColor = Ui.Danger;
            _btnDel.Click += (s, e) => Delete();
            row.Controls.Add(_btnDel);

            var refresh = Ui.Small("刷新", false);
            refresh.Click += (s, e) => Fetch();
            row.Controls.Add(refresh);

            var tip = Ui.Muted("改名会自动同步到已登记的名册记录；正在被使用的参数不允许删除。");
            tip.Dock = DockStyle.Right;
            tip.TextAlign = ContentAlignment.MiddleRight;
            tip.Padding = new Padding(0, 0, 16, 0);
            _foot.Controls.Add(tip);

            Controls.Add(_foot);
        }

        // ---------------------------------------------------------------
        // 装数据
        // ---------------------------------------------------------------

        public void RefreshData() => Fetch();

        private void Fetch()
        {
            Dictionary<string, object> d = null;
            // If the call fails (Ui.Run returns false), the page keeps showing its previous data
            // unchanged.
            if (!Ui.Run(() => { d = Api.I.ParamList(); })) return;

            // ready must be a positive integer. With the default 0 the table counts as not ready,
            // and SyncButtons then disables all three edit buttons.
            _ready = Json.GetInt(d, "ready", 0) > 0;
            string site = Json.Get(d, "site");
            // An empty site name leaves the header blank instead of showing the bare suffix.
            _site.Text = site == "" ? "" : site + " · 默认参数";

            _groups.Clear();
            foreach (var raw in Json.SubArr(d, "groups"))
                _groups.Add(Json.Obj(raw));

            FillNav();

            // The previously selected category is kept across refreshes while it still exists.
            // With an empty list, _cur becomes 0 and SelectGroup(0) clears the grid.
            if (_cur >= _groups.Count) _cur = 0;
            SelectGroup(_cur);

            if (!_ready)
                Ui.Warn("默认参数的数据表还没有建好，清单是空的。\r\n请先在网页版跑一次结构升级，再回到这里刷新。");
        }

        /// <summary>
        /// Measures each caption in Ui.FBody, takes the widest, adds a fixed 58 (36 + 22) and
        /// clamps the result to 190–320. A null or empty list measures 0, giving 58, which is
        /// raised to 190.
        /// </summary>
        internal static int 分类栏宽度(List<string> 按钮文案)
        {
            int 最宽 = 0;
            if (按钮文案 != null)
                foreach (string 文案 in 按钮文案)
                {
                    int 宽 = Draw2D.Width(文案, Ui.FBody);
                    if (宽 > 最宽) 最宽 = 宽;
                }
            // For example, a widest caption of 150 px needs 208 and is used as is, while 300 px
            // needs 358 and is capped at 320.
            int 须要 = 最宽 + 36 + 22;
            if (须要 < 分类栏下限) 须要 = 分类栏下限;
            if (须要 > 分类栏上限) 须要 = 分类栏上限;
            return 须要;
        }

        private void FillNav()
        {
            // 先把正要被替换掉的旧按钮释放掉（不然换清单会在分类栏里堆一份再堆一份）

            _navList.SuspendLayout();
            foreach (var b in _navButtons) b.Dispose();
            _navList.Controls.Clear();
            // _navButtons is rebuilt in the same order as _groups, so index i in both lists refers
            // to the same category.
            _navButtons.Clear();

            // 分类栏宽度按"最长那条按钮文字实测有多宽"决定
            var labelsForWidth = new List<string>();
            for (int i = 0; i < _groups.Count; i++)
            {
                string glabel = Json.Get(_groups[i], "label");
                int n = Json.SubArr(_groups[i], "items").Count;
                // A group without a label is shown as "分类 n" with a 1-based number. The bracketed
                // count is the number of items in that group.
                if (glabel == "") glabel = "分类 " + (i + 1);
                // The same strings are measured for the width and used as button text, so the
                // measurement matches what is drawn, leading spaces included.
                labelsForWidth.Add("   " + glabel + "（" + n + "）");
            }
            int navNeed = 分类栏宽度(labelsForWidth);
            _nav.Width = navNeed;

            // Buttons are 22 px narrower than the panel, the same 22 that 分类栏宽度 adds to the
            // measured text.
            int btnWidth = navNeed - 22;
            for (int i = 0; i < labelsForWidth.Count; i++)
            {
                string glabel = Json.Get(_groups[i], "label");
                var btn = new Button();
                btn.Text = labelsForWidth[i];
                btn.TextAlign = ContentAlignment.MiddleLeft;
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.BorderSize = 0;
                btn.BackColor = Ui.CardBg;
                btn.ForeColor = Ui.TextMain;
                btn.Font = Ui.FBody;
                btn.Width = btnWidth;
                btn.Height = 42;
                btn.Margin = new Padding(0, 0, 0, 6);
                btn.Cursor = Cursors.Hand;
                // AutoEllipsis cuts captions that still overflow after the 320 cap; the tooltip
                // then shows the full label.
                btn.AutoEllipsis = true;
                btn.Tag = i;
                // The index is read from the button's Tag rather than captured from the loop
                // variable i. A captured i would be shared by every handler and hold its final
                // value.
                btn.Click += (s, e) => SelectGroup((int)((Button)s).Tag);
                // Unlabelled groups get no tooltip.
                if (glabel != "") _tip.SetToolTip(btn, glabel);
                _navList.Controls.Add(btn);
                _navButtons.Add(btn);
            }

            _navList.ResumeLayout();
        }

        private void SelectGroup(int index)
        {
            // An out-of-range index, such as 0 on an empty list, clears the grid and the texts and
            // leaves _cur untouched.
            if (index < 0 || index >= _groups.Count)
            {
                _grid.Rows.Clear();
                _desc.Text = "";
                _hint.Text = "";
                SyncButtons();
                return;
            }
            _cur = index;

            // Every button is repainted, so the previous selection is reset as well as the new one
            // marked.
            for (int i = 0; i < _navButtons.Count; i++)
            {
                bool on = i == index;
                _navButtons[i].BackColor = on ? 选中底色 : Ui.CardBg;
                _navButtons[i].ForeColor = on ? Ui.Primary : Ui.TextMain;
                _navButtons[i].Font = on ? Ui.FBold : Ui.FBody;
            }

            var g = _groups[index];
            _desc.Text = Json.Get(g, "desc");
            _hint.Text = Json.Get(g, "hint");
            string example = Json.Get(g, "example");
            // The example is shown only when the group has no hint of its own.
            if (example != "" && _hint.Text == "")
                _hint.Text = "例如：" + example;

            Render(Json.SubArr(g, "items"));
            SyncButtons();
        }

        private void Render(List<object> items)
        {
            _grid.SuspendLayout();
            _grid.Rows.Clear();

            // Columns are built on the first render only; later calls reuse them and replace just
            // the rows.
            if (_grid.Columns.Count == 0) BuildColumns();

            foreach (var raw in items)
            {
                var it = Json.Obj(raw);
                int used = Json.GetInt(it, "used", 0);
                int row = _grid.Rows.Add();

                // Serial numbers are 1-based row positions, not server ids; the id stays in the
                // Tag dictionary.
                _grid.Rows[row].Cells["idx"].Value = (row + 1).ToString();
                _grid.Rows[row].Cells["value"].Value = Json.Get(it, "value");
                _grid.Rows[row].Cells["sort"].Value = Json.GetInt(it, "sort", 0).ToString();
                // For example, used = 3 shows "已使用 3 条" in Ui.Ok colour, and 0 shows "未使用" muted.
                _grid.Rows[row].Cells["used"].Value = used > 0 ? "已使用 " + used + " 条" : "未使用";
                _grid.Rows[row].Cells["at"].Value = Json.Get(it, "at");

                _grid.Rows[row].Cells["used"].Style.ForeColor = used > 0 ? Ui.Ok : Ui.TextMuted;
                _grid.Rows[row].Tag = it;
            }
            GridUtil.Center(_grid);
            GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
            // No row stays selected after a render, so Edit and Delete start disabled until the
            // user clicks a row.
            _grid.ClearSelection();
            _grid.ResumeLayout();
        }

        private void BuildColumns()
        {
            _grid.Columns.Add("idx", "序号");
            _grid.Columns.Add("value", "参数名称");
            _grid.Columns.Add("sort", "排序");
            _grid.Columns.Add("used", "使用情况");
            _grid.Columns.Add("at", "更新时间");
            GridUtil.Center(_grid);
        }

        // ---------------------------------------------------------------
        // 工具
        // ---------------------------------------------------------------

        private void SyncButtons()
        {
            bool has = _grid.SelectedRows.Count > 0;
            // Add needs only a ready table and at least one category. Edit and Delete also need a
            // selected row.
            bool can = _ready && _groups.Count > 0;
            _btnAdd.Enabled = can;
            _btnEdit.Enabled = can && has;
            _btnDel.Enabled = can && has;
        }

        private Dictionary<string, object> Current()
        {
            if (_grid.SelectedRows.Count == 0) return null;
            // Tag holds the item dictionary set in Render; null means nothing is selected.
            return _grid.SelectedRows[0].Tag as Dictionary<string, object>;
        }

        // ---------------------------------------------------------------
        // 增删改
        // ---------------------------------------------------------------

        private void Add()
        {
            // Without this guard, _groups[_cur] would be out of range on an empty category list.
            if (_groups.Count == 0) return;
            var g = _groups[_cur];
            string type = Json.Get(g, "type");
            string label = Json.Get(g, "label");
            // A missing label falls back to "参数" in the dialog title and prompt.
            if (label == "") label = "参数";

            string value = Ui.Input("新增" + label, label + "名称", "");
            // Cancel (null) or an empty entry stops here without a server call.
            if (value == null || value == "") return;

            ApiResult res = null;
            if (!Ui.Run(() => { res = Api.I.ParamAdd(type, value); })) return;
            // The list is reloaded before res.Msg is shown, so the grid already reflects the
            // server state.
            Fetch();
            Ui.Info(res.Msg);
        }

        private void Edit()
        {
            var cur = Current();
            if (cur == null || _groups.Count == 0)
            { Ui.Warn("请先在下面的清单里点一下要改的那一行。"); return; }

            var g = _groups[_cur];
            string type = Json.Get(g, "type");
            string label = Json.Get(g, "label");
            string oldValue = Json.Get(cur, "value");
            // id and sort go back unchanged with the new name; only the value is edited here.
            int id = Json.GetInt(cur, "id", 0);
            int sort = Json.GetInt(cur, "sort", 0);
            if (label == "") label = "参数";

            string value = Ui.Input("修改" + label, label + "名称", oldValue);
            // Unchanged text counts as a cancel, so no save request is sent.
            if (value == null || value == "" || value == oldValue) return;

            ApiResult res = null;
            if (!Ui.Run(() => { res = Api.I.ParamSave(type, id, value, sort); })) return;
            Fetch();
            Ui.Info(res.Msg);
        }

        private void Delete()
        {
            var cur = Current();
            if (cur == null || _groups.Count == 0)
            { Ui.Warn("请先在下面的清单里点一下要删的那一行。"); return; }

            var g = _groups[_cur];
            string type = Json.Get(g, "type");
            string label = Json.Get(g, "label");
            string value = Json.Get(cur, "value");
            int id = Json.GetInt(cur, "id", 0);
            int used = Json.GetInt(cur, "used", 0);
            if (label == "") label = "参数";

            string warn = "";
            // When used > 0, the confirm text says the server will refuse and suggests renaming
            // instead. The request is still sent if the user confirms.
            if (used > 0)
                warn = "\r\n\r\n注意：「" + value + "」已经被 " + used
                     + " 条名册记录在用，按规则不允许删除，服务端会当场拒绝。\r\n"
                     + "这种情况请改用「修改名称」—— 改名会自动同步到那 " + used + " 条记录上。";

            if (!Ui.Confirm("确定要删除" + label + "「" + value + "」吗？" + warn)) return;

            ApiResult res = null;
            if (!Ui.Run(() => { res = Api.I.ParamDelete(type, id); })) return;
            Fetch();
            Ui.Info(res.Msg);
        }
    }
}
