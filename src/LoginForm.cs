/*
 * Login window that collects a server address, account and password, plus options to remember each
 * one and to allow self-signed certificates, and writes these choices into Api.I.Cfg. OnLoad fills
 * the controls from the saved config through 装填. OnShown starts a one-shot timer for 在线升级.查上次结果
 * and, if a saved token has not expired, calls Api.I.Me and closes with DialogResult.OK on
 * success. The test and login buttons both run ApplyInput first, which resolves the address with
 * 识别地址 and stores the remember flags. A successful DoLogin saves the config and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>登录页：服务器地址 + 账号密码。</summary>
    public sealed class LoginForm : Form
    {
        /// <summary>
        /// Created in BuildUi for the painted header and released in Dispose, since the form owns
        /// them.
        /// </summary>
        private Font _fTitle, _fLogo;

        private TextBox _server;
        private TextBox _user;
        private TextBox _pwd;
        private CheckBox _rememberServer;
        private CheckBox _rememberUser;
        private CheckBox _rememberPwd;
        private CheckBox _selfSigned;
        private Button _btnLogin;
        private Button _btnTest;
        private Label _status;
        private Label _addrHint;
        /// <summary>
        /// True while 装填 copies the config into the checkboxes, so their CheckedChanged handlers
        /// neither link the boxes to each other nor post status text.
        /// </summary>
        private bool _装填中;

        /// <summary>
        /// One-shot timer; its Tick handler stops and disposes it on the first tick.
        /// </summary>
        private Timer _启动定时;

        public LoginForm()
        {
            BuildUi();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_fTitle != null) { _fTitle.Dispose(); _fTitle = null; }
                if (_fLogo != null) { _fLogo.Dispose(); _fLogo = null; }
            }
            base.Dispose(disposing);
        }

        private void BuildUi()
        {
            Text = "村务管理系统 · 桌面端";
            ClientSize = new Size(420, 596);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Ui.CardBg;
            Font = Ui.FBody;
            Icon = 程序图标.取();

            _fTitle = new Font(Ui.FontName, 18, FontStyle.Bold);
            _fLogo = new Font(Ui.FontName, 17, FontStyle.Bold);

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 116;
            top.BackColor = Ui.Primary;
            top.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The gradient fills the whole header first; the logo, titles, bottom line and
                // update link are drawn over it in order.
                using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, top.Width + 1, top.Height + 1), Color.FromArgb(30, 106, 200), Color.FromArgb(10, 50, 108), 20f))
                    g.FillRectangle(b, 0, 0, top.Width, top.Height);
                Draw2D.Fill(g, new Rectangle(30, 32, 46, 46), 12, Color.White);
                Draw2D.Center(g, "村", _fLogo, Color.FromArgb(18, 88, 172), new Rectangle(30, 32, 46, 46));
                Draw2D.Left(g, "村务管理系统", _fTitle, Color.White, new Rectangle(92, 28, top.Width - 108, 32));
                Draw2D.Left(g, "Windows 桌面端  v" + Api.Version, Ui.FSmall, Color.FromArgb(220, 235, 252), new Rectangle(94, 66, top.Width - 110, 22));
                using (Pen lp = new Pen(Color.FromArgb(60, 8, 36, 78)))
                    g.DrawLine(lp, 0, top.Height - 1, top.Width, top.Height - 1);
                // The link rectangle comes from 检查更新区 for painting, cursor changes and clicks
                // alike, so all three always agree on where the link is.
                Rectangle r = 检查更新区(top);
                Draw2D.Center(g, "检查更新", Ui.FSmall, Color.White, r);
                using (Pen pen = new Pen(Color.FromArgb(150, 255, 255, 255)))
                    g.DrawLine(pen, r.Left + 10, r.Bottom - 3, r.Right - 10, r.Bottom - 3);
            };
            top.MouseMove += (s, e) => { top.Cursor = 检查更新区(top).Contains(e.Location) ? Cursors.Hand : Cursors.Default; };
            top.MouseClick += (s, e) =>
            {
                // Runs through Ui.Run, so the update check uses the same failure handling as the
                // other actions.
                if (检查更新区(top).Contains(e.Location)) Ui.Run(() => 在线升级.检查(true));
            };

            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            body.BackColor = Ui.CardBg;
            Controls.Add(body);
            // body is added before top; the later-added Top panel is docked first, so body fills
            // the space that remains below it.
            Controls.Add(top);

            body.Controls.Add(MakeLabel("服务器地址", 34, 22));
            _server = Ui.TextBox(252);
            _server.Left = 34;
            _server.Top = 44;
            body.Controls.Add(_server);

            _btnTest = Ui.Button("测试连接", false);
            _btnTest.Left = 298;
            _btnTest.Top = 42;
            _btnTest.Width = 88;
            _btnTest.Click += (s, e) => TestConnection();
            body.Controls.Add(_btnTest);

            _addrHint = new Label();
            _addrHint.Left = 34;
            _addrHint.Top = 68;
            _addrHint.Width = 352;
            _addrHint.Height = 18;
            _addrHint.Font = Ui.FSmall;
            _addrHint.ForeColor = Ui.Ok;
            _addrHint.AutoSize = false;
            _addrHint.Text = "";
            body.Controls.Add(_addrHint);

            body.Controls.Add(MakeLabel("登录账号", 34, 88));
            _user = Ui.TextBox(352);
            _user.Left = 34;
            _user.Top = 110;
            body.Controls.Add(_user);

            body.Controls.Add(MakeLabel("登录密码", 34, 152));
            _pwd = Ui.TextBox(352);
            _pwd.Left = 34;
            _pwd.Top = 174;
            // The password box masks its characters.
            _pwd.UseSystemPasswordChar = true;
            body.Controls.Add(_pwd);

            _rememberUser = 造勾("记住账号", 34);
            body.Controls.Add(_rememberUser);
            _rememberPwd = 造勾("记住密码", 130);
            body.Controls.Add(_rememberPwd);
            _rememberServer = 造勾("记住服务器", 226);
            body.Controls.Add(_rememberServer);

            _selfSigned = new CheckBox();
            _selfSigned.Text = "允许自签名证书（内网自建证书时勾选）";
            _selfSigned.Font = Ui.FBody;
            _selfSigned.ForeColor = Ui.TextMuted;
            _selfSigned.Left = 34;
            _selfSigned.Top = 234;
            _selfSigned.AutoSize = true;
            body.Controls.Add(_selfSigned);

            Label hintRemember = new Label();
            hintRemember.Text = "记住密码只在本机有效，多人共用一台电脑时请不要勾选。";
            hintRemember.Font = Ui.FSmall;
            hintRemember.ForeColor = Ui.TextMuted;
            hintRemember.Left = 34;
            hintRemember.Top = 258;
            hintRemember.Width = 352;
            hintRemember.Height = 18;
            hintRemember.AutoSize = false;
            body.Controls.Add(hintRemember);

            _btnLogin = Ui.Button("登 录", true);
            _btnLogin.Left = 34;
            _btnLogin.Top = 284;
            _btnLogin.Width = 352;
            _btnLogin.Height = 36;
            _btnLogin.Click += (s, e) => DoLogin();
            body.Controls.Add(_btnLogin);

            _status = new Label();
            _status.Left = 34;
            _status.Top = 328;
            _status.Width = 352;
            _status.Height = 44;
            _status.Font = Ui.FSmall;
            _status.ForeColor = Ui.TextMuted;
            _status.AutoSize = false;
            body.Controls.Add(_status);

            Label hint = new Label();
            hint.Text = "提示：服务器地址填打开网页端时地址栏里的那一段，例如 portal.example；不用管 http 还是 https，程序会自动试。如果服务器就在本村机房，填它的内网地址即可，例如 192.168.1.18:8899";
            hint.Font = Ui.FSmall;
            hint.ForeColor = Ui.TextMuted;
            hint.Left = 34;
            hint.Top = 376;
            hint.Width = 352;
            hint.Height = 86;
            hint.AutoSize = false;
            body.Controls.Add(hint);

            // Enter in any field triggers DoLogin.
            AcceptButton = _btnLogin;

            // Rule: remembering the password implies remembering the account, so checking this box
            // also checks 记住账号.
            _rememberPwd.CheckedChanged += (s, e) =>
            {
                if (_装填中) return;
                if (_rememberPwd.Checked && !_rememberUser.Checked)
                    _rememberUser.Checked = true;
                if (_rememberPwd.Checked)
                    SetStatus("已勾选「记住密码」：密码会加密存在本机，只在这台电脑上有效。", Ui.TextMuted);
                else
                    SetStatus("已取消「记住密码」，下次打开需要重新输密码。", Ui.TextMuted);
            };
            _rememberUser.CheckedChanged += (s, e) =>
            {
                if (_装填中) return;
                // The reverse half of the rule: clearing 记住账号 also clears 记住密码.
                if (!_rememberUser.Checked && _rememberPwd.Checked)
                    _rememberPwd.Checked = false;
            };
        }

        private CheckBox 造勾(string 文案, int left)
        {
            CheckBox k = new CheckBox();
            k.Text = 文案;
            k.Font = Ui.FBody;
            k.ForeColor = Ui.TextMain;
            k.Left = left;
            k.Top = 210;
            k.AutoSize = true;
            return k;
        }

        private Label MakeLabel(string text, int left, int top)
        {
            Label l = Ui.Label(text);
            l.Left = left;
            l.Top = top;
            l.ForeColor = Ui.TextMuted;
            return l;
        }

        private static Rectangle 检查更新区(Panel top)
        {
            // Example: if the text measures 56 px, w is 78 and, on a 420 px header, the link
            // starts at x = 420 - 78 - 16 = 326, y = 22.
            int w = Draw2D.Width("检查更新", Ui.FSmall) + 22;
            return new Rectangle(top.Width - w - 16, 22, w, 22);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Config is applied in OnLoad, after BuildUi has created every control that 装填 writes
            // to.
            装填(Api.I.Cfg);
        }

        internal void 装填(AppConfig c)
        {
            // Raised so the coupled checkboxes receive exactly the saved values, without the
            // CheckedChanged rules rewriting them.
            _装填中 = true;
            try
            {
                _server.Text = c.Server;
                _user.Text = c.UserName;
                _pwd.Text = c.Password;
                _rememberServer.Checked = c.RememberServer;
                _rememberUser.Checked = c.RememberUser;
                _rememberPwd.Checked = c.RememberPwd;
                _selfSigned.Checked = c.AllowSelfSigned;
            }
            finally
            {
                _装填中 = false;
            }
            if (c.Server != "")
                SetStatus("已记住上次的服务器地址，直接输账号密码登录即可。", Ui.TextMuted);
            // When the account is known but no password is stored, focus goes straight to the
            // password box.
            if (c.UserName != "" && _pwd.Text == "")
                _pwd.Focus();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Runs 在线升级.查上次结果 600 ms after the form first appears, rather than inside OnShown
            // itself.
            _启动定时 = new Timer();
            _启动定时.Interval = 600;
            _启动定时.Tick += (s, e2) =>
            {
                _启动定时.Stop();
                _启动定时.Dispose();
                在线升级.查上次结果();
            };
            _启动定时.Start();

            AppConfig c = Api.I.Cfg;
            // Auto-login needs both a saved server and a saved token.
            if (c.Server == "" || c.Token == "")
                return;
            // ExpireAt of 0 skips the expiry check; a positive value already behind Api.Now()
            // leaves the user on the login form.
            if (c.ExpireAt > 0 && c.ExpireAt < Api.Now())
                return;
            try
            {
                Application.UseWaitCursor = true;
                // Any exception from Me is caught below and the form stays open; on success,
                // DialogResult OK is set and the form closes.
                Api.I.Me();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception)
            {
                // 记住的登录过期了，留在登录页让他重输
            }
            finally
            {
                Application.UseWaitCursor = false;
            }
        }

        private void SetStatus(string text, Color color)
        {
            _status.ForeColor = color;
            _status.Text = text;
        }

        private bool ApplyInput()
        {
            // These two flags are written to the config before the address is resolved.
            Api.I.Cfg.AllowSelfSigned = _selfSigned.Checked;
            Api.I.Cfg.RememberServer = _rememberServer.Checked;

            // Only for a non-empty address without a scheme: the status is set, and DoEvents
            // repaints it before 识别地址 runs on this thread.
            if (!Api.写了协议(_server.Text) && _server.Text.Trim() != "")
            {
                SetStatus("正在识别服务器地址（先试 https，不通再回落 http）…", Ui.TextMuted);
                Application.DoEvents();
            }

            string 识别提示;
            // 识别地址 returns the resolved address and, through 识别提示, the text shown under the
            // address box.
            string 识别结果 = Api.I.识别地址(_server.Text, out 识别提示);
            if (识别结果 == "")
            {
                Ui.Warn("请先填写服务器地址。\r\n\r\n就是打开网页端时地址栏里那一段，例如 portal.example。\r\n如果服务器在本村机房，也可以填它的内网地址，例如 192.168.1.18:8899\r\n\r\n（http 还是 https 不用自己写，程序会自动试）");
                _server.Focus();
                return false;
            }
            // The resolved address replaces both the config value and the text box, so the user
            // sees the address that will actually be used.
            Api.I.Cfg.Server = 识别结果;
            _server.Text = 识别结果;
            _addrHint.Text = 识别提示;
            Api.I.Cfg.RememberUser = _rememberUser.Checked;
            Api.I.Cfg.RememberPwd = _rememberPwd.Checked;
            // Unchecked options also blank the stored account and password in the config right
            // away.
            if (!_rememberUser.Checked) Api.I.Cfg.UserName = "";
            if (!_rememberPwd.Checked) Api.I.Cfg.Password = "";
            return true;
        }

        private void TestConnection()
        {
            if (!ApplyInput()) return;
            SetStatus("正在连接…", Ui.TextMuted);
            _btnTest.Enabled = false;
            Dictionary<string, object> info = null;
            // Both a failed call and a null result count as failure.
            bool ok = Ui.Run(() => { info = Api.I.Ping(); });
            _btnTest.Enabled = true;
            if (!ok || info == null)
            {
                SetStatus("连接失败，请检查地址与服务器是否已启动。", Ui.Danger);
                return;
            }
            SetStatus(
                "连接成功：" + Json.Get(info, "site_name") +
                "　服务端版本 v" + Json.Get(info, "server_version"),
                Ui.Ok);
            // A successful test saves the config only when 记住服务器 is checked.
            if (_rememberServer.Checked)
                Api.I.Cfg.Save();
        }

        private void DoLogin()
        {
            if (!ApplyInput()) return;
            string user = _user.Text.Trim();
            // The account is trimmed but the password is not, so leading or trailing spaces stay
            // part of the password.
            string pwd = _pwd.Text;
            if (user == "")
            {
                Ui.Warn("请填写登录账号");
                _user.Focus();
                return;
            }
            if (pwd == "")
            {
                Ui.Warn("请填写登录密码");
                _pwd.Focus();
                return;
            }
            SetStatus("正在登录…", Ui.TextMuted);
            _btnLogin.Enabled = false;
            // The login button is disabled during the call and re-enabled afterwards, whatever the
            // outcome.
            bool ok = Ui.Run(() => { Api.I.Login(user, pwd); });
            _btnLogin.Enabled = true;
            if (!ok)
            {
                SetStatus("登录失败，请核对账号密码。", Ui.Danger);
                return;
            }
            // After a successful login, the account and password are stored only when their boxes
            // are checked, and the config is saved in every case.
            Api.I.Cfg.UserName = _rememberUser.Checked ? user : "";
            Api.I.Cfg.Password = _rememberPwd.Checked ? pwd : "";
            Api.I.Cfg.Save();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
