/*
 * Finds where the desktop program's local JSON config lives, and moves a leftover copy from beside
 * the exe into the per-user folder. 生效 resolves the path in a fixed order. The TALVIRA_CONFIG
 * environment variable comes first, then an existing file beside the exe. Next comes the %APPDATA%
 * folder, but only if 可写 can create and delete a probe file there; otherwise the exe-folder path
 * is used. 首次启动搬家 runs 搬家 at startup unless the variable is set. Once the exe-folder copy is gone,
 * 生效 falls through to the user folder, so a change triggers AppConfig.位置重置.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Talvira
{
    /// <summary>
    /// 程序本地配置文件的位置。
    ///
    /// 旧版本放在 exe 同目录的 talvira-desktop.json，新版本改放到
    /// %APPDATA%（登录用户自己的目录）。
    ///
    /// 解析顺序：①环境变量 TALVIRA_CONFIG（方便测试和运维指一个确定位置）
    ///           ②exe 同目录下已有的旧文件（原地续用，不强行搬）
    ///           ③%APPDATA%（写得开才用；写不开退回旧位置）
    /// </summary>
    internal static class 配置位置
    {
        public const string 环境变量 = "TALVIRA_CONFIG";
        public const string 目录名 = "村务管理系统";
        public const string 新文件名 = "config.json";
        public const string 旧文件名 = "talvira-desktop.json";

        /// <summary>用户级存放目录，恒不为空</summary>
        public static string 用户目录() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 目录名);

        /// <summary>用户级的那一份完整路径；目录可能暂时建不了</summary>
        public static string 用户配置文件() => Path.Combine(用户目录(), 新文件名);

        /// <summary>exe 同目录的那一份完整路径，不保证存在</summary>
        public static string 旧位置() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, 旧文件名);

        /// <summary>只看是否用环境变量指在了别处，不做任何磁盘检查</summary>
        public static string 指定位置()
        {
            // The value is trimmed, so a blank or whitespace-only variable counts as unset. Any
            // exception while reading it also yields "".
            try { return (Environment.GetEnvironmentVariable(环境变量) ?? "").Trim(); }
            catch (Exception) { return ""; }
        }

        /// <summary>实际使用的那一份。只决定位置，不触碰磁盘内容。</summary>
        public static string 生效()
        {
            string 指定 = 指定位置();
            // A set variable wins outright, with no existence or writability check, so the path is
            // returned even when no file exists there yet.
            if (指定 != "") return 指定;

            string 旧 = 旧位置();
            // 已经存在旧位置的那份就原地续用，不在用户的电脑上硬动文件
            if (File.Exists(旧)) return 旧;

            // Writability is tested by really creating the directory and a file. If either step
            // fails, the exe-folder path is returned even though no file exists there.
            if (!可写(用户目录())) return 旧;
            return 用户配置文件();
        }

        /// <summary>目录是否真的可写；写不进时调用方退回旧位置。</summary>
        public static bool 可写(string 目录)
        {
            try
            {
                Directory.CreateDirectory(目录);
                // The probe name carries a fresh GUID in N format (32 hex digits, no dashes), so
                // it cannot collide with a real file, and it is deleted straight after writing.
                string 探针 = Path.Combine(目录, "_w" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(探针, "1", new UTF8Encoding(false));   // 无 BOM
                File.Delete(探针);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>把旧文件搬到新位置。</summary>
        /// <returns>"搬走" / "清除"（新位置已有文件，旧位置是残留，删掉）/ ""（本来就没有、或没搬走）</returns>
        public static string 搬家(string 旧, string 新)
        {
            try
            {
                if (旧 == null || 新 == null || 旧 == "" || 新 == "") return "";
                // Without this guard, File.Exists(新) would be true for the same file and the only
                // copy would be deleted as a leftover.
                if (string.Equals(旧, 新, StringComparison.OrdinalIgnoreCase)) return "";
                if (!File.Exists(旧)) return "";

                if (File.Exists(新))
                {
                    // 新位置已经有自己的文件了，旧位置是上一版的残留，删掉它而不是覆盖
                    File.Delete(旧);
                    return "清除";
                }

                // The file is read as UTF-8, which consumes a BOM if one is present, and rewritten
                // without a BOM, so the verify step compares text rather than bytes.
                string 内容 = File.ReadAllText(旧, Encoding.UTF8);
                string 夹 = Path.GetDirectoryName(新);
                if (夹 != null && 夹 != "") Directory.CreateDirectory(夹);
                File.WriteAllText(新, 内容, new UTF8Encoding(false));

                // 写回校验通过才删旧文件：写到一半出错时不要把唯一那份毁掉
                if (File.ReadAllText(新, Encoding.UTF8) != 内容) return "";
                File.Delete(旧);
                return "搬走";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>启动时的自动搬家：用户没指定位置时才做；做了就重置已缓存的位置，让下次读到新文件。</summary>
        public static string 首次启动搬家()
        {
            // An explicitly chosen location is left alone and nothing is moved.
            if (指定位置() != "") return "";
            string 结果 = 搬家(旧位置(), 用户配置文件());
            // Both "搬走" and "清除" remove the exe-folder copy, which changes the file 生效 would now
            // pick.
            if (结果 != "") AppConfig.位置重置();
            return 结果;
        }
    }
}
