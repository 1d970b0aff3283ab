// 村务管理系统服务端的替身（stand-in）：批量导入 api/import.php 与 villager.php 的导入动作。
namespace TalviraStub
{
    public static class Import
    {
        public static readonly string[] Acts = { "template", "upload", "import", "import_cancel" };
        public static object Handle(Ctx c) { c.Need(); throw new Fail("未知的操作：" + c.Act); }
    }
}
