using System.Drawing;
using System.Drawing.Printing;

namespace Talvira
{
    /// <summary>
    /// 电子票据打印文档。
    /// 纸张 A4 纵向 210×297mm ; 内容区 166×247mm ; 页边距 上26 左22 右22 下24（mm）。
    /// 全部以 pt 计（GraphicsUnit.Point）。
    /// </summary>
    public sealed class PrintSheet : PrintDocument
    {
        /// <summary>
        /// Doc must be set before TotalPages is read or printing starts; Measure and DrawPage both
        /// lay it out.
        /// </summary>
        public PrintEngine.Doc Doc;

        private PrintEngine.Layout _lay = null;       // 排版结果（含折行/分页信息）
        private int 已打页数 = 0;

        /// <summary>总页数（未排版时先排版）。</summary>
        public int TotalPages { get { if (_lay == null) Measure(); return _lay == null ? 1 : _lay.Pages; } }

        /// <summary>在 pt 单位的临时画布上排版。</summary>
        private void Measure()
        {
            using (Bitmap b = new Bitmap(10, 10))
            using (Graphics g = Graphics.FromImage(b))
            {
                // Uses the same scaling as OnPrintPage so the line breaks and page count measured
                // here match what gets printed.
                g.PageUnit = GraphicsUnit.Pixel; g.ScaleTransform(g.DpiX / 72f, g.DpiY / 72f);   // 1 单位 = 1pt（Mono 的 Point 页单位下文字不换算）
                _lay = PrintEngine.Build(g, Doc, true);
            }
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            // A4 纵向，打印机页边距置零
            DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
            DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            DefaultPageSettings.Landscape = false;
            // 页边距由 DrawPage 按 MarginLeft/MarginTop 常量自行偏移
            _lay = null; Measure();
            已打页数 = 0;
        }

        /// <summary>是否画下划线，由调用方在打印/预览前设置。</summary>
        public bool 画下划线 = true;

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            Graphics g = e.Graphics;
            g.PageUnit = GraphicsUnit.Pixel; g.ScaleTransform(g.DpiX / 72f, g.DpiY / 72f);   // 1 单位 = 1pt（Mono 的 Point 页单位下文字不换算）
            g.TranslateTransform(0, 0);

            int page = 已打页数 + 1;
            PrintEngine.DrawPage(g, Doc, _lay, page, 画下划线);
            已打页数 = page;
            // Stops once the page just drawn reaches the layout's page count; page 1 is always
            // drawn, even when the layout reports fewer pages.
            e.HasMorePages = page < _lay.Pages;
        }
    }
}
