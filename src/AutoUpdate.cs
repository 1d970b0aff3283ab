/*
 * Checks the server for a newer desktop build and, when one exists, downloads it and swaps it in
 * for the running exe. 查 reads the version record and 检查 or 检查异步 pass it to 处理结果, which prompts
 * only when the build is newer. 开始升级 first checks that the exe's folder is writable, then shows
 * 升级窗 to download and verify the file into %TEMP%. It then writes a batch script that waits for
 * this process to exit, copies the new file over the exe and restarts it, and exits the app. If
 * the copy fails, the script leaves a marker file that 查上次结果 reports on the next launch.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace Talvira
{
    // ==========================================================
    // 在线升级（桌面端）—— 管理员发布新版本后，这里拉了就能换
    //
    // 机制：
    //   ① 向服务器查询更新信息（version_code/version_name/download_url/md5/force/note/size）；
    //   ② 有新版本时弹个小进度窗口下载新 .exe 到 %TEMP%，核对大小和 MD5，对上了才往下走；
    //   ③ 写一小段 %TEMP%\talvira-update-*.bat：等当前进程退出 -> 把旧 exe 覆盖掉 -> 重新启动；
    //      等待用 ping -n 2 127.0.0.1 代替 timeout；
    //   ④ 启动这个 bat，当前进程 Environment.Exit(0)。
    //
    // bat 覆盖失败时写 UPDATE_FAILED 到 %TEMP%\talvira-update.log，
    // 下次启动时由 查上次结果() 给一条 Ui.Warn —— 不静默吃掉错误。
    internal static class 在线升级
    {
        /// <summary>
        /// The batch script writes this marker under %TEMP% and 查上次结果 reads it from there, so both
        /// sides must use this same name.
        /// </summary>
        private const string 失败标记名 = "talvira-update.log";

        // 服务器返回的版本信息
        internal sealed class 版本信息
        {
            public bool 已发布;
            public int 序号;
            public bool 强制;
            public long 字节数;
            public string 版本号 = "";
            public string 下载地址 = "";
            public string 更新说明 = "";
            public string 校验值 = "";

            /// <summary>
            /// True only when the record counts as published and its number is above the number
            /// parsed from the running Api.Version, so an older or equal published build returns
            /// false.
            /// </summary>
            public bool 是新版
            {
                get { return 已发布 && 序号 > 算序号(Api.Version); }
            }
        }

        // 把 "1.2.34" 这类版本号算成一个序号，比大小很方便。
        // 2.0.2 < 2.0.10 —— 直接拿字符串比是错的。
        public static int 算序号(string 版本)
        {
            if (版本 == null) return 0;
            // Takes the first run of up to three dot-separated integers anywhere in the text, so
            // "v1.2" and "1.2.3-beta" both match; missing parts stay 0, and text with no digits
            // gives 0.
            var m = Regex.Match(版本, @"(\d+)(?:\.(\d+))?(?:\.(\d+))?");
            if (!m.Success) return 0;
            int a = 0, b = 0, c = 0;
            int.TryParse(m.Groups[1].Value, out a);
            if (m.Groups[2].Success) int.TryParse(m.Groups[2].Value, out b);
            if (m.Groups[3].Success) int.TryParse(m.Groups[3].Value, out c);
            // Weights are 10000/100/1, so minor and patch each take two decimal digits: "1.2.34"
            // gives 10234, "2.0.10" gives 20010 and "2.0.2" gives 20002.
            return a * 10000 + b * 100 + c;
        }

        // 向服务器拉一下桌面端版本信息。
        // 没有 version_code 时按 version_name 算序号；
        // enabled 为 true，或者版本号和下载地址都有，就算已发布。
        public static 版本信息 查()
        {
            var d = Api.I.DesktopVersion();
            var r = new 版本信息();
            r.版本号 = Json.Get(d, "version_name");
            r.下载地址 = Json.Get(d, "download_url");
            r.更新说明 = Json.Get(d, "note");
            r.校验值 = Json.Get(d, "md5");
            r.强制 = Json.GetBool(d, "force", false);
            r.字节数 = Json.GetInt(d, "size", 0);
            // A positive version_code from the server wins; otherwise the number is parsed from
            // version_name, so both sides are compared on the same scale only when the server's
            // code follows 算序号's weights.
            r.序号 = Json.GetInt(d, "version_code", 0);
            if (r.序号 <= 0) r.序号 = 算序号(r.版本号);
            bool 开启 = Json.GetBool(d, "enabled", false);
            // For example, enabled=false with a name of "1.3.0" and a non-empty URL still counts
            // as published; an empty name or URL without enabled does not.
            r.已发布 = 开启 || (r.版本号 != "" && r.下载地址 != "");
            return r;
        }

        // 同步形式：查询出错时把异常信息统一交给 处理结果。
        public static void 检查(bool 手动)
        {
            版本信息 结果 = null;
            string 错误 = "";
            try { 结果 = 查(); }
            catch (Exception ex) { 错误 = ex.Message; }
            处理结果(结果, 错误, 手动);
        }

        // 异步形式：在后台线程查询，结果回到界面线程处理，
        // 别让新版本的请求把界面本身拖慢。
        public static void 检查异步(Control 宿主, bool 手动)
        {
            // The query runs off the UI thread, and any exception is turned into the error text
            // that 处理结果 expects, so nothing escapes the thread.
            var 线 = new Thread(delegate()
            {
                版本信息 结果 = null;
                string 错误 = "";
                try { 结果 = 查(); }
                catch (Exception ex) { 错误 = ex.Message; }
                // The host may have closed while the request was running; then the result is
                // dropped and nothing is shown.
                if (宿主 == null || 宿主.IsDisposed || !宿主.IsHandleCreated) return;
                try
                {
                    宿主.BeginInvoke((Action)(delegate()
                    {
                        // Checked again on the UI thread because the host can be disposed between
                        // queuing the call and running it.
                        if (宿主.IsDisposed || !宿主.IsHandleCreated) return;
                        处理结果(结果, 错误, 手动);
                    }));
                }
                catch (Exception) { }
            });
            // A background thread does not keep the process alive if the app closes mid-request.
            线.IsBackground = true;
            线.Start();
        }

        /// <summary>
        /// Errors, no release and no newer version are reported only for a manual check; an
        /// automatic check stays silent unless there is something to install.
        /// </summary>
        private static void 处理结果(版本信息 v, string 错, bool 手动)
        {
            if (错 != "")
            {
                if (手动) Ui.Warn("检查更新失败：" + 错 + "\r\n\r\n如果一直这样，请确认这台电脑能正常访问服务器。");
                return;
            }
            if (v == null || !v.已发布)
            {
                if (手动) Ui.Info("服务端还没有发布新版本。\r\n\r\n当前版本：v" + Api.Version);
                return;
            }
            if (!v.是新版)
            {
                if (手动) Ui.Info("已经是最新版本（v" + Api.Version + "），无需升级。");
                return;
            }
            提示升级(v);
        }

        private static void 提示升级(版本信息 v)
        {
            var sb = new StringBuilder();
            sb.Append("发现新版本 v").Append(v.版本号).Append("（当前 v").Append(Api.Version).Append("）");
            if (v.更新说明.Trim() != "") sb.Append("\r\n\r\n更新内容：\r\n").Append(v.更新说明.Trim());
            if (v.字节数 > 0) sb.Append("\r\n\r\n安装包大小：").Append(化大小(v.字节数));
            // For a forced release the user is only informed and the upgrade starts without a
            // choice; otherwise it starts only if Confirm returns true.
            if (v.强制)
            {
                sb.Append("\r\n\r\n这是必须升级的版本，将立即开始升级。")
                  .Append("升级过程中程序会自动重启，请先保存正在填写的内容。");
                Ui.Info(sb.ToString());
                开始升级(v);
                return;
            }
            sb.Append("\r\n\r\n现在升级吗？升级过程中程序会自动重启，")
              .Append("请先保存正在填写的内容。");
            if (Ui.Confirm(sb.ToString())) 开始升级(v);
        }

        /// <summary>
        /// Below 1 MiB the size is shown in whole KB, never below 1: 0 bytes gives "1 KB" and 1536
        /// bytes gives "2 KB". From 1 MiB up it shows one decimal, e.g. 1572864 gives "1.5 MB".
        /// </summary>
        public static string 化大小(long 字节)
        {
            if (字节 >= 1024L * 1024)
                return Math.Round(字节 / 1048576.0, 1, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB";
            return Math.Max(1L, (long)Math.Round(字节 / 1024.0, MidpointRounding.AwayFromZero)) + " KB";
        }

        // -------------------- 下载 --------------------
        private sealed class 升级窗 : Form
        {
            private readonly string _版本, _地址, _新文件, _校验值;
            private readonly long _字节数;
            private Panel _条底, _条前;
            private Label _字;
            private Button _取消;
            private System.Windows.Forms.Timer _定时;
            private Thread _线;
            /// <summary>
            /// The download thread sets these flags and the UI timer reads them; _停 goes the other
            /// way, from the UI to the thread, to ask the loop to stop.
            /// </summary>
            private volatile bool _停, _好;
            private string _错 = "";

            public 升级窗(string 版本, string 地址, string 新文件, string 校验值, long 字节数)
            {
                _版本 = 版本; _地址 = 地址; _新文件 = 新文件; _校验值 = 校验值; _字节数 = 字节数;
                建界面();
            }

            private void 建界面()
            {
                Text = "正在升级"; Font = Ui.FBody;
                Icon = 程序图标.取();
                BackColor = Ui.CardBg; ForeColor = Ui.TextMain;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
                ClientSize = new Size(430, 168);

                var lab = new Label
                {
                    Text = "正在下载新版本 v" + _版本 + "…",
                    Font = Ui.FBold, ForeColor = Ui.TextMain, AutoSize = false,
                    Bounds = new Rectangle(24, 22, ClientSize.Width - 48, 24)
                };
                _条底 = new Panel
                {
                    BackColor = Ui.SoftBg,
                    Bounds = new Rectangle(24, 60, ClientSize.Width - 48, 12)
                };
                _条前 = new Panel { BackColor = Ui.Primary, Bounds = new Rectangle(1, 1, 0, 10) };
                _条底.Controls.Add(_条前);
                _字 = new Label
                {
                    Text = "正在连接服务器…", Font = Ui.FSmall, ForeColor = Ui.TextMuted,
                    AutoSize = false, Bounds = new Rectangle(24, 82, ClientSize.Width - 48, 22)
                };
                _取消 = Ui.Button("取消", false);
                _取消.Bounds = new Rectangle(ClientSize.Width - 24 - 92, 118, 92, 32);
                _取消.Click += delegate { 取消下载(); };

                Controls.Add(lab); Controls.Add(_条底); Controls.Add(_字); Controls.Add(_取消);
                _定时 = new System.Windows.Forms.Timer { Interval = 120 };
                _定时.Tick += 看门;
                // Closing the window by any means also asks the download thread to stop and halts
                // the polling timer.
                FormClosing += delegate { _停 = true; _定时.Stop(); };
            }

            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                // The download starts only once the window is on screen, and the 120 ms timer then
                // polls for the thread's outcome.
                _线 = new Thread(下载); _线.IsBackground = true; _线.Start();
                _定时.Start();
            }

            /// <summary>
            /// This only raises the stop flag; the window closes once the thread reports the
            /// resulting error and 看门 picks it up.
            /// </summary>
            private void 取消下载() { _停 = true; _字.Text = "正在取消…"; _取消.Enabled = false; }

            private void 下载()
            {
                FileStream 流 = null;
                Stream 源 = null;
                HttpWebResponse 响应 = null;
                try
                {
                    var 请求 = (HttpWebRequest)WebRequest.Create(_地址);
                    请求.UserAgent = "TalviraDesktop/" + Api.Version;
                    请求.Timeout = 20000;
                    请求.ReadWriteTimeout = 60000;
                    请求.KeepAlive = false;
                    请求.Proxy = null;
                    // Widens the process-wide TLS protocol list; if setting it throws, the error
                    // is ignored and the request uses whatever setting was already in place.
                    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch (Exception) { }
                    // 自签名只对登录的这台服务器放宽；安装包放在别处时证书照常校验
                    if (Api.I.Cfg.AllowSelfSigned && 请求.RequestUri.Host == new Uri(Api.I.Cfg.Server).Host)
                        请求.ServerCertificateValidationCallback = delegate(object a, System.Security.Cryptography.X509Certificates.X509Certificate b, System.Security.Cryptography.X509Certificates.X509Chain c, System.Net.Security.SslPolicyErrors d) { return d == SslPolicyErrors.None || d == SslPolicyErrors.RemoteCertificateChainErrors; };

                    // If the callback above was attached, it accepts a certificate with no errors
                    // or with chain errors only, so a host-name mismatch is still rejected.
                    响应 = (HttpWebResponse)请求.GetResponse();
                    long 总长 = 响应.ContentLength;
                    // ContentLength is -1 when the server sends no length, so the expected size
                    // from the version record is used for the progress bar instead.
                    if (总长 <= 0) 总长 = _字节数;
                    源 = 响应.GetResponseStream();
                    流 = new FileStream(_新文件, FileMode.Create, FileAccess.Write, FileShare.None, 81920);

                    var 缓冲 = new byte[81920];
                    long 总收 = 0;
                    int 读;
                    while ((读 = 源.Read(缓冲, 0, 缓冲.Length)) > 0)
                    {
                        // The stop flag is checked only after a read returns, so a cancel takes
                        // effect on the next chunk or when ReadWriteTimeout expires.
                        if (_停) throw new Exception("已取消下载。");
                        流.Write(缓冲, 0, 读);
                        总收 += 读;
                        报进度(总收, 总长);
                    }
                    // The file is closed before the size and MD5 checks so that 算MD5 can open it
                    // again for reading.
                    流.Close(); 流 = null;

                    // The size check runs only when the server gave a size; a mismatch reports
                    // both values through 化大小.
                    if (_字节数 > 0 && 总收 != _字节数)
                        throw new Exception("下载不完整（应有 " + 在线升级.化大小(_字节数) + "，实得 " + 在线升级.化大小(总收) + "）。");

                    if (_校验值 != "")
                    {
                        string md5值 = 算MD5(_新文件);
                        if (!md5值.Equals(_校验值, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("下载的文件校验不通过（可能在传输中损坏）。");
                    }
                    // _好 is set only after both checks pass; every failure goes to _错 instead, and
                    // 看门 reacts to whichever is set.
                    _好 = true;
                }
                catch (WebException ex)
                {
                    _错 = 网络提示(ex);
                }
                catch (Exception ex)
                {
                    _错 = ex.Message;
                }
                finally
                {
                    if (源 != null) { try { 源.Close(); } catch (Exception) { } }
                    if (流 != null) { try { 流.Close(); } catch (Exception) { } }
                    if (响应 != null) { try { 响应.Close(); } catch (Exception) { } }
                }
            }

            // 报进度 通知下载窗更新 —— 用 BeginInvoke（发后不管），不让下载线程等界面线程。
            private void 报进度(long 已收, long 总长)
            {
                // Progress arrives from the download thread; if the window is gone or its handle
                // not yet created, this update is skipped.
                if (this.IsDisposed || !this.IsHandleCreated) return;
                try { this.BeginInvoke((Action)(delegate() { 刷新(已收, 总长); })); }
                catch (Exception) { }
            }

            private void 刷新(long 已收, long 总长)
            {
                if (this.IsDisposed) return;
                int 百分比 = 0;
                // Example: 50 KB of 200 KB gives 25%; with the 382-px bar, the inner width is 380,
                // so the filled part becomes 95 px.
                if (总长 > 0) 百分比 = (int)Math.Min(100L, 已收 * 100 / 总长);
                int 宽 = Math.Max(0, _条底.ClientSize.Width - 2);
                _条前.Width = Math.Max(0, (int)(宽 * 百分比 / 100.0));
                _字.Text = 总长 > 0
                    ? "正在下载 " + 百分比 + "%　（" + 在线升级.化大小(已收) + " / " + 在线升级.化大小(总长) + "）"
                    : "正在下载 " + 在线升级.化大小(已收) + "…";
            }

            /// <summary>
            /// Runs on the UI thread every 120 ms; success closes with OK, and an error is shown
            /// first, then the window closes with Cancel, which 开始升级 treats as "stop".
            /// </summary>
            private void 看门(object sender, EventArgs e)
            {
                if (_好)
                {
                    _定时.Stop();
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                if (_错 != "")
                {
                    _定时.Stop();
                    Ui.Warn("下载失败：" + _错);
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            }

            /// <summary>
            /// Produces lowercase hex; the caller compares it to the server value
            /// case-insensitively, so either case works.
            /// </summary>
            private static string 算MD5(string 文件)
            {
                using (var 流 = File.OpenRead(文件))
                using (var md5 = MD5.Create())
                {
                    byte[] 摘要 = md5.ComputeHash(流);
                    var sb = new StringBuilder();
                    foreach (var 字节 in 摘要) sb.Append(字节.ToString("x2"));
                    return sb.ToString();
                }
            }

            /// <summary>
            /// Turns a timeout and an HTTP 404 into specific advice; any other web error is shown
            /// with its own message.
            /// </summary>
            private static string 网络提示(WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout)
                    return "下载超时，请稍后重试，或到登录页手动下载。";
                if (ex.Response != null)
                {
                    var r = ex.Response as HttpWebResponse;
                    if (r != null && r.StatusCode == HttpStatusCode.NotFound)
                        return "服务器上找不到安装包（404）。请联系系统管理员检查「桌面端升级」里填的下载地址。";
                }
                return ex.Message;
            }
        }

        // -------------------- 开始升级 + 收尾 --------------------
        private static void 开始升级(版本信息 v)
        {
            // Checked before downloading, so a read-only install folder fails at once instead of
            // after a download the script could not copy.
            string 正在跑 = Application.ExecutablePath;
            string 原因 = 能否写入(正在跑);
            if (原因 != "")
            {
                Ui.Warn("无法自动升级：" + 原因 + "\r\n\r\n请到登录页点「下载桌面端」手动下载新版本，把程序放到有写入权限的目录（例如 D 盘或桌面）再使用。");
                return;
            }

            // TickCount keeps repeated attempts for the same version from reusing the same temp
            // file name.
            string 新文件 = Path.Combine(Path.GetTempPath(),
                "talvira-desktop-" + v.版本号 + "-" + Environment.TickCount + ".exe");

            // 下载窗自己报错，这里只看成功与否
            var 窗 = new 升级窗(v.版本号, v.下载地址, 新文件, v.校验值, v.字节数);
            // 升级窗 has already shown its own error, so any non-OK result simply ends here.
            if (窗.ShowDialog() != DialogResult.OK) return;

            // An empty return means the script could not be written; the downloaded file is kept
            // and its path is shown to the user.
            string 脚本 = 写替换脚本(正在跑, 新文件);
            if (脚本 == "")
            {
                Ui.Warn("升级包已下载，但替换脚本没能创建，自动升级未完成。\r\n\r\n新版本已保存在：\r\n" + 新文件
                    + "\r\n\r\n可以关闭本程序后，用它手动替换原来的程序。");
                return;
            }

            // 直接以 bat 文件本身为启动目标，不显示窗口。
            // 包一层 try：启动失败时不退出，告诉用户新版 exe 保存在哪里，可以自己手动替换。
            try
            {
                // The .bat is started directly without the shell and without a window, so no
                // console flashes while it waits.
                var psi = new ProcessStartInfo();
                psi.FileName = 脚本;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Ui.Warn("升级脚本启动失败：" + ex.Message + "\r\n\r\n新版本已保存在：\r\n" + 新文件
                    + "\r\n\r\n可以关闭本程序后，用它手动替换原来的程序。");
                return;
            }
            // Exiting lets the script's tasklist loop see the process gone, which unlocks the exe
            // for the copy.
            Environment.Exit(0);
        }

        /// <summary>
        /// Returns "" when a probe file can be created and deleted next to the exe, and otherwise
        /// the reason as text.
        /// </summary>
        private static string 能否写入(string exe路径)
        {
            try
            {
                string dir = Path.GetDirectoryName(exe路径);
                if (dir == null || dir == "") return "找不到程序所在的目录。";
                string 探针 = Path.Combine(dir, ".cw_write_test_" + Environment.TickCount + ".tmp");
                File.WriteAllText(探针, "ok");
                File.Delete(探针);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        // 替换批处理脚本 —— 真正换新文件的地方：
        //   ① 用 tasklist 等正在跑的进程退出，每轮用 ping -n 2 127.0.0.1 >nul 代替 timeout 等一下；
        //   ② copy 覆盖旧 exe，失败就隔一下再试，最多 15 次；
        //   ③ 成功后 start 新的，删掉下载的文件和脚本自己；
        //   ④ 失败时写标记 UPDATE_FAILED 到 %TEMP%\talvira-update.log，
        //      让下次启动的 查上次结果() 能看到并反馈
        public static string 写替换脚本(string 当前exe, string 新文件)
        {
            string 脚本 = Path.Combine(Path.GetTempPath(), "talvira-update-" + Environment.TickCount + ".bat");
            // The script waits on this process ID, not on the exe name, so other running copies of
            // the program do not hold it up.
            int id = Process.GetCurrentProcess().Id;

            var sb = new StringBuilder();
            sb.Append("@echo off\r\n");
            sb.Append("rem wait for the running exe to exit, replace it, then restart it\r\n");
            sb.Append("setlocal\r\n");
            sb.Append("set \"OLD=").Append(当前exe).Append("\"\r\n");
            sb.Append("set \"NEW=").Append(新文件).Append("\"\r\n");
            sb.Append("set PID=").Append(id).Append("\r\n");
            sb.Append("set TRY=0\r\n");
            sb.Append(":wait\r\n");
            // find returns errorlevel 0 only if the PID appears in tasklist output, so "not
            // errorlevel 1" means the process is still running.
            sb.Append("tasklist /fi \"PID eq %PID%\" /nh 2>nul | find \"%PID%\" >nul\r\n");
            sb.Append("if not errorlevel 1 goto waiting\r\n");
            sb.Append("goto copy\r\n");
            sb.Append(":waiting\r\n");
            // ping -n 2 sends two echoes about a second apart, which gives roughly a one-second
            // pause per round.
            sb.Append("ping -n 2 127.0.0.1 >nul 2>nul\r\n");
            sb.Append("goto wait\r\n");
            sb.Append(":copy\r\n");
            // copy fails while the old exe is still locked; each failure adds one to TRY and waits
            // about a second before retrying.
            sb.Append("copy /y \"%NEW%\" \"%OLD%\" >nul 2>nul\r\n");
            sb.Append("if not errorlevel 1 goto done\r\n");
            sb.Append("set /a TRY+=1\r\n");
            // After 15 failed copies, roughly 15 seconds, the script gives up and goes to the
            // failure branch.
            sb.Append("if %TRY% geq 15 goto failed\r\n");
            sb.Append("ping -n 2 127.0.0.1 >nul 2>nul\r\n");
            sb.Append("goto copy\r\n");
            sb.Append(":done\r\n");
            // The new version starts from the original exe path, so shortcuts keep working; the
            // downloaded file is deleted afterwards.
            sb.Append("start \"\" \"%OLD%\"\r\n");
            sb.Append("del \"%NEW%\" >nul 2>nul\r\n");
            // %~f0 is the script's own full path, so the script deletes itself once it is done.
            sb.Append("del \"%~f0\" >nul 2>nul\r\n");
            sb.Append("exit /b 0\r\n");
            sb.Append(":failed\r\n");
            // Overwrites the marker with UPDATE_FAILED so 查上次结果 can report it on the next launch.
            sb.Append("echo UPDATE_FAILED > \"%TEMP%\\").Append(失败标记名).Append("\"\r\n");
            sb.Append("del \"%~f0\" >nul 2>nul\r\n");
            sb.Append("exit /b 1\r\n");
            try
            {
                // The script is written as code page 936 bytes rather than UTF-8, and an empty
                // return tells 开始升级 it could not be created.
                File.WriteAllBytes(脚本, Encoding.GetEncoding(936).GetBytes(sb.ToString()));
            }
            catch (Exception)
            {
                return "";
            }
            return 脚本;
        }

        // 上次 bat 走到 failed 的话会留一个标记，找出来提醒用户。
        // 这里只显示一次 —— 读到标记就删掉，下次启动就不会弹了。
        public static void 查上次结果()
        {
            try
            {
                // The marker is deleted before deciding whether to warn, so each failed update is
                // reported at most once; all errors here are swallowed.
                string tmp = Path.Combine(Path.GetTempPath(), 失败标记名);
                if (!File.Exists(tmp)) return;
                string 内容 = "";
                try { 内容 = File.ReadAllText(tmp).Trim(); }
                catch (Exception) { }
                try { File.Delete(tmp); } catch (Exception) { }
                if (内容.IndexOf("UPDATE_FAILED", StringComparison.OrdinalIgnoreCase) >= 0)
                    Ui.Warn("上一次自动升级没有完成（多半是程序所在目录不允许写入）。\r\n\r\n请到登录页点「下载桌面端」手动下载新版本，再把它放到有写入权限的目录里使用。");
            }
            catch (Exception) { }
        }
    }
}
