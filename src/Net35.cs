using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ShortcutToolkit
{
    /// <summary>
    /// 兼容层：把各处用到的框架调用收在一处（空白判断、路径拼接、界面字体等）。
    /// </summary>
    public static class Net35
    {
        /// <summary>null、空串或只有空白都算空白；既可 Net35.IsWhite(s) 也可 s.IsWhite()。</summary>
        public static bool IsWhite(this string s) { return string.IsNullOrWhiteSpace(s); }

        public static string Combine(params string[] parts) { return Path.Combine(parts); }

        public static string Join<T>(string separator, IEnumerable<T> values) { return string.Join(separator, values); }

        private static string _uiFontName;

        /// <summary>
        /// 界面字体：微软雅黑 → 黑体 → 宋体 → 系统默认，逐级回退（与更新脚本的 Get-UiFont 一致）。
        /// </summary>
        public static Font UIFont(float size, FontStyle style = FontStyle.Regular)
        {
            if (_uiFontName == null)
            {
                _uiFontName = System.Windows.Forms.Control.DefaultFont.Name;
                foreach (var name in new[] { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "SimSun", "Noto Sans CJK SC" })
                {
                    using (var f = new Font(name, 9F))
                        if (f.Name == name) { _uiFontName = name; break; }
                }
            }
            return new Font(_uiFontName, size, style);
        }

        public static IEnumerable<string> EnumerateFiles(string dir) { return Directory.EnumerateFiles(dir); }

        public static IEnumerable<string> EnumerateDirectories(string dir) { return Directory.EnumerateDirectories(dir); }

        public static void WriteAllLines(string path, IEnumerable<string> lines, Encoding encoding) { File.WriteAllLines(path, lines, encoding); }

        public static DateTimeOffset FromUnixTimeMilliseconds(long ms) { return DateTimeOffset.FromUnixTimeMilliseconds(ms); }

        public static void EnableTls() { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }

        public static Environment.SpecialFolder CommonDesktopDirectory { get { return Environment.SpecialFolder.CommonDesktopDirectory; } }

        public static Environment.SpecialFolder CommonStartMenu { get { return Environment.SpecialFolder.CommonStartMenu; } }
    }

    public static class Net35Ext
    {
        public static HashSet<T> ToHashSet<T>(IEnumerable<T> source, IEqualityComparer<T> comparer) { return new HashSet<T>(source, comparer); }
    }
}
