/*
 * Paints a flat combo box whose items sit in a ComboItemList, which calls back into 内容变了 on each
 * change to shift the selection, widen the control and raise SelectedIndexChanged. Setting
 * DropDownStyle to DropDown adds a borderless child TextBox for typing, and any other style
 * removes it. A click or key opens a 弹出列表 form under or above the box. Its 关闭后 callback writes the
 * chosen index back with events muted, then raises a single notification. _刚收起 stops the click
 * that dismissed the popup from reopening it straight away.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Talvira {
    // 平的选择框：圆角底、细边，悬停或展开时边框变主色；右侧画下拉箭头。
    public sealed class TileCombo : Control {
        public event EventHandler SelectedIndexChanged;
        /// <summary>
        /// -1 means nothing is selected; otherwise the SelectedIndex setter and 内容变了 keep it within
        /// 0..Count-1.
        /// </summary>
        private int _sel = -1;
        private int _半径 = 6;
        private string _空提示 = "";
        private ComboBoxStyle _style = ComboBoxStyle.DropDownList;
        private int _最小宽 = 120;
        /// <summary>
        /// Upper limit in pixels for the automatic widening in 适应内容; 最小宽 is the lower limit.
        /// </summary>
        private const int 最多加宽到 = 260;
        private readonly ComboItemList _items;
        private bool _hot;
        private bool _开;
        private TextBox _edit;
        /// <summary>
        /// While true, 通知 raises nothing; it is set only around the write-back from the popup.
        /// </summary>
        private bool _静默;
        /// <summary>
        /// Set when the popup was cancelled by a left press inside this control, so the OnMouseDown
        /// for that same press skips reopening; cleared on the next mouse down or up.
        /// </summary>
        private bool _刚收起;

        public TileCombo() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            _items = new ComboItemList(this);
            Font = Ui.FBody;
            Height = 30;
            Width = 120;
            BackColor = Ui.CardBg;
            ForeColor = Ui.TextMain;
            Cursor = Cursors.Hand;
        }

        public ComboItemList Items
        {
            get { return _items; }
        }

        public int 圆角
        {
            get { return _半径; }
            set { _半径 = value; Invalidate(); }
        }

        public string 空提示
        {
            get { return _空提示; }
            set { _空提示 = value ?? ""; Invalidate(); }
        }

        public ComboBoxStyle DropDownStyle
        {
            get { return _style; }
            // Switching style takes effect at once: going back to DropDownList disposes the
            // TextBox, and any typed text that is not an item is lost.
            set { _style = value; 建输入框(); Invalidate(); }
        }

        public bool 可编辑
        {
            get { return _edit != null; }
        }

        public int SelectedIndex
        {
            get { return _sel; }
            set {
                var 原 = _sel;
                // Any out-of-range value becomes -1. For example, with 3 items, setting 5 clears
                // the selection and raises the event if something was selected. The edit box is
                // resynced before notifying, so handlers read the new Text.
                if (value < -1 || value >= _items.Count) _sel = -1; else _sel = value;
                同步输入框();
                Invalidate();
                if (原 != _sel) 通知();
            }
        }

        public object SelectedItem
        {
            get { return (_sel >= 0 && _sel < _items.Count) ? _items[_sel] : null; }
        }

        public override string Text
        {
            // In editable mode Text is whatever was typed; otherwise it is the display text of the
            // selected item.
            get { return _edit != null ? _edit.Text : 项文字(SelectedItem); }
            set {
                var t = value ?? "";
                if (_edit != null) {
                    _edit.Text = t;
                    Invalidate();
                    return;
                }
                // Without an edit box, Text can only pick an existing item by exact display text;
                // an unmatched value leaves the selection as it was.
                for (var i = 0; i < _items.Count; i++) {
                    if (项文字(_items[i]) == t) {
                        SelectedIndex = i;
                        return;
                    }
                }
                Invalidate();
            }
        }

        /// <summary>
        /// Null gives an empty string, a SelectOption gives its Text, and anything else gives
        /// ToString(). The popup builds its rows with this same method, so matching in the Text
        /// setter agrees with what is shown.
        /// </summary>
        public static string 项文字(object o) {
            if (o == null) return "";
            var s = o as SelectOption;
            if (s != null) return s.Text;
            return o.ToString();
        }

        // 位置/增减：在第几项前插入（+1）或删掉第几项（-1）；选中的那项跟着挪，删掉的正是它就不选。
        internal void 内容变了(int 位置 = -1, int 增减 = 0) {
            // The caller has already changed the list, so this reads the item at the old _sel in
            // the changed list.
            var 原项 = SelectedItem;
            // Worked cases with item 4 selected: Insert at 2 gives 5; RemoveAt 2 gives 3; RemoveAt
            // 4 gives -1; Insert at 4 gives 5. Changes after the selection, or calls with 位置 -1,
            // leave _sel alone.
            if (位置 >= 0 && _sel >= 位置) _sel = 增减 < 0 && _sel == 位置 ? -1 : _sel + 增减;
            // After Clear, Count-1 is -1, so any selection drops to none.
            if (_sel >= _items.Count) _sel = _items.Count - 1;
            // Text is pushed into the edit box only when something is selected, so clearing the
            // list leaves typed text in place.
            if (_edit != null && _sel >= 0) 同步输入框();
            适应内容();
            Invalidate();
            // Raises SelectedIndexChanged only when SelectedItem differs from 原项 by Equals.
            if (!Equals(原项, SelectedItem)) 通知();
        }

        // 框按最长一项的宽度加宽，顶住最小宽和 最多加宽到。高度不动。
        public void 适应内容() {
            var 宽 = _最小宽;
            for (var i = 0; i < _items.Count; i++) {
                // Each row's width is the measured text width plus the 11-pixel left inset, the 40
                // pixels the painter keeps clear on the right, and 10 spare. For example, text 150
                // wide gives 211, which beats the default minimum of 120.
                var 一项 = Draw2D.Width(项文字(_items[i]), Font) + 11 + 40 + 10;
                if (一项 > 宽) 宽 = 一项;
            }
            if (宽 > 最多加宽到) 宽 = 最多加宽到;
            // Width is assigned only when it differs, so no needless resize occurs; the height is
            // never touched.
            if (Width != 宽) Width = 宽;
        }

        public int 最小宽
        {
            get { return _最小宽; }
            // Values below 20 become 20. Raising the minimum widens the control at once, but
            // lowering it does not shrink the control until 适应内容 runs.
            set { _最小宽 = value < 20 ? 20 : value; if (Width < _最小宽) Width = _最小宽; }
        }

        private void 通知() {
            if (_静默) return;
            if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
        }

        private void 同步输入框() {
            // This overwrites whatever was typed with the selected item's text, which is the empty
            // string when nothing is selected.
            if (_edit != null) _edit.Text = 项文字(SelectedItem);
        }

        private void 建输入框() {
            if (_style == ComboBoxStyle.DropDown && _edit == null) {
                _edit = new TextBox();
                _edit.BorderStyle = BorderStyle.None;
                _edit.Font = Ui.FBody;
                _edit.BackColor = Ui.CardBg;
                _edit.ForeColor = Ui.TextMain;
                _edit.Text = 项文字(SelectedItem);
                _edit.Location = new Point(11, 7);
                // Leaves 44 pixels on the right for the arrow area and never goes narrower than
                // 20.
                _edit.Width = Math.Max(20, Width - 44);
                _edit.TextChanged += delegate { Invalidate(); };
                Cursor = Cursors.Default;
                Controls.Add(_edit);
            }
            if (_style != ComboBoxStyle.DropDown && _edit != null) {
                Controls.Remove(_edit);
                _edit.Dispose();
                _edit = null;
                Cursor = Cursors.Hand;
            }
            // Runs after both branches, so an edit box that already existed is laid out again too.
            摆输入框();
        }

        private void 摆输入框() {
            if (_edit == null) return;
            _edit.Left = 11;
            _edit.Width = Math.Max(20, Width - 44);
            // The box is centred vertically but never placed closer than 2 pixels to the top.
            _edit.Top = Math.Max(2, (Height - _edit.Height) / 2);
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            摆输入框();
        }

        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            _hot = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            _hot = false;
            Invalidate();
        }

        // 可编辑模式下只有右侧箭头区域会展开列表。
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // In editable mode, presses left of the last 34 pixels belong to the text area and do
            // not open the list.
            if (_edit != null && e.X < Width - 34) return;
            if (_刚收起) { _刚收起 = false; return; }   // 这一下是点框本身把列表收起的，不再展开
            展开();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            _刚收起 = false;
        }

        protected override bool IsInputKey(Keys keyData) {
            // Claiming the arrow keys as input keys keeps them from moving focus, so OnKeyDown
            // receives them.
            if (keyData == Keys.Up || keyData == Keys.Down
                || keyData == Keys.Left || keyData == Keys.Right) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.F4
                || (e.Alt && e.KeyCode == Keys.Down)) {
                展开();
                e.Handled = true;
            } else if (e.KeyCode == Keys.Up && _sel > 0) {
                SelectedIndex = _sel - 1;
                e.Handled = true;
            }
        }

        // 列表默认弹在框下方，超出屏幕下沿就改到框上方。
        private void 展开() {
            // Does nothing when the control is disabled, already open or empty; it also stops
            // below when the control is not on a form.
            if (!Enabled || _开 || _items.Count == 0) return;
            var parent = FindForm();
            if (parent == null) return;
            _开 = true;

            var 列表 = new 弹出列表(_items.原始, _sel, Font);
            var 屏幕 = Screen.FromControl(this).WorkingArea;
            var 上方 = PointToScreen(new Point(0, 0));
            var 下方 = PointToScreen(new Point(0, Height));
            // The height fits every row plus 2 for the 1-pixel padding frame, capped at 最高. For
            // example, 5 items give 142, and 20 items give 562, capped to 300.
            var 高 = Math.Min(弹出列表.最高, _items.Count * 弹出列表.行高 + 2);
            var 左 = 下方.X;
            var 上 = 下方.Y;
            // The popup flips above the box when its bottom would pass the screen's working area,
            // and is then clamped to the top. The horizontal check keeps the right edge on screen.
            if (上 + 高 > 屏幕.Bottom) 上 = 上方.Y - 高;
            if (上 < 屏幕.Top) 上 = 屏幕.Top;
            if (左 + Width > 屏幕.Right) 左 = 屏幕.Right - Width;
            列表.Location = new Point(左, 上);
            列表.ClientSize = new Size(Width, 高);   // Mono 给无边框窗也留一圈边框，按内框定高才放得下每一行
            列表.选中 = _sel;
            列表.关闭后 += delegate(int 结果) {
                // _开 is cleared first so 展开 can run again, including from handlers fired below.
                _开 = false;
                _刚收起 = 结果 < 0 && (MouseButtons & MouseButtons.Left) != 0 && ClientRectangle.Contains(PointToClient(MousePosition));
                if (结果 >= 0) {
                    // _静默 suppresses the setter's own event, and 通知 then fires unconditionally, so
                    // choosing the already-selected item still raises SelectedIndexChanged exactly
                    // once.
                    _静默 = true;
                    SelectedIndex = 结果;
                    _静默 = false;
                    通知();
                }
                Invalidate();
                // Focus returns to the box so the keyboard keeps driving it after the popup is
                // gone.
                Focus();
            };
            列表.Show(parent);
            // Mono 下 Show 出来的无边框窗不会自己激活，不激活就收不到失去激活、点别处也关不掉。
            // 模态窗里不激活：弹过提示框后 Mono 会把激活抢回模态窗，列表一开就关了。
            if (!parent.Modal) 列表.Activate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Corners outside the rounded rectangle take the parent's background colour.
            g.Clear(Parent != null ? Parent.BackColor : Ui.CardBg);

            // The rectangle is one pixel smaller so the 1-pixel stroke on the right and bottom
            // edges stays inside the control.
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            var 底 = Enabled ? Ui.CardBg : Ui.P.DisabledBg;
            // Disabled takes precedence over open or hover when choosing the border colour.
            var 边 = Ui.BorderSoft;
            if (!Enabled) 边 = Ui.P.DisabledBorder;
            else if (_开 || _hot) 边 = Ui.Primary;
            Draw2D.Fill(g, rect, _半径, 底);
            Draw2D.Stroke(g, rect, _半径, 边, 1.0f);

            var 文字 = 项文字(SelectedItem);
            var 颜 = Ui.TextMain;
            // With no item text, the placeholder is drawn in the muted colour; empty text with no
            // placeholder is muted as well.
            if (文字 == "" && _空提示 != "") {
                文字 = _空提示;
                颜 = Ui.TextMuted;
            } else if (文字 == "") {
                颜 = Ui.TextMuted;
            }
            if (!Enabled) 颜 = Ui.P.DisabledText;
            // In editable mode the TextBox shows the text itself, so only the frame and the arrow
            // are painted.
            if (_edit == null) {
                Draw2D.Left(g, 文字, Font, 颜, new Rectangle(11, 0, Width - 40, Height));
            }

            // 下拉箭头
            var 中X = Width - 17f;
            // The arrow is centred 17 pixels from the right edge; it points up while open and down
            // while closed.
            var 中Y = Height / 2f;
            using (var p = new Pen(Enabled ? Ui.TextMuted : Ui.P.DisabledText, 1.6f)) {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                if (_开) {
                    g.DrawLines(p, new[] {
                        new PointF(中X - 4f, 中Y + 1.5f), new PointF(中X, 中Y - 2f),
                        new PointF(中X + 4f, 中Y + 1.5f)
                    });
                } else {
                    g.DrawLines(p, new[] {
                        new PointF(中X - 4f, 中Y - 2f), new PointF(中X, 中Y + 1.5f),
                        new PointF(中X + 4f, 中Y - 2f)
                    });
                }
            }
        }

        protected override void Dispose(bool disposing) {
            // Disposes the edit box and clears _edit, so 可编辑 reports false afterwards.
            if (disposing && _edit != null) {
                _edit.Dispose();
                _edit = null;
            }
            base.Dispose(disposing);
        }
    }

    // 下拉列表：自己画，一行 28，悬停或选中的那行用主色高亮。
    // 回车确认、Esc 或失去激活即取消。
    internal sealed class 弹出列表 : Form {
        /// <summary>
        /// Used both as the ListBox item height and by TileCombo to size the popup.
        /// </summary>
        public const int 行高 = 28;
        public const int 最高 = 300;   // 列表最高这么高，再多就出滚动条
        /// <summary>
        /// Receives the chosen index, or -1 when the list was cancelled; 定下来 raises it at most
        /// once.
        /// </summary>
        public event Action<int> 关闭后;
        private readonly ListBox _list;
        private int _悬停 = -1;
        public int 选中 = -1;
        /// <summary>
        /// Guards 定下来, because a click, a key press and deactivation can each try to close the same
        /// popup.
        /// </summary>
        private bool _已回;

        public 弹出列表(List<object> items, int 选中项, Font f) {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ShowIcon = false;
            MinimizeBox = false;
            MaximizeBox = false;
            KeyPreview = true;
            BackColor = Ui.BorderSoft;
            // The 1-pixel padding lets the form's BorderSoft back colour show as a frame around
            // the docked list.
            Padding = new Padding(1);
            Font = f;

            _list = new ListBox();
            _list.BorderStyle = BorderStyle.None;
            _list.DrawMode = DrawMode.OwnerDrawFixed;
            _list.ItemHeight = 行高;
            // With IntegralHeight off, the list fills the popup exactly even when the height is
            // not a multiple of 行高.
            _list.IntegralHeight = false;
            _list.BackColor = Ui.CardBg;
            _list.ForeColor = Ui.TextMain;
            _list.Font = f;
            _list.Dock = DockStyle.Fill;
            _list.TabStop = false;
            // Only display strings are copied in, row for row, so a returned index is a position
            // in the owner's item list.
            for (var i = 0; i < items.Count; i++) _list.Items.Add(TileCombo.项文字(items[i]));
            _list.DrawItem += delegate(object s, DrawItemEventArgs e) {
                if (e.Index < 0) return;
                // Both the hovered row and the selected row are lit, so two rows can be
                // highlighted at once.
                var 激活 = e.Index == _悬停 || e.Index == _list.SelectedIndex;
                var r = e.Bounds;
                using (var 底 = new SolidBrush(激活 ? Ui.PrimarySoft : Ui.CardBg))
                    e.Graphics.FillRectangle(底, r);
                var 字 = Ui.TextMain;
                if (激活) 字 = Ui.Primary;
                var fmt = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                TextRenderer.DrawText(e.Graphics, _list.Items[e.Index].ToString(), f,
                    new Rectangle(r.X + 11, r.Y, r.Width - 18, r.Height), 字, fmt);
            };
            _list.MouseMove += delegate(object s, MouseEventArgs e) {
                var 行 = _list.IndexFromPoint(e.Location);
                if (行 != _悬停) { _悬停 = 行; _list.Invalidate(); }
            };
            _list.MouseLeave += delegate {
                _悬停 = -1;
                _list.Invalidate();
            };
            // A click confirms whatever SelectedIndex the ListBox holds after that click.
            _list.Click += delegate { 定下来(_list.SelectedIndex); };
            _list.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) {
                    定下来(_list.SelectedIndex);
                    e.Handled = true;
                } else if (e.KeyCode == Keys.Escape) {
                    定下来(-1);
                    e.Handled = true;
                }
            };
            if (选中项 >= 0 && 选中项 < _list.Items.Count) {
                _list.SelectedIndex = 选中项;
                // With 300/28 giving 10 rows per page and 20 items, selecting 15 sets the top row
                // to 10 and selecting 3 sets it to 3.
                _list.TopIndex = Math.Max(0, Math.Min(选中项, _list.Items.Count - 最高 / 行高));   // 至多卷到末页铺满；Mono 下一屏放得下时也会卷，顶上几项就点不到了
            }
            Controls.Add(_list);
        }

        private void 定下来(int 结果) {
            if (_已回) return;
            _已回 = true;
            // The handler is captured before Dispose and called after it, so the owner runs once
            // the popup is already gone.
            var cb = 关闭后;
            Dispose();   // 不用 Close：Mono 下别的模态窗激活着时 Close 不理，列表就留在屏上
            if (cb != null) cb(结果);
        }

        /// <summary>
        /// Losing activation cancels the list, which is how a click elsewhere closes it.
        /// </summary>
        protected override void OnDeactivate(EventArgs e) {
            base.OnDeactivate(e);
            定下来(-1);
        }

        protected override bool ShowWithoutActivation
        {
            // The popup takes activation when shown, which is what lets OnDeactivate fire later.
            get { return false; }
        }
    }
}
