/*
 * A modal dialog that creates or edits one record of a module, building a label-and-input row for
 * each field in ModuleInfo. Open constructs it, copies in caller-supplied extra values and reports
 * whether the user saved. On load, an edit (id above 0) first fetches the record through the
 * script's "get" call. Inputs are then built and kept in _inputs by field name. Save checks
 * required fields, merges the extra values, the id, the loaded record and the inputs into one
 * payload, and sends it through the script's "save" call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Talvira
{
    // 新增 / 修改一条记录的表单。
    // 依据模块定义自动生成输入框。
    public sealed class RecordForm : Form
    {
        private readonly ModuleInfo _info;
        private readonly string _script;
        private readonly int _id;              // 0 = 新增

        private Panel _body;
        private TableLayoutPanel _tlp;
        private Button _btnSave, _btnCancel;
        private bool _loaded;
        private bool _failed;

        /// <summary>
        /// _extra holds caller values sent with both the get and save calls. _record keeps every
        /// loaded column, so columns that have no input still go back on save.
        /// </summary>
        private readonly Dictionary<string, string> _extra = new Dictionary<string, string>();
        private readonly Dictionary<string, object> _record = new Dictionary<string, object>();
        private readonly Dictionary<string, Control> _inputs = new Dictionary<string, Control>();
        private readonly List<FieldDef> _fields = new List<FieldDef>();

        private RecordForm(ModuleInfo info, string script, int id)
        {
            _info = info;
            _script = script;
            _id = id;
            BuildUi();
        }

        public static bool Open(ModuleInfo info, string script, int id)
        {
            return Open(info, script, id, null);
        }

        /// <summary>
        /// Extra values are copied before ShowDialog because OnLoad reads _extra to build the get
        /// request. The method returns true only when Save has set DialogResult to OK.
        /// </summary>
        public static bool Open(ModuleInfo info, string script, int id, IDictionary<string, string> extra)
        {
            using (RecordForm f = new RecordForm(info, script, id))
            {
                if (extra != null)
                    foreach (KeyValuePair<string, string> kv in extra)
                        f._extra[kv.Key] = kv.Value;
                return f.ShowDialog() == DialogResult.OK;
            }
        }

        private void BuildUi()
        {
            Text = _id > 0 ? ("修改" + _info.Label) : ("新增" + _info.Label);
            ClientSize = new Size(680, 620);
            MinimumSize = new Size(520, 420);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.CardBg;
            Font = Ui.FBody;
            Icon = 程序图标.取();
            ShowInTaskbar = false;

            Panel foot = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Ui.SoftBg };
            Panel line = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.Line };
            foot.Controls.Add(line);
            _btnSave = Ui.Button("保存", true);
            _btnSave.Width = 96; _btnSave.Height = 34; _btnSave.Top = 12;
            _btnSave.Click += delegate { Save(); };
            foot.Controls.Add(_btnSave);
            _btnCancel = Ui.Button("取消", false);
            _btnCancel.Width = 88; _btnCancel.Height = 34; _btnCancel.Top = 12;
            _btnCancel.Click += delegate { Close(); };
            foot.Controls.Add(_btnCancel);
            // The buttons are right-aligned by hand on every resize: Save sits 18 px from the
            // right edge, and Cancel sits 10 px to its left.
            foot.Resize += delegate {
                int right = foot.ClientSize.Width - 18;
                _btnSave.Left = right - _btnSave.Width;
                _btnCancel.Left = _btnSave.Left - 10 - _btnCancel.Width;
            };

            _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.CardBg, Padding = new Padding(18, 14, 18, 14) };

            Controls.Add(_body);
            Controls.Add(foot);
            // Setting CancelButton lets Escape close the dialog without saving.
            CancelButton = _btnCancel;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // _loaded makes sure the record fetch and field building run only once, even if OnLoad
            // runs again.
            if (_loaded) return;
            _loaded = true;

            if (_id > 0)
            {
                Dictionary<string, string> args = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> kv in _extra) args[kv.Key] = kv.Value;
                // id is written after the extra values, so it replaces any id key the caller
                // passed in.
                args["id"] = _id.ToString(CultureInfo.InvariantCulture);
                ApiResult ret = null;
                // If the fetch fails or returns nothing, _failed is set and the form closes
                // without building any fields. OnShown checks the same flag and closes the form
                // once it is shown.
                if (!Ui.Run(delegate { ret = Api.I.Call(_script, "get", args, false); }) || ret == null) { _failed = true; Close(); return; }
                Dictionary<string, object> rec = ret.Map();
                foreach (KeyValuePair<string, object> kv in rec) _record[kv.Key] = kv.Value;
                string name = Json.Get(rec, "name");
                if (name != "") Text = "修改" + _info.Label + "：" + name;
            }

            BuildFields();
        }

        private void BuildFields()
        {
            _tlp = new TableLayoutPanel();
            _tlp.Dock = DockStyle.Top;
            _tlp.AutoSize = true;
            _tlp.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _tlp.ColumnCount = 2;
            _tlp.BackColor = Ui.CardBg;
            _tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            _tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _body.Controls.Add(_tlp);

            foreach (FieldDef f in _info.Fields)
            {
                // Key and timestamp columns get no input. Their loaded values still reach the
                // payload through _record.
                if (f.Name == "id" || f.Name == "site_id" || f.Name == "created_at" || f.Name == "updated_at")
                    continue;
                _fields.Add(f);

                string val = _record.Count > 0 ? Json.Get(_record, f.Name) : "";
                // Multiline fields get 92 px rows and all others get 38 px. The label column is
                // fixed at 104 px, and the input column takes the rest of the width.
                int height = f.Multiline ? 92 : 38;

                Label lab = new Label();
                lab.Text = f.Title + (f.Required ? " *" : "") + ((f.ReadOnly && f.Hint != "") ? "（自动）" : "");
                lab.Font = Ui.FBody;
                lab.ForeColor = Ui.TextMain;
                lab.TextAlign = ContentAlignment.MiddleRight;
                lab.Dock = DockStyle.Fill;
                lab.Margin = new Padding(0, 0, 10, 0);
                // The tooltip is disposed together with its label, because it is not added to any
                // container here.
                if (f.ReadOnly && f.Hint != "")
                {
                    ToolTip tip = new ToolTip();
                    tip.SetToolTip(lab, f.Hint);
                    lab.Disposed += delegate { tip.Dispose(); };
                }

                // Each field appends one row, and the row index is taken from the current RowCount
                // so the label and its input share that row.
                int row = _tlp.RowCount;
                _tlp.RowCount = row + 1;
                _tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                _tlp.Controls.Add(lab, 0, row);

                Control input = MakeInput(f, val);
                input.Dock = DockStyle.Fill;
                input.Margin = new Padding(0, 5, 0, 5);
                _tlp.Controls.Add(input, 1, row);
                _inputs[f.Name] = input;
            }
        }

        private Control MakeInput(FieldDef f, string value)
        {
            if (f.HasOptions)
            {
                TileCombo c = Ui.Combo(220);
                c.Dock = DockStyle.Fill;
                c.DropDownStyle = ComboBoxStyle.DropDownList;
                // 下拉里已经有「未填写」这一行就不重复插；
                // 没有时，非必填项给一个，否则就没法选成空值。
                bool has = false;
                foreach (SelectOption so in f.Options) if (so.Value == "") has = true;
                // For example, a non-required field with options A and B and a stored value "X"
                // ends up with the items "X（原值）", "未填写", A, B, and the first item is selected.
                if (!has && !f.Required) c.Items.Add(new SelectOption { Value = "", Text = "未填写" });
                foreach (SelectOption so in f.Options) c.Items.Add(so);

                bool match = false;
                foreach (object o in c.Items) { SelectOption so = o as SelectOption; if (so != null && so.Value == value) { match = true; break; } }
                // 值在选项里找不到时，补一个「原值」选项挂到最前，保证出来的是这个值；
                // 否则保存时会把它悄悄改坏。
                if (!match && value != "") c.Items.Insert(0, new SelectOption { Value = value, Text = value + "（原值）" });
                // Index 0 is the default, and the loop below moves the selection to the item whose
                // Value equals the stored value. For a required field whose stored value is empty,
                // the first option stays selected.
                c.SelectedIndex = 0;
                for (int i = 0; i < c.Items.Count; i++)
                {
                    SelectOption so = c.Items[i] as SelectOption;
                    if (so != null && so.Value == value) { c.SelectedIndex = i; break; }
                }
                return c;
            }
            if (f.Type == "date")
            {
                DateTimePicker dp = new DateTimePicker();
                dp.Format = DateTimePickerFormat.Custom;
                dp.CustomFormat = "yyyy-MM-dd";
                dp.ShowCheckBox = true;
                dp.Font = Ui.FBody;
                DateTime dt;
                // Text that does not parse, or a year of 1900 or earlier, leaves the box
                // unchecked, and ReadValue reads an unchecked box back as empty.
                if (DateTime.TryParse(value, out dt) && dt.Year > 1900) { dp.Value = dt; dp.Checked = true; }
                else dp.Checked = false;
                return dp;
            }
            {
                TextBox t = Ui.TextBox(220);
                t.Dock = DockStyle.Fill;
                t.Text = value;
                if (f.Multiline) { t.Multiline = true; t.ScrollBars = ScrollBars.Vertical; t.AcceptsReturn = true; }
                if (f.ReadOnly)
                {
                    t.ReadOnly = true; t.BackColor = Ui.SoftBg; t.ForeColor = Ui.TextMuted; t.TabStop = false;
                }
                return t;
            }
        }

        private string ReadValue(FieldDef f)
        {
            if (!_inputs.ContainsKey(f.Name)) return "";
            Control c = _inputs[f.Name];
            TileCombo cb = c as TileCombo;
            if (cb != null) { SelectOption so = cb.SelectedItem as SelectOption; return so != null ? so.Value : ""; }
            DateTimePicker dp = c as DateTimePicker;
            // A checked date is returned in the same yyyy-MM-dd shape the picker shows, while an
            // unchecked one gives an empty string.
            if (dp != null) return dp.Checked ? dp.Value.ToString("yyyy-MM-dd") : "";
            TextBox t = c as TextBox;
            // The text is trimmed, so a box holding only spaces fails the required check.
            if (t != null) return t.Text.Trim();
            return "";
        }

        private void Save()
        {
            foreach (FieldDef f in _fields)
            {
                // Fields are checked in display order, and only the first empty required field is
                // reported and focused.
                if (f.Required && ReadValue(f) == "")
                {
                    Ui.Warn("请填写「" + f.Title + "」。");
                    Control c; if (_inputs.TryGetValue(f.Name, out c) && c != null) c.Focus();
                    return;
                }
            }
            // Later layers overwrite earlier ones: first the extra values, then the id, then
            // loaded record columns not already present, then every input. For example, extra
            // {type: "2"} and record {type: 1, note: "a"}, with an input for note holding "b",
            // give type "2" and note "b".
            Dictionary<string, string> payload = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in _extra) payload[kv.Key] = kv.Value;
            if (_id > 0) payload["id"] = _id.ToString(CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, object> kv in _record) if (!payload.ContainsKey(kv.Key)) payload[kv.Key] = Json.Str(kv.Value);
            foreach (FieldDef f in _fields) payload[f.Name] = ReadValue(f);

            ApiResult ret = null;
            // If the call fails, the dialog stays open and keeps the user's input.
            if (!Ui.Run(delegate { ret = Api.I.Call(_script, "save", payload, true); })) return;
            if (ret != null && ret.Msg != "") Ui.Info(ret.Msg);
            // DialogResult is set before Close, so Open returns true.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_failed) Close();
        }
    }
}
