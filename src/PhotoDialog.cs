/*
 * A dialog showing every photo attached to one roster record, with a list of entries on the left
 * and the selected picture on the right. Reload fetches photo_list for _module/_recordId and
 * mirrors the rows into _items and the list box. Selecting index 0 then triggers ShowCurrent,
 * which downloads that photo's bytes by id and swaps them into the PictureBox. _items and
 * _list.Items share indexes, and _showing records which entry is on screen for DeletePhoto. A
 * successful upload or delete calls Reload, so the list is rebuilt from the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 照片档案弹窗：列出一条名册记录的全部照片，可查看、上传、删除。
    /// 数据口是 api/mobile.php（photo_list / photo_delete）。
    /// </summary>
    public sealed class PhotoDialog : Form
    {
        private readonly string _module;
        private readonly int _recordId;
        /// <summary>
        /// Raw rows from photo_list, kept in the same order as the list box entries so a list index
        /// picks the matching photo.
        /// </summary>
        private readonly List<object> _items = new List<object>();

        private ListBox _list;
        private PictureBox _view;
        private Label _empty;
        private Button _btnDel, _btnUpload;
        /// <summary>
        /// Index in _items of the photo on display; -1 means none.
        /// </summary>
        private int _showing = -1;

        public PhotoDialog(string module, int recordId, string personName)
        {
            _module = module;
            _recordId = recordId;
            // An empty person name leaves just the base title without the colon.
            Text = "照片档案" + (personName == "" ? "" : "：" + personName);
            ClientSize = new Size(880, 600);
            MinimumSize = new Size(560, 400);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.CardBg;
            Font = Ui.FBody;
            Icon = 程序图标.取();
            ShowInTaskbar = false;
            BuildUi();
        }

        private void BuildUi()
        {
            var foot = new Panel();
            foot.Dock = DockStyle.Bottom;
            foot.Height = 56;
            foot.BackColor = Ui.SoftBg;

            _btnUpload = Ui.Button("上传照片", true);
            _btnUpload.Width = 96;
            _btnUpload.Top = 12;
            _btnUpload.Left = 16;
            _btnUpload.Click += (s, e) => Upload();
            foot.Controls.Add(_btnUpload);

            _btnDel = Ui.Button("删除这张", false);
            _btnDel.Width = 96;
            _btnDel.Top = 12;
            _btnDel.Click += (s, e) => DeletePhoto();
            foot.Controls.Add(_btnDel);

            var close = Ui.Button("关闭", false);
            close.Width = 88;
            close.Top = 12;
            close.Click += (s, e) => Close();
            foot.Controls.Add(close);
            // The footer buttons are placed by hand. On every resize, close is kept 18 px from the
            // right edge and delete sits 10 px after upload.
            foot.Resize += (s, e) =>
            {
                close.Left = foot.ClientSize.Width - 18 - close.Width;
                _btnDel.Left = 16 + _btnUpload.Width + 10;
            };

            // 照片区：用一个带内边距的 Panel 来包 PictureBox
            var viewBox = new Panel();
            viewBox.Dock = DockStyle.Fill;
            viewBox.BackColor = Ui.SoftBg;
            viewBox.Padding = new Padding(10, 10, 10, 10);
            Controls.Add(viewBox);

            _view = new PictureBox();
            _view.Dock = DockStyle.Fill;
            _view.SizeMode = PictureBoxSizeMode.Zoom;
            _view.BackColor = Ui.SoftBg;
            viewBox.Controls.Add(_view);

            _empty = new Label();
            _empty.Text = "左侧选择一张照片查看";
            _empty.AutoSize = true;
            _empty.Font = Ui.FBody;
            _empty.ForeColor = Ui.TextMuted;
            _empty.BackColor = Color.Transparent;
            viewBox.Controls.Add(_empty);
            _empty.BringToFront();
            // Keeps the placeholder centred in the picture area whenever it resizes.
            viewBox.Resize += (s, e) =>
            {
                _empty.Left = (viewBox.ClientSize.Width - _empty.Width) / 2;
                _empty.Top = (viewBox.ClientSize.Height - _empty.Height) / 2;
            };

            var side = new Panel();
            side.Dock = DockStyle.Left;
            side.Width = 300;
            side.BackColor = Ui.CardBg;
            side.Padding = new Padding(12, 12, 8, 12);
            Controls.Add(side);

            var t = Ui.CardTitle("这个人的全部照片");
            t.Left = 12;
            t.Top = 12;
            side.Controls.Add(t);

            _list = new ListBox();
            _list.Left = 12;
            _list.Top = 42;
            _list.Width = side.Width - 24;
            // The size is computed from the side panel at construction; anchoring on all four
            // sides then stretches the list with the panel.
            _list.Height = side.ClientSize.Height - 60;
            _list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _list.Font = Ui.FBody;
            // With IntegralHeight off, the list fills its anchored height exactly instead of
            // snapping to whole rows.
            _list.IntegralHeight = false;
            _list.SelectedIndexChanged += (s, e) => ShowCurrent();
            side.Controls.Add(_list);

            Controls.Add(viewBox);
            Controls.Add(side);
            Controls.Add(foot);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Reload();
        }

        private void Reload()
        {
            var args = new Dictionary<string, string>();
            args["module"] = _module;
            // The id is formatted in the invariant culture, so no locale-specific digits or
            // separators reach the query.
            args["record_id"] = _recordId.ToString(System.Globalization.CultureInfo.InvariantCulture);

            ApiResult r = null;
            bool ok = Ui.Run(() => { r = Api.I.Call("api/mobile.php", "photo_list", args, false); });
            // On a failed call, the previous list and picture stay as they were.
            if (!ok || r == null) return;

            _items.Clear();
            _list.Items.Clear();
            foreach (var x in r.Rows())
            {
                _items.Add(x);
                var m = Json.Obj(x);
                // Each entry reads as the time, then the note and module when present. A missing
                // time shows "（无时间）".
                string when = Json.Get(m, "created_at");
                string note = Json.Get(m, "note");
                string module = Json.Get(m, "module");
                // 每张照片后面标出它所属的模块
                _list.Items.Add((when == "" ? "（无时间）" : when) + (note == "" ? "" : "  " + note)
                                + (module == "" ? "" : "  [" + module + "]"));
            }

            // An empty result clears the picture, shows the placeholder and disables delete, since
            // nothing can be removed.
            if (_items.Count == 0)
            {
                _view.Image = null;
                _empty.Visible = true;
                _empty.BringToFront();
                _btnDel.Enabled = false;
                return;
            }
            _btnDel.Enabled = true;
            // Setting the index fires SelectedIndexChanged, so the first photo is downloaded and
            // shown immediately.
            _list.SelectedIndex = 0;
        }

        private Dictionary<string, object> Current()
        {
            // The bounds check also covers the -1 set after a delete and an index left over from a
            // longer list.
            if (_showing < 0 || _showing >= _items.Count) return null;
            return Json.Obj(_items[_showing]);
        }

        // ---------------------------------------------------------------
        // 看图和传图
        // ---------------------------------------------------------------

        private void ShowCurrent()
        {
            int idx = _list.SelectedIndex;
            // No selection (-1) or an index outside _items is ignored.
            if (idx < 0 || idx >= _items.Count) return;
            _showing = idx;

            var m = Json.Obj(_items[idx]);
            int photoId = Json.GetInt(m, "id", 0);
            // Rows without a positive id are not downloaded, and the previous picture stays.
            if (photoId <= 0) return;

            byte[] bytes = null;
            var args = new Dictionary<string, string>();
            args["id"] = photoId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool ok = Ui.Run(() => { bytes = Api.I.DownloadBytes("api/mobile.php", args); });
            // Failed or empty downloads leave the current picture in place.
            if (!ok || bytes == null || bytes.Length == 0) return;

            try
            {
                using (var ms = new System.IO.MemoryStream(bytes))
                using (var img = Image.FromStream(ms))
                {
                    // 用副本：原流关掉后，从流里读出的图片就不能再用；换下来的上一张随即释放
                    var old = _view.Image;
                    _view.Image = new Bitmap(img);
                    if (old != null) old.Dispose();
                }
                // The placeholder is hidden only after a picture has decoded successfully.
                _empty.Visible = false;
            }
            catch (Exception)
            {
                // A decode failure keeps the previous image and only shows a warning.
                Ui.Warn("这张图片打不开，文件可能已损坏。");
            }
        }

        private void Upload()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "选择要上传的照片";
                dlg.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp|所有文件|*.*";
                // Several files may be chosen, and each one is uploaded by its own call.
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                int done = 0;
                string lastErr = "";
                foreach (var path in dlg.FileNames)
                {
                    string err = "";
                    bool ok = Ui.Run(() => { err = Api.I.UploadPhoto(_module, _recordId, path, ""); });
                    // A file counts as done only when the call ran and returned an empty error
                    // string. Only the last error message is kept for the warning.
                    if (ok && err == "") done++;
                    else if (err != "") lastErr = err;
                }
                // The list is reloaded once after the whole batch, and only if at least one upload
                // succeeded.
                if (done > 0) Reload();
                if (lastErr != "") Ui.Warn(lastErr);
            }
        }

        private void DeletePhoto()
        {
            var m = Current();
            if (m == null) { Ui.Warn("请先在左侧选中一张照片。"); return; }
            if (!Ui.Confirm("确定要删除这张照片吗？\r\n服务端会连同磁盘上的源文件一起删除，无法撤销。")) return;

            var args = new Dictionary<string, string>();
            args["id"] = Json.GetInt(m, "id", 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool ok = Ui.Run(() => { Api.I.Call("api/mobile.php", "photo_delete", args, true); });
            if (ok)
            {
                // After a successful delete, the displayed bitmap is released and _showing is
                // reset before Reload rebuilds the list.
                var old = _view.Image;
                _view.Image = null;
                if (old != null) old.Dispose();
                _showing = -1;
                Reload();
            }
        }
    }
}
