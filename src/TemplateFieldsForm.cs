/*
 * A Windows Forms dialog that lists template placeholder fields fetched from the API and lets the
 * user add fields, change a field's name or description, delete fields, or toggle a field's
 * built-in flag. Each action runs its API call inside Ui.Run, and only when that returns true does
 * it call Fetch to rebuild the whole grid. Fetch stores each raw record both in _rows and in its
 * grid row's Tag, so Current, Pick and DescOf still find the selected record after the grid is
 * re-sorted. Edit and Delete go through Pick, which rejects built-in rows and rows without a
 * positive id.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talvira
{
    /// 占位符（字段）管理。模板正文里写 {{字段名}}，这里登记这些字段的含义。
    /// 内置字段不可改，只有自定义字段能改名、改说明或删除。
    public sealed class TemplateFieldsForm : Form
    {
        private DataGridView _grid;
        /// <summary>
        /// Holds the raw records in fetch order. Current matches the selected row's Tag against
        /// this list, so it must be refilled together with the grid.
        /// </summary>
        private readonly List<object> _rows = new List<object>();

        public TemplateFieldsForm()
        {
            Text = "占位字段管理";
            Font = Ui.FBody;
            BackColor = Ui.PageBg;
            ClientSize = new System.Drawing.Size(1080, 660);
            MinimumSize = new System.Drawing.Size(880, 520);
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false;
            Icon = null;                                 // 去掉系统自带的"窗口"图标

            _grid = Ui.Grid();
            Controls.Add(_grid);
            Controls.Add(BuildBar());
            // Fills the grid once on open. The Refresh button calls the same method again later.
            Fetch();
        }

        private Panel BuildBar()
        {
            var bar = Ui.Bar(52);
            bar.Dock = DockStyle.Top;
            var btns = Ui.ButtonRow();
            bar.Controls.Add(btns);
            btns.Controls.Add(Ui.Muted("正文里写 {{字段名}} 即可用；这里加的字段会出现在模板编辑器的清单里。"));
            btns.Controls.Add(按钮("新增字段", true, (sender, e) => Add()));
            btns.Controls.Add(按钮("改名 / 改说明", false, (sender, e) => Edit()));
            btns.Controls.Add(按钮("删除", false, (sender, e) => Delete()));
            btns.Controls.Add(按钮("设为内置 / 取消内置", false, (sender, e) => ToggleBuiltin()));
            btns.Controls.Add(按钮("刷新", false, (sender, e) => Fetch()));
            return bar;
        }

        /// <summary>
        /// Builds a left-anchored small button and wires the given handler to its Click event.
        /// </summary>
        private static Button 按钮(string text, bool primary, EventHandler onClick)
        {
            var btn = Ui.Small(text, primary);
            btn.Anchor = AnchorStyles.Left;
            btn.Click += onClick;
            return btn;
        }

        private void Fetch()
        {
            var list = new List<object>();
            // Records are collected into a local list first, so a failed call leaves the current
            // grid and _rows as they were.
            var ok = Ui.Run(delegate
            {
                var reply = Api.I.TemplatePlaceholders();
                foreach (var row in Json.SubArr(reply, "fields")) list.Add(row);
            });
            if (!ok) return;

            _rows.Clear();
            // Columns are removed and recreated on every fetch, which is why column setup lives
            // here and not in the constructor.
            _grid.Columns.Clear();
            _grid.Rows.Clear();

            列("key", "字段名（正文里写 {{字段名}}）", 240);
            列("desc", "说明", 320);
            列("builtin", "来源", 90);
            列("sort_order", "排序", 80);

            foreach (var raw in list)
            {
                var obj = Json.Obj(raw);
                _rows.Add(raw);
                var i = _grid.Rows.Add();
                _grid.Rows[i].Tag = raw;                 // 点表头排序后行号会变，按行带的记录取
                _grid.Rows[i].Cells[0].Value = Json.Get(obj, "key");
                _grid.Rows[i].Cells[1].Value = Json.Get(obj, "desc");
                // Only an is_builtin value of 1 shows as built-in. Any other value, or a missing
                // key (default 0), shows as custom.
                _grid.Rows[i].Cells[2].Value = Json.GetInt(obj, "is_builtin", 0) == 1 ? "内置" : "自定义";
                _grid.Rows[i].Cells[3].Value = Json.Get(obj, "sort_order");
            }
            GridUtil.Fit(_grid, 80, 620);
            GridUtil.Center(_grid);
            GridUtil.LeftAlign(_grid, "desc");
        }

        /// <summary>
        /// Columns are read-only, so all edits go through the input dialogs.
        /// </summary>
        private void 列(string name, string title, int 宽)
        {
            var col = new DataGridViewTextBoxColumn();
            col.Name = name;
            col.HeaderText = title;
            col.Width = 宽;
            col.ReadOnly = true;
            _grid.Columns.Add(col);
        }

        private void Add()
        {
            var key = Ui.Input("新增占位字段", "字段名（1~20 个字，不能含空格或花括号）", "");
            // A cancelled dialog (null) or a blank name aborts. A cancelled description just
            // becomes empty.
            if (key == null || key.Trim() == "") return;
            var desc = Ui.Input("新增占位字段", "字段说明（显示在模板编辑器的清单里）", "");
            if (desc == null) desc = "";

            // Passes id 0 for a new field, whereas Edit passes the selected record's id to the
            // same call.
            var ok = Ui.Run(delegate { Api.I.TemplateFieldSave(0, key.Trim(), desc.Trim(), 0); });
            if (ok) Fetch();
        }

        private void Edit()
        {
            int id = 0;
            string current = "";
            if (!Pick("修改", ref id, ref current)) return;

            var key = Ui.Input("修改占位字段", "字段名", current);
            if (key == null || key.Trim() == "") return;
            // Pre-fills the dialog with the stored description. DescOf gives "" when no record has
            // this id.
            var desc = Ui.Input("修改占位字段", "字段说明", DescOf(id));
            if (desc == null) desc = "";
            var ok = Ui.Run(delegate { Api.I.TemplateFieldSave(id, key.Trim(), desc.Trim(), 0); });
            if (ok) Fetch();
        }

        /// 挑出当前选中行，并给出"不能改"的提示。内置字段只读。
        private bool Pick(string 动作, ref int id, ref string key)
        {
            var row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一行。"); return false; }
            // A missing id defaults to 0. The built-in check runs before the id check, so a
            // built-in row gets the built-in message even if it has no id.
            id = Json.GetInt(row, "id", 0);
            key = Json.Get(row, "key");
            if (Json.GetInt(row, "is_builtin", 0) == 1)
            {
                Ui.Warn("「" + key + "」是内置字段，只能" + 动作 + "自定义字段。\r\n确实要改它，可以先「设为内置 / 取消内置」把它变成自定义字段。");
                return false;
            }
            if (id <= 0) { Ui.Warn("这一行没有编号，无法" + 动作 + "。"); return false; }
            return true;
        }

        /// <summary>
        /// Scans _rows in order, so if ids repeat, the first match wins.
        /// </summary>
        private string DescOf(int id)
        {
            foreach (var raw in _rows)
            {
                var obj = Json.Obj(raw);
                if (Json.GetInt(obj, "id", 0) == id) return Json.Get(obj, "desc");
            }
            return "";
        }

        private Dictionary<string, object> Current()
        {
            if (_grid.CurrentRow == null) return null;
            // A Tag not found in _rows gives -1, and the method then returns null, the same as
            // having no selection.
            var i = _rows.IndexOf(_grid.CurrentRow.Tag);
            if (i < 0 || i >= _rows.Count) return null;
            return Json.Obj(_rows[i]);
        }

        private void Delete()
        {
            int id = 0;
            string key = "";
            if (!Pick("删除", ref id, ref key)) return;
            // Cancelling the confirmation aborts before any API call is made.
            if (!Ui.Confirm("确定删除字段「" + key + "」吗？\r\n\r\n已经写进模板正文的 {{" + key + "}} 不会被改动，只是不再出现在清单里。")) return;

            var ok = Ui.Run(delegate { Api.I.TemplateFieldDelete(id); });
            if (ok) Fetch();
        }

        private void ToggleBuiltin()
        {
            var row = Current();
            if (row == null) { Ui.Warn("请先在列表里选中一行。"); return; }
            int id = Json.GetInt(row, "id", 0);
            if (id <= 0) { Ui.Warn("内置字段无法再改「内置 / 自定义」状态。"); return; }
            // Sends the row's current state, not the desired one: true means the row is built-in
            // right now.
            bool 是内置 = Json.GetInt(row, "is_builtin", 0) == 1;
            var ok = Ui.Run(delegate { Api.I.TemplateFieldBuiltin(id, 是内置); });
            if (ok) Fetch();
        }
    }
}
