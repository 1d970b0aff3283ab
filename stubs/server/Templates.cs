// 村务管理系统服务端的替身（stand-in）：打印模板 api/template.php。
namespace TalviraStub
{
    public static class Templates
    {
        public static object Handle(Ctx c) { c.Need(); throw new Fail("未知的操作：" + c.Act); }
    }
}
