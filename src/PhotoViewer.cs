/*
 * Shows village photo records in WinForms without touching the database itself. A caller hands in
 * photo rows as dictionaries, and PhotoWall turns each row into a PhotoTile. It then downloads
 * 300-pixel thumbnails from api/photo.php on a background thread, caches them by id, and posts
 * each one onto its tile through BeginInvoke. A generation counter, bumped by every Fill and
 * ClearCache, makes images from an older batch get dropped. Selection lives on the wall:
 * PhotoViewerForm and AlbumForm read the current row from it, step through it, and call LoadFull
 * for full-size bytes to show or save. PhotoBook gathers the per-person photo arrays of a record
 * into the flat row list these forms take.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Talvira
{
    // ============================================================
    //  村务管理系统（EXE 版）· "照片"在客户端的几个界面
    //
    //   PhotoTile       · 一张缩略图 = 一个正方形框 + 下面的姓名标题
    //   PhotoWall       · 一面墙：FlowLayoutPanel 里排满 PhotoTile
    //   PhotoViewerForm · 点"看大图"弹出的大窗口，可以上一张/下一张，
    //                     可以另存到本地
    //   AlbumForm       · 带缩略图墙的窗口：看大图、另存、删除
    //
    //  这些控件不直接碰数据库：
    //   · 调用方把"照片行"（photo_get / timeline 里的 photos 数组里的那种）交给它们；
    //   · AlbumForm 点了"删除"就调 Api.I.PhotoDelete(id)，成功后调一次"删除后"回调，
    //     让调用方重新拉数据并调用 SetRows。
    // ============================================================

    // ------------------------------------------------------------
    //  一张缩略图
    // ------------------------------------------------------------
    public sealed class PhotoTile : Panel
    {
        /// <summary>
        /// PhotoWall.Current hands back this very dictionary, while Fill keeps the numeric id
        /// separately in the tile's Tag for matching downloaded thumbnails.
        /// </summary>
        public Dictionary<string, object> Row;               // 照片行（名字/备注/来源）
        /// <summary>
        /// Change it through SetSelected so the border repaints; OnPaint draws a 2px primary border
        /// when set and a 1px line border otherwise.
        /// </summary>
        public bool Selected;

        private readonly PictureBox _pic;
        private readonly Label _cap;
        public event EventHandler Picked;                      // 单击
        public event EventHandler Opened;                      // 双击

        /// <summary>
        /// Size is the square box plus 8px padding on each side and a 30px caption placed at
        /// box+12; with box = 128 the tile is 144 by 174.
        /// </summary>
        public PhotoTile(Dictionary<string, object> row, int box)
        {
            Row = row; Width = box + 16; Height = box + 46;
            BackColor = Ui.CardBg; Margin = new Padding(0, 0, 12, 12);
            Cursor = Cursors.Hand;

            _pic = new PictureBox {
                Left = 8, Top = 8, Width = box, Height = box,
                BackColor = Ui.SoftBg, SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand,
            };
            Controls.Add(_pic);

            _cap = new Label {
                Left = 8, Top = box + 12, Width = box, Height = 30,
                Font = Ui.FSmall, ForeColor = Ui.TextMain, Cursor = Cursors.Hand,
            };
            // An empty person value gets a placeholder caption instead of a blank one.
            string who = Json.Get(row, "person");
            _cap.Text = who == "" ? "（未记录姓名）" : who;
            Controls.Add(_cap);

            // The picture and caption sit on top of the panel and take their own mouse events, so
            // all three are wired; the events always carry the tile as sender, which Fill's
            // handlers cast back to PhotoTile.
            Wire(this); Wire(_pic); Wire(_cap);
        }

        private void Wire(Control c)
        {
            c.Click += (s, e) => { if (Picked != null) Picked(this, EventArgs.Empty); };
            c.DoubleClick += (s, e) => { if (Opened != null) Opened(this, EventArgs.Empty); };
        }

        public void SetImage(Image img)
        {
            // A null image clears the picture and appends a "can't be read" note to the person's
            // name in the caption.
            if (img == null) { _pic.Image = null; _cap.Text = Json.Get(Row, "person") + "（图片读不出来）"; return; }
            // The wall passes bitmaps straight from its cache, so the tile does not own them;
            // ClearCache disposes them.
            _pic.Image = img;
        }

        /// <summary>
        /// Both the panel and the picture are invalidated so the border change is repainted right
        /// away.
        /// </summary>
        public void SetSelected(bool on) { Selected = on; Invalidate(); _pic.Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The rectangle is drawn at Width-1, Height-1 so its right and bottom edges stay
            // inside the panel.
            using (var pen = new Pen(Selected ? Ui.Primary : Ui.Line, Selected ? 2 : 1))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    // ------------------------------------------------------------
    //  一面缩略图墙
    // ------------------------------------------------------------
    public sealed class PhotoWall : FlowLayoutPanel
    {
        /// <summary>
        /// Tiles in display order; Step and CurrentIndex work on these indexes, and Controls may
        /// instead hold only the empty-list hint label.
        /// </summary>
        private readonly List<PhotoTile> _tiles = new List<PhotoTile>();
        /// <summary>
        /// Thumbnails by photo id, read and written by both the UI thread and the loader thread, so
        /// every access takes _锁; Fill reuses entries and only ClearCache empties it.
        /// </summary>
        private readonly Dictionary<int, Image> _cache = new Dictionary<int, Image>();
        private int _box = 128;
        private int _代;                    // 换一批数据就 +1，好让上一批还没回来的图直接丢掉
        private readonly object _锁 = new object();
        /// <summary>
        /// Set by Pick from the tile's Tag and reset to 0 when the tiles are disposed.
        /// </summary>
        public int CurrentId;               // 当前选中的那张照片的 id

        public event EventHandler DoubleClickTile;

        public PhotoWall()
        {
            Dock = DockStyle.Fill; AutoScroll = true; WrapContents = true;
            FlowDirection = FlowDirection.LeftToRight;
            BackColor = Ui.PageBg; Padding = new Padding(14, 12, 6, 12);
        }

        /// <summary>
        /// Only tiles built by later Fill calls use the new size.
        /// </summary>
        public void SetBox(int box) { _box = box; }

        // rows：照片行的列表。数据先摆上，图片在后台一张张取，取一张贴一张，不卡界面。
        public void Fill(List<object> rows, string 空提示)
        {
            // Old tiles go first and the generation is bumped, so a loader thread from the
            // previous Fill stops at its next check and any image it already posted is ignored.
            DisposeTiles();
            _tiles.Clear();
            _代++;
            // With no rows only the hint label is shown and nothing is selected, so Current
            // returns null and the album's actions warn the user.
            if (rows.Count == 0)
            {
                Label 提示 = Ui.Muted(空提示);
                提示.Margin = new Padding(4, 20, 0, 0);
                Controls.Add(提示);
                return;
            }

            // Layout is suspended so the panel reflows once after all tiles are added rather than
            // once per tile.
            SuspendLayout();
            var 要取 = new List<int>();
            foreach (object row in rows)
            {
                Dictionary<string, object> r = Json.Obj(row);
                // A missing id becomes 0; such a tile is still shown and selectable, but it is
                // never queued for a thumbnail.
                int id = Json.GetInt(r, "id", 0);
                var tile = new PhotoTile(r, _box);
                tile.Tag = id;
                tile.Picked += (s, e) => Pick((PhotoTile)s);
                tile.Opened += (s, e) => { Pick((PhotoTile)s); if (DoubleClickTile != null) DoubleClickTile(this, EventArgs.Empty); };
                Controls.Add(tile);
                _tiles.Add(tile);
                if (id > 0)
                {
                    // Cache hits are shown immediately; only misses go to the background loader.
                    Image img = 缓存里的(id);
                    if (img != null) tile.SetImage(img); else 要取.Add(id);
                }
            }
            ResumeLayout();

            // The first tile is selected automatically, so Current is non-null after any non-empty
            // fill.
            if (_tiles.Count > 0) Pick(_tiles[0]);
            if (要取.Count > 0) 后台取图(要取);
        }

        private Image 缓存里的(int id)
        {
            lock (_锁) return _cache.ContainsKey(id) ? _cache[id] : null;
        }

        /// <summary>
        /// One background thread per Fill downloads the queued ids one after another in row order;
        /// it records the generation current at start.
        /// </summary>
        private void 后台取图(List<int> 编号们)
        {
            int 本代 = _代;
            var 线 = new Thread(() => {
                foreach (int id in 编号们)
                {
                    // Checked before each download, so a stale thread stops after at most one more
                    // request.
                    if (本代 != _代) return;
                    Image img = Load(id);
                    // Load has already put the bitmap in the cache, so even when this post is
                    // skipped, OnHandleCreated or a later Fill can still use it.
                    if (img != null && 本代 == _代) 贴图(id, img, 本代);
                }
            });
            线.IsBackground = true;
            线.Start();
        }

        private void 贴图(int id, Image img, int 本代)
        {
            // Runs on the loader thread; BeginInvoke needs a window handle, so without one nothing
            // is posted and OnHandleCreated fills the tile from the cache instead.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                // Runs on the UI thread and checks the generation again, since a Fill may happen
                // between posting and running; only the first tile with a matching id gets the
                // image here.
                MethodInvoker 活 = () => {
                    if (IsDisposed || 本代 != _代) return;
                    foreach (PhotoTile t in _tiles)
                    {
                        if (t.Tag != null && (int)t.Tag == id) { t.SetImage(img); break; }
                    }
                };
                // Exceptions from posting, for example when the handle goes away after the check
                // above, are ignored and the image is simply not shown.
                BeginInvoke(活);
            }
            catch (Exception) { }
        }

        // 窗口还没显示（句柄没建）时取回的图贴不上：句柄建好后从缓存补贴
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Only thumbnails already in the cache are applied here; ones still downloading arrive
            // later through 贴图 as usual.
            foreach (PhotoTile t in _tiles) { Image img = t.Tag == null ? null : 缓存里的((int)t.Tag); if (img != null) t.SetImage(img); }
        }

        // ---- 选中 ----
        private void Pick(PhotoTile tile)
        {
            // Exactly the given tile ends up selected; a null tile deselects all and sets
            // CurrentId to 0.
            foreach (PhotoTile t in _tiles) t.SetSelected(ReferenceEquals(t, tile));
            CurrentId = tile == null ? 0 : (int)tile.Tag;
        }

        public Dictionary<string, object> Current()
        {
            // Returns the row of the selected tile, or null when the wall is empty.
            foreach (PhotoTile t in _tiles) if (t.Selected) return t.Row;
            return null;
        }

        public int Count { get { return _tiles.Count; } }

        public int CurrentIndex()
        {
            for (int i = 0; i < _tiles.Count; i++) if (_tiles[i].Selected) return i;
            return -1;
        }

        // 往前（delta=-1）或往后（delta=1）挪一张并选上；挪好了返回那张照片的行，没得挪返回 null
        public Dictionary<string, object> Step(int delta)
        {
            // With 5 tiles and index 4 selected, Step(1) computes 5, which is out of range, so it
            // returns null and the selection stays; Step(-1) selects index 3 and returns its row.
            int 现 = CurrentIndex();
            if (现 < 0) return null;
            int 新 = 现 + delta;
            if (新 < 0 || 新 >= _tiles.Count) return null;
            Pick(_tiles[新]);
            return _tiles[新].Row;
        }

        /// <summary>
        /// Applies the same bounds as Step without changing the selection; the viewer uses it to
        /// enable its arrow buttons.
        /// </summary>
        public bool CanStep(int delta)
        {
            int 现 = CurrentIndex();
            if (现 < 0) return false;
            int 新 = 现 + delta;
            return 新 >= 0 && 新 < _tiles.Count;
        }

        // ---- 取图 ----
        // 缩略图：w=300，够 128px 的框在任何分辨率下都清楚；
        // 体积也小，上百张图也不卡。
        public Image Load(int id)
        {
            // Ids of 0 or less are never requested; a cached thumbnail is returned as the shared
            // instance.
            if (id <= 0) return null;
            Image 在 = 缓存里的(id);
            if (在 != null) return 在;
            byte[] bytes = null;
            string 错 = "";
            // A download error, or a null or empty reply, yields null and nothing is cached, so
            // the next Fill tries again.
            try { bytes = Api.I.DownloadBytes("api/photo.php", Api.A("act", "raw", "id", Api.S(id), "w", "300")); }
            catch (Exception e) { 错 = e.Message; }
            if (错 != "" || bytes == null || bytes.Length == 0) return null;
            try
            {
                using (var ms = new MemoryStream(bytes))
                using (Image raw = Image.FromStream(ms))
                {
                    // 缩到装得下图的最大尺寸：不留原图的引用，别的线程还能用
                    int w = raw.Width, h = raw.Height, 界 = 300;
                    // Example: 1200x800 gives k = 300/1200 = 0.25 and a 300x200 result, while
                    // 200x100 stays as is; Math.Max keeps a very thin image such as 3000x5 from
                    // shrinking to a zero height.
                    if (w > 界 || h > 界)
                    {
                        float k = w > h ? (float)界 / w : (float)界 / h;
                        w = Math.Max(1, (int)(w * k)); h = Math.Max(1, (int)(h * k));
                    }
                    // Image.FromStream needs its stream kept open for as long as the image is
                    // used, so the thumbnail is drawn into a new bitmap that survives both using
                    // blocks.
                    var bmp = new Bitmap(w, h);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(raw, 0, 0, w, h);
                    }
                    // Stored under the lock before returning, so the UI thread's cache lookups can
                    // see it.
                    lock (_锁) _cache[id] = bmp;
                    return bmp;
                }
            }
            catch (Exception) { return null; }
        }

        // 拿整张图：查看和另存都用这个
        public byte[] LoadFull(int id)
        {
            // Without the w parameter the full image comes back; it is not cached, so every view
            // or save downloads it again, and any exception becomes null.
            try { return Api.I.DownloadBytes("api/photo.php", Api.A("act", "raw", "id", Api.S(id))); }
            catch (Exception) { return null; }
        }

        // ---- 释放 ----
        private void DisposeTiles()
        {
            // Disposing a child removes it from Controls, so the loop runs backwards to keep the
            // remaining indexes valid; the hint label is disposed too.
            for (int i = Controls.Count - 1; i >= 0; i--) Controls[i].Dispose();
            Controls.Clear();
            CurrentId = 0;
        }

        public void ClearCache()
        {
            // Bumping the generation stops in-flight loads from posting, then every cached bitmap
            // is disposed; SetRows follows this with Fill, which replaces the tiles still showing
            // those bitmaps.
            _代++;
            lock (_锁)
            {
                foreach (KeyValuePair<int, Image> kv in _cache) if (kv.Value != null) kv.Value.Dispose();
                _cache.Clear();
            }
        }
    }

    // ------------------------------------------------------------
    //  大窗口
    // ------------------------------------------------------------
    public sealed class PhotoViewerForm : Form
    {
        /// <summary>
        /// Starts as the row passed in and is replaced each time Step moves to another photo.
        /// </summary>
        private Dictionary<string, object> _row;
        /// <summary>
        /// May be null; then both arrows stay disabled, and loading or saving gets no bytes and
        /// shows a warning.
        /// </summary>
        private readonly PhotoWall _wall;
        private PictureBox _pic;
        private Label _info;
        private Button _btnPrev, _btnNext;

        // row：当前这张的照片行；wall：它所在的那面墙——有了它才有"上一张/下一张"
        public PhotoViewerForm(Dictionary<string, object> row, PhotoWall wall)
        {
            _row = row; _wall = wall;
            Text = "照片 —— " + 标题(_row);
            Font = Ui.FBody;
            BackColor = Color.FromArgb(60, 66, 76);
            ClientSize = new Size(940, 720);
            MinimumSize = new Size(620, 480);
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false; Icon = null;

            _pic = new PictureBox {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(60, 66, 76),
                SizeMode = PictureBoxSizeMode.Zoom,
            };
            Controls.Add(_pic);

            Panel bar = Ui.Bar(58);
            bar.Dock = DockStyle.Bottom;
            bar.Padding = new Padding(14, 0, 14, 0);

            var btns = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, BackColor = Ui.CardBg,
            };
            bar.Controls.Add(btns);

            _info = Ui.Muted("");
            _info.Dock = DockStyle.Right; _info.AutoSize = false; _info.Width = 340;
            _info.TextAlign = ContentAlignment.MiddleRight; _info.Padding = new Padding(0, 0, 16, 0);
            bar.Controls.Add(_info);

            Button prev = Ui.Small("◀ 上一张", false);
            prev.Margin = new Padding(0, 13, 8, 0);
            prev.Click += (s, e) => Step(-1);
            btns.Controls.Add(prev);

            Button next = Ui.Small("下一张 ▶", false);
            next.Margin = new Padding(0, 13, 8, 0);
            next.Click += (s, e) => Step(1);
            btns.Controls.Add(next);

            Button save = Ui.Small("另存到本地", true);
            save.Margin = new Padding(0, 13, 8, 0);
            save.Click += (s, e) => Save();
            btns.Controls.Add(save);

            Button close = Ui.Small("关闭", false);
            close.Margin = new Padding(0, 13, 0, 0);
            // DialogResult Cancel closes the modal window, and CancelButton also binds Esc to it.
            close.DialogResult = DialogResult.Cancel;
            btns.Controls.Add(close);

            _btnPrev = prev; _btnNext = next;
            CancelButton = close;
            Controls.Add(bar);

            // KeyPreview lets the form see Left and Right before the focused button does; marking
            // them handled keeps the arrows from just moving focus.
            KeyPreview = true;
            KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Left) { Step(-1); e.Handled = true; }
                else if (e.KeyCode == Keys.Right) { Step(1); e.Handled = true; }
            };

            // Runs in the constructor, so the full image is downloaded synchronously before the
            // window appears.
            ShowPhoto();
        }

        // ---------- 数据 ----------
        private void ShowPhoto()
        {
            // Every move repeats the whole sequence: title, info line, arrow state, then the
            // image.
            Text = "照片 —— " + 标题(_row);
            _info.Text = 描述(_row);
            UpdateNav();
            LoadImage();
        }

        private void UpdateNav()
        {
            _btnPrev.Enabled = _wall != null && _wall.CanStep(-1);
            _btnNext.Enabled = _wall != null && _wall.CanStep(1);
        }

        private void Step(int delta)
        {
            if (_wall == null) return;
            // Moving here also moves the wall's selection, so the album keeps the last viewed
            // photo selected after the viewer closes.
            Dictionary<string, object> r = _wall.Step(delta);
            if (r == null) return;
            _row = r;
            ShowPhoto();
        }

        private void LoadImage()
        {
            int id = Json.GetInt(_row, "id", 0);
            byte[] bytes = _wall == null ? null : _wall.LoadFull(id);
            // The old image is detached before it is disposed so the box never paints a disposed
            // bitmap; if the new load fails, the box stays blank instead of showing the previous
            // photo.
            Image 旧 = _pic.Image;
            _pic.Image = null;
            if (旧 != null) 旧.Dispose();
            if (bytes == null || bytes.Length == 0)
            {
                Ui.Warn("这张照片读不出来（可能文件已被清理，或不属于当前村）。");
                return;
            }
            try
            {
                // The decoded image is copied into a new Bitmap so the memory stream can be
                // closed.
                using (var ms = new MemoryStream(bytes))
                using (Image img = Image.FromStream(ms))
                    _pic.Image = new Bitmap(img);
            }
            catch (Exception e) { Ui.Warn("这张照片不是有效的图片：" + e.Message); }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Frees the last full-size bitmap when the window closes.
            if (_pic != null && _pic.Image != null) { _pic.Image.Dispose(); _pic.Image = null; }
        }

        /// <summary>
        /// Downloads the full image again instead of reusing the one on screen.
        /// </summary>
        private void Save()
        {
            int id = Json.GetInt(_row, "id", 0);
            byte[] bytes = _wall == null ? null : _wall.LoadFull(id);
            if (bytes == null || bytes.Length == 0) { Ui.Warn("没有取到图片内容，无法保存。"); return; }
            string 名 = Json.Get(_row, "person");
            if (名 == "") 名 = "照片";
            // The suggested name is person_timestamp.jpg with "照片" standing in for an empty name;
            // a message appears only when a non-empty path comes back.
            string 存到 = FileSave.Bytes(bytes, 名 + "_" + 时间戳(_row) + ".jpg",
                "图片文件 (*.jpg)|*.jpg|所有文件 (*.*)|*.*", "jpg");
            if (存到 != "") Ui.Info("已保存到：\r\n" + 存到);
        }

        // ---------- 文字 ----------
        private static string 标题(Dictionary<string, object> row)
        {
            // Without a person name the title falls back to "第 id 张".
            string 人 = Json.Get(row, "person");
            if (人 != "") return 人;
            return "第 " + Json.Get(row, "id") + " 张";
        }

        private static string 时间戳(Dictionary<string, object> row)
        {
            string 存 = Json.Get(row, "created_at");
            // Dashes and colons are removed and the space becomes an underscore, giving a
            // filename-friendly stamp.
            return 存.Replace("-", "").Replace(":", "").Replace(" ", "_");
        }

        // 来源 · 户号 · 备注 · 拍摄人 · 上传时间：拼成一句看得清的话摆在图下面
        private static string 描述(Dictionary<string, object> row)
        {
            var 节 = new List<string>();
            string 从 = Json.Get(row, "origin_label");
            string 备 = Json.Get(row, "note");
            string 管 = Json.Get(row, "admin_name");
            string 时 = Json.Get(row, "created_at");
            string 户 = Json.Get(row, "household_no");
            if (从 != "") 节.Add("来源：" + 从);
            if (户 != "") 节.Add("户号：" + 户);
            if (备 != "") 节.Add("备注：" + 备);
            if (管 != "") 节.Add("拍摄人：" + 管);
            if (时 != "") 节.Add(时);
            // Empty fields are skipped and the rest are joined with a dot padded by ideographic
            // spaces; a row with none of these fields gives an empty string.
            return string.Join("\u3000·\u3000", 节);
        }
    }

    // ============================================================
    //  一个带缩略图墙的大窗口：户口簿和"所有照片"一页都用它。
    //  窗口本身不拉数据：调用方把照片行交进来，删除成功后调"删除后"回调。
    // ============================================================
    public sealed class AlbumForm : Form
    {
        private readonly PhotoWall _wall;
        private readonly string _空提示;

        // 标题：窗口标题；含"户"字时，没有照片的提示说"这户"，否则说"这位"。
        public AlbumForm(string 标题, List<object> 照片, bool 可删除, EventHandler 删除后)
        {
            Text = 标题;
            Font = Ui.FBody;
            BackColor = Ui.PageBg;
            ClientSize = new Size(1040, 700);
            MinimumSize = new Size(760, 520);
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false; Icon = null;

            // Buttons flow right to left, so the first one added, 看大图, sits at the far right.
            var bar = Ui.Bar(54);
            bar.Dock = DockStyle.Bottom;
            var btns = new FlowLayoutPanel {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 12, 14, 0), BackColor = Ui.CardBg,
            };
            bar.Controls.Add(btns);

            Button btnView = Ui.Small("看大图", true);
            btnView.Anchor = AnchorStyles.Left;
            btnView.Click += (s, e) => View();
            btns.Controls.Add(btnView);

            Button btnSave = Ui.Small("另存到本地", false);
            btnSave.Anchor = AnchorStyles.Left;
            btnSave.Click += (s, e) => Save();
            btns.Controls.Add(btnSave);

            // Deletable albums get a delete button and no Close or Esc binding; read-only ones get
            // a Close button bound to Esc.
            if (可删除)
            {
                Button btnDel = Ui.Small("删除", false);
                btnDel.Anchor = AnchorStyles.Left;
                btnDel.Margin = new Padding(0);
                // The callback fires only when Delete returns true, meaning the user confirmed and
                // the API call succeeded.
                btnDel.Click += (s, e) => { if (Delete()) { if (删除后 != null) 删除后(this, EventArgs.Empty); } };
                btns.Controls.Add(btnDel);
            }
            else
            {
                Button close = Ui.Small("关闭", false);
                close.Anchor = AnchorStyles.Left;
                close.Margin = new Padding(0);
                close.DialogResult = DialogResult.Cancel;
                btns.Controls.Add(close);
                CancelButton = close;
            }
            Controls.Add(bar);

            _wall = new PhotoWall();
            _wall.DoubleClickTile += (s, e) => View();
            Controls.Add(_wall);
            Controls.Add(bar);

            // A title containing "户" gives "这户还没有留档照片。", any other title gives "这位…".
            _空提示 = "这" + (标题.IndexOf("户") >= 0 ? "户" : "位") + "还没有留档照片。";
            _wall.Fill(照片, _空提示);
        }

        // 换一批数据（删了一张之后页面重新拉）
        public void SetRows(List<object> rows)
        {
            // Clearing first drops every cached thumbnail and stops the old loader, so the new
            // rows' thumbnails are downloaded again.
            _wall.ClearCache();
            _wall.Fill(rows, _空提示);
        }

        // ---------- 动作 ----------
        private void View()
        {
            Dictionary<string, object> row = _wall.Current();
            if (row == null) { Ui.Warn("请先点一下要看的那张照片。"); return; }
            // The viewer shares this wall, so its arrows walk the album's tiles and move the
            // album's selection.
            using (var dlg = new PhotoViewerForm(row, _wall))
                dlg.ShowDialog(this);
        }

        private void Save()
        {
            Dictionary<string, object> row = _wall.Current();
            if (row == null) { Ui.Warn("请先点一下要保存的那张照片。"); return; }
            int id = Json.GetInt(row, "id", 0);
            byte[] bytes = _wall.LoadFull(id);
            if (bytes == null || bytes.Length == 0) { Ui.Warn("没有取到图片内容，无法保存。"); return; }
            string 名 = Json.Get(row, "person");
            if (名 == "") 名 = "照片";
            // Unlike the viewer's filename, only colons and spaces are changed here; dashes in
            // created_at are kept.
            string 存 = FileSave.Bytes(bytes, 名 + "_" + Json.Get(row, "created_at").Replace(":", "").Replace(" ", "_") + ".jpg",
                "图片文件 (*.jpg)|*.jpg|所有文件 (*.*)|*.*", "jpg");
            if (存 != "") Ui.Info("已保存到：\r\n" + 存);
        }

        private bool Delete()
        {
            Dictionary<string, object> row = _wall.Current();
            if (row == null) { Ui.Warn("请先点一下要删除的那张照片。"); return false; }
            int id = Json.GetInt(row, "id", 0);
            // A row without a positive id returns false without asking, so no callback runs.
            if (id <= 0) return false;
            if (!Ui.Confirm("确定删除这张照片吗？\r\n\r\n「" + Json.Get(row, "person") + "」于 " +
                Json.Get(row, "created_at") + " 的留档照片，删除后无法恢复。\r\n此操作需要「可删除」权限。"))
                return false;
            // Ui.Run's result becomes the return value and decides whether the caller's callback
            // runs.
            return Ui.Run(() => { Api.I.PhotoDelete(id); });
        }
    }

    // ============================================================
    //  拼起户口簿的数据用的小工具
    // ============================================================
    public static class PhotoBook
    {
        // 把每个人的 photos 列表铺平成一个列表（不改原数据）
        public static List<object> Flat(Dictionary<string, object> data)
        {
            // Photos keep the order of people, then each person's own order.
            var 总 = new List<object>();
            foreach (object row in Json.SubArr(data, "people"))
            {
                Dictionary<string, object> p = Json.Obj(row);
                foreach (object q in Json.SubArr(p, "photos")) 总.Add(q);
            }
            return 总;
        }

        // 只取身份证号为 idCard 的那个人的照片
        public static List<object> Of(Dictionary<string, object> data, string idCard)
        {
            var 总 = new List<object>();
            foreach (object row in Json.SubArr(data, "people"))
            {
                Dictionary<string, object> p = Json.Obj(row);
                // An exact string match; several people sharing the id card all contribute photos,
                // and no match gives an empty list, which the album shows as its empty hint.
                if (Json.Get(p, "id_card") != idCard) continue;
                foreach (object q in Json.SubArr(p, "photos")) 总.Add(q);
            }
            return 总;
        }
    }
}
