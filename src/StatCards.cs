/*
 * Builds dashboard panels: StatCard shows a title, a value with an optional unit and a colored top
 * bar. StatStrip lays cards out in wrapping rows, reuses them while the set of definitions stays
 * the same and keeps a one-line tip as its last child. Its height follows the flow layout's
 * preferred height at the current width. GroupCard lists label/value rows under a shaded header
 * and grows taller by 28 px per added row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Talvira
{
    // 统计卡：上面一行小标题，下面一行大数字（可带单位），顶部一条强调色。
    public sealed class StatCard : Panel
    {
        private readonly Label _title;
        private readonly Label _value;
        private string _unit = "";
        private Color _accent = Ui.Primary;

        public StatCard(string title, string unit, Color accent)
        {
            // A null unit becomes "", so SetValue adds no trailing space for a card without a
            // unit.
            _unit = unit == null ? "" : unit;
            _accent = accent;
            Width = 178; Height = 66;
            BackColor = Ui.CardBg;
            Margin = new Padding(0, 0, 10, 8);
            Padding = new Padding(12, 6, 12, 6);

            _title = new Label
            {
                Text = title, Font = Ui.FSmall, ForeColor = Ui.TextMuted,
                AutoSize = true, Left = 12, Top = 8
            };
            Controls.Add(_title);

            _value = new Label
            {
                Text = "—", Font = Ui.FH1, ForeColor = Ui.TextMain,
                AutoSize = true, Left = 12, Top = 27
            };
            Controls.Add(_value);
        }

        public void SetValue(string text)
        {
            // The unit is added after a space, so "12" with unit "个" shows "12 个".
            string 单位 = _unit == "" ? "" : " " + _unit;
            _value.Text = text + 单位;
        }

        public void SetHint(string text)
        {
            _title.Text = text;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The border and a 3-px accent strip along the top are painted over the panel
            // background on every repaint.
            using (var p = new Pen(Ui.Line)) { g.DrawRectangle(p, 0, 0, Width - 1, Height - 1); }
            using (var b = new SolidBrush(_accent)) { g.FillRectangle(b, 0, 0, Width - 1, 3); }
        }
    }

    // 统计条：一排统计卡，自动换行，高度随内容变化；最后一行可显示一条提示。
    public sealed class StatStrip : FlowLayoutPanel
    {
        private readonly Label _tip;
        private readonly List<StatCard> _cards = new List<StatCard>();

        /// <summary>
        /// Cards take colors by position modulo six, so the seventh card shares the first card's
        /// blue.
        /// </summary>
        private static readonly Color[] 色轮 = new Color[]
        {
            Color.FromArgb(26, 111, 212),
            Color.FromArgb(46, 160, 96),
            Color.FromArgb(226, 142, 36),
            Color.FromArgb(150, 90, 200),
            Color.FromArgb(199, 62, 62),
            Color.FromArgb(23, 158, 168)
        };

        public StatStrip()
        {
            Dock = DockStyle.Top;
            WrapContents = true;
            FlowDirection = FlowDirection.LeftToRight;
            BackColor = Ui.CardBg;
            Padding = new Padding(12, 8, 12, 2);
            AutoSize = false;

            // The tip label starts at height 0 and is kept as the last child so that, sized to
            // nearly the full width by 摆提示, it always wraps onto its own line below the cards.
            _tip = Ui.Muted("");
            _tip.AutoSize = false;
            _tip.Visible = true;
            _tip.Height = 0;
            _tip.Margin = new Padding(0);
            Controls.Add(_tip);
        }

        private void 摆提示()
        {
            // Client width minus horizontal padding and a small margin, but at least 80 px, so a
            // very narrow strip still has a usable tip width.
            int 宽 = ClientSize.Width - Padding.Horizontal - 4;
            if (宽 < 80) 宽 = 80;
            _tip.Width = 宽;
        }

        private void 重算高度()
        {
            int 宽 = ClientSize.Width;
            if (宽 <= 0) return;
            // Asks the flow layout how tall it needs to be at the current width, so adding cards
            // or a tip that wraps to a new row increases Height.
            int 高 = GetPreferredSize(new Size(宽, 0)).Height;
            if (Height != 高) Height = 高;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            摆提示();
            重算高度();
        }

        public void SetTip(string text)
        {
            string t = text == null ? "" : text;
            _tip.Text = t;
            // A blank or whitespace-only tip gets zero height and margin, so it takes up no row
            // space.
            _tip.Height = t.Trim() == "" ? 0 : 18;
            _tip.Margin = t.Trim() == "" ? new Padding(0) : new Padding(0, 6, 0, 2);
            摆提示();
            重算高度();
        }

        private string _口径 = "";

        private void Ensure(List<StatDef> defs)
        {
            // The signature joins each Label/Unit pair with "|", e.g. "收入/元|订单/单"; if the count
            // and signature are the same, the existing cards are kept and only their values
            // change.
            var 口径 = string.Join("|", defs.ConvertAll(d => d.Label + "/" + d.Unit).ToArray());
            if (_cards.Count == defs.Count && 口径 == _口径) return;
            _口径 = 口径;
            foreach (var c in _cards)
            {
                Controls.Remove(c);
                c.Dispose();
            }
            _cards.Clear();
            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                var card = new StatCard(d.Label, d.Unit, 色轮[i % 色轮.Length]);
                _cards.Add(card);
                Controls.Add(card);
            }
            // New cards are appended after the tip, so the tip is moved back to the end to stay
            // below them.
            Controls.SetChildIndex(_tip, Controls.Count - 1);
            重算高度();
        }

        public void Show(List<StatDef> defs, Dictionary<string, object> data)
        {
            if (defs == null || defs.Count == 0) return;
            Ensure(defs);
            for (int i = 0; i < defs.Count && i < _cards.Count; i++)
            {
                var d = defs[i];
                // With null data every card shows a dash; otherwise each value is read from data
                // by its definition's Key and passed through that definition's Format.
                if (data == null) _cards[i].SetValue("—");
                else _cards[i].SetValue(d.Format(Json.Get(data, d.Key)));
            }
        }

        /// <summary>
        /// An index outside the current cards is ignored, so calling this before Show has no
        /// effect.
        /// </summary>
        public void Set(int index, string text)
        {
            if (index >= 0 && index < _cards.Count) _cards[index].SetValue(text);
        }
    }

    // 分组卡：带表头底色的标题，下面一行一行 “名称 …… 值”。
    public sealed class GroupCard : Panel
    {
        private readonly Label _title;
        private readonly Panel _rows;
        private readonly List<Control> _rowCtl = new List<Control>();

        /// <summary>
        /// The same header color is used for the title label's background and for the strip painted
        /// in OnPaint, so the title blends into the header.
        /// </summary>
        private static Color 表头色 { get { return Ui.HeadBg; } }

        public GroupCard(string title, int width)
        {
            Width = width;
            BackColor = Ui.CardBg;
            Margin = new Padding(0, 0, 12, 12);
            Padding = new Padding(14, 10, 14, 12);

            _title = Ui.CardTitle(title);
            _title.Left = 14;
            _title.Top = 12;
            _title.BackColor = 表头色;
            _title.MaximumSize = new Size(width - 28, 0);
            Controls.Add(_title);

            _rows = new Panel { Left = 0, Top = 38, Width = width, BackColor = Ui.CardBg };
            Controls.Add(_rows);
            Height = 40;
        }

        public void AddRow(string label, string value, bool 强调)
        {
            // Each row is 28 px high, so the third row (index 2) starts at y = 56 within the rows
            // panel.
            int y = _rowCtl.Count * 28;
            // The value column starts near the middle: with a width of 300, 中 is 140, labels are
            // capped at 120 px and values fill 140 to 286, aligned right.
            int 中 = Width / 2 - 10;

            var 名 = new Label
            {
                Text = label, Font = Ui.FBody, ForeColor = Ui.TextMuted,
                AutoSize = true, MaximumSize = new Size(中 - 20, 0),
                Left = 14, Top = y + 5
            };
            _rows.Controls.Add(名);

            var 值 = new Label
            {
                Text = value,
                Font = 强调 ? Ui.FBold : Ui.FBody,
                ForeColor = 强调 ? Ui.Primary : Ui.TextMain,
                AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
                Left = 中, Width = Width - 14 - 中, Top = y + 5
            };
            _rows.Controls.Add(值);

            _rowCtl.Add(名);
            _rows.Height = y + 28;
            // The card height is header space plus rows plus a bottom margin: three rows give 40 +
            // 84 + 8 = 132.
            Height = 40 + _rows.Height + 8;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var p = new Pen(Ui.Line)) { e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1); }
            // Fills a 34-px header band inside the 1-px border.
            using (var b = new SolidBrush(表头色)) { e.Graphics.FillRectangle(b, 1, 1, Width - 2, 34); }
        }
    }
}
