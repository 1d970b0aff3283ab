/*
 * Reads backend JSON text into nested Dictionary<string, object>, List<object>, string, double,
 * bool and null values, and writes such structures back to JSON text. The parser is lenient: it
 * walks the string with one index passed by ref, tolerates missing commas or colons, and returns
 * whatever it has read when the input ends early. Parse turns any exception into null. The
 * accessor helpers never return null for containers and map missing keys to empty strings or
 * defaults, so callers can chain lookups without checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Talvira
{
    // 最小 JSON 读写：把后端返回的 JSON 读成 Dictionary<string,object> / List<object>，
    // 也能把这两种结构序列化回 JSON 字符串。
    public static class Json
    {
        // ----------------------------- 解析 -----------------------------
        public static object Parse(string text)
        {
            if (text == null) return null;
            int i = 0;
            // Any exception during parsing, such as an index running past the end, makes the whole
            // result null.
            try { return ParseValue(text, ref i); }
            catch (Exception) { return null; }
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length)
            {
                char c = s[i];
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n') i++;
                else break;
            }
        }

        private static object ParseValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{') return ParseObject(s, ref i);
            if (c == '[') return ParseArray(s, ref i);
            if (c == '"') return ParseString(s, ref i);
            // Literals advance a fixed length from their first letter; the remaining letters are
            // not checked.
            if (c == 't') { i += 4; return true; }
            if (c == 'f') { i += 5; return false; }
            if (c == 'n') { i += 4; return null; }
            // Anything else goes to ParseNumber, which also consumes stray characters.
            return ParseNumber(s, ref i);
        }

        private static Dictionary<string, object> ParseObject(string s, ref int i)
        {
            var dict = new Dictionary<string, object>();
            i++; // {
            while (i < s.Length)
            {
                SkipWs(s, ref i);
                if (i >= s.Length) break;
                // Commas are simply skipped, so missing or extra commas are tolerated; a duplicate
                // key keeps its last value.
                if (s[i] == '}') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                // ParseString returns an empty string when no quote starts here, so an unquoted
                // key is stored as an empty key.
                string key = ParseString(s, ref i);
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ':') i++;
                object val = ParseValue(s, ref i);
                dict[key] = val;
            }
            // Reaching the end of the text without a closing brace still returns the entries read
            // so far.
            return dict;
        }

        private static List<object> ParseArray(string s, ref int i)
        {
            var list = new List<object>();
            i++; // [
            while (i < s.Length)
            {
                SkipWs(s, ref i);
                if (i >= s.Length) break;
                if (s[i] == ']') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                list.Add(ParseValue(s, ref i));
            }
            return list;
        }

        private static string ParseString(string s, ref int i)
        {
            var sb = new StringBuilder();
            SkipWs(s, ref i);
            if (i >= s.Length || s[i] != '"') return "";
            i++; // "
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '"') { i++; break; }
                if (c == '\\')
                {
                    i++;
                    if (i >= s.Length) break;
                    char e = s[i];
                    if (e == 'n') sb.Append('\n');
                    else if (e == 't') sb.Append('\t');
                    else if (e == 'r') sb.Append('\r');
                    else if (e == 'b') sb.Append('\b');
                    else if (e == 'f') sb.Append('\f');
                    else if (e == 'u')
                    {
                        if (i + 4 < s.Length)
                        {
                            int code = 0;
                            try { code = Int32.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture); }
                            catch (Exception) { code = 0; }
                            sb.Append((char)code);
                            i += 4;
                        }
                    }
                    else sb.Append(e);
                    i++;
                    continue;
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        private static object ParseNumber(string s, ref int i)
        {
            int start = i;
            while (i < s.Length)
            {
                char c = s[i];
                if ((c >= '0' && c <= '9') || c == '-' || c == '+' || c == '.' || c == 'e' || c == 'E') { i++; continue; }
                break;
            }
            // When no number character is found, one character is skipped and null returned, so
            // the object and array loops always move forward.
            if (i == start) { i++; return null; }
            string t = s.Substring(start, i - start);
            double d;
            // Text that collects number characters but does not parse, such as 1-2, yields null.
            if (Double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return null;
        }

        // ------------------------- 取值小工具 -------------------------
        public static Dictionary<string, object> Obj(object v)
        {
            // These helpers never return null, so callers can iterate or look up the result
            // directly.
            return v as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static List<object> Arr(object v)
        {
            return v as List<object> ?? new List<object>();
        }

        public static string Str(object v)
        {
            if (v == null) return "";
            if (v is string) return (string)v;
            if (v is bool) return ((bool)v) ? "true" : "false";
            if (v is double)
            {
                double d = (double)v;
                // Whole values below 1e15 in magnitude print without a decimal point: 3.0 gives
                // "3", while 2.5 gives "2.5".
                if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
                return d.ToString(CultureInfo.InvariantCulture);
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static string Get(Dictionary<string, object> o, string key)
        {
            if (o == null || !o.ContainsKey(key)) return "";
            return Str(o[key]);
        }

        public static int GetInt(Dictionary<string, object> o, string key, int def = 0)
        {
            if (o == null || !o.ContainsKey(key)) return def;
            object v = o[key];
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. Strings such as
            // "12" are parsed, while "1.5" falls back to def.
            if (v is double) return (int)Math.Round((double)v);
            int n;
            if (Int32.TryParse(Str(v), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return def;
        }

        public static bool GetBool(Dictionary<string, object> o, string key, bool def)
        {
            if (o == null || !o.ContainsKey(key)) return def;
            object v = o[key];
            if (v is bool) return (bool)v;
            // Matching is trimmed and case-insensitive; unrecognised text returns def.
            string t = Str(v).Trim().ToLowerInvariant();
            if (t == "true" || t == "1" || t == "yes" || t == "是") return true;
            if (t == "false" || t == "0" || t == "no" || t == "否") return false;
            return def;
        }

        public static Dictionary<string, object> Sub(Dictionary<string, object> o, string key)
        {
            if (o == null || !o.ContainsKey(key)) return new Dictionary<string, object>();
            return Obj(o[key]);
        }

        public static List<object> SubArr(Dictionary<string, object> o, string key)
        {
            if (o == null || !o.ContainsKey(key)) return new List<object>();
            return Arr(o[key]);
        }

        // --------------------------- 输出 ---------------------------
        public static string Stringify(object v)
        {
            var sb = new StringBuilder();
            Write(sb, v);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            // Strings are handled before the IEnumerable branch, because a string is enumerable
            // and would otherwise be written as an array of characters.
            if (v is string) { WriteString(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is int || v is long) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (v is double || v is float || v is decimal) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }

            // Dictionaries are checked before lists for the same reason: they are also enumerable.
            var dict = v as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry de in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, Convert.ToString(de.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, de.Value);
                }
                sb.Append('}');
                return;
            }
            var list = v as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, o);
                }
                sb.Append(']');
                return;
            }
            WriteString(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            // A null string is written as an empty quoted string.
            if (s != null)
            {
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '"') sb.Append("\\\"");
                    else if (c == '\\') sb.Append("\\\\");
                    else if (c == '\n') sb.Append("\\n");
                    else if (c == '\r') sb.Append("\\r");
                    else if (c == '\t') sb.Append("\\t");
                    else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                }
            }
            sb.Append('"');
        }
    }
}
