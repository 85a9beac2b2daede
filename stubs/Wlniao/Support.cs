// Stand-in for the maker's Wlniao library (not served): files, cache, log and text helpers,
// written from this project's callers alone.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Wlniao.IO
{
    public static class PathTool
    {
        /// <summary>The parts joined under the working directory.</summary>
        public static string Map(params string[] parts)
        {
            return Path.Combine(new[] { Directory.GetCurrentDirectory() }.Concat(parts).ToArray());
        }
    }
    public static class FileEx
    {
        public static bool Exists(string path) { return File.Exists(path); }
        public static string Read(string path) { return File.ReadAllText(path, Encoding.UTF8); }
        public static void Write(string path, string text) { File.WriteAllText(path, text, Encoding.UTF8); }
    }
}
namespace Wlniao.Caching
{
    /// <summary>In memory, with expiry.</summary>
    public static class Cache
    {
        private static readonly ConcurrentDictionary<string, (string value, DateTime expires)> items = new ConcurrentDictionary<string, (string, DateTime)>();
        public static string Get(string key)
        {
            return items.TryGetValue(key, out var item) && item.expires > DateTime.Now ? item.value : "";
        }
        public static void Set(string key, string value, int seconds)
        {
            items[key] = (value, DateTime.Now.AddSeconds(seconds));
        }
    }
}
namespace Wlniao.Log
{
    public static class Loger
    {
        public static void Error(string text)
        {
            System.Console.Error.WriteLine(text);
        }
        public static void Console(string text, ConsoleColor color)
        {
            System.Console.ForegroundColor = color;
            System.Console.WriteLine(text);
            System.Console.ResetColor();
        }
    }
}
namespace Wlniao.Text
{
    public static class StringUtil
    {
        private const string Digits = "0123456789";
        private const string Letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        public static bool IsMobile(string s) { return s != null && s.Length == 11 && s[0] == '1' && IsNumber(s); }
        public static bool IsNumber(string s) { return !string.IsNullOrEmpty(s) && s.All(char.IsAsciiDigit); }
        public static bool IsLetterNumber(string s) { return !string.IsNullOrEmpty(s) && s.All(char.IsAsciiLetterOrDigit); }
        public static string CreateRndStr(int n) { return System.Security.Cryptography.RandomNumberGenerator.GetString(Digits, n); }
        /// <summary>Letters and digits, never a dash.</summary>
        public static string CreateRndStrE(int n) { return System.Security.Cryptography.RandomNumberGenerator.GetString(Letters, n); }
        public static string Join(string[] values) { return string.Join(",", values); }
        public static string UrlEncode(string s) { return Uri.EscapeDataString(s ?? ""); }
        /// <summary>Toneless pinyin letters, handed on to the machine's ICU transliterator.</summary>
        public static string Chs2PinyinSpell(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            var chars = new char[text.Length * 8 + 16];
            text.CopyTo(0, chars, 0, text.Length);
            int length = text.Length, limit = text.Length, status = 0;
            var id = "Han-Latin; Latin-ASCII";
            var trans = Icu.Open(id, id.Length, 0, IntPtr.Zero, 0, IntPtr.Zero, ref status);
            if (status > 0)
            {
                return "";
            }
            Icu.Trans(trans, chars, ref length, chars.Length, 0, ref limit, ref status);
            Icu.Close(trans);
            return status > 0 ? "" : new string(chars, 0, length).Replace(" ", "");
        }
        /// <summary>Debian's libicu, its version suffix found at run time.</summary>
        private static class Icu
        {
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public delegate IntPtr OpenU([MarshalAs(UnmanagedType.LPWStr)] string id, int idLength, int dir, IntPtr rules, int rulesLength, IntPtr parseError, ref int status);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public delegate void TransUChars(IntPtr trans, [In, Out] char[] text, ref int textLength, int capacity, int start, ref int limit, ref int status);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public delegate void CloseT(IntPtr trans);
            public static readonly OpenU Open;
            public static readonly TransUChars Trans;
            public static readonly CloseT Close;
            static Icu()
            {
                var file = Directory.GetDirectories("/usr/lib").Append("/usr/lib").SelectMany(d => Directory.GetFiles(d, "libicui18n.so.*")).Where(f => Path.GetFileName(f).Split('.').Length > 2).OrderBy(f => f.Length).First();
                var version = Path.GetFileName(file).Split('.')[2];
                var lib = NativeLibrary.Load(file);
                Open = Marshal.GetDelegateForFunctionPointer<OpenU>(NativeLibrary.GetExport(lib, "utrans_openU_" + version));
                Trans = Marshal.GetDelegateForFunctionPointer<TransUChars>(NativeLibrary.GetExport(lib, "utrans_transUChars_" + version));
                Close = Marshal.GetDelegateForFunctionPointer<CloseT>(NativeLibrary.GetExport(lib, "utrans_close_" + version));
            }
        }
    }
}
