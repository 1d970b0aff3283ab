/*
 * Manages admin accounts through a filter strip and an action bar over a paged grid, plus a modal
 * dialog for creating or editing one account. Every server call runs through Ui.Run, and a false
 * return ends the step before the grid is touched. Fetch builds the query from the filter controls
 * and the pager, and Fill writes the rows and stores each row's dictionary in its Tag. Current and
 * SyncButtons read that Tag back to choose the enabled actions, and AdminForm validates input into
 * Args, which Edit posts to AdminSave before reloading page 1.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// RefreshData runs 应用权限 again and reloads page 1 when the host asks this pane to refresh.
    /// </summary>
    public sealed class AdminPane : UserControl, IRefreshable
    {
        private Panel _bar, _filter;
        private DataGridView _grid;
        private PagerBar _pager;

        private TileInput _kw;
        private TileCombo _role, _status;
        private Button _btnAdd, _btnEdit, _btnPwd, _btnToggle, _btnDel;

        /// <summary>
        /// One-based page number. Fetch clamps values below 1 and stores the result here before the
        /// request, and Prev, Next and Refresh all step from it.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Raised while this code changes controls itself. The PageSize handler skips Fetch(1)
        /// while it is set, so the pager Update inside Fetch does not start a second request.
        /// </summary>
        private bool _suspend;

        public AdminPane()
        {
            BuildUi();
        }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            _grid = Ui.Grid();
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Header double-clicks report RowIndex -1 and are ignored.
                if (e.RowIndex >= 0) Edit();
            };
            // Each selection change reads the permission flags of the newly selected row.
            _grid.SelectionChanged += delegate { SyncButtons(); };
            Controls.Add(_grid);

            _pager = new PagerBar();
            // Going below page 1 is clamped in Fetch, and no upper bound is checked here.
            _pager.Prev.Click += delegate { Fetch(_page - 1); };
            _pager.Next.Click += delegate { Fetch(_page + 1); };
            // A new page size restarts at page 1.
            _pager.PageSize.SelectedIndexChanged += delegate { if (!_suspend) Fetch(1); };
            Controls.Add(_pager);

            BuildFilter();
            BuildBar();
            BuildColumns();
        }

        private void BuildFilter()
        {
            _filter = Ui.Bar(50);
            _filter.Dock = DockStyle.Top;
            FlowLayoutPanel row = Ui.ButtonRow();
            _filter.Controls.Add(row);

            _kw = Ui.Input(170);
            _kw.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter runs the query from page 1, and SuppressKeyPress keeps the key from
                // reaching the input control.
                if (e.KeyCode == Keys.Return) { Fetch(1); e.SuppressKeyPress = true; }
            };
            row.Controls.Add(Ui.Filter("关键字", _kw));

            _role = Ui.Combo(130);
            _role.Items.Add("全部");
            // Index 0 is the "all" entry, which BuildQuery sends as an empty role. The remaining
            // entries come from 角色清单.
            foreach (string r in 角色清单()) _role.Items.Add(r);
            _role.SelectedIndex = 0;
            row.Controls.Add(Ui.Filter("角色", _role));

            _status = Ui.Combo(96);
            _status.Items.Add("全部");
            _status.Items.Add("正常");
            _status.Items.Add("已停用");
            _status.SelectedIndex = 0;
            row.Controls.Add(Ui.Filter("状态", _status));

            Button query = Ui.Small("查询", true);
            query.Anchor = AnchorStyles.Left;
            query.Click += delegate { Fetch(1); };
            row.Controls.Add(query);

            Button reset = Ui.Small("重置", false);
            reset.Anchor = AnchorStyles.Left;
            reset.Click += delegate
            {
                // The three fields are cleared under the flag, then a single Fetch(1) loads the
                // unfiltered first page.
                _suspend = true;
                try { _kw.Text = ""; _role.SelectedIndex = 0; _status.SelectedIndex = 0; }
                finally { _suspend = false; }
                Fetch(1);
            };
            row.Controls.Add(reset);

            Controls.Add(_filter);
        }

        private void BuildBar()
        {
            _bar = Ui.Bar(54);
            _bar.Dock = DockStyle.Top;
            FlowLayoutPanel row = Ui.ButtonRow();
            _bar.Controls.Add(row);

            _btnAdd = Ui.Small("新增账号", true);
            _btnAdd.Click += delegate { Add(); };
            row.Controls.Add(_btnAdd);

            _btnEdit = Ui.Small("编辑", false);
            _btnEdit.Click += delegate { Edit(); };
            row.Controls.Add(_btnEdit);

            _btnPwd = Ui.Small("重置密码", false);
            _btnPwd.Click += delegate { ResetPassword(); };
            row.Controls.Add(_btnPwd);

            _btnToggle = Ui.Small("启用 / 停用", false);
            _btnToggle.Click += delegate { Toggle(); };
            row.Controls.Add(_btnToggle);

            _btnDel = Ui.Small("删除", false);
            _btnDel.ForeColor = Ui.Danger;
            _btnDel.Click += delegate { Delete(); };
            row.Controls.Add(_btnDel);

            Button export = Ui.Small("导出 Excel", false);
            export.Click += delegate { Export(); };
            row.Controls.Add(export);

            Button refresh = Ui.Small("刷新", false);
            refresh.Click += delegate { Fetch(_page); };
            row.Controls.Add(refresh);

            Label tip = Ui.Muted("普通管理员只能改自己的资料；启停与删除仅系统管理员 / 村超管可用。");
            // Docked right inside _bar, next to the button row.
            tip.Dock = DockStyle.Right;
            tip.TextAlign = ContentAlignment.MiddleRight;
            tip.Padding = new Padding(0, 0, 16, 0);
            _bar.Controls.Add(tip);

            Controls.Add(_bar);
            // Needs _btnAdd to exist already. RefreshData calls it again so Add follows the
            // current role.
            应用权限();
        }

        private void 应用权限()
        {
            string my = Api.I.我的角色();
            // Add is hidden for 普通管理员 and for any role value not in this test. The row actions are
            // gated separately by SyncButtons.
            _btnAdd.Visible = my == "" || my == "系统管理员" || my == "超级管理员";
        }

        private void BuildColumns()
        {
            // Fill writes cells by index 0 to 10 in this order, so a reorder here needs the same
            // change there. LeftAlign finds "remark" by its name.
            _grid.Columns.Add("username", "登录账号");
            _grid.Columns.Add("realname", "姓名");
            _grid.Columns.Add("duty", "职务");
            _grid.Columns.Add("role", "角色");
            _grid.Columns.Add("site_name", "所属村");
            _grid.Columns.Add("phone", "联系电话");
            _grid.Columns.Add("status", "状态");
            _grid.Columns.Add("last_login_at", "最后登录");
            _grid.Columns.Add("login_count", "登录次数");
            _grid.Columns.Add("remark", "备注");
            _grid.Columns.Add("created_at", "创建时间");
            GridUtil.Center(_grid);
        }

        private static string[] 角色清单()
        {
            // AdminForm.填角色 lists the same three roles inline, so the two lists must stay in step.
            return new string[] { "系统管理员", "超级管理员", "普通管理员" };
        }

        // -------------------------------------------------------------
        // 查询与加载
        // -------------------------------------------------------------

        public void RefreshData()
        {
            应用权限();
            Fetch(1);
        }

        private Dictionary<string, string> BuildQuery(int page)
        {
            // Every key is always sent, and an empty string means no filter on that field.
            Dictionary<string, string> q = new Dictionary<string, string>();
            q["keyword"] = _kw.Text.Trim();
            q["role"] = _role.SelectedIndex <= 0 ? "" : _role.SelectedItem.ToString();
            string st = _status.SelectedIndex <= 0 ? "" : _status.SelectedItem.ToString();
            // Index 0 sends "", 正常 sends "1" and 已停用 sends "0". These match how Fill reads status,
            // where 1 means normal.
            q["status"] = st == "正常" ? "1" : st == "已停用" ? "0" : "";
            q["page"] = page.ToString();
            // The page size comes from the pager's selection.
            q["limit"] = _pager.Limit().ToString();
            return q;
        }

        private void Fetch(int page)
        {
            if (page < 1) page = 1;
            _page = page;
            Dictionary<string, string> q = BuildQuery(page);
            ApiResult res = null;
            // When Ui.Run returns false, the grid and the pager keep their previous contents.
            if (!Ui.Run(delegate { res = Api.I.AdminList(q); })) return;

            Fill(res);
            _suspend = true;
            // The pager gets the page, the size, res.Count as the total and the number of rows
            // actually returned. The flag stops its PageSize change from fetching again.
            try { _pager.Update(_page, _pager.Limit(), res.Count, res.Rows().Count); }
            finally { _suspend = false; }
        }

        private void Fill(ApiResult res)
        {
            // Layout is suspended while the rows are rebuilt and resumed at the end of the method.
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (object o in res.Rows())
            {
                Dictionary<string, object> m = Json.Obj(o);
                // Only status 1 counts as normal. Any other value, including a missing one, shows
                // 已停用 in Ui.Danger.
                int stat = Json.GetInt(m, "status");
                int i = _grid.Rows.Add();
                string nm = Json.Get(m, "realname");
                // The marker is added to the displayed name only. The Tag dictionary keeps the
                // original realname.
                if (Json.GetInt(m, "is_self") == 1) nm += "（当前账号）";
                _grid.Rows[i].Cells[0].Value = Json.Get(m, "username");
                _grid.Rows[i].Cells[1].Value = nm;
                _grid.Rows[i].Cells[2].Value = Json.Get(m, "duty");
                _grid.Rows[i].Cells[3].Value = Json.Get(m, "role");
                _grid.Rows[i].Cells[4].Value = Json.Get(m, "site_name");
                _grid.Rows[i].Cells[5].Value = Json.Get(m, "phone");
                _grid.Rows[i].Cells[6].Value = stat == 1 ? "正常" : "已停用";
                _grid.Rows[i].Cells[7].Value = Json.Get(m, "last_login_at");
                // GetInt is used, so a missing count shows "0".
                _grid.Rows[i].Cells[8].Value = Json.GetInt(m, "login_count").ToString();
                _grid.Rows[i].Cells[9].Value = Json.Get(m, "remark");
                _grid.Rows[i].Cells[10].Value = Json.Get(m, "created_at");
                _grid.Rows[i].Cells[6].Style.ForeColor = stat == 1 ? Ui.Ok : Ui.Danger;
                // The action methods read id, status, username and the permission flags from this
                // dictionary, never from the cell text.
                _grid.Rows[i].Tag = m;
            }
            GridUtil.Center(_grid);
            GridUtil.LeftAlign(_grid, "remark");
            GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
            // No row stays selected after a reload, so the following SyncButtons disables all row
            // actions.
            _grid.ClearSelection();
            _grid.ResumeLayout();
            SyncButtons();
        }

        private Dictionary<string, object> Current()
        {
            if (_grid.SelectedRows.Count == 0) return null;
            // Only the first selected row counts. The result is null if its Tag is not a
            // dictionary.
            return _grid.SelectedRows[0].Tag as Dictionary<string, object>;
        }

        private void SyncButtons()
        {
            Dictionary<string, object> row = Current();
            bool picked = row != null;
            // The server supplies these flags per row. can_manage gates edit, password reset and
            // toggle, and can_remove gates delete, and a missing flag disables its buttons.
            bool manage = picked && Json.GetInt(row, "can_manage") == 1;
            bool remove = picked && Json.GetInt(row, "can_remove") == 1;
            _btnEdit.Enabled = manage;
            _btnPwd.Enabled = manage;
            _btnToggle.Enabled = manage;
            _btnDel.Enabled = remove;
        }

        // -------------------------------------------------------------
        // 新增 / 编辑 / 启停 / 删除
        // -------------------------------------------------------------

        private void Add()
        {
            // A null row tells AdminForm that this is a new account.
            Edit(null);
        }

        private void Edit()
        {
            Edit(Current());
        }

        private void Edit(Dictionary<string, object> row)
        {
            List<object> sites = new List<object>();
            // The site list is fetched again before every dialog, and a failure ends the step
            // before the dialog opens.
            if (!Ui.Run(delegate { sites = Api.I.Sites(); })) return;

            // A non-empty site list lets the dialog offer a choice of site. With an empty list the
            // site box holds one disabled entry.
            bool admin = sites.Count > 0;
            using (AdminForm form = new AdminForm(row == null, row, sites, admin, Api.I.我的角色()))
            {
                // Cancelling or closing the dialog returns without any server call.
                if (form.ShowDialog(this) != DialogResult.OK) return;
                ApiResult res = null;
                Dictionary<string, string> args = form.Args;
                if (!Ui.Run(delegate { res = Api.I.AdminSave(args); })) return;
                // After a save the list reloads from page 1, whatever page was showing, and then
                // shows the server's message.
                Fetch(1);
                Ui.Info(res.Msg);
            }
        }

        private void ResetPassword()
        {
            Dictionary<string, object> row = Current();
            if (row == null) return;
            string name = Json.Get(row, "username");
            string pwd = Ui.Input("重置密码",
                "「" + name + "」的新登录密码（不少于 6 位）", "");
            // A null reply from the prompt is treated as a cancel, the same as a blank entry.
            if (pwd == null || pwd == "") return;
            // Same 6-character minimum as AdminForm.Collect, checked here because no dialog is
            // involved.
            if (pwd.Length < 6) { Ui.Warn("登录密码不得少于 6 位。"); return; }

            ApiResult res = null;
            int id = Json.GetInt(row, "id");
            // Unlike Toggle and Delete, no list reload follows a password reset.
            if (!Ui.Run(delegate { res = Api.I.AdminReset(id, pwd); })) return;
            Ui.Info(res.Msg);
        }

        private void Toggle()
        {
            Dictionary<string, object> row = Current();
            if (row == null) return;
            string name = Json.Get(row, "username");
            int stat = Json.GetInt(row, "status");
            // The stored status only picks the wording. AdminToggle receives just the id.
            bool on = stat == 1;
            string verb = on ? "停用" : "启用";
            if (!Ui.Confirm(verb + "账号「" + name + "」吗？" + (on ? "\r\n\r\n停用后这个账号将无法登录，但数据不受影响。" : "")))
                return;

            ApiResult res = null;
            int id = Json.GetInt(row, "id");
            if (!Ui.Run(delegate { res = Api.I.AdminToggle(id); })) return;
            // Reloads the same page so the status column shows the new state.
            Fetch(_page);
            Ui.Info(res.Msg);
        }

        private void Delete()
        {
            Dictionary<string, object> row = Current();
            if (row == null) return;
            string name = Json.Get(row, "username");
            if (!Ui.Confirm("确定删除账号「" + name + "」吗？\r\n\r\n删除后无法恢复。如果只是暂时不用，请改用「启用 / 停用」。"))
                return;

            ApiResult res = null;
            int id = Json.GetInt(row, "id");
            if (!Ui.Run(delegate { res = Api.I.AdminDelete(id); })) return;
            // Reloads the page that was showing, not page 1.
            Fetch(_page);
            Ui.Info(res.Msg);
        }

        // -------------------------------------------------------------
        // 导出 Excel（列顺序与网页端导出完全一致）
        // -------------------------------------------------------------

        private void Export()
        {
            byte[] data = null;
            // Sends the current filters with page 1 and the current limit, the same query
            // BuildQuery gives the list.
            Dictionary<string, string> q = BuildQuery(1);
            if (!Ui.Run(delegate { data = Api.I.AdminExportBytes(q); })) return;

            // The bytes are saved under a timestamped name, and the resulting path is then offered
            // to the user.
            string path = FileSave.Excel(data, "管理员账号_" + FileSave.Stamp());
            FileSave.Offer(path, "管理员账号清单已导出（Excel 表格），列顺序与网页端导出完全一致。");
        }
    }

    // =====================================================================
    // 管理员账号 · 编辑窗口
    // =====================================================================
    internal sealed class AdminForm : Form
    {
        /// <summary>
        /// True for a new account. Collect requires a password only in this case.
        /// </summary>
        private readonly bool _新建;
        /// <summary>
        /// 0 for a new account. When editing, Collect refuses to save if this is not positive.
        /// </summary>
        private readonly int _id;
        /// <summary>
        /// Edit passes true when the site list it fetched is not empty.
        /// </summary>
        private readonly bool _可指定村;
        /// <summary>
        /// A null role becomes "" so the comparisons in 填角色 and 填选项 never see null.
        /// </summary>
        private readonly string _操作者角色;

        private readonly TextBox _user = new TextBox();
        private readonly TextBox _name = new TextBox();
        private readonly TextBox _duty = new TextBox();
        private readonly TextBox _phone = new TextBox();
        private readonly TextBox _pwd = new TextBox();
        private readonly TextBox _remark = new TextBox();
        private readonly TileCombo _role = new TileCombo();
        private readonly TileCombo _site = new TileCombo();
        private readonly TileCombo _status = new TileCombo();

        /// <summary>
        /// Filled only by a Collect call that passes validation. Edit reads it after the dialog
        /// returns OK.
        /// </summary>
        public readonly Dictionary<string, string> Args = new Dictionary<string, string>();

        public AdminForm(bool 新建, Dictionary<string, object> row,
            List<object> sites, bool 可指定村, string 操作者角色)
        {
            _新建 = 新建;
            _id = row == null ? 0 : Json.GetInt(row, "id");
            _可指定村 = 可指定村;
            _操作者角色 = 操作者角色 == null ? "" : 操作者角色;
            Text = 新建 ? "新增管理员账号" : "编辑管理员账号";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            Font = Ui.FBody;
            Icon = 程序图标.取();
            BackColor = Ui.CardBg;

            // Each 一行 call returns a top 36 below the last. Eight rows from 18 leave y at 306 for
            // the remark box, and adding 66 puts the hint at 372.
            int y = 18;
            y = 一行("登录账号", _user, y);
            y = 一行("姓　　名", _name, y);
            y = 一行("职　　务", _duty, y);
            y = 一行("角　　色", _role, y);
            y = 一行("所 属 村", _site, y);
            y = 一行("联系电话", _phone, y);
            y = 一行("账号状态", _status, y);
            y = 一行("登录密码", _pwd, y);

            Label rm = new Label();
            rm.Text = "备注";
            rm.Left = 20; rm.Top = y + 4; rm.Width = 76; rm.ForeColor = Ui.TextMuted;
            Controls.Add(rm);
            _remark.Multiline = true; _remark.Height = 54; _remark.Left = 104; _remark.Top = y; _remark.Width = 314;
            _remark.ScrollBars = ScrollBars.Vertical;
            Controls.Add(_remark);
            y += 66;

            Label hint = Ui.Muted(新建 ? "密码不少于 6 位，登录后可由本人自行修改。" : "留空表示不改密码；要改就直接填新密码（不少于 6 位）。");
            hint.Left = 20; hint.Top = y; hint.MaximumSize = new Size(400, 0); hint.AutoSize = true;
            Controls.Add(hint);

            // 填选项 must run before 预填, because 预填 selects the role and site by matching items that
            // 填选项 adds.
            填选项(sites, row);
            if (row != null) 预填(row);

            // Buttons sit below the hint's actual bottom, because the hint auto-sizes and wraps at
            // 400 pixels wide.
            int bottom = hint.Bottom + 16;
            Button ok = Ui.Button("确定", true);
            ok.Width = 88; ok.Left = 228; ok.Top = bottom;
            ok.Click += delegate
            {
                // The dialog closes only when Collect passes. Otherwise it stays open with focus
                // on the field that failed.
                if (Collect()) DialogResult = DialogResult.OK;
            };
            Controls.Add(ok);

            Button cancel = Ui.Button("取消", false);
            cancel.Width = 88; cancel.Left = 330; cancel.Top = bottom;
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            // Enter goes through ok's validation, and Esc closes with Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(444, ok.Bottom + 18);
        }

        private int 一行(string label, Control input, int y)
        {
            Label l = new Label();
            l.Text = label;
            l.Left = 20; l.Top = y + 4; l.Width = 76; l.ForeColor = Ui.TextMuted;
            Controls.Add(l);
            input.Left = 104; input.Top = y; input.Width = 314; input.Font = Ui.FBody;
            Controls.Add(input);
            // Returns the top for the next row.
            return y + 36;
        }

        private void 填角色(Dictionary<string, object> row)
        {
            string cur = row == null ? "" : Json.Get(row, "role");
            // A 超级管理员 operator gets one locked role: the row's role if it is 超级管理员 or 普通管理员, and
            // 普通管理员 otherwise. Editing a 系统管理员 row this way therefore shows a locked 普通管理员.
            if (_操作者角色 == "超级管理员")
            {
                string only = cur == "超级管理员" || cur == "普通管理员" ? cur : "普通管理员";
                _role.Items.Add(only);
                _role.SelectedIndex = 0;
                _role.Enabled = false;
                return;
            }
            if (_操作者角色 == "普通管理员")
            {
                // A 普通管理员 operator keeps the row's role locked, or 普通管理员 for a new account.
                _role.Items.Add(cur == "" ? "普通管理员" : cur);
                _role.SelectedIndex = 0;
                _role.Enabled = false;
                return;
            }
            foreach (string r in new string[] { "系统管理员", "超级管理员", "普通管理员" }) _role.Items.Add(r);
            // Any other operator gets all three roles, with index 2 (普通管理员) selected until 预填
            // matches the row's role.
            _role.SelectedIndex = 2;
        }

        private void 填选项(List<object> sites, Dictionary<string, object> row)
        {
            _role.DropDownStyle = ComboBoxStyle.DropDownList;
            填角色(row);

            _status.DropDownStyle = ComboBoxStyle.DropDownList;
            _status.Items.Add("正常");
            _status.Items.Add("已停用");
            _status.SelectedIndex = 0;

            _pwd.PasswordChar = '●';

            _site.DropDownStyle = ComboBoxStyle.DropDownList;
            if (_可指定村)
            {
                SelectOption none = new SelectOption();
                // The entry with value "0" means no site. Collect rejects it unless the role is
                // 系统管理员.
                none.Value = "0"; none.Text = "（不指定 · 只有系统管理员可以不选）";
                _site.Items.Add(none);
                foreach (object o in sites)
                {
                    Dictionary<string, object> m = Json.Obj(o);
                    SelectOption opt = new SelectOption();
                    opt.Value = Json.GetInt(m, "id").ToString();
                    opt.Text = Json.Get(m, "name");
                    // Sites with id 0 or an empty name are skipped, so "0" stays unique to the
                    // no-site entry.
                    if (opt.Value != "0" && opt.Text != "") _site.Items.Add(opt);
                }
            }
            else
            {
                // 新增时由服务器绑定本村，这里只展示当前村名称
                SelectOption only = new SelectOption();
                // This entry sends site_id 0, and Collect skips its site check when 可指定村 is false.
                only.Value = "0";
                only.Text = row == null ? "（本村 · 保存时自动指定）" : "（本村）" + Json.Get(row, "site_name");
                _site.Items.Add(only);
                _site.Enabled = false;
            }
            _site.SelectedIndex = 0;

            // A 普通管理员 editing their own account cannot change its username or status.
            if (_操作者角色 == "普通管理员" && row != null && Json.GetInt(row, "is_self") == 1)
            {
                _user.Enabled = false;
                _status.Enabled = false;
            }

            // The combo widths are set again after the items are filled.
            _role.Width = 314; _site.Width = 314; _status.Width = 314;
        }

        private void 预填(Dictionary<string, object> row)
        {
            string role = Json.Get(row, "role");
            // site_id is compared as a string with each option Value. A missing id gives "0",
            // which selects the no-site entry when there is one.
            string siteId = Json.GetInt(row, "site_id").ToString();
            _user.Text = Json.Get(row, "username");
            _name.Text = Json.Get(row, "realname");
            _duty.Text = Json.Get(row, "duty");
            _phone.Text = Json.Get(row, "phone");
            _remark.Text = Json.Get(row, "remark");
            // A missing status defaults to 1, which selects 正常.
            _status.SelectedIndex = Json.GetInt(row, "status", 1) == 1 ? 0 : 1;

            for (int i = 0; i < _role.Items.Count; i++)
                if (_role.Items[i].ToString() == role) { _role.SelectedIndex = i; break; }

            for (int i = 0; i < _site.Items.Count; i++)
            {
                SelectOption opt = _site.Items[i] as SelectOption;
                if (opt != null && opt.Value == siteId) { _site.SelectedIndex = i; break; }
            }
        }

        private bool Collect()
        {
            if (!_新建 && _id <= 0)
            {
                Ui.Warn("这条记录没有取到编号，无法保存修改。\r\n请关掉本窗口、刷新列表后再打开一次。");
                return false;
            }
            string user = _user.Text.Trim();
            string name = _name.Text.Trim();
            // The password is not trimmed like the other fields, so spaces count toward its
            // length.
            string pwd = _pwd.Text;
            string role = _role.SelectedItem == null ? "" : _role.SelectedItem.ToString();
            SelectOption site = _site.SelectedItem as SelectOption;
            int siteId = 0;
            // A Value that fails to parse leaves siteId at 0.
            if (site != null) int.TryParse(site.Value, out siteId);

            if (user == "") { Ui.Warn("请填写登录账号。"); _user.Focus(); return false; }
            if (name == "") { Ui.Warn("请填写管理员姓名。"); _name.Focus(); return false; }
            if (_新建 && pwd == "") { Ui.Warn("新增管理员必须设置登录密码。"); _pwd.Focus(); return false; }
            // A blank password passes when editing, which leaves the password unchanged as the
            // hint says.
            if (pwd != "" && pwd.Length < 6) { Ui.Warn("登录密码不得少于 6 位。"); _pwd.Focus(); return false; }
            if (_可指定村 && role != "系统管理员" && siteId <= 0)
            {
                Ui.Warn("村级管理员账号必须指定归属村。\r\n如果这个账号是管全站的，请把角色选成「系统管理员」。");
                _site.Focus();
                return false;
            }

            // Cleared before filling so no key from an earlier call remains.
            Args.Clear();
            // A new account sends "0" as its id.
            Args["id"] = _id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Args["username"] = user;
            Args["realname"] = name;
            Args["duty"] = _duty.Text.Trim();
            Args["role"] = role;
            Args["site_id"] = siteId.ToString();
            Args["phone"] = _phone.Text.Trim();
            Args["status"] = _status.SelectedIndex == 0 ? "1" : "0";
            Args["remark"] = _remark.Text.Trim();
            Args["password"] = pwd;
            return true;
        }
    }
}
