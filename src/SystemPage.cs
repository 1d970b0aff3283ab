/*
 * Provides a dialog for adding or editing a site record, a tabbed settings page and a paging bar.
 * SiteForm lays out labelled inputs and prefills them from a row dictionary. It locks several
 * fields when the row's is_main is 1, and on OK it validates the inputs and writes string values
 * into Args for the caller to read. SystemPage filters five fixed tabs by role, makes one text
 * button per visible tab, and creates each pane on its first selection, caching it by key and
 * refreshing it every time it is shown. PagerBar shows totals and the page position, enables
 * Prev/Next from the page count, and keeps its page-size dropdown in step with the limit passed to
 * Update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    // 分站（村）新增/编辑：主站的识别码、域名、状态、排序号、到期时间不允许改
    internal sealed class SiteForm : Form
    {
        private readonly bool _新建;
        /// <summary>
        /// True only when a row is given and its is_main is 1. It locks the fields after prefill
        /// and lets Collect accept an empty code.
        /// </summary>
        private readonly bool _主站;
        /// <summary>
        /// Is 0 for a null row. Collect sends 0 instead whenever _新建 is true, even if a row was
        /// passed.
        /// </summary>
        private readonly int _id;
        private readonly TextBox _name = new TextBox();
        private readonly TextBox _code = new TextBox();
        private readonly TextBox _domain = new TextBox();
        private readonly TextBox _sort = new TextBox();
        private readonly TextBox _remark = new TextBox();
        private readonly TileCombo _status = new TileCombo();
        private readonly DateTimePicker _expire = new DateTimePicker();
        /// <summary>
        /// Filled only by a successful Collect, which clears it first, so after OK it holds exactly
        /// eight string entries. If the dialog is cancelled before any valid OK, it stays empty.
        /// </summary>
        public readonly Dictionary<string, string> Args = new Dictionary<string, string>();

        public SiteForm(bool 新建, Dictionary<string, object> row)
        {
            _新建 = 新建;
            _主站 = row != null && Json.GetInt(row, "is_main", 0) == 1;
            _id = row == null ? 0 : Json.GetInt(row, "id", 0);
            Text = 新建 ? "新增分站（村）" : "编辑分站（村）";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(452, 400);
            Font = Ui.FBody;
            Icon = 程序图标.取();
            BackColor = Ui.CardBg;

            // Each 一行 call places one row and returns y plus 34, so after six rows y is 20 + 6 ×
            // 34 = 224, where the remark row starts.
            int y = 20;
            y = 一行("村名称", _name, y);
            _code.MaxLength = 30;
            y = 一行("识别码", _code, y);
            y = 一行("绑定域名", _domain, y);
            _sort.Text = "0";
            y = 一行("排序号", _sort, y);
            _status.DropDownStyle = ComboBoxStyle.DropDownList;
            _status.Items.Add("启用");
            _status.Items.Add("停用");
            // Index 0 is the default and maps to status "1" in Collect; index 1 maps to "0".
            _status.SelectedIndex = 0;
            y = 一行("状态", _status, y);
            _expire.Format = DateTimePickerFormat.Custom;
            _expire.CustomFormat = "yyyy-MM-dd HH:mm";
            _expire.ShowCheckBox = true;
            // Leaving the picker unchecked makes Collect send an empty expire_at.
            _expire.Checked = false;
            y = 一行("到期时间", _expire, y);

            var lb = new Label();
            lb.Text = "备注"; lb.Left = 20; lb.Top = y + 4; lb.Width = 90; lb.ForeColor = Ui.TextMuted;
            Controls.Add(lb);
            _remark.Multiline = true;
            _remark.Height = 52;
            _remark.Left = 118;
            _remark.Top = y;
            _remark.Width = 310;
            _remark.ScrollBars = ScrollBars.Vertical;
            Controls.Add(_remark);
            // The remark box is 52 high, so the tip starts at 290 and the buttons at 330, inside
            // the 400-high client area.
            y += 66;
            var tip = Ui.Muted("识别码用小写字母开头（如 dongshan），2~30 位小写字母、数字或下划线；到期时间不勾选表示永不到期。");
            tip.Left = 20;
            tip.Top = y;
            tip.AutoSize = false;   // Mono 的自动尺寸标签不按 MaximumSize 折行，按 410 宽量出两行的高度
            tip.Size = tip.GetPreferredSize(new Size(410, 0));
            Controls.Add(tip);

            // Prefill runs before the lock so the main site's stored values are what appear
            // read-only. Name and remark stay editable in both cases.
            if (row != null) 预填(row);
            if (_主站)
            {
                _code.ReadOnly = true;
                _domain.ReadOnly = true;
                _status.Enabled = false;
                _sort.ReadOnly = true;
                _expire.Enabled = false;
            }

            var ok = Ui.Button("确定", true);
            ok.Width = 88; ok.Left = 236; ok.Top = y + 40;
            // The form closes with OK only when Collect passes. On failure it stays open, with
            // focus on the first bad field.
            ok.Click += (s, e) => { if (Collect()) DialogResult = DialogResult.OK; };
            Controls.Add(ok);
            var cancel = Ui.Button("取消", false);
            cancel.Width = 88; cancel.Left = 338; cancel.Top = y + 40;
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            // Enter goes through the same click handler, so it is validated too, and Esc closes
            // with Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Places a muted label at x 20, 4 px lower so its text lines up with the input, and the
        /// input at x 118 with width 310. Returns the next row's top, 34 below.
        /// </summary>
        private int 一行(string label, Control input, int y)
        {
            var lb = new Label();
            lb.Text = label; lb.Left = 20; lb.Top = y + 4; lb.Width = 90; lb.ForeColor = Ui.TextMuted;
            Controls.Add(lb);
            input.Left = 118;
            input.Top = y;
            input.Width = 310;
            input.Font = Ui.FBody;
            Controls.Add(input);
            return y + 34;
        }

        private void 预填(Dictionary<string, object> row)
        {
            _name.Text = Json.Get(row, "name");
            _code.Text = Json.Get(row, "code");
            _domain.Text = Json.Get(row, "domain");
            // A missing sort_order shows as 0.
            _sort.Text = Json.GetInt(row, "sort_order", 0).ToString();
            // A status of 1, or a missing status (default 1), selects index 0; any other value
            // selects index 1.
            _status.SelectedIndex = Json.GetInt(row, "status", 1) == 1 ? 0 : 1;
            _remark.Text = Json.Get(row, "remark");
            var ex = Json.Get(row, "expire_at");
            if (ex != "")
            {
                DateTime dt;
                // An expiry that fails to parse leaves the picker unchecked, so saving without
                // touching it sends an empty expire_at.
                if (DateTime.TryParse(ex, out dt)) { _expire.Value = dt; _expire.Checked = true; }
            }
        }

        /// <summary>
        /// Checks name, then code, then sort. The first failure warns, focuses that field and
        /// returns false before Args is touched.
        /// </summary>
        private bool Collect()
        {
            var name = _name.Text.Trim();
            var code = _code.Text.Trim().ToLower();
            var sort = _sort.Text.Trim();
            if (name == "") { Ui.Warn("请填写村（站点）名称。"); _name.Focus(); return false; }
            // The main site may keep an empty code; every other site needs one.
            if (code == "" && !_主站)
            { Ui.Warn("分站必须填识别码（如 dongshan），用于地址栏 ?cun= 访问与数据归属。"); _code.Focus(); return false; }
            int n = 0;
            // An empty sort is accepted and sent as 0. For example, "12" gives 12, while "a" is
            // rejected.
            if (sort != "" && !int.TryParse(sort, out n)) { Ui.Warn("排序号要填数字。"); _sort.Focus(); return false; }
            Args.Clear();
            Args["id"] = _新建 ? "0" : _id.ToString();
            Args["name"] = name;
            Args["code"] = code;
            Args["domain"] = _domain.Text.Trim();
            Args["sort_order"] = n.ToString();
            Args["status"] = _status.SelectedIndex == 0 ? "1" : "0";
            Args["remark"] = _remark.Text.Trim();
            // Uses the same pattern as the picker's CustomFormat, so seconds are dropped.
            Args["expire_at"] = _expire.Checked ? _expire.Value.ToString("yyyy-MM-dd HH:mm") : "";
            return true;
        }
    }

    /// <summary>系统设置（系统参数、管理员账号、数据字典、操作日志、数据备份）。</summary>
    public sealed class SystemPage : UserControl, IRefreshable
    {
        private readonly string _角色;
        private Panel _tabs;
        private Panel _body;
        private FlowLayoutPanel _tabBar;
        private Control _cur;
        private int _index;
        private readonly List<Button> _buttons = new List<Button>();
        private readonly Dictionary<string, Control> _panes = new Dictionary<string, Control>();
        private readonly List<int> _可见 = new List<int>();   // 可见页在 页键 中的序号

        /// <summary>
        /// The three arrays are parallel by index. An empty role list in 页权限 means the tab has no
        /// role restriction.
        /// </summary>
        private static readonly string[] 页键 = { "settings", "admin", "dict", "log", "backup" };
        private static readonly string[] 页名 = { "系统参数", "管理员账号", "数据字典", "操作日志", "数据备份" };
        private static readonly string[][] 页权限 =
        {
            new[] { "系统管理员" }, // 系统参数
            new string[] { },       // 管理员账号：所有角色可进
            new[] { "系统管理员" }, // 数据字典
            new string[] { },       // 操作日志：所有角色可进
            new[] { "系统管理员" }, // 数据备份
        };

        public SystemPage(string 角色)
        {
            _角色 = 角色;
            // An empty 角色 turns filtering off, so all five tabs show.
            var filterByRole = 角色 != "";
            for (var i = 0; i < 页键.Length; i++)
            {
                var roles = 页权限[i];
                // For example, role 系统管理员 keeps all five indices. Any other non-empty role keeps
                // only 1 and 3, whose role lists are empty.
                if (!filterByRole || roles.Length == 0 || Array.IndexOf(roles, 角色) >= 0) _可见.Add(i);
            }

            // No tab is selected here. The first pane is created when RefreshData is first called.
            BuildUi();
        }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;
            _body = new Panel();
            _body.Dock = DockStyle.Fill;
            _body.BackColor = Ui.PageBg;
            // _body is added before the top bar. With WinForms docking, the later-added Top bar
            // claims its 44 px first and _body fills what remains.
            Controls.Add(_body);
            BuildTabs();
        }

        private void BuildTabs()
        {
            // 文字按钮页签；宽度随内容走
            _tabs = Ui.Bar(44);
            _tabs.Dock = DockStyle.Top;

            _tabBar = new FlowLayoutPanel();
            _tabBar.Dock = DockStyle.Fill;
            _tabBar.FlowDirection = FlowDirection.LeftToRight;
            _tabBar.WrapContents = false;
            _tabBar.BackColor = Ui.CardBg;
            _tabBar.Padding = new Padding(8, 7, 8, 0);

            for (var i = 0; i < _可见.Count; i++)
            {
                var b = new Button();
                b.Text = 页名[_可见[i]];
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.Font = Ui.FBody;
                b.Height = 30;
                b.Width = 页签宽(b.Text);
                b.Margin = new Padding(0, 0, 4, 0);
                b.Cursor = Cursors.Hand;
                // Tag holds the button's position in _可见 and _buttons, not its index in 页键.
                b.Tag = i;
                b.Click += (s, e) => Select((int)((Button)s).Tag);
                _tabBar.Controls.Add(b);
                _buttons.Add(b);
            }

            _tabs.Controls.Add(_tabBar);
            Controls.Add(_tabs);
        }

        private static int 页签宽(string 文字)
        {
            var 普通 = TextRenderer.MeasureText(文字, Ui.FBody).Width;
            var 加粗 = TextRenderer.MeasureText(文字, Ui.FBold).Width;   // 选中态加粗，按宽的那个留足
            return Math.Max(普通, 加粗) + 36;
        }

        /// <summary>
        /// Ignores positions outside _可见. Otherwise it restyles every button so only the chosen one
        /// is bold and highlighted, then shows its pane.
        /// </summary>
        private void Select(int index)
        {
            if (index < 0 || index >= _可见.Count) return;
            _index = index;
            for (var i = 0; i < _buttons.Count; i++)
            {
                var on = i == index;
                _buttons[i].BackColor = on ? PagerBar.选中底色 : Ui.CardBg;
                _buttons[i].ForeColor = on ? Ui.Primary : Ui.TextMuted;
                _buttons[i].Font = on ? Ui.FBold : Ui.FBody;
            }

            // Maps the button position through _可见 to reach the fixed page key.
            var key = 页键[_可见[index]];
            Control pane;
            // Each key's pane is created once and reused, so it keeps its state across tab
            // switches.
            if (!_panes.TryGetValue(key, out pane))
            {
                pane = Create(key);
                _panes[key] = pane;
            }

            _body.SuspendLayout();
            // Clear only detaches the previous pane without disposing it, which lets the cached
            // instance be added again later.
            _body.Controls.Clear();
            pane.Dock = DockStyle.Fill;
            _body.Controls.Add(pane);
            _body.ResumeLayout();
            _cur = pane;
            var r = pane as IRefreshable;
            // Refreshes on every switch, including the first creation.
            if (r != null) r.RefreshData();
        }

        private Control Create(string key)
        {
            switch (key)
            {
                case "admin": return new AdminPane();
                case "dict": return new DictPane();
                case "log": return new LogPane(_角色);
                case "backup": return new BackupPane();
                // Covers "settings" and any unmatched key.
                default: return new SettingsPane();
            }
        }

        public void RefreshData()
        {
            // Before any pane is shown, this selects the remembered position, initially 0, which
            // creates and refreshes the first visible tab. After that, only the current pane
            // refreshes.
            if (_cur == null) { Select(_index); return; }
            var r = _cur as IRefreshable;
            if (r != null) r.RefreshData();
        }
    }

    internal sealed class PagerBar : Panel
    {
        /// <summary>
        /// Background used by SystemPage to mark the selected tab button.
        /// </summary>
        internal static Color 选中底色 { get { return Ui.PrimarySoft; } }

        public readonly Label Count = new Label();
        public readonly Button Prev = new Button();
        public readonly Button Next = new Button();
        public readonly Label Page = new Label();
        public readonly TileCombo PageSize = new TileCombo();

        public PagerBar()
        {
            Dock = DockStyle.Bottom;
            Height = 52;
            BackColor = Ui.CardBg;

            var right = new FlowLayoutPanel();
            right.Dock = DockStyle.Right;
            // With right-to-left flow, the first control added sits at the right edge, so Next is
            // rightmost.
            right.FlowDirection = FlowDirection.RightToLeft;
            right.WrapContents = false;
            right.Width = 480;   // 每页下拉最窄 120，400 放不下整行
            right.Padding = new Padding(0, 11, 14, 0);
            right.BackColor = Ui.CardBg;
            Controls.Add(right);

            Next.Text = "下一页"; Next.Width = 76; Next.Height = 30; Next.Margin = new Padding(6, 0, 0, 0);
            right.Controls.Add(Next);
            Page.AutoSize = true; Page.Font = Ui.FBody; Page.ForeColor = Ui.TextMain;
            Page.Margin = new Padding(12, 5, 12, 0);
            right.Controls.Add(Page);
            Prev.Text = "上一页"; Prev.Width = 76; Prev.Height = 30; Prev.Margin = new Padding(0, 0, 0, 0);
            right.Controls.Add(Prev);
            var pageSizeTitle = Ui.Muted("每页"); pageSizeTitle.AutoSize = true; pageSizeTitle.Margin = new Padding(16, 5, 6, 0);
            right.Controls.Add(pageSizeTitle);
            PageSize.Font = Ui.FBody;
            PageSize.DropDownStyle = ComboBoxStyle.DropDownList;
            PageSize.Width = 70;
            PageSize.Margin = new Padding(0, 0, 0, 0);
            right.Controls.Add(PageSize);

            Count.Font = Ui.FSmall;
            Count.ForeColor = Ui.TextMuted;
            Count.AutoSize = true;
            Count.Left = 16;
            Count.Top = 18;
            Controls.Add(Count);

            var line = new Panel();
            line.Dock = DockStyle.Top;
            line.Height = 1;
            line.BackColor = Ui.Line;
            Controls.Add(line);

            FillSizes();
        }

        public void FillSizes()
        {
            // The guard makes repeated calls harmless, so the four sizes are added only once.
            if (PageSize.Items.Count > 0) return;
            var sizes = new[] { 20, 30, 50, 100 };
            foreach (var n in sizes) PageSize.Items.Add(n.ToString());
            // Selects 20 by default.
            PageSize.SelectedIndex = 0;
        }

        public int Limit()
        {
            int n = 0;
            // Falls back to 20 when nothing is selected or the item is not a positive integer.
            if (PageSize.SelectedItem != null && int.TryParse(PageSize.SelectedItem.ToString(), out n) && n > 0) return n;
            return 20;
        }

        public void Update(int page, int limit, int total, int shown)
        {
            // For example, 45 rows at 20 per page gives (45 + 19) / 20 = 3 pages. A total of zero
            // or less still shows 1 page.
            var pages = total <= 0 ? 1 : (total + limit - 1) / limit;
            Page.Text = "第 " + page + " / " + pages + " 页";
            // The on-page count appears only when it is positive and differs from the total. For
            // example, page 3 of 45 rows with 5 shown adds "本页 5 条".
            Count.Text = "共 " + total + " 条" + (shown > 0 && shown != total ? "，本页 " + shown + " 条" : "");
            // On page 1 of 3, Prev is disabled; on page 3 of 3, Next is disabled.
            Prev.Enabled = page > 1;
            Next.Enabled = page < pages;
            var s = limit.ToString();
            // Selects the item equal to limit if one exists. A limit not in the list leaves the
            // current selection as it is.
            for (var i = 0; i < PageSize.Items.Count; i++)
            {
                if (PageSize.Items[i].ToString() == s)
                {
                    if (PageSize.SelectedIndex != i) PageSize.SelectedIndex = i;
                    break;
                }
            }
        }
    }
}
