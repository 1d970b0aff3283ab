using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 备份与恢复（务实小功能）
    /// </summary>
    public sealed class BackupPane : UserControl, IRefreshable
    {
        private Panel _bar;
        private StatStrip _stats;
        private DataGridView _grid;
        private Button _btnRun;
        private Button _btnDownload;
        private Button _btnVerify;
        private Button _btnUpload;
        private Button _btnRestore;
        private Button _btnDelete;

        private readonly List<object> _rows = new List<object>();

        public BackupPane()
        {
            BuildUi();
        }

        /// <summary>
        /// Controls are added grid first and bar last; under WinForms docking, later-added docked
        /// controls claim their edge first, so the top-docked bar takes the very top strip of the
        /// pane.
        /// </summary>
        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            _grid = Ui.Grid();
            // RowIndex is -1 for the column header, so only a double-click on a data row triggers
            // a download of the selected backup.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0)
                {
                    Download();
                }
            };
            // Any selection change, including the ClearSelection in Fetch, re-evaluates which
            // selection-dependent buttons are enabled.
            _grid.SelectionChanged += delegate(object s, EventArgs e) { SyncButtons(); };
            Controls.Add(_grid);
            BuildStats();
            BuildBar();
            BuildColumns();
        }

        private void BuildBar()
        {
            _bar = Ui.Bar(54);
            _bar.Dock = DockStyle.Top;

            FlowLayoutPanel btns = Ui.ButtonRow();
            _bar.Controls.Add(btns);

            // Backup, upload and refresh work without a selected row, so SyncButtons leaves them
            // alone; download, verify, restore and delete are toggled by selection.
            _btnRun = Ui.Small("立即备份", true);
            _btnRun.Click += delegate { RunBackup(); };
            btns.Controls.Add(_btnRun);

            _btnDownload = Ui.Small("下载到本地", false);
            _btnDownload.Click += delegate { Download(); };
            btns.Controls.Add(_btnDownload);

            _btnVerify = Ui.Small("校验完整性", false);
            _btnVerify.Click += delegate { Verify(); };
            btns.Controls.Add(_btnVerify);

            _btnUpload = Ui.Small("上传备份文件", false);
            _btnUpload.Click += delegate { Upload(); };
            btns.Controls.Add(_btnUpload);

            _btnRestore = Ui.Small("恢复数据库", false);
            _btnRestore.ForeColor = Ui.Danger;
            _btnRestore.Click += delegate { Restore(); };
            btns.Controls.Add(_btnRestore);

            _btnDelete = Ui.Small("删除", false);
            _btnDelete.ForeColor = Ui.Danger;
            _btnDelete.Click += delegate { Delete(); };
            btns.Controls.Add(_btnDelete);

            Button refresh = Ui.Small("刷新", false);
            refresh.Click += delegate { Fetch(); };
            btns.Controls.Add(refresh);

            Label tip = Ui.Muted("备份文件在服务器的 data/backup 目录；下载一份放本地，才算真的多了一层保底。");
            tip.Dock = DockStyle.Right;
            tip.TextAlign = ContentAlignment.MiddleRight;
            tip.Padding = new Padding(0, 0, 16, 0);
            _bar.Controls.Add(tip);

            Controls.Add(_bar);
        }

        private void BuildStats()
        {
            _stats = new StatStrip();
            // Passing null values shows the labels before the first Fetch fills in numbers.
            _stats.Show(口径(), null);
            Controls.Add(_stats);
        }

        private void BuildColumns()
        {
            // Column order must match the cell indices 0 to 7 that Fetch writes into.
            _grid.Columns.Add("name", "备份文件");
            _grid.Columns.Add("size_text", "大小");
            _grid.Columns.Add("time", "备份时间");
            _grid.Columns.Add("tables", "表数量");
            _grid.Columns.Add("rows", "数据行数");
            _grid.Columns.Add("db_name", "数据库");
            _grid.Columns.Add("checksum", "校验值");
            _grid.Columns.Add("origin", "来源");
            GridUtil.Center(_grid);
        }

        /// <summary>
        /// Index 1 of this list is the size entry, which Fetch later overwrites through
        /// _stats.Set(1, ...) with its own MB text, since its unit is empty here.
        /// </summary>
        private static List<StatDef> 口径()
        {
            return new List<StatDef>
            {
                Mk("total", "备份份数", "份"),
                Mk("size_all", "占用空间", ""),
                Mk("keep", "自动保留", "份"),
            };
        }

        private static StatDef Mk(string key, string label, string unit)
        {
            return new StatDef { Key = key, Label = label, Unit = unit };
        }

        public void RefreshData()
        {
            Fetch();
        }

        /// <summary>
        /// If the list call fails inside Ui.Run, the method returns before clearing anything, so
        /// the grid and stats keep their previous contents.
        /// </summary>
        private void Fetch()
        {
            Dictionary<string, object> d = null;
            if (!Ui.Run(delegate { d = Api.I.BackupList(); }))
            {
                return;
            }
            _rows.Clear();
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            // Each row's Tag keeps the parsed item dictionary; Current reads it back, so the
            // selected row alone decides which backup name later actions send to the server.
            foreach (object o in Json.SubArr(d, "list"))
            {
                Dictionary<string, object> r = Json.Obj(o);
                int row = _grid.Rows.Add();
                _rows.Add(o);
                _grid.Rows[row].Cells[0].Value = Json.Get(r, "name");
                _grid.Rows[row].Cells[1].Value = Json.Get(r, "size_text");
                _grid.Rows[row].Cells[2].Value = Json.Get(r, "time");
                // Missing or unparsable counts fall back to 0 and display as "0".
                _grid.Rows[row].Cells[3].Value = Json.GetInt(r, "tables", 0).ToString();
                _grid.Rows[row].Cells[4].Value = Json.GetInt(r, "rows", 0).ToString();
                _grid.Rows[row].Cells[5].Value = Json.Get(r, "db_name");
                string cs = Json.Get(r, "checksum");
                // An empty checksum shows as "无"; a value longer than 12 characters is cut to its
                // first 12 plus an ellipsis, so a 40-character value shows 12 characters and "…",
                // while a 12-character value is shown whole.
                _grid.Rows[row].Cells[6].Value = cs == "" ? "无" : (cs.Length > 12 ? cs.Substring(0, 12) + "…" : cs);
                // Items without an uploaded flag count as locally generated and get the muted
                // colour; uploaded ones use the primary colour.
                bool up = Json.GetBool(r, "uploaded", false);
                _grid.Rows[row].Cells[7].Value = up ? "上传" : "本机生成";
                _grid.Rows[row].Cells[7].Style.ForeColor = up ? Ui.Primary : Ui.TextMuted;
                _grid.Rows[row].Tag = r;
            }
            GridUtil.Center(_grid);
            GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
            // No row stays selected after a reload, so SyncButtons at the end disables the
            // selection-dependent buttons until the user picks a row again.
            _grid.ClearSelection();
            _grid.ResumeLayout();

            Dictionary<string, object> m = new Dictionary<string, object>();
            m["total"] = Json.Get(d, "total");
            m["keep"] = Json.Get(d, "keep");
            // If size_all is absent or does not parse, TryParse leaves sz at 0 and the size shows
            // as 0 MB.
            long sz = 0;
            if (d.ContainsKey("size_all"))
            {
                long.TryParse(Json.Str(d["size_all"]), out sz);
            }
            // Bytes are rounded up to whole megabytes: 0 gives 0, 1 byte gives 1, 1048576 gives 1
            // and 1048577 gives 2.
            m["size_all"] = ((sz + 1024 * 1024 - 1) / (1024 * 1024)).ToString();
            _stats.Show(口径(), m);
            _stats.Set(1, ((sz + 1024 * 1024 - 1) / (1024 * 1024)).ToString() + " MB");
            // The tip is blank when the response has no database name.
            _stats.SetTip(Json.Get(d, "db_name") == "" ? "" : "数据库：" + Json.Get(d, "db_name"));
            SyncButtons();
        }

        /// <summary>当前选中的备份行。</summary>
        private Dictionary<string, object> Current()
        {
            // Only the first selected row is used; with no selection the callers all return early.
            if (_grid.SelectedRows.Count == 0)
            {
                return null;
            }
            return _grid.SelectedRows[0].Tag as Dictionary<string, object>;
        }

        private void SyncButtons()
        {
            bool sel = Current() != null;
            _btnDownload.Enabled = sel;
            _btnVerify.Enabled = sel;
            _btnRestore.Enabled = sel;
            _btnDelete.Enabled = sel;
        }

        private void RunBackup()
        {
            // The server-side backup runs only after explicit confirmation; the list is reloaded
            // before the server message is shown so the new file is already visible.
            if (!Ui.Confirm("现在生成一份完整的数据库备份吗？\r\n\r\n数据量大的时候要等几十秒，中途请不要关窗口。"))
            {
                return;
            }
            ApiResult res = null;
            if (!Ui.Run(delegate { res = Api.I.BackupRun(); }))
            {
                return;
            }
            Fetch();
            Ui.Info(res.Msg);
        }

        /// <summary>把备份文件从服务器下载到本地 —— 这一步才等于「异地留档」。</summary>
        private void Download()
        {
            // The backup name is used both as the server key for the byte download and as the
            // suggested local file name.
            Dictionary<string, object> cur = Current();
            if (cur == null)
            {
                return;
            }
            string name = Json.Get(cur, "name");
            byte[] data = null;
            if (!Ui.Run(delegate { data = Api.I.BackupBytes(name); }))
            {
                return;
            }
            // The returned path is handed straight to FileSave.Offer together with the message
            // text.
            string path = FileSave.Bytes(data, name, "SQL 备份文件 (*.sql)|*.sql|所有文件 (*.*)|*.*", "sql");
            FileSave.Offer(path, "备份文件已存到本地：\r\n" + path + "\r\n\r\n建议再复制一份到别的盘或移动硬盘 —— 只放在服务器上的备份，在服务器坏掉的时候等于没有。");
        }

        private void Verify()
        {
            Dictionary<string, object> cur = Current();
            if (cur == null)
            {
                return;
            }
            ApiResult res = null;
            // The name is read on the UI thread before the call so the delegate only captures a
            // plain string.
            string name = Json.Get(cur, "name");
            if (!Ui.Run(delegate { res = Api.I.BackupVerify(name); }))
            {
                return;
            }
            Ui.Info(res.Msg);
        }

        private void Upload()
        {
            string file;
            // The dialog is disposed by the using block, so the chosen path is copied into file
            // before it closes.
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "选择要上传到服务器的 SQL 备份文件";
                dlg.Filter = "SQL 备份文件 (*.sql)|*.sql|所有文件 (*.*)|*.*";
                dlg.CheckFileExists = true;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                file = dlg.FileName;
            }
            Dictionary<string, object> d = null;
            if (!Ui.Run(delegate { d = Api.I.BackupUpload(file); }))
            {
                return;
            }
            Fetch();
            // The server's verification message is optional; the "校验" line is appended only when
            // it is non-empty.
            string vmsg = Json.Get(Json.Sub(d, "verify"), "msg");
            Ui.Info("上传完成：\r\n" + Json.Get(d, "name") + "\r\n大小：" + Json.Get(d, "size_text")
                + (vmsg == "" ? "" : "\r\n校验：" + vmsg));
        }

        /// <summary>
        /// 恢复是破坏性动作：选错一次就没了。
        /// 这里要求操作员亲手输入「恢复」两个字，而不是只按个确认按钮 ——
        /// 后者在这类事情上等于没确认。
        /// </summary>
        private void Restore()
        {
            Dictionary<string, object> cur = Current();
            if (cur == null)
            {
                return;
            }
            string name = Json.Get(cur, "name");
            // Restore requires typing the word rather than clicking OK; a null result means the
            // input box was cancelled.
            string word = Ui.Input("恢复数据库", "这一步会用「" + name + "」整体覆盖当前数据库，\r\n现有数据全部被替换掉。\r\n确认请输入「恢复」两个字：", "");
            if (word == null)
            {
                return;                                  // 用户取消
            }
            // Surrounding spaces are tolerated by Trim, but any other text aborts with a warning
            // and nothing is sent.
            if (word.Trim() != "恢复")
            {
                Ui.Warn("没有输入「恢复」两个字，已取消。");
                return;
            }
            ApiResult res = null;
            if (!Ui.Run(delegate { res = Api.I.BackupRestore(name); }))
            {
                return;
            }
            // The list is reloaded after a successful restore before telling the operator to log
            // in again.
            Fetch();
            Ui.Info(res.Msg + "\r\n\r\n恢复完成后请退出程序重新登录一次。");
        }

        private void Delete()
        {
            Dictionary<string, object> cur = Current();
            if (cur == null)
            {
                return;
            }
            string name = Json.Get(cur, "name");
            // Deletion happens only after confirmation; on success the grid is reloaded so the
            // removed file disappears and the buttons resync.
            if (!Ui.Confirm("确定删除备份文件「" + name + "」吗？\r\n\r\n删除后无法恢复。"))
            {
                return;
            }
            ApiResult res = null;
            if (!Ui.Run(delegate { res = Api.I.BackupDelete(name); }))
            {
                return;
            }
            Fetch();
            Ui.Info(res.Msg);
        }
    }
}
