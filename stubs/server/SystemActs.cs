// 村务管理系统服务端的替身（stand-in）：系统管理 api/system.php。
namespace TalviraStub
{
    public static class SystemActs
    {
        public static object Handle(Ctx c) { c.Need(); throw new Fail("未知的操作：" + c.Act); }
    }
}
