// 村务管理系统服务端的替身（stand-in）：分站管理 api/sites.php。
namespace TalviraStub
{
    public static class Sites
    {
        public static object Handle(Ctx c) { c.Need(); throw new Fail("未知的操作：" + c.Act); }
    }
}
