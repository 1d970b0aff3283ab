/*
 * Shows a paged wall of archived photos, with filters, counts per roster and actions on the
 * selected tile. Every load goes through Fetch, which builds a query from the keyword, household
 * number and roster filters plus the page and page size. Inside one Ui.Run it asks Api.I for that
 * page and for the counts, then refills the wall, the stat strip and the pager. The filter, pager
 * and action controls all lead back to Fetch, and View, Save, HouseholdAlbum and Delete act on the
 * wall's current tile. The _suspend flag keeps filter changes made by code from starting loads
 * during construction and reset.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 照片管理页。
    ///
    /// 版式：上面是筛选条和操作条，中间是照片墙，下面是统计一行，最底下是分页条。
    ///
    /// 操作：
    ///   看大图             —— 弹出大图窗口
    ///   另存到本地         —— 把选中照片的原图保存到本地文件
    ///   整户相册           —— 弹出窗口，列出同一户号的照片
    ///   删除照片           —— 去掉一张留档照片（需「可删除」权限）
    ///
    /// 统计区显示照片总数与各名册的张数。
    /// </summary>
    public sealed class PhotoPage : UserControl, IRefreshable
    {
        // ---- 控件 ----
        private FlowLayoutPanel _filterBar;
        private Panel _actionHost;        // Dock=Top 外壳：FlowLayoutPanel 是靠换行折叠高度的，
                                          // 直接停靠会在任何窗口宽度下把几个按钮径直收没，照片墙会把它们盖住
        private FlowLayoutPanel _actionBar;
        /// <summary>
        /// Holds the tiles for the current page; its current record drives every action button, and
        /// the wall itself is handed to the viewer form.
        /// </summary>
        private PhotoWall _wall;
        private StatStrip _stats;
        private Panel _pager;
        private FlowLayoutPanel _pagerRight;
        private TileInput _kw;
        private TileInput _household;
        private TileCombo _module;
        private Label _pageText;
        private Button _btnPrev, _btnNext;
        private TileCombo _pageSize;

        // ---- 数据 ----
        private readonly List<object> _rows = new List<object>();
        /// <summary>
        /// One-based page number; it is changed only inside Fetch after a successful request, so a
        /// failed request leaves the pager where it was.
        /// </summary>
        private int _page = 1;
        private int _limit = 24;
        /// <summary>
        /// Taken from the result's Count and treated as the size of the whole filtered set, not of
        /// this page; the page count is derived from it.
        /// </summary>
        private int _total;
        /// <summary>
        /// While true, Fetch returns at once, so filter changes made by code do not each start a
        /// request.
        /// </summary>
        private bool _suspend;

        public PhotoPage()
        {
            // Nothing is loaded here, because _suspend blocks the fetch that selecting the roster
            // option would cause; the first load has to come from RefreshData or a user action.
            BuildUi();
        }

        private void BuildUi()
        {
            _suspend = true;
            BackColor = Ui.PageBg;

            // Docked controls are laid out from the last added back to the first, so the filter
            // bar added last takes the top edge first, the action bar goes below it, the pager
            // takes the bottom, and the wall added first is laid out last.
            _wall = new PhotoWall();
            _wall.DoubleClickTile += delegate { View(); };
            Controls.Add(_wall);

            BuildPager();
            BuildStats();
            BuildActionBar();
            BuildFilterBar();

            // The empty value stands for no roster filter; Fetch leaves the module parameter out
            // for it.
            _module.Items.Add(new SelectOption { Value = "", Text = "全部名册" });
            // The two arrays are paired by index, so a value and its label must stay in the same
            // position.
            string[] modVal = { "villager", "party", "retired", "disabled", "welfare" };
            string[] modTx = { "户籍名册", "党员名册", "退役军人", "残疾人员", "兜底保障" };
            for (int i = 0; i < modVal.Length; i++)
            {
                _module.Items.Add(new SelectOption { Value = modVal[i], Text = modTx[i] });
            }
            // This raises SelectedIndexChanged, whose Fetch(1) is skipped because _suspend is
            // still true.
            _module.SelectedIndex = 0;

            _suspend = false;
        }

        private void BuildFilterBar()
        {
            _filterBar = Ui.FilterBar();

            _kw = Ui.Input(190);
            new ToolTip().SetToolTip(_kw, "可按 姓名／身份证／户号／备注／拍摄人 检索");
            _kw.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress stops the Enter key from reaching the input after the search
                // has started.
                if (e.KeyCode == Keys.Return) { Fetch(1); e.SuppressKeyPress = true; }
            };
            _filterBar.Controls.Add(Ui.Filter("关键字", _kw));

            _module = Ui.Combo(130);
            // A new roster choice starts again from page 1, since the old page number may not
            // exist in the new result set.
            _module.SelectedIndexChanged += delegate { Fetch(1); };
            _filterBar.Controls.Add(Ui.Filter("来源名册", _module));

            _household = Ui.Input(110);
            _filterBar.Controls.Add(Ui.Filter("户号", _household));

            _filterBar.Controls.Add(按钮("查询", true, delegate { Fetch(1); }));
            _filterBar.Controls.Add(按钮("重置", false, delegate { Reset(); }));

            Controls.Add(_filterBar);
        }

        private void BuildActionBar()
        {
            _actionHost = Ui.Bar(52);
            _actionHost.Dock = DockStyle.Top;

            _actionBar = Ui.ButtonRow();
            _actionHost.Controls.Add(_actionBar);

            // Buttons appear in the row in the order they are added here.
            加("看大图", true, delegate { View(); });
            加("另存到本地", false, delegate { Save(); });
            加("整户相册", false, delegate { HouseholdAlbum(); });
            加("删除照片", false, delegate { Delete(); });
            // Refresh reloads the page being shown rather than returning to page 1.
            加("刷新", false, delegate { Fetch(_page); });

            Controls.Add(_actionHost);
        }

        private Button 按钮(string text, bool primary, EventHandler onClick)
        {
            Button b = Ui.Small(text, primary);
            b.Anchor = AnchorStyles.Left;
            b.Margin = new Padding(0, 0, 8, 6);
            b.Click += onClick;
            return b;
        }

        private void 加(string text, bool primary, EventHandler onClick)
        {
            _actionBar.Controls.Add(按钮(text, primary, onClick));
        }

        private void BuildStats()
        {
            _stats = new StatStrip();
            _stats.SetTip("照片总数与各名册的张数");
            Controls.Add(_stats);
        }

        private void BuildPager()
        {
            _pager = Ui.Bar(50);
            _pager.Dock = DockStyle.Bottom;

            _pageText = Ui.Muted("");
            _pageText.Left = 16;
            _pageText.Top = 16;
            _pager.Controls.Add(_pageText);

            _pagerRight = new FlowLayoutPanel();
            _pagerRight.Dock = DockStyle.Right;
            // With right-to-left flow the first control added sits at the far right, so on screen
            // the order is page size, previous page, next page.
            _pagerRight.FlowDirection = FlowDirection.RightToLeft;
            _pagerRight.WrapContents = false;
            _pagerRight.AutoSize = true;
            _pagerRight.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _pagerRight.Padding = new Padding(0, 10, 14, 0);
            _pagerRight.BackColor = Ui.CardBg;
            _pager.Controls.Add(_pagerRight);

            _btnNext = Ui.Small("下一页", false);
            _btnNext.Anchor = AnchorStyles.Left;
            _btnNext.Click += delegate { Fetch(_page + 1); };
            _pagerRight.Controls.Add(_btnNext);

            _btnPrev = Ui.Small("上一页", false);
            _btnPrev.Anchor = AnchorStyles.Left;
            _btnPrev.Click += delegate { Fetch(_page - 1); };
            _pagerRight.Controls.Add(_btnPrev);

            _pageSize = Ui.Combo(96);
            _pageSize.Anchor = AnchorStyles.Left;
            _pageSize.Margin = new Padding(14, 0, 14, 0);
            _pageSize.Items.Add(new SelectOption { Value = "24", Text = "每页 24 张" });
            _pageSize.Items.Add(new SelectOption { Value = "48", Text = "每页 48 张" });
            _pageSize.Items.Add(new SelectOption { Value = "96", Text = "每页 96 张" });
            // Choosing the default before the handler is attached keeps construction from starting
            // a fetch.
            _pageSize.SelectedIndex = 0;
            _pageSize.SelectedIndexChanged += delegate
            {
                SelectOption so = _pageSize.SelectedItem as SelectOption;
                int n = 24;
                // The limit comes from the option's numeric value, so 48 or 96 takes effect, and
                // the page resets to 1 because the old page index means different rows at a new
                // size.
                if (so != null) { int.TryParse(so.Value, out n); }
                _limit = n;
                Fetch(1);
            };
            _pagerRight.Controls.Add(_pageSize);

            Controls.Add(_pager);
        }

        public void RefreshData()
        {
            // Reloads the page being shown with the current filters and page size.
            Fetch(_page);
        }

        private void Reset()
        {
            // Clearing the fields and the roster choice under _suspend avoids a fetch with
            // half-cleared filters; the finally clears the flag even if a step throws, and then
            // one fetch runs.
            _suspend = true;
            try
            {
                _kw.Text = "";
                _household.Text = "";
                if (_module.Items.Count > 0) { _module.SelectedIndex = 0; }
            }
            finally
            {
                _suspend = false;
            }
            Fetch(1);
        }

        private void Fetch(int page)
        {
            if (_suspend) { return; }
            // Page numbers below 1 are raised to 1.
            if (page < 1) { page = 1; }

            Dictionary<string, string> q = new Dictionary<string, string>();
            string kw = _kw.Text.Trim();
            string hh = _household.Text.Trim();
            SelectOption mod = _module.SelectedItem as SelectOption;

            if (kw != "") { q["keyword"] = kw; }
            if (hh != "") { q["household_no"] = hh; }
            if (mod != null && mod.Value != "") { q["module"] = mod.Value; }
            // Invariant culture keeps the numbers as plain digits whatever the regional settings
            // are.
            q["page"] = page.ToString(System.Globalization.CultureInfo.InvariantCulture);
            q["limit"] = _limit.ToString(System.Globalization.CultureInfo.InvariantCulture);

            ApiResult result = null;
            Dictionary<string, object> counts = new Dictionary<string, object>();
            // Both calls share one Ui.Run, so the page and the counts are handled as one load.
            bool ok = Ui.Run(
                delegate
                {
                    result = Api.I.PhotoList(q);
                    counts = Api.I.PhotoCounts();
                });

            // On failure nothing is changed: rows, page, counts and pager keep their old state.
            if (!ok || result == null) { return; }

            _total = result.Count;
            _page = page;

            _rows.Clear();
            foreach (object o in result.Rows())
            {
                _rows.Add(o);
            }
            _wall.ClearCache();
            _wall.Fill(_rows, "没有符合条件的照片。");

            ShowCounts(counts);

            // Ceiling division; for example 50 photos at 24 per page give (50 + 23) / 24 = 3
            // pages, and a total of 0 still shows 1 page.
            int pages = _total <= 0 ? 1 : (_total + _limit - 1) / _limit;
            // If rows were deleted so that the requested page is past the end, the shown page
            // number is pulled back to the last page.
            if (_page > pages) { _page = pages; }
            _pageText.Text = "共 " + _total + " 张　·　第 " + _page + " / " + pages + " 页";
            // Each pager button is enabled only when its neighbouring page exists.
            _btnPrev.Enabled = _page > 1;
            _btnNext.Enabled = _page < pages;
        }

        /// <summary>
        /// A fixed list shared by all instances; its order sets the order in the stat strip, and
        /// its keys are the names looked up in the counts.
        /// </summary>
        private static readonly List<StatDef> 口径 = 建口径();

        private static List<StatDef> 建口径()
        {
            return new List<StatDef>(new[]
            {
                新项("total", "照片总数", "张"),
                新项("villager", "户籍名册", "张"),
                新项("party", "党员名册", "张"),
                新项("retired", "退役军人", "张"),
                新项("welfare", "兜底保障", "张"),
                新项("disabled", "残疾人员", "张"),
            });
        }

        private static StatDef 新项(string key, string label, string unit)
        {
            return new StatDef { Key = key, Label = label, Unit = unit };
        }

        private void ShowCounts(Dictionary<string, object> counts)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            // The total sits at the top level of the counts, while roster counts sit under
            // "modules"; a missing entry shows as 0 instead of being left out.
            data["total"] = counts.ContainsKey("total") ? counts["total"] : (object)0;
            Dictionary<string, object> modules = Json.Sub(counts, "modules");
            foreach (StatDef d in 口径)
            {
                if (d.Key == "total") { continue; }
                data[d.Key] = modules.ContainsKey(d.Key) ? modules[d.Key] : (object)0;
            }
            _stats.Show(口径, data);
        }

        private Dictionary<string, object> Current()
        {
            return _wall.Current();
        }

        private void View()
        {
            Dictionary<string, object> cur = Current();
            if (cur == null) { Ui.Warn("请先点一下要看的照片。"); return; }
            // The viewer gets the wall too, and the using block disposes the form once the modal
            // dialog closes.
            using (PhotoViewerForm f = new PhotoViewerForm(cur, _wall))
            {
                f.ShowDialog(this);
            }
        }

        private void Save()
        {
            Dictionary<string, object> cur = Current();
            if (cur == null) { Ui.Warn("请先点一下要保存的照片。"); return; }

            // A record without an id gives 0.
            int id = Json.GetInt(cur, "id", 0);
            byte[] img = _wall.LoadFull(id);
            if (img == null || img.Length == 0)
            {
                Ui.Warn("没有取到图片内容，无法保存。");
                return;
            }

            string who = Json.Get(cur, "person");
            if (who == "") { who = "照片"; }
            // The time text is made safe for a file name, for example "08:30:00" becomes "083000",
            // and spaces become underscores.
            string when = Json.Get(cur, "created_at").Replace(":", "").Replace(" ", "_");
            string saved = FileSave.Bytes(img, who + "_" + when + ".jpg", "图片文件 (*.jpg)|*.jpg|所有文件 (*.*)|*.*", "jpg");
            // An empty return is taken to mean nothing was saved, so no message is shown.
            if (saved != "")
            {
                Ui.Info("已保存到：\r\n" + saved);
            }
        }

        private void HouseholdAlbum()
        {
            Dictionary<string, object> cur = Current();
            if (cur == null) { Ui.Warn("请先点一下这张照片，再点「整户相册」。"); return; }

            string hh = Json.Get(cur, "household_no");
            if (hh == "")
            {
                Ui.Warn("这张照片没有记录户号，看不了整户相册。\r\n\r\n可以按「姓名」在关键字里搜，逐个看个人的照片。");
                return;
            }

            // The form starts with no rows; the delegate given to it reloads the household's
            // photos into the form that raised it and then reloads this page, so changes made in
            // the album show up on the wall.
            AlbumForm win = new AlbumForm("整户相册 —— 户号 " + hh, new List<object>(), true,
                delegate(object s, EventArgs e) { Ui.Run(delegate { ((AlbumForm)s).SetRows(PhotoBook.Flat(Api.I.PhotoHousehold(hh).Map())); }); Fetch(_page); });
            // The first load happens before the dialog opens; if it fails, the form is disposed
            // unshown.
            bool done = Ui.Run(delegate
            {
                Dictionary<string, object> r = Api.I.PhotoHousehold(hh).Map();
                win.SetRows(PhotoBook.Flat(r));
            });
            if (!done) { win.Dispose(); return; }
            win.ShowDialog(this);
            win.Dispose();
        }

        private void Delete()
        {
            Dictionary<string, object> cur = Current();
            if (cur == null) { Ui.Warn("请先点一下要删除的照片。"); return; }

            int id = Json.GetInt(cur, "id", 0);
            // A record without a positive id is ignored without any message.
            if (id <= 0) { return; }
            string who = Json.Get(cur, "person");
            string when = Json.Get(cur, "created_at");
            if (!Ui.Confirm("确定删除这张照片吗？\r\n\r\n「" + who + "」于 " + when + " 的留档照片，删除后无法恢复。\r\n此操作需要「可删除」权限。"))
            {
                return;
            }

            // After a delete the same page is fetched again; Fetch pulls the page number back if
            // that page is now past the end.
            bool done = Ui.Run(delegate { Api.I.PhotoDelete(id); });
            if (done)
            {
                Fetch(_page);
            }
        }
    }
}
