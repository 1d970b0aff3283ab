/*
 * Tests photo upload, listing, filtering, thumbnails, household albums and site isolation through
 * Api.I against the stub server. It also tests the photo dialog, the photo archive page and the
 * album window that display these photos. Helpers write roster rows straight into the stub Db and
 * create blank PNGs of a chosen size. They upload each PNG and take the first row of a one-item
 * photo list as the new photo's id. Rows are tied together only by ID number and household number,
 * which is what the household and person views search on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Talvira;
using Xunit;

namespace Talvira.Tests
{
    [Collection("stub")]
    public sealed class PhotoTests
    {
        /// <summary>
        /// Holds Db.Lock while inserting, as the other stub-table accesses here do. It returns the
        /// new row id, and site defaults to 1.
        /// </summary>
        static int 行(string table, string name, string card, string hh = "", int site = 1)
        {
            lock (TalviraStub.Db.Lock)
                return (int)TalviraStub.Db.Insert(table, new JObject { ["site_id"] = site, ["name"] = name, ["id_card"] = card, ["household_no"] = hh })["id"];
        }

        static string 图(int w, int h)
        {
            // A GUID name keeps each temp file separate. The bitmap is blank, and only its size
            // matters to the size checks.
            string f = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            using (Bitmap b = new Bitmap(w, h)) b.Save(f, ImageFormat.Png);
            return f;
        }

        static int 传(string module, int id, string note = "", int w = 40, int h = 30)
        {
            // UploadPhoto returns "" on success and a message on refusal. The id lookup falls back
            // to 0 when the list is empty.
            Assert.Equal("", Api.I.UploadPhoto(module, id, 图(w, h), note));
            return Json.GetInt(Json.Obj(Api.I.PhotoList(Api.A("limit", "1")).Rows()[0]), "id", 0);
        }

        // 18：记录的照片弹窗——同一身份证号在各名册下的照片都列出来，能看图、能删
        [Fact]
        public void 记录照片弹窗列出此人各名册照片并可删除()
        {
            // The same ID number appears in two rosters. The dialog opened on the party record
            // must therefore list both photos, the later party upload first.
            int v = 行("villager", "照甲", "410101199001010011", "PT-1"), p = 行("party", "照甲", "410101199001010011");
            传("villager", v, "正面照");
            int last = 传("party", p, "入党照");
            using (PhotoDialog d = new PhotoDialog("party", p, "照甲"))
            {
                Stub.Call(d, "Reload");
                Assert.Equal(2, Stub.Field<List<object>>(d, "_items").Count);
                Assert.Contains("入党照  [party]", Stub.Field<ListBox>(d, "_list").Items[0].ToString());
                // The viewer shows the first photo at its original 40×30 size, not scaled.
                Assert.Equal(new Size(40, 30), Stub.Field<PictureBox>(d, "_view").Image.Size);

                Api.I.Call("api/mobile.php", "photo_delete", Api.A("id", Api.S(last)), true);
                Stub.Call(d, "Reload");
                Assert.Single(Stub.Field<List<object>>(d, "_items"));
            }
            // Deleting through the API must also remove the stored file, named after the photo id,
            // from the stub's photos folder.
            Assert.False(File.Exists(Path.Combine(Stub.DataDir, "photos", last + ".png")));
        }

        // 34：照片档案页——列表、统计、删除后刷新
        [Fact]
        public void 照片档案页列出统计并删除()
        {
            int v = 行("villager", "照乙", "410101199001010022", "PT-2");
            int id = 传("villager", v, "档案页");
            // The form is disposed in finally instead of with using, so it is released even when
            // an assertion fails.
            MainForm mf = Stub.OpenMain();
            try
            {
                PhotoPage page = (PhotoPage)Stub.Open(mf, "照片档案");
                page.RefreshData();
                int total = Stub.Field<int>(page, "_total");
                Assert.Equal("照乙", Json.Get(Json.Obj(Stub.Field<List<object>>(page, "_rows")[0]), "person"));
                // The page's total must match the server's photo count. After one delete and a
                // refresh it must be exactly one lower.
                Assert.Equal(total, Json.GetInt(Api.I.PhotoCounts(), "total", -1));
                Assert.Equal("户籍名册", Json.Get(Json.Obj(Stub.Field<List<object>>(page, "_rows")[0]), "origin_label"));

                Api.I.PhotoDelete(id);
                page.RefreshData();
                Assert.Equal(total - 1, Stub.Field<int>(page, "_total"));
            }
            finally { mf.Dispose(); }
        }

        // 17：整户相册——户里每个人在各名册下的照片
        [Fact]
        public void 整户相册含户内各人各名册的照片()
        {
            // Household PT-3 holds the head and the wife. The head also has a welfare record, so
            // the three uploads give two people, three photos, and two of those photos for the
            // head.
            int a = 行("villager", "户主丙", "410101199001010033", "PT-3"), b = 行("villager", "妻丙", "410101199001010044", "PT-3");
            int w = 行("welfare", "户主丙", "410101199001010033");
            传("villager", a); 传("welfare", w); 传("villager", b);
            Dictionary<string, object> r = Api.I.PhotoHousehold("PT-3").Map();
            Assert.Equal(2, Json.SubArr(r, "people").Count);
            Assert.Equal(3, PhotoBook.Flat(r).Count);
            Assert.Equal(2, PhotoBook.Of(r, "410101199001010033").Count);

            // 整户相册窗：窗口显示前后台已取回的缩略图，显示后都贴上
            using (AlbumForm f = new AlbumForm("整户相册 —— 户号 PT-3", PhotoBook.Flat(r), false, null))
            {
                PhotoWall wall = Stub.Field<PhotoWall>(f, "_wall");
                List<PhotoTile> tiles = Stub.Field<List<PhotoTile>>(wall, "_tiles");
                // Thumbnails load in the background. The loop waits up to 100 × 50 ms until every
                // tile's id, stored in Tag, is in the wall's cache. Then Show and DoEvents let the
                // posted images be attached.
                for (int i = 0; i < 100 && tiles.Exists(t => Stub.Call(wall, "缓存里的", (int)t.Tag) == null); i++) System.Threading.Thread.Sleep(50);
                f.Show();
                Application.DoEvents();
                Assert.All(tiles, t => Assert.NotNull(Stub.Field<PictureBox>(t, "_pic").Image));

                // 删除后重拉（SetRows）时上一批还有排队没贴的图：那批图已随缓存释放，不能贴到新的缩略图上
                f.Hide();
                // The first SetRows fills the cache again, and the 200 ms sleep gives that batch
                // time to queue its images. The snapshot holds those images. The second SetRows
                // then releases them, and DoEvents runs any queued attachments, none of which may
                // reach a tile.
                f.SetRows(PhotoBook.Flat(r));
                for (int i = 0; i < 100 && tiles.Exists(t => Stub.Call(wall, "缓存里的", (int)t.Tag) == null); i++) System.Threading.Thread.Sleep(50);
                System.Threading.Thread.Sleep(200);
                List<Image> 旧图 = new List<Image>(Stub.Field<Dictionary<int, Image>>(wall, "_cache").Values);
                f.SetRows(PhotoBook.Flat(r));
                Application.DoEvents();
                Assert.All(tiles, t => Assert.DoesNotContain(Stub.Field<PictureBox>(t, "_pic").Image, 旧图));
            }
        }

        // 筛选：关键字（姓名／身份证／户号／备注）、名册、户号，分页与总数
        [Fact]
        public void 照片列表按关键字名册户号筛选并分页()
        {
            // The villager record has two photos and the disabled record one, all under one ID
            // number.
            int v = 行("villager", "照丁", "410101199001010055", "PT-4"), d = 行("disabled", "照丁", "410101199001010055");
            传("villager", v, "丁一"); 传("villager", v, "丁二"); 传("disabled", d, "丁三");
            Assert.Equal(3, Api.I.PhotoList(Api.A("keyword", "410101199001010055")).Count);
            Assert.Equal(1, Api.I.PhotoList(Api.A("keyword", "丁二")).Count);
            // The household filter also finds the disabled-roster photo through the shared ID
            // number. Adding a module filter narrows the result to that one photo.
            Assert.Equal(3, Api.I.PhotoList(Api.A("household_no", "PT-4")).Count);  // 残疾人名册的照片也按身份证号归到户
            Assert.Equal(1, Api.I.PhotoList(Api.A("household_no", "PT-4", "module", "disabled")).Count);
            ApiResult p2 = Api.I.PhotoList(Api.A("household_no", "PT-4", "page", "2", "limit", "2"));
            // Count is the full total of 3, while page 2 of size 2 holds only the one remaining
            // row.
            Assert.Equal(3, p2.Count);
            Assert.Single(p2.Rows());
        }

        // 缩略图：w 给出时不超过 w×w、按比例；不给就是原图
        [Fact]
        public void 缩略图按w等比缩小原图不变()
        {
            int id = 传("villager", 行("villager", "照戊", "410101199001010066"), "", 800, 400);
            Func<string, string[], Size> 尺寸 = (script, kv) =>
            {
                using (MemoryStream ms = new MemoryStream(Api.I.DownloadBytes(script, Api.A(kv))))
                using (Image img = Image.FromStream(ms)) return img.Size;
            };
            // The upload is 800×400. With w=300 the longer side becomes 300 and the 2:1 ratio
            // gives 150. Without w, both endpoints return the original size.
            Assert.Equal(new Size(300, 150), 尺寸("api/photo.php", new[] { "act", "raw", "id", Api.S(id), "w", "300" }));
            Assert.Equal(new Size(800, 400), 尺寸("api/photo.php", new[] { "act", "raw", "id", Api.S(id) }));
            Assert.Equal(new Size(800, 400), 尺寸("api/mobile.php", new[] { "id", Api.S(id) }));
        }

        // 分站隔离与出错：别的村的照片看不到、取不到、删不掉；没有的照片答非 2xx；不是图片、记录不存在都拒收
        [Fact]
        public void 别村和不存在的照片取不到上传要图片和记录()
        {
            int other = 行("villager", "东庄人", "410101199001010077", "DZ-1", 2);
            Api.I.SwitchSite(2);
            int id;
            // The upload runs as site 2. The switch back in finally keeps the rest of the test on
            // site 1 even if the upload throws.
            try { id = 传("villager", other); }
            finally { Api.I.SwitchSite(1); }
            // Limit 500 makes the list wide enough that a missing id means the photo is hidden
            // from site 1, not pushed to a later page.
            Assert.DoesNotContain(Api.I.PhotoList(Api.A("limit", "500")).Rows(), r => Json.GetInt(Json.Obj(r), "id", 0) == id);
            // Downloads answer with a non-2xx status, which surfaces as WebException, while delete
            // reports through ApiException.
            Assert.Throws<WebException>(() => Api.I.DownloadBytes("api/mobile.php", Api.A("id", Api.S(id))));
            Assert.Throws<WebException>(() => Api.I.DownloadBytes("api/photo.php", Api.A("act", "raw", "id", "99999")));
            Assert.Throws<ApiException>(() => Api.I.PhotoDelete(id));

            int v = 行("villager", "照己", "410101199001010088");
            string txt = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(txt, "不是图");
            Assert.Contains("只能上传", Api.I.UploadPhoto("villager", v, txt, ""));
            Assert.Contains("不存在", Api.I.UploadPhoto("villager", 99999, 图(10, 10), ""));
            // A record belonging to another site is refused exactly like a record id that does not
            // exist.
            Assert.Contains("不存在", Api.I.UploadPhoto("villager", other, 图(10, 10), ""));
        }
    }
}
