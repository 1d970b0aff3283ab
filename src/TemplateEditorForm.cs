/*
 * Edits one print template, either new or existing. The constructor builds the layout, then
 * LoadData fetches the print settings (font list and village defaults), the placeholder field list
 * and, when the id is positive, the stored record, copying it into _tpl and into the controls.
 * Each edit to the body restarts a 160 ms timer, and its tick runs 刷新正文高亮. That method colors
 * every {{name}} according to whether the name is in _fieldKeys and rewrites the tip above the
 * body. Save overlays the edited values on the stored record and validates before calling
 * Api.I.TemplateSave. Preview builds a PrintEngine.Doc from the unsaved controls, replacing 0 and
 * -1 with the village defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 自定义打印模板的编辑器 —— 可以新增，也可以修改已有的模板。
    /// </summary>
    public sealed class TemplateEditorForm : Form
    {
        /// <summary>
        /// Any id of 0 or less counts as a new record: LoadData stops before TemplateGet, and Save
        /// sends the value as "id".
        /// </summary>
        private readonly int _id;                      // 0 = 新增
        /// <summary>
        /// The constructor turns a null list into an empty one, so BuildBasic can loop over it
        /// without a check.
        /// </summary>
        private readonly List<SelectOption> _cats;
        /// <summary>
        /// Filled once in LoadData from the placeholder fields. If it stays empty, the highlighter
        /// marks every placeholder in the body as unrecognized.
        /// </summary>
        private readonly HashSet<string> _fieldKeys = new HashSet<string>();

        private TextBox _name, _title, _signOrg, _signExtra, _remark, _signNote;
        private TileCombo _cat, _mark1, _mark2, _sign2Org, _status, _font, _underline;
        /// <summary>
        /// In the layout boxes, 0 (or -1 for _gapLines) means "use the village default". Preview
        /// swaps these sentinels for the 村默认 values.
        /// </summary>
        private NumericUpDown _sort, _bodySize, _lineHeight, _titleSize, _signSize, _noteSize, _gapLines;
        private CheckBox _dual, _dateToday, _saveDefault;
        private RichTextBox _content;
        private Label _contentTip;
        private ListBox _fieldList;
        /// <summary>
        /// Re-entrancy guard: a call to 刷新正文高亮 made while a refresh is still running returns at
        /// once instead of recoloring again.
        /// </summary>
        private bool _高亮中;
        /// <summary>
        /// Debounce timer. Each TextChanged stops and restarts it, so highlighting runs once, 160
        /// ms after the last edit, not on every keystroke.
        /// </summary>
        private readonly Timer _高亮延时 = new Timer();

        /// <summary>载入时取到的原记录。保存时先用它打底，再写入本窗编辑的各项。</summary>
        private readonly Dictionary<string, object> _tpl = new Dictionary<string, object>();
        /// <summary>
        /// These starting values stay in effect when the print settings lack a key or hold an
        /// out-of-range value, because 取默认 only overwrites on valid input.
        /// </summary>
        private int 村默认正文 = 20, 村默认行高 = 40, 村默认标题 = 35, 村默认间距 = 2;
        /// <summary>
        /// Zero here means "same size as the body text", in both 本村字号 and Preview.
        /// </summary>
        private int 村默认落款, 村默认附注;
        /// <summary>
        /// Filled in AddNum call order: body, line height, title, sign, note, gap. 刷新默认提示 writes
        /// its texts by that index.
        /// </summary>
        private readonly List<Label> _提示们 = new List<Label>();

        /// <summary>
        /// The controls must exist before the timer handler or LoadData touches them, so BuildUi
        /// runs first. LoadData also runs inside the constructor, so its API calls finish before
        /// the form is shown.
        /// </summary>
        public TemplateEditorForm(int id, List<SelectOption> cats)
        {
            _id = id;
            _cats = cats ?? new List<SelectOption>();
            Text = id > 0 ? "修改打印模板" : "新增打印模板";
            Font = Ui.FBody;
            BackColor = Ui.PageBg;
            // 模板是证明 / 合同 / 通知书等「长文本」—— 所以纸面给大，操作区给窄
            ClientSize = new Size(1120, 780);
            MinimumSize = new Size(980, 680);
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false; Icon = null;
            BuildUi();
            _高亮延时.Interval = 160;
            _高亮延时.Tick += (_, __) => { _高亮延时.Stop(); 刷新正文高亮(); };
            LoadData();
        }

        /// <summary>
        /// WinForms docks the last-added control first. Because foot and top are added after body,
        /// they take the bottom and top edges and the Fill panel gets what is left. The same rule
        /// lets _content fill the space between its tip and the field panel.
        /// </summary>
        private void BuildUi()
        {
            var body = new Panel { Dock = DockStyle.Fill, BackColor = Ui.PageBg, Padding = new Padding(14, 8, 14, 8) };
            var foot = BuildFoot();
            var top = BuildBasic();
            Controls.Add(body);
            Controls.Add(top);
            Controls.Add(foot);

            var paper = new Panel { Dock = DockStyle.Fill, BackColor = Ui.CardBg, Padding = new Padding(12) };
            _content = new RichTextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ScrollBars = RichTextBoxScrollBars.Both,
                WordWrap = true, AcceptsTab = true,
                Font = new Font("宋体", 11f), BorderStyle = BorderStyle.FixedSingle,
                BackColor = Ui.CardBg, ForeColor = Ui.TextMain,
                DetectUrls = false,
                // 焦点挪去右栏别的控件时，高亮留在正文里 —— 这样改「落款」也看得见
                // 模板到底有没有那个占位字段（证明 / 通知书里放 {{落款}} 是常有的事）
                HideSelection = false,
            };
            // Only restarts the debounce timer; the actual coloring happens on its tick.
            _content.TextChanged += (_, __) => { _高亮延时.Stop(); _高亮延时.Start(); };
            paper.Controls.Add(_content);

            // 字段清单
            var fieldPanel = new Panel { Dock = DockStyle.Bottom, Height = 158, BackColor = Ui.CardBg };
            paper.Controls.Add(fieldPanel);
            _fieldList = new ListBox { Dock = DockStyle.Fill, Font = Ui.FBody, IntegralHeight = false };
            // Double-clicking inserts the selected key at the caret through InsertField.
            _fieldList.DoubleClick += (_, __) => InsertField();
            fieldPanel.Controls.Add(_fieldList);
            var tip = Ui.Muted("可用的占位字段（双击插到光标处；也可以自己敲 {{字段名}}）");
            tip.Dock = DockStyle.Top; tip.Height = 22;
            tip.Padding = new Padding(0, 4, 0, 0);
            fieldPanel.Controls.Add(tip);

            // 写正文提示 restores this exact text when the body has no placeholders, so the two strings
            // must stay identical.
            _contentTip = Ui.Section("模板正文 —— 段落缩进请自己在行首敲两个全角空格；{{字段名}} 会标黄");
            _contentTip.Dock = DockStyle.Top; _contentTip.Height = 26;
            _contentTip.Padding = new Padding(0, 4, 0, 0);
            paper.Controls.Add(_contentTip);

            // 右侧操作区
            var fields = new Panel { Dock = DockStyle.Right, Width = 424, BackColor = Ui.CardBg, Padding = new Padding(12) };
            // paper (Fill) is added before fields (Right), so the right panel is docked first and
            // the paper takes the remaining width.
            body.Controls.Add(paper);
            body.Controls.Add(fields);

            var fp = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true,
                Padding = new Padding(0),
            };
            fields.Controls.Add(fp);

            BuildRight(fp);
        }

        // ---------- 关键信息条（类别 / 名称 等） ----------

        private Panel BuildBasic()
        {
            var bar = Ui.Bar(94); bar.Dock = DockStyle.Top; bar.Padding = new Padding(14, 8, 14, 0);
            var wrap = Ui.FilterBar(); wrap.Dock = DockStyle.Fill;
            wrap.Padding = new Padding(0, 4, 0, 0);
            bar.Controls.Add(wrap);

            wrap.Controls.Add(Ui.Filter("模板名称", _name = Ui.TextBox(196)));
            wrap.Controls.Add(Ui.Filter("模板分类", _cat = Ui.Combo(136)));
            // This first item has Value "". 取分类值 treats it as "nothing chosen" and falls back to
            // the stored category.
            _cat.Items.Add(new SelectOption { Value = "", Text = "请选择分类" }); _cat.SelectedIndex = 0;
            foreach (var c in _cats) _cat.Items.Add(c);
            wrap.Controls.Add(Ui.Filter("纸面标题", _title = Ui.TextBox(150)));
            wrap.Controls.Add(Ui.Filter("状态", _status = Ui.Combo(92)));
            _status.Items.Add(new SelectOption { Value = "1", Text = "启用" });
            _status.Items.Add(new SelectOption { Value = "0", Text = "停用" });
            // Save maps SelectedIndex 0 to "1" without reading Value, so the order 启用 then 停用 must
            // stay.
            _status.SelectedIndex = 0;
            _sort = Num(0, 9999, 0); _sort.Width = 60;
            wrap.Controls.Add(Ui.Filter("排序号", _sort));
            wrap.Controls.Add(Ui.Filter("说明", _remark = Ui.TextBox(230)));
            return bar;
        }

        // ---------- 右侧：版式 / 落款 / 保存选项 ----------

        private void BuildRight(Control host)
        {
            host.Controls.Add(Ui.Section("纸面版式（留「沿用默认」= 用村委会的统一设置）"));
            host.Controls.Add(Ui.Filter("正文字体", _font = Ui.Combo(160)));
            // Only the default entry exists at this point. LoadData appends the font options from
            // the print settings, and only after that does Select(_font, ...) run.
            _font.Items.Add(new SelectOption { Value = "", Text = "沿用默认（仿宋）" });
            // The order of these AddNum calls fixes the order of _提示们, which 刷新默认提示 relies on.
            _bodySize = AddNum(host, "正文字号（磅）", 0, 72, 0, "填 0 = 沿用默认");
            _lineHeight = AddNum(host, "正文行高（磅）", 0, 120, 0, "填 0 = 沿用默认");
            _titleSize = AddNum(host, "标题字号（磅）", 0, 100, 0, "填 0 = 沿用默认");
            _signSize = AddNum(host, "落款字号（磅）", 0, 72, 0, "填 0 = 沿用默认");
            _noteSize = AddNum(host, "附注字号（磅）", 0, 72, 0, "填 0 = 沿用默认");
            // The gap uses -1 as its sentinel because 0 lines is a real gap value.
            _gapLines = AddNum(host, "落款间距（行）", -1, 40, -1, "填 -1 = 沿用默认");
            host.Controls.Add(Ui.Filter("变量下划线", _underline = Ui.Combo(240)));
            // Preview checks SelectedIndex != 2 (the "0" item), so index 0 (default) and index 1
            // both mean underline in the preview.
            _underline.Items.Add(new SelectOption { Value = "-1", Text = "沿用默认" });
            _underline.Items.Add(new SelectOption { Value = "1", Text = "显示（填入的变量带下划线）" });
            _underline.Items.Add(new SelectOption { Value = "0", Text = "不显示（与正文一样是普通文字）" });
            _underline.SelectedIndex = 0;

            host.Controls.Add(Ui.Section("落款"));
            host.Controls.Add(Ui.Filter("第一落款单位", _signOrg = Ui.TextBox(210)));
            host.Controls.Add(Ui.Filter("第一落款标记", _mark1 = 标记框()));
            host.Controls.Add(Ui.Filter("落款补充", _signExtra = Ui.TextBox(210)));
            host.Controls.Add((_dual = new CheckBox { Text = "启用双落款（村委会 + 上级政府左右并排）", AutoSize = true,
                Margin = new Padding(0, 8, 0, 4) }));
            host.Controls.Add(Ui.Filter("第二落款单位", _sign2Org = Ui.Combo(210)));
            // Editable, so any unit name can be typed. LoadData fills in the placeholder value
            // 政府名称 only while the text is empty.
            _sign2Org.DropDownStyle = ComboBoxStyle.DropDown;
            host.Controls.Add(Ui.Filter("第二落款标记", _mark2 = 标记框()));
            host.Controls.Add((_dateToday = new CheckBox
            {
                Text = "落款处打印当天日期（不勾 = 只印「　年　月　日」供手写）", AutoSize = true,
                MaximumSize = new Size(380, 0), Margin = new Padding(0, 8, 0, 4),
            }));
            host.Controls.Add(Ui.Filter("落款后附注", _signNote = Ui.TextBox(240)));
            _signNote.Multiline = true; _signNote.Height = 64;

            host.Controls.Add(Ui.Section("保存选项"));
            host.Controls.Add((_saveDefault = new CheckBox
            {
                Text = "同时备份为「我的备份版本」（以后可以一键恢复）", AutoSize = true, Checked = true,
                MaximumSize = new Size(380, 0), Margin = new Padding(0, 6, 0, 10),
            }));
        }

        /// <summary>
        /// With RightToLeft flow, the first button added (save) sits at the far right. AcceptButton
        /// is null, so Enter does not trigger Save; CancelButton lets Esc close the form with
        /// DialogResult.Cancel.
        /// </summary>
        private Panel BuildFoot()
        {
            var bar = Ui.Bar(58); bar.Dock = DockStyle.Bottom;
            var row = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 13, 14, 0), BackColor = Ui.CardBg,
            };
            bar.Controls.Add(row);
            var saveBtn = Ui.Small("保存模板", true); saveBtn.Anchor = AnchorStyles.Left;
            saveBtn.Click += (_, __) => Save(); row.Controls.Add(saveBtn);
            var prevBtn = Ui.Small("预览纸面", false); prevBtn.Anchor = AnchorStyles.Left;
            prevBtn.Click += (_, __) => Preview(); row.Controls.Add(prevBtn);
            var cancelBtn = Ui.Small("关闭", false); cancelBtn.Anchor = AnchorStyles.Left;
            cancelBtn.Margin = new Padding(0);
            cancelBtn.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); }; row.Controls.Add(cancelBtn);
            AcceptButton = null; CancelButton = cancelBtn;
            return bar;
        }

        /// <summary>
        /// Editable combo with a blank first item and preset marks. The typed or chosen text is
        /// read through Text; Preview passes it through 归一 and Save stores it trimmed.
        /// </summary>
        private TileCombo 标记框()
        {
            var c = Ui.Combo(160);
            c.DropDownStyle = ComboBoxStyle.DropDown;
            c.Items.Add("");
            c.Items.Add("（公章）"); c.Items.Add("（盖章）");
            c.Items.Add("（签字）"); c.Items.Add("（签字按手印）");
            c.SelectedIndex = 0;
            return c;
        }

        /// <summary>
        /// Adds the box row and a hint label under it, and records the label so 刷新默认提示 can later
        /// add the village value to it.
        /// </summary>
        private NumericUpDown AddNum(Control host, string label, int min, int max, int 默认, string 提示)
        {
            var n = Num(min, max, 默认);
            n.Width = 68;
            var row = Ui.Filter(label, n);   // 数值 + 标签同一行：参数面板更紧凑
            row.Margin = new Padding(0, 0, 0, 0);
            host.Controls.Add(row);
            var tip = Ui.Muted(提示);
            tip.Margin = new Padding(0, 0, 0, 6);
            host.Controls.Add(tip);
            _提示们.Add(tip);
            return n;
        }

        /// <summary>把提示里的「沿用默认」补上本村实际的默认值。</summary>
        private void 刷新默认提示()
        {
            // Example: 村默认正文 20 gives "填 0 = 沿用默认（本村 20 磅）", and 村默认落款 0 gives "…（本村默认与正文同号）". The
            // loop stops at the shorter of the two lists.
            var 词 = new[] { "填 0 = 沿用默认（" + 本村字号(村默认正文) + "）",
                "填 0 = 沿用默认（" + 本村字号(村默认行高) + "）",
                "填 0 = 沿用默认（" + 本村字号(村默认标题) + "）",
                "填 0 = 沿用默认（" + 本村字号(村默认落款) + "）",
                "填 0 = 沿用默认（" + 本村字号(村默认附注) + "）",
                "填 -1 = 沿用默认（本村 " + 村默认间距 + " 行）" };
            for (int i = 0; i < _提示们.Count && i < 词.Length; i++) _提示们[i].Text = 词[i];
        }

        private static string 本村字号(int 号)
        {
            return 号 <= 0 ? "本村默认与正文同号" : ("本村 " + 号 + " 磅");
        }

        private NumericUpDown Num(int min, int max, int 默认)
        {
            // Setting Minimum and Maximum before Value keeps the -1 default valid for the gap box,
            // which has Minimum -1.
            return new NumericUpDown { Font = Ui.FBody, Minimum = min, Maximum = max, Value = 默认 };
        }

        private void 取默认(string 键, string 值)
        {
            int v;
            // Values that are not integers are ignored, and so is any value outside its key's
            // range. Example: print_font_size "8" fails 10..40, so 村默认正文 stays 20. Sign and note
            // sizes accept 0.
            if (!int.TryParse(值, out v)) return;
            if (键 == "print_font_size" && v >= 10 && v <= 40) 村默认正文 = v;
            else if (键 == "print_line_height" && v >= 16 && v <= 80) 村默认行高 = v;
            else if (键 == "print_title_font_size" && v >= 10 && v <= 72) 村默认标题 = v;
            else if (键 == "print_sign_font_size" && v >= 0 && v <= 40) 村默认落款 = v;
            else if (键 == "print_note_font_size" && v >= 0 && v <= 40) 村默认附注 = v;
            else if (键 == "print_sign_gap_lines" && v >= 0 && v <= 30) 村默认间距 = v;
        }

        // ---------- 载入 / 保存 ----------

        private void LoadData()
        {
            // Settings come first so the font items exist before Select(_font). Placeholders come
            // before the record, so the record's sign_org replaces the placeholder 落款 value even
            // when it is empty, while sign2_org replaces the default only when it is non-empty.
            Ui.Run(() =>
            {
                // 先取打印设置（字体清单 + 村默认项）和占位字段，最后才拉这条记录
                var s = Api.I.SettingsGet("print");
                foreach (var g in Json.SubArr(s, "groups"))
                    foreach (var it in Json.SubArr(Json.Obj(g), "items"))
                    {
                        var j = Json.Obj(it);
                        string 键 = Json.Get(j, "key");
                        if (键 == "print_font_family")
                            foreach (var o in Json.SubArr(j, "options"))
                            {
                                var oo = Json.Obj(o);
                                _font.Items.Add(new SelectOption { Value = Json.Get(oo, "value"), Text = Json.Get(oo, "label") });
                            }
                        // Every setting item passes through 取默认, which ignores keys it does not
                        // handle.
                        取默认(键, Json.Get(j, "value"));
                    }
                刷新默认提示();
                var ph = Api.I.TemplatePlaceholders();
                var vals = Json.Sub(ph, "values");
                if (_sign2Org.Text == "") _sign2Org.Text = Json.Get(vals, "政府名称");
                if (_signOrg.Text == "") _signOrg.Text = Json.Get(vals, "落款");
                foreach (var o in Json.SubArr(ph, "fields"))
                {
                    var j = Json.Obj(o);
                    string k = Json.Get(j, "key"), note = Json.Get(j, "desc");
                    // Skips fields with no key, so neither the field set nor the list gets an
                    // empty name.
                    if (k == "") continue;
                    _fieldKeys.Add(k);
                    _fieldList.Items.Add(note == "" ? k : k + "　—　" + note);
                }
                if (_id <= 0) { Text = "新增打印模板"; return; }

                var r = Api.I.TemplateGet(_id);
                foreach (var kv in r) _tpl[kv.Key] = kv.Value;      // 保存时由 TemplatePayload.Build 原样带回
                _name.Text = Json.Get(r, "name");
                _content.Text = Json.Get(r, "content");
                _remark.Text = Json.Get(r, "remark");
                _signOrg.Text = Json.Get(r, "sign_org");
                _signExtra.Text = Json.Get(r, "sign_extra");
                _signNote.Text = Json.Get(r, "sign_note");
                _title.Text = Json.Get(r, "title");
                _mark1.Text = Json.Get(r, "sign_mark");
                _mark2.Text = Json.Get(r, "sign2_mark");
                string sn = Json.Get(r, "sign2_org"); if (sn != "") _sign2Org.Text = sn;
                _dual.Checked = Json.GetInt(r, "sign2_enabled", 0) == 1;
                _dateToday.Checked = Json.GetInt(r, "date_mode", 0) == 1;
                // Stored sizes are clamped to each box's range before assignment. Example:
                // body_font_size 90 with Maximum 72 becomes 72.
                _bodySize.Value = 夹(Json.GetInt(r, "body_font_size", 0), _bodySize);
                _lineHeight.Value = 夹(Json.GetInt(r, "body_line_height", 0), _lineHeight);
                _titleSize.Value = 夹(Json.GetInt(r, "title_font_size", 0), _titleSize);
                _signSize.Value = 夹(Json.GetInt(r, "sign_font_size", 0), _signSize);
                _noteSize.Value = 夹(Json.GetInt(r, "note_font_size", 0), _noteSize);
                // A record without sign_gap_lines falls back to -1, the default sentinel.
                _gapLines.Value = 夹(Json.GetInt(r, "sign_gap_lines", -1), _gapLines);
                _sort.Value = 夹(Json.GetInt(r, "sort_order", 0), _sort);
                // A category missing from the list (for example a disabled one) leaves "请选择分类"
                // selected. 取分类值 then saves the stored value instead.
                Select(_cat, Json.Get(r, "category"));
                Select(_status, Json.GetInt(r, "status", 1) == 1 ? "1" : "0");
                Select(_font, Json.Get(r, "font_family"));
                // The stored integer is turned into a string to match the item values "-1", "1"
                // and "0".
                Select(_underline, Json.GetInt(r, "show_underline", -1).ToString());
                Text = "修改打印模板 —— " + Json.Get(r, "name");
            });
        }

        /// <summary>数值框的 Minimum / Maximum 和接口的取值范围要对上 ——
        /// 存的值超出范围时直接赋会抛异常。</summary>
        private static decimal 夹(int v, NumericUpDown n)
        {
            // Example: v = -5 for the gap box (Minimum -1) returns -1; a value inside the range
            // comes back unchanged.
            if (v < n.Minimum) return n.Minimum;
            if (v > n.Maximum) return n.Maximum;
            return v;
        }

        private static void Select(TileCombo c, string value)
        {
            // Walks the items and selects the first SelectOption whose Value equals value.
            if (c == null) return;
            for (int i = 0; i < c.Items.Count; i++)
            {
                var o = c.Items[i] as SelectOption;
                if (o != null && o.Value == value) { c.SelectedIndex = i; return; }
            }
            // 没对上 —— 可编辑的下拉把存的值原样填进去
            if (c.DropDownStyle == ComboBoxStyle.DropDown) c.Text = value;
        }

        private void InsertField()
        {
            // Replaces the current body selection with {{key}} and puts the caret right after it.
            // Example: text "ab", caret at 1, key 姓名 gives "a{{姓名}}b" with the caret at 7.
            // Assigning Text raises TextChanged, which re-triggers highlighting.
            if (_fieldList.SelectedIndex < 0) return;
            string text = Convert.ToString(_fieldList.Items[_fieldList.SelectedIndex]);
            string key = text.Split('　')[0].Trim();
            if (key == "") return;
            string cur = _content.Text;
            int sel = _content.SelectionStart, len = _content.SelectionLength;
            string ins = "{{" + key + "}}";
            _content.Text = cur.Substring(0, sel) + ins + cur.Substring(sel + len);
            _content.SelectionStart = sel + ins.Length; _content.SelectionLength = 0;
            _content.Focus(); _content.ScrollToCaret();
        }

        /// <summary>
        /// Highlights once when the form appears, without waiting for the debounce timer. Closing
        /// stops the timer so a pending tick does not run.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); 刷新正文高亮(); }
        protected override void OnFormClosed(FormClosedEventArgs e) { _高亮延时.Stop(); base.OnFormClosed(e); }

        /// <summary>把正文里的 {{字段}} 标出来，并在提示行里列出用到的 / 对不上的字段。</summary>
        private void 刷新正文高亮()
        {
            if (_高亮中) return;
            _高亮中 = true;
            // The caret and selection are saved here because the coloring loop moves the
            // selection; they are restored after the colors are applied.
            int 位置 = _content.SelectionStart, 选长 = _content.SelectionLength;
            try
            {
                // Resets the whole body to the plain colors first, so text that is no longer a
                // placeholder loses its old coloring.
                _content.SelectAll();
                _content.SelectionBackColor = _content.BackColor;
                _content.SelectionColor = _content.ForeColor;
                var 用得上 = new List<string>();
                var 对不上 = new List<string>();
                // The pattern allows whitespace inside the braces but not inside the name: "{{ 姓名
                // }}" yields 姓名, while "{{a b}}" does not match and stays uncolored.
                foreach (Match m in 占位式.Matches(_content.Text))
                {
                    string 名 = m.Groups[1].Value;
                    bool 认得 = _fieldKeys.Contains(名);
                    _content.Select(m.Index, m.Length);
                    _content.SelectionBackColor = 认得 ? 占位底色 : 错名底色;
                    _content.SelectionColor = 认得 ? 占位字色 : 错名字色;
                    // Each name is listed once, in the order it first appears.
                    if (认得) { if (!用得上.Contains(名)) 用得上.Add(名); }
                    else if (!对不上.Contains(名)) 对不上.Add(名);
                }
                // Mono 改色后只从那一行往下重新折行，前面已折开的行并不回去：关开一次自动换行，整篇重排
                _content.WordWrap = false; _content.WordWrap = true;
                _content.Select(位置, 选长);
                _content.ScrollToCaret();
                写正文提示(用得上, 对不上);
            }
            finally { _高亮中 = false; }
        }

        /// <summary>
        /// Unrecognized names take priority and switch the tip to the error color. Otherwise the
        /// tip counts the recognized names, or shows the default text when there are none.
        /// </summary>
        private void 写正文提示(List<string> 用得上, List<string> 对不上)
        {
            if (_contentTip == null) return;
            if (对不上.Count > 0)
            {
                _contentTip.ForeColor = 错名字色;
                _contentTip.Text = "模板正文 —— 下列字段名对不上（正文里已标红）："
                    + 列举(对不上, 4) + "。请在右侧清单里双击对应字段插入";
            }
            else
            {
                _contentTip.ForeColor = Ui.TextMain;
                _contentTip.Text = 用得上.Count == 0
                    ? "模板正文 —— 段落缩进请自己在行首敲两个全角空格；{{字段名}} 会标黄"
                    : "模板正文 —— 共使用 " + 用得上.Count + " 个占位字段：" + 列举(用得上, 6);
            }
        }

        private static string 列举(List<string> 项, int 最多)
        {
            // Example: 8 items with 最多 6 give the first six joined by "、" plus " 等 8 个".
            return 项.Count <= 最多 ? string.Join("、", 项.ToArray())
                : string.Join("、", 项.GetRange(0, 最多).ToArray()) + " 等 " + 项.Count + " 个";
        }

        private string 取分类值()
        {
            var o = _cat.SelectedItem as SelectOption;
            // A selection with an empty Value counts as no selection.
            if (o != null && o.Value != "") return o.Value;
            return Json.Get(_tpl, "category");   // 没在清单里（停用的分类）就沿用原值
        }

        private string 正文文本()
        {
            // 换行统一规范为 CRLF
            return _content.Text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
        }

        private void Save()
        {
            // Every key of the stored record is kept unless overwritten below. Each value is a
            // string, which is why the checks further down compare against "".
            var v = TemplatePayload.Build(_tpl);   // 以原记录打底，再写入本窗编辑的各项
            v["id"] = Api.S(_id);
            v["name"] = _name.Text.Trim();
            v["category"] = 取分类值();
            v["title"] = _title.Text.Trim();
            v["content"] = 正文文本(); v["remark"] = _remark.Text.Trim();
            v["sign_org"] = _signOrg.Text.Trim();
            v["sign_extra"] = _signExtra.Text.Trim();
            // Unlike the other text fields, the note is not trimmed, so its line breaks and
            // spacing are kept.
            v["sign_note"] = _signNote.Text;
            v["sign_mark"] = _mark1.Text.Trim();
            v["sign2_mark"] = _mark2.Text.Trim();
            v["sign2_org"] = _sign2Org.Text.Trim();
            v["sign2_enabled"] = _dual.Checked ? "1" : "0";
            v["date_mode"] = _dateToday.Checked ? "1" : "0";
            v["status"] = _status.SelectedIndex == 0 ? "1" : "0";
            v["sort_order"] = Api.S((int)_sort.Value);
            v["save_default"] = _saveDefault.Checked ? "1" : "0";
            // Always "0" from this form; only save_default follows a checkbox.
            v["save_factory"] = "0";
            var font = _font.SelectedItem as SelectOption;
            v["font_family"] = font == null ? "" : font.Value;
            v["body_font_size"] = Api.S((int)_bodySize.Value);
            v["body_line_height"] = Api.S((int)_lineHeight.Value);
            v["title_font_size"] = Api.S((int)_titleSize.Value);
            v["sign_font_size"] = Api.S((int)_signSize.Value);
            v["note_font_size"] = Api.S((int)_noteSize.Value);
            v["sign_gap_lines"] = Api.S((int)_gapLines.Value);
            var underline = _underline.SelectedItem as SelectOption;
            v["show_underline"] = underline == null ? "-1" : underline.Value;

            // Validation runs after the payload is built. Nothing is sent until the name, category
            // and non-blank content checks all pass.
            if (v["name"] == "") { Ui.Warn("请填写模板名称。"); return; }
            if (v["category"] == "") { Ui.Warn("请选择模板分类。"); return; }
            if (v["content"].Trim() == "") { Ui.Warn("模板正文不能为空。"); return; }

            // The form closes with OK only when Ui.Run returns true; otherwise it stays open with
            // the edits intact.
            bool ok = Ui.Run(() => { Api.I.TemplateSave(v); });
            if (ok) { DialogResult = DialogResult.OK; Close(); }
        }

        /// <summary>
        /// Worked example: body 0, line height 0, gap -1 and sign 0, with defaults 20/40/2 and
        /// 村默认落款 0, give BodyFont 20, LineHeight 40, SignFont 20, SignGapLines 2, SignGapPx 80 and
        /// SignLine 40.
        /// </summary>
        private void Preview()
        {
            var d = new PrintEngine.Doc();
            d.Name = _name.Text.Trim();
            d.Content = 正文文本();
            d.Title = _title.Text.Trim();
            var font = _font.SelectedItem as SelectOption;
            d.FontFamily = font == null ? "" : font.Value;
            d.BodyFont = (int)_bodySize.Value; d.LineHeight = (int)_lineHeight.Value;
            d.TitleFont = (int)_titleSize.Value;
            d.SignFont = (int)_signSize.Value; d.NoteFont = (int)_noteSize.Value;
            if (d.BodyFont <= 0) d.BodyFont = 村默认正文;
            if (d.LineHeight <= 0) d.LineHeight = 村默认行高;
            if (d.TitleFont <= 0) d.TitleFont = 村默认标题;
            // 落款和附注留 0 时：本村有默认就用本村的，否则跟正文同号
            if (d.SignFont <= 0) d.SignFont = 村默认落款 > 0 ? 村默认落款 : d.BodyFont;
            if (d.NoteFont <= 0) d.NoteFont = 村默认附注 > 0 ? 村默认附注 : d.BodyFont;
            d.SignGapLines = (int)_gapLines.Value < 0 ? 村默认间距 : (int)_gapLines.Value;
            // The gap in pixels is the line count times the line height, so the same gap in lines
            // grows with a larger line height.
            d.SignGapPx = d.SignGapLines * d.LineHeight;
            // The sign line is at least 20 and otherwise twice the sign font: SignFont 8 gives 20,
            // and 14 gives 28.
            d.SignLine = Math.Max(20, d.SignFont * 2);
            d.Dual = _dual.Checked;
            d.Underline = _underline.SelectedIndex != 2;    // 2 = 不显示
            d.Sign1 = _signOrg.Text.Trim() + 归一(_mark1.Text);
            d.Sign1Extra = _signExtra.Text.Trim();
            // An empty second unit shows "上级政府" in the preview; Save stores the empty text as-is.
            d.Sign2 = (_sign2Org.Text.Trim() == "" ? "上级政府" : _sign2Org.Text.Trim()) + 归一(_mark2.Text);
            d.SignNote = _signNote.Text;
            d.DateText = _dateToday.Checked ? DateTime.Now.ToString("yyyy年M月d日")
                : "　　　　年　　月　　日";
            // The placeholder values are fetched again for each preview. Listed fields without a
            // value get "", so every known {{key}} has an entry. The preview opens whatever Ui.Run
            // returns.
            Ui.Run(() =>
            {
                var ph = Api.I.TemplatePlaceholders();
                var vals = Json.Sub(ph, "values");
                foreach (var kv in vals) d.Values[kv.Key] = Json.Str(kv.Value);
                // 清单里有但没取到值的字段 → 也提供空值
                foreach (var o in Json.SubArr(ph, "fields"))
                {
                    var j = Json.Obj(o);
                    string k = Json.Get(j, "key");
                    if (k != "" && !d.Values.ContainsKey(k)) d.Values[k] = "";
                }
            });
            // 纸面标题没填就拿分类 / 名称撑
            if (d.Title == "")
            {
                // Falls back to the selected category's display text, or to the template name when
                // no real category is chosen.
                var c = _cat.SelectedItem as SelectOption;
                d.Title = (c == null || c.Value == "") ? d.Name : c.Text;
            }
            // The using block disposes the preview window once the modal dialog returns.
            using (var win = new PrintPreviewForm(d, "纸面预览：正式套打时，{{字段}} 会按记录自动填入并带下划线"))
                win.ShowDialog(this);
        }

        private static string 归一(string mark)
        {
            // Examples: "公章" becomes "（公章）", "(盖章)" is returned as-is, and blank input gives "".
            // Only the opening bracket is checked.
            string m = (mark ?? "").Trim();
            if (m == "") return ""; // 留空 = 不盖那一处的章，不替用户硬加装饰
            // 已带括号的原样返回，避免把全角 / 半角括号叠在一起
            if (m.StartsWith("（") || m.StartsWith("(")) return m;
            return "（" + m + "）";
        }

        // ---------- 正文高亮 ----------

        private static readonly Regex 占位式 = new Regex(@"\{\{\s*([^}\s]+)\s*\}\}", RegexOptions.Compiled);
        /// <summary>
        /// The first pair colors recognized placeholders and the second unrecognized ones. 错名字色
        /// also colors the tip line when names do not match.
        /// </summary>
        private static readonly Color 占位底色 = Color.FromArgb(255, 241, 168);
        private static readonly Color 占位字色 = Color.FromArgb(120, 72, 0);
        private static readonly Color 错名底色 = Color.FromArgb(253, 238, 240);
        private static readonly Color 错名字色 = Color.FromArgb(200, 35, 44);
    }
}
