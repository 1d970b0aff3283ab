/*
 * Tests startup, login, the main window's identity and menu, site switching, password change and
 * session expiry against the stub server, reached through the shared Api.I singleton. Each test
 * changes global state: stub database rows, the current token and the config saved on disk. The
 * class therefore joins the "stub" collection so it runs serially with the other stub-backed
 * classes. After every test it logs back in as admin. Helpers insert accounts and sites straight
 * into the stub Db, and the API must then accept or refuse them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Talvira;
using TalviraStub;
using Xunit;

namespace Talvira.Tests
{
    // 启动、登录、主界面（身份与菜单）、切换分站、改密码、会话失效
    [Collection("stub")]
    public sealed class MainTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test and disposes it afterwards, so this runs after every
        /// test. It restores the admin session that the password, logout and expiry tests replace
        /// or end.
        /// </summary>
        public void Dispose() { Stub.Login("admin", "admin123"); }

        /// <summary>
        /// Writes the account row directly, skipping the API. The password is always "pass1234",
        /// hashed with Auth.Hash. Status 0 gives a disabled account, and site chooses which site
        /// the account belongs to.
        /// </summary>
        static JObject 加账号(string user, int site, int status = 1)
        {
            return Db.Insert("admins", new JObject { ["username"] = user, ["realname"] = user, ["role"] = "普通管理员", ["site_id"] = site,
                ["status"] = status, ["password_hash"] = Auth.Hash("pass1234") });
        }

        [Fact]
        public void 登录后主窗显示身份和整个菜单()
        {
            // The address is passed without its scheme, and the resolved result must equal the
            // full stub URL.
            Assert.Equal(Stub.Url, Api.I.识别地址(Stub.Url.Replace("http://", ""), out string 说明));
            Assert.Equal("幸福村（总站）", Json.Get(Api.I.Ping(), "site_name"));
            // Pings once with self-signed certificates allowed and once with them refused. The
            // assertion then checks that the process-wide validation callback is cleared again.
            Api.I.Cfg.AllowSelfSigned = true;
            Api.I.Ping();
            Api.I.Cfg.AllowSelfSigned = false;
            Api.I.Ping();
            Assert.Null(System.Net.ServicePointManager.ServerCertificateValidationCallback);   // 取消自签名后不再放过坏证书
            using (MainForm mf = Stub.OpenMain())
            {
                Assert.Equal("系统管理员（系统管理员）", Stub.Field<Pill>(mf, "_who").Text);
                Assert.Equal("幸福村（总站）", Stub.Field<Pill>(mf, "_where").Text);
                Assert.True(Stub.Field<Button>(mf, "_btnSite").Visible);
                Assert.Equal(new[] { "首页看板", "户籍名册", "党员名册", "退役军人名册", "兜底保障名册", "残疾人名册", "小麦保险投保清单",
                    "玉米保险投保清单", "土地确权明细", "社保卡名册", "家庭户", "综合统计", "打印模板", "照片档案", "批量导入", "默认参数", "系统管理", "分站管理" },
                    Stub.Menu(mf));
                // Right after opening, the dashboard is the only page in the content panel. Its
                // first card and its age chart are kept so the test can check that returning to
                // the dashboard reuses the same page but disposed the old children when it redrew.
                DashboardPage 看板 = Assert.IsType<DashboardPage>(Stub.Field<Panel>(mf, "_content").Controls[0]);
                Control 旧卡 = Stub.Field<List<Panel>>(看板, "_cards")[0], 旧图 = Stub.Field<Control>(看板, "_ageCard");
                Assert.IsType<ListPage>(Stub.Open(mf, "户籍名册"));
                Assert.Same(看板, Stub.Open(mf, "首页看板"));
                Assert.True(旧卡.IsDisposed && 旧图.IsDisposed);   // 看板重刷时旧卡和旧图表释放
            }
        }

        [Fact]
        public void 首页看板的数字从存着的名册算出()
        {
            // One person has a 1950 birth year in the ID number and the other 2015, so at least
            // the first falls in the 60-79 band. The check is ">= 1" because other tests also add
            // villagers.
            Db.Insert("villager", new JObject { ["site_id"] = 1, ["name"] = "看板甲", ["id_card"] = "410101195001011234", ["household_no"] = "KB01", ["village_group"] = "第一村民小组" });
            Db.Insert("villager", new JObject { ["site_id"] = 1, ["name"] = "看板乙", ["id_card"] = "410101201501011234", ["household_no"] = "KB01", ["village_group"] = "第一村民小组" });
            Dictionary<string, object> s = Api.I.Stats();
            // The expected total is counted straight from the stub rows for site 1, so rows left
            // by other tests count on both sides.
            int total = Db.Rows("villager").Count(v => (int)v["site_id"] == 1);
            Assert.Equal(total, Json.GetInt(Json.Sub(s, "villager"), "total"));
            int 老 = Json.GetInt(Json.Arr(s["age"]).Select(Json.Obj).First(a => Json.Get(a, "label") == "60-79岁"), "total");
            Assert.True(老 >= 1);
            Assert.Contains(Json.Arr(s["logs"]), l => Json.Get(Json.Obj(l), "action") == "登录");
        }

        [Fact]
        public void 密码不对或账号停用都不能登录()
        {
            // A wrong password must not produce 401, the code the expiry tests use to recognise a
            // dead session.
            ApiException e = Assert.Throws<ApiException>(() => Api.I.Login("admin", "wrong-pass"));
            Assert.NotEqual(401, e.Code);
            加账号("tingyong", 1, 0);
            Assert.Throws<ApiException>(() => Api.I.Login("tingyong", "pass1234"));
        }

        [Fact]
        public void 过期或停用的分站拒绝登录和切换()
        {
            // The site is active but its expiry lies in the past, so both login and the admin's
            // switch are refused. Clearing the expiry and setting status 0 makes the second
            // refusal depend on the disabled status alone.
            JObject site = Db.Insert("sites", new JObject { ["code"] = "old", ["name"] = "过期分站", ["is_main"] = 0, ["status"] = 1, ["expire_at"] = "2020-01-01 00:00:00" });
            加账号("guoqi", (int)site["id"]);
            ApiException e = Assert.Throws<ApiException>(() => Api.I.Login("guoqi", "pass1234"));
            Assert.Contains("已过期", e.Message);
            Assert.Throws<ApiException>(() => Api.I.SwitchSite((int)site["id"]));
            site["expire_at"] = "";
            site["status"] = 0;
            Assert.Throws<ApiException>(() => Api.I.SwitchSite((int)site["id"]));
        }

        [Fact]
        public void 切换分站后身份和菜单重新加载()
        {
            using (MainForm mf = Stub.OpenMain())
            {
                // The test calls LoadIdentity itself after the switch, then checks that both the
                // pill and the server's Me answer name the new site.
                Api.I.SwitchSite(2);
                Stub.Call(mf, "LoadIdentity");
                Assert.Equal("东庄分站", Stub.Field<Pill>(mf, "_where").Text);
                Assert.Equal("东庄分站", Json.Get(Api.I.Me(), "site_name"));
            }
            // An ordinary admin of site 1 gets an empty site list and may not switch.
            加账号("putong", 1);
            Stub.Login("putong", "pass1234");
            Assert.Empty(Api.I.Sites());
            Assert.Throws<ApiException>(() => Api.I.SwitchSite(2));
        }

        [Fact]
        public void 改密码后别处的登录失效本机不受影响()
        {
            // Logging in twice gives two tokens. The first stands for another machine, the second
            // is the current one.
            加账号("gaimima", 1);
            Stub.Login("gaimima", "pass1234");
            string 旧令牌 = Api.I.Cfg.Token;
            Stub.Login("gaimima", "pass1234");
            // A short password with no confirmation is refused. The next call sends both fields,
            // which matches the rule this implies.
            Assert.Throws<ApiException>(() => Api.I.Call("api/mobile.php", "password", Api.A("password", "123"), true));
            Api.I.Call("api/mobile.php", "password", Api.A("password", "newpass88", "password2", "newpass88"), true);
            // After the change the current token still works, while the older token gets 401.
            Api.I.Me();
            string 本机 = Api.I.Cfg.Token;
            Api.I.Cfg.Token = 旧令牌;
            Assert.Equal(401, Assert.Throws<ApiException>(() => Api.I.Me()).Code);
            Api.I.Cfg.Token = 本机;
            // Logs out and logs in with the new password to prove the change took effect; Dispose
            // then restores admin.
            Api.I.ServerLogout();
            Stub.Login("gaimima", "newpass88");
        }

        [Fact]
        public void 退出登录结束服务器上的令牌()
        {
            string 令牌 = Api.I.Cfg.Token;
            // Logout must clear the token saved in the config file, and putting the old token back
            // must give 401 from the server.
            Api.I.ServerLogout();
            Assert.Equal("", AppConfig.Load().Token);
            Api.I.Cfg.Token = 令牌;
            Assert.Equal(401, Assert.Throws<ApiException>(() => Api.I.Me()).Code);
        }

        [Fact]
        public void 令牌失效时主窗关闭回到登录()
        {
            using (MainForm mf = Stub.OpenMain())
            {
                // With an unknown token, ReloadCurrent hits a 401. The form must mark the session
                // expired and clear the token.
                Api.I.Cfg.Token = "no-such-token";
                mf.ReloadCurrent();
                Assert.True(mf.SessionExpired);
                Assert.Equal("", Api.I.Cfg.Token);
            }
            Stub.Login("admin", "admin123");
            using (MainForm mf = Stub.OpenMain())
            {
                Api.I.Cfg.Token = "no-such-token";
                // The warning is reset first, so an empty value afterwards shows that no
                // field-definition warning fired once the window had closed.
                Ui.最后警告 = "";
                Stub.Field<List<Button>>(mf, "_navButtons").First(b => b.Text == "党员名册").PerformClick();   // 开名册页时失效
                Assert.True(mf.SessionExpired);
                Assert.Equal("", Ui.最后警告);   // 主窗已关：不再弹「没能取到字段定义」，只剩回登录窗时的失效提示
            }
        }

        [Fact]
        public void 自检报告连上服务器()
        {
            // Saving first means the self-check reads the current server address.
            Api.I.Cfg.Save();
            Assert.Contains("连接结果：通", 启动痕迹.自检报告(true));
        }

        [Fact]
        public void 记住的密码和服务器写进配置下次读回()
        {
            // With RememberPwd on, the password and server come back from disk. Turning it off
            // saves an empty password.
            AppConfig c = Api.I.Cfg;
            c.RememberPwd = true;
            c.Password = "admin123";
            c.Save();
            AppConfig 读回 = AppConfig.Load();
            Assert.Equal("admin123", 读回.Password);
            Assert.Equal(Stub.Url, 读回.Server);
            c.RememberPwd = false;
            c.Save();
            Assert.Equal("", AppConfig.Load().Password);
        }

        [Fact]
        public void 换主题存进配置并重建界面()
        {
            using (MainForm mf = Stub.OpenMain())
            {
                Control 旧头 = Stub.Field<Panel>(mf, "_header");
                // Each theme change is saved at once and rebuilds the header, so the old panel
                // instance is replaced.
                Stub.Call(mf, "切主题");
                Assert.Equal("light", AppConfig.Load().Theme);
                Assert.NotSame(旧头, Stub.Field<Panel>(mf, "_header"));
                Assert.Equal("白天", Stub.Field<TileButton>(mf, "_btnTheme").Text);
                Stub.Call(mf, "切主题");
                Assert.True(Ui.深色);
                Stub.Call(mf, "切主题");
                Assert.Equal("auto", AppConfig.Load().Theme);
            }
        }

        [Fact]
        public void 检查更新读服务器发布的版本()
        {
            // With no enabled version row the check reports nothing published. The inserted row
            // has a version name above the client's, so it counts as newer. Finally removes every
            // version row so other tests see none.
            Assert.False(在线升级.查().已发布);
            JObject v = Db.Insert("desktop_version", new JObject { ["enabled"] = 1, ["version_name"] = "9.0.0", ["download_url"] = Stub.Url + "/x.exe" });
            try
            {
                在线升级.版本信息 r = 在线升级.查();
                Assert.True(r.已发布 && r.是新版);
            }
            finally { Db.Delete("desktop_version", x => true); }
        }
    }
}
