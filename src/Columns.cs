/*
 * Maps a module name to an ordered list of column specs (field key, header text, width) and turns
 * one server row into the display text for one column key. Of builds each module's list through a
 * switch, reusing shared width constants. Value dispatches on the key: it builds the computed keys
 * _flags and _bound from several raw fields, sends money, area and premium keys through 钱 for
 * grouped two-decimal text, and passes any other key straight through Json.Get. Left marks a fixed
 * set of long-text keys. Callers pair the keys from Of with Value.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Talvira
{
    // 单列的键、表头与列宽。
    public sealed class ColSpec
    {
        /// <summary>
        /// Key is the exact string later handed to Value, so computed keys such as _flags and
        /// _bound must match the checks there.
        /// </summary>
        public string Key;
        public string Title;
        public int Width;
        public ColSpec(string key, string title, int width)
        { Key = key; Title = title; Width = width; }
    }

    // 前端根据模块返回自己的表头/字段名。
    public static class Columns
    {
        // 列宽
        private const int 姓名 = 96;
        /// <summary>
        /// These widths are shared across modules and sometimes across unrelated columns. For
        /// example, 姓名 (96) also sizes party's 党籍状态 and welfare's 月金额 and 供养方式, so changing one
        /// constant resizes every column that borrows it.
        /// </summary>
        private const int 性别 = 62;
        private const int 年龄 = 66;
        private const int 身份证 = 178;
        private const int 小组 = 108;
        private const int 电话 = 124;
        private const int 状态 = 88;
        private const int 类别 = 104;

        /// <summary>
        /// Returns a new list on each call, in the order of the 推 calls. A module matching no case,
        /// including null, reaches no branch and yields an empty list.
        /// </summary>
        public static List<ColSpec> Of(string module)
        {
            List<ColSpec> cols = new List<ColSpec>();
            switch (module)
            {
                case "villager":
                    推(cols, "name", "姓名", 姓名);
                    推(cols, "gender", "性别", 性别);
                    推(cols, "age_text", "年龄", 年龄);
                    推(cols, "id_card", "公民身份号码", 身份证);
                    推(cols, "relation", "与户主关系", 92);
                    推(cols, "household_head", "户主", 姓名);
                    推(cols, "village_group", "村民小组", 小组);
                    推(cols, "phone", "联系电话", 电话);
                    推(cols, "_flags", "身份标记", 168);   // _flags 是计算列，不能靠窄列裁出省略号
                    推(cols, "status", "状态", 状态);
                    break;

                case "party":
                    推(cols, "name", "姓名", 92);
                    推(cols, "gender", "性别", 60);
                    推(cols, "village_group", "村民小组", 106);
                    推(cols, "age_text", "年龄", 年龄);
                    推(cols, "party_status", "身份类别", 类别);
                    推(cols, "party_age_text", "党龄", 70);
                    推(cols, "dues_base", "缴费基数（元）", 116);
                    推(cols, "dues_month", "月应缴（元）", 116);
                    推(cols, "phone", "联系电话", 118);
                    推(cols, "person_status", "户籍状态", 92);
                    推(cols, "status", "党籍状态", 姓名);
                    break;

                case "retired":
                    推(cols, "name", "姓名", 姓名);
                    推(cols, "gender", "性别", 性别);
                    推(cols, "age_text", "年龄", 年龄);
                    推(cols, "id_card", "公民身份号码", 身份证);
                    推(cols, "retired_type", "退役类别", 类别);
                    推(cols, "village_group", "村民小组", 小组);
                    推(cols, "phone", "联系电话", 电话);
                    推(cols, "identity_text", "保障身份", 132);
                    推(cols, "status", "在册状态", 状态);
                    break;

                case "disabled":
                    推(cols, "name", "姓名", 姓名);
                    推(cols, "gender", "性别", 性别);
                    推(cols, "disability_type", "残疾类别", 类别);
                    推(cols, "disability_level", "等级", 70);
                    推(cols, "id_card", "公民身份号码", 身份证);
                    推(cols, "living_subsidy", "生活补贴", 92);
                    推(cols, "nursing_subsidy", "护理补贴", 92);
                    推(cols, "village_group", "村民小组", 小组);
                    推(cols, "identity_text", "保障身份", 132);
                    推(cols, "guardian", "监护人", 92);
                    推(cols, "status", "状态", 状态);
                    break;

                case "welfare":
                    推(cols, "name", "姓名", 姓名);
                    推(cols, "gender", "性别", 性别);
                    推(cols, "category_main", "保障类别", 类别);
                    推(cols, "category_sub", "保障细类", 110);
                    推(cols, "grade", "档次", 年龄);
                    推(cols, "id_card", "公民身份号码", 身份证);
                    推(cols, "member_count", "保障人数", 状态);
                    推(cols, "monthly_amount", "月金额", 姓名);
                    推(cols, "supply_mode", "供养方式", 姓名);
                    推(cols, "village_group", "村民小组", 小组);
                    推(cols, "start_date", "开始享受", 102);
                    推(cols, "status", "状态", 状态);
                    推(cols, "identity_text", "保障身份", 132);
                    break;

                case "bank":
                    推(cols, "name", "姓名", 姓名);
                    推(cols, "gender", "性别", 性别);
                    推(cols, "id_card", "公民身份号码", 身份证);
                    推(cols, "household_head", "户主", 姓名);
                    推(cols, "relation", "与户主关系", 92);
                    推(cols, "village_group", "村民小组", 小组);
                    推(cols, "bank_type", "发卡银行", 132);
                    推(cols, "bank_card", "社保卡号", 168);
                    推(cols, "status", "人员状态", 92);
                    推(cols, "updated_at", "更新时间", 148);
                    break;

                // Both insurance modules fall through to one shared layout.
                case "insurance_wheat":
                case "insurance_corn":
                    推(cols, "name", "被保险人", 100);
                    推(cols, "id_card", "身份证号", 身份证);
                    推(cols, "phone", "联系电话", 118);
                    推(cols, "plot_code", "地块编码", 身份证);
                    推(cols, "plot_area", "地块面积", 92);
                    推(cols, "insured_mu", "保险数量", 92);
                    推(cols, "premium_farmer", "自交保费", 92);
                    推(cols, "bank_card", "银行卡号", 168);
                    推(cols, "bank_name", "开户行", 120);
                    break;

                case "land":
                    推(cols, "name", "承包方", 姓名);
                    推(cols, "id_card", "身份证号", 身份证);
                    推(cols, "plot_code", "地块编码", 身份证);
                    推(cols, "contractor_code", "承包方编码", 身份证);
                    推(cols, "contract_mu", "合同面积", 92);
                    推(cols, "confirmed_mu", "确权面积", 92);
                    推(cols, "measured_mu", "实测面积", 92);
                    // _bound has no raw field of its own; Value builds it in 地块四至, and it is the
                    // only key here that Left treats as a long text column.
                    推(cols, "_bound", "地块四至", 260);
                    break;
            }
            return cols;
        }

        /// <summary>
        /// Appends without checking for duplicate keys, so repeating a 推 line gives two identical
        /// columns.
        /// </summary>
        private static void 推(List<ColSpec> c, string key, string title, int width)
        { c.Add(new ColSpec(key, title, width)); }

        // 把服务器给的行转换成某一列要显示的文本。计算列（身份标记、地块四至）
        // 由多个原始字段在这里合成。
        public static string Value(Dictionary<string, object> row, string key)
        {
            // A null row yields an empty string for every key, including the computed ones.
            if (row == null) { return ""; }
            if (key == "_flags") { return 身份标记(row); }
            if (key == "_bound") { return 地块四至(row); }
            // A count such as "3" becomes "3 人"; an empty value shows "—" instead of a bare unit.
            if (key == "member_count")
            {
                string 人数 = Json.Get(row, key);
                return 人数 != "" ? 人数 + " 人" : "—";
            }
            // For example, a dues_base of "1234.5" displays as "￥1,234.50".
            if (key == "dues_base" || key == "dues_month") { return 钱(row, key, "￥", ""); }
            if (key == "living_subsidy" || key == "nursing_subsidy"
                || key == "monthly_amount" || key == "annual_amount") { return 钱(row, key, "", ""); }
            // 面积带"亩"、保费带"元"，都是 2 位小数加千分位。
            if (key == "plot_area" || key == "insured_mu" || key == "plot_total"
                || key == "contract_mu" || key == "confirmed_mu" || key == "measured_mu")
                { return 钱(row, key, "", " 亩"); }
            // For example, a premium of "12.345" displays as "12.34 元", because 钱 truncates rather
            // than rounds.
            if (key == "premium_farmer" || key == "premium_total")
                { return 钱(row, key, "", " 元"); }
            // Unlike the 钱 branches, no "—" placeholder is substituted here, so an empty value
            // stays empty.
            return Json.Get(row, key);
        }

        // 数值统一显示为 前缀 + 千分位 2 位小数 + 后缀；原始值非数字时原样返回。
        private static string 钱(Dictionary<string, object> row, string key, string 前缀, string 后缀)
        {
            // An empty value becomes "—". A value that does not parse as an invariant-culture
            // float is returned unchanged, so text such as "待定" still shows.
            string raw = Json.Get(row, key);
            if (raw == "") { return "—"; }
            double v; if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                         System.Globalization.CultureInfo.InvariantCulture, out v)) { return raw; }
            // 先格式化成 4 位小数，再截到小数点后 2 位。
            string s = v.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
            int dot = s.IndexOf('.');
            // Keeping dot+3 characters leaves exactly two decimals, so 2.999 goes "2.9990" →
            // "2.99" instead of rounding to 3.00. The four-place format still rounds first, so
            // 2.99996 becomes "3.0000" → 3.00.
            if (dot >= 0) { s = s.Substring(0, Math.Min(s.Length, dot + 3)); }
            double t;
            // If the cut string fails to parse, the original value is used and the final format
            // rounds it instead.
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out t)) { t = v; }
            // The format adds grouping commas and always two decimals, e.g. 1234567.891 →
            // "1,234,567.89".
            return 前缀 + t.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture) + 后缀;
        }

        private static string 身份标记(Dictionary<string, object> row)
        {
            List<string> parts = new List<string>();
            // Each flag counts only when its integer is exactly 1; a missing field defaults to 0
            // and adds nothing.
            if (Json.GetInt(row, "is_party", 0) == 1) parts.Add("党员");
            if (Json.GetInt(row, "is_welfare", 0) == 1) parts.Add("保障");
            if (Json.GetInt(row, "is_disabled", 0) == 1) parts.Add("残疾");
            string rt = Json.Get(row, "retired_type");
            // An empty retired_type or "非退役军人" adds nothing; any other text counts. For example,
            // is_party=1 plus any other retired type gives "党员 · 退役军人"; with no flags the result
            // is "—".
            if (rt != "" && rt != "非退役军人") parts.Add("退役军人");
            return parts.Count > 0 ? String.Join(" · ", parts.ToArray()) : "—";
        }

        // 地块四至按"东：… 西：… 南：… 北：…"一格展示，空的方向略去。
        private static string 地块四至(Dictionary<string, object> row)
        {
            List<string> parts = new List<string>();
            string[] ks = { "bound_east", "bound_west", "bound_south", "bound_north" };
            string[] zh = { "东", "西", "南", "北" };
            for (int i = 0; i < ks.Length; i++)
            {
                string v = Json.Get(row, ks[i]);
                if (v != "") { parts.Add(zh[i] + "：" + v); }
            }
            return parts.Count > 0 ? String.Join("\u3000", parts.ToArray()) : "—";
        }

        // 哪些文本列计列数内容宽度时让它吃剩余宽度、值靠左（长字段）。
        public static bool Left(string key)
        {
            // Of produces only _bound among these keys; the others are recognised in case rows
            // elsewhere carry them.
            switch (key)
            {
                case "address": case "remark": case "note": case "_bound": case "bound": return true;
                default: return false;
            }
        }
    }
}
