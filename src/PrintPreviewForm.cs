/*
 * Renders a print document into page bitmaps and shows them in a scrollable preview window. Paper
 * does the drawing: LayoutOf builds a layout on a throwaway measuring surface, and Render draws
 * one page of that layout into a white bitmap sized for a given zoom, with one drawing unit equal
 * to one point. PrintPreviewForm rebuilds every page bitmap whenever the zoom changes, and owns
 * those bitmaps until the next rebuild or until the window closes. Printing and page setup go
 * through a separate PrintSheet built from the same document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 纸面渲染。把 PrintEngine 画出来的每一页转成位图。
    /// </summary>
    public static class Paper
    {
        /// <summary>
        /// Resolution given to each rendered bitmap; Scale and Render both use it, so bitmap size
        /// and drawing scale agree.
        /// </summary>
        public const float Dpi = 96f;

        /// <summary>缩放倍数换算成位图上每 pt 的像素数（zoom × Dpi/72）。</summary>
        public static float Scale(float zoom) { return zoom * Dpi / 72f; }

        /// <summary>
        /// 把一张纸渲染成一帧位图。
        /// 位图尺寸 = 纸尺寸乘缩放 Dpi/72。
        /// </summary>
        public static Bitmap Render(PrintEngine.Doc doc, PrintEngine.Layout lay, int page, float zoom)
        {
            float s = Scale(zoom);
            // Ceiling keeps a partial last pixel, and Max(1) keeps the size positive because
            // Bitmap rejects a zero width or height. At zoom 1 the factor is 96/72 ≈ 1.333, so a
            // 600 pt wide page becomes 800 px.
            int w = Math.Max(1, (int)Math.Ceiling(PrintEngine.PageW * s));
            int h = Math.Max(1, (int)Math.Ceiling(PrintEngine.PageH * s));
            Bitmap b = new Bitmap(w, h);
            // Setting the resolution makes g.DpiX and g.DpiY below equal Dpi, so the transform
            // chain zoom × Dpi/72 matches the pixel size computed from Scale.
            b.SetResolution(Dpi, Dpi);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                // Zoom is applied first, and the point-to-pixel factor on the next line is
                // multiplied onto it; together they give the same factor as Scale(zoom).
                g.ScaleTransform(zoom, zoom);
                g.PageUnit = GraphicsUnit.Pixel; g.ScaleTransform(g.DpiX / 72f, g.DpiY / 72f);   // 1 单位 = 1pt（Mono 的 Point 页单位下文字不换算）
                PrintEngine.DrawPage(g, doc, lay, page, true);
            }
            return b;
        }

        /// <summary>用一张小位图当度量图形算版。</summary>
        public static PrintEngine.Layout LayoutOf(PrintEngine.Doc doc)
        {
            // Only the Graphics is needed, for measuring; its unit setup matches Render so the
            // layout is in points. Here the factor follows the measuring bitmap's own resolution,
            // not Dpi.
            using (Bitmap m = new Bitmap(10, 10))
            using (Graphics g = Graphics.FromImage(m))
            {
                g.PageUnit = GraphicsUnit.Pixel; g.ScaleTransform(g.DpiX / 72f, g.DpiY / 72f);   // 1 单位 = 1pt（Mono 的 Point 页单位下文字不换算）
                return PrintEngine.Build(g, doc, true);
            }
        }

        public static float FitWidth(int 视口宽, int 留白)
        {
            // Fitting is capped at 1.5, while SetZoom allows up to 3.0.
            return Fit(视口宽, 留白, 0.3f, 1.5f);
        }

        /// <summary>
        /// 纯函数，不碰句柄。
        /// </summary>
        public static float Fit(int 视口宽, int 留白, float 下限, float 上限)
        {
            // Width minus margin, never below 120, is divided by a fixed constant. For a 900 px
            // client and a 96 px margin, 804 / 793.7067 ≈ 1.013, which rounds to 1.01. A very
            // narrow window gives 120 / 793.7067 ≈ 0.15, which is raised to the lower bound.
            float v = Math.Max(120, 视口宽 - 留白) / 793.7067f;
            if (v < 下限) { v = 下限; }
            if (v > 上限) { v = 上限; }
            return (float)Math.Round(v, 2);
        }
    }

    /// <summary>
    /// 套打与模板编辑器的打印预览：按 Paper.Render 的实际纸样逐页渲染，所见即所打。
    /// </summary>
    public sealed class PrintPreviewForm : Form
    {
        /// <summary>
        /// Bitmaps for the current zoom; page p (1-based) is at index p-1. The form disposes them
        /// in ClearPages.
        /// </summary>
        private List<Bitmap> _pages = new List<Bitmap>();
        private PrintEngine.Doc _doc;
        private FlowLayoutPanel _flow;
        private Label _tip;
        private float _zoom = 1.0f;
        /// <summary>
        /// Optional prefix for the footer text; trimmed, and never null.
        /// </summary>
        private string _note = "";

        public PrintPreviewForm(PrintEngine.Doc doc, string 说明)
        {
            _doc = doc;
            _note = 说明 == null ? "" : 说明.Trim();
            Text = "打印预览 —— " + doc.Name;
            Font = Ui.FBody;
            BackColor = Ui.PageBg;
            ClientSize = new Size(900, 700);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = true; ShowIcon = false;

            Panel bar = new Panel();
            bar.Dock = DockStyle.Top; bar.Height = 56; bar.BackColor = Ui.CardBg;
            bar.Padding = new Padding(14, 12, 0, 12);

            // 工具栏可换行，高度跟随按钮真实高度走；关闭按钮单独右对齐。
            FlowLayoutPanel 工具 = new FlowLayoutPanel();
            // Starting height only; the SizeChanged handler below resizes the bar to the wrapped
            // content.
            工具.Dock = DockStyle.Top; 工具.Height = 30;
            工具.FlowDirection = FlowDirection.LeftToRight; 工具.WrapContents = true;
            工具.AutoScroll = false;
            工具.BackColor = Ui.CardBg;
            工具.Padding = new Padding(0);
            bar.Controls.Add(工具);

            FlowLayoutPanel 右栏 = new FlowLayoutPanel();
            右栏.Dock = DockStyle.Right; 右栏.FlowDirection = FlowDirection.RightToLeft;
            右栏.WrapContents = false; 右栏.AutoSize = true;
            右栏.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            右栏.BackColor = Ui.CardBg;
            右栏.Padding = new Padding(0, 0, 14, 0);
            // Added after the toolbar, so this right-docked column is laid out first and the
            // top-docked toolbar spans only the width left of it.
            bar.Controls.Add(右栏);
            Button c关闭 = Ui.Small("关闭", false);
            c关闭.Margin = new Padding(8, 0, 0, 0);
            c关闭.Click += delegate { Close(); };
            右栏.Controls.Add(c关闭);
            // When the bar narrows and buttons wrap, the preferred height at the current width
            // grows, and the bar follows with 24 extra px for its 12 px top and bottom padding.
            // Heights are assigned only when they differ, because setting Height raises
            // SizeChanged again.
            工具.SizeChanged += delegate
            {
                int 工具高 = 工具.GetPreferredSize(new Size(工具.Width, 0)).Height;
                if (工具高 < 30) { 工具高 = 30; }
                if (工具.Height != 工具高) { 工具.Height = 工具高; }
                int 条高 = 工具高 + 24;
                if (bar.Height != 条高) { bar.Height = 条高; }
            };

            Button c打印 = Ui.Small("打印", true);
            c打印.Width = 96;
            c打印.Click += delegate { DoPrint(); };
            工具.Controls.Add(c打印);

            Button c版式 = Ui.Small("页面设置", false);
            c版式.Click += delegate { PageSetup(); };
            工具.Controls.Add(c版式);

            Button c缩小 = Ui.Small("缩小", false);
            // Steps of 0.1; SetZoom clamps and rounds, so repeated presses stay on two-decimal
            // values.
            c缩小.Click += delegate { SetZoom(_zoom - 0.1f); };
            工具.Controls.Add(c缩小);

            Button c放大 = Ui.Small("放大", false);
            c放大.Click += delegate { SetZoom(_zoom + 0.1f); };
            工具.Controls.Add(c放大);

            Button c百分比 = Ui.Small("100%", false);
            c百分比.Click += delegate { SetZoom(1.0f); };
            工具.Controls.Add(c百分比);

            Button c适应 = Ui.Small("适应窗口", false);
            // Refits to the current client width, not to the initial 900.
            c适应.Click += delegate { SetZoom(FitZoom()); };
            工具.Controls.Add(c适应);

            Panel 脚 = new Panel();
            脚.Dock = DockStyle.Bottom; 脚.Height = 28; 脚.BackColor = Ui.SoftBg;
            _tip = Ui.Muted("");
            _tip.AutoSize = false; _tip.Dock = DockStyle.Fill;
            _tip.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _tip.Padding = new Padding(14, 0, 14, 0);
            脚.Controls.Add(_tip);

            // flow 用 AutoSize 顶着内容大小，父面板开 AutoScroll，页超出视口时出现滚动条。
            Panel 卷动 = new Panel();
            卷动.Dock = DockStyle.Fill; 卷动.AutoScroll = true; 卷动.BackColor = Ui.PageBg;
            _flow = new FlowLayoutPanel();
            _flow.AutoSize = true; _flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flow.FlowDirection = FlowDirection.TopDown; _flow.WrapContents = false;
            _flow.Padding = new Padding(24, 20, 24, 20); _flow.BackColor = Ui.PageBg;
            _flow.Location = new Point(0, 0);
            卷动.Controls.Add(_flow);

            // Escape triggers the close button.
            CancelButton = c关闭;
            // The fill panel is added first so that, being docked last, it takes only the space
            // left by the bar and the footer.
            Controls.Add(卷动); Controls.Add(脚); Controls.Add(bar);
            // With the 900 px client this starts at 1.01 (see Fit).
            _zoom = FitZoom();
            Render();
        }

        private float FitZoom()
        {
            return Paper.FitWidth(ClientSize.Width, 96);
        }

        private void SetZoom(float z)
        {
            // For example, zooming out at 0.3 stays at 0.3. Every call re-lays out and redraws the
            // whole document.
            if (z < 0.3f) { z = 0.3f; }
            if (z > 3.0f) { z = 3.0f; }
            _zoom = (float)Math.Round(z, 2);
            Render();
        }

        private void ClearPages()
        {
            foreach (Control c in _flow.Controls.Cast<Control>().ToList())   // 先抄一份：Dispose 会把它从集合里拿走
            {
                PictureBox q = c as PictureBox;
                // The bitmap is detached before the box is disposed, leaving its disposal to the
                // _pages loop below.
                if (q != null) { q.Image = null; }
                c.Dispose();
            }
            _flow.Controls.Clear();
            foreach (Bitmap b in _pages) { b.Dispose(); }
            _pages.Clear();
        }

        private void Render()
        {
            // Old bitmaps are released first. If layout or a page fails, a warning is shown and
            // the footer keeps its previous text, while pages drawn before the failure stay
            // listed.
            ClearPages();
            try
            {
                // The layout is measured in points and doesn't depend on zoom; only the page
                // bitmaps are scaled.
                PrintEngine.Layout lay = Paper.LayoutOf(_doc);
                for (int p = 1; p <= lay.Pages; p++)
                {
                    Bitmap b = Paper.Render(_doc, lay, p, _zoom);
                    _pages.Add(b);
                    PictureBox box = new PictureBox();
                    box.Image = b; box.Width = b.Width; box.Height = b.Height;
                    box.Margin = new Padding(0, 0, 0, 18);
                    box.SizeMode = PictureBoxSizeMode.Normal;
                    box.BackColor = Ui.CardBg;
                    _flow.Controls.Add(box);
                }
                string 说 = _note == "" ? "" : _note + "　·　";
                _tip.Text = 说 + "共 " + lay.Pages + " 页　·　缩放 " + (int)Math.Round(_zoom * 100) + "%";
            }
            catch (Exception ex)
            {
                Ui.Warn("纸面预览没能画出来：" + ex.Message);
            }
        }

        private void DoPrint()
        {
            // Printing redraws through PrintSheet from the document, not from the preview bitmaps.
            // The sheet is disposed on cancel, after printing, and after a failure.
            using (PrintDialog pd = new PrintDialog())
            {
                PrintSheet ps = new PrintSheet(); ps.Doc = _doc;
                pd.Document = ps; pd.UseEXDialog = true; pd.AllowSomePages = true;
                if (pd.ShowDialog(this) != DialogResult.OK) { ps.Dispose(); return; }
                try { ps.Print(); }
                catch (Exception ex)
                {
                    Ui.Warn("打印没能完成：" + ex.Message
                        + "\r\n\r\n请检查打印机是否已连接、驱动是否正常。");
                }
                finally { ps.Dispose(); }
            }
        }

        private void PageSetup()
        {
            using (PageSetupDialog pd = new PageSetupDialog())
            {
                // A fresh sheet is made to give the dialog a document and is disposed when the
                // dialog closes. The dialog result isn't checked, and Render isn't called here.
                PrintSheet ps = new PrintSheet(); ps.Doc = _doc;
                pd.Document = ps; pd.ShowDialog(this);
                ps.Dispose();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the page bitmaps once the window has closed.
            base.OnFormClosed(e);
            ClearPages();
        }
    }
}
