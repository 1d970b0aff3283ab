// 村务管理系统服务端的替身（stand-in）：系统管理 api/system.php。
namespace TalviraStub
{
    public static class SystemActs
    {
        public static object Handle(Ctx c) { c.Need(); throw new Fail("未知的操作：" + c.Act); }

        // 站点的一项系统参数（没存过时用定义里的默认值）；模板的村级取值和打印版式都从这里读
        public static string Setting(int siteId, string key) { return Db.Setting(siteId, key); }
    }
}
