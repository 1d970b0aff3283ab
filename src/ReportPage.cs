/*
 * A page that shows the report summary from Api.I.ReportSummary as a wall of GroupCard panels, one
 * card for each entry in "groups" with one row per item. RefreshData and the Refresh button both
 * call Fetch. Fetch replaces _data and the header labels, then calls Render to rebuild the wall
 * from scratch. The export button downloads the spreadsheet bytes through the API and saves them
 * with FileSave.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talvira
{
    public sealed class ReportPage : UserControl, IRefreshable
    {
        private Panel _head;
        private FlowLayoutPanel _wall;
        private Label _where, _when, _tip;

        private Dictionary<string, object> _data = new Dictionary<string, object>();

        public ReportPage()
        {
            BuildUi();
        }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            _wall = new FlowLayoutPanel();
            _wall.Dock = DockStyle.Fill;
            _wall.AutoScroll = true;
            _wall.WrapContents = true;
            _wall.FlowDirection = FlowDirection.LeftToRight;
            _wall.BackColor = Ui.PageBg;
            _wall.Padding = new Padding(14, 12, 6, 12);
            // _wall is added before the head, so the top bar is docked first and the fill area
            // takes the space below it.
            Controls.Add(_wall);

            BuildHead();
        }

        private void BuildHead()
        {
            _head = Ui.Bar(60);
            _head.Dock = DockStyle.Top;

            FlowLayoutPanel h = Ui.ButtonRow();
            h.Padding = new Padding(14, 13, 14, 0);
            _head.Controls.Add(h);

            Button exp = Ui.Small("导出 Excel", true);
            exp.Anchor = AnchorStyles.Left;
            exp.Click += delegate { Export(); };
            h.Controls.Add(exp);

            Button refresh = Ui.Small("刷新", false);
            refresh.Anchor = AnchorStyles.Left;
            refresh.Click += delegate { Fetch(); };
            h.Controls.Add(refresh);

            _where = Ui.Label(""); _where.Font = Ui.FBold; _where.ForeColor = Ui.TextMain; _where.Anchor = AnchorStyles.Left;
            _where.Margin = new Padding(8, 0, 10, 0);
            h.Controls.Add(_where);

            _when = Ui.Muted(""); _when.Anchor = AnchorStyles.Left;
            _when.Margin = new Padding(0, 0, 0, 0);
            h.Controls.Add(_when);

            _tip = Ui.Muted("统计口径与网页版完全一致：同一套接口、同一套算法。");
            _tip.Dock = DockStyle.Right;
            _tip.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            _tip.Padding = new Padding(0, 0, 16, 0);
            _tip.Height = 60;
            _head.Controls.Add(_tip);

            Controls.Add(_head);
        }

        public void RefreshData()
        {
            Fetch();
        }

        private void Fetch()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // If the request fails, the previous data, header text and cards all stay as they
            // were.
            if (!Ui.Run(delegate { d = Api.I.ReportSummary(null); })) return;
            _data = d;
            _where.Text = Json.Get(d, "org_name");
            _when.Text = "数据截至 " + Json.Get(d, "today");
            // site_name is used only when org_name is empty.
            if (_where.Text == "") _where.Text = Json.Get(d, "site_name");
            Render();
        }

        private void Render()
        {
            _wall.SuspendLayout();
            while (_wall.Controls.Count > 0) _wall.Controls[0].Dispose();
            _wall.Controls.Clear();

            int n = 0;
            // Each group becomes a 336 px wide card. Each item is formatted by its StatDef, and
            // its unit is added after a space when one is present.
            foreach (object go in Json.SubArr(_data, "groups"))
            {
                Dictionary<string, object> g = Json.Obj(go);
                GroupCard card = new GroupCard(Json.Get(g, "title"), 336);
                int k = 0;
                foreach (object io in Json.SubArr(g, "items"))
                {
                    Dictionary<string, object> it = Json.Obj(io);
                    StatDef sd = StatDef.From(it);
                    string txt = sd.Format(Json.Get(it, "value"));
                    if (sd.Unit != "") txt = txt + " " + sd.Unit;
                    card.AddRow(sd.Label, txt, sd.Decimals > 0);
                    k++;
                }
                // A group with no items still gets a placeholder row, so its card is not blank.
                if (k == 0) card.AddRow("（暂无数据）", "—", false);
                _wall.Controls.Add(card);
                n++;
            }

            // When no groups come back at all, a hint label takes the place of the cards.
            if (n == 0)
            {
                Label tip = Ui.Muted("没有取到统计数据，请点「刷新」重试。");
                tip.Margin = new Padding(6, 30, 0, 0);
                _wall.Controls.Add(tip);
            }

            _wall.ResumeLayout();
        }

        private void Export()
        {
            byte[] data = null;
            // A failed call returns here, before any file is written or offered.
            if (!Ui.Run(delegate { data = Api.I.ReportExportBytes(null); })) return;
            // The file name is the report title followed by FileSave.Stamp(). The saved path is
            // then passed to FileSave.Offer along with a note describing the columns.
            string path = FileSave.Excel(data, "综合统计_" + FileSave.Stamp());
            FileSave.Offer(path, "综合统计已导出（Excel 表格）。\r\n表里是「统计类别 + 统计项目 + 数值 + 单位 + 备注」逐行的明细。");
        }
    }
}
