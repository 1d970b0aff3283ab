/*
 * A modal dialog lists print templates with status 1, filtered by keyword and category, and
 * returns the id of the chosen one. PickAndPrint then opens a PrintForm for that template on one
 * record of a module. The dialog's constructor builds the filter bar, the grid and the button bar,
 * then calls Fetch. Fetch queries the API inside Ui.Run and rebuilds the grid's columns and rows.
 * Confirming reads the id from the current row's first cell into PickedId and closes with OK. Pick
 * returns 0 for any other outcome.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 打印页里的「套打」入口：从状态正常的模板中选一个，套到当前记录上打印。
    /// </summary>
    public static class TemplatePicker
    {
        sealed class TemplatePickForm : Form
        {
            /// <summary>
            /// Set only by 确定, and only to a positive id; it stays 0 when the dialog is cancelled
            /// or closed.
            /// </summary>
            public int PickedId;

            DataGridView _grid;
            TileInput _kw;
            TileCombo _cat;
            Label _tip;
            /// <summary>
            /// Holds the server's r.Count, which can exceed the rows shown because Fetch asks for
            /// one page of at most 300.
            /// </summary>
            int _tplCount;

            public TemplatePickForm(string 标题)
            {
                Text = 标题 == "" ? "选择打印模板" : "选择打印模板 —— " + 标题;
                Font = Ui.FBody;
                BackColor = Ui.PageBg;
                ClientSize = new System.Drawing.Size(860, 560);
                StartPosition = FormStartPosition.CenterParent;
                ShowIcon = false;
                MinimizeBox = false;

                FlowLayoutPanel bar = Ui.FilterBar();
                _kw = Ui.Input(200);
                _kw.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    // SuppressKeyPress keeps the Enter from going further once it has run the
                    // query.
                    if (e.KeyCode == Keys.Enter) { Fetch(); e.SuppressKeyPress = true; }
                };
                bar.Controls.Add(Ui.Filter("关键字", _kw));

                _cat = Ui.Combo(130);
                _cat.Items.Add(new SelectOption { Value = "", Text = "全部分类" });
                _cat.SelectedIndex = 0;
                // The handler is attached after SelectedIndex is set to 0, so that initial
                // selection does not fetch; the Fetch at the end of the constructor does the first
                // load.
                _cat.SelectedIndexChanged += delegate { Fetch(); };
                bar.Controls.Add(Ui.Filter("分类", _cat));

                Button q = Ui.Small("查询", true);
                q.Anchor = AnchorStyles.Left;
                q.Margin = new System.Windows.Forms.Padding(0, 0, 8, 6);
                q.Click += delegate { Fetch(); };
                bar.Controls.Add(q);

                _tip = Ui.Muted("");
                _tip.Anchor = AnchorStyles.Left;
                _tip.Margin = new System.Windows.Forms.Padding(6, 8, 0, 6);
                bar.Controls.Add(_tip);
                Controls.Add(bar);

                _grid = Ui.Grid();
                _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
                {
                    if (e.RowIndex >= 0) 确定();
                };
                Controls.Add(_grid);
                _grid.BringToFront();

                Panel btns = Ui.Bar(52);
                btns.Dock = DockStyle.Bottom;
                FlowLayoutPanel row = new FlowLayoutPanel();
                row.Dock = DockStyle.Right;
                row.FlowDirection = FlowDirection.RightToLeft;
                row.WrapContents = false;
                row.AutoSize = true;
                row.Padding = new System.Windows.Forms.Padding(0, 10, 12, 0);
                row.BackColor = Ui.CardBg;
                btns.Controls.Add(row);
                Button ok = Ui.Small("进入套打", true);
                ok.Anchor = AnchorStyles.Left;
                ok.Click += delegate { 确定(); };
                row.Controls.Add(ok);
                Button cancel = Ui.Small("取消", false);
                cancel.Anchor = AnchorStyles.Left;
                cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
                row.Controls.Add(cancel);
                Controls.Add(btns);
                btns.BringToFront();
                AcceptButton = ok;
                CancelButton = cancel;
                _kw.Enter += delegate { AcceptButton = null; };   // 关键字框里回车是查询，不进套打
                _kw.Leave += delegate { AcceptButton = ok; };

                // This first load also fills the category combo, since it holds only the "all"
                // entry at this point.
                Fetch();
            }

            void Fetch()
            {
                List<object> rows = new List<object>();
                // Ui.Run returns false when the delegate fails; Fetch then stops at the next check
                // and leaves the grid and tip as they were.
                bool ok = Ui.Run(delegate
                {
                    ApiResult r = Api.I.TemplateList(Api.A(
                        "keyword", _kw.Text.Trim(), "category", 取分类(), "status", "1", "page", "1", "limit", "300"));
                    rows = r.Rows();
                    _tplCount = r.Count;
                    // Categories are loaded while the combo holds only its "all" entry. If the
                    // server returns none, the load is tried again on every Fetch.
                    if (_cat.Items.Count <= 1)
                    {
                        Dictionary<string, object> opt = Api.I.TemplateOptions();
                        foreach (object o in Json.SubArr(opt, "category"))
                        {
                            Dictionary<string, object> it = Json.Obj(o);
                            _cat.Items.Add(new SelectOption { Value = Json.Get(it, "value"), Text = Json.Get(it, "label") });
                        }
                    }
                });
                if (!ok) return;

                // Columns are rebuilt on each fetch in a fixed order, so the cell indices 0 to 6
                // below match 加列's order, and 确定 relies on column 0 being id.
                _grid.Columns.Clear();
                _grid.Rows.Clear();
                加列("id", "编号", 1);
                加列("name", "模板名称", 0);
                加列("category", "分类", 1);
                加列("title", "纸面标题", 0);
                加列("content_brief", "正文摘要", 0);
                加列("use_count", "打印次数", 1);
                加列("remark", "说明", 0);
                foreach (object o in rows)
                {
                    Dictionary<string, object> r = Json.Obj(o);
                    int i = _grid.Rows.Add();
                    _grid.Rows[i].Cells[0].Value = Json.Get(r, "id");
                    _grid.Rows[i].Cells[1].Value = Json.Get(r, "name");
                    _grid.Rows[i].Cells[2].Value = Json.Get(r, "category");
                    _grid.Rows[i].Cells[3].Value = Json.Get(r, "title");
                    _grid.Rows[i].Cells[4].Value = Json.Get(r, "content_brief");
                    _grid.Rows[i].Cells[5].Value = Json.Get(r, "use_count");
                    _grid.Rows[i].Cells[6].Value = Json.Get(r, "remark");
                }
                GridUtil.Fit(_grid, GridUtil.MinWidth, 420);
                GridUtil.Center(_grid);
                GridUtil.LeftAlign(_grid, "content_brief");
                GridUtil.LeftAlign(_grid, "remark");
                // Preselecting the first row lets Enter or 进入套打 work without a click. An empty
                // result leaves no current row, and 确定 then warns.
                if (_grid.Rows.Count > 0)
                {
                    _grid.Rows[0].Selected = true;
                    _grid.CurrentCell = _grid.Rows[0].Cells[1];
                }
                _tip.Text = "共 " + _tplCount.ToString() + " 个模板，选中后点「进入套打」";
            }

            string 取分类()
            {
                SelectOption so = _cat.SelectedItem as SelectOption;
                // An empty value is sent as the category filter and stands for 全部分类.
                return so == null ? "" : so.Value;
            }

            void 加列(string name, string title, int 宽)
            {
                DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
                // Widths of 0 or 1 are raised to the column's MinimumWidth; GridUtil.Fit in Fetch
                // sizes the columns afterwards.
                c.Name = name; c.HeaderText = title; c.Width = Math.Max(宽, c.MinimumWidth); c.ReadOnly = true;
                _grid.Columns.Add(c);
            }

            void 确定()
            {
                if (_grid.CurrentRow == null) { Ui.Warn("请先选中一个模板。"); return; }
                // TryParse leaves id at 0 for an empty or non-numeric cell. The next check then
                // returns without closing and without a warning.
                int id = 0; int.TryParse(Convert.ToString(_grid.CurrentRow.Cells[0].Value), out id);
                if (id <= 0) return;
                PickedId = id;
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// 打印页套打的落点：先选模板，再按 recordId 对应的记录打开打印窗口。
        /// </summary>
        public static void PickAndPrint(string module, int recordId, string 姓名, IWin32Window owner)
        {
            // An empty 姓名 gives an empty title, which the dialog turns into its plain caption
            // 选择打印模板.
            int id = Pick(owner, 姓名 == "" ? "" : "为「" + 姓名 + "」套打");
            if (id <= 0) return;
            // The using disposes the PrintForm once its modal loop ends.
            using (PrintForm f = new PrintForm(id, module, recordId)) f.ShowDialog(owner);
        }

        /// <summary>单选。0=取消。</summary>
        public static int Pick(IWin32Window owner, string 标题)
        {
            // The dialog is disposed only after PickedId has been read. OK gives that id, and any
            // other result, such as Cancel, Esc or the close box, gives 0.
            using (TemplatePickForm f = new TemplatePickForm(标题))
                return f.ShowDialog(owner) == DialogResult.OK ? f.PickedId : 0;
        }
    }
}
