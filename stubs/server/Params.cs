// 村务管理系统服务端的替身（stand-in）：默认参数 api/param.php。
namespace TalviraStub
{
    public static class Params
    {
        public static object Handle(Ctx c) { c.Need(); throw new Fail("未知的操作：" + c.Act); }
    }
}
