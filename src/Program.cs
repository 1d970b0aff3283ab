/*
 * Starts the desktop client and records each startup step through 启动痕迹, or only runs the
 * diagnostic dump when a diagnose switch is passed. The normal path sets up WinForms and installs
 * crash handlers. It then moves any old config into the user folder, loads it into Api.I.Cfg and
 * applies the theme. After that it alternates between the login dialog and the main window until
 * the user quits. 程序图标 caches the executable's icon so forms can reuse it.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Talvira
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] 参数)
        {
            启动痕迹.开新();
            启动痕迹.环境();

            // The diagnose switch is checked before any WinForms setup or config loading is done.
            if (要自检(参数))
            {
                启动痕迹.诊断();
                return;
            }

            try
            {
                启动痕迹.写("① 启用视觉样式");
                // Visual styles and the text rendering default must be set before the first form
                // is created, which is why they come first.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                启动痕迹.写("   完成");

                启动痕迹.写("② 安装异常兜底");
                // With CatchException, exceptions on the UI thread go to OnThreadException and the
                // program keeps running. Exceptions on other threads reach OnDomainException.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += OnThreadException;
                AppDomain.CurrentDomain.UnhandledException += OnDomainException;
                启动痕迹.写("   完成");

                启动痕迹.写("③ 检查并搬移旧配置（exe 旁边 → 用户目录）");
                // Migration runs before AppConfig.Load, so the load reads the moved file and not
                // the old location.
                string 搬家结果 = 配置位置.首次启动搬家();
                启动痕迹.写("   结果：" + (搬家结果 == "" ? "没有需要搬的" : 搬家结果));
                启动痕迹.写("   配置文件现为：" + AppConfig.Path);

                启动痕迹.写("④ 读取配置");
                Api.I.Cfg = AppConfig.Load();
                启动痕迹.写("   服务器：" + (Api.I.Cfg.Server == "" ? "（还没填）" : Api.I.Cfg.Server));
                启动痕迹.写("   令牌：" + (Api.I.Cfg.Token == "" ? "无" : "有"));
                启动痕迹.写("   主题：" + Api.I.Cfg.Theme);
                启动痕迹.写("   完成");

                启动痕迹.写("⑤ 应用界面主题");
                Ui.应用主题(Ui.解档(Api.I.Cfg.Theme), DateTime.Now);
                启动痕迹.写("   完成");

                启动痕迹.写("⑥ 进入登录 / 主界面循环");
                循环();
                启动痕迹.写("⑦ 程序正常退出");
            }
            catch (Exception 错)
            {
                启动痕迹.记崩溃(错);
            }
        }

        private static void 循环()
        {
            while (true)
            {
                启动痕迹.写("   打开登录窗");
                LoginForm f = new LoginForm();
                DialogResult r = f.ShowDialog();
                f.Dispose();
                // Closing or cancelling the login dialog ends the whole program.
                if (r != DialogResult.OK)
                {
                    启动痕迹.写("   用户关掉了登录窗，退出");
                    return;
                }

                启动痕迹.写("   登录成功，进入主界面");
                MainForm mf = new MainForm();
                Application.Run(mf);
                // SessionExpired is read before Dispose. True sends the user back to the login
                // dialog with a warning; false ends the program.
                bool 失效 = mf.SessionExpired;
                mf.Dispose();

                if (!失效)
                {
                    启动痕迹.写("   用户关掉了主界面，退出");
                    return;
                }
                启动痕迹.写("   登录状态失效，回到登录窗");
                Ui.Warn("登录状态已失效（可能已在别处重新登录，或账号被停用），请重新登录。");
            }
        }

        // ---------------- 自检 ----------------
        private static bool 要自检(string[] 参数)
        {
            if (参数 == null) return false;
            foreach (string 原 in 参数)
            {
                if (原 == null) continue;
                // For example, " --Diag " is trimmed, loses its leading dashes and becomes "diag",
                // and "/D" becomes "d"; either one turns on diagnose mode.
                string a = 原.Trim().TrimStart('-', '/').Trim().ToLowerInvariant();
                if (a == "诊断" || a == "diagnose" || a == "diag" || a == "d" || a == "check")
                    return true;
            }
            return false;
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Exception 错 = e == null ? null : e.Exception;
            启动痕迹.写("");
            启动痕迹.写("【界面线程出错】" + (错 == null ? "（拿不到异常对象）" : 错.ToString()));
            启动痕迹.写("");
            // The dialog shows only the message, while the full exception text goes to the startup
            // trace.
            Ui.Warn("程序遇到一个没有预料到的问题：" + (错 == null ? "未知错误" : 错.Message) + "\r\n\r\n如果反复出现，请把这个提示告诉系统管理员。");
        }

        private static void OnDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            启动痕迹.记崩溃(e == null ? null : e.ExceptionObject as Exception);
        }
    }

    // 取「应用程序图标」来当窗口图标。
    // 说明：Icon.ExtractAssociatedIcon(exe路径) 会取 exe 内嵌的主图标，
    //       取不到时返回空。
    internal static class 程序图标
    {
        private static System.Drawing.Icon _图;
        private static bool _试过;

        public static System.Drawing.Icon 取()
        {
            if (!_试过)
            {
                // The flag is set before the extraction is tried, so a failure is not retried.
                // Later calls return the cached icon, which may be null.
                _试过 = true;
                try
                {
                    _图 = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
                catch
                {
                    _图 = null;
                }
            }
            return _图;
        }
    }
}
