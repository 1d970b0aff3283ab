/*
 * Wraps Windows DPAPI so a string can be written to a config file and read back only on the same
 * machine by the same user. 封印 tries 试封 and tags the result with "d:" plus Base64, or with "p:"
 * plus the raw text when DPAPI fails. 开印 reads the tag and either strips it or hands the Base64 to
 * 试解. Both helpers copy bytes into unmanaged buffers and pass them to crypt32 as 数据块 structs,
 * together with the fixed 盐 entropy. They return "" on any failure, so callers see a failure as an
 * empty value.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Talvira
{
    // 本机加密。
    //
    // 走 Windows 自己的 DPAPI（CryptProtectData / CryptUnprotectData）。
    // 密钥由 Windows 按「这台电脑 + 这个用户」派生——换一台电脑、
    // 或者换个用户登录，这份数据就解不开了。
    //
    // 存下来是一行短字符串：
    //     空串   = 空
    //     "d:"  开头 = DPAPI 密文（Base64）
    //     "p:"  开头 = 明文（兜底；DPAPI 不可用时才会出现）
    //
    // 兼容：没有任何前缀的，当成明文用。
    internal static class 本机加密
    {
        // 附加熵。它不是保密的，只是让别的程序用别的入参调 DPAPI
        // 时解不开这里的数据。
        private static readonly byte[] 盐 = Encoding.UTF8.GetBytes("TalviraDesktop/AppConfig");

        /// <summary>
        /// The tag decides how 开印 reads a value, so changing either prefix makes values already on
        /// disk read back as untagged plaintext.
        /// </summary>
        private const string 密前缀 = "d:";
        private const string 明前缀 = "p:";

        /// <summary>
        /// Sequential layout keeps the length-then-pointer order of DPAPI's DATA_BLOB. The IntPtr
        /// field is pointer-sized in both 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct 数据块
        {
            public int 长度;
            public IntPtr 指针;
        }

        // 不允许 DPAPI 弹出任何界面。
        private const int 禁止界面 = 0x1;

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref 数据块 入, string 说明, ref 数据块 盐块,
            IntPtr 保留, IntPtr 提示, int 标志, out 数据块 出);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref 数据块 入, IntPtr 说明, ref 数据块 盐块,
            IntPtr 保留, IntPtr 提示, int 标志, out 数据块 出);

        /// <summary>
        /// Output blobs from CryptProtectData and CryptUnprotectData are allocated by Windows with
        /// LocalAlloc, so they are released here through LocalFree.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr 内存);

        // 加密，返回可以直接写进文件的字符串。为空返回空。
        public static string 封印(string 明文)
        {
            if (明文 == null || 明文 == "") return "";
            string 密 = 试封(明文);
            // For example, if DPAPI fails for "abc", the stored value is "p:abc", and 开印 returns
            // "abc" from it without any decryption.
            if (密 == "") return 明前缀 + 明文;
            return 密前缀 + 密;
        }

        // 解密，返回明文。为空或解不开时返回空（即「没有保存过」）。
        public static string 开印(string 存着的)
        {
            if (存着的 == null || 存着的 == "") return "";
            if (存着的.StartsWith(明前缀, StringComparison.Ordinal))
                return 存着的.Substring(明前缀.Length);
            // A "d:" value that cannot be decoded or decrypted, such as one written by another
            // user or on another machine, comes back as "", the same as nothing saved.
            if (存着的.StartsWith(密前缀, StringComparison.Ordinal))
                return 试解(存着的.Substring(密前缀.Length));
            // 没有前缀：就是明文
            return 存着的;
        }

        // 这一项是不是经过 DPAPI 加的
        public static bool 是密文(string 存着的)
        {
            return 存着的 != null && 存着的.StartsWith(密前缀, StringComparison.Ordinal);
        }

        // ---------------- 内部 ----------------

        private static string 试封(string 明文)
        {
            byte[] 原 = Encoding.UTF8.GetBytes(明文);
            if (原.Length == 0) return "";

            IntPtr p入 = IntPtr.Zero;
            IntPtr p盐 = IntPtr.Zero;
            try
            {
                // Input and entropy are copied into unmanaged memory because the blobs carry raw
                // pointers. Both buffers are freed in the outer finally, whether or not the call
                // succeeds.
                p入 = Marshal.AllocHGlobal(原.Length);
                Marshal.Copy(原, 0, p入, 原.Length);
                p盐 = Marshal.AllocHGlobal(盐.Length);
                Marshal.Copy(盐, 0, p盐, 盐.Length);

                数据块 入 = new 数据块(); 入.长度 = 原.Length; 入.指针 = p入;
                数据块 盐块 = new 数据块(); 盐块.长度 = 盐.Length; 盐块.指针 = p盐;
                数据块 出;
                // The same 盐 bytes must be passed again when decrypting, or CryptUnprotectData
                // fails and 试解 returns "".
                if (!CryptProtectData(ref 入, "村务管理系统", ref 盐块, IntPtr.Zero, IntPtr.Zero, 禁止界面, out 出))
                    return "";

                try
                {
                    byte[] 密 = new byte[出.长度];
                    Marshal.Copy(出.指针, 密, 0, 出.长度);
                    return Convert.ToBase64String(密);
                }
                finally
                {
                    // The Windows-owned buffer is released right after the copy into the managed
                    // array, even if the Base64 conversion throws.
                    LocalFree(出.指针);
                }
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (p入 != IntPtr.Zero) Marshal.FreeHGlobal(p入);
                if (p盐 != IntPtr.Zero) Marshal.FreeHGlobal(p盐);
            }
        }

        private static string 试解(string 密文)
        {
            byte[] 密;
            try
            {
                // Malformed Base64 is treated like undecryptable data and yields "" instead of
                // throwing.
                密 = Convert.FromBase64String(密文);
            }
            catch (Exception)
            {
                return "";
            }
            if (密.Length == 0) return "";

            IntPtr p入 = IntPtr.Zero;
            IntPtr p盐 = IntPtr.Zero;
            try
            {
                p入 = Marshal.AllocHGlobal(密.Length);
                Marshal.Copy(密, 0, p入, 密.Length);
                p盐 = Marshal.AllocHGlobal(盐.Length);
                Marshal.Copy(盐, 0, p盐, 盐.Length);

                数据块 入 = new 数据块(); 入.长度 = 密.Length; 入.指针 = p入;
                数据块 盐块 = new 数据块(); 盐块.长度 = 盐.Length; 盐块.指针 = p盐;
                数据块 出;
                if (!CryptUnprotectData(ref 入, IntPtr.Zero, ref 盐块, IntPtr.Zero, IntPtr.Zero, 禁止界面, out 出))
                    return "";

                try
                {
                    byte[] 原 = new byte[出.长度];
                    Marshal.Copy(出.指针, 原, 0, 出.长度);
                    // The bytes are decoded as UTF-8, matching the encoding 试封 used before
                    // encrypting.
                    return Encoding.UTF8.GetString(原);
                }
                finally
                {
                    LocalFree(出.指针);
                }
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (p入 != IntPtr.Zero) Marshal.FreeHGlobal(p入);
                if (p盐 != IntPtr.Zero) Marshal.FreeHGlobal(p盐);
            }
        }
    }
}
