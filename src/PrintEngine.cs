/*
 * Lays out a form document on A4 in points and draws it page by page. Doc.From builds a Doc from a
 * parsed dictionary with template, layout and values parts, and fixes bad layout numbers.
 * Doc.BuildLines expands each {{key}} into underlined, plain or invisible segments. Build measures
 * those segments with a Graphics and greedily wraps them. It turns the title, body rows, signature
 * rows and note rows into Op records whose Y runs on across pages, and sets the page count from
 * the total height. DrawPage is then called once per page with the same Layout and draws only the
 * Ops whose Y falls on that page. Fonts are made in World units, so both calls need a Graphics
 * whose world unit is one point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Talvira
{
    /// <summary>
    /// 票据打印引擎。
    /// 纸张 A4 纵向 210×297mm ; 内容区 166×247mm ;
    /// 页边距 上26 下24 左22 右22(毫米)。
    /// 全部以 pt 计（GraphicsUnit.Point，72pt=1inch；20px=15pt）。
    /// </summary>
    public sealed class PrintEngine
    {
        // 1px → 0.75pt（20px=15pt）
        public const float PxToPt = 0.75f;

        // 纸张与页边距（pt）
        public const float PageW = 595.28f;   // 210mm
        public const float PageH = 841.89f;   // 297mm
        /// <summary>
        /// Each margin is millimetres × 72/25.4, so 26mm × 2.8346 ≈ 73.70pt and 22mm ≈ 62.36pt.
        /// </summary>
        public const float MarginTop = 73.70f;   // 26mm
        public const float MarginLeft = 62.36f;   // 22mm
        public const float MarginRight = 62.36f;  // 22mm
        public const float MarginBottom = 68.03f;   // 24mm

        // 内容区（166×247mm）
        public static float ContentW { get { return PageW - MarginLeft - MarginRight; } }   // 470.56
        /// <summary>
        /// This content height is the page height Build and DrawPage use to split the running Y
        /// into pages.
        /// </summary>
        public static float ContentH { get { return PageH - MarginTop - MarginBottom; } }   // 700.16

        /// <summary>像素 → pt。</summary>
        public static float Pt(int px) { return px * PxToPt; }

        /// <summary>选择本机可用的中文字体名。</summary>
        public static string FontNameOf(string 中文名)
        {
            // Null and blank names both reach the empty-name branch below, which prefers FangSong.
            string m = 中文名 == null ? "" : 中文名.Trim();
            // Each known Chinese or English name maps to its own preference chain, and Pick keeps
            // the first family that can be constructed.
            if (m == "仿宋" || m == "FangSong") return Pick("FangSong", "仿宋", "SimSun", "宋体");
            if (m == "宋体" || m == "SimSun") return Pick("SimSun", "宋体", "FangSong");
            if (m == "黑体" || m == "SimHei") return Pick("SimHei", "黑体", "Microsoft YaHei", "微软雅黑");
            if (m == "楷体" || m == "KaiTi") return Pick("KaiTi", "楷体", "SimSun", "宋体");
            if (m == "微软雅黑" || m == "Microsoft YaHei") return Pick("Microsoft YaHei", "微软雅黑", "SimSun");
            if (m == "") return Pick("FangSong", "仿宋", "SimSun", "宋体");
            // An unknown name is tried exactly as given before falling back to SimSun.
            return Pick(m, "SimSun", "宋体");   // 用户直输自选字体：本机无则回退宋体
        }

        /// <summary>
        /// Tries each candidate in order by constructing a FontFamily, which throws when the family
        /// is not installed. It returns the first name that works.
        /// </summary>
        private static string Pick(params string[] 候选)
        {
            foreach (string c in 候选)
            {
                // Only the name is needed, so the family object is disposed at once.
                try { FontFamily f = new FontFamily(c); f.Dispose(); return c; }
                catch (Exception) { continue; }
            }
            // This is reached when no candidate could be constructed.
            return FontFamily.GenericSerif.Name;
        }

        // ===================== 金额大写 =====================
        /// <summary>金额 → 人民币大写。非法/缺失返回空串。</summary>
        public static string AmountToChinese(string amount)
        {
            // A null or whitespace-only amount yields an empty string, so callers can treat the
            // result as "no uppercase available".
            if (amount == null || amount.Trim() == "") return "";
            double n;
            // Parsing uses the invariant culture, so "1234.5" works on every machine, and
            // NumberStyles.Any also accepts group separators such as "1,234.5".
            if (!double.TryParse(amount.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out n)) return "";
            // 四舍五入到分
            n = Math.Round(n, 2, MidpointRounding.AwayFromZero);
            // The check runs after rounding, so -0.004 rounds to -0. That is neither below nor
            // unequal to zero, and it gives "零元整".
            if (n < 0) return ""; // 负数返回空串
            if (n == 0) return "零元整";

            string[] 数字 = { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };
            // The table is indexed by digit position + 2, so 元 sits at index 2 for the units
            // digit. 分 and 角 at indexes 0 and 1 are not reached from the yuan loop, and the table
            // covers integer parts of up to 12 digits.
            string[] 单位 = { "分", "角", "元", "拾", "佰", "仟", "万", "拾", "佰", "仟", "亿", "拾", "佰", "仟" };
            long yuan = (long)Math.Floor(n);
            // The fraction is scaled to whole cents and rounded again to absorb binary error. For
            // 12.34, (12.34 − 12) × 100 ≈ 33.99999, which rounds to 34.
            int jiaoFen = (int)Math.Round((n - yuan) * 100.0, MidpointRounding.AwayFromZero);
            StringBuilder sb = new StringBuilder();
            if (yuan > 0)
            {
                string s = yuan.ToString(CultureInfo.InvariantCulture);
                int len = s.Length;
                bool zeroFlag = false;
                // Walks the integer digits from the most significant. A zero only raises zeroFlag,
                // and one 零 is written before the next non-zero digit. For 10050 the result is 壹万
                // + 零 + 伍拾 + 元, giving "壹万零伍拾元".
                for (int i = 0; i < len; i++)
                {
                    int digit = s[i] - '0';
                    int pos = len - i - 1;
                    // Trailing zeros leave zeroFlag set and never write 零, so 500 ends "伍佰" before
                    // 元 is added.
                    if (digit == 0) { zeroFlag = true;
                        // 万位/亿位为零：去掉末尾的"零"后仍写出单位
                        if (pos == 4 || pos == 8)
                        {
                            while (sb.Length > 0 && sb[sb.Length - 1] == '零') sb.Length = sb.Length - 1;
                            // A zero in the 万 or 亿 place still writes that unit after dropping
                            // dangling 零s, so 100000 becomes "壹拾万". 万 is skipped when the text
                            // already ends in 亿, so 100000000 becomes "壹亿" rather than "壹亿万".
                            // zeroFlag is cleared in both cases.
                            if (!sb.ToString().EndsWith("亿")) sb.Append(单位[pos + 2]); zeroFlag = false;
                        }
                    }
                    else
                    {
                        if (zeroFlag) { sb.Append('零'); zeroFlag = false; }
                        sb.Append(数字[digit]).Append(单位[pos + 2]);
                    }
                }
                // A non-zero units digit already wrote 元 from the table. Only numbers ending in
                // zero need it appended here.
                if (!sb.ToString().EndsWith("元")) sb.Append('元');
            }
            // Splits cents into jiao and fen digits, for example 34 → 3 jiao, 4 fen.
            int jiao = jiaoFen / 10, fen = jiaoFen % 10;
            if (jiao == 0 && fen == 0) sb.Append('整');
            else
            {
                // 零 bridges 元 and fen only when there is a yuan part, so 3.05 gives "叁元零伍分" but
                // 0.05 gives just "伍分".
                if (jiao > 0) sb.Append(数字[jiao]).Append('角');
                else if (yuan > 0 && fen > 0) sb.Append('零');
                if (fen > 0) sb.Append(数字[fen]).Append('分');
            }
            return sb.ToString();
        }

        // ===================== 行内片段与换行工具 =====================
        /// <summary>一行内的文本片段：带/不带下划线。</summary>
        public sealed class Seg { public string Text = ""; public bool Underline = false; public bool Invisible = false; }

        /// <summary>一个"逻辑行"= 若干片段组成的一行。</summary>
        public sealed class DocLine
        {
            /// <summary>
            /// Segments are kept in reading order, and each one carries its own underline and
            /// visibility flags.
            /// </summary>
            public List<Seg> Segs = new List<Seg>();
            /// <summary>
            /// An empty line has no segments but Build still gives it one full body line height.
            /// </summary>
            public bool Empty = false;          // 占一行高度的空行
            public void Add(string text, bool underline, bool invisible) {
                // Null or empty text adds no segment, so a {{}} placeholder with an empty key
                // leaves nothing behind.
                if (text == null || text == "") return;
                Seg s = new Seg(); s.Text = text; s.Underline = underline; s.Invisible = invisible; Segs.Add(s);
            }
            /// <summary>
            /// Joins the segment texts, including invisible ones, without any separators.
            /// </summary>
            public string Plain() { StringBuilder s = new StringBuilder(); foreach (Seg x in Segs) s.Append(x.Text); return s.ToString(); }
        }

        /// <summary>排版指令种类。</summary>
        public enum OpKind
        {
            Title = 0,
            Body = 1,
            /// <summary>
            /// Title and Sign ops are drawn from Text as one aligned string. Body and Note ops are
            /// drawn from Segs.
            /// </summary>
            Sign = 2,
            Note = 3,
        }

        /// <summary>一条排版指令（一行）。Y 为内容区内的累计纵坐标。</summary>
        public sealed class Op
        {
            public OpKind Kind;
            /// <summary>
            /// Y is measured from the top of the first page's content area and keeps growing across
            /// pages. The page comes from dividing Y by the content height.
            /// </summary>
            public float Y;
            public float H;
            /// <summary>
            /// DrawSegs adds X to MarginLeft. Text ops are positioned from MarginLeft and ContentW
            /// by Align.
            /// </summary>
            public float X;
            public float W;
            /// <summary>
            /// Align is only read for Title and Sign ops.
            /// </summary>
            public int Align;          // 0 左 1 中 2 右
            /// <summary>
            /// The font is stored by name, size and weight so DrawPage can recreate it on the
            /// printer Graphics.
            /// </summary>
            public string FontName = "";
            public float FontPt;
            public bool Bold;
            public string Text = "";
            /// <summary>
            /// Segs stays null for Title and Sign ops, and Text stays empty for Body and Note ops.
            /// </summary>
            public List<Seg> Segs;
        }

        /// <summary>排版结果：全部指令与分页信息。</summary>
        public sealed class Layout
        {
            public List<Op> Ops = new List<Op>();
            public float Total;
            public float ContentW;
            public float PageH;
            public float MarginTop;
            public int Pages = 1;
            /// <summary>
            /// The page is numbered from 1 and ignores the row's own height. With PageH 700.16, an
            /// op at Y 750 gives floor(1.07) + 1 = 2.
            /// </summary>
            public int PageOf(Op op) { return (int)Math.Floor(op.Y / PageH) + 1; }
        }

        private static StringFormat MakeFormat()
        {
            // The typographic format adds no padding, so the measured widths of consecutive
            // segments add up to the drawn line width.
            StringFormat f = new StringFormat(StringFormat.GenericTypographic);
            // Without this flag, trailing spaces measure zero and a lone " " token would take no
            // width.
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            f.Trimming = StringTrimming.None;
            f.Alignment = StringAlignment.Near;
            f.LineAlignment = StringAlignment.Near;
            return f;
        }
        /// <summary>
        /// One shared format object is used for all measuring and drawing.
        /// </summary>
        private static readonly StringFormat Sf = MakeFormat();

        /// <summary>测量文本宽度（GraphicsUnit.Point 下）。</summary>
        private static float Measure(Graphics g, string text, Font font)
        {
            if (text == null || text == "") return 0;
            // The huge layout box keeps MeasureString from wrapping, so the width is that of a
            // single line.
            SizeF s = g.MeasureString(text, font, new SizeF(100000, 100000), Sf);
            return s.Width;
        }

        /// <summary>
        /// 把一行片段按宽度贪心折成多行。
        /// 英文/数字/链接等连续字符作为一个令牌不拆；行首的半角空格丢弃。
        /// </summary>
        private static List<List<Seg>> Wrap(Graphics g, List<Seg> segs, Font font, float maxWidth)
        {
            // Greedy wrap: tokens are added to the current row until the next one would pass
            // maxWidth.
            List<List<Seg>> lines = new List<List<Seg>>();
            List<Seg> cur = new List<Seg>();
            float curW = 0;

            // 数字/英文等连续字符成一个令牌，其余每字一个令牌
            List<Seg> tokens = SplitTokens(segs);

            for (int ti = 0; ti < tokens.Count; ti++)
            {
                Seg t = tokens[ti];
                float tw = Measure(g, t.Text, font);
                // A row is closed only if it already holds something. A single token wider than
                // maxWidth, such as a long number or link, stays whole on its own row and runs
                // past the width.
                if (curW + tw > maxWidth && cur.Count > 0)
                {
                    lines.Add(cur); cur = new List<Seg>(); curW = 0;
                }
                // 行首的空格丢弃
                if (cur.Count == 0 && t.Text == " ") continue;
                cur.Add(t); curW += tw;
            }
            // At least one row is returned even for empty input, so every logical line takes one
            // row of height.
            if (cur.Count > 0 || lines.Count == 0) lines.Add(cur);
            return lines;
        }

        /// <summary>
        /// 把片段分成逻辑令牌：
        /// 英文字母、数字与 . - / : % 的连续串为一个整体，
        /// 其余字符按字切，以保持按字换行的能力。
        /// </summary>
        private static List<Seg> SplitTokens(List<Seg> segs)
        {
            // Tokens never cross segment borders, and each copies its segment's Underline and
            // Invisible flags. Wrapping therefore keeps the styling.
            List<Seg> result = new List<Seg>();
            foreach (Seg s in segs)
            {
                string txt = s.Text;
                int i = 0;
                while (i < txt.Length)
                {
                    char c = txt[i];
                    // Word characters are ASCII letters, digits and . - / : %, so "金额12.50元"
                    // splits into "金", "额", "12.50", "元".
                    bool isWord = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                                  || c == '.' || c == '-' || c == '/' || c == ':' || c == '%';
                    if (isWord)
                    {
                        int start = i;
                        // Leaves i on the first non-word character, and the outer loop resumes
                        // from there without incrementing.
                        for (; i < txt.Length; i++)
                        {
                            char cc = txt[i];
                            bool stillWord = (cc >= '0' && cc <= '9') || (cc >= 'a' && cc <= 'z') || (cc >= 'A' && cc <= 'Z')
                                      || cc == '.' || cc == '-' || cc == '/' || cc == ':' || cc == '%';
                            if (!stillWord) break;
                        }
                        Seg tk = new Seg();
                        tk.Text = txt.Substring(start, i - start);
                        tk.Underline = s.Underline; tk.Invisible = s.Invisible;
                        result.Add(tk);
                    }
                    else
                    {
                        Seg tk = new Seg();
                        tk.Text = c.ToString();
                        tk.Underline = s.Underline; tk.Invisible = s.Invisible;
                        result.Add(tk);
                        i++;
                    }
                }
            }
            return result;
        }

        // ===================== 排版：把文档折成行并计算页数 =====================
        /// <summary>把文档排成指令序列（标题、正文、落款、附注），并算出总页数。</summary>
        public static Layout Build(Graphics g, Doc doc, bool drawTitle)
        {
            // The layout stores ContentH as its PageH, so page math is done on the content area,
            // not the sheet.
            Layout lay = new Layout();
            lay.ContentW = ContentW;
            lay.PageH = ContentH;
            lay.MarginTop = MarginTop;
            string fontName = FontNameOf(doc.FontFamily);
            // Doc sizes are in pixels and become points × 0.75, so a 16px body font is 12pt and a
            // 24px title is 18pt.
            float titlePt = Pt(doc.TitleFont);
            float bodyPt = Pt(doc.BodyFont);
            float signPt = Pt(doc.SignFont);
            float notePt = Pt(doc.NoteFont);
            float y = 0;
            // These fonts are only used for measuring and are disposed when Build ends. DrawPage
            // builds its own from each Op.
            using (Font titleFont = MakeFont(fontName, titlePt, true))
            using (Font bodyFont = MakeFont(fontName, bodyPt, false))
            using (Font signFont = MakeFont(fontName, signPt, false))
            using (Font noteFont = MakeFont(fontName, notePt, false))
            {
                // 标题
                if (drawTitle && doc.Title != "")
                {
                    // The title row is the bold font's line height plus a 19.5pt (26px) gap before
                    // the body.
                    float th = titleFont.GetHeight(g) + 19.5f;
                    Op op = new Op();
                    op.Kind = OpKind.Title;
                    op.Y = y; op.H = th; op.X = 0; op.W = ContentW;
                    op.Align = 1;
                    op.FontName = fontName; op.FontPt = titlePt; op.Bold = true;
                    op.Text = doc.Title;
                    lay.Ops.Add(op);
                    y += th;
                }

                // 正文
                float lineH = Pt(doc.LineHeight);
                float minH = bodyFont.GetHeight(g);
                if (lineH < minH) lineH = minH;
                List<DocLine> lines = doc.BuildLines();
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Empty)
                    {
                        Op op = new Op();
                        op.Kind = OpKind.Body;
                        op.Y = y; op.H = lineH; op.X = 0; op.W = ContentW;
                        op.FontName = fontName; op.FontPt = bodyPt;
                        op.Segs = new List<Seg>();
                        lay.Ops.Add(op);
                        y += lineH;
                    }
                    else
                    {
                        // Each wrapped row becomes its own Body op and moves y down by one row
                        // height.
                        List<List<Seg>> wrapped = Wrap(g, lines[i].Segs, bodyFont, ContentW);
                        for (int k = 0; k < wrapped.Count; k++)
                        {
                            Op op = new Op();
                            op.Kind = OpKind.Body;
                            op.Y = y; op.H = lineH; op.X = 0; op.W = ContentW;
                            op.FontName = fontName; op.FontPt = bodyPt;
                            op.Segs = wrapped[k];
                            lay.Ops.Add(op);
                            y += lineH;
                        }
                    }
                }

                // 落款
                y += Pt(doc.SignGapPx);
                // The signature row height is the larger of the configured line and the font's
                // real height.
                float signH = Math.Max(Pt(doc.SignLine), signFont.GetHeight(g));
                // A single signature is right-aligned. In dual mode the first block is
                // left-aligned and a second block goes on the right.
                int signAlign = doc.Dual ? 0 : 2;
                float signTop = y;                  // 双落款时右块与左块同一行起
                // Each call skips empty text without moving y, so missing lines close up.
                单行(doc.Sign1, ref y, signH, signPt, fontName, signAlign, 0, ContentW, lay, signFont, g);
                单行(doc.Sign1Extra, ref y, signH, signPt, fontName, signAlign, 0, ContentW, lay, signFont, g);
                单行(doc.DateText, ref y, signH, signPt, fontName, signAlign, 0, ContentW, lay, signFont, g);
                if (doc.Dual)
                {
                    // The right block starts at the same Y as the left one. With ContentW 470.56
                    // it starts at x 259.28 and is 211.28 wide.
                    float y2 = signTop;
                    float x2 = ContentW / 2 + 24;
                    float w2 = ContentW / 2 - 24;
                    单行(doc.Sign2, ref y2, signH, signPt, fontName, 2, x2, w2, lay, signFont, g);
                    单行(doc.DateText, ref y2, signH, signPt, fontName, 2, x2, w2, lay, signFont, g);
                    // The cursor continues below whichever block ends lower, so the note never
                    // overlaps either block.
                    if (y2 > y) y = y2;             // 左块没有落款时右块更长，附注接在长的那块下面
                }

                // 附注
                if (doc.SignNote != "")
                {
                    // The note starts 13.5pt (18px) below the signature, and each note row is 1.9
                    // × its font size, so a 12pt note gets 22.8pt rows.
                    y += 13.5f;
                    float noteH = notePt * 1.9f;
                    // CRLF and CR are folded to LF before splitting. Every note line is wrapped on
                    // its own, and an empty note line still takes one row.
                    string[] noteLines = doc.SignNote.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                    for (int i = 0; i < noteLines.Length; i++)
                    {
                        List<Seg> one = new List<Seg>();
                        Seg s = new Seg();
                        s.Text = noteLines[i];
                        one.Add(s);
                        List<List<Seg>> wrapped = Wrap(g, one, noteFont, ContentW);
                        for (int k = 0; k < wrapped.Count; k++)
                        {
                            Op op = new Op();
                            op.Kind = OpKind.Note;
                            op.Y = y; op.H = noteH; op.X = 0; op.W = ContentW;
                            op.FontName = fontName; op.FontPt = notePt;
                            op.Segs = wrapped[k];
                            lay.Ops.Add(op);
                            y += noteH;
                        }
                    }
                }
            }
            lay.Total = y;
            // The page count is the total height over the content height, rounded up and at least
            // 1. Y 750 gives ceil(1.07) = 2, and an empty layout gives 1.
            lay.Pages = Math.Max(1, (int)Math.Ceiling(y / ContentH));
            return lay;
        }

        /// <summary>
        /// World units follow the Graphics transform. Under the callers' scale of dpi/72 per unit,
        /// the size is in points.
        /// </summary>
        private static Font MakeFont(string name, float pt, bool bold)
        {
            // Sizes below 1 are raised to 1. If the named font cannot be created, a generic serif
            // of the same size and style is used.
            if (pt < 1) pt = 1;
            FontStyle style = bold ? FontStyle.Bold : FontStyle.Regular;
            try { return new Font(name, pt, style, GraphicsUnit.World); }
            catch (Exception) { return new Font(FontFamily.GenericSerif, pt, style, GraphicsUnit.World); }
        }

        /// <summary>追加一条单行落款指令；空文本不占行。</summary>
        private static void 单行(string text, ref float y, float h, float pt, string font, int align, float x, float w, Layout lay, Font f, Graphics g)
        {
            // Empty signature text adds no op and leaves y unchanged.
            if (text == null || text == "") return;
            Op op = new Op();
            op.Kind = OpKind.Sign;
            op.Y = y; op.H = h; op.X = x; op.W = w;
            op.Align = align;
            op.FontName = font; op.FontPt = pt;
            op.Text = text;
            lay.Ops.Add(op);
            // y is passed by ref so consecutive calls stack rows under one another.
            y = y + h;
        }

        /// <summary>绘制第 pageIndex 页（从 1 开始）。</summary>
        public static void DrawPage(Graphics g, Doc doc, Layout lay, int pageIndex, bool 画下划线)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // top is where the page starts in running Y, so page 2 starts at 700.16.
            float top = (pageIndex - 1) * ContentH;
            using (Pen pen = new Pen(Color.Black, Math.Max(0.6f, PxToPt)))
            {
                foreach (Op op in lay.Ops)
                {
                    // The window is shifted up by half a point. An op at Y 699.8 is drawn on page
                    // 2, because 699.8 ≥ 700.16 − 0.5. Ops are never split, so a row starting near
                    // the bottom is drawn whole even if it runs into the margin.
                    if (op.Y < top - 0.5f || op.Y >= top + ContentH - 0.5f) continue;
                    // Moves running Y onto the sheet by removing the page start and adding the top
                    // margin.
                    float dy = MarginTop + (op.Y - top);
                    // A font is created and disposed for each op from its stored name, size and
                    // weight.
                    using (Font font = MakeFont(op.FontName, op.FontPt, op.Bold))
                    {
                        if (op.Kind == OpKind.Body || op.Kind == OpKind.Note)
                        {
                            DrawSegs(g, op, font, dy, pen, 画下划线);
                            continue;
                        }
                        // Title and Sign text is measured so the line can be centred or
                        // right-aligned inside the content width.
                        float tw = Measure(g, op.Text, font);
                        float x = MarginLeft;
                        if (op.Align == 1) x = MarginLeft + (ContentW - tw) / 2;
                        else if (op.Align == 2) x = MarginLeft + ContentW - tw;
                        g.DrawString(op.Text, font, Brushes.Black, x, dy, Sf);
                    }
                }
            }
        }

        private static void DrawSegs(Graphics g, Op op, Font f, float dy, Pen pen, bool 画下划线)
        {
            // The text is centred vertically in the row. With a 24pt row and a 14pt font line, ty
            // is dy + 5.
            float x = MarginLeft + op.X;
            float ty = dy + (op.H - f.GetHeight(g)) / 2;
            // If the font is taller than the row, the text starts at the row top instead of above
            // it.
            if (ty < dy) ty = dy;
            foreach (Seg s in op.Segs)
            {
                float w = Measure(g, s.Text, f);
                // Invisible segments are not drawn but still move x below, so an unfilled
                // placeholder leaves a blank gap as wide as its key text.
                if (!s.Invisible)
                {
                    g.DrawString(s.Text, f, Brushes.Black, x, ty, Sf);
                    if (s.Underline && 画下划线)
                    {
                        // The underline is drawn 1.5pt above the bottom of the font's line height
                        // and spans exactly the segment's measured width.
                        float ly = ty + f.GetHeight(g) - 1.5f;
                        g.DrawLine(pen, x, ly, x + w, ly);
                    }
                }
                // Each segment starts where the previous one's measured width ended, so mixed
                // styles on one row join without gaps.
                x += w;
            }
        }

        /// <summary>
        /// 已处理的一份文档（含数值填充与下划线标记、手工正文编辑）。
        /// </summary>
        public sealed class Doc
        {
            public int Id;
            public string Name = "";
            public string Category = "";
            public string Title = "";
            public string FontFamily = "";
            /// <summary>
            /// These layout values are in pixels and are converted to points in Build.
            /// </summary>
            public int BodyFont = 16;
            public int LineHeight = 32;
            public int SignFont = 16;
            public int SignLine = 32;
            public int NoteFont = 16;
            public int TitleFont = 24;
            public int SignGapLines = 2;
            public int SignGapPx = 64;
            // —— 版式参数下限 ——
            private const int 最小字号 = 8;
            private const int 最小行高 = 8;
            /// <summary>
            /// Underline is the document-wide switch that AppendFor reads for every filled value.
            /// </summary>
            public bool Underline = true;
            public string Sign1 = "";
            public string Sign1Extra = "";
            public string Sign2 = "";
            public string SignNote = "";
            public string DateText = "";
            public bool Dual = false;
            /// <summary>
            /// Content holds the body text with {{key}} placeholders that BuildLines expands from
            /// Values.
            /// </summary>
            public string Content = "";                     // 含变量，可经"编辑正文"改
            public Dictionary<string, string> Values = new Dictionary<string, string>();

            /// <summary>
            /// Values for these keys are never underlined and are inserted without whitespace
            /// cleanup.
            /// </summary>
            public static readonly string[] NoUnderlineKeys = { "日期", "开始日期", "结束日期",
                "大写日期", "省市区划", "乡镇", "村名", "政府名称", "党支部" };

            /// <summary>由解析后的数据字典组装。</summary>
            public static Doc From(Dictionary<string, object> data, string 手工正文)
            {
                Doc d = new Doc();
                // The template part supplies text and flags, the layout part supplies sizes, and
                // the values part fills placeholders.
                Dictionary<string, object> tpl = Json.Sub(data, "template");
                Dictionary<string, object> lay = Json.Sub(data, "layout");
                d.Id = Json.GetInt(tpl, "id", 0);
                d.Name = Json.Get(tpl, "name");
                d.Category = Json.Get(tpl, "category");
                // Any non-null manual body replaces the template content, even an empty one.
                d.Content = 手工正文 == null ? Json.Get(tpl, "content") : 手工正文;
                d.FontFamily = Json.Get(tpl, "font_family");
                d.BodyFont = Json.GetInt(lay, "字号", 16);
                d.LineHeight = Json.GetInt(lay, "行高", 32);
                // Signature and note defaults come from the body font as read, so body 18 gives a
                // signature font of 18 and a signature line of 36.
                d.SignFont = Json.GetInt(lay, "落款字号", d.BodyFont);
                d.SignLine = Json.GetInt(lay, "落款行高", d.BodyFont * 2);
                d.NoteFont = Json.GetInt(lay, "附注字号", d.BodyFont);
                d.TitleFont = Json.GetInt(lay, "标题字号", 24);
                d.SignGapLines = Json.GetInt(lay, "落款间距", 2);
                // The default gap uses the raw line height, because it is read before the numbers
                // are corrected.
                d.SignGapPx = Json.GetInt(lay, "间距像素", d.LineHeight * 2);
                // Correction runs after all sizes are read, so it sees every value at once.
                归一版式(d);
                // Dual signatures are on only when the flag is exactly 1.
                d.Dual = Json.GetInt(tpl, "sign2_enabled", 0) == 1;
                d.Title = Json.Get(tpl, "title");
                if (d.Title == "")
                {
                    // 无标题时按分类取标准标题，再退回模板名
                    string bt = Doc.CategoryTitle(d.Category);
                    // With no template title, a known category supplies it. Otherwise the template
                    // name is used.
                    if (bt != "") d.Title = bt; else d.Title = d.Name;
                }
                Dictionary<string, object> vs = Json.Sub(data, "values");
                // All values are kept as strings, so placeholder lookup works on text only.
                foreach (KeyValuePair<string, object> kv in vs) d.Values[kv.Key] = Json.Str(kv.Value);
                // 日期空白或填充，并应用下划线标记规则
                {
                    bool dateMode = Json.GetInt(tpl, "date_mode", 0) == 1;
                    // In date mode the 日期 value is used, or empty if absent. Otherwise a fill-in
                    // blank of full-width spaces is printed.
                    d.DateText = dateMode ? (d.Values.ContainsKey("日期") ? d.Values["日期"] : "") : "　　　　年　　月　　日";
                    int su = Json.GetInt(tpl, "show_underline", -1);
                    // A missing flag (-1) or 1 turns underlining on. Any other value turns it off.
                    d.Underline = (su < 0) || (su == 1);
                    // 落款
                    d.Sign1 = Get(d.Values, "落款");
                    d.Sign1Extra = Get(d.Values, "落款补充");
                    if (d.Sign1 == "") d.Sign1 = Json.Get(tpl, "sign_org");
                    if (d.Sign1Extra == "") d.Sign1Extra = Json.Get(tpl, "sign_extra");
                    // The normalized mark is appended even when Sign1 is empty. In that case the
                    // row is just the bracketed mark.
                    d.Sign1 = d.Sign1 + NormalizeMark(Json.Get(tpl, "sign_mark"));
                    if (d.Dual)
                    {
                        string org2 = Json.Get(tpl, "sign2_org");
                        // The second signer falls back to the 政府名称 value when the template names
                        // none.
                        if (org2 == "") org2 = Get(d.Values, "政府名称");
                        d.Sign2 = org2 + NormalizeMark(Json.Get(tpl, "sign2_mark"));
                    }
                    d.SignNote = Json.Get(tpl, "sign_note");
                }
                return d;
            }

            /// <summary> 按分类生成标准标题。 </summary>
            private static string CategoryTitle(string 分类)
            {
                // Only these six categories map to a title, each to itself. Anything else returns
                // empty so the caller uses the template name.
                if (分类 == "证明") return "证明";
                if (分类 == "合同") return "合同";
                if (分类 == "协议") return "协议";
                if (分类 == "承诺书") return "承诺书";
                if (分类 == "申请书") return "申请书";
                if (分类 == "通知书") return "通知书";
                return "";
            }

            /// <summary> 印章标记规格化：
            /// 已带中/英文括号的取括号内 1~12 字，统一为全角括号；
            /// 没括号的 1~12 字补全角括号；其余返回空串。
            /// 空输入保持为空（调用方据此不打印标记）。
            /// </summary>
            private static string NormalizeMark(string mark)
            {
                // For example, "(公章)" and "公章" both become "（公章）", a 13-character mark becomes "",
                // and "((公章))" becomes "" because its inner text still holds a bracket.
                string m = (mark == null ? "" : mark).Trim();
                if (m == "") return "";
                // 已有括号的 中/英 先剥
                string inner = m;
                bool hadBracket = false;
                if (inner.StartsWith("（") || inner.StartsWith("("))
                {
                    if (inner.EndsWith("）") || inner.EndsWith(")"))
                    {
                        // Brackets are stripped only when both ends are present, and half-width
                        // and full-width ends may be mixed. "()" leaves an empty inner part, which
                        // gives "".
                        inner = inner.Substring(1, inner.Length - 2);
                        hadBracket = true;
                    }
                }

                // 有过括号 -> 按内容判断
                if (hadBracket)
                {
                    return (inner.Length >= 1 && inner.Length <= 12 && inner.IndexOf('（') < 0 && inner.IndexOf('(') < 0)
                        ? "（" + inner + "）" : "";
                }
                // 没括号：1~12 字一概补（）
                return (m.Length >= 1 && m.Length <= 12) ? "（" + m + "）" : "";
            }

            private static string Get(Dictionary<string, string> d, string k) { return d.ContainsKey(k) ? d[k] : ""; }

            /// <summary> 版式参数容错：过小的字号/行高回退为默认值，间距不为负。</summary>
            private static void 归一版式(Doc d)
            {
                // The body font is fixed first so the values derived from it use the corrected
                // size. A body of 6 and line height of 4 become 16 and 32.
                if (d.BodyFont < 最小字号)  d.BodyFont = 16;
                if (d.LineHeight < 最小行高) d.LineHeight = d.BodyFont * 2;
                if (d.SignFont < 最小字号)  d.SignFont = d.BodyFont;
                if (d.NoteFont < 最小字号)  d.NoteFont = d.BodyFont;
                if (d.TitleFont < 最小字号) d.TitleFont = 24;
                // The signature line falls back to twice the already-corrected signature font.
                if (d.SignLine < 最小行高)  d.SignLine = d.SignFont * 2;
                if (d.SignGapPx < 0) d.SignGapPx = 0;
            }

            /// <summary>正文行构建：保留换行；每行内按"下划线变量"分片；缺/空金额大写自动从相关金额算出。</summary>
            public List<DocLine> BuildLines()
            {
                List<DocLine> lines = new List<DocLine>();
                // Single spaces that hug placeholders are removed before splitting, so they never
                // reach the output.
                string t = StripVarSpaces(Content == null ? "" : Content);
                string[] raw = t.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                for (int i = 0; i < raw.Length; i++)
                {
                    DocLine dl = new DocLine();
                    string s = raw[i];
                    // Whitespace-only lines become empty rows rather than being dropped, so blank
                    // lines keep their height.
                    if (s.Trim() == "") { dl.Empty = true; lines.Add(dl); continue; }
                    // 扫描 {{变量}}
                    int pos = 0;
                    while (pos < s.Length)
                    {
                        // Scanning is ordinal and left to right. "共{{金额}}元" with 金额 = "100" gives
                        // "共", an underlined "100", and "元".
                        int open = s.IndexOf("{{", pos, StringComparison.Ordinal);
                        if (open < 0) { dl.Add(s.Substring(pos), false, false); break; }
                        int close = s.IndexOf("}}", open + 2, StringComparison.Ordinal);
                        // An unclosed "{{" is kept as literal text together with the rest of the
                        // line.
                        if (close < 0) { dl.Add(s.Substring(pos), false, false); break; }
                        if (open > pos) dl.Add(s.Substring(pos, open - pos), false, false);
                        // The key is trimmed, so "{{ 金额 }}" looks up "金额".
                        string key = s.Substring(open + 2, close - open - 2).Trim();
                        Append ap = AppendFor(dl, key);
                        dl.Add(ap.Text, ap.Underline, ap.Invisible);
                        pos = close + 2;
                    }
                    lines.Add(dl);
                }
                return lines;
            }

            // 变量填充规则：
            // ① {{X大写}} 未填且来源金额有效 => 填入金额的汉字大写，加下划线
            // ② {{X}} 已填 => 清理空白后填入，按规则加下划线
            // ③ {{X}} 未填或只有空白 => 键名占位但不可见
            public static string AmountSource(string key)
            {
                // 金额大写 -> 金额；租金大写 -> 租金；违约金大写 -> 违约金
                if (key == "金额大写") return "金额";
                // Only these three uppercase keys have a source amount. Every other key returns
                // null and skips rule ①.
                if (key == "租金大写") return "租金";
                if (key == "违约金大写") return "违约金";
                return null;
            }

            /// <summary>给一个 {{变量}} 生成片段。</summary>
            private Append AppendFor(DocLine line, string key)
            {
                Append a = new Append();
                string v = Get(Values, key);
                // ① 只有当值为空时判断是否为大写金额变量
                if (v.Trim() == "")
                {
                    string srcKey = AmountSource(key);
                    if (srcKey != null)
                    {
                        // AmountToChinese returns "" for a missing, unparsable or negative source,
                        // and then the key falls through to rule ③.
                        string ch = AmountToChinese(Get(Values, srcKey));
                        if (ch != "") { a.Text = ch; a.Underline = Underline && !IsNoUnderline(key); return a; }
                    }
                }
                // ② 已填
                if (v.Trim() != "")
                {
                    // Excluded keys keep their raw value, including inner and outer spacing.
                    if (IsNoUnderline(key)) { a.Text = v; a.Underline = false; return a; }
                    // 去掉首尾空白，连续空白合并为一个半角空格
                    string cleaned = v.Trim().Trim('\u3000', '\u00A0', '\uFEFF');
                    cleaned = Regex.Replace(cleaned, "[\\s\u3000\u00A0]+", " ");
                    // 全空 = 填了但无有效字符，行为与 ③ 一致
                    if (cleaned == "") { a.Text = key; a.Invisible = true; return a; }
                    a.Text = cleaned; a.Underline = Underline; return a;
                }
                // ③ 未填
                a.Text = key; a.Invisible = true; return a;
            }

            private static bool IsNoUnderline(string key)
            {
                for (int i = 0; i < NoUnderlineKeys.Length; i++)
                {
                    // Matching is exact and case-sensitive against the fixed list.
                    if (NoUnderlineKeys[i] == key) return true;
                }
                return false;
            }

            /// <summary>
            /// 去掉紧贴变量两侧、夹在文字与 {{键}} 之间的单个空格（半角/全角/不换行空格），
            /// 其余空格保留。
            /// </summary>
            private static string StripVarSpaces(string s)
            {
                // Removes one space only when it sits between a non-space character and {{, or
                // between }} and a non-space character. "金额 {{金额}} 元" becomes "金额{{金额}}元", and
                // "{{a}} {{b}}" becomes "{{a}}{{b}}". In "  {{x}}" the second space follows
                // another space, so both are kept.
                if (s == "") return s;
                StringBuilder sb = new StringBuilder(s.Length);
                int n = s.Length;
                for (int i = 0; i < n; i++)
                {
                    char c = s[i];
                    if (c == ' ' || c == '\u3000' || c == '\u00A0')
                    {
                        bool afterVar = i >= 2 && s[i - 1] == '}' && s[i - 2] == '}';
                        bool beforeVar = i + 2 < n && s[i + 1] == '{' && s[i + 2] == '{';
                        bool textBefore = i > 0 && s[i - 1] != ' ' && s[i - 1] != '\u3000' && s[i - 1] != '\u00A0' && s[i - 1] != '\t';
                        bool textAfter = i + 1 < n && s[i + 1] != ' ' && s[i + 1] != '\u3000' && s[i + 1] != '\u00A0' && s[i + 1] != '\t';
                        if ((beforeVar && textBefore) || (afterVar && textAfter)) continue;
                    }
                    sb.Append(c);
                }
                return sb.ToString();
            }

            /// <summary>
            /// AppendFor uses this to return a placeholder's text, underline flag and visibility
            /// flag together.
            /// </summary>
            private sealed class Append { public string Text = ""; public bool Underline = false; public bool Invisible = false; }
        }
    }
}
