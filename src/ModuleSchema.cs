/*
 * Parses the schema dictionaries sent by the server into plain objects for dynamic forms, filters
 * and statistics. ModuleInfo.From reads the top-level keys and hands each entry of fields,
 * filters, summary and detail_summary to FieldDef.From, FilterDef.From or StatDef.From, while
 * Option.Add turns option entries into SelectOption items. Missing text values are filled from
 * other keys, so a label is only empty when every source is empty. Add, delete, grouping and
 * export rules are not stored; ModuleInfo works them out from its Key through ModuleRoute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace Talvira
{//动态表单（字段/选项/筛选项的数据模型）。字段来自服务器，本文件不依赖具体模块。

    //下拉框选项：Value 是存进库里的原始值，Text 是显示给人看的文字。
    //两者经常一样（性别那种），但码表里经常是「代码→中文」（政治面貌只存代码）。
    public sealed class SelectOption
    {
        public string Value = "";
        public string Text = "";

        /// <summary>
        /// Returning Text lets list and combo controls show the label while the stored Value stays
        /// in the object.
        /// </summary>
        public override string ToString() { return Text; }
    }

    //一个字段，对应服务器 schema 接口返回的一行。
    public sealed class FieldDef
    {
        public string Name = "";       //真实字段名
        public string Title = "";      //显示名
        public string Type = "text";   //text / date / money / number / select / textarea
        public bool Required;
        public bool ReadOnly;          //只读
        public bool Multiline;
        public string Hint = "";
        public List<SelectOption> Options = new List<SelectOption>();

        public bool HasOptions { get { return Options.Count > 0; } }

        /// <summary>
        /// Defaults: an empty type becomes "text" and an empty title becomes the field name, e.g.
        /// {"field":"age"} gives Title "age".
        /// </summary>
        public static FieldDef From(Dictionary<string, object> o)
        {
            FieldDef f = new FieldDef();
            f.Name = Json.Get(o, "field");
            f.Title = Json.Get(o, "title");
            f.Type = Json.Get(o, "type");
            if (f.Type == "") f.Type = "text";
            f.Required = Json.GetBool(o, "required", false);
            f.ReadOnly = Json.GetBool(o, "readonly", false);
            f.Multiline = Json.GetBool(o, "multiline", false);
            f.Hint = Json.Get(o, "hint");
            if (f.Title == "") f.Title = f.Name;
            // Options may be plain strings or objects; Option.Add drops anything else.
            foreach (object item in Json.SubArr(o, "options")) Option.Add(f.Options, item);
            return f;
        }
    }

    //列表筛选框。不同字段的筛法不一样：
    //age 是范围条件，界面上要填两个框；dict 是下拉；text 是关键词。
    public sealed class FilterDef
    {
        public string Key = "";                //界面查询项 key
        public string Label = "";              //显示名
        public string Type = "dict";           //dict / text / date / age
        public string Param = "";              //传给服务器的参数名（dict / text / date）
        public string ParamFrom = "";          //age 类型时，下限参数名
        public string ParamTo = "";            //age 类型时，上限参数名
        public string Default = "";
        public List<SelectOption> Options = new List<SelectOption>();

        public bool IsAge { get { return Type == "age"; } }

        public static FilterDef From(Dictionary<string, object> o)
        {
            FilterDef f = new FilterDef();
            f.Key = Json.Get(o, "key");
            f.Label = Json.Get(o, "label");
            f.Type = Json.Get(o, "type");
            f.Param = Json.Get(o, "param");
            f.ParamFrom = Json.Get(o, "param_from");
            f.ParamTo = Json.Get(o, "param_to");
            f.Default = Json.Get(o, "default");
            // Fallbacks: type becomes "dict", and both label and param become the key, e.g.
            // {"key":"group"} gives a dropdown labelled "group" that sends parameter "group"; age
            // filters use ParamFrom and ParamTo, which get no fallback.
            if (f.Type == "") f.Type = "dict";
            if (f.Label == "") f.Label = f.Key;
            if (f.Param == "") f.Param = f.Key;
            foreach (object item in Json.SubArr(o, "options")) Option.Add(f.Options, item);
            return f;
        }
    }

    /// <summary>
    /// Shared by FieldDef and FilterDef so both read options the same way.
    /// </summary>
    internal static class Option
    {
        //{"value":"男","text":"男"} 或 {"value":"01","text":"中国共产党党员"}，也可能直接就是个字符串
        public static void Add(List<SelectOption> list, object item)
        {
            string s = item as string;
            // A bare string is used as both the stored value and the shown text.
            if (s != null)
            {
                SelectOption fromString = new SelectOption();
                fromString.Value = s; fromString.Text = s;
                list.Add(fromString);
                return;
            }
            Dictionary<string, object> m = item as Dictionary<string, object>;
            // Anything that is neither a string nor an object, such as a number, is silently
            // skipped.
            if (m == null) return;
            SelectOption fromMap = new SelectOption();
            fromMap.Value = Json.Get(m, "value");
            fromMap.Text = Json.Get(m, "text");
            // An empty text falls back to the value, so a code with no label still shows
            // something.
            if (fromMap.Text == "") fromMap.Text = fromMap.Value;
            list.Add(fromMap);
        }
    }

    //一个统计项。统计项不在报表代码里写死，
    //以后加统计项只改服务器端配置就能出现在界面上。
    public sealed class StatDef
    {
        public string Key = "";
        public string Field = "";      //按哪个字段汇总
        public string Label = "";      //界面里的名字
        public string Unit = "";
        public int Decimals;           //显示小数位数

        public static StatDef From(Dictionary<string, object> o)
        {
            StatDef d = new StatDef();
            d.Key = Json.Get(o, "key");
            d.Field = Json.Get(o, "field");
            d.Label = Json.Get(o, "label");
            d.Unit = Json.Get(o, "unit");
            d.Decimals = Json.GetInt(o, "decimals", 0);
            // Label fallback order is label, then key, then field.
            if (d.Label == "") d.Label = d.Key == "" ? d.Field : d.Key;
            return d;
        }

        //数值→显示文字。服务器返回的是字符串，在客户端格式化
        public string Format(string raw)
        {
            // E.g. "3.14159" with Decimals 2 gives "3.14"; text that is not a number is returned
            // unchanged, and an empty string is shown as "0".
            double v;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return raw == "" ? "0" : raw;
            // Zero or negative Decimals rounds to a whole number; Math.Round uses
            // round-half-to-even here, so "2.5" shows as "2".
            if (Decimals <= 0) return Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
            // Decimals 2 builds the format "0.00", which pads as well as rounds, e.g. 5 becomes
            // "5.00".
            return v.ToString("0." + new string('0', Decimals), CultureInfo.InvariantCulture);
        }
    }
    //一个名册的字段定义，来自服务器 schema 接口；增删、分组、导出这些能力由 ModuleRoute 决定。
    public sealed class ModuleInfo
    {
        public string Key = "";
        public string Label = "";
        public string SearchHint = "";
        public string CountUnit = "";
        public string GroupUnit = "";
        public List<FieldDef> Fields = new List<FieldDef>();
        public List<FilterDef> Filters = new List<FilterDef>();
        public List<StatDef> Summary = new List<StatDef>();        //分组视图的统计项
        public List<StatDef> DetailSummary = new List<StatDef>();  //明细视图的统计项
        private readonly List<string> _defaultColumns = new List<string>();

        /// <summary>
        /// These are computed from Key on every read, not stored.
        /// </summary>
        public string Script { get { return ModuleRoute.Script(Key); } }
        public bool CanAdd { get { return ModuleRoute.CanAdd(Key); } }
        public bool CanDelete { get { return ModuleRoute.CanDelete(Key); } }
        public bool HasGroupView { get { return ModuleRoute.HasGroupView(Key); } }
        public string ExportAct { get { return ModuleRoute.ExportAct(Key); } }

        /// <summary>
        /// Linear search that returns the first field with an exact name match, or null when there
        /// is none.
        /// </summary>
        public FieldDef Field(string name)
        {
            foreach (FieldDef f in Fields) if (f.Name == name) return f;
            return null;
        }

        //没有指定默认列时，显示全部字段
        public List<string> DefaultColumns()
        {
            // Returns a copy, so callers can change the list; with no default columns it lists
            // every field name in schema order.
            List<string> list = new List<string>(_defaultColumns);
            if (list.Count == 0) foreach (FieldDef f in Fields) list.Add(f.Name);
            return list;
        }

        public static ModuleInfo From(Dictionary<string, object> o)
        {
            ModuleInfo m = new ModuleInfo();
            m.Key = Json.Get(o, "key");
            m.Label = Json.Get(o, "label");
            m.SearchHint = Json.Get(o, "search_hint");
            m.CountUnit = Json.Get(o, "count_unit");
            m.GroupUnit = Json.Get(o, "group_unit");
            // An empty count unit defaults to "条".
            if (m.CountUnit == "") m.CountUnit = "条";
            foreach (object x in Json.SubArr(o, "fields")) m.Fields.Add(FieldDef.From(Json.Obj(x)));
            foreach (object x in Json.SubArr(o, "filters")) m.Filters.Add(FilterDef.From(Json.Obj(x)));
            foreach (object x in Json.SubArr(o, "summary")) m.Summary.Add(StatDef.From(Json.Obj(x)));
            foreach (object x in Json.SubArr(o, "detail_summary")) m.DetailSummary.Add(StatDef.From(Json.Obj(x)));
            foreach (object x in Json.SubArr(o, "default_columns")) m._defaultColumns.Add(Json.Str(x));
            return m;
        }
    }
}
