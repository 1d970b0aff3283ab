/*
 * Main window of the program: it builds a header, a collapsible sidebar menu and a content panel,
 * then fills them from the server through Api.I. The constructor only builds the controls. OnLoad
 * then reads the login identity before the module list, because 建菜单 checks the role in _me to
 * decide whether to add the 分站管理 item. Choosing a menu button shows a page that is created once
 * per key and cached in _pages, and list schemas are cached in _schemas. Switching site or theme
 * disposes those caches and rebuilds, and SessionExpired tells a forced logout apart from a
 * voluntary one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Talvira
{
    //主界面：界面骨架、导航菜单与身份信息；各功能页都做成一页挂进内容区。
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Sidebar widths in pixels: 200 shows icon and text, 68 is the icon-only mode; 布置侧栏
        /// applies one of them to the panel, every button and every group label.
        /// </summary>
        const int 侧栏宽 = 200;
        const int 侧栏窄 = 68;

        /// <summary>
        /// Set by OnSessionExpired and reset by Quit; CreatePage also reads it to stay silent about
        /// a missing schema once the session is gone.
        /// </summary>
        public bool SessionExpired; //被顶号时true

        //菜单里的键（同时是缓存/打开页面的键）
        const string HomeKey = "__home__";
        /// <summary>
        /// These keys share one namespace with the module keys sent by the server, in the nav
        /// button Tag, _pages and _schemas; CreatePage tests the fixed keys first, so a server
        /// module using the same key would open the fixed page.
        /// </summary>
        const string HouseholdKey = "__household__";
        const string ReportKey = "__report__";
        const string TemplateKey = "__template__";
        const string PhotoKey = "__photo__";
        const string ImportKey = "__import__";
        const string ParamKey = "__param__";
        const string SystemKey = "__system__";
        const string SiteKey = "__site__"; //分站管理：只有总站管理员能看见

        Panel _header, _nav, _content;
        FlowLayoutPanel _navList;
        Pill _who, _where;
        Button _btnSite, _btnPwd, _btnQuit, _btnUpdate;
        System.Windows.Forms.Timer _updateTimer;
        TileButton _btnTheme;
        System.Windows.Forms.Timer _themeTimer;
        /// <summary>
        /// Last selected menu button; 重建界面 reads its Tag to reopen the same page, and ShowPage
        /// clears it when that page could not be created.
        /// </summary>
        Button _activeNav;
        readonly List<Button> _navButtons = new List<Button>();
        readonly List<Label> _navGroups = new List<Label>();
        readonly ToolTip _navTip = new ToolTip();
        /// <summary>
        /// Page controls by menu key; hidden pages stay alive here and are only disposed on a site
        /// switch or a theme rebuild.
        /// </summary>
        readonly Dictionary<string, Control> _pages = new Dictionary<string, Control>();
        readonly Dictionary<string, ModuleInfo> _schemas = new Dictionary<string, ModuleInfo>();
        readonly List<Dictionary<string, object>> _moduleList = new List<Dictionary<string, object>>(); //服务器下发的名册类型（有则按此渲染菜单）
        /// <summary>
        /// Filled only for the 系统管理员 role; its size decides whether the site switch button is
        /// shown.
        /// </summary>
        readonly List<object> _siteList = new List<object>();
        /// <summary>
        /// Starts as an empty dictionary so role and name lookups have something to read before
        /// LoadIdentity succeeds.
        /// </summary>
        Dictionary<string, object> _me = new Dictionary<string, object>();
        /// <summary>
        /// Current compact state; 布置侧栏 compares against it so repeated resizes with the same answer
        /// do no layout work.
        /// </summary>
        bool _紧凑;

        public MainForm()
        {
            // BuildUi is called again by 重建界面 after every old control has been disposed.
            BuildUi();
        }

        //构建整张界面（头部、可收起的侧栏、内容区）
        void BuildUi()
        {
            Text = "村务管理系统";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(960, 620);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.PageBg;
            Font = Ui.FBody;
            Icon = 程序图标.取();

            // ---- 头部 ----
            _header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Ui.HeaderBg, Padding = new Padding(18, 0, 18, 0) };
            //圆角徽标 + 「村」字
            Panel 徽标 = new Panel();
            // A new font is made on each BuildUi and is kept alive by the paint handler below.
            Font 标志字 = new Font(Ui.FontName, 14, FontStyle.Bold);
            徽标.Width = 34; 徽标.Height = 34; 徽标.Left = 18; 徽标.Top = 14;
            徽标.BackColor = Ui.HeaderBg;
            徽标.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The fill covers 0–33 inside a 34-pixel panel with corner radius 9, so the
                // anti-aliased edge stays inside the panel.
                Draw2D.Fill(e.Graphics, new Rectangle(0, 0, 33, 33), 9, Ui.Primary);
                Draw2D.Center(e.Graphics, "村", 标志字, Color.White, new Rectangle(0, 0, 34, 34));
            };
            _header.Controls.Add(徽标);
            _header.Controls.Add(new Label { Text = "村务管理系统", Font = Ui.FH1, ForeColor = Ui.TextMain, AutoSize = true, Left = 64, Top = 19 });

            // Right-to-left flow: the first control added sits at the far right, so from the right
            // the order is quit, password, site, update, theme, name pill, site pill.
            FlowLayoutPanel right = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Ui.HeaderBg, Padding = new Padding(0, 17, 0, 0)
            };
            _btnQuit = HeaderButton("退出登录", "logout"); _btnQuit.Click += delegate { Quit(); };
            right.Controls.Add(_btnQuit);
            _btnPwd = HeaderButton("修改密码", "lock"); _btnPwd.Click += delegate { ChangePassword(); };
            right.Controls.Add(_btnPwd);
            // Starts hidden; 应用身份 shows it only for an administrator who has more than one site.
            _btnSite = HeaderButton("切换分站", "swap"); _btnSite.Visible = false; _btnSite.Click += delegate { SwitchSite(); };
            right.Controls.Add(_btnSite);
            _btnUpdate = HeaderButton("检查更新", "refresh");
            // The manual check passes true; the delayed automatic check in OnLoad passes false.
            _btnUpdate.Click += delegate { Ui.Run(delegate { 在线升级.检查(true); }); };
            right.Controls.Add(_btnUpdate);
            // The width of 96 only holds until 更新主题按钮 recomputes it from the mode name.
            _btnTheme = HeaderButton("自动", "sun"); _btnTheme.Width = 96; _btnTheme.Click += delegate { 切主题(); };
            right.Controls.Add(_btnTheme);
            _who = new Pill(); _who.配色(Ui.PillBg, Ui.PillText); _who.Margin = new Padding(10, 1, 0, 0);
            right.Controls.Add(_who);
            _where = new Pill(); _where.配色(Ui.PillAccentBg, Ui.PillAccentText); _where.用字(Ui.FBold); _where.Margin = new Padding(10, 1, 0, 0);
            right.Controls.Add(_where);
            _header.Controls.Add(right);
            _header.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Ui.BorderSoft });

            // ---- 侧栏 ----
            _nav = new Panel { Dock = DockStyle.Left, Width = 侧栏宽, BackColor = Ui.NavBg };
            _navList = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, BackColor = Ui.NavBg, Padding = new Padding(0, 10, 0, 16)
            };
            _nav.Controls.Add(_navList);
            Ui.美化滚动条(_navList);

            // ---- 内容区 ----
            _content = new Panel { Dock = DockStyle.Fill, BackColor = Ui.PageBg, Padding = new Padding(16, 12, 16, 16) };

            // WinForms docks in reverse of add order, so the header added last takes the full top
            // width first, the sidebar takes the left edge below it, and the content fills what is
            // left.
            Controls.Add(_content);
            Controls.Add(_nav);
            Controls.Add(_header);
            Ui.盯住新增控件(this);
        }

        /// <summary>
        /// Width is the measured text width plus 58 pixels for icon and padding, e.g. text
        /// measuring 56 px gives a 114 px button.
        /// </summary>
        TileButton HeaderButton(string text, string icon)
        {
            return new TileButton
            {
                Text = text,
                Icon = icon,
                Kind = ButtonKind.Ghost,
                Font = Ui.FBody,
                Height = 30,
                Width = Draw2D.Width(text, Ui.FBody) + 58,
                Margin = new Padding(8, 0, 0, 0)
            };
        }

        //启动后：看身份、拉菜单
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Static event: the form unsubscribes in OnFormClosed so the event does not keep
            // calling into a closed form.
            Ui.SessionExpired += OnSessionExpired;
            更新主题按钮();
            //自动档下每分钟看一次是否该换白天/黑夜
            _themeTimer = new System.Windows.Forms.Timer();
            _themeTimer.Interval = 60000;
            _themeTimer.Tick += delegate { 校准主题(); };
            _themeTimer.Start();
            // Identity must come first: the menu that LoadModules builds reads the role from _me.
            LoadIdentity();
            LoadModules();
            //稍等几秒，避开首屏加载，再在后台检查一次更新
            _updateTimer = new System.Windows.Forms.Timer();
            _updateTimer.Interval = 4000;
            // One-shot: the handler stops the timer before checking, so the background check runs
            // once, about 4 s after load.
            _updateTimer.Tick += delegate { _updateTimer.Stop(); 在线升级.检查异步(this, false); };
            _updateTimer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Ui.SessionExpired -= OnSessionExpired;
            if (_themeTimer != null) { _themeTimer.Stop(); _themeTimer.Dispose(); _themeTimer = null; }
            if (_updateTimer != null) { _updateTimer.Stop(); _updateTimer.Dispose(); _updateTimer = null; }
            base.OnFormClosed(e);
        }

        //窗口尺寸变了：窗口很窄时自动收成图标模式，否则菜单文字会被挤掉。
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Below 1180 px of client width the sidebar goes compact; passing false means nothing
            // happens unless the state actually flips.
            布置侧栏(ClientSize.Width < 1180, false);
        }

        void 布置侧栏(bool 窄, bool 强制)
        {
            // Guards resizes that arrive before BuildUi has created the sidebar.
            if (_nav == null) return;
            // 强制 skips the unchanged-state test; 建菜单 uses it after 重建界面 has reset _紧凑 to false and
            // BuildUi has laid out a full-width sidebar, so the real width is applied again.
            if (!强制 && 窄 == _紧凑) return;
            _紧凑 = 窄;
            int w = 窄 ? 侧栏窄 : 侧栏宽;
            _nav.Width = w;
            foreach (Button b in _navButtons)
            {
                b.Width = w;
                NavButton n = b as NavButton;
                if (n != null) n.紧凑 = 窄;
            }
            foreach (Label g in _navGroups)
            {
                g.Width = w;
                // Group headings are hidden in compact mode because a 68 px column has no room for
                // them.
                g.Visible = !窄;
            }
        }

        //拉当前登录者信息：自己是谁、属于哪个分站、能不能切换分站
        void LoadIdentity()
        {
            bool ok = Ui.Run(delegate { _me = Api.I.Me(); });
            // On failure the old _me and _siteList stay as they were and the pills are not
            // refreshed.
            if (!ok) return;
            if (Json.Get(_me, "role") == "系统管理员")
            {
                // The result of this call is not checked; 应用身份 just uses whatever _siteList holds
                // afterwards.
                Ui.Run(delegate
                {
                    _siteList.Clear();
                    _siteList.AddRange(Api.I.Sites());
                });
            }
            else _siteList.Clear();
            应用身份();
        }

        //按 _me 刷新小圆角里的显示
        void 应用身份()
        {
            if (_who == null) return;
            string realname = Json.Get(_me, "realname");
            // Falls back to the user name, e.g. an empty realname, username "admin" and role
            // "系统管理员" show as "admin（系统管理员）".
            if (realname == "") realname = Json.Get(_me, "username");
            string role = Json.Get(_me, "role");
            string site = Json.Get(_me, "site_name");

            _who.Text = realname + (role == "" ? "" : "（" + role + "）");
            // An empty site_name is shown as 总站.
            _where.Text = site == "" ? "总站" : site;
            _who.Visible = true;
            // With a single site there is nothing to switch to, so the button also needs at least
            // two entries.
            if (_btnSite != null) _btnSite.Visible = role == "系统管理员" && _siteList.Count > 1;
        }

        //从服务器取名册类型：有则动态拼菜单，取不到就不显示名册这一组。
        void LoadModules()
        {
            // Starts as an empty list so the Count test is safe even when the call fails before
            // assigning.
            List<object> modules = new List<object>();
            bool ok = Ui.Run(delegate { modules = Api.I.Modules(); });
            // On failure or an empty answer _moduleList keeps its current content, which is empty
            // at first load and after a site switch, so the roster group is left out; the menu is
            // built either way.
            if (ok && modules.Count > 0)
            {
                _moduleList.Clear();
                foreach (object m in modules) _moduleList.Add(Json.Obj(m));
            }
            建菜单(HomeKey);
        }

        /// <summary>
        /// 想选 is the key to reselect after rebuilding; if no button carries it, for example a
        /// module key the new site lacks, the first button (home) is selected.
        /// </summary>
        void 建菜单(string 想选)
        {
            _navList.Controls.Clear();
            _navButtons.Clear();
            _navGroups.Clear();
            _activeNav = null;

            AddGroup("总览");
            AddNav("首页看板", HomeKey);

            if (_moduleList.Count > 0)      //服务器下发→动态名册类型
            {
                AddGroup("人员与资产名册");
                foreach (Dictionary<string, object> m in _moduleList)
                {
                    string key = Json.Get(m, "key");
                    string label = Json.Get(m, "label");
                    // Entries without a key or a label are skipped and get no menu item.
                    if (key != "" && label != "") AddNav(label, key);
                }
            }

            AddGroup("村务档案"); AddNav("家庭户", HouseholdKey);
            AddNav("综合统计", ReportKey); AddNav("打印模板", TemplateKey); AddNav("照片档案", PhotoKey);
            AddGroup("数据与设置"); AddNav("批量导入", ImportKey); AddNav("默认参数", ParamKey);
            AddNav("系统管理", SystemKey);
            if (Json.Get(_me, "role") == "系统管理员") AddNav("分站管理", SiteKey);
            布置侧栏(ClientSize.Width < 1180, true);

            Button pick = null;
            // Each button's Tag holds its menu key, set in AddNav.
            foreach (Button b in _navButtons) if (b.Tag != null && (string)b.Tag == 想选) { pick = b; break; }
            SelectNav(pick ?? (_navButtons.Count > 0 ? _navButtons[0] : null));
        }

        void AddGroup(string text)
        {
            Label g = Ui.NavGroupLabel(text);
            // Width and visibility follow the sidebar's current state, so a group added while
            // compact is created hidden.
            g.Width = _nav.Width;
            g.Visible = !_紧凑;
            _navGroups.Add(g);
            _navList.Controls.Add(g);
        }

        //给每个菜单挑一个线条图标。
        static string 图标(string key)
        {
            if (key == HomeKey) return "home";
            if (key == HouseholdKey) return "house";
            // "land", ReportKey and any key beginning with "insurance" share the chart icon; the
            // IndexOf == 0 test is a prefix match, so "insurance_a" matches but "a_insurance" does
            // not.
            if (key == ReportKey || key == "land") return "chart";
            if (key == TemplateKey) return "printer";
            if (key == PhotoKey) return "photo";
            if (key == ImportKey) return "upload";
            if (key == ParamKey) return "sliders";
            if (key == SystemKey) return "gear";
            if (key == SiteKey) return "server";
            // These fixed server module keys get the people icon; any other unknown key falls
            // through to "list".
            if (key == "villager" || key == "party" || key == "disabled" || key == "retired" || key == "welfare") return "users";
            if (key != null && key.IndexOf("insurance") == 0) return "chart";
            return "list";
        }

        //菜单项是平铺整宽的块状按钮（NavButton）
        void AddNav(string text, string key)
        {
            NavButton b = Ui.Nav(text, 图标(key));
            b.Width = _nav.Width;
            b.紧凑 = _紧凑;
            b.Margin = new Padding(0);
            b.Tag = key;
            // The handler captures this button, so each click selects its own item.
            b.Click += delegate { SelectNav(b); };
            //收起时列是窄的，文字会被裁掉；把名字放进提示里，鼠标停一下就看得到
            _navTip.SetToolTip(b, text);
            _navButtons.Add(b);
            _navList.Controls.Add(b);
        }

        void SelectNav(Button b)
        {
            if (b == null) return;
            _activeNav = b;
            Highlight(b);
            // Trim removes surrounding spaces from the button text before it becomes the page
            // title and window caption.
            ShowPage((string)b.Tag, b.Text.Trim());
        }

        void Highlight(Button b)
        {
            foreach (Button x in _navButtons)
            {
                x.Font = object.ReferenceEquals(x, b) ? Ui.FBold : Ui.FNav;
                NavButton nb = x as NavButton;
                if (nb != null) nb.选中 = object.ReferenceEquals(nb, b);
            }
        }

        void ShowPage(string key, string title)
        {
            Control page;
            // A page is created at most once per key until SwitchSite or 重建界面 clears the cache.
            if (!_pages.TryGetValue(key, out page))
            {
                page = CreatePage(key, title);
                if (page == null) //数据没取到：不缓存空页，下次再试
                {
                    // The highlight has already moved to this button; clearing _activeNav makes
                    // 重建界面 fall back to home instead of reopening a page that failed.
                    if (_activeNav != null && _activeNav.Tag != null && (string)_activeNav.Tag == key) _activeNav = null;
                    return;
                }
                _pages[key] = page;
            }
            _content.SuspendLayout();
            foreach (PageHeader h in _content.Controls.OfType<PageHeader>().ToList()) h.Dispose();   //页头每次新建，旧的释放掉；页面本身留在缓存里
            // Clear only detaches the cached page; it stays alive in _pages for the next visit.
            _content.Controls.Clear();
            PageHeader head = Ui.PageHeader(title, 页面说明(key, title));   //页头：标题加一行说明
            page.Dock = DockStyle.Fill;
            _content.Controls.Add(page);
            _content.Controls.Add(head);
            _content.ResumeLayout();
            IRefreshable r = page as IRefreshable;
            // Every visit refreshes data, including pages taken from the cache.
            if (r != null) r.RefreshData();
            Ui.美化整棵树(page); //兜底：动态建出来的滚动条在这里统一换成对话框里那种样式
            Text = "村务管理系统 - " + title;
        }

        string 页面说明(string key, string title)
        {
            if (key == HomeKey) return "全村人口、党员、土地与补贴的总览";
            if (key == HouseholdKey) return "以户为单位的台账，一户一行，可查询、导出与套打";
            if (key == ReportKey) return "按小组、性别、年龄等口径汇总统计并导出";
            if (key == TemplateKey) return "打印模板的正文与版式设置，预览与套打都在本机完成";
            if (key == PhotoKey) return "照片档案的上传、归档与查看，支持看大图";
            if (key == ImportKey) return "用 Excel 批量导入或更新名册数据，导入前会先校验";
            if (key == ParamKey) return "村名、落款、打印默认值等系统参数";
            if (key == SystemKey) return "账号、数据字典、操作日志与数据备份";
            if (key == SiteKey) return "分站的建站、开通与到期管理";
            // The generic description covers every server-defined roster key not listed above.
            return "查询、录入、导出与套打证明，可按小组与状态筛选";
        }

        //固定页面直接返回；名册类型走schema，取不到时提示并返回 null。
        Control CreatePage(string key, string title)
        {
            switch (key)
            {
                case HomeKey: return new DashboardPage(this);
                case HouseholdKey: return new HouseholdPage();
                case ReportKey: return new ReportPage();
                case TemplateKey: return new TemplatePage(this);
                case PhotoKey: return new PhotoPage();
                case ImportKey: return new ImportPage();
                case ParamKey: return new ParamPage();
                // The role is passed once when the page is built; because the page is cached, a
                // new role only reaches it after the cache is cleared.
                case SystemKey: return new SystemPage(当前角色());
                case SiteKey: return new SitePage();
            }

            ModuleInfo md = Schema(key);
            if (md == null)
            {
                // No warning is shown once SessionExpired is set; null goes back so ShowPage does
                // not cache anything.
                if (!SessionExpired) Ui.Warn("没能取到「" + title + "」的字段定义，请检查服务器版本是否太旧（需要支持名册元数据下发）。");
                return null;
            }
            // All dynamic keys need a schema first; insurance keys and "land" get a FarmPage built
            // from it, "bank" gets a BankPage that does not take it, and everything else gets the
            // generic ListPage.
            if (ModuleRoute.IsInsurance(key) || key == "land") return new FarmPage(md);
            if (key == "bank") return new BankPage();
            return new ListPage(this, md);
        }

        public string 当前角色() { return Json.Get(_me, "role"); }

        //取字段定义并缓存。可以多次取同一个key。
        public ModuleInfo Schema(string key)
        {
            // A second request for a key already cached returns the same ModuleInfo without
            // calling the server.
            if (_schemas.ContainsKey(key)) return _schemas[key];
            ModuleInfo info = null;
            bool ok = Ui.Run(delegate { info = ModuleInfo.From(Api.I.Schema(key)); });
            // Failures and schemas with an empty Key are not cached, so the next call asks the
            // server again.
            if (!ok || info == null || info.Key == "") return null;
            _schemas[key] = info;
            return info;
        }

        void Quit()
        {
            if (!Ui.Confirm("确定要退出登录吗？")) return;
            // The server logout result is ignored; the window closes either way.
            Ui.Run(delegate { Api.I.ServerLogout(); });
            // Marks this as a voluntary logout, in contrast to OnSessionExpired.
            SessionExpired = false;
            Close();
        }

        //切换分站。
        void SwitchSite()
        {
            if (_siteList.Count == 0) return;
            List<string> values = new List<string>();
            List<string> texts = new List<string>();
            // The current site is preselected in the radio list.
            int cur = Json.GetInt(_me, "site_id", 0);
            foreach (object o in _siteList)
            {
                Dictionary<string, object> m = Json.Obj(o);
                int id = Json.GetInt(m, "id", 0);
                string name = Json.Get(m, "name");
                // Expired sites stay in the list and can still be picked; they only get a suffix.
                if (Json.GetBool(m, "expired", false)) name += "（已到期）";
                values.Add(id.ToString());
                texts.Add(name);
            }
            string pick = Ui.RadioList("选择要进入的村（分站）", values, texts, cur.ToString());
            if (string.IsNullOrEmpty(pick)) return;
            int target = 0;
            // A cancelled dialog or a non-numeric value leaves everything unchanged.
            if (!int.TryParse(pick, out target)) return;

            bool ok = Ui.Run(delegate { Api.I.SwitchSite(target); });
            if (!ok) return;
            //换了站就要重建：字段定义、码表、当前身份都可能不一样
            _schemas.Clear();
            foreach (Control p in _pages.Values) p.Dispose();
            _pages.Clear();
            _moduleList.Clear();
            // Tooltips are removed before the buttons are disposed.
            foreach (Button b in _navButtons) _navTip.SetToolTip(b, null);
            while (_navList.Controls.Count > 0) _navList.Controls[0].Dispose();
            _navList.Controls.Clear();
            _navButtons.Clear();
            _navGroups.Clear();
            _activeNav = null;
            // Identity first, then modules, matching OnLoad, because the rebuilt menu depends on
            // the new role.
            LoadIdentity();
            LoadModules();
        }

        //改登录密码。
        void ChangePassword()
        {
            // The using block disposes the dialog and its text boxes, including the typed
            // passwords.
            using (Form f = new Form())
            {
                f.Text = "修改登录密码";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false;
                f.ClientSize = new Size(380, 210);
                f.Font = Ui.FBody;
                f.BackColor = Ui.CardBg;
                Label l1 = Ui.Label("新密码（不少于 6 位）"); l1.Left = 24; l1.Top = 22; l1.ForeColor = Ui.TextMuted;
                f.Controls.Add(l1);
                TextBox p1 = Ui.TextBox(332); p1.Left = 24; p1.Top = 44; p1.UseSystemPasswordChar = true;
                f.Controls.Add(p1);
                Label l2 = Ui.Label("再输一次"); l2.Left = 24; l2.Top = 82; l2.ForeColor = Ui.TextMuted;
                f.Controls.Add(l2);
                TextBox p2 = Ui.TextBox(332); p2.Left = 24; p2.Top = 104; p2.UseSystemPasswordChar = true;
                f.Controls.Add(p2);
                Button ok = Ui.Button("确定修改", true); ok.Left = 182; ok.Top = 152; ok.Width = 84; ok.DialogResult = DialogResult.OK;
                Button cancel = Ui.Button("取消", false); cancel.Left = 280; cancel.Top = 152; cancel.Width = 76; cancel.DialogResult = DialogResult.Cancel;
                f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // Checks run after the dialog has closed, so a rejected entry means reopening it;
                // e.g. "12345" is refused for having five characters.
                if (p1.Text.Length < 6) { Ui.Warn("新密码不能少于 6 位。"); return; }
                if (p1.Text != p2.Text) { Ui.Warn("两次输入的密码不一致。"); return; }
                Dictionary<string, string> args = new Dictionary<string, string>();
                args["password"] = p1.Text; args["password2"] = p2.Text;
                // Both copies are sent, and success is reported only when Ui.Run reports the call
                // went through.
                bool done = Ui.Run(delegate { Api.I.Call("api/mobile.php", "password", args, true); });
                if (done) Ui.Info("密码已修改。其他设备上的登录已失效，需要重新登录；本机不受影响。");
            }
        }

        /// <summary>
        /// Raised through the static Ui.SessionExpired event that OnLoad subscribes to.
        /// </summary>
        void OnSessionExpired()
        {
            SessionExpired = true;
            // Uses Api.I.Logout rather than the ServerLogout call that Quit makes.
            Api.I.Logout();
            Close();
        }

        //点「主题」换到下一档。
        //只换颜色、不动任何数据，所有页面一起跟着变
        void 切主题()
        {
            // Each click moves to the next mode and saves it in the config.
            Ui.主题档 下一档 = Ui.下一档(Ui.当前档);

            Ui.应用主题(下一档, DateTime.Now);
            Api.I.Cfg.Theme = Ui.档值(下一档);
            Api.I.Cfg.Save();        //写回配置文件，下次启动沿用
            重建界面();
        }

        //自动档：到了该换深浅的时候就重建一次界面
        void 校准主题()
        {
            if (Ui.当前档 != Ui.主题档.自动) return;
            // When the dark or light choice for the current time equals the one already shown,
            // nothing happens, so the one-minute timer only rebuilds when the time of day crosses
            // a switch point.
            if (Ui.该用深色(Ui.当前档, DateTime.Now) == Ui.深色) return;
            Ui.应用主题(Ui.当前档, DateTime.Now);
            重建界面();
        }

        void 更新主题按钮()
        {
            if (_btnTheme == null) return;
            string 名 = Ui.档名(Ui.当前档);
            _btnTheme.Text = 名;
            _btnTheme.Icon = Ui.深色 ? "moon" : "sun";
            _btnTheme.Width = Draw2D.Width(名, Ui.FBody) + 58;
            _navTip.SetToolTip(_btnTheme, "界面主题：点一下切换「自动 / 白天 / 黑夜」\r\n自动 = 7:00 到 19:00 用白天，其余时间用黑夜\r\n当前：" + 名
                + (Ui.当前档 == Ui.主题档.自动 ? "（此刻按" + (Ui.深色 ? "黑夜" : "白天") + "显示）" : ""));
        }

        //整棵界面重画并回到当前菜单。
        //只改颜色值不够：很多地方是自己用 PageBg、TextMain 这类常量直接画的，
        //留下来的控件样式也是按当时的颜色配好的——推倒重来最省事，也最不容易漏。
        void 重建界面()
        {
            // Remembers the open menu key, or home when none is active.
            string 记下 = _activeNav != null && _activeNav.Tag != null ? (string)_activeNav.Tag : HomeKey;

            SuspendLayout();
            List<Control> 旧 = new List<Control>();
            foreach (Control c in Controls) 旧.Add(c);
            // Tooltips belong to buttons that are about to be disposed, so they are all dropped
            // first.
            _navTip.RemoveAll();
            Controls.Clear();
            foreach (Control c in 旧) c.Dispose();

            _navButtons.Clear();
            _navGroups.Clear();
            foreach (Control p in _pages.Values) p.Dispose();   //没显示着的缓存页也要释放
            _pages.Clear();           //页面也是按旧颜色配的，下次切过去会按新的重建
            _schemas.Clear();         //字段定义是纯数据，留着也行，清掉更省事
            _activeNav = null;
            // Reset so BuildUi's full-width sidebar matches this state and the forced layout in
            // 建菜单 applies the real width.
            _紧凑 = false;

            // Builds fresh header, sidebar and theme button instances; the two timers made in
            // OnLoad are not touched and keep running.
            BuildUi();
            // Reuses the _me and _siteList already loaded, with no server call.
            应用身份();
            建菜单(记下);
            // Must follow BuildUi, which created a new theme button with the default text.
            更新主题按钮();
            ResumeLayout(true);
        }

        //向服务器要一张带票据的网址，用默认浏览器打开
        public static bool OpenWebPage(string to)
        {
            string url = "";
            bool ok = Ui.Run(delegate { url = Api.I.WebTicket(to); });
            if (!ok || url == "")
            {
                // When Ui.Run itself reports failure, no extra warning is shown here.
                if (ok) Ui.Warn("没能取到打开网页所需的票据，请稍后重试。");
                return false;
            }
            try
            {
                System.Diagnostics.Process.Start(url);
                return true;
            }
            catch (Exception ex)
            {
                // The URL goes into the message so the user can open it by hand.
                Ui.Warn("没能打开浏览器：" + ex.Message + "\r\n\r\n可以手动在浏览器里访问：\r\n" + url);
                return false;
            }
        }

        //刷新当前显示的页面
        public void ReloadCurrent()
        {
            // ShowPage adds the page before its header, so the page is at index 0 of the content
            // panel.
            IRefreshable r = _content.Controls.Count > 0 ? _content.Controls[0] as IRefreshable : null;
            if (r != null) r.RefreshData();
        }
    }
}
