/*
 * Central styling and dialog toolkit for the WinForms screens: it holds a light and a dark
 * palette, shared fonts, control factories, standard message and input dialogs, and a wrapper that
 * runs actions and turns exceptions into warnings. Every color property reads the palette in _p at
 * the moment it is called. A control therefore takes the theme that was active when it was built,
 * and 应用主题 should run before screens are created. In dark mode, 美化整棵树 and 盯住新增控件 push the system
 * dark theme onto native windows, including children added later. Run, Warn and the SessionExpired
 * event form the shared error path for all actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Talvira
{
    public static class Ui
    {
        /// <summary>
        /// Every shared font below is created with this face, so changing it restyles all
        /// factory-made controls at once.
        /// </summary>
        public static readonly string FontName = "微软雅黑";

        /// <summary>
        /// Corner and CornerSm are corner radii; 按钮间距 is the gap to the right of each button and
        /// the left and right padding of filter and button rows.
        /// </summary>
        public const int Corner = 8;
        public const int CornerSm = 6;
        public const int 按钮间距 = 12;

        /// <summary>
        /// Fonts are created once and shared by every control that uses them. They live for the
        /// whole process and must not be disposed by callers.
        /// </summary>
        private static readonly Font _fBody = new Font(FontName, 9.5f, FontStyle.Regular);
        private static readonly Font _fBold = new Font(FontName, 9.5f, FontStyle.Bold);
        private static readonly Font _fSmall = new Font(FontName, 8.5f, FontStyle.Regular);
        private static readonly Font _fTitle = new Font(FontName, 13f, FontStyle.Bold);
        private static readonly Font _fH1 = new Font(FontName, 15f, FontStyle.Bold);
        private static readonly Font _fH2 = new Font(FontName, 12.5f, FontStyle.Bold);
        private static readonly Font _fNav = new Font(FontName, 10f, FontStyle.Regular);
        private static readonly Font _fNum = new Font(FontName, 20f, FontStyle.Bold);

        // 记录已挂过事件的控件，控件释放后自动回收。
        private static readonly ConditionalWeakTable<Control, object> 挂过句柄 = new ConditionalWeakTable<Control, object>();
        /// <summary>
        /// Separate from 挂过句柄, so hooking HandleCreated and hooking ControlAdded on the same
        /// control are tracked independently.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> 挂过新增 = new ConditionalWeakTable<Control, object>();

        // 静默时 Warn 不弹窗，只记下最后一条提示。
        public static bool 静默警告 = false;
        public static string 最后警告 = "";

        /// <summary>
        /// Both palettes are built once at type load. Switching themes only swaps the reference in
        /// _p, and the light palette is the starting value.
        /// </summary>
        private static readonly Palette 浅色板 = 造(false);
        private static readonly Palette 黑夜板 = 造(true);
        private static Palette _p = 浅色板;

        // 用户选择的主题档，与当前实际使用的调色板分开保存。
        public static 主题档 当前档 = 主题档.自动;

        /// <summary>
        /// Builds a palette; the light branch returns early, so the dark values further down are
        /// reached only when 深 is true.
        /// </summary>
        private static Palette 造(bool 深)
        {
            Palette p = new Palette();
            p.深色 = 深;
            if (!深)
            {
                p.Primary = Color.FromArgb(26, 111, 212);
                p.PrimaryDark = Color.FromArgb(18, 88, 172);
                p.PrimaryDeep = Color.FromArgb(13, 70, 140);
                p.PrimarySoft = Color.FromArgb(235, 243, 253);
                p.PrimarySoftBorder = Color.FromArgb(206, 226, 249);
                p.PageBg = Color.FromArgb(242, 245, 249);
                p.CardBg = Color.White;
                p.SoftBg = Color.FromArgb(244, 247, 251);
                p.HeaderBg = Color.White;
                p.NavBg = Color.FromArgb(38, 52, 68);
                p.NavText = Color.FromArgb(205, 216, 229);
                p.NavActive = Color.FromArgb(31, 106, 200);
                p.NavHover = Color.FromArgb(52, 68, 88);
                p.NavGroup = Color.FromArgb(122, 138, 158);
                p.TextMain = Color.FromArgb(43, 58, 74);
                p.TextMuted = Color.FromArgb(122, 135, 151);
                p.TextLabel = Color.FromArgb(78, 92, 110);
                p.Line = Color.FromArgb(224, 230, 238);
                p.BorderSoft = Color.FromArgb(230, 236, 244);
                p.InputBorder = Color.FromArgb(202, 213, 226);
                p.HeadBg = Color.FromArgb(247, 249, 252);
                p.RowHover = Color.FromArgb(246, 250, 255);
                p.Danger = Color.FromArgb(199, 62, 62);
                p.DangerSoft = Color.FromArgb(254, 244, 245);
                p.DangerBorder = Color.FromArgb(240, 205, 205);
                p.Ok = Color.FromArgb(46, 160, 96);
                p.GhostBg = Color.White;
                p.GhostBorder = Color.FromArgb(219, 227, 238);
                p.DisabledBg = Color.FromArgb(238, 241, 245);
                p.DisabledBorder = Color.FromArgb(230, 234, 240);
                p.DisabledText = Color.FromArgb(168, 178, 190);
                p.GridBg = Color.White;
                p.GridLine = Color.FromArgb(238, 242, 247);
                p.GridAlt = Color.FromArgb(250, 251, 253);
                p.GridSelBg = Color.FromArgb(226, 238, 254);
                p.GridSelFg = Color.FromArgb(23, 62, 116);
                p.PillBg = Color.FromArgb(241, 245, 250);
                p.PillText = Color.FromArgb(43, 58, 74);
                p.PillAccentBg = Color.FromArgb(232, 241, 254);
                p.PillAccentText = Color.FromArgb(18, 88, 172);
                p.Shadow = Color.FromArgb(148, 163, 184);
                return p;
            }
            p.Primary = Color.FromArgb(64, 138, 240);
            p.PrimaryDark = Color.FromArgb(46, 116, 214);
            p.PrimaryDeep = Color.FromArgb(36, 94, 180);
            p.PrimarySoft = Color.FromArgb(32, 48, 72);
            p.PrimarySoftBorder = Color.FromArgb(44, 66, 98);
            p.PageBg = Color.FromArgb(20, 24, 30);
            p.CardBg = Color.FromArgb(30, 36, 44);
            p.SoftBg = Color.FromArgb(35, 42, 51);
            p.HeaderBg = Color.FromArgb(26, 31, 38);
            p.NavBg = Color.FromArgb(16, 20, 25);
            p.NavText = Color.FromArgb(176, 187, 200);
            p.NavActive = Color.FromArgb(42, 116, 208);
            p.NavHover = Color.FromArgb(40, 50, 62);
            p.NavGroup = Color.FromArgb(116, 130, 148);
            p.TextMain = Color.FromArgb(226, 232, 240);
            p.TextMuted = Color.FromArgb(152, 164, 178);
            p.TextLabel = Color.FromArgb(186, 197, 210);
            p.Line = Color.FromArgb(46, 54, 64);
            p.BorderSoft = Color.FromArgb(52, 61, 72);
            p.InputBorder = Color.FromArgb(80, 93, 110);
            p.HeadBg = Color.FromArgb(36, 43, 52);
            p.RowHover = Color.FromArgb(38, 47, 58);
            p.Danger = Color.FromArgb(226, 92, 92);
            p.DangerSoft = Color.FromArgb(58, 32, 34);
            p.DangerBorder = Color.FromArgb(92, 48, 50);
            p.Ok = Color.FromArgb(62, 190, 126);
            p.GhostBg = Color.FromArgb(38, 45, 55);
            p.GhostBorder = Color.FromArgb(58, 68, 80);
            p.DisabledBg = Color.FromArgb(40, 46, 54);
            p.DisabledBorder = Color.FromArgb(48, 55, 64);
            p.DisabledText = Color.FromArgb(108, 118, 130);
            p.GridBg = Color.FromArgb(30, 36, 44);
            p.GridLine = Color.FromArgb(44, 52, 62);
            p.GridAlt = Color.FromArgb(33, 40, 49);
            p.GridSelBg = Color.FromArgb(32, 74, 140);
            p.GridSelFg = Color.FromArgb(236, 242, 250);
            p.PillBg = Color.FromArgb(38, 45, 55);
            p.PillText = Color.FromArgb(214, 222, 232);
            p.PillAccentBg = Color.FromArgb(30, 58, 98);
            p.PillAccentText = Color.FromArgb(160, 205, 255);
            p.Shadow = Color.FromArgb(0, 0, 0);
            return p;
        }

        public static Palette P { get { return _p; } }

        public static bool 深色 { get { return _p.深色; } }

        public static Palette 浅色 { get { return 浅色板; } }

        public static Palette 黑夜 { get { return 黑夜板; } }

        /// <summary>
        /// A null palette is ignored, which keeps _p non-null. Colors already assigned to existing
        /// controls are copied Color values, so they do not change until those controls are rebuilt
        /// or recolored.
        /// </summary>
        public static void 用调色板(Palette p)
        {
            if (p == null) return;
            _p = p;
        }

        /// <summary>
        /// Display name for a mode. Any value other than 白天 or 黑夜, including an undefined enum
        /// number, shows as 自动.
        /// </summary>
        public static string 档名(主题档 t)
        {
            if (t == 主题档.白天) return "白天";
            if (t == 主题档.黑夜) return "黑夜";
            return "自动";
        }

        // 自动档：7 点到 19 点算白天。
        public const int 天亮钟点 = 7;
        public const int 天黑钟点 = 19;

        /// <summary>
        /// The lower bound is inclusive and the upper bound exclusive. 07:00 and 18:59 count as
        /// day; 06:59 and 19:00 count as night.
        /// </summary>
        public static bool 此刻算白天(DateTime now) { return now.Hour >= 天亮钟点 && now.Hour < 天黑钟点; }

        /// <summary>
        /// Fixed modes ignore the clock. 自动 at 20:30 gives true (dark), and 自动 at 10:00 gives
        /// false.
        /// </summary>
        public static bool 该用深色(主题档 档, DateTime now)
        {
            if (档 == 主题档.白天) return false;
            if (档 == 主题档.黑夜) return true;
            return !此刻算白天(now);
        }

        /// <summary>
        /// The clock is read only once, during this call. In 自动 mode the palette does not flip by
        /// itself at 19:00; it changes only when this method is called again.
        /// </summary>
        public static void 应用主题(主题档 档, DateTime now)
        {
            当前档 = 档;
            用调色板(该用深色(档, now) ? Ui.黑夜板 : Ui.浅色板);
        }

        /// <summary>
        /// Parsing is exact and case-sensitive. "Dark", an empty string or null all fall back to
        /// 自动, so unknown stored values never fail. 档值 is the inverse mapping.
        /// </summary>
        public static 主题档 解档(string s)
        {
            if (s == "light") return 主题档.白天;
            if (s == "dark") return 主题档.黑夜;
            return 主题档.自动;
        }

        public static string 档值(主题档 t)
        {
            if (t == 主题档.白天) return "light";
            if (t == 主题档.黑夜) return "dark";
            return "auto";
        }

        /// <summary>
        /// Cycles 自动 → 白天 → 黑夜 → 自动, so three calls in a row return to the starting mode.
        /// </summary>
        public static 主题档 下一档(主题档 t)
        {
            if (t == 主题档.自动) return 主题档.白天;
            if (t == 主题档.白天) return 主题档.黑夜;
            return 主题档.自动;
        }

        /// <summary>
        /// Each color property is a live read of the current palette, not a cached value.
        /// </summary>
        public static Color Primary { get { return _p.Primary; } }

        public static Color PrimaryDark { get { return _p.PrimaryDark; } }

        public static Color PrimaryDeep { get { return _p.PrimaryDeep; } }

        public static Color PrimarySoft { get { return _p.PrimarySoft; } }

        public static Color PrimarySoftBorder { get { return _p.PrimarySoftBorder; } }

        public static Color PageBg { get { return _p.PageBg; } }

        public static Color CardBg { get { return _p.CardBg; } }

        public static Color SoftBg { get { return _p.SoftBg; } }

        public static Color HeaderBg { get { return _p.HeaderBg; } }

        public static Color NavBg { get { return _p.NavBg; } }

        public static Color NavText { get { return _p.NavText; } }

        public static Color NavActive { get { return _p.NavActive; } }

        public static Color NavHover { get { return _p.NavHover; } }

        public static Color NavGroup { get { return _p.NavGroup; } }

        public static Color TextMain { get { return _p.TextMain; } }

        public static Color TextMuted { get { return _p.TextMuted; } }

        public static Color TextLabel { get { return _p.TextLabel; } }

        public static Color Line { get { return _p.Line; } }

        public static Color BorderSoft { get { return _p.BorderSoft; } }

        public static Color InputBorder { get { return _p.InputBorder; } }
        public static Color HeadBg { get { return _p.HeadBg; } }

        public static Color RowHover { get { return _p.RowHover; } }

        public static Color Danger { get { return _p.Danger; } }

        // 报错条柔和底色与边

        public static Color DangerSoft { get { return _p.DangerSoft; } }

        public static Color DangerBorder { get { return _p.DangerBorder; } }

        public static Color Ok { get { return _p.Ok; } }

        // 次要按钮的底色/描边

        public static Color GhostBg { get { return _p.GhostBg; } }

        public static Color GhostBorder { get { return _p.GhostBorder; } }

        // 禁用态

        public static Color DisabledBg { get { return _p.DisabledBg; } }

        public static Color DisabledBorder { get { return _p.DisabledBorder; } }

        public static Color DisabledText { get { return _p.DisabledText; } }

        // DataGridView 网格底色与格线色
        public static Color GridBg { get { return _p.GridBg; } }

        public static Color GridLine { get { return _p.GridLine; } }

        public static Color GridAlt { get { return _p.GridAlt; } }

        // 选中行底色与字色

        public static Color GridSelBg { get { return _p.GridSelBg; } }

        public static Color GridSelFg { get { return _p.GridSelFg; } }

        public static Color PillBg { get { return _p.PillBg; } }

        public static Color PillText { get { return _p.PillText; } }

        public static Color PillAccentBg { get { return _p.PillAccentBg; } }

        public static Color PillAccentText { get { return _p.PillAccentText; } }

        public static Font FBody { get { return _fBody; } }

        public static Font FBold { get { return _fBold; } }

        public static Font FSmall { get { return _fSmall; } }

        public static Font FTitle { get { return _fTitle; } }

        public static Font FH1 { get { return _fH1; } }

        public static Font FH2 { get { return _fH2; } }

        public static Font FNav { get { return _fNav; } }

        public static Font FNum { get { return _fNum; } }

        /// <summary>
        /// Does nothing in light mode. It applies the dark native theme immediately, then hooks
        /// HandleCreated once per control, tracked through 挂过句柄, because a recreated window handle
        /// loses its theme. The handler checks 深色 again, so after switching to light a recreated
        /// handle is left alone.
        /// </summary>
        public static void 美化滚动条(Control c)
        {
            if (c == null || !深色) return;
            压主题(c);
            object 旧;
            if (!挂过句柄.TryGetValue(c, out 旧))
            {
                挂过句柄.Add(c, null);
                c.HandleCreated += delegate { if (深色) 压主题(c); };
            }
        }

        /// <summary>
        /// Depth-first walk over the control and every control currently beneath it. Children added
        /// later are covered only by 盯住新增控件.
        /// </summary>
        public static void 美化整棵树(Control 根)
        {
            if (根 == null || !深色) return;
            美化滚动条(根);
            foreach (Control k in 根.Controls) 美化整棵树(k);
        }

        /// <summary>
        /// Hooks ControlAdded once per control, then recurses into existing children so the whole
        /// current tree watches for additions. A newly added control gets its whole subtree themed
        /// and is itself watched, so nested additions keep being caught. Like the other helpers, it
        /// does nothing unless dark mode is active at call time.
        /// </summary>
        public static void 盯住新增控件(Control 根)
        {
            if (根 == null || !深色) return;
            object 旧;
            if (!挂过新增.TryGetValue(根, out 旧))
            {
                挂过新增.Add(根, null);
                根.ControlAdded += delegate(object s, ControlEventArgs e)
                {
                    if (!深色 || e.Control == null) return;
                    美化整棵树(e.Control);
                    盯住新增控件(e.Control);
                };
            }
            foreach (Control k in 根.Controls) 盯住新增控件(k);
        }

        public static event Action SessionExpired;

        /// <summary>
        /// Copying the delegate to a local first means a handler removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        public static void RaiseSessionExpired()
        {
            Action h = SessionExpired;
            if (h != null) h();
        }

        /// <summary>
        /// Shows the wait cursor while the action runs and returns true only if the action finishes
        /// without throwing. An ApiException with Code 401 raises SessionExpired instead of showing
        /// a warning. Any other ApiException shows its message as-is, and every other exception
        /// gets a prefix. The finally block restores the cursor on every path.
        /// </summary>
        public static bool Run(Action action)
        {
            Application.UseWaitCursor = true;
            try
            {
                action();
                return true;
            }
            catch (ApiException e)
            {
                if (e.Code == 401) RaiseSessionExpired();
                else Warn(e.Message);
                return false;
            }
            catch (Exception e)
            {
                Warn("操作没有完成：" + e.Message);
                return false;
            }
            finally
            {
                Application.UseWaitCursor = false;
                Cursor.Current = Cursors.Default;
            }
        }

        public static void Info(string msg)
        {
            MessageBox.Show(msg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// In silent mode a null message is stored as an empty string, so 最后警告 is never null.
        /// </summary>
        public static void Warn(string msg)
        {
            if (静默警告) { 最后警告 = msg == null ? "" : msg; return; }
            MessageBox.Show(msg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static bool Confirm(string msg)
        {
            return MessageBox.Show(msg, "请确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
        }

        /// <summary>
        /// Modal single-line prompt. It returns the trimmed text on OK and null on Cancel or close,
        /// so callers can tell an empty answer from cancellation.
        /// </summary>
        public static string Input(string title, string label, string value)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                // 20 px is the one-line label height. If the wrapped label measures 58 px at width
                // 340, 多出 is 38: the form grows to 188 px high, the text box moves to 84 and the
                // buttons to 130.
                int 多出 = Math.Max(0, TextRenderer.MeasureText(label, FBody, new Size(340, 0), TextFormatFlags.WordBreak).Height - 20);   // 提示折成几行，标签就留几行高
                f.ClientSize = new Size(380, 150 + 多出);
                f.Font = FBody;
                f.BackColor = CardBg;
                Label lb = new Label();
                lb.Text = label; lb.Left = 20; lb.Top = 22; lb.Width = 340; lb.Height = 20 + 多出;
                lb.ForeColor = TextMain;
                f.Controls.Add(lb);
                TextBox tb = new TextBox();
                tb.Text = value; tb.Left = 20; tb.Top = 46 + 多出; tb.Width = 340;
                f.Controls.Add(tb);
                Button ok = Button("确定", true);
                Button no = Button("取消", false);
                ok.Left = 194; ok.Top = 92 + 多出; ok.Width = 76; ok.DialogResult = DialogResult.OK;
                no.Left = 284; no.Top = 92 + 多出; no.Width = 76; no.DialogResult = DialogResult.Cancel;
                f.Controls.Add(ok); f.Controls.Add(no);
                f.AcceptButton = ok; f.CancelButton = no;
                // DialogResult on the OK and Cancel buttons closes the modal form, and Enter and
                // Esc map to those buttons through AcceptButton and CancelButton.
                return f.ShowDialog() == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }

        // 多选弹窗：返回勾选项的键，取消时返回 null

        public static List<string> CheckList(string title, List<string> keys, List<string> texts, List<string> checkedKeys)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ClientSize = new Size(340, 460);
                f.Font = FBody;
                f.BackColor = CardBg;
                CheckedListBox lb = new CheckedListBox();
                lb.Left = 16; lb.Top = 16; lb.Width = 308; lb.Height = 370;
                lb.CheckOnClick = true;
                lb.Font = FBody;
                lb.BackColor = CardBg;
                lb.ForeColor = TextMain;
                for (int i = 0; i < keys.Count; i++)
                {
                    string nm = i < texts.Count ? texts[i] : keys[i];
                    // Items are added in key order, so list index i corresponds to keys[i]; the
                    // result loop below depends on this.
                    lb.Items.Add(nm, checkedKeys.Contains(keys[i]));
                }
                f.Controls.Add(lb);
                Button ok = Button("确定", true);
                Button no = Button("取消", false);
                Button all = Button("全选", false);
                all.Left = 16; all.Top = 400; all.Width = 76;
                // 全选 only checks items and has no matching clear action; items can still be
                // unchecked one by one.
                all.Click += delegate { for (int i = 0; i < lb.Items.Count; i++) lb.SetItemChecked(i, true); };
                ok.Left = 158; ok.Top = 400; ok.Width = 76; ok.DialogResult = DialogResult.OK;
                no.Left = 248; no.Top = 400; no.Width = 76; no.DialogResult = DialogResult.Cancel;
                f.Controls.Add(all); f.Controls.Add(ok); f.Controls.Add(no);
                f.AcceptButton = ok; f.CancelButton = no;
                // Cancel returns null, while OK with nothing checked returns an empty list. The
                // result keeps the order of keys, not the order in which items were clicked.
                if (f.ShowDialog() != DialogResult.OK) return null;
                List<string> outKeys = new List<string>();
                for (int i = 0; i < lb.Items.Count; i++)
                    if (lb.GetItemChecked(i) && i < keys.Count) outKeys.Add(keys[i]);
                return outKeys;
            }
        }

        // 小自绘单选列表：不用 ListBox 自带蓝选中条，自己画小圈 + 选中行浅底

        public static string RadioList(string title, List<string> keys, List<string> texts, string 当前)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ClientSize = new Size(340, 430);
                f.Font = FBody;
                f.BackColor = CardBg;
                ListBox lb = new ListBox();
                lb.Left = 16; lb.Top = 16; lb.Width = 308; lb.Height = 342;
                lb.Font = FBody;
                lb.BackColor = CardBg;
                lb.ForeColor = TextMain;
                lb.IntegralHeight = false;
                lb.DrawMode = DrawMode.OwnerDrawFixed;
                lb.ItemHeight = 28;
                // Each key equal to 当前 sets the selection, so with duplicate keys the last match
                // wins. If nothing matches, the first item is preselected.
                for (int i = 0; i < keys.Count; i++)
                {
                    string nm = i < texts.Count ? texts[i] : keys[i];
                    lb.Items.Add(nm);
                    if (keys[i] == 当前) lb.SelectedIndex = i;
                }
                if (lb.SelectedIndex < 0 && lb.Items.Count > 0) lb.SelectedIndex = 0;
                // Owner-drawn row: the background is filled first, then a 14 px ring centered 12
                // px from the left edge. For the selected row a 6 px dot is added inside the ring.
                // The text starts 30 px in and leaves 8 px on the right, with an ellipsis when it
                // is too long.
                lb.DrawItem += delegate(object s, DrawItemEventArgs e)
                {
                    if (e.Index < 0) return;
                    bool 选中 = (e.Index == lb.SelectedIndex);
                    Rectangle rc = e.Bounds;
                    using (SolidBrush bg = new SolidBrush(选中 ? PrimarySoft : CardBg))
                        e.Graphics.FillRectangle(bg, rc);
                    Color fg = 选中 ? Primary : TextMain;
                    int cx = rc.X + 12;
                    int cy = rc.Y + rc.Height / 2;
                    using (Pen pen = new Pen(选中 ? Primary : BorderSoft, 1.4f))
                    using (SolidBrush fillIn = new SolidBrush(选中 ? Primary : CardBg))
                    {
                        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        if (选中) e.Graphics.FillEllipse(fillIn, cx - 3, cy - 3, 6, 6);
                        e.Graphics.DrawEllipse(pen, cx - 7, cy - 7, 14, 14);
                    }
                    TextRenderer.DrawText(
                        e.Graphics,
                        lb.Items[e.Index].ToString(),
                        FBody,
                        new Rectangle(rc.X + 30, rc.Y, rc.Width - 38, rc.Height),
                        fg,
                        TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                };
                // Selects the row under the pointer on mouse down and repaints the whole list.
                // Owner-drawn rows are only redrawn when invalidated, so the old and new selected
                // rows must both repaint.
                lb.MouseDown += delegate(object s, MouseEventArgs e)
                {
                    int idx = lb.IndexFromPoint(e.Location);
                    if (idx >= 0 && idx != lb.SelectedIndex) lb.SelectedIndex = idx;
                    lb.Invalidate();
                };
                lb.SelectedIndexChanged += delegate { lb.Invalidate(); };
                // Double-clicking a row sets DialogResult, which closes the modal dialog just like
                // pressing OK.
                lb.DoubleClick += delegate { if (lb.SelectedIndex >= 0) f.DialogResult = DialogResult.OK; };
                f.Controls.Add(lb);
                Button ok = Button("确定", true);
                Button no = Button("取消", false);
                ok.Left = 158; ok.Top = 370; ok.Width = 76; ok.DialogResult = DialogResult.OK;
                no.Left = 248; no.Top = 370; no.Width = 76; no.DialogResult = DialogResult.Cancel;
                f.Controls.Add(ok); f.Controls.Add(no);
                f.AcceptButton = ok; f.CancelButton = no;
                if (f.ShowDialog() != DialogResult.OK) return null;
                int 序 = lb.SelectedIndex;
                if (序 < 0 || 序 >= keys.Count) return null;
                return keys[序];
            }
        }

        /// <summary>
        /// Builds a 84×30 TileButton with the small corner radius and the shared right-hand gap.
        /// Its style comes from ButtonKindOf.
        /// </summary>
        public static Button Button(string text, bool primary)
        {
            return new TileButton { Text = text, Font = FBody, Height = 30, Width = 84, Margin = new Padding(0, 0, 按钮间距, 0), 圆角 = CornerSm, Kind = ButtonKindOf(text, primary) };
        }

        // 按文字判定按钮样式：删除类为危险色，导出/打印类为柔和色，其余为线框

        public static ButtonKind ButtonKindOf(string text, bool primary)
        {
            // primary always wins. Otherwise the danger words are tested before the export words,
            // so text containing both, such as 删除并导出, gets Danger. Null or unmatched text gives
            // Ghost.
            if (primary) return ButtonKind.Main;
            string t = text == null ? "" : text;
            if (t.IndexOf("删除") >= 0 || t.IndexOf("清空") >= 0 || t.IndexOf("清理") >= 0
                || t.IndexOf("恢复") >= 0)
                return ButtonKind.Danger;
            if (t.IndexOf("导出") >= 0 || t.IndexOf("打印") >= 0 || t.IndexOf("下载") >= 0
                || t.IndexOf("另存") >= 0 || t.IndexOf("上传") >= 0 || t.IndexOf("预览") >= 0)
                return ButtonKind.Soft;
            return ButtonKind.Ghost;
        }

        public static Label Label(string text)
        {
            return new Label { Text = text, Font = FBody, ForeColor = TextMain, AutoSize = true };
        }

        public static TextBox TextBox(int width)
        {
            return new TextBox { Font = FBody, Width = width, BorderStyle = BorderStyle.FixedSingle,
                BackColor = CardBg, ForeColor = TextMain };
        }

        /// <summary>
        /// Differs from the Input dialog overload by its parameter list. It returns a TileInput
        /// with only the font and width set.
        /// </summary>
        public static TileInput Input(int width)
        {
            TileInput e = new TileInput();
            e.Font = FBody;
            e.Width = width;
            return e;
        }

        // 下拉统一高 30px。

        public static TileCombo Combo(int width)
        {
            TileCombo c = new TileCombo();
            c.Height = 30;
            // 最小宽 is set before Width, so the minimum is already in place when the width is
            // applied.
            c.最小宽 = width;
            c.Width = width;
            return c;
        }

        /// <summary>
        /// Double-buffered grid that fills its parent. Everything beyond font and dock comes from
        /// GridUtil.Style.
        /// </summary>
        public static DataGridView Grid()
        {
            DataGridView g = new BufferedGrid();
            g.Dock = DockStyle.Fill;
            g.Font = FBody;
            GridUtil.Style(g);
            return g;
        }

        public static Panel Card()
        {
            // The vertical padding reuses the button gap, and the horizontal padding is fixed at
            // 14.
            return new CardPanel { Padding = new Padding(14, 按钮间距, 14, 按钮间距) };
        }

        public static PageHeader PageHeader(string title, string sub)
        {
            return new PageHeader(title, sub);
        }

        public static Label CardTitle(string text)
        {
            return new Label { Text = text, Font = FBold, ForeColor = TextMain, AutoSize = true };
        }

        public static Panel HLine()
        {
            return new Panel { Height = 1, BackColor = Line };
        }

        // 按字段名与列标题给出网格列的建议宽度
        public static int SuggestWidth(string field, string title)
        {
            if (field == "name" || title == "姓名") return 96;
            if (field == "id_card") return 178;
            if (field == "phone" || field == "bank_card") return 124;
            if (field == "address" || field == "remark") return 200;
            if (field == "gender" || field == "age" || field == "party_age") return 62;
            if (field == "status" || field == "person_status" || field == "party_status") return 90;
            if (title.Length <= 2) return 74;
            if (title.Length <= 4) return 100;
            return 130;
        }

        /// <summary>
        /// A card-colored strip with a 1 px border line docked to its bottom; AutoGrow can later
        /// make it taller.
        /// </summary>
        public static Panel Bar(int height)
        {
            Panel bar = new Panel();
            bar.Height = height;
            bar.BackColor = CardBg;
            Panel 底线 = new Panel();
            底线.Dock = DockStyle.Bottom;
            底线.Height = 1;
            底线.BackColor = BorderSoft;
            bar.Controls.Add(底线);
            return bar;
        }

        // 内容换行时让外层条随之长高，不低于原始高度
        public static void AutoGrow(Panel bar, FlowLayoutPanel 内容)
        {
            int 底高 = bar.Height;
            bool 在算 = false;
            EventHandler 重算 = delegate
            {
                // Setting bar.Height below causes layout and size events that call 重算 again. 在算
                // stops that re-entry, and the finally block clears it even if measuring throws.
                if (在算) return;
                int w = 内容.Width;
                // Before the content has been laid out its width can be 0, so the bar's client
                // width is tried next. If both are 0 nothing is measured yet, and a later event
                // will retry.
                if (w <= 0) w = bar.ClientSize.Width;
                if (w <= 0) return;
                在算 = true;
                try
                {
                    // Measures the wrapped height at the current width, plus one pixel. With 底高
                    // 48, a preferred height of 83 gives 84, and a preferred height of 30 stays at
                    // 48.
                    int h = 内容.GetPreferredSize(new Size(w, 0)).Height + 1;
                    if (h < 底高) h = 底高;
                    if (bar.Height != h) bar.Height = h;
                }
                finally
                {
                    在算 = false;
                }
            };
            内容.SizeChanged += 重算;
            内容.ControlAdded += delegate { 重算(null, EventArgs.Empty); };
            内容.ControlRemoved += delegate { 重算(null, EventArgs.Empty); };
            内容.Layout += delegate { 重算(null, EventArgs.Empty); };
            // Called once right away so the bar fits content that was added before the hooks were
            // attached.
            重算(null, EventArgs.Empty);
        }

        public static NavButton Nav(string text, string icon)
        {
            return new NavButton { Text = text, Icon = icon, Font = FNav, Height = 40 };
        }

        public static Label NavGroupLabel(string text)
        {
            // Fixed 28 px height with bottom-left alignment and 5 px bottom padding, so the group
            // caption sits just above the first nav item, 18 px in.
            return new Label { Text = text, Font = FSmall, ForeColor = NavGroup, AutoSize = false, Height = 28,
                TextAlign = ContentAlignment.BottomLeft, Padding = new Padding(18, 0, 0, 5), BackColor = NavBg, Margin = new Padding(0) };
        }

        public static FlowLayoutPanel FilterBar()
        {
            // Grows and shrinks to fit its wrapped contents. Being docked to the top, it pushes
            // the controls below it down when filters wrap onto more lines.
            return new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, FlowDirection = FlowDirection.LeftToRight, BackColor = CardBg,
                Padding = new Padding(按钮间距, 9, 按钮间距, 3) };
        }

        /// <summary>
        /// Label and input share one fixed 30 px row, and Anchor.Left centers both vertically
        /// within it. The right and bottom margins separate neighbouring filters in a wrapping
        /// FilterBar.
        /// </summary>
        public static Control Filter(string label, Control input)
        {
            TableLayoutPanel t = new TableLayoutPanel();
            t.ColumnCount = 2;
            t.RowCount = 1;
            t.AutoSize = true;
            t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            t.Margin = new Padding(0, 0, 14, 6);
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            Label lb = Label(label);
            lb.ForeColor = TextLabel;
            lb.Anchor = AnchorStyles.Left;
            lb.Margin = new Padding(0, 0, 6, 0);
            input.Anchor = AnchorStyles.Left;
            input.Margin = new Padding(0, 0, 0, 0);
            t.Controls.Add(lb, 0, 0);
            t.Controls.Add(input, 1, 0);
            return t;
        }

        /// <summary>
        /// Same layout as Filter, laid out as label, first input, muted middle text and second
        /// input, for from–to style ranges.
        /// </summary>
        public static Control FilterRange(string label, Control a, string mid, Control b)
        {
            TableLayoutPanel t = new TableLayoutPanel();
            t.ColumnCount = 5;
            t.RowCount = 1;
            t.AutoSize = true;
            t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            t.Margin = new Padding(0, 0, 14, 6);
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            Label lb = Label(label);
            lb.ForeColor = TextLabel;
            lb.Anchor = AnchorStyles.Left;
            lb.Margin = new Padding(0, 0, 6, 0);
            Label 中 = Label(mid);
            中.ForeColor = TextMuted;
            中.Anchor = AnchorStyles.Left;
            中.Margin = new Padding(6, 0, 6, 0);
            a.Anchor = AnchorStyles.Left;
            b.Anchor = AnchorStyles.Left;
            a.Margin = new Padding(0);
            b.Margin = new Padding(0);
            t.Controls.Add(lb, 0, 0);
            t.Controls.Add(a, 1, 0);
            t.Controls.Add(中, 2, 0);
            t.Controls.Add(b, 3, 0);
            return t;
        }

        /// <summary>
        /// Unlike Button, the width follows the text, with 14 px side padding and a minimum of
        /// 76×30.
        /// </summary>
        public static Button Small(string text, bool primary)
        {
            Button b = Button(text, primary);
            b.Height = 30;
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding = new Padding(14, 0, 14, 0);
            b.MinimumSize = new Size(76, 30);
            b.Margin = new Padding(0, 0, 按钮间距, 0);
            return b;
        }

        public static FlowLayoutPanel ButtonRow()
        {
            // Uses ActionRow, so once this row is placed inside a Panel, that panel grows when the
            // buttons wrap.
            FlowLayoutPanel row = new ActionRow();
            row.Dock = DockStyle.Fill;
            row.FlowDirection = FlowDirection.LeftToRight;
            row.WrapContents = true;
            row.AutoScroll = false;
            row.Padding = new Padding(按钮间距, 9, 按钮间距, 3);
            row.BackColor = CardBg;
            return row;
        }

        public static Label Section(string text)
        {
            return new Label { Text = text, Font = FBold, ForeColor = TextMain, AutoSize = true, Margin = new Padding(0, 6, 0, 6) };
        }

        public static Label Muted(string text)
        {
            Label lb = Label(text);
            lb.ForeColor = TextMuted;
            lb.Font = FSmall;
            return lb;
        }

        /// <summary>
        /// Docks inner to fill the new panel, so any Dock setting the caller gave inner is
        /// replaced.
        /// </summary>
        public static Panel Fill(Control inner, int padding)
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.Padding = new Padding(padding);
            p.BackColor = CardBg;
            inner.Dock = DockStyle.Fill;
            p.Controls.Add(inner);
            return p;
        }

        /// <summary>
        /// Reading c.Handle creates the window handle if it does not exist yet. Any failure of the
        /// native call is ignored, so theming can never break building the UI.
        /// </summary>
        private static void 压主题(Control c)
        {
            try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); }
            catch { }
        }

        [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string 主题, string 选项);

        /// <summary>
        /// A mutable bag of colors; its 深色 flag is what Ui.深色 reports for the active palette.
        /// </summary>
        public sealed class Palette
        {
            public bool 深色;
            public Color Primary;
            public Color PrimaryDark;
            public Color PrimaryDeep;
            public Color PrimarySoft;
            public Color PrimarySoftBorder;
            public Color PageBg;
            public Color CardBg;
            public Color SoftBg;
            public Color HeaderBg;
            public Color NavBg;
            public Color NavText;
            public Color NavActive;
            public Color NavHover;
            public Color NavGroup;
            public Color TextMain;
            public Color TextMuted;
            public Color TextLabel;
            public Color Line;
            public Color BorderSoft;
            public Color InputBorder;
            public Color HeadBg;
            public Color RowHover;
            public Color Danger;
            public Color DangerSoft;
            public Color DangerBorder;
            public Color Ok;
            public Color GhostBg;
            public Color GhostBorder;
            public Color DisabledBg;
            public Color DisabledBorder;
            public Color DisabledText;
            public Color GridBg;
            public Color GridLine;
            public Color GridAlt;
            public Color GridSelBg;
            public Color GridSelFg;
            public Color PillBg;
            public Color PillText;
            public Color PillAccentBg;
            public Color PillAccentText;
            public Color Shadow;
        }

        /// <summary>
        /// Double buffering with painting only in WM_PAINT reduces flicker when the grid scrolls
        /// and repaints.
        /// </summary>
        internal sealed class BufferedGrid : DataGridView
        {
            public BufferedGrid()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();
            }
        }

        // 放进 Panel 后自动让外层面板随按钮换行长高
        private sealed class ActionRow : FlowLayoutPanel
        {
            private bool _已挂;

            /// <summary>
            /// Hooks AutoGrow the first time the row gets a Panel as its parent. _已挂 is set only
            /// then, so later reparenting never adds a second set of handlers. A non-Panel parent
            /// leaves it unset, and a later Panel parent will still be hooked.
            /// </summary>
            protected override void OnParentChanged(EventArgs e)
            {
                base.OnParentChanged(e);
                Panel bar = Parent as Panel;
                if (bar == null || _已挂) return;
                _已挂 = true;
                Ui.AutoGrow(bar, this);
            }
        }

        /// <summary>
        /// 自动 is 0, so a default or uninitialized value means automatic mode.
        /// </summary>
        public enum 主题档
        {
            自动 = 0,
            白天 = 1,
            黑夜 = 2,
        }
    }
}
