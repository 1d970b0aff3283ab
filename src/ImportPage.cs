/*
 * Hosts a spreadsheet import page. The user picks a roster, downloads its template, uploads a
 * filled sheet for server-side validation, reviews the preview and problem rows, then confirms or
 * abandons. After parsing, the server returns a token that is kept in _token. A non-empty _token
 * is the one signal that a parsed sheet is waiting, and SyncButtons uses it to enable the confirm
 * and abandon buttons. Upload stores the token and counts, RunImport sends the token to commit and
 * then clears it, and Drop cancels it on the server and resets all parse state. Switching roster
 * or uploading again first drops any pending token silently.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    // ---------------------------------------------------------------------
    // 数据导入（表格录入方式）
    //   下载模板 → 填好 → 选表格 → 核对预览 → 确认入库。
    //   校验由服务端完成，不通过的行列在窗口下方。
    // ---------------------------------------------------------------------
    public sealed class ImportPage : UserControl, IRefreshable
    {
        private Panel _head;
        private Panel _step;
        private Panel _statusBar;
        /// <summary>
        /// Bottom-docked panel holding the problem-row grid; it is hidden whenever there are no
        /// rows to list.
        /// </summary>
        private Panel _errPanel;
        private TileCombo _mod;
        private CheckBox _update;
        private Button _btnTpl, _btnUp, _btnRun, _btnDrop;
        private StatStrip _stats;
        private Label _status;
        private Label _errTitle;
        /// <summary>
        /// Preview grid; its columns are rebuilt from the server's column list on each upload, and
        /// it is emptied after an import or a drop.
        /// </summary>
        private DataGridView _grid;
        private DataGridView _errGrid;

        // 当前一次解析的结果
        private int _total, _valid, _errCount;
        /// <summary>
        /// Server token for the parsed but not yet committed sheet; an empty string means nothing
        /// is pending, and every server action checks that first.
        /// </summary>
        private string _token = "", _fileName = "";
        /// <summary>
        /// Set while LoadModules refills the combo, so the SelectedIndexChanged handler does not
        /// treat the refill as a user switching roster.
        /// </summary>
        private bool _suspend;

        public ImportPage()
        {
            BackColor = Ui.PageBg;

            // 必须先加预览表格、再按 Fill/Top/Bottom 顺序贴底
            _grid = Ui.Grid();
            Controls.Add(_grid);

            // 先创建、后加进页面，保证下面的功能控件一定贴在最上面
            BuildIssues();
            BuildStatus();
            BuildStats();
            BuildStep();
            BuildHead();
        }

        // ------------------------------------------------------------------
        // 界面
        private void BuildHead()
        {
            _head = Ui.Bar(50);
            _head.Dock = DockStyle.Top;
            _head.Padding = new Padding(14, 0, 14, 0);
            var fp = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = Ui.CardBg,
            };
            var msg = Ui.Muted("全程在本窗口内完成，不需要打开浏览器。先下载模板填好，再选表格解析核对，最后确认入库。");
            msg.AutoSize = true;
            msg.Margin = new Padding(0, 17, 0, 0);
            fp.Controls.Add(msg);
            _head.Controls.Add(fp);
            Controls.Add(_head);
        }

        private void BuildStep()
        {
            _step = Ui.Bar(54);
            _step.Dock = DockStyle.Top;
            var fp = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Ui.CardBg,
                Padding = new Padding(12, 8, 12, 2),
            };

            _mod = Ui.Combo(200);
            // Every selection change goes through OnModuleChanged, which drops any pending parse
            // before updating the status.
            _mod.SelectedIndexChanged += (s, e) => OnModuleChanged();
            fp.Controls.Add(Ui.Filter("名册", _mod));

            _update = new CheckBox
            {
                Text = "覆盖已存在的记录（不勾选＝重复的行跳过）",
                Font = Ui.FBody,
                ForeColor = Ui.TextMain,
                AutoSize = true,
                Margin = new Padding(0, 7, 16, 0),
            };
            fp.Controls.Add(_update);

            _btnTpl = Ui.Small("① 下载导入模板", false);
            _btnTpl.Click += (s, e) => DownloadTemplate();
            fp.Controls.Add(_btnTpl);

            _btnUp = Ui.Small("② 选择表格并解析", true);
            _btnUp.Click += (s, e) => Upload();
            fp.Controls.Add(_btnUp);

            _btnRun = Ui.Small("③ 确认导入", true);
            _btnRun.Click += (s, e) => RunImport();
            fp.Controls.Add(_btnRun);

            _btnDrop = Ui.Small("放弃本次", false);
            _btnDrop.Click += (s, e) => Drop(false);
            fp.Controls.Add(_btnDrop);

            _step.Controls.Add(fp);
            Ui.AutoGrow(_step, fp);
            Controls.Add(_step);
        }

        private void BuildStats()
        {
            _stats = new StatStrip();
            _stats.SetTip("解析只做校验、不写数据库；点了「确认导入」才真正入库。");
            // Starts with the parse cards and no data; Upload fills them from the parse result,
            // and RunImport swaps in the import cards.
            _stats.Show(解析口径(), null);
            Controls.Add(_stats);
        }

        private void BuildStatus()
        {
            _statusBar = Ui.Bar(34);
            _statusBar.Dock = DockStyle.Top;
            _status = Ui.Muted("还没有选择表格。");
            _status.AutoSize = true;
            _status.Left = 14; _status.Top = 9;
            _statusBar.Controls.Add(_status);
            Controls.Add(_statusBar);
        }

        private void BuildIssues()
        {
            // Stays hidden until RenderIssues has at least one row to show.
            _errPanel = new Panel { Dock = DockStyle.Bottom, Height = 172, BackColor = Ui.CardBg };
            _errGrid = Ui.Grid();
            _errPanel.Controls.Add(_errGrid);

            var head = Ui.Bar(32);
            head.Dock = DockStyle.Top;
            _errTitle = Ui.Label("问题行清单");
            _errTitle.Font = Ui.FBold;
            _errTitle.ForeColor = Ui.Danger;
            _errTitle.AutoSize = true;
            _errTitle.Left = 14; _errTitle.Top = 7;
            head.Controls.Add(_errTitle);
            _errPanel.Controls.Add(head);
            _errPanel.Visible = false;
            Controls.Add(_errPanel);
        }

        public void RefreshData()
        {
            // Loads the roster list only on the first refresh, so later refreshes keep the current
            // selection and any pending parse.
            if (_mod.Items.Count == 0) LoadModules();
        }

        // 名册按后端给的中文名显示；后端没给名称的键回退到下面的默认名称
        private static readonly string[] 可导入键 =
        {
            "villager", "party", "retired", "welfare", "disabled",
            "insurance_wheat", "insurance_corn", "land",
        };
        /// <summary>
        /// Parallel to 可导入键: entry i is the fallback name for key i, so both arrays must keep the
        /// same length and order.
        /// </summary>
        private static readonly string[] 可导入名 =
        {
            "户籍名册", "党员名册", "退役军人名册", "兜底保障名册", "残疾人名册",
            "小麦保险投保清单", "玉米保险投保清单", "土地确权明细",
        };

        private void LoadModules()
        {
            List<object> mods = new List<object>();
            // If the module request fails, ok is false and the fixed list below is still filled,
            // using only the default names.
            bool ok = Ui.Run(delegate { mods = Api.I.Modules(); });
            try
            {
                _suspend = true;
                _mod.Items.Clear();
                // Collects server labels by key; entries missing either key or label are skipped,
                // and a repeated key keeps its last label.
                Dictionary<string, string> label = new Dictionary<string, string>();
                if (ok)
                {
                    foreach (object o in mods)
                    {
                        Dictionary<string, object> m = Json.Obj(o);
                        string key = Json.Get(m, "key");
                        string txt = Json.Get(m, "label");
                        if (key != "" && txt != "") label[key] = txt;
                    }
                }
                // Only the eight fixed keys become options, and server modules outside this list
                // are ignored. For example, a server label for party replaces 党员名册, while keys
                // without a label keep their default name.
                for (int i = 0; i < 可导入键.Length; i++)
                {
                    string key = 可导入键[i];
                    string txt = label.ContainsKey(key) ? label[key] : "";
                    if (txt == "") txt = 可导入名[i];
                    _mod.Items.Add(new SelectOption { Value = key, Text = txt });
                }
                // Setting the index fires SelectedIndexChanged, which _suspend silences, so the
                // status text and any pending token are left alone.
                if (_mod.Items.Count > 0) _mod.SelectedIndex = 0;
            }
            finally { _suspend = false; }
            SyncButtons();
        }

        // 已解析过一份但还没确认入库，切名册时直接放弃上一份
        private void OnModuleChanged()
        {
            if (_suspend) return;
            if (_token != "") Drop(silent: true);
            _status.Text = "已选「" + ModuleName() + "」。先下载模板，或直接选填好的表格解析。";
            SyncButtons();
        }

        private string Module()
        {
            // Returns an empty string when nothing is selected, and every action treats that as a
            // no-op.
            SelectOption o = _mod.SelectedItem as SelectOption;
            return o != null ? o.Value : "";
        }

        private string ModuleName()
        {
            SelectOption o = _mod.SelectedItem as SelectOption;
            return o != null ? o.Text : "";
        }

        private void SyncButtons()
        {
            // Template download and upload need only a selected roster; confirm and abandon also
            // need a pending token.
            bool has = _mod.SelectedIndex >= 0;
            bool tok = _token != "";
            _btnTpl.Enabled = has;
            _btnUp.Enabled = has;
            _btnRun.Enabled = has && tok;
            _btnDrop.Enabled = has && tok;
        }

        // ------------------------------------------------------------------
        // 下载模板 / 选表格 / 确认入库 / 放弃
        private void DownloadTemplate()
        {
            string key = Module();
            if (key == "") return;
            byte[] data = null;
            // Returns without saving when Ui.Run reports failure, so data is only written to a
            // file after a successful fetch.
            if (!Ui.Run(delegate { data = Api.I.ImportTemplateBytes(key); })) return;
            string path = FileSave.Excel(data, ModuleName() + "导入模板_" + FileSave.Stamp());
            FileSave.Offer(path,
                "已下载「" + ModuleName() + "」的导入模板。\r\n" +
                "表头行请保持原样不要改，填完删掉说明行与示例行，再回到本窗口点「② 选择表格并解析」。");
        }

        private void Upload()
        {
            string key = Module();
            if (key == "") return;

            // 上一份解析过但没确认入库的，选新表格前直接放弃
            if (_token != "") Drop(silent: true);

            string path;
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "选择要导入「" + ModuleName() + "」的 Excel 表格",
                Filter = "Excel 表格 (*.xlsx;*.xls)|*.xlsx;*.xls|所有文件 (*.*)|*.*",
                CheckFileExists = true,
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }

            try
            {
                // Rejects files over 10 * 1024 * 1024 = 10,485,760 bytes before uploading. A file
                // whose size cannot be read is reported and skipped.
                if (new System.IO.FileInfo(path).Length > 10 * 1024 * 1024)
                {
                    Ui.Warn("表格超过 10MB，服务端不接受这么大的文件。\r\n请按年份或小组拆成几份，分批导入。");
                    return;
                }
            }
            catch (Exception ex) { Ui.Warn("读不到这个文件：" + ex.Message); return; }

            Dictionary<string, object> res = new Dictionary<string, object>();
            // On failure any earlier token has already been dropped above, so the page is left
            // with nothing pending.
            if (!Ui.Run(delegate { res = Api.I.ImportUpload(key, path); })) return;

            // The returned token becomes the pending parse; missing counts default to 0.
            _token = Json.Get(res, "token");
            _fileName = Json.Get(res, "file_name");
            if (_fileName == "") _fileName = System.IO.Path.GetFileName(path);
            _total = Json.GetInt(res, "total", 0);
            _valid = Json.GetInt(res, "valid", 0);
            _errCount = Json.GetInt(res, "error", 0);

            _status.Text = "文件：" + _fileName
                + "\u3000工作表：" + Json.Get(res, "sheet")
                + "\u3000表头在第 " + Json.GetInt(res, "header_row", 0) + " 行"
                + "\u3000解析时间 " + DateTime.Now.ToString("HH:mm:ss");
            // The card keys total, valid and error are read straight from the parse response.
            _stats.Show(解析口径(), res);
            RenderPreview(res);
            List<object> errors = Json.SubArr(res, "errors");
            // The 200-row suffix must be appended after RenderIssues, because RenderIssues
            // overwrites the title. A count of 200 or more is taken to mean the list was capped.
            RenderIssues(errors, "校验未通过的行（不会导入）");
            if (errors.Count >= 200) _errTitle.Text += "\u3000※ 只显示前 200 条";
            SyncButtons();

            // Example: 0 errors and 12 valid gives the all-passed tip. 0 valid gives the
            // nothing-usable tip even when the error count is also 0. 3 errors and 9 valid gives
            // the mixed tip naming both counts.
            if (_errCount == 0 && _valid > 0)
                _stats.SetTip("校验全部通过，点「③ 确认导入」即可入库。");
            else if (_valid == 0)
                _stats.SetTip("没有一行能用，请对照下面的问题清单改好表格再来。");
            else
                _stats.SetTip("有 " + _errCount + " 行没通过校验，这些行不会导入；其余 " + _valid + " 行可以导入。");
        }

        private void RunImport()
        {
            string key = Module();
            if (key == "" || _token == "") return;
            string policy = _update.Checked ? "覆盖已存在的记录" : "跳过已存在的记录";
            if (!Ui.Confirm("准备把「" + _fileName + "」里通过校验的 " + _valid + " 行写入「" + ModuleName() + "」。\r\n\r\n"
                + "重复记录的处理方式：" + policy + "。\r\n\r\n确认现在导入吗？")) return;

            ApiResult res = null;
            // Copies the token into a local so the delegate sends the value that was confirmed
            // here.
            string token = _token;
            if (!Ui.Run(delegate { res = Api.I.ImportRun(key, token, _update.Checked); })) return;
            Dictionary<string, object> m = res.Map();

            // Clears the token only after a successful run; this disables confirm and abandon, so
            // a second click cannot resend the same token.
            _token = "";
            SyncButtons();
            // Switches the cards to the import result keys add, update, skip and failed.
            _stats.Show(导入口径(), m);
            string extra = "新增 " + Json.Get(m, "add") + " 条，更新 " + Json.Get(m, "update")
                + " 条，跳过 " + Json.Get(m, "skip") + " 条，失败 " + Json.Get(m, "failed") + " 条";
            string phone = Json.Get(m, "phone_sync");
            _status.Text = "上次导入：" + _fileName + "\u3000" + extra;
            _stats.SetTip("导入完成，表格已清空。可以直接选下一份表格继续。");

            // Reuses the issue panel for per-row write failures from detail; an empty list hides
            // the panel.
            RenderIssues(Json.SubArr(m, "detail"), "写入失败的行");
            string phoneNote = phone == "" ? "" : "\r\n\r\n联系电话已同步到其余名册：" + phone;
            if (Json.GetInt(m, "failed", 0) > 0)
                Ui.Warn("导入完成，但有 " + Json.GetInt(m, "failed", 0) + " 行写入失败，原因见窗口下方的清单。\r\n\r\n"
                    + extra + phoneNote);
            else
                Ui.Info("导入完成。\r\n\r\n" + extra + phoneNote);

            // Only the preview is cleared; the issue grid stays so that failed rows remain
            // visible.
            _grid.Rows.Clear();
            _grid.Columns.Clear();
        }

        private void Drop(bool silent)
        {
            string key = Module();
            // The empty-token guard makes repeated or silent calls harmless when nothing is
            // pending.
            if (key == "" || _token == "") return;
            if (!silent && !Ui.Confirm("放弃本次导入？\r\n\r\n服务端暂存的表格会被删除，已解析的数据不会写入数据库。")) return;
            string token = _token;
            // The cancel call's result is ignored, so local state is reset even if the server call
            // fails.
            Ui.Run(delegate { Api.I.ImportCancel(key, token); });
            _token = "";
            _fileName = "";
            _total = 0; _valid = 0; _errCount = 0;
            SyncButtons();
            if (!silent) _status.Text = "已放弃本次导入，服务端暂存的表格已删除。";
            _grid.Rows.Clear(); _grid.Columns.Clear();
            _errGrid.Rows.Clear(); _errGrid.Columns.Clear();
            _errPanel.Visible = false;
            _stats.Show(解析口径(), null);
            _stats.SetTip("解析只做校验、不写数据库；点了「确认导入」才真正入库。");
        }

        // ------------------------------------------------------------------
        // 渲染
        // 预览表头：行号 / 姓名 / 身份证号 / 服务端给出的预览字段 / 提示
        private void RenderPreview(Dictionary<string, object> res)
        {
            // Fixed leading columns come first. Server fields with an empty name or a name already
            // present are skipped, and a missing title falls back to the field name. Example:
            // preview_cols of name and an untitled phone adds only a column titled phone.
            List<string> keys = new List<string> { "row", "name", "id_card" };
            List<string> titles = new List<string> { "行号", "姓名", "身份证号" };
            foreach (object o in Json.SubArr(res, "preview_cols"))
            {
                Dictionary<string, object> c = Json.Obj(o);
                string f = Json.Get(c, "field"), t = Json.Get(c, "title");
                if (f == "" || keys.Contains(f)) continue;
                keys.Add(f);
                titles.Add(t == "" ? f : t);
            }
            keys.Add("note"); titles.Add("提示");

            _grid.SuspendLayout();
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            // Columns are named by their key, which LeftAlign relies on to find the note column.
            for (int c = 0; c < keys.Count; c++) _grid.Columns.Add(keys[c], titles[c]);
            foreach (object o in Json.SubArr(res, "preview"))
            {
                Dictionary<string, object> r = Json.Obj(o);
                int idx = _grid.Rows.Add();
                // Keys missing from a row show as empty text, because Json.Get returns an empty
                // string for them.
                for (int c = 0; c < keys.Count; c++) _grid.Rows[idx].Cells[c].Value = Json.Get(r, keys[c]);
            }
            GridUtil.Center(_grid);
            GridUtil.LeftAlign(_grid, "note");
            GridUtil.Fit(_grid, GridUtil.MinWidth, GridUtil.MaxWidth);
            _grid.ClearSelection();
            _grid.ResumeLayout();
        }

        // 校验不通过的行 / 导入中写入失败的行：行号 / 姓名 / 原因
        private void RenderIssues(List<object> list, string title)
        {
            _errGrid.SuspendLayout();
            _errGrid.Rows.Clear();
            _errGrid.Columns.Clear();
            // An empty list hides the panel and keeps the previous title, since the title is only
            // set further down.
            if (list.Count == 0)
            {
                _errPanel.Visible = false;
                _errGrid.ResumeLayout();
                return;
            }
            _errGrid.Columns.Add("row", "行号");
            _errGrid.Columns.Add("name", "姓名");
            _errGrid.Columns.Add("msg", "原因");
            foreach (object o in list)
            {
                Dictionary<string, object> e = Json.Obj(o);
                int idx = _errGrid.Rows.Add();
                _errGrid.Rows[idx].Cells[0].Value = Json.Get(e, "row");
                _errGrid.Rows[idx].Cells[1].Value = Json.Get(e, "name");
                _errGrid.Rows[idx].Cells[2].Value = Json.Get(e, "msg");
            }
            _errTitle.Text = title;
            GridUtil.Center(_errGrid);
            GridUtil.LeftAlign(_errGrid, "msg");
            GridUtil.Fit(_errGrid, GridUtil.MinWidth, GridUtil.MaxWidth);
            _errGrid.ClearSelection();
            _errPanel.Visible = true;
            _errGrid.ResumeLayout();
        }

        // 本次解析的口径卡；下面 3 个值由 Show 赋下来
        private static List<StatDef> 解析口径()
        {
            return new List<StatDef>
            {
                Mk("total", "表格总行数", "行"),
                Mk("valid", "通过校验", "行"),
                Mk("error", "有问题", "行"),
            };
        }

        private static List<StatDef> 导入口径()
        {
            return new List<StatDef>
            {
                Mk("add", "本次新增", "条"),
                Mk("update", "本次更新", "条"),
                Mk("skip", "重复跳过", "条"),
                Mk("failed", "写入失败", "条"),
            };
        }

        private static StatDef Mk(string key, string label, string unit)
        {
            return new StatDef { Key = key, Label = label, Unit = unit, Decimals = 0 };
        }
    }
}
