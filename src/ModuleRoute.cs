/*
 * Maps a module key string to the server script, action names, extra query parameters and UI
 * capabilities for that roster. Every method is a stateless string comparison, so callers may ask
 * in any order. Two cases differ from the rest. "insurance_wheat" and "insurance_corn" share one
 * script and are told apart by a crop parameter. "bank" reads through the villager script with its
 * own list and export actions, and cannot be added to or deleted from.
 */
using System.Collections.Generic;

namespace Talvira
{
    public static class ModuleRoute
    {
        /// <summary>是不是登记类名册</summary>
        public static bool IsPersonRoster(string module) =>
            module == "villager" || module == "party" || module == "retired" ||
            module == "disabled" || module == "welfare";

        /// <summary>是不是农业保险（按农作物分两栏）</summary>
        public static bool IsInsurance(string module) =>
            module == "insurance_wheat" || module == "insurance_corn";

        /// <summary>api 脚本文件名</summary>
        public static string Script(string module)
        {
            if (IsInsurance(module)) return "api/insurance.php";
            if (module == "bank")    return "api/villager.php";   // 特色名册读农户名册，走村民库
            // Any other key maps straight through without being checked against a known list, e.g.
            // "land" → "api/land.php".
            return "api/" + module + ".php";
        }

        /// <summary>取清单用的动作名。银行特色名册走 villager.php?act=bank_list。</summary>
        public static string ListAct(string module) => module == "bank" ? "bank_list" : "list";

        /// <summary>脚本短名（不带路径与扩展名），比如 insurance 而不是 api/insurance.php。
        ///          银行特色名册共用 villager.php。</summary>
        public static string ScriptFile(string module)
        {
            // Worked examples: "insurance_corn" → "api/insurance.php" → "insurance"; "bank" →
            // "villager"; "party" → "party".
            return Script(module).Replace("api/", "").Replace(".php", "");
        }

        /// <summary>取单条用的动作名。</summary>
        public static string GetAct(string module) => "get";

        /// <summary>附加参数：农业保险共用 insurance.php，按农作物区分小麦和玉米。</summary>
        public static Dictionary<string, string> ExtraParams(string module)
        {
            var d = new Dictionary<string, string>();
            // Every other module gets an empty dictionary rather than null, so the caller adds no
            // crop parameter.
            if (module == "insurance_wheat") d["crop"] = "小麦";
            else if (module == "insurance_corn") d["crop"] = "玉米";
            return d;
        }

        /// <summary>农业保险按年区分；其它名册清单里没有年份。</summary>
        public static bool HasYear(string module) => IsInsurance(module);

        /// <summary>银行特色名册不新增、不删除，只能改和出表</summary>
        public static bool CanAdd(string module) => module != "bank";
        public static bool CanDelete(string module) => module != "bank";
        public static bool CanPrint(string module) => IsPersonRoster(module);

        /// <summary>登记类名册打印单条要指定 type（villager/party/welfare/disabled）</summary>
        public static string PrintSource(string module)
        {
            // These four rosters print with their own type.
            if (module == "villager" || module == "party" || module == "welfare" || module == "disabled")
                return module;
            // "retired" is a person roster without its own print type, so it falls back to
            // "villager". Non-roster modules also end up here, but CanPrint is false for them.
            return "villager";
        }

        /// <summary>保险和土地按栏分组显示</summary>
        public static bool HasGroupView(string module) => IsInsurance(module) || module == "land";

        /// <summary>导出用哪个动作：常规模块 export，银行特色名册走 bank_export</summary>
        public static string ExportAct(string module) => module == "bank" ? "bank_export" : "export";
    }
}
