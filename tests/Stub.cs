/*
 * Starts one stub server per test process and gives tests helpers to log in, open MainForm and
 * reach private UI members. Start picks a free loopback port, points TALVIRA_CONFIG at a fresh
 * temp directory, starts TalviraStub.Server with a data directory there, then logs in. The
 * collection fixture's constructor calls Start, and the static flag turns any later call into a
 * no-op. Field and Call read private fields and invoke private methods by name; Open and Menu use
 * them on MainForm's _navButtons and _content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Talvira;
using Xunit;

namespace Talvira.Tests
{
    // 全部测试共用一台进程内的替身服务端（数据在临时目录），按顺序跑。
    [CollectionDefinition("stub")]
    public sealed class StubCollection : ICollectionFixture<Stub> { }

    public sealed class Stub
    {
        /// <summary>
        /// Stays empty until Start has run. Login copies it into the config, so it must be set
        /// before the first Login.
        /// </summary>
        public static string Url = "";
        public static string DataDir = "";
        static bool _started;

        public Stub() { Start(); }

        public static void Start()
        {
            // Every test class in the collection shares this one server and data directory, so a
            // second Start returns at once.
            if (_started) return;
            _started = true;
            // Port 0 lets the OS pick a free port. The listener is stopped again so the stub
            // server can bind that same port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string root = Path.Combine(Path.GetTempPath(), "talvira-test-" + Guid.NewGuid().ToString("N"));
            DataDir = Path.Combine(root, "data");
            // Set before 位置重置 and before Login's AppConfig.Load, so the config they resolve lives
            // under the temp root.
            Environment.SetEnvironmentVariable("TALVIRA_CONFIG", Path.Combine(root, "config.json"));
            AppConfig.位置重置();
            TalviraStub.Server.Start(port, DataDir);
            Url = "http://127.0.0.1:" + port;
            Ui.静默警告 = true;
            // Every test begins with this admin session. Tests that switch accounts log back in as
            // admin in their finally blocks.
            Login("admin", "admin123");
        }

        // 以某个账号登录（登录窗做的那几步：配置里记下服务器，再 Login）
        public static void Login(string user, string password)
        {
            Api.I.Cfg = AppConfig.Load();
            Api.I.Cfg.Server = Url;
            Api.I.Login(user, password);
            Api.I.Me();
        }

        // 像 Program 一样开主窗：OnLoad 里取身份、拉菜单、打开首页
        public static MainForm OpenMain()
        {
            MainForm mf = new MainForm();
            mf.WindowState = FormWindowState.Normal;
            mf.Size = new System.Drawing.Size(1300, 860);
            mf.Show();
            Application.DoEvents();
            return mf;
        }

        public static T Field<T>(object o, string name)
        {
            Type t = o.GetType();
            while (t != null)
            {
                // GetField does not return private fields declared on a base class, so the loop
                // walks up BaseType until it finds the name.
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(o);
                t = t.BaseType;
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }

        public static object Call(object o, string method, params object[] args)
        {
            // Searches only the runtime type. A private method declared on a base class is not
            // found, and an overloaded name throws AmbiguousMatchException.
            MethodInfo m = o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return m.Invoke(o, args);
        }

        // 点侧栏里的某个菜单，返回内容区里打开的那一页
        public static Control Open(MainForm mf, string menu)
        {
            foreach (Button b in Field<List<Button>>(mf, "_navButtons"))
                if (b.Text == menu) { b.PerformClick(); Application.DoEvents(); return Field<Panel>(mf, "_content").Controls[0]; }
            throw new InvalidOperationException("菜单里没有「" + menu + "」");
        }

        public static List<string> Menu(MainForm mf)
        {
            List<string> r = new List<string>();
            foreach (Button b in Field<List<Button>>(mf, "_navButtons")) r.Add(b.Text);
            return r;
        }
    }
}
