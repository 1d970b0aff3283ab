/*
 * A print-layout window loads one template's print data and lets the user fill its fields, either
 * by hand or from a person picked out of a roster. It shows a one-page bitmap preview and prints
 * through a preview dialog. LoadTemplate fetches data into _raw and builds _doc, copies the field
 * texts into _values, then rebuilds the field editors, the layout spinners and the source box
 * before rendering. Every edit updates _values or the spinners, and RenderPreview pushes both into
 * _doc and redraws. _loading stops programmatic control changes from re-entering the search or
 * render handlers, and _版式就绪 stops editor values being copied into a freshly loaded Doc before
 * LoadLayoutEditors has filled the editors from it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Collections.Generic;
using static Talvira.PrintEngine;

namespace Talvira
{
    /// <summary>
    /// 套打 —— 就在程序里面打。
    /// 左边挑对象挑字段，右边是可以直接送去纸上的预览。
    /// 模板的种类、字体、版式全在「打印模板」里定好，这里跟着带进来，
    /// 也可以在这里调一次，顺手存成这个模板的默认（两边是同一个开关）。
    /// </summary>
    public sealed class PrintForm : Form
    {
        readonly int _tplId;
        Doc _doc;                                       // 套打/导出共用的那一份
        Dictionary<string, object> _raw;                // get_print_data 原样
        /// <summary>
        /// The text of each field keyed by placeholder name, and the only source RenderPreview
        /// copies into _doc.Values; date picks and typing both end up here.
        /// </summary>
        readonly Dictionary<string, string> _values = new Dictionary<string, string>(); // 字段编辑区
        /// <summary>
        /// The input box for each key that BuildFields created, so FieldChanged can re-read every
        /// box at once and 挑日期 can write into a specific one.
        /// </summary>
        readonly Dictionary<string, TileInput> _inputs = new Dictionary<string, TileInput>();
        TileCombo _sourceBox;
        TileInput _search;
        ListBox _hits;
        FlowLayoutPanel _fieldPanel;
        Panel _previewHost;
        PictureBox _paper;
        Label _status;
        NumericUpDown _bodySize, _lineHeight, _titleSize, _signSize, _gapLines;
        CheckBox _underline;
        TileCombo _zoomBox;
        /// <summary>
        /// Set while code assigns values to the combo and the spinners itself, so their change
        /// handlers do not start a search or a render partway through a load.
        /// </summary>
        bool _loading;
        /// <summary>
        /// False from Doc.From until LoadLayoutEditors has copied that Doc's layout into the
        /// spinners; while false, ApplyLayoutEditors leaves _doc alone.
        /// </summary>
        bool _版式就绪;
        /// <summary>
        /// The server's date text, kept even after the 日期 field is blanked, so a template whose
        /// date_mode is 1 can still print today's date when the field is empty.
        /// </summary>
        string _todayText = "";
        /// <summary>
        /// The zoom used for the bitmap now shown, compared by 缩放跟着预览区走 to decide between redrawing
        /// and just repositioning; -1 forces the next comparison to differ.
        /// </summary>
        float _lastZoom = -1;
        const int 左栏内容 = 272;                        // 搜索栏等几件要齐着字段框，不齐着左栏
        /// <summary>
        /// 缩放名 and 缩放值 are parallel by index: 0f means fit width, -1f means fit whole page, and
        /// every other entry is a fixed scale factor.
        /// </summary>
        readonly static string[] 缩放名 = { "适应宽度", "适应整页", "100%（原大）", "125%", "150%", "200%", "300%" };
        readonly static float[] 缩放值 = { 0f, -1f, 1f, 1.25f, 1.5f, 2f, 3f };

        public PrintForm(int templateId, string 初始来源, int 初始人员)
        {
            _tplId = templateId;
            Text = "套打";
            Font = Ui.FBody;
            BackColor = Ui.PageBg;
            StartPosition = FormStartPosition.CenterParent;

            // 窗子按屏幕定，小笔记本下来不要把「打印」按钮挤出屏外
            int 宽 = 1180, 高 = 780;
            // Example: a 1366×728 work area gives 宽 = min(1180, 1336) = 1180 and 高 = min(780, 678)
            // = 678, and the Max below then raises the height to 680.
            try
            {
                var wa = Screen.PrimaryScreen.WorkingArea;
                if (wa.Width > 0) { 宽 = Math.Min(宽, wa.Width - 30); 高 = Math.Min(高, wa.Height - 50); }
            }
            catch { /* 取不到屏幕尺寸就按默认 */ }
            ClientSize = new Size(Math.Max(1000, 宽), Math.Max(680, 高));
            MinimumSize = new Size(940, 640);
            ShowIcon = false;

            // The controls must exist before LoadTemplate runs, because it fills the field panel,
            // the spinners and the source box and then renders into _paper.
            BuildUi();
            LoadTemplate(初始来源, 初始人员);
        }

        // ============================================================
        //  界面
        // ============================================================
        void BuildUi()
        {
            // ---- 顶栏：版式设置 + 动作 ----
            var topBar = Ui.Bar(58);
            topBar.Dock = DockStyle.Top;
            topBar.Padding = new Padding(14, 0, 14, 0);

            var toolbar = new FlowLayoutPanel();
            toolbar.Dock = DockStyle.Fill;
            toolbar.FlowDirection = FlowDirection.LeftToRight;
            toolbar.WrapContents = true;
            toolbar.BackColor = Ui.CardBg;
            topBar.Controls.Add(toolbar);

            // 「关闭」钉在顶栏最右（不滚走），「打印」贴着「存为本模板默认」，直接够得着
            var 右边 = new Panel();
            右边.Dock = DockStyle.Right;
            右边.Width = 92;
            右边.BackColor = Ui.CardBg;
            topBar.Controls.Add(右边);
            var closeBtn = Ui.Small("关闭", false);
            closeBtn.Dock = DockStyle.None; closeBtn.Left = 14; closeBtn.Top = 14;
            closeBtn.Click += delegate { Close(); };
            右边.Controls.Add(closeBtn);
            // Makes Esc close the window through the same button.
            CancelButton = closeBtn;

            // Gives the section label, the last control added, a top margin so it lines up with
            // the spinner cells beside it.
            toolbar.Controls.Add(Ui.Section("版式")); toolbar.Controls[toolbar.Controls.Count - 1].Margin = new Padding(0, 15, 10, 0);
            // Each Num call adds a label-and-spinner cell to the toolbar; the min and max given
            // here are also the bounds Clamp forces template values into.
            _bodySize = Num(toolbar, "正文", 8, 40);
            _lineHeight = Num(toolbar, "行高", 10, 80);
            _titleSize = Num(toolbar, "标题", 8, 72);
            _signSize = Num(toolbar, "落款", 8, 40);
            _gapLines = Num(toolbar, "落款间距", 0, 30);

            _underline = new CheckBox();
            _underline.Text = "变量下划线";
            _underline.AutoSize = true;
            _underline.Margin = new Padding(2, 18, 14, 0);
            _underline.Checked = true;
            _underline.ForeColor = Ui.TextMain;
            // Under _loading the checkbox is being set from the Doc, so no render is needed; a
            // user toggle reaches _doc.Underline through ApplyLayoutEditors inside RenderPreview.
            _underline.CheckedChanged += delegate { if (!_loading) RenderPreview(); };
            toolbar.Controls.Add(_underline);

            var saveBtn = Ui.Small("存为本模板默认", false);
            saveBtn.Margin = new Padding(0, 13, 14, 0);
            saveBtn.Click += delegate { SaveLayout(); };
            toolbar.Controls.Add(saveBtn);

            var printBtn = Ui.Small("打印", true);
            printBtn.Margin = new Padding(0, 13, 0, 0);
            printBtn.Click += delegate { DoPrint(); };
            toolbar.Controls.Add(printBtn);

            // ---- 左栏：对象 + 字段（字段区自己滚） ----
            var left = new Panel();
            left.Dock = DockStyle.Left;
            left.Width = 324;
            left.BackColor = Ui.CardBg;
            left.Padding = new Padding(14, 12, 14, 12);

            // The Fill panel is added first, so the two Top-docked panels added after it claim the
            // top edge and the field list takes what is left. The last added, pickArea, ends up
            // topmost and the title sits between it and the list.
            _fieldPanel = new FlowLayoutPanel();
            _fieldPanel.Dock = DockStyle.Fill;
            _fieldPanel.FlowDirection = FlowDirection.TopDown;
            _fieldPanel.WrapContents = false;
            _fieldPanel.AutoScroll = true;
            _fieldPanel.Padding = new Padding(0, 4, 0, 0);
            left.Controls.Add(_fieldPanel);

            // 「留空的按手写位打印」是个焦点，要一眼扫到，不埋在滚动区底上
            var itemsTitle = Ui.Label("纸面字段（留空的按手写位打印）");
            itemsTitle.Dock = DockStyle.Top;
            itemsTitle.Font = Ui.FBold;
            itemsTitle.Height = 24;
            itemsTitle.Padding = new Padding(0, 8, 0, 0);
            left.Controls.Add(itemsTitle);

            var pickArea = new Panel();
            pickArea.Dock = DockStyle.Top;
            pickArea.Height = 186;
            left.Controls.Add(pickArea);

            var srcTitle = Ui.Label("按名册带出（也可以留空手工填写）");
            srcTitle.Font = Ui.FBold;
            srcTitle.Left = 0; srcTitle.Top = 0;
            pickArea.Controls.Add(srcTitle);

            // 左栏是 324 - 14*2 = 296 的净宽
            _sourceBox = Ui.Combo(左栏内容);
            // Index 0 of 来源名 is manual entry, so the box starts with no roster search.
            _sourceBox.Left = 0; _sourceBox.Top = 26;
            foreach (var s in 来源名) _sourceBox.Items.Add(s);
            _sourceBox.SelectedIndex = 0;
            _sourceBox.SelectedIndexChanged += delegate { if (!_loading) SearchPeople(); };
            pickArea.Controls.Add(_sourceBox);

            int 按钮宽 = 76, 间 = 10;
            // The search box and button share 左栏内容: 272 − 76 − 10 = 186 px for the box, with the
            // button at x = 196, ending flush at 272.
            _search = Ui.Input(左栏内容 - 按钮宽 - 间);
            _search.Left = 0; _search.Top = 64;
            _search.空提示 = "姓名 / 身份证";
            _search.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Suppressing the key press keeps Enter from also reaching the form or dinging
                // after the search has run.
                if (e.KeyCode == Keys.Return) { SearchPeople(); e.SuppressKeyPress = true; }
            };
            pickArea.Controls.Add(_search);

            var searchBtn = Ui.Button("查找", false);
            searchBtn.Left = 左栏内容 - 按钮宽; searchBtn.Top = 64;
            searchBtn.Width = 按钮宽; searchBtn.Height = 30;
            searchBtn.Margin = new Padding(0);
            searchBtn.Click += delegate { SearchPeople(); };
            pickArea.Controls.Add(searchBtn);

            _hits = new ListBox();
            _hits.Left = 0; _hits.Top = 102;
            _hits.Width = 左栏内容; _hits.Height = 76;
            _hits.Font = Ui.FBody;
            _hits.IntegralHeight = false;
            _hits.BackColor = Ui.CardBg;
            _hits.ForeColor = Ui.TextMain;
            // A single click on a hit reloads the whole template for that person through
            // PickPerson.
            _hits.Click += delegate { PickPerson(); };
            pickArea.Controls.Add(_hits);

            // ---- 右栏：预览（自己滚，整张纸压得进来） ----
            var right = new Panel();
            right.Dock = DockStyle.Fill;
            right.BackColor = Ui.PageBg;

            // The host scrolls so that fixed zooms larger than the area stay reachable; its
            // Padding is also used by 摆纸 and 当前缩放 as the margin around the paper.
            _previewHost = new Panel();
            _previewHost.Dock = DockStyle.Fill;
            _previewHost.AutoScroll = true;
            _previewHost.BackColor = Ui.PageBg;
            _previewHost.Padding = new Padding(12);
            right.Controls.Add(_previewHost);

            // 状态栏 + 缩放：同在页脚那条灰底上
            var foot = new Panel();
            foot.Dock = DockStyle.Bottom;
            foot.Height = 34;
            foot.BackColor = Ui.SoftBg;
            _status = Ui.Label("");
            _status.AutoSize = false;
            _status.Dock = DockStyle.Fill;
            _status.BackColor = Ui.SoftBg;
            _status.ForeColor = Ui.TextMuted;
            _status.Padding = new Padding(10, 0, 0, 0);
            _status.TextAlign = ContentAlignment.MiddleLeft;
            foot.Controls.Add(_status);

            var zoomBar = new FlowLayoutPanel();
            zoomBar.Dock = DockStyle.Right;
            zoomBar.FlowDirection = FlowDirection.LeftToRight;
            zoomBar.WrapContents = false;
            zoomBar.AutoSize = true;
            zoomBar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            zoomBar.BackColor = Ui.SoftBg;
            zoomBar.Padding = new Padding(0, 4, 12, 0);
            foot.Controls.Add(zoomBar);
            var zLabel = Ui.Muted("预览缩放");
            zLabel.Margin = new Padding(0, 7, 6, 0);
            zoomBar.Controls.Add(zLabel);
            _zoomBox = Ui.Combo(124);
            _zoomBox.Height = 26;
            _zoomBox.Margin = new Padding(0);
            foreach (var s in 缩放名) _zoomBox.Items.Add(s);
            _zoomBox.SelectedIndex = 0;
            // Changing the zoom clears _lastZoom first, so a later resize does not mistake the old
            // value for the current one and skip a redraw.
            _zoomBox.SelectedIndexChanged += delegate { _lastZoom = -1; if (!_loading) RenderPreview(); };
            zoomBar.Controls.Add(_zoomBox);
            right.Controls.Add(foot);

            // 预览区大小一变，缩放跟着重算
            _previewHost.SizeChanged += delegate { 缩放跟着预览区走(); };

            _paper = new PictureBox();
            _paper.BackColor = Color.White;
            _paper.Left = 20; _paper.Top = 16;
            // With AutoSize the box follows the bitmap, although RenderPreview also sets Size
            // directly so 摆纸 can centre it right away.
            _paper.SizeMode = PictureBoxSizeMode.AutoSize;
            _previewHost.Controls.Add(_paper);

            // The Fill panel goes in first and the docked side and top panels after it, so the
            // left column and top bar keep their sizes and the preview fills the rest.
            Controls.Add(right);
            Controls.Add(left);
            Controls.Add(topBar);
        }

        /// <summary>
        /// Builds one toolbar cell holding a muted label and a spinner limited to min..max, and
        /// wires a change to push all layout editors into _doc and redraw, except while _loading.
        /// </summary>
        NumericUpDown Num(Control host, string label, int min, int max)
        {
            // 用两格的表放标题和数字，标题自己垂直居中，和数字高低对齐
            var cell = new TableLayoutPanel();
            cell.ColumnCount = 2;
            cell.RowCount = 1;
            cell.AutoSize = true;
            cell.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            cell.Margin = new Padding(0, 13, 12, 0);
            var l = Ui.Label(label);
            l.ForeColor = Ui.TextMuted;
            l.Anchor = AnchorStyles.Left;
            l.Margin = new Padding(0, 0, 5, 0);
            var n = new NumericUpDown();
            n.Width = 56; n.Minimum = min; n.Maximum = max;
            n.Font = Ui.FBody;
            n.Anchor = AnchorStyles.Left;
            n.Margin = new Padding(0);
            n.ValueChanged += delegate { if (_loading) return; ApplyLayoutEditors(); RenderPreview(); };
            cell.Controls.Add(l, 0, 0);
            cell.Controls.Add(n, 1, 0);
            host.Controls.Add(cell);
            return n;
        }

        // ============================================================
        //  读模板
        // ============================================================
        void LoadTemplate(string source, int personId)
        {
            // Reloads everything for a source and person. A blank source is sent as "blank", which
            // is also 来源值[0].
            Ui.Run(delegate
            {
                _raw = Api.I.TemplatePrintData(_tplId, source == "" ? "blank" : source, personId, null);
                _doc = Doc.From(_raw, null);
                // Marks the new Doc's layout as not yet mirrored into the spinners, so any
                // ApplyLayoutEditors before LoadLayoutEditors returns early instead of overwriting
                // the Doc with values from the previous template.
                _版式就绪 = false;

                _values.Clear();
                // Every value is stored as a string via Json.Str, and anything left from a
                // previous person or template was cleared just above.
                foreach (var kv in Json.Sub(_raw, "values")) _values[kv.Key] = Json.Str(kv.Value);
                // 记下服务端给的当天日期，模板不用当天日期时「日期」先留空
                _todayText = 取值("日期");
                // _todayText was taken first, so blanking 日期 here does not lose the server's date
                // when the template does want today's date.
                if (!HasDateToday()) _values["日期"] = "";

                Text = "套打 —— " + _doc.Name;
                // Order matters: fields are built from _values and _raw, the spinners from _doc,
                // the combo from _raw, and only then is the preview drawn from all of them.
                BuildFields();
                LoadLayoutEditors();
                SyncSource();
                RenderPreview();
            });
        }

        void SyncSource()
        {
            // Setting SelectedIndex here would otherwise fire SearchPeople. If the returned source
            // matches none of 来源值, the current selection is kept.
            _loading = true;
            string want = Json.Get(_raw, "source");
            for (int i = 0; i < 来源值.Length; i++) if (来源值[i] == want) _sourceBox.SelectedIndex = i;
            _loading = false;
        }

        void BuildFields()
        {
            // Layout is suspended while the rows are torn down and rebuilt; disposing a control
            // removes it from its parent, so the while loop empties the panel.
            _fieldPanel.SuspendLayout();
            while (_fieldPanel.Controls.Count > 0) _fieldPanel.Controls[0].Dispose();
            _inputs.Clear();

            // Keeps placeholder order and drops blanks and the system fields; a List with Contains
            // also stops the three fixed keys from appearing twice when the template already uses
            // them.
            var seen = new List<string>();
            foreach (var v in Json.SubArr(_raw, "placeholders"))
            {
                string k = Json.Str(v);
                if (k != "" && !IsSystemField(k)) seen.Add(k);
            }
            // 落款 / 日期 固定给出来，哪怕模板没写它也能手填
            foreach (var k in new[] { "落款", "落款补充", "日期" }) if (!seen.Contains(k)) seen.Add(k);

            // Each key gets a 58 px row with a small caption and an input box 4 px narrower than
            // the row.
            foreach (var key in seen)
            {
                var row = new Panel();
                row.Width = 左栏内容; row.Height = 58; row.Margin = new Padding(0, 0, 0, 6);

                var l = Ui.Label(KeyTitle(key));
                l.Left = 0; l.Top = 0; l.AutoSize = false; l.Height = 18; l.Width = row.Width;
                l.ForeColor = Ui.TextMuted; l.Font = Ui.FSmall;
                row.Controls.Add(l);

                var ti = Ui.Input(row.Width - 4);
                ti.Left = 0; ti.Top = 22;
                ti.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                string init;
                // The text is assigned before TextChanged is attached, so filling the boxes does
                // not fire FieldChanged during a load.
                if (_values.TryGetValue(key, out init)) ti.Text = init;
                ti.TextChanged += FieldChanged;
                // 日期类字段自带日历钮（和其他页面选日期同一套）
                if (是日期键(key))
                {
                    // A per-iteration copy of the key for the calendar-button handler to capture.
                    string 日期键 = key;
                    ti.日历钮 = true;
                    ti.日历钮点击 += delegate { 挑日期(日期键); };
                    ti.空提示 = key == "日期" ? "点日历选日期，留空则手写" : "点日历选日期";
                }
                row.Controls.Add(ti);

                // The dictionary is keyed by field name, so one input per key, matching the
                // de-duplicated list.
                _inputs[key] = ti;
                _fieldPanel.Controls.Add(row);
            }
            _fieldPanel.ResumeLayout();
            // Recomputes the sign line and gap from the Doc as loaded, before the spinners are
            // filled.
            重算派生版式();
        }

        // 这几个是系统自带的字段，不放进字段编辑区
        static bool IsSystemField(string k)
        {
            // These five names are left out of the field editor, so whatever the server put in
            // _values for them is used as received.
            return k == "省市区划" || k == "乡镇" || k == "村名" || k == "政府名称" || k == "党支部";
        }

        string KeyTitle(string key)
        {
            if (key == "落款") return "落款";
            if (key == "落款补充") return "落款补充（经办人等）";
            if (key == "日期") return "日期（留空则印「　年　月　日」）";
            return key;
        }

        /// <summary>
        /// Copies every input box back into _values, not only the sender, so one call keeps the
        /// whole dictionary in step; 挑日期 relies on this when it calls with a null sender.
        /// </summary>
        void FieldChanged(object sender, EventArgs e)
        {
            if (_loading) return;
            foreach (var kv in _inputs) _values[kv.Key] = kv.Value.Text;
            RenderPreview();
        }

        // ============================================================
        //  挑人
        // ============================================================
        static bool 是日期键(string k){ return k == "日期" || k == "开始日期" || k == "结束日期"; }

        // 弹出日历，选好填进这一项并带动预览
        void 挑日期(string key)
        {
            // The current text is parsed to seed the calendar; if it does not parse, null is
            // passed and the picker opens without a preset date.
            DateTime dt;
            DateTime? cur = 日期选择.解析(取值(key), out dt) ? (DateTime?)dt : null;
            日期选择结果 r = 日期选择.选取(this, cur, key);
            // Closing the picker without choosing or clearing leaves the field as it was.
            if (!r.选了 && !r.清了) return;
            string text = r.清了 ? "" : 日期选择.中文(r.日期);
            if (_inputs.ContainsKey(key)) _inputs[key].Text = text;
            // Picking the main 日期 also fills 大写日期 when the template has that field, and clearing
            // the date clears it too.
            if (key == "日期" && _inputs.ContainsKey("大写日期"))
                _inputs["大写日期"].Text = r.清了 ? "" : 日期选择.大写(r.日期);
            _values[key] = text;
            // Setting the box text already raised TextChanged, but this call makes sure _values
            // and the preview are updated even when there is no input box for the key.
            FieldChanged(null, EventArgs.Empty);
        }

        void SearchPeople()
        {
            // Index 0 is manual entry, so there is nothing to look up; the list is cleared either
            // way so no stale hits can be clicked.
            int si = _sourceBox.SelectedIndex;
            _hits.Items.Clear();
            if (si <= 0) return;                         // 手动填写
            string source = 来源值[si];
            Ui.Run(delegate
            {
                // At most 20 matches are requested; the trimmed search text may be empty.
                var r = Api.I.TemplatePeople(source, _search.Text.Trim(), 20);
                // The raw response is kept on the list box, so PickPerson can map a row index back
                // to its record and id.
                _hits.Tag = r;
                foreach (var row in Json.SubArr(r, "list"))
                {
                    var o = Json.Obj(row);
                    string name = Json.Get(o, "name");
                    string card = Json.Get(o, "id_card");
                    string vg = Json.Get(o, "village_group");
                    // Each row shows name, the masked ID number and village group, in the same
                    // order as the response list, so the row index equals the list index.
                    _hits.Items.Add(name + "    " + 尾号(card) + "    " + vg);
                }
                if (_hits.Items.Count > 0) _hits.SelectedIndex = 0;
            });
        }

        /// <summary>
        /// Keeps only the last six characters behind an ellipsis, e.g. "1234567890" → "…567890".
        /// Null gives "", and anything shorter than six characters is returned as it is.
        /// </summary>
        static string 尾号(string card)
        {
            if (card == null || card.Length < 6) return card ?? "";
            return "…" + card.Substring(card.Length - 6);
        }

        void PickPerson()
        {
            // Guards against no selection, no search yet, and the index running past the stored
            // list.
            if (_hits.SelectedIndex < 0 || _hits.Tag == null) return;
            var list = Json.SubArr(Json.Obj(_hits.Tag), "list");
            if (_hits.SelectedIndex >= list.Count) return;
            var o = Json.Obj(list[_hits.SelectedIndex]);
            // Reloads the template for the chosen person's id, or 0 when the record has none, from
            // the source currently selected.
            LoadTemplate(来源值[_sourceBox.SelectedIndex], Json.GetInt(o, "id", 0));
        }

        // ============================================================
        //  版式
        // ============================================================
        void LoadLayoutEditors()
        {
            // _loading stops each spinner's ValueChanged from calling ApplyLayoutEditors and
            // RenderPreview while the Doc's own values are being copied in.
            _loading = true;
            _bodySize.Value = Clamp(_doc.BodyFont, _bodySize);
            _lineHeight.Value = Clamp(_doc.LineHeight, _lineHeight);
            _titleSize.Value = Clamp(_doc.TitleFont, _titleSize);
            _signSize.Value = Clamp(_doc.SignFont, _signSize);
            _gapLines.Value = Clamp(_doc.SignGapLines, _gapLines);
            _underline.Checked = _doc.Underline;
            _loading = false;
            // Only now may ApplyLayoutEditors write the spinners back into _doc.
            _版式就绪 = true;
        }

        /// <summary>
        /// Pulls a stored value into the spinner's range, e.g. a body font of 5 with a minimum of 8
        /// shows as 8, because assigning an out-of-range Value to a NumericUpDown throws.
        /// </summary>
        static decimal Clamp(int v, NumericUpDown n) { return v < n.Minimum ? n.Minimum : v > n.Maximum ? n.Maximum : v; }

        // 落款间距、落款线，纯粹从字号和行高推出来。
        void 重算派生版式()
        {
            if (_doc == null) return;
            // Example: SignFont 14 gives a SignLine of 28; SignFont 9 gives 18, which is raised to
            // the floor of 20.
            _doc.SignLine = Math.Max(20, (int)Math.Round(_doc.SignFont * 2f));
            // The gap is counted in lines and converted with the line height, e.g. 3 lines × 28 =
            // 84.
            _doc.SignGapPx = _doc.SignGapLines * _doc.LineHeight;
        }

        void ApplyLayoutEditors()
        {
            // Does nothing before a Doc exists or while its layout has not yet been mirrored into
            // the spinners.
            if (_doc == null || !_版式就绪) return;
            _doc.BodyFont = (int)_bodySize.Value;
            _doc.LineHeight = (int)_lineHeight.Value;
            _doc.TitleFont = (int)_titleSize.Value;
            _doc.SignFont = (int)_signSize.Value;
            _doc.SignGapLines = (int)_gapLines.Value;
            // The note font follows the body font locally; SaveLayout does not send it, so the
            // stored note_font_size keeps whatever value the record already had.
            _doc.NoteFont = _doc.BodyFont;
            _doc.Underline = _underline.Checked;
            重算派生版式();
        }

        /// <summary>
        /// 把当前这组版式存成这个模板的默认值（和「打印模板」里改版式是同一个模板、同一张表）。
        /// 只改版式那几项，正文一个字不动。
        /// </summary>
        void SaveLayout()
        {
            // Saves only after the user agrees; the values sent are those already in _doc, which
            // RenderPreview and ApplyLayoutEditors keep in step with the spinners.
            if (!Ui.Confirm("把这个模板的版式（字号 / 行高 / 标题字号 / 落款字号 / 落款间距 / 下划线）保存为本模板的默认值吗？\r\n\r\n" +
                            "以后再打印这个模板都用这套版式；正文内容不受影响。"))
                return;
            Ui.Run(delegate
            {
                // 先读整条记录，再只替换版式项 —— 整条存回去，版式之外的正文一个字都不会丢
                var cur = Api.I.TemplateGet(_tplId);
                // The whole current record is turned into a save map and only the layout keys are
                // replaced, so fields outside the layout go back as they were read.
                var map = TemplatePayload.Build(cur);
                map["body_font_size"] = Api.S(_doc.BodyFont);
                map["body_line_height"] = Api.S(_doc.LineHeight);
                map["title_font_size"] = Api.S(_doc.TitleFont);
                map["sign_font_size"] = Api.S(_doc.SignFont);
                map["sign_gap_lines"] = Api.S(_doc.SignGapLines);
                map["show_underline"] = _doc.Underline ? "1" : "0";
                // Sent with the layout keys to the save call; its effect is defined by the
                // service.
                map["save_default"] = "1";
                Api.I.TemplateSave(map);
                Ui.Info("版式已保存。");
            });
        }

        // ============================================================
        //  渲染
        // ============================================================
        void RenderPreview()
        {
            // Nothing is drawn until LoadTemplate has built a Doc.
            if (_doc == null) return;
            ApplyLayoutEditors();

            // 字段编辑区里的东西 → 落款 / 正文各取所需
            _doc.Values.Clear();
            // _doc.Values is rebuilt from _values on every render, so a field deleted or blanked
            // in the editor never leaves an older value behind in the Doc.
            foreach (var kv in _values) _doc.Values[kv.Key] = kv.Value;
            // 日期留空时：模板用当天日期就印当天，否则印手写位
            string 预览日期 = 取值("日期");
            // A date made only of spaces, full-width spaces or no-break spaces counts as empty.
            // Today's text is used when date_mode is 1; otherwise full-width spaces leave room to
            // write the date by hand.
            if (净空(预览日期) == "")
                预览日期 = HasDateToday() ? _todayText
                    : "\u3000\u3000\u3000\u3000年\u3000\u3000月\u3000\u3000日";
            _doc.Values["日期"] = 预览日期;
            _doc.DateText = 预览日期;
            string sign = 取值("落款");
            // The sign mark comes from the template record, not from the editable fields, and is
            // normalised into full-width brackets before it is appended.
            string sm = Json.Get(Json.Sub(_raw, "template"), "sign_mark");
            if (sign != "")
            {
                // Example: a 落款 of X with a mark of (印) gives "X（印）"; an empty mark adds nothing.
                _doc.Sign1 = sign + NormalizeMark(sm);
            }
            else _doc.Sign1 = NormalizeMark(sm);        // 落款清空了：不留上回的，只剩标记（同模板没写落款）
            _doc.Sign1Extra = 取值("落款补充");

            // The zoom is read before rendering because the bitmap is drawn at that scale, not
            // scaled by the PictureBox.
            float zoom = 当前缩放();
            var lay = Paper.LayoutOf(_doc);
            var bmp = Paper.Render(_doc, lay, 1, zoom);
            // The old bitmap is disposed only after the new one is in place, so the PictureBox
            // never holds a disposed image.
            var old = _paper.Image;
            _paper.Image = bmp;
            _paper.Size = bmp.Size;     // Mono 的 AutoSize 要等下次布局才跟上新图，摆纸要用的是这张的大小
            _lastZoom = zoom;
            if (old != null) old.Dispose();
            // Repositions the paper using the size just set.
            摆纸();
            // Worked example of the zoom text: 1.25 shows as 125%, and "原大" is added only when the
            // zoom is within 0.005 of 1.
            _status.Text = "纸面 A4（210×297mm）· 正文 " + _doc.BodyFont + " 磅 · 行高 " + _doc.LineHeight +
                           " 磅 · 共 " + lay.Pages + " 页" +
                           " · 缩放 " + Math.Round(zoom * 100) + "%" +
                           (Math.Abs(zoom - 1f) < 0.005f ? "（原大）" : "") +
                           (lay.Pages > 1 ? "｜预览只显示第 1 页，打印会分页" : "");
        }

        float 当前缩放()
        {
            // Before BuildUi has created the combo, index 0 means fit width.
            int i = _zoomBox == null ? 0 : _zoomBox.SelectedIndex;
            int 滚动条 = SystemInformation.VerticalScrollBarWidth;
            // Index 0 falls through to fit width below; negative or out-of-range indices do too.
            if (i > 0 && i < 缩放值.Length)
            {
                float z = 缩放值[i];
                // Positive entries are fixed scales; the -1 entry goes on to fit the whole page.
                if (z > 0) return z;                     // 固定百分比
                // 适应整页：取宽、高两条里更紧的那条，整张纸压在预览区里
                float zw = Paper.Fit(_previewHost.ClientSize.Width - 滚动条,
                                     _previewHost.Padding.Horizontal + 4, 0.25f, 3f);
                float zh = Paper.Fit(_previewHost.ClientSize.Height,
                                     _previewHost.Padding.Vertical + 6, 0.25f, 3f);
                // Takes the smaller of the width-fit and height-fit results, each bounded to
                // 0.25..3, and rounds to two decimals.
                return (float)Math.Round(Math.Min(zw, zh), 2);
            }
            // Fit width leaves room for the vertical scrollbar and is bounded to 1..3, so it never
            // draws the paper below actual size.
            return Paper.Fit(_previewHost.ClientSize.Width - 滚动条,
                             _previewHost.Padding.Horizontal + 4, 1f, 3f);
        }

        // 预览区大小变了：缩放没变就只重摆纸，变了才重画
        void 缩放跟着预览区走()
        {
            if (_doc == null || _paper == null || _previewHost == null) return;
            // Size changes that move the zoom by less than 0.02 only reposition the paper, so
            // small resizes do not redraw the bitmap each time.
            if (Math.Abs(当前缩放() - _lastZoom) < 0.02f) { 摆纸(); return; }
            RenderPreview();       // 会重摆一次
        }

        // 纸比预览区窄时水平居中
        void 摆纸()
        {
            if (_paper == null || _previewHost == null) return;
            // Example: left padding 12, available width 800 and paper width 600 give Left = 12 +
            // (800 − 600) / 2 = 112; a paper wider than the space stays at the padding and
            // scrolls.
            int pad = _previewHost.Padding.Left;
            int avail = _previewHost.ClientSize.Width - _previewHost.Padding.Horizontal;
            int left = pad;
            if (avail > _paper.Width) left = pad + (avail - _paper.Width) / 2;
            _paper.Left = left;
            _paper.Top = _previewHost.Padding.Top;
        }

        // ============================================================
        //  小工具
        // ============================================================
        static string 净空(string s)
        {
            // Removes ASCII, full-width and no-break spaces and then trims, so a field filled only
            // with blanks compares equal to "".
            return (s ?? "").Replace(" ", "").Replace("\u3000", "").Replace("\u00A0", "").Trim();
        }

        bool HasDateToday()
        {
            // date_mode 1 in the template record means today's date; any other value, or a missing
            // one, counts as no.
            return Json.GetInt(Json.Sub(_raw, "template"), "date_mode", 0) == 1;
        }

        string 取值(string key)
        {
            string v;
            // A key that is not there reads as "", which the callers treat the same as an empty
            // field.
            return _values.TryGetValue(key, out v) ? v : "";
        }

        static string NormalizeMark(string mark)
        {
            // Null or blank gives "". Text already in ASCII or full-width brackets is re-wrapped
            // in full-width ones, e.g. "(印)" → "（印）", and a bare "()" with length 2 gives "".
            string m = (mark ?? "").Trim();
            if (m == "") return "";
            if (m.StartsWith("（") || m.StartsWith("("))
            {
                if (m.EndsWith("）") || m.EndsWith(")"))
                    return m.Length < 3 ? "" : "（" + m.Substring(1, m.Length - 2) + "）";
            }
            // A mark without brackets longer than 12 characters gives ""; one of 12 or fewer is
            // wrapped, e.g. "印" → "（印）".
            if (m.Length > 12) return "";                // 落款规则：12 字以内
            return "（" + m + "）";
        }

        void DoPrint()
        {
            if (_doc == null) return;
            // Renders first so the Doc handed to the preview dialog carries the latest field
            // values and layout.
            RenderPreview();
            // 先出打印预览逐页看，再点打印才真送出去，套错纸不至于直接报废
            using (var form = new PrintPreviewForm(_doc, "A4 · 版式与纸面一致，可直接打印"))
                form.ShowDialog(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Disposes the last preview bitmap; earlier ones were already disposed when
            // RenderPreview replaced them.
            if (_paper != null && _paper.Image != null) { _paper.Image.Dispose(); _paper.Image = null; }
        }

        /// <summary>
        /// 来源名 and 来源值 are parallel by index, and index 0 is manual entry, which SearchPeople skips
        /// and LoadTemplate treats as "blank".
        /// </summary>
        readonly static string[] 来源名 = { "手动填写", "按村民带出", "按党员带出", "按兜底保障对象带出", "按残疾人带出" };
        readonly static string[] 来源值 = { "blank", "villager", "party", "welfare", "disabled" };
    }

    /// <summary>
    /// 把模板记录整理成 template_save 收的那份参数。
    /// PrintForm 改版式时只替换版式几项再存回去。
    /// </summary>
    static class TemplatePayload
    {
        /// <summary>
        /// Turns a template record into string form-style parameters, one key per stored column, so
        /// a caller can change a few keys and save the whole record back.
        /// </summary>
        public static Dictionary<string, string> Build(Dictionary<string, object> t)
        {
            var m = new Dictionary<string, string>();
            m["id"] = Api.S(Json.GetInt(t, "id", 0));
            m["name"] = Json.Get(t, "name");
            m["category"] = Json.Get(t, "category");
            m["title"] = Json.Get(t, "title");
            m["content"] = Json.Get(t, "content");
            // Any content_format other than "html", including a missing one, is sent as "text".
            m["content_format"] = Json.Get(t, "content_format") == "html" ? "html" : "text";
            m["font_family"] = Json.Get(t, "font_family");
            m["sign_org"] = Json.Get(t, "sign_org");
            m["sign_extra"] = Json.Get(t, "sign_extra");
            // Yes/no flags are normalised to "1" or "0": anything other than 1 counts as 0, while
            // status defaults to 1 when the record lacks it.
            m["sign2_enabled"] = Json.GetInt(t, "sign2_enabled", 0) == 1 ? "1" : "0";
            m["sign2_org"] = Json.Get(t, "sign2_org");
            m["sign_note"] = Json.Get(t, "sign_note");
            m["sign_mark"] = Json.Get(t, "sign_mark");
            m["sign2_mark"] = Json.Get(t, "sign2_mark");
            m["date_mode"] = Json.GetInt(t, "date_mode", 0) == 1 ? "1" : "0";
            m["sort_order"] = Api.S(Json.GetInt(t, "sort_order", 0));
            m["status"] = Json.GetInt(t, "status", 1) == 1 ? "1" : "0";
            m["remark"] = Json.Get(t, "remark");
            m["body_font_size"] = Api.S(Json.GetInt(t, "body_font_size", 0));
            m["body_line_height"] = Api.S(Json.GetInt(t, "body_line_height", 0));
            m["sign_font_size"] = Api.S(Json.GetInt(t, "sign_font_size", 0));
            m["note_font_size"] = Api.S(Json.GetInt(t, "note_font_size", 0));
            // A missing sign_gap_lines is sent as -1 rather than 0, so it stays different from an
            // explicit gap of zero lines.
            m["sign_gap_lines"] = Api.S(Json.GetInt(t, "sign_gap_lines", -1));
            m["title_font_size"] = Api.S(Json.GetInt(t, "title_font_size", 0));
            int su = Json.GetInt(t, "show_underline", -1);
            // Three states are kept: a missing value is sent as "-1", 1 as "1", and any other
            // number as "0".
            m["show_underline"] = su < 0 ? "-1" : su == 1 ? "1" : "0";
            return m;
        }
    }
}
