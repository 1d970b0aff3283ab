/*
 * A custom-painted input box: the outer control draws the rounded border and an optional calendar
 * button, while an embedded borderless TextBox handles typing, caret and selection. Key, focus and
 * text events of the inner box are re-raised as this control's own events, so callers subscribe to
 * TileInput. _占位中 tracks whether the inner box currently holds the hint, and _静默 stops TextChanged
 * from being forwarded while the control itself writes text into the box. A left click inside the
 * button rectangle raises 日历钮点击 instead of focusing the box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Talvira
{
    // 带右侧日历按钮的文本框控件。
    //
    // ★ 边框/圆角用 UserPaint 自绘；内嵌真 TextBox 承载文字、光标、选中。
    //
    // ★ 占位提示：空且未聚焦时把提示文字以浅色写进内嵌框，但 Text 读出来仍是空串；
    //   一聚焦就撤掉。
    public sealed class TileInput : Control
    {
        /// <summary>
        /// 摆放 reserves this width plus 4 for the edit box when the button is shown, and 日历钮区域 uses
        /// it for the hit rectangle.
        /// </summary>
        public const int 日历钮宽 = 34;

        private readonly TextBox _edit;
        /// <summary>
        /// _hot means the mouse is over the control or its inner box; _钮热 means it is over the
        /// button area only.
        /// </summary>
        private bool _hot;
        private bool _日历钮;
        private bool _钮热;
        public event EventHandler 日历钮点击;

        public TileInput()
        {
            SetStyle(ControlStyles.UserPaint
                   | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.CardBg;
            Height = 30;
            Cursor = Cursors.IBeam;

            _edit = new TextBox();
            _edit.BorderStyle = BorderStyle.None;
            _edit.Font = Ui.FBody;
            _edit.BackColor = Ui.CardBg;
            _edit.ForeColor = Ui.TextMain;
            _edit.TextChanged += delegate
            {
                // This skips changes made by 更新占位 and the Text setter. Real typing clears the hint
                // state and re-raises TextChanged on this control.
                if (_静默) { return; }
                _占位中 = false;
                _edit.ForeColor = Ui.TextMain;
                OnTextChanged(EventArgs.Empty);
                Invalidate();
            };
            _edit.KeyDown += delegate(object s, KeyEventArgs e) { OnKeyDown(e); };
            _edit.KeyPress += delegate(object s, KeyPressEventArgs e) { OnKeyPress(e); };
            _edit.KeyUp += delegate(object s, KeyEventArgs e) { OnKeyUp(e); };
            // Passing true removes the hint even though Focused may still be false at this moment.
            _edit.Enter += delegate { 更新占位(true); OnEnter(EventArgs.Empty); Invalidate(); };
            _edit.Leave += delegate { 更新占位(); OnLeave(EventArgs.Empty); Invalidate(); };
            // The pointer reaching the inner box means it has left the button area, so the hand
            // cursor and button highlight are dropped here.
            _edit.MouseEnter += delegate { _hot = true; if (_钮热) { _钮热 = false; Cursor = Cursors.IBeam; } Invalidate(); };
            _edit.MouseLeave += delegate { _hot = false; Invalidate(); };

            Controls.Add(_edit);
            摆放();
            更新占位();
        }

        private string _空提示 = "";
        public string 空提示
        {
            get { return _空提示; }
            // A null hint is stored as "", which 更新占位 treats as "no hint".
            set { _空提示 = value ?? ""; 更新占位(); Invalidate(); }
        }

        private int _半径 = 6;
        public int 圆角
        {
            get { return _半径; }
            set { _半径 = value; Invalidate(); }
        }

        // 带右侧一枚日历图标按钮 —— 生日输入等"需要选日期"的场合打开。
        public bool 日历钮
        {
            get { return _日历钮; }
            set { _日历钮 = value; 摆放(); Invalidate(); }
        }

        public Rectangle 日历钮区域
        {
            // For example, Width 200 and Height 30 give (166, 1, 33, 28), inset by one pixel from
            // the border.
            get { return new Rectangle(Width - 日历钮宽, 1, 日历钮宽 - 1, Height - 2); }
        }

        // 点在不在右侧日历按钮上。窗口靠它知道点击是不是发给了按钮。
        public bool 落在日历钮(Point 点)
        {
            // With no button every point misses, so clicks and moves fall through to normal text
            // handling.
            if (!_日历钮) { return false; }
            return 日历钮区域.Contains(点);
        }

        // ---------- 文本 ----------

        // 占位中读作空串 —— 提示不是真输入值。
        public override string Text
        {
            // While the hint is shown the inner box holds the hint text, but readers still get "".
            get { return _占位中 ? "" : _edit.Text; }
            set
            {
                _占位中 = false;
                // A programmatic set raises no TextChanged. 更新占位 then shows the hint again if the
                // value is empty and the box is unfocused.
                _静默 = true;
                try { _edit.Text = value ?? ""; }
                finally { _静默 = false; }
                _edit.ForeColor = Ui.TextMain;
                更新占位();
            }
        }

        public char 密文 { get { return _edit.PasswordChar; } set { _edit.PasswordChar = value; } }
        public bool 只读 { get { return _edit.ReadOnly; } set { _edit.ReadOnly = value; } }
        public int 最大长度 { get { return _edit.MaxLength; } set { _edit.MaxLength = value; } }

        public void 全选() { _edit.SelectAll(); }
        /// <summary>
        /// new hides Control.Focus; a call through a Control reference reaches the base method
        /// instead, and OnGotFocus passes focus on anyway.
        /// </summary>
        public new bool Focus() { return _edit.Focus(); }
        public bool 已聚焦 { get { return _edit.Focused; } }

        // ---------- 摆放 ----------

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            摆放();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // The null check covers calls that arrive before the constructor has assigned _edit.
            if (_edit != null) { _edit.Font = Font; 摆放(); }
        }

        private void 摆放()
        {
            if (_edit == null) { return; }
            const int 左边距 = 11;
            // This centres the box vertically: Height 30 with PreferredHeight 20 gives y = 5, and
            // a short control is clamped to 1.
            int y = (Height - _edit.PreferredHeight) / 2;
            if (y < 1) { y = 1; }
            _edit.Left = 左边距;
            _edit.Top = y;
            // The right side reserves 38 with the button or 11 without; Width 200 with the button
            // gives 200 − 11 − 38 = 151, and the width never drops below 20.
            _edit.Width = Math.Max(20, Width - 左边距 - (_日历钮 ? 日历钮宽 + 4 : 11));
        }

        // ---------- 交互 ----------

        protected override void OnMouseEnter(EventArgs e)
        {
            _hot = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hot = false;
            _钮热 = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool 上 = 落在日历钮(e.Location);
            if (上 != _钮热) { _钮热 = 上; Cursor = 上 ? Cursors.Hand : Cursors.IBeam; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A left click on the button raises the event and returns before focusing the box or
            // calling the base handler.
            if (e.Button == MouseButtons.Left && 落在日历钮(e.Location))
            {
                if (日历钮点击 != null) { 日历钮点击(this, EventArgs.Empty); }
                return;
            }
            _edit.Focus();
            base.OnMouseDown(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            _edit.Focus();
            base.OnGotFocus(e);
        }

        // ---------- 自绘 ----------

        // 内嵌框的背景色若被改掉，这里强制改回卡片底色。
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Clearing to the parent's colour makes the corners outside the rounded shape blend
            // with the page.
            g.Clear(Parent != null ? Parent.BackColor : Ui.PageBg);
            if (_edit.BackColor != Ui.CardBg) { _edit.BackColor = Ui.CardBg; _edit.ForeColor = Ui.TextMain; }
            Rectangle box = new Rectangle(0, 0, Width - 1, Height - 1);
            // The border turns Primary while the box is focused or hovered, and InputBorder
            // otherwise.
            bool 亮 = _edit.Focused || _hot;
            Draw2D.Fill(g, box, _半径, Ui.CardBg);
            Draw2D.Stroke(g, box, _半径, 亮 ? Ui.Primary : Ui.InputBorder, 1);

            if (_日历钮) { 画日历钮(g); }
        }

        private void 画日历钮(Graphics g)
        {
            Rectangle r = 日历钮区域;
            //  ★ 按钮左侧一道分隔线。
            using (Pen p = new Pen(Ui.Line, 1f))
            { g.DrawLine(p, r.Left, r.Top + 3, r.Left, r.Bottom - 3); }

            const int 图标大小 = 16;
            Rectangle g区 = new Rectangle(
                r.Left + (r.Width - 图标大小) / 2,
                r.Top + (r.Height - 图标大小) / 2, 图标大小, 图标大小);
            // On hover a 24×24 rounded backdrop appears behind the 16×16 icon.
            if (_钮热) { Draw2D.Fill(g, new Rectangle(g区.Left - 4, g区.Top - 4, 图标大小 + 8, 图标大小 + 8), 4, Ui.SoftBg); }
            Icons.Draw(g, "calendar", g区, _钮热 ? Ui.Primary : Ui.TextMuted);
        }

        private bool _占位中;
        private bool _静默;

        // 进入：内嵌框的 Enter 里调用 —— Mono 下这时 Focused 还是 false，照样要撤掉提示。
        private void 更新占位(bool 进入 = false)
        {
            if (_edit == null) { return; }
            // The hint should show only if it is non-empty, the box is empty or already holds the
            // hint, and the box is neither being entered nor focused.
            bool 该显示 = _空提示 != "" && (_占位中 || _edit.Text.Length == 0) && !进入 && !_edit.Focused;   // 正显示着提示时框里是提示字，不算有内容
            // Returns early when nothing would change. If the hint text changed while shown, the
            // equality check fails and the new hint is written.
            if (该显示 == _占位中 && (!该显示 || _edit.Text == _空提示)) { return; }
            _占位中 = 该显示;
            _静默 = true;
            try
            {
                if (该显示) { _edit.Text = _空提示; _edit.ForeColor = Ui.TextMuted; }
                else { _edit.Text = ""; _edit.ForeColor = Ui.TextMain; }
            }
            finally { _静默 = false; }
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the embedded box along with this control when disposing from managed code.
            if (disposing && _edit != null) { _edit.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
