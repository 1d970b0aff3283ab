/*
 * Records each startup step in a plain-text log and shows error dialogs that point at that file,
 * wrapping every operation so its own failure is swallowed. 路径 resolves the log location once and
 * caches it in _路径 and _算过 until 路径重置 clears both. 开新 rotates the previous log and truncates the
 * current one; if it fails it sets _没戏, which turns every later 写 into a no-op. 环境 and 自检报告
 * collect environment facts item by item, 记崩溃 logs a full exception and then calls 弹框, and 诊断
 * writes the self-check report to the log before showing its dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Talvira
{
    // 把"启动"这件事每一步留下痕迹。
    //
    // ★ 最要命的性质：**任何一步的失败都绝不能让自己崩出来**。日志写不出去、配置位置读不到、
    //   程序集版本查不到……都吞掉继续走。
    internal static class 启动痕迹
    {
        // 文件名固定为"启动日志.txt"，每次启动开新文件——上次的改名为"启动日志.上次.txt"，
        // 否则你发给系统管理员的那份就对不上出事这次了。
        private const string 日志名 = "启动日志.txt";
        /// <summary>
        /// Lives next to the current log, so rotation keeps exactly one previous copy.
        /// </summary>
        private const string 上一份名 = "启动日志.上次.txt";

        /// <summary>
        /// _算过 separates "not computed yet" from a computed empty path. "" in _路径 is the shared
        /// signal for "no usable location".
        /// </summary>
        private static string _路径;
        private static bool _算过;
        private static bool _没戏;

        // 日志放哪。优先级：配置里指定的位置所在目录 → 用户目录 → 临时目录。
        public static string 路径()
        {
            // An empty result is cached too, so a failed lookup is not retried until 路径重置 runs.
            if (!_算过)
            {
                _算过 = true;
                _路径 = 算路径();
            }
            return _路径;
        }

        // 换了配置位置之后，日志位置要重新算。
        public static void 路径重置()
        {
            // Also clears _没戏, so logging can resume after a failed 开新 once the location changes.
            _算过 = false;
            _路径 = null;
            _没戏 = false;
        }

        private static string 算路径()
        {
            // 1）配置里指定的位置所在目录
            try
            {
                // An empty string means no location was chosen. A path with no directory part, or
                // a failure creating that directory, falls through to the user directory.
                string 指定 = 配置位置.指定位置();
                if (指定 != "")
                {
                    string 目录 = Path.GetDirectoryName(指定);
                    if (!string.IsNullOrEmpty(目录))
                    {
                        // The directory is created before the path is returned, so the later write
                        // in 开新 does not fail on a missing folder.
                        Directory.CreateDirectory(目录);
                        return Path.Combine(目录, 日志名);
                    }
                }
            }
            catch (Exception) { }

            // 2）用户目录
            try
            {
                string 用户目录 = 配置位置.用户目录();
                Directory.CreateDirectory(用户目录);
                return Path.Combine(用户目录, 日志名);
            }
            catch (Exception) { }

            // 3）临时目录——兜底
            try
            {
                // The temp-directory file has a different name, but rotation still uses 上一份名 in
                // the same folder.
                return Path.Combine(Path.GetTempPath(), "村务管理系统_启动日志.txt");
            }
            catch (Exception) { }

            // 开新, 写 and 弹框 all test for this empty string.
            return "";   // 连临时目录都读不到——那已经是"真没戏"了
        }

        // 每次启动开新日志。上次那份改名留着，出了事不会被本次覆盖。
        public static void 开新()
        {
            try
            {
                string p = 路径();
                // Setting _没戏 makes every later 写 return at once.
                if (p == "") { _没戏 = true; return; }   // 连路径都算不出来 = 真没戏

                if (File.Exists(p))
                {
                    try
                    {
                        string 目录 = Path.GetDirectoryName(p);
                        string 旧 = Path.Combine(目录 == null ? "" : 目录, 上一份名);
                        // File.Move throws when the destination exists, so the old backup is
                        // deleted first.
                        if (File.Exists(旧)) { File.Delete(旧); }
                        File.Move(p, 旧);
                    }
                    catch (Exception) { }   // 改名不了就直接覆盖，别影响主流程
                }
                // Creates the file or truncates it to zero length; UTF8Encoding(false) writes no
                // byte-order mark. If the rename above failed, this is where the old content is
                // lost.
                File.WriteAllText(p, "", new UTF8Encoding(false));
            }
            catch (Exception)
            {
                // Any failure here disables logging for the rest of the run, unless 路径重置 is
                // called.
                _没戏 = true;
            }
        }

        public static void 写(string 行)
        {
            if (_没戏) { return; }
            try
            {
                string p = 路径();
                if (p == "") { return; }
                // Each call opens, appends and closes the file, writing a time stamp, two spaces,
                // the text and CRLF; a null line is written as empty text.
                File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + (行 ?? "") + "\r\n", new UTF8Encoding(false));
            }
            catch (Exception) { }   // 写日志失败绝不能把自己挡在门外
        }

        public static void 环境()
        {
            写("==================================================");
            // Every value goes through 试读, so a failing item prints "（读不到）" and the lines after it
            // are still written.
            写("村务管理系统 桌面端  v" + 试读(版本文字));
            写("==================================================");
            写("启动时刻 ：" + 试读(() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            写("Windows  ：" + 试读(系统文字));
            写("系统位数 ：" + 试读(() => (Environment.Is64BitOperatingSystem ? "64 位" : "32 位")));
            写("运行库   ：" + 试读(运行库文字));
            写("CLR 版本 ：" + 试读(() => Environment.Version.ToString()));
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, which can differ from
            // the OS bitness on the line above.
            写("进程位数 ：" + (IntPtr.Size == 8 ? "64 位" : "32 位"));
            写("计算机名 ：" + 试读(() => Environment.MachineName));
            写("登录用户 ：" + 试读(() => Environment.UserName));
            写("当前目录 ：" + 试读(() => Environment.CurrentDirectory));
            写("exe 位置 ：" + 试读(() => Application.ExecutablePath));
            写("配置文件 ：" + 试读(() => AppConfig.Path));
            写("--------------------------------------------------");
        }

        // 每一项都经 试读()（它把 Func 读进的异常吞掉）再过一遍 —— 单项读不到绝不能挡住整条启动。
        private static string 版本文字() { return Api.Version; }

        // 系统报告的版本号之外，再补一行从内核文件读到的实际版本。
        private static string 系统文字()
        {
            string r;
            // If the OS string cannot be read, a placeholder stands in, and the kernel version is
            // appended only when one was found.
            try { r = Environment.OSVersion.VersionString; } catch (Exception) { r = "（读不到）"; }
            string k = 真系统版本();
            if (k != "") { return r + "（内核实际 " + k + "）"; }
            return r;
        }

        private static string 真系统版本()
        {
            try
            {
                string d = Windows目录();
                if (d == "") { return ""; }

                // 32 位进程在 WOW64 下读不到 System32\ntoskrnl.exe（文件系统重定向）。
                string f = Path.Combine(d, @"System32\ntoskrnl.exe");
                // Sysnative is the WOW64 alias that lets a 32-bit process reach the real System32.
                // A 64-bit process normally finds the file on the first check.
                if (!File.Exists(f)) { f = Path.Combine(d, @"Sysnative\ntoskrnl.exe"); }
                if (!File.Exists(f)) { return ""; }

                return FileVersionInfo.GetVersionInfo(f).FileVersion;
            }
            catch (Exception) { return ""; }
        }

        // 直接读 clr.dll 的文件版本，看本机实际装的 .NET Framework 4.x。
        private static string 运行库文字()
        {
            try
            {
                string d = Windows目录();
                if (d == "") { return "（读不到）"; }
                // The Framework64 copy is checked first, and the first file that exists supplies
                // the reported version.
                string[] p = new string[] {
                    Path.Combine(d, @"Microsoft.NET\Framework64\v4.0.30319\clr.dll"),
                    Path.Combine(d, @"Microsoft.NET\Framework\v4.0.30319\clr.dll"),
                };
                int i;
                for (i = 0; i < p.Length; i++)
                {
                    if (File.Exists(p[i]))
                    {
                        return "v4.0.30319（实际 " + FileVersionInfo.GetVersionInfo(p[i]).FileVersion + "）";
                    }
                }
                return "没找到 v4.0.30319 —— 这台机器没装 .NET Framework 4.x";
            }
            catch (Exception) { return "（读不到）"; }
        }

        private static string Windows目录()
        {
            // Windows 目录；取不到时退回 WINDIR 环境变量
            string 走环境变量()
            {
                try
                {
                    string d = Environment.GetEnvironmentVariable("WINDIR");
                    return d == null ? "" : d;
                }
                catch (Exception) { return ""; }
            }
            try
            {
                // An empty result from GetFolderPath falls back to WINDIR; an empty final result
                // makes callers report the value as unreadable.
                string d = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (d != null && d != "") return d;
                return 走环境变量();
            }
            catch (Exception) { return 走环境变量(); }
        }

        private static string 试读(Func<string> 谁)
        {
            // A null result becomes "", and any exception becomes "（读不到）", so one item can never
            // stop 环境.
            try { string s = 谁(); return s == null ? "" : s; }
            catch (Exception) { return "（读不到）"; }
        }

        // 出了问题就把**完整调用栈**记下来：取 .ToString() 才能连内部异常一起看到。
        public static void 记崩溃(Exception ex)
        {
            // The blank line and banner set the crash apart from the ordinary startup lines around
            // it.
            写("");
            写("********** 出错了 **********");
            if (ex == null)
            {
                写("（拿不到异常对象）");
                写("****************************");
                写("");
                // A null exception still produces a dialog, so the user is never left with no sign
                // of the failure.
                弹框("程序遇到了问题", "未知错误。", true);
                return;
            }
            写(ex.ToString());
            写("****************************");
            写("");
            // The user sees the exception type name and message, e.g. "IOException：…", while the
            // log holds the full ToString text.
            弹框("程序遇到了问题",
                ex.GetType().Name + "：" + ex.Message + "\r\n\r\n程序可能已经不稳定，建议关掉重开。",
                true);
        }

        // 出问题当下用户先看到**异常类型 + 信息**，比让他自己去翻日志直观得多。
        public static void 弹框(string 标题, string 说明, bool 打开日志)
        {
            try
            {
                // With a log path the dialog offers Yes/No, and only Yes opens the log when 打开日志
                // is true. With no path it shows OK alone and never opens anything.
                string p = 路径();
                string 内容 = 说明;
                if (p != "")
                {
                    内容 = 内容 + "\r\n\r\n出问题的详细经过都记在这个文件里：\r\n" + p
                         + "\r\n\r\n请把它发给系统管理员（点「是」直接打开）。";
                }
                DialogResult r = MessageBox.Show(
                    内容, 标题,
                    p == "" ? MessageBoxButtons.OK : MessageBoxButtons.YesNo,
                    MessageBoxIcon.Error);
                if (打开日志 && p != "" && r == DialogResult.Yes) { 打开(p); }
            }
            catch (Exception) { }   // 连弹框都弹不出来——只能静默了
        }

        // 用**记事本**开日志。
        public static void 打开(string 文件)
        {
            try
            {
                // The path is wrapped in quotes so a folder name containing spaces reaches Notepad
                // as a single argument.
                Process.Start("notepad.exe", "\"" + 文件 + "\"");
            }
            catch (Exception) { }
        }

        // 诊断：检查本机环境能不能跑这个程序，生成一份文字报告。逐项各自吞异常。
        public static string 自检报告(bool 连服务器)
        {
            // Builds the report in three fixed sections. Every risky read has its own try, so a
            // failure only changes its own line.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("========== 自 检 报 告 ==========");

            // 1 · exe 自身是否带着「从网络下载」的标记（Zone.Identifier）。
            sb.AppendLine();
            sb.AppendLine("【一】程序文件本身");
            sb.Append(下载标记文字());

            // 2 · 配置与服务器 —— 排查"登录登不上"的第一手证据。
            AppConfig cfg = null;
            string 读配置错 = "";
            // On a load failure cfg stays null, which later sends the server section into the
            // "还没填过" branch.
            try { cfg = AppConfig.Load(); }
            catch (Exception ex) { 读配置错 = ex.Message; }

            sb.AppendLine();
            sb.AppendLine("【二】配置文件与服务器");
            if (读配置错 != "")
            {
                sb.AppendLine("  读配置失败：" + 读配置错);
            }
            else
            {
                string p = "";
                try { p = AppConfig.Path; } catch (Exception) { }
                sb.AppendLine("  配置文件：" + p);
                sb.AppendLine("  文件存在：" + (p != "" && File.Exists(p) ? "是" : "否（还没配置过）"));
            }

            // Runs whether or not loading failed, so a load error still shows the "还没填过" message.
            if (cfg == null || cfg.Server == null || cfg.Server == "")
            {
                sb.AppendLine("  服务器地址：还没填过（第一次运行要填一次，形如 server.example）");
            }
            else
            {
                sb.AppendLine("  服务器地址：" + cfg.Server);
                sb.AppendLine("  登录令牌  ：" + (cfg.Token != null && cfg.Token != "" ? "有（下次打开不用重新登录）" : "无"));

                if (连服务器)
                {
                    try
                    {
                        // This assigns the loaded config to the shared Api.I instance before the
                        // probe, and the assignment stays after the report is built.
                        Api.I.Cfg = cfg;
                        sb.AppendLine("  正在连接…（最多等 5 秒）");
                        bool 通 = Api.I.试得通(cfg.Server, 5000);
                        sb.AppendLine("  连接结果：" + (通 ? "通，服务器应答正常" : "不通"));
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine("  连接失败：" + ex.Message);
                    }
                }
                else
                {
                    sb.AppendLine("  连接结果：（本次没有联网检查）");
                }
            }

            sb.AppendLine();
            sb.AppendLine("【三】报告怎么看");
            sb.AppendLine("  · 【一】里若提示带着「从网络下载」标记：");
            sb.AppendLine("    右键 exe → 属性 → 勾选底部「解除锁定」→ 确定，再双击试。");
            sb.AppendLine("  · 【二】不通只会影响登录，不会让窗口打不开。");
            sb.AppendLine("  · ★ 如果连这份日志都没生成，说明程序根本没被启动，");
            sb.AppendLine("    那就不是程序的问题 —— 要查杀毒软件 / 安全卫士的白名单。");
            sb.AppendLine("=================================");
            return sb.ToString();
        }

        // 必须先把报告写进启动日志再弹窗，否则关掉弹窗就什么都不剩了。
        public static void 诊断()
        {
            // 诊断 always passes true, so the report tries the server whenever an address is
            // configured.
            写(自检报告(true));
            弹框("自检完成", "自检已经跑完了。", true);
        }

        // 报告的第一项：exe 位置、大小，以及是否带着「从网络下载」的标记。
        private static string 下载标记文字()
        {
            StringBuilder sb = new StringBuilder();
            string exe = "";
            try { exe = Application.ExecutablePath; }
            catch (Exception) { }
            sb.AppendLine("  位置：" + exe);

            // If the executable path could not be read it stays empty, FileInfo throws, and the
            // size line reports "读不到".
            try { sb.AppendLine("  大小：" + new FileInfo(exe).Length + " 字节"); }
            catch (Exception) { sb.AppendLine("  大小：（读不到）"); }

            // 读不到 ADS（流不存在 / 无权限）= 没有那标记，这是**正常态**
            bool 带着 = false;
            try
            {
                // This opens the NTFS alternate data stream named Zone.Identifier. A missing
                // stream or a denied open throws and counts as unmarked, and an empty stream also
                // counts as unmarked.
                using (FileStream fs = new FileStream(exe + ":Zone.Identifier",
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    带着 = fs.Length > 0;
                }
            }
            catch (Exception) { 带着 = false; }

            if (带着)
            {
                sb.AppendLine("  ⚠ 这个 exe 带着「从网络下载」的标记，Windows 可能据此拦下它：");
                sb.AppendLine("     右键 exe → 属性 → 底部勾选「解除锁定」→ 确定，然后再双击试。");
            }
            else
            {
                sb.AppendLine("  没有「从网络下载」的标记（正常）。");
            }
            return sb.ToString();
        }
    }
}
