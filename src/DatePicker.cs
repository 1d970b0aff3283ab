/*
 * Provides Chinese-style date text, a lenient year-month-day parser, and a modal month calendar
 * that reports one of three outcomes. 选取 creates a 月历窗 seeded from the existing value, shows it
 * modally, and maps its DialogResult and its 点了留空 flag into a 日期选择结果. The window paints everything
 * itself from fixed layout constants and keeps a 42-cell date array that 排格 rebuilds whenever _显示月
 * changes. Mouse and key handlers move the shown month, move 选中日, or close the dialog by setting
 * DialogResult. The hit tests and the painting code share the hover indices.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 当前字段的选择结果。“选了”、“留空”、“放弃”是三种要被区分的意图。
    /// </summary>
    public sealed class 日期选择结果
    {
        /// <summary>
        /// When the dialog is cancelled all three fields keep their defaults, so both flags false
        /// means the user gave up. After 留空, 日期 still holds the window's 选中日.
        /// </summary>
        public bool 选了;          // 用户真的挑了一天
        public bool 清了;          // 用户点了“留空”，主动要清掉
        public DateTime 日期;      // 选了 = true 时有效
    }

    /// <summary>
    /// 村务系统的日期工具集：格式化、解析，以及弹出日期选择窗。
    /// </summary>
    public static class 日期选择
    {
        // 解析：年月日之间可用 年/月、-、/、. 分隔
        private static readonly Regex 日期形 = new Regex(
            @"(\d{4})\s*[年\-/.]\s*(\d{1,2})\s*[月\-/.]\s*(\d{1,2})",
            RegexOptions.Compiled);

        /// <summary>
        /// Numbers carry no leading zeros, so month 3 is written 3月, not 03月.
        /// </summary>
        public static string 中文(DateTime d)
        {
            return d.Year + "年" + d.Month + "月" + d.Day + "日";
        }

        /// <summary>年份逐位转中文数字，月、日按中文数读</summary>
        public static string 大写(DateTime d)
        {
            // Each year digit indexes this table directly, so the digits 2, 0, 0, 8 become 二〇〇八.
            // Month and day go through 中文数 instead: 12 becomes 十二 and 5 becomes 五.
            char[] big = new char[] { '〇', '一', '二', '三', '四', '五', '六', '七', '八', '九' };
            string 年 = d.Year.ToString(CultureInfo.InvariantCulture);
            string 年文 = "";
            for (int i = 0; i < 年.Length; i++)
            {
                年文 += big[年[i] - '0'];
            }
            return 年文 + "年" + 中文数(d.Month) + "月" + 中文数(d.Day) + "日";
        }

        /// <summary>0 到 99 转中文数字，更大的数按阿拉伯数字返回</summary>
        public static string 中文数(int n)
        {
            // Negative input gives an empty string.
            if (n < 0) return "";
            char[] big = new char[] { '〇', '一', '二', '三', '四', '五', '六', '七', '八', '九' };
            if (n < 10) return big[n].ToString();
            // Teens drop the leading 一, so 10 is 十 and 15 is 十五. From 20 to 99 the tens digit is
            // spelled out: 20 is 二十 and 31 is 三十一.
            if (n == 10) return "十";
            if (n < 20) return "十" + big[n % 10];
            if (n < 100) return big[n / 10] + "十" + (n % 10 > 0 ? big[n % 10].ToString() : "");
            return n.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>把“1993年1月5日”、“1993-1-5”这些老格式拆出来</summary>
        public static bool 解析(string 文本, out DateTime 结果)
        {
            // 结果 stays DateTime.MinValue on each false return.
            结果 = DateTime.MinValue;
            if (文本 == null || 文本 == "") return false;

            // The pattern is unanchored, so the first year-month-day run anywhere in the text is
            // used and the words around it are ignored. Separators may also be mixed, such as 年
            // followed by -.
            Match m = 日期形.Match(文本);
            if (!m.Success) return false;

            int y = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            int mo = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            int d = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // Catches out-of-range months and days early. Values that pass but do not exist, such
            // as month 2 day 30 or year 0000, are rejected by the DateTime constructor below.
            if (mo < 1 || mo > 12 || d < 1 || d > 31) return false;

            try
            {
                结果 = new DateTime(y, mo, d);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// 这个控件的唯一入口。
        /// 传进来的是已有的值，传出去的是一个明确表态：选了、留空，或者放弃。
        /// </summary>
        public static 日期选择结果 选取(IWin32Window owner, DateTime? 初值, string 字段名)
        {
            var r = new 日期选择结果();
            // using disposes the window after its fields have been read.
            using (var f = new 月历窗(初值, 字段名))
            {
                // OK comes from picking a day, from 今天, from Enter or from 留空, and 点了留空 tells 留空
                // apart from the rest. Any other close, such as 取消 or Escape, leaves both flags
                // false.
                if (f.ShowDialog(owner) == DialogResult.OK)
                {
                    r.选了 = !f.点了留空;
                    r.清了 = f.点了留空;
                    r.日期 = f.选中日;
                }
            }
            return r;
        }
    }

    /// <summary>
    /// 村务系统后台 —— 日期选择弹窗。
    ///
    /// 1. 可以点“留空”，明确表示这个字段不写。
    /// 2. 可以前后翻月，也可以用方向键、翻页键移动。
    /// 3. 已有值时，打开后直接停在那个值所在的月份。
    /// </summary>
    internal sealed class 月历窗 : Form
    {
        /// <summary>
        /// Layout constants: the client area is 8·2 + 40·7 = 296 wide and 46 + 26 + 40·6 + 44 = 356
        /// tall, and each hit rectangle and drawing position is derived from them.
        /// </summary>
        private const int 边距   = 8;
        private const int 格宽   = 40;
        private const int 格高   = 40;
        private const int 标题高 = 46;
        private const int 星期高 = 26;
        private const int 底栏高 = 44;
        private const int 钮宽   = 64;
        private const int 钮高   = 30;

        /// <summary>
        /// Set only by the 留空 button and cleared by 选日, so it is true only when the window closed
        /// through 留空.
        /// </summary>
        public bool 点了留空 = false;

        // 显示中的那个月
        private DateTime _显示月;
        /// <summary>当前显示的月份</summary>
        public DateTime 显示月 { get { return _显示月; } }

        private readonly Nullable<DateTime> _初值;
        private readonly string _字段名;

        /// <summary>日历格子总数</summary>
        public int 格数 { get { return 42; } }

        /// <summary>
        /// Keyboard moves change this without closing the window; 选取 reads it as the picked date.
        /// </summary>
        public DateTime 选中日 = DateTime.Today;

        // 6 * 7 格，第一格总是周日
        private readonly DateTime[] _格 = new DateTime[42];

        // 当前悬停的格子和按钮，负值表示没有
        private int _热格 = -1;
        /// <summary>
        /// Uses the same 0–4 indices as 命中钮. OnMouseMove never leaves both this and _热格
        /// non-negative at once.
        /// </summary>
        private int _热钮 = -1;

        public 月历窗(Nullable<DateTime> 初值, string 字段名)
        {
            _初值 = 初值;
            _字段名 = 字段名 == null ? "" : 字段名;

            // 跳哪一月，看当前的值。没值就直接显示今天所在月。
            选中日 = (初值.HasValue ? 初值.Value.Date : DateTime.Today);
            // The view opens on the month of 选中日, which is the date part of 初值 or today.
            _显示月 = new DateTime(选中日.Year, 选中日.Month, 1);

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false;
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = Ui.CardBg;
            Font = Ui.FBody;
            KeyPreview = true;
            Text = _字段名 == "" ? "选择日期" : ("选择日期 —— " + _字段名);

            // With UserPaint and double buffering, the form draws all of its content in OnPaint,
            // including the buttons, which are painted rectangles rather than child controls.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);

            ClientSize = new Size(
                边距 * 2 + 格宽 * 7,
                标题高 + 星期高 + 格高 * 6 + 底栏高);

            // The cells must be filled before the first paint or click.
            排格();
        }

        /// <summary>
        /// 从显示月第一天所在那周的周日起，排满 6*7=42 格。
        /// </summary>
        private void 排格()
        {
            // DayOfWeek counts Sunday as 0, so stepping back that many days lands on the Sunday
            // that starts the first row. If the 1st is a Wednesday (3), cells 0–2 hold the
            // previous month's last three days and cell 3 holds the 1st. 42 cells always cover the
            // month, since the largest offset, 6, plus 31 days is 37.
            int 那天星期 = (int)_显示月.DayOfWeek;
            DateTime 起点 = _显示月.AddDays(-那天星期);
            for (int i = 0; i < 格数; i++)
            {
                _格[i] = 起点.AddDays(i);
            }
        }

        /// <summary>
        /// Row-major mapping: i = 9 is row 1, column 2, at (8 + 80, 46 + 26 + 40) = (88, 112), 40
        /// by 40.
        /// </summary>
        private Rectangle 格区(int i)
        {
            int 行 = i / 7;
            int 列 = i % 7;
            return new Rectangle(边距 + 列 * 格宽, 标题高 + 星期高 + 行 * 格高, 格宽, 格高);
        }

        /// <summary>
        /// The arrow buttons sit 8 px from the top, 34 wide. 下月区 and 取消区 are measured from the
        /// right edge, so 取消区 starts at 296 − 8 − 64 = 224.
        /// </summary>
        private Rectangle 上月区 { get { return new Rectangle(边距, 8, 34, 钮高); } }
        private Rectangle 下月区 { get { return new Rectangle(ClientSize.Width - 边距 - 34, 8, 34, 钮高); } }
        /// <summary>
        /// The top of the bottom bar is 46 + 26 + 240 = 312, and the three bottom buttons sit 7 px
        /// below it.
        /// </summary>
        int 底栏顶 { get { return 标题高 + 星期高 + 格高 * 6; } }
        private Rectangle 今天区 { get { return new Rectangle(边距, 底栏顶 + 7, 钮宽, 钮高); } }
        private Rectangle 留空区 { get { return new Rectangle(边距 + 钮宽 + 8, 底栏顶 + 7, 钮宽, 钮高); } }
        private Rectangle 取消区 { get { return new Rectangle(ClientSize.Width - 边距 - 钮宽, 底栏顶 + 7, 钮宽, 钮高); } }

        /// <summary>格子中心点</summary>
        public Point 格中心(int i)
        {
            Rectangle r = 格区(i);
            return new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
        }

        /// <summary>上月=0，下月=1，今天=2，留空=3，取消=4</summary>
        public Rectangle 钮区(int i)
        {
            // Any index other than 0 to 3 falls through to 取消区.
            if (i == 0) return 上月区;
            if (i == 1) return 下月区;
            if (i == 2) return 今天区;
            if (i == 3) return 留空区;
            return 取消区;
        }

        public Point 钮中心(int i)
        {
            Rectangle r = 钮区(i);
            return new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
        }

        public DateTime 格日期(int i)
        {
            return _格[i];
        }

        public Size 格尺寸 { get { return new Size(格宽, 格高); } }

        /// <summary>
        /// Returns the same indices as 钮区, or -1 when the point is on no button. _热钮 and the 序
        /// argument of 画小钮 compare against these indices.
        /// </summary>
        private int 命中钮(Point p)
        {
            if (上月区.Contains(p)) return 0;
            if (下月区.Contains(p)) return 1;
            if (今天区.Contains(p)) return 2;
            if (留空区.Contains(p)) return 3;
            if (取消区.Contains(p)) return 4;
            return -1;
        }

        /// <summary>
        /// Later calls draw over earlier ones, so after clearing, the title, weekday row, cells and
        /// bottom bar are layered in that order.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Ui.CardBg);

            // 外框描一道柔和的边
            Rectangle 外框 = new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            Draw2D.Stroke(g, 外框, 6, Ui.BorderSoft, 1);

            画标题(g);
            画星期(g);
            画格子(g);
            画底栏(g);
        }

        private void 画标题(Graphics g)
        {
            string 文 = _显示月.Year + " 年 " + _显示月.Month + " 月";
            Draw2D.Center(g, 文, Ui.FBold, Ui.TextMain, new Rectangle(0, 6, ClientSize.Width, 34));

            // Hover backgrounds are filled before the arrows are drawn, so the arrows stay on top.
            if (_热钮 == 0) Draw2D.Fill(g, 上月区, 4, Ui.SoftBg);
            if (_热钮 == 1) Draw2D.Fill(g, 下月区, 4, Ui.SoftBg);
            画箭头(g, 上月区, false, _热钮 == 0);
            画箭头(g, 下月区, true, _热钮 == 1);
        }

        /// <summary>
        /// 左右箭头，两笔折线。
        /// </summary>
        private static void 画箭头(Graphics g, Rectangle 框, bool 向右, bool 热)
        {
            using (Pen p = new Pen(热 ? Ui.Primary : Ui.TextMuted, 1.6f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                p.LineJoin = LineJoin.Round;

                float cx = 框.Left + 框.Width / 2f;
                float cy = 框.Top + 框.Height / 2f;
                // 方向 flips the x offsets. For a right arrow the tip at (cx + 3, cy) points right;
                // with -1 the same three points mirror to point left.
                float 方向 = (向右 ? 1 : -1);

                g.DrawLines(p, new PointF[] {
                    new PointF(cx - 方向 * 3f, cy - 5f),
                    new PointF(cx + 方向 * 3f, cy),
                    new PointF(cx - 方向 * 3f, cy + 5f),
                });
            }
        }

        private void 画星期(Graphics g)
        {
            // The headers start with Sunday to match 排格, whose first column is always a Sunday.
            string[] 文 = new string[] { "日", "一", "二", "三", "四", "五", "六" };
            for (int i = 0; i < 7; i++)
            {
                Rectangle r = new Rectangle(边距 + i * 格宽, 标题高, 格宽, 星期高);
                Draw2D.Center(g, 文[i], Ui.FSmall, Ui.TextMuted, r);
            }
        }

        private void 画格子(Graphics g)
        {
            DateTime 今天 = DateTime.Today;
            for (int i = 0; i < 格数; i++)
            {
                DateTime d = _格[i];
                Rectangle 格 = 格区(i);
                // An inset of 4 on each side gives a 32 by 32 highlight inside the 40 by 40 cell.
                Rectangle 心 = new Rectangle(格.Left + 4, 格.Top + 4, 格宽 - 8, 格高 - 8);

                bool 当月 = (d.Year == _显示月.Year && d.Month == _显示月.Month);
                bool 选中 = (d.Date == 选中日.Date);
                bool 是今天 = (d.Date == 今天);

                // 悬停 / 选中 / 今天 三种底色
                if (_热格 == i && !选中)
                {
                    // Hover shading is skipped on the selected cell so its filled highlight stays
                    // uncovered. Today gets only an outline unless it is also selected.
                    Draw2D.Fill(g, 心, 16, Ui.SoftBg);
                }
                if (选中)
                {
                    Draw2D.Fill(g, 心, 16, Ui.Primary);
                }
                else if (是今天)
                {
                    Draw2D.Stroke(g, 心, 16, Ui.Primary, 1);
                }

                // Selected numbers use PrimarySoft over the filled highlight. Days outside the
                // shown month use DisabledText.
                Color 数色 = 选中 ? Ui.PrimarySoft : (当月 ? Ui.TextMain : Ui.DisabledText);
                Font 数字 = 选中 || 是今天 ? Ui.FBold : Ui.FBody;
                Draw2D.Center(g, d.Day.ToString(CultureInfo.InvariantCulture), 数字, 数色, 格);
            }
        }

        private void 画底栏(Graphics g)
        {
            // 分割线
            using (Pen p = new Pen(Ui.Line, 1f))
            {
                g.DrawLine(p, 0, 底栏顶, ClientSize.Width, 底栏顶);
            }

            // Indices 2–4 match 命中钮, so hovering a button highlights the one drawn here; only 今天
            // gets the primary colours.
            画小钮(g, 今天区, "今天", true,  2);
            画小钮(g, 留空区, "留空", false, 3);
            画小钮(g, 取消区, "取消", false, 4);
        }

        private void 画小钮(Graphics g, Rectangle r, string 文字, bool 主色, int 序)
        {
            bool 热 = (_热钮 == 序);
            if (主色)
            {
                Draw2D.Fill(g, r, 6, 热 ? Ui.PrimaryDark : Ui.Primary);
            }
            else
            {
                Draw2D.Fill(g, r, 6, 热 ? Ui.SoftBg : Ui.GhostBg);
                Draw2D.Stroke(g, r, 6, Ui.GhostBorder, 1);
            }
            Draw2D.Center(g, 文字, Ui.FSmall, 主色 ? Ui.PrimarySoft : Ui.TextMain, r);
        }

        /// <summary>
        /// Buttons are tested first, and cells only when no button is hit. The form repaints only
        /// when the hovered button or cell changes, not on every mouse move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int 钮 = 命中钮(e.Location);
            int 格 = -1;
            if (钮 < 0)
            {
                for (int i = 0; i < 格数; i++)
                {
                    if (格区(i).Contains(e.Location)) { 格 = i; break; }
                }
            }
            if (钮 != _热钮 || 格 != _热格)
            {
                _热钮 = 钮;
                _热格 = 格;
                Cursor = (钮 >= 0 || 格 >= 0) ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Clears the hover state when the pointer leaves, repainting only if something was
            // highlighted.
            if (_热钮 >= 0 || _热格 >= 0)
            {
                _热钮 = -1;
                _热格 = -1;
                Cursor = Cursors.Default;
                Invalidate();
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button acts. The arrow buttons change the shown month without touching
            // 选中日. 今天 and cell clicks, including clicks on greyed days of neighbouring months, go
            // through 选日 and close with OK. 留空 closes with OK and the flag set, and 取消 closes with
            // Cancel. Setting DialogResult is what ends the modal ShowDialog in 选取.
            if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
            int 钮 = 命中钮(e.Location);
            if (钮 == 0) { 移到显示月(-1); return; }
            if (钮 == 1) { 移到显示月(1); return; }
            if (钮 == 2) { 选日(DateTime.Today); return; }
            if (钮 == 3) { 点了留空 = true; DialogResult = DialogResult.OK; return; }
            if (钮 == 4) { DialogResult = DialogResult.Cancel; return; }

            for (int i = 0; i < 格数; i++)
            {
                if (格区(i).Contains(e.Location))
                {
                    选日(_格[i]);
                    return;
                }
            }
            base.OnMouseDown(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Arrow keys move 选中日 by a day or a week, and PageUp/PageDown move it by a month. The
            // view follows the new month while the window stays open. Enter confirms the current
            // 选中日 and Escape cancels. AddMonths clamps the day, so a one-month step from the 31st
            // lands on the last day of a shorter month.
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                return true;
            }
            if (keyData == Keys.Left)  { 移到日(选中日.AddDays(-1)); return true; }
            if (keyData == Keys.Right) { 移到日(选中日.AddDays(1));  return true; }
            if (keyData == Keys.Up)    { 移到日(选中日.AddDays(-7)); return true; }
            if (keyData == Keys.Down)  { 移到日(选中日.AddDays(7));  return true; }
            if (keyData == Keys.PageUp)   { 移到日(选中日.AddMonths(-1)); return true; }
            if (keyData == Keys.PageDown) { 移到日(选中日.AddMonths(1));  return true; }
            if (keyData == Keys.Enter) { 选日(选中日); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Only the view moves. 选中日 stays where it is and may lie outside the shown cells, in which
        /// case no cell is highlighted as selected.
        /// </summary>
        private void 移到显示月(int 差)
        {
            _显示月 = _显示月.AddMonths(差);
            排格();
            Invalidate();
        }

        /// <summary>
        /// Moves the selection and keeps the view on the selection's month, so the selection stays
        /// in view.
        /// </summary>
        private void 移到日(DateTime d)
        {
            选中日 = d.Date;
            _显示月 = new DateTime(选中日.Year, 选中日.Month, 1);
            排格();
            Invalidate();
        }

        /// <summary>
        /// Clears 点了留空 so a normal pick is not reported as 留空, then closes with OK.
        /// </summary>
        private void 选日(DateTime d)
        {
            选中日 = d.Date;
            点了留空 = false;
            DialogResult = DialogResult.OK;
        }
    }
}
