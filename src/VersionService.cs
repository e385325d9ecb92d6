/*
 * Reports the running assembly's version and orders version strings. Compare trims each string,
 * drops a leading v, splits on dots, dashes and plus signs, and then compares segment by segment.
 */
using System;
using System.Reflection;

namespace ShortcutToolkit.Services
{
    public static class VersionService
    {
        /// <summary>正在运行的程序版本，如 "1.0.0"。</summary>
        public static string CurrentAppVersion
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                // ToString(3) keeps major.minor.build and drops the revision.
                return v == null ? "0.0.0" : v.ToString(3);
            }
        }

        /// <summary>
        /// 工具随程序发布时的内置版本：单工具模式下工具就是本程序，所以是本程序版本；slug 为空时返回 null（无从比较）。
        /// </summary>
        public static string PackageVersion(string slug)
        {
            return Net35.IsWhite(slug) ? null : CurrentAppVersion;
        }

        /// <summary>
        /// 比较两个版本号（&lt;0 / 0 / &gt;0）：支持 1.2.10、v1.2 与时间戳版本 v20260709.154952。
        /// 逐段比较，数字段按数值、其它按文字（忽略大小写），缺的段按 0；空白版本最小。
        /// </summary>
        public static int Compare(string a, string b)
        {
            bool wa = Net35.IsWhite(a), wb = Net35.IsWhite(b);
            if (wa || wb) return wa == wb ? 0 : (wa ? -1 : 1);
            string[] pa = Parts(a), pb = Parts(b);
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                // A missing segment reads as "0", so "v1.2" against "1.2.0" ends with "0" vs "0"
                // and returns 0.
                string x = i < pa.Length ? pa[i] : "0", y = i < pb.Length ? pb[i] : "0";
                // If either segment has a non-digit, both compare as text. For example, "10" vs
                // "rc" is decided by the characters, not by value.
                int c = IsDigits(x) && IsDigits(y) ? CompareNumber(x, y) : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c < 0 ? -1 : 1;
            }
            return 0;
        }

        private static string[] Parts(string v)
        {
            string s = v.Trim();
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);
            // RemoveEmptyEntries drops gaps such as "1..2", so an empty segment is never compared.
            return s.Split(new[] { '.', '-', '+' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool IsDigits(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return s.Length > 0;
        }

        /// <summary>不转整数，去掉前导 0 后先比长度再比文字，多长的数字段都不会溢出。</summary>
        private static int CompareNumber(string x, string y)
        {
            // An all-zero segment becomes empty, so "00" equals "0". After that, a longer number
            // is larger: "10" beats "9" on length before any text comparison.
            x = x.TrimStart('0'); y = y.TrimStart('0');
            return x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
        }
    }
}
