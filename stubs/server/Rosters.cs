// 村务管理系统服务端的替身（stand-in）：名册 api/villager.php、party、retired、disabled、welfare、land、insurance。
namespace TalviraStub
{
    public static class Rosters
    {
        public static object Handle(Ctx c) { c.Need(); throw new Fail("未知的操作：" + c.Act); }
    }
}
