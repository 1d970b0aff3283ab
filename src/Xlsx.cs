/*
 * Builds a single-sheet .xlsx package in memory and returns its bytes. Build first cleans up the
 * sheet name, then writes the worksheet XML with the header row as row 1 and the data rows after
 * it. It then creates seven zip entries, the package parts that reference one another, through 写.
 * 写 encodes each part as UTF-8, and 列名 supplies the column letters for cell references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Talvira
{
    /// <summary>在本机生成 .xlsx：一张工作表，第一行表头，其余每格都按文字写（身份证号不会变成科学计数）。</summary>
    public static class Xlsx
    {
        /// <summary>
        /// Column widths, numbers and formulas are never written; each value becomes an inline
        /// string cell. Rows may have different lengths, since each row only gets as many cells as
        /// its list has.
        /// </summary>
        public static byte[] Build(string sheet, string title, List<string> headers, List<List<string>> rows)
        {
            string 表名 = sheet ?? "";
            // Excel rejects these characters in sheet names, so each one becomes '_', for example
            // "A/B" turns into "A_B".
            foreach (char c in "[]:*?/\\") 表名 = 表名.Replace(c, '_');
            // Excel limits sheet names to 31 characters, so longer names are cut.
            if (表名.Length > 31) 表名 = 表名.Substring(0, 31);
            // A null, empty or whitespace-only name falls back to Sheet1.
            if (表名.Trim() == "") 表名 = "Sheet1";

            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            List<List<string>> all = new List<List<string>>();
            // The header list becomes row 1 and the data rows follow in their given order.
            all.Add(headers);
            all.AddRange(rows);
            for (int i = 0; i < all.Count; i++)
            {
                sb.Append("<row r=\"").Append(i + 1).Append("\">");
                for (int j = 0; j < all[i].Count; j++)
                {
                    // The cell reference joins the column letters and the 1-based row number, for
                    // example column index 2 on row 5 gives "C5".
                    sb.Append("<c r=\"").Append(列名(j)).Append(i + 1).Append("\" t=\"inlineStr\"");
                    // Style index 1 is the bold cellXfs entry in styles.xml, and only the header
                    // row uses it.
                    if (i == 0) sb.Append(" s=\"1\"");
                    // Escape keeps '<', '&' and quotes from breaking the XML. A null cell is
                    // written as empty text, and preserve keeps leading and trailing spaces.
                    sb.Append("><is><t xml:space=\"preserve\">").Append(SecurityElement.Escape(all[i][j] ?? "")).Append("</t></is></c>");
                }
                sb.Append("</row>");
            }
            sb.Append("</sheetData></worksheet>");

            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so that ms stays usable after the archive is disposed.
                // Disposing the archive writes the zip directory, so ms.ToArray has to run after
                // this block ends.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    写(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                        + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                        + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
                        + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                        + "<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/></Types>");
                    写(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
                        + "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/></Relationships>");
                    写(zip, "docProps/core.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">"
                        + "<dc:title>" + SecurityElement.Escape(title ?? "") + "</dc:title></cp:coreProperties>");
                    // The sheet's r:id rId1 must match the rId1 entry in workbook.xml.rels, which
                    // points at worksheets/sheet1.xml.
                    写(zip, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                        + "<sheets><sheet name=\"" + SecurityElement.Escape(表名) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                    写(zip, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                        + "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
                    // cellXfs entry 0 is the plain font and entry 1 the bold one. Both use
                    // built-in number format 49, the text format "@", so Excel keeps typed values
                    // as text as well.
                    写(zip, "xl/styles.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                        + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"宋体\"/></font><font><b/><sz val=\"11\"/><name val=\"宋体\"/></font></fonts>"
                        + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                        + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                        + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                        + "<cellXfs count=\"2\"><xf numFmtId=\"49\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/><xf numFmtId=\"49\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyNumberFormat=\"1\"/></cellXfs></styleSheet>");
                    写(zip, "xl/worksheets/sheet1.xml", sb.ToString());
                }
                // This is reached only after the archive has been disposed, so the bytes form a
                // complete zip.
                return ms.ToArray();
            }
        }

        private static void 写(ZipArchive zip, string name, string xml)
        {
            using (Stream s = zip.CreateEntry(name).Open())
            {
                // UTF8Encoding(false) writes no byte order mark before the XML declaration.
                byte[] b = new UTF8Encoding(false).GetBytes(xml);
                s.Write(b, 0, b.Length);
            }
        }

        // 0 → A，25 → Z，26 → AA
        private static string 列名(int i)
        {
            string s = "";
            // Bijective base 26: for index 27, i becomes 28, (27 % 26) gives 'B' and i becomes 27
            // / 26 = 1, then 'A' is prepended, giving "AB".
            for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }
    }
}
