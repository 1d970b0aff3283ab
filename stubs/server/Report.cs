// 村务管理系统服务端的替身（stand-in）：综合统计 api/report.php。
namespace TalviraStub
{
    public static class Report
    {
        public static object Handle(Ctx c) { c.Need(); throw new Fail("未知的操作：" + c.Act); }
    }
}
