/*
 * Shows server-side settings as editable cards and sends edited values back. Fetch loads groups
 * from Api.I.SettingsGet into _groups and calls Render. Render discards all earlier cards and
 * controls, measures one shared label-column width over all groups, builds one card per group with
 * one table row per setting, and stacks the cards through 重排. While rows are built, each input is
 * registered in _boxes or _combos under its setting key, and the key is appended to _keys. Save
 * walks _keys to gather values, posts them, then fetches again so the form mirrors what the server
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 系统设置。
    ///   ask       → SettingsGet("")      → data.groups: [{group,title,desc,items:[{key,label,type,value,hint,placeholder,options?}]}]
    ///   save      → SettingsSave("", {key:value})
    ///
    /// 按分组把参数逐条摆出来：select 用下拉框，textarea 用多行输入框，number 用窄输入框，其余一律是单行输入框。
    /// 标签列会按全部参数里最长的那一条量出来，所有输入框左边缘对齐。
    /// </summary>
    public sealed class SettingsPane : UserControl, IRefreshable
    {
        private Panel _bar;
        /// <summary>
        /// Scrollable fill panel; its Resize event re-stacks the cards through 重排.
        /// </summary>
        private Panel _box;
        /// <summary>
        /// Holds every card and sits at (边距, 边距) inside _box; 重排 sets its size, so the AutoScroll
        /// range of _box follows the stacked cards.
        /// </summary>
        private Panel _stack;
        /// <summary>
        /// Shared width of column 0 in every card table. Render recomputes it through 标签列宽 before
        /// any card is built, so all input columns line up across cards.
        /// </summary>
        private int _标签宽 = 标签下限;
        /// <summary>
        /// ToolTip shared by all rows of the current render; Render disposes the previous one
        /// before creating its replacement.
        /// </summary>
        private ToolTip _提示;

        /// <summary>
        /// Cards in display order; 重排 positions them top to bottom and Render disposes them.
        /// </summary>
        private readonly List<分组卡> _cards = new List<分组卡>();
        /// <summary>
        /// Text inputs by setting key, for text, number, textarea and any unrecognised type. A
        /// repeated key replaces the earlier entry here while _keys lists it twice, so Save reads
        /// only the last control built for it.
        /// </summary>
        private readonly Dictionary<string, TextBox> _boxes = new Dictionary<string, TextBox>();
        /// <summary>
        /// Drop-downs for type select, by key. Save checks _boxes first, so a key present in both
        /// maps is saved from its text box.
        /// </summary>
        private readonly Dictionary<string, TileCombo> _combos = new Dictionary<string, TileCombo>();
        /// <summary>
        /// Keys in the order their rows were built; Save treats an empty list as nothing loaded
        /// yet.
        /// </summary>
        private readonly List<string> _keys = new List<string>();
        /// <summary>
        /// Group objects from the last successful Fetch, kept so Render can rebuild the cards from
        /// them.
        /// </summary>
        private readonly List<Dictionary<string, object>> _groups = new List<Dictionary<string, object>>();

        // 一张分组卡：外壳 CardPanel + 里面一张两列的布局表
        private sealed class 分组卡
        {
            public CardPanel 卡;
            public TableLayoutPanel 表;
            /// <summary>
            /// Description labels that 加说明 added to this card.
            /// </summary>
            public readonly List<Label> 说明 = new List<Label>();
        }

        /// <summary>
        /// Fixed card width; 重排 never makes the stack narrower than this, so a narrow pane scrolls
        /// sideways instead of squeezing cards.
        /// </summary>
        private const int 卡宽 = 660;
        private const int 边距 = 14;
        private const int 卡内左 = 20;
        private const int 卡内上 = 16;
        private const int 卡内右 = 20;
        private const int 卡内下 = 18;
        /// <summary>
        /// 660 - 20 - 20 = 620, the width inside a card's padding; 加说明 uses it as the wrap width
        /// for group descriptions.
        /// </summary>
        private const int 表内容宽 = 卡宽 - 卡内左 - 卡内右;

        // 标签列宽在下限 112 和上限 240 之间取「全部参数里最长的那一条」
        private const int 标签下限 = 112;
        private const int 标签上限 = 240;
        // 输入框列的宽度；标签列和输入框列之间靠「一参数一行」的表格解耦，标签换行不会把右边的框顶下去
        private const int 控件列宽 = 258;
        // 卡之间的呼吸
        private const int 组间距 = 14;

        // 单行标签的行高
        private const int 单行行高 = 38;
        // 两行标签的行要略高，让第二行不至于贴着下一行
        private const int 双行行高 = 52;
        // 多行文本框（textarea）
        private const int 多行行高 = 74;
        /// <summary>
        /// Fixed height of the group-title row added by 加标题.
        /// </summary>
        private const int 标题行高 = 30;

        public SettingsPane()
        {
            BuildUi();
        }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            // AutoScroll lets the stack overflow the viewport; padding 0 leaves the 边距 offset of
            // _stack as the only margin.
            _box = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.PageBg, Padding = new Padding(0) };
            Controls.Add(_box);

            _stack = new Panel { BackColor = Ui.PageBg, Location = new Point(边距, 边距) };
            _box.Controls.Add(_stack);
            // Every resize of the viewport re-runs 重排, so the stack width tracks the visible
            // width.
            _box.Resize += delegate { 重排(); };

            // The bar is added after the Fill panel because WinForms docks controls from the last
            // added backwards, so the bar claims the top strip before _box fills the rest.
            BuildBar();
        }

        private void BuildBar()
        {
            _bar = Ui.Bar(54);
            _bar.Dock = DockStyle.Top;

            FlowLayoutPanel row = Ui.ButtonRow();
            _bar.Controls.Add(row);

            Button btnSave = Ui.Small("保存修改", true);
            btnSave.Click += delegate { Save(); };
            row.Controls.Add(btnSave);

            Button btnRefresh = Ui.Small("重新读取", false);
            btnRefresh.Click += delegate { Fetch(); };
            row.Controls.Add(btnRefresh);

            Label tip = Ui.Muted("改完点「保存修改」才生效；带 ★ 的参数只有系统管理员能改。");
            tip.Dock = DockStyle.Right;
            tip.TextAlign = ContentAlignment.MiddleRight;
            tip.Padding = new Padding(0, 0, 16, 0);
            _bar.Controls.Add(tip);

            Controls.Add(_bar);
        }

        public void RefreshData()
        {
            Fetch();
        }

        private void Fetch()
        {
            Dictionary<string, object> data = null;
            // When Ui.Run reports failure the method returns before _groups is cleared, so the
            // cards from the previous load stay on screen.
            if (!Ui.Run(delegate { data = Api.I.SettingsGet(""); })) return;

            _groups.Clear();
            // An empty groups array leaves no cards, and 重排 then collapses the stack to 0×0.
            foreach (object o in Json.SubArr(data, "groups"))
            {
                _groups.Add(Json.Obj(o));
            }
            Render();
        }

        // ---------------------------------------------------------------
        //  摆卡：标签列宽先定（全部参数标签里最长的一条），再逐张卡建布局表
        // ---------------------------------------------------------------

        private void Render()
        {
            // The registries are cleared first because every key and control is re-added while
            // rows are built; otherwise Save would read controls from the disposed cards.
            _keys.Clear();
            _boxes.Clear();
            _combos.Clear();
            // Disposing a card also disposes its table and input controls, which are its children;
            // clearing _stack.Controls afterwards drops anything left.
            foreach (分组卡 c in _cards) c.卡.Dispose();
            _cards.Clear();
            if (_stack.Controls.Count > 0) _stack.Controls.Clear();

            // Measured once over all groups before any card exists, because each 建卡 writes this
            // width into its table's first ColumnStyle.
            _标签宽 = 标签列宽();

            if (_提示 != null) _提示.Dispose();
            ToolTip tip = _提示 = new ToolTip();
            foreach (Dictionary<string, object> g in _groups)
            {
                分组卡 c = 建卡(g, tip);
                _cards.Add(c);
                _stack.Controls.Add(c.卡);
            }
            重排();
        }

        // 标签列宽取「全部参数标签里最长的那一行」，带上两侧一点呼吸，夹在 112 ~ 240 之间
        private int 标签列宽()
        {
            // Each line of every label is measured separately, since a label may hold a second
            // line after '\n'; the widest single line sets the column.
            int w = 0;
            foreach (Dictionary<string, object> g in _groups)
            {
                foreach (object o in Json.SubArr(g, "items"))
                {
                    string label = Json.Get(Json.Obj(o), "label");
                    foreach (string line in Split(label))
                    {
                        int tw = TextRenderer.MeasureText(line, Ui.FBody).Width;
                        if (tw > w) w = tw;
                    }
                }
            }
            // Adds 16 px of padding, then clamps. A widest line of 150 px gives 166. A 50 px line
            // gives 66, which is raised to 112. A 300 px line gives 316, which is cut to 240.
            w += 16;
            if (w < 标签下限) w = 标签下限;
            if (w > 标签上限) w = 标签上限;
            return w;
        }

        private static string[] Split(string text)
        {
            // A null label becomes an empty string, so the result has at least one element and 标签块
            // can always read parts[0].
            return (text ?? "").Split('\n');
        }

        private 分组卡 建卡(Dictionary<string, object> g, ToolTip 提示)
        {
            // A card is built as a title row, an optional description row, then one row per item,
            // and is then sized to fit the laid-out table.
            分组卡 c = new 分组卡();

            c.卡 = (CardPanel)Ui.Card();
            c.卡.Padding = new Padding(卡内左, 卡内上, 卡内右, 卡内下);
            c.卡.BackColor = Ui.CardBg;

            // 一张卡 = 一张两列布局表。两列列宽用 Absolute 写死（标签列 = 全局最长标签宽度，输入框列 = 控件列宽），
            // 这样换行不会把右边的输入框顶下去，整张卡左右也不会随内容错位。
            // 每个参数自占一行：标签块直接放在第 0 列，输入框直接放在第 1 列。
            TableLayoutPanel t = new TableLayoutPanel();
            t.AutoSize = true;
            t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            t.ColumnCount = 2;
            // RowCount starts at 0 and grows as rows are added. Each adder takes its row index
            // from RowStyles.Count, so row styles and rows stay one-to-one.
            t.RowCount = 0;
            t.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
            t.BackColor = Ui.CardBg;
            t.Padding = new Padding(0);
            t.Margin = new Padding(0);
            // Both columns are Absolute: the label column uses the shared _标签宽 and the input
            // column uses 控件列宽 (258), so every card has the same column split.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _标签宽));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 控件列宽));
            c.表 = t;

            加标题(c, Json.Get(g, "title"));
            加说明(c, Json.Get(g, "desc"));

            foreach (object o in Json.SubArr(g, "items"))
            {
                参数行(t, Json.Obj(o), 提示);
            }

            c.卡.Controls.Add(t);
            // 卡的内边距留出来，布局表从 (卡内左, 卡内上) 开始
            t.Location = new Point(卡内左, 卡内上);
            // Layout is forced before PreferredSize is read, so the AutoSize table reports the
            // height of all rows just added.
            t.PerformLayout();
            Size ps = t.PreferredSize;
            t.Size = ps;
            // Card height is top padding + table height + bottom padding; a 200 px table gives 16
            // + 200 + 18 = 234, always at the fixed width 660.
            c.卡.Size = new Size(卡宽, 卡内上 + ps.Height + 卡内下);
            return c;
        }

        // ---------------------------------------------------------------
        //  建参数行：标签块 + 输入件，一行两列
        // ---------------------------------------------------------------

        private void 加标题(分组卡 c, string title)
        {
            // An empty title adds no row, so the card starts with its description or first item.
            if (title == "") return;

            Label l = Ui.Label(title);
            l.Font = Ui.FBold;
            l.ForeColor = Ui.Primary;
            l.AutoSize = true;
            l.Anchor = AnchorStyles.Left;
            l.Margin = new Padding(0);

            TableLayoutPanel t = c.表;
            int row = t.RowStyles.Count;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 标题行高));
            t.RowCount = row + 1;
            t.Controls.Add(l, 0, row);
            // Spanning both columns keeps a long title from being clipped to the label column.
            t.SetColumnSpan(l, 2);
        }

        private void 加说明(分组卡 c, string desc)
        {
            if (desc == "") return;

            Label l = Ui.Muted(desc);
            l.AutoSize = true;
            // The width cap 表内容宽 with height 0 (no height limit) makes the AutoSize label wrap
            // onto more lines instead of widening; its AutoSize row grows with it.
            l.MaximumSize = new Size(表内容宽, 0);
            l.Margin = new Padding(0, 0, 0, 10);
            c.说明.Add(l);

            TableLayoutPanel t = c.表;
            int row = t.RowStyles.Count;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.RowCount = row + 1;
            t.Controls.Add(l, 0, row);
            t.SetColumnSpan(l, 2);
        }

        private void 参数行(TableLayoutPanel t, Dictionary<string, object> f, ToolTip 提示)
        {
            string key = Json.Get(f, "key");
            string label = Json.Get(f, "label");
            string type = Json.Get(f, "type");
            string val = Json.Get(f, "value");
            string hint = Json.Get(f, "hint");
            string holder = Json.Get(f, "placeholder");
            // Items without a key are dropped entirely: no row is built and nothing is registered
            // for Save.
            if (key == "") return;

            // 标签块（可能两行）放在固定列宽的第 0 列里，换行只在这一列内发生
            Panel block;
            // twoLine is true only when the label has a non-blank second line; it selects the
            // taller row height further down.
            bool twoLine = 标签块(label, out block);

            Control ctrl;
            if (type == "select")
            {
                ctrl = 下拉(f, key, val);
            }
            else if (type == "textarea")
            {
                TextBox tb = Ui.TextBox(控件列宽);
                tb.Multiline = true;
                // A 62 px box inside a 74 px row (多行行高).
                tb.Height = 62;
                tb.ScrollBars = ScrollBars.Vertical;
                tb.Text = val;
                _boxes[key] = tb;
                _keys.Add(key);
                ctrl = tb;
            }
            else
            {
                // type number only narrows the box to 96 px; any other type, including an unknown
                // one, gets a full-width single-line box.
                TextBox tb = Ui.TextBox(type == "number" ? 96 : 控件列宽);
                tb.Text = val;
                // The placeholder appears only as a tooltip, and only when the value is empty; a
                // non-empty hint set below replaces it on the same box.
                if (holder != "" && val == "")
                    提示.SetToolTip(tb, "示例：" + holder);
                _boxes[key] = tb;
                _keys.Add(key);
                ctrl = tb;
            }

            // 输入件不拉伸，左对齐贴住自己那一列
            ctrl.Anchor = AnchorStyles.Left;
            // The hint goes on both the input and the label block, so hovering over either one
            // shows it.
            if (hint != "")
            {
                提示.SetToolTip(ctrl, hint);
                提示.SetToolTip(block, hint);
            }

            // RowStyles.Count equals the number of rows this card's 加标题, 加说明 and 参数行 calls have
            // added so far, so it is the index of the new row.
            int row = t.RowStyles.Count;
            // A textarea always gets 74; otherwise a two-line label gets 52 and a single-line
            // label gets 38.
            int rowH = twoLine ? 双行行高 : 单行行高;
            if (type == "textarea") rowH = 多行行高;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, rowH));
            t.RowCount = row + 1;

            t.Controls.Add(block, 0, row);
            t.Controls.Add(ctrl, 1, row);
        }

        // 标签块：主标签一行；若 label 里有换行，第二行作为说明另起一行灰色小字
        private bool 标签块(string label, out Panel 块)
        {
            // Only parts[0] and parts[1] are used; a third or later line of the label is ignored.
            string[] parts = Split(label);
            Label main = Ui.Label(parts[0]);
            main.ForeColor = Ui.TextMuted;
            main.AutoSize = true;
            main.Location = new Point(0, 0);

            Label sub = null;
            // A second line that is blank after trimming yields no sub-label, and the row keeps
            // the single-line height.
            if (parts.Length > 1 && parts[1].Trim() != "")
            {
                sub = Ui.Muted(parts[1].Trim());
                sub.AutoSize = true;
            }

            块 = new Panel();
            块.BackColor = Ui.CardBg;
            块.Anchor = AnchorStyles.Left;
            块.Margin = new Padding(0, 0, 14, 0);
            块.Controls.Add(main);

            // The block takes the wider of the two labels and their stacked heights plus a 2 px
            // gap; a main label of 80×17 with a sub-label of 120×15 gives 120×34.
            int w = main.Width;
            int h = main.Height;
            if (sub != null)
            {
                sub.Location = new Point(0, h + 2);
                块.Controls.Add(sub);
                if (sub.Width > w) w = sub.Width;
                h = h + 2 + sub.Height;
            }
            块.Size = new Size(w, h);

            return sub != null;
        }

        private TileCombo 下拉(Dictionary<string, object> f, string key, string val)
        {
            TileCombo cb = Ui.Combo(控件列宽);
            foreach (object o in Json.SubArr(f, "options"))
            {
                Dictionary<string, object> m = Json.Obj(o);
                SelectOption op = new SelectOption();
                op.Value = Json.Get(m, "value");
                op.Text = Json.Get(m, "label");
                // An option without a label shows its value as its text.
                if (op.Text == "") op.Text = op.Value;
                cb.Items.Add(op);
                // Each option whose value equals the current setting gets selected, so if several
                // match, the last one stays selected.
                if (op.Value == val) cb.SelectedIndex = cb.Items.Count - 1;
            }
            // With no match the first option is selected. With no options SelectedIndex stays -1,
            // and Save then skips this key because SelectedItem is null.
            if (cb.SelectedIndex < 0 && cb.Items.Count > 0) cb.SelectedIndex = 0;
            _combos[key] = cb;
            _keys.Add(key);
            return cb;
        }

        /// <summary>
        /// Stacks the cards vertically with 组间距 between them and sizes _stack to the total, which
        /// sets the scroll range of _box.
        /// </summary>
        private void 重排()
        {
            if (_cards.Count == 0)
            {
                _stack.Size = new Size(0, 0);
                return;
            }

            // The available width is the viewport minus both 边距 margins, but never below 卡宽; each
            // card keeps its own 660 width either way.
            int avail = _box.ClientSize.Width - 边距 * 2;
            if (avail < 卡宽) avail = 卡宽;

            _stack.Width = avail;
            int y = 0;
            foreach (分组卡 c in _cards)
            {
                c.卡.Location = new Point(0, y);
                y += c.卡.Height + 组间距;
            }
            // The trailing gap is removed: cards 234 and 150 high sit at y 0 and 248, y ends at
            // 412, and the stack is 398 high.
            _stack.Height = y - 组间距;
        }

        // ---------------------------------------------------------------
        //  保存
        // ---------------------------------------------------------------

        private void Save()
        {
            // An empty _keys means no render has produced inputs yet, for instance when the first
            // load failed.
            if (_keys.Count == 0)
            {
                Ui.Warn("还没有读到参数，请先点「重新读取」。");
                return;
            }

            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string k in _keys)
            {
                if (_boxes.ContainsKey(k))
                {
                    // Text values are trimmed before sending, so an entry of only spaces is sent
                    // as an empty string.
                    values[k] = _boxes[k].Text.Trim();
                }
                else if (_combos.ContainsKey(k))
                {
                    // A combo with no selected SelectOption contributes nothing for its key.
                    SelectOption op = _combos[k].SelectedItem as SelectOption;
                    if (op != null) values[k] = op.Value;
                }
            }
            // values can only be empty here when every key belongs to a combo with nothing
            // selected.
            if (values.Count == 0)
            {
                Ui.Warn("没有可以保存的参数。");
                return;
            }

            ApiResult res = null;
            // On failure nothing is refetched and the edited values stay in the inputs.
            if (!Ui.Run(delegate { res = Api.I.SettingsSave("", values); })) return;

            // warn：后端返回的附加提示，单独提示出来
            string warn = Json.Get(res.Map(), "warn");
            // The warn text is read before the refetch, which rebuilds every card so the inputs
            // show what the server kept after the save.
            Fetch();
            // The server's warn text is appended after a blank line only when it is non-empty.
            Ui.Info(res.Msg + (warn == "" ? "" : "\r\n\r\n" + warn));
        }
    }
}
