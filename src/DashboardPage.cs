/*
 * Builds a scrolling dashboard of three stacked rows (six stat cards, two bar-chart cards and a
 * recent-operations grid) and fills them from the dictionary returned by Api.I.Stats().
 * RefreshData is the only path that loads data: it rebuilds the stat cards and chart cards from
 * scratch, refills the grid, then calls Relayout. Relayout runs on each client-size change of the
 * scrolling stack, sizes the rows to its width and then positions the cards; the layout helpers
 * return early until the first refresh has created cards. The nested BarCard and BarRow panels
 * resize their own children from OnResize, so a width set from outside cascades down to each bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// Implements IRefreshable through RefreshData; the constructor only builds empty rows, so no
    /// figures, charts or log entries appear until RefreshData gets data.
    /// </summary>
    public sealed class DashboardPage : UserControl, IRefreshable
    {
        private readonly MainForm _main;
        private FlowLayoutPanel _stack;
        private Panel _statRow;
        private Panel _chartRow;
        private Panel _logCard;
        private DataGridView _logGrid;
        private Label _today;

        /// <summary>
        /// Parallel lists: index i in _cards, _cardValue and _cardUnit refers to the same stat
        /// card, and LayoutStatCards relies on that to place each unit label beside its value
        /// label.
        /// </summary>
        private readonly List<Panel> _cards = new List<Panel>();
        private readonly List<Label> _cardValue = new List<Label>();
        private readonly List<Label> _cardUnit = new List<Label>();

        /// <summary>
        /// Recreated by every FillCharts call and null until the first successful refresh, which
        /// LayoutChartRow checks before positioning anything.
        /// </summary>
        private BarCard _ageCard;
        private BarCard _groupCard;

        public DashboardPage(MainForm main)
        {
            _main = main;
            BuildUi();
        }

        private void BuildUi()
        {
            BackColor = Ui.PageBg;

            // Top-down flow with wrapping off stacks the three rows vertically, and AutoScroll
            // lets the page scroll once their combined height (96 + 268 + 320 plus margins)
            // exceeds the visible area.
            _stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Ui.PageBg,
            };
            Controls.Add(_stack);

            // A plain panel without its own layout: LayoutStatCards positions the stat cards
            // inside it by coordinates, and its 96-pixel height holds the 92-pixel cards.
            _statRow = new Panel { BackColor = Ui.PageBg, Height = 96 };
            _stack.Controls.Add(_statRow);

            // Holds the two BarCards side by side; LayoutChartRow gives each card this row's full
            // 268-pixel height.
            _chartRow = new Panel { BackColor = Ui.PageBg, Height = 268 };
            _stack.Controls.Add(_chartRow);

            _logCard = Ui.Card();
            _logCard.Height = 320;
            _stack.Controls.Add(_logCard);
            var logTitle = Ui.CardTitle("最近操作");
            logTitle.Left = 14;
            logTitle.Top = 10;
            _logCard.Controls.Add(logTitle);

            // No Left is set here; RefreshData sets the text and then places the label at Left 90,
            // to the right of the title at Left 14.
            _today = new Label
            {
                AutoSize = true,
                Font = Ui.FSmall,
                ForeColor = Ui.TextMuted,
                Top = 13,
            };
            _logCard.Controls.Add(_today);

            _logGrid = Ui.Grid();
            _logGrid.Left = 14;
            _logGrid.Top = 40;
            _logGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Size comes from the card's client area at build time: 14 px margins left and right,
            // the top at 40 and 14 px left at the bottom. With all four anchors set, those margins
            // are kept when Relayout later changes the card's width.
            _logGrid.Width = _logCard.ClientSize.Width - 28;
            _logGrid.Height = _logCard.ClientSize.Height - 54;
            // Column order must match FillLogs, which adds created_at, admin_name, module, action
            // and detail as positional cell values.
            _logGrid.Columns.Add("t", "时间");
            _logGrid.Columns.Add("w", "操作人");
            _logGrid.Columns.Add("m", "模块");
            _logGrid.Columns.Add("a", "动作");
            _logGrid.Columns.Add("d", "详情");
            // The fixed widths total 490 px; the detail column fills whatever width remains.
            _logGrid.Columns[0].Width = 150;
            _logGrid.Columns[1].Width = 110;
            _logGrid.Columns[2].Width = 120;
            _logGrid.Columns[3].Width = 110;
            _logGrid.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _logCard.Controls.Add(_logGrid);

            // Each client-size change of the scrolling area re-runs layout, so rows and cards
            // follow the page width.
            _stack.ClientSizeChanged += (s, e) => Relayout();
        }

        /// <summary>
        /// Sizes all three rows to the stack's client width minus 4, never below 320, and then
        /// positions the cards inside them. Example: a client width of 1000 gives rows 996 wide.
        /// </summary>
        private void Relayout()
        {
            int w = _stack.ClientSize.Width - 4;
            if (w < 320) w = 320;
            _statRow.Width = w;
            _chartRow.Width = w;
            _logCard.Width = w;
            LayoutStatCards();
            LayoutChartRow();
        }

        /// <summary>
        /// Runs one layout pass on load. Before the first RefreshData no cards or charts exist, so
        /// this pass only sets the row widths.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Relayout();
        }

        public void RefreshData()
        {
            Dictionary<string, object> data = null;
            bool ok = Ui.Run(() => data = Api.I.Stats());
            // When ok is false or data is null, the method returns before touching any control, so
            // the previous figures stay on screen.
            if (!ok || data == null) return;

            _today.Text = Json.Get(data, "today");
            _today.Left = 90;

            FillStatCards(data);
            FillCharts(data);
            FillLogs(data);
            // Each fill step lays out what it built. This final Relayout re-sizes the rows to the
            // current width and positions everything again.
            Relayout();
        }

        /// <summary>
        /// Rebuilds the stat row from scratch on each refresh instead of updating labels in place.
        /// Old cards are disposed and the three parallel lists emptied, then six new cards are
        /// added in a fixed order; the villager section supplies two of them (total and household).
        /// </summary>
        private void FillStatCards(Dictionary<string, object> data)
        {
            foreach (var c in _cards) c.Dispose();   // 旧卡连同里面的标签一起释放，别让句柄越刷越多
            _statRow.Controls.Clear();
            _cards.Clear();
            _cardValue.Clear();
            _cardUnit.Clear();

            var villager = Json.Sub(data, "villager");
            var party = Json.Sub(data, "party");
            var welfare = Json.Sub(data, "welfare");
            var disabled = Json.Sub(data, "disabled");
            var retired = Json.Sub(data, "retired");

            AddCard("在册村民", Json.GetInt(villager, "total"), "人", Ui.Primary);
            AddCard("家庭户数", Json.GetInt(villager, "household"), "户", Ui.Ok);
            AddCard("党员人数", Json.GetInt(party, "total"), "人", Color.FromArgb(199, 62, 62));
            AddCard("兜底保障", Json.GetInt(welfare, "total"), "人", Color.FromArgb(224, 145, 42));
            AddCard("持证残疾人", Json.GetInt(disabled, "total"), "人", Color.FromArgb(126, 87, 194));
            AddCard("退役军人", Json.GetInt(retired, "total"), "人", Color.FromArgb(0, 150, 166));

            // Lays out at once, using whatever width _statRow already has.
            LayoutStatCards();
        }

        /// <summary>单张统计卡：标题在上，大数值与单位并排在下</summary>
        private void AddCard(string name, int value, string unit, Color color)
        {
            // The card is 92 tall inside the 96-pixel row; LayoutStatCards sets its width and
            // position.
            var panel = new Panel { BackColor = Ui.CardBg, Height = 92 };

            var lblName = new Label { Text = name, Font = Ui.FBody, ForeColor = Ui.TextMuted, AutoSize = true, Left = 16, Top = 14 };
            panel.Controls.Add(lblName);

            var valueLbl = new Label
            {
                Text = value.ToString(),
                Font = Ui.FNum,
                ForeColor = color,
                AutoSize = true,
                Left = 16,
                Top = 36,
            };
            panel.Controls.Add(valueLbl);

            // LayoutStatCards overwrites Left 18, moving the unit to 5 px past the value label's
            // right edge so it follows the width of the number.
            var unitLbl = new Label
            {
                Text = unit,
                Font = Ui.FSmall,
                ForeColor = Ui.TextMuted,
                AutoSize = true,
                Left = 18,
                Top = 52,
            };
            panel.Controls.Add(unitLbl);

            // All three lists get one entry per card in the same order, which keeps their indices
            // aligned.
            _cards.Add(panel);
            _cardValue.Add(valueLbl);
            _cardUnit.Add(unitLbl);
            _statRow.Controls.Add(panel);
        }

        /// <summary>
        /// Splits the row width evenly among the cards with 12 px gaps and a floor of 120 px per
        /// card. Example: a row 996 wide with six cards gives (996 − 5·12) / 6 = 156, so the cards
        /// start at 0, 168, 336 and so on, and the last one ends at 996. At width 596 the split is
        /// 89, raised to 120, so the six cards need 780 px.
        /// </summary>
        private void LayoutStatCards()
        {
            // Nothing to place before the first refresh; this check also keeps n from being zero
            // in the division below.
            if (_cards.Count == 0) return;
            int gap = 12;
            int total = _statRow.Width;
            int n = _cards.Count;
            int each = (total - gap * (n - 1)) / n;
            if (each < 120) each = 120;
            for (int i = 0; i < n; i++)
            {
                _cards[i].Left = i * (each + gap);
                _cards[i].Top = 0;
                _cards[i].Width = each;
                var v = _cardValue[i];
                var u = _cardUnit[i];
                // Uses the value label's current width, so the unit sits just after the number
                // whatever its digit count.
                u.Left = v.Left + v.Width + 5;
            }
        }

        /// <summary>
        /// Replaces both chart cards on each refresh. Each entry of the age and group arrays
        /// becomes a two-element row of label and total strings, and BarCard.SetData parses those
        /// strings.
        /// </summary>
        private void FillCharts(Dictionary<string, object> data)
        {
            while (_chartRow.Controls.Count > 0) _chartRow.Controls[0].Dispose();   // 旧图表卡一并释放
            // The disposal loop above ends because disposing a child removes it from
            // _chartRow.Controls, so index 0 always names the next remaining card.
            _chartRow.Controls.Clear();

            _ageCard = new BarCard("年龄结构", "人", Ui.Primary);
            _groupCard = new BarCard("村民小组分布", "人", Ui.Ok);
            _chartRow.Controls.Add(_ageCard);
            _chartRow.Controls.Add(_groupCard);

            // Totals stay strings here; a total that is not an integer becomes 0 in
            // BarCard.SetData.
            var ageRows = new List<string[]>();
            foreach (var x in Json.SubArr(data, "age"))
            {
                var o = Json.Obj(x);
                ageRows.Add(new[] { Json.Get(o, "label"), Json.Get(o, "total") });
            }
            var grpRows = new List<string[]>();
            foreach (var x in Json.SubArr(data, "group"))
            {
                var o = Json.Obj(x);
                grpRows.Add(new[] { Json.Get(o, "label"), Json.Get(o, "total") });
            }
            _ageCard.SetData(ageRows);
            _groupCard.SetData(grpRows);
            LayoutChartRow();
        }

        /// <summary>
        /// Places the two chart cards side by side with a 12 px gap. Each card takes half the row
        /// width, at least 220, and the row's full height. Example: width 996 gives each (996 − 12)
        /// / 2 = 492, and the group card starts at 504. Setting Width fires each BarCard's
        /// OnResize, which lays out its bars again.
        /// </summary>
        private void LayoutChartRow()
        {
            if (_ageCard == null || _groupCard == null) return;
            int gap = 12;
            int each = (_chartRow.Width - gap) / 2;
            if (each < 220) each = 220;
            _ageCard.Left = 0;
            _ageCard.Top = 0;
            _ageCard.Width = each;
            _ageCard.Height = _chartRow.Height;
            _groupCard.Left = each + gap;
            _groupCard.Top = 0;
            _groupCard.Width = each;
            _groupCard.Height = _chartRow.Height;
        }

        /// <summary>
        /// Clears the grid and refills it from the logs array, so an empty array leaves the grid
        /// empty. The values go in by position, so their order must match the five columns created
        /// in BuildUi.
        /// </summary>
        private void FillLogs(Dictionary<string, object> data)
        {
            _logGrid.Rows.Clear();
            foreach (var x in Json.SubArr(data, "logs"))
            {
                var d = Json.Obj(x);
                _logGrid.Rows.Add(
                    Json.Get(d, "created_at"),
                    Json.Get(d, "admin_name"),
                    Json.Get(d, "module"),
                    Json.Get(d, "action"),
                    Json.Get(d, "detail"));
            }
        }

        /// <summary>带简易标题的横向条形图卡片</summary>
        private sealed class BarCard : Panel
        {
            /// <summary>
            /// The unit text appended to each bar's value, for example 人.
            /// </summary>
            private readonly string _valueUnit;
            private readonly Color _color;
            /// <summary>
            /// Shown instead of bars when SetData receives no rows.
            /// </summary>
            private readonly Label _empty;
            /// <summary>
            /// The bars this card currently owns; SetData removes and disposes them before building
            /// new ones.
            /// </summary>
            private readonly List<BarRow> _rows = new List<BarRow>();

            public BarCard(string title, string valueUnit, Color color)
            {
                BackColor = Ui.CardBg;
                _valueUnit = valueUnit;
                _color = color;

                var titleLbl = Ui.CardTitle(title);
                titleLbl.Left = 14;
                titleLbl.Top = 10;
                Controls.Add(titleLbl);

                _empty = new Label
                {
                    Text = "暂无数据",
                    Font = Ui.FBody,
                    ForeColor = Ui.TextMuted,
                    AutoSize = true,
                    Left = 14,
                    Top = 44,
                    Visible = false,
                };
                Controls.Add(_empty);
            }

            /// <summary>
            /// Rebuilds the bars from label/total pairs, sizing each bar against the largest total.
            /// maxV starts at 1, so BarRow never divides by zero even when every total is 0 or
            /// unparsable. Example: totals "30" and "60" give maxV 60 and ratios of 0.5 and 1.
            /// </summary>
            public void SetData(List<string[]> rows)
            {
                foreach (var r in _rows)
                {
                    Controls.Remove(r);
                    r.Dispose();
                }
                _rows.Clear();

                // An empty list hides all bars and shows 暂无数据. The rows argument must be non-null,
                // and each row needs at least two elements.
                if (rows.Count == 0)
                {
                    _empty.Visible = true;
                    return;
                }
                _empty.Visible = false;

                int maxV = 1;
                foreach (var r in rows)
                {
                    int v = 0;
                    int.TryParse(r[1], out v);
                    if (v > maxV) maxV = v;
                }

                // Rows start below the title at 42 and step by 28 for bars 26 px tall, leaving a 2
                // px gap. In the 268-pixel chart row eight bars fit; the eighth ends at 42 + 7·28
                // + 26 = 264.
                int y = 42;
                foreach (var r in rows)
                {
                    int v = 0;
                    int.TryParse(r[1], out v);

                    var row = new BarRow(_color);
                    row.Left = 14;
                    row.Top = y;
                    row.Height = 26;
                    // SetData lays the bar out at its current width. LayoutRows below then sets
                    // the real width, and the bar's OnResize lays it out again.
                    row.SetData(r[0], v, maxV, _valueUnit);
                    _rows.Add(row);
                    Controls.Add(row);
                    row.BringToFront();
                    y += 28;
                }
                LayoutRows();
            }

            protected override void OnResize(EventArgs eventargs)
            {
                base.OnResize(eventargs);
                LayoutRows();
            }

            /// <summary>
            /// Gives each bar the card's client width minus 28 (14 px on each side), but at least
            /// 120.
            /// </summary>
            private void LayoutRows()
            {
                int innerW = ClientSize.Width - 28;
                if (innerW < 120) innerW = 120;
                foreach (var r in _rows)
                {
                    r.Width = innerW;
                }
            }
        }

        /// <summary>横向条形行：左侧标签 + 中间进度条 + 右侧数值</summary>
        private sealed class BarRow : Panel
        {
            private readonly Label _label;
            private readonly Panel _track;
            private readonly Panel _fill;
            private readonly Label _value;
            /// <summary>
            /// The filled fraction of the track, from 0 to 1. It is kept so LayoutInner can
            /// recompute the fill width after any resize.
            /// </summary>
            private double _ratio;

            public BarRow(Color color)
            {
                BackColor = Ui.CardBg;

                _label = new Label
                {
                    AutoSize = false,
                    Width = 62,
                    Height = 22,
                    Top = 2,
                    Left = 0,
                    Font = Ui.FSmall,
                    ForeColor = Ui.TextMain,
                    TextAlign = ContentAlignment.MiddleLeft,
                };
                Controls.Add(_label);

                _value = new Label
                {
                    AutoSize = false,
                    Width = 52,
                    Height = 22,
                    Top = 2,
                    Font = Ui.FSmall,
                    ForeColor = Ui.TextMuted,
                    TextAlign = ContentAlignment.MiddleRight,
                };
                Controls.Add(_value);

                // The track is 10 px tall at Top 8, centred in the 26-pixel row. _fill sits inside
                // it at the left edge, and its width alone shows the ratio.
                _track = new Panel { Height = 10, Top = 8, BackColor = Ui.SoftBg };
                Controls.Add(_track);

                _fill = new Panel { Height = 10, BackColor = color };
                _track.Controls.Add(_fill);
            }

            /// <summary>
            /// Stores the ratio value/max (0 when max is 0 or less) and lays out at once. The text
            /// shows the value and the unit separated by a space, such as 12 人.
            /// </summary>
            public void SetData(string label, int value, int max, string unit)
            {
                _label.Text = label;
                _value.Text = value + " " + unit;
                _ratio = max <= 0 ? 0 : (double)value / max;
                LayoutInner();
            }

            protected override void OnResize(EventArgs eventargs)
            {
                base.OnResize(eventargs);
                LayoutInner();
            }

            /// <summary>
            /// Splits the row into a 62 px label, a 6 px gap, the track, an 8 px gap and a 52 px
            /// right-aligned value. Example: width 464 puts the value at 412 and the track at 68,
            /// with width 464 − 52 − 8 − 68 = 336; a ratio of 0.5 then gives a fill 168 px wide.
            /// </summary>
            private void LayoutInner()
            {
                int w = ClientSize.Width;
                // Skips layout while the row has no width.
                if (w <= 0) return;
                int valW = 52;
                _value.Left = w - valW;

                int labelW = 62;
                int trackLeft = labelW + 6;
                int trackWidth = w - valW - 8 - trackLeft;
                if (trackWidth < 20) trackWidth = 20;
                _track.Left = trackLeft;
                _track.Width = trackWidth;

                int fillW = (int)Math.Round(trackWidth * _ratio);
                // The 2 px minimum keeps a sliver visible for a zero value.
                if (fillW < 2) fillW = 2;
                _fill.Width = fillW;
            }
        }
    }
}
