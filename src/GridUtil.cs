/*
 * Lays out, styles and exports WinForms DataGridView tables. Style sets colors, sizes and
 * read-only full-row selection, then attaches a border painter and a hover highlight. The per-grid
 * state for those two lives in static collections keyed by the grid and is dropped when the grid
 * is disposed. Fit sets each visible column's width from its header and first 300 rows within a
 * range, then spreads leftover horizontal space over columns still below the maximum. Export and
 * Rows turn cell values into strings, and Export writes them to an xlsx file the user picks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Talvira
{
public static class GridUtil
{
    /// <summary>每一格里文字以外多占的宽度。</summary>
    public const int CellPadding = 22;
    /// <summary>
    /// Default bounds Fit uses for every column width; callers can pass other bounds.
    /// </summary>
    public const int MinWidth = 64;
    public const int MaxWidth = 360;
    /// <summary>表头和每一列都居中，并关掉列排序。</summary>
    public static void Center(DataGridView g)
    {
        g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // Besides centering, every column is made not sortable, so clicking a header no longer
        // reorders rows.
        foreach (DataGridViewColumn c in g.Columns)
        {
            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
        }
    }

    /// <summary>把指定名字的列改成左对齐，左右各留 8 的内边距。</summary>
    public static void LeftAlign(DataGridView g, string columnName)
    {
        // Every column whose Name matches is changed; if none matches, the grid is left as it is.
        foreach (DataGridViewColumn c in g.Columns)
            if (c.Name == columnName)
            {
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                c.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            }
    }

    /// <summary>每一列按表头和前 300 行内容里最宽的那个定宽度，限在最小宽和最大宽之间；
    /// 定完后再把剩下的横向空间分给还没到上限的列。</summary>
    public static void Fit(DataGridView g, int 最小宽 = MinWidth, int 最大宽 = MaxWidth)
    {
        if (g.Columns.Count == 0) return;
        // Layout is suspended while widths change and resumed before spreading the spare width, so
        // that step reads the settled widths.
        g.SuspendLayout();
        Font 头 = g.ColumnHeadersDefaultCellStyle.Font ?? g.Font;
        Font 格 = g.DefaultCellStyle.Font ?? g.Font;
        for (int c = 0; c < g.Columns.Count; c++)
        {
            DataGridViewColumn col = g.Columns[c];
            // Hidden columns keep their width and are also skipped when spare width is shared out.
            if (!col.Visible) continue;
            int 列宽 = 表头宽度(g, col, 头);
            // Only the first 300 rows are measured, so a wider value further down is clipped.
            int 行数 = Math.Min(g.Rows.Count, 300);
            for (int r = 0; r < 行数; r++)
            {
                object v = g.Rows[r].Cells[c].Value;
                string s = v == null ? "" : v.ToString();
                // Empty cells are skipped, so they never widen a column to the padding alone.
                if (s == "") continue;
                int w = TextRenderer.MeasureText(s, 格).Width + CellPadding;
                if (w > 列宽) 列宽 = w;
                // Once a value reaches the maximum, the rest of the rows can't change the clamped
                // result, so measuring stops.
                if (列宽 >= 最大宽) break;
            }
            if (列宽 < 最小宽) 列宽 = 最小宽;
            if (列宽 > 最大宽) 列宽 = 最大宽;
            col.Width = 列宽;
            // After clamping, the width is at least the minimum, so this normally sets the minimum
            // the user can drag the column down to.
            col.MinimumWidth = Math.Min(列宽, 最小宽);
        }
        g.ResumeLayout();
        铺满(g, 最大宽);
    }

    /// <summary>表头里的「\n」是手动换行，按换行后最宽的那一行量。</summary>
    private static int 表头宽度(DataGridView g, DataGridViewColumn col, Font f)
    {
        string h = (col.HeaderText ?? "").Replace("\n", "");
        // A header of only line breaks gets the class's MinWidth constant, not the minimum passed
        // to Fit.
        if (h == "") return MinWidth;
        string[] 行 = (col.HeaderText ?? "").Split('\n');
        int 最宽 = 0;
        for (int i = 0; i < 行.Length; i++)
        {
            int w = TextRenderer.MeasureText(行[i], f).Width;
            if (w > 最宽) 最宽 = w;
        }
        // Example: if the widest header line measures 100, the result is 100 + 22 + 8 = 130.
        return 最宽 + CellPadding + 8;
    }

    /// <summary>统一表格的配色、表头和行高，设成只读、整行选中，再挂上四周描边和悬停高亮。</summary>
    public static void Style(DataGridView g)
    {
        //   ① 关掉系统默认的表头配色
        g.EnableHeadersVisualStyles = false;
        g.BorderStyle = BorderStyle.None;
        g.BackgroundColor = Ui.CardBg;
        g.GridColor = Ui.GridLine;
        g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        g.AdvancedColumnHeadersBorderStyle.All = DataGridViewAdvancedCellBorderStyle.Single;
        g.AdvancedRowHeadersBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
        // Ui.美化滚动条 is called on the grid before the header height and row heights below are set.
        Ui.美化滚动条(g);

        //   ② 表头高度和行高
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.ColumnHeadersHeight = 42;
        g.RowTemplate.Height = 38;
        g.RowHeadersVisible = false;

        //   ③ 只读、整行选中
        g.AllowUserToAddRows = false;
        g.AllowUserToDeleteRows = false;
        g.AllowUserToResizeRows = false;
        g.MultiSelect = true;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.ReadOnly = true;

        //   ④ 表头配色
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        g.ColumnHeadersDefaultCellStyle.BackColor = Ui.HeadBg;
        g.ColumnHeadersDefaultCellStyle.ForeColor = Ui.TextMain;
        g.ColumnHeadersDefaultCellStyle.Font = Ui.FBold;
        g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        g.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 4, 0);

        //   ⑤ 单元格配色
        g.DefaultCellStyle.BackColor = Ui.CardBg;
        g.DefaultCellStyle.ForeColor = Ui.TextMain;
        g.DefaultCellStyle.SelectionBackColor = Ui.GridSelBg;
        g.DefaultCellStyle.SelectionForeColor = Ui.GridSelFg;
        g.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        g.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        g.DefaultCellStyle.Padding = new Padding(2, 0, 2, 0);
        g.AlternatingRowsDefaultCellStyle.BackColor = Ui.GridAlt;
        // Both hooks guard against attaching twice, so Style can be called again on the same grid.
        挂描边(g);
        挂悬停(g);
    }

    /// <summary>在 Paint 里给表格四周画一圈浅色描边，每张表只挂一次。</summary>
    private static readonly List<DataGridView> _描边过的 = new List<DataGridView>();
    private static void 挂描边(DataGridView g)
    {
        // Without this guard, each repeated Style call would add another Paint handler and draw
        // the border again.
        if (_描边过的.Contains(g)) return;
        _描边过的.Add(g);
        g.Paint += delegate(object s, PaintEventArgs e)
        {
            using (Pen p = new Pen(Ui.BorderSoft))
                e.Graphics.DrawRectangle(p, 0, 0, g.Width - 1, g.Height - 1);
        };
        // Removing the grid on dispose stops the static list from keeping disposed grids alive.
        g.Disposed += delegate { _描边过的.Remove(g); };
    }

    /// <summary>鼠标挂在哪一行、那一行就换个背景，不用点选。</summary>
    private static readonly Dictionary<DataGridView, int> _悬停行 = new Dictionary<DataGridView, int>();
    private static void 挂悬停(DataGridView g)
    {
        if (_悬停行.ContainsKey(g)) return;
        // -1 means no row is hovered.
        _悬停行[g] = -1;
        g.CellMouseEnter += delegate(object s, DataGridViewCellEventArgs e)
        {
            int 旧 = _悬停行[g];
            // Moving between cells of the same row does nothing, so the highlight isn't reset on
            // every cell.
            if (e.RowIndex == 旧) return;
            还原行(g, 旧);
            _悬停行[g] = e.RowIndex;
            // The new row is first cleared to the grid's own colors, then tinted if its index is
            // valid. Header cells report row -1 and so only clear the old highlight.
            还原行(g, e.RowIndex);
            if (e.RowIndex >= 0 && e.RowIndex < g.Rows.Count)
                g.Rows[e.RowIndex].DefaultCellStyle.BackColor = Ui.RowHover;
        };
        g.MouseLeave += delegate(object s, EventArgs e)
        {
            int 旧 = _悬停行[g];
            还原行(g, 旧);
            _悬停行[g] = -1;
        };
        g.Disposed += delegate { _悬停行.Remove(g); };
    }

    private static void 还原行(DataGridView g, int 行)
    {
        // Indexes outside the current rows are ignored. A hover index left stale after rows are
        // removed does no harm.
        if (行 >= 0 && 行 < g.Rows.Count)
            g.Rows[行].DefaultCellStyle.BackColor = Color.Empty; // 空色 = 回落到列/表格自己的配色
    }

    private static int 可用宽度(DataGridView g)
    {
        int w = g.DisplayRectangle.Width;
        if (会有竖条(g))
        {
            // If a vertical scrollbar is expected, the width is capped at the control width minus
            // the system scrollbar width.
            int 扣除 = g.Width - SystemInformation.VerticalScrollBarWidth;
            if (扣除 < w) w = 扣除;
        }
        return w;
    }

    /// <summary>表头高度加上全部行高超过客户区高度时，就会出现竖向滚动条。</summary>
    private static bool 会有竖条(DataGridView g)
    {
        int 需要 = g.ColumnHeadersHeight;
        // Every row's height is summed on each call, so the cost grows with the row count.
        for (int i = 0; i < g.Rows.Count; i++) 需要 += g.Rows[i].Height;
        return 需要 > g.ClientSize.Height;
    }

    /// <summary>横向铺满：列宽合计比可用宽度小时，把差额按各列当前宽度的比例分给还没到上限的列，
    /// 一轮分不完就再来一轮，直到分完、所有列都到上限或一轮分不出去为止。</summary>
    private static void 铺满(DataGridView g, int 最大宽)
    {
        int 列加 = 0;
        int 可见 = 0;
        for (int c = 0; c < g.Columns.Count; c++)
        {
            DataGridViewColumn col = g.Columns[c];
            if (!col.Visible) continue;
            可见 ++;
            列加 += col.Width;
        }
        if (可见 == 0) return;
        // Two pixels are held back from the available width.
        int 可用 = 可用宽度(g) - 2;
        int 空 = 可用 - 列加;
        if (空 <= 0) return;

        for (int 轮 = 0; 轮 < 40 && 空 > 0; 轮++)
        {
            // 只在还没到上限的列里按宽度比例分摊。
            int 余头 = 0;
            for (int c = 0; c < g.Columns.Count; c++)
            {
                DataGridViewColumn col = g.Columns[c];
                if (!col.Visible || col.Width >= 最大宽) continue;
                余头 += col.Width;
            }
            if (余头 <= 0) return;
            int 补填 = 0;
            for (int c = 0; c < g.Columns.Count; c++)
            {
                DataGridViewColumn col = g.Columns[c];
                if (!col.Visible || col.Width >= 最大宽) continue;
                // The long cast keeps the spare width times the column width from overflowing.
                // Integer division rounds down. Example: 200 spare over widths 100 and 200 gives
                // 66 and 133, leaving 1. The next round gives both columns 0, so the loop ends
                // with 1 pixel unused.
                int 补 = (int)((long)空 * col.Width / 余头);
                // A column is raised only as far as the maximum. Space it can't take stays in the
                // spare amount for the next round, up to 40 rounds.
                if (补 > 最大宽 - col.Width) 补 = 最大宽 - col.Width;
                if (补 <= 0) continue;
                col.Width += 补;
                补填 += 补;
            }
            if (补填 <= 0) return;
            空 -= 补填;
        }
    }

    /// <summary>把表格里可见列的表头和全部行存成 xlsx，由用户选择保存位置。
    /// 成功时返回保存的路径，没有可导出的列、出错或取消时返回空串。</summary>
    public static string Export(DataGridView g, string title, string 建议文件名)
    {
        List<string> 头 = new List<string>();
        List<int> 列 = new List<int>();
        int i;
        for (i = 0; i < g.Columns.Count; i++)
            if (g.Columns[i].Visible) { 头.Add(g.Columns[i].HeaderText.Replace("\n", "").Trim()); 列.Add(i); }
        if (头.Count == 0) { Ui.Warn("这一页没有可导出的列。"); return ""; }

        List<List<string>> 数据 = new List<List<string>>();
        for (i = 0; i < g.Rows.Count; i++)
        {
            List<string> r = new List<string>();
            for (int j = 0; j < 列.Count; j++)
            {
                object v = g.Rows[i].Cells[列[j]].Value;
                r.Add(v == null ? "" : v.ToString());
            }
            数据.Add(r);
        }

        byte[] xlsx;
        // The workbook is built before the dialog opens, so a build failure shows a warning and no
        // file dialog appears.
        try { xlsx = Xlsx.Build(title, title, 头, 数据); }
        catch (Exception ex) { Ui.Warn("生成 Excel 失败：" + ex.Message); return ""; }

        using (SaveFileDialog dlg = new SaveFileDialog())
        {
            dlg.Title = "导出为 Excel 表格";
            dlg.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*";
            dlg.FileName = 建议文件名;
            dlg.DefaultExt = "xlsx";
            dlg.AddExtension = true;
            // Cancelling returns an empty string, the same as the failure paths.
            if (dlg.ShowDialog() != DialogResult.OK) return "";
            try { File.WriteAllBytes(dlg.FileName, xlsx); }
            catch (Exception ex) { Ui.Warn("写文件失败：" + ex.Message + "\r\n\r\n多半是这个文件正被 Excel 打开着，关掉再试一次。"); return ""; }
            return dlg.FileName;
        }
    }

    /// <summary>把表格的全部行转成字符串数组，每个数组按列的顺序，空值记为空串。</summary>
    public static List<string[]> Rows(DataGridView g)
    {
        List<string[]> r = new List<string[]>();
        for (int i = 0; i < g.Rows.Count; i++)
        {
            string[] v = new string[g.Columns.Count];
            // Unlike Export, every column is included, visible or not, in collection order.
            for (int c = 0; c < g.Columns.Count; c++)
            {
                object o = g.Rows[i].Cells[c].Value;
                v[c] = o == null ? "" : o.ToString();
            }
            r.Add(v);
        }
        return r;
    }
}
}
