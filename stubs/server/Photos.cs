// 村务管理系统服务端的替身（stand-in）：照片 api/photo.php 与 mobile.php 的 photo_*。
namespace TalviraStub
{
    public static class Photos
    {
        public static object Mobile(Ctx c) { c.Need(); throw new Fail("未知的操作：" + c.Act); }
        public static object Handle(Ctx c) { c.Need(); throw new Fail("未知的操作：" + c.Act); }
    }
}
