using System.Text.RegularExpressions;

namespace ShortcutToolkit
{
    public static class AppTitle
    {
        public const string ProductName = "快捷工具包";

        /// <summary>独立工具窗口标题，如「同步工具 · 快捷工具包」。</summary>
        public static string Header(string toolName)
        {
            return Net35.IsWhite(toolName) ? ProductName : toolName.Trim() + " · " + ProductName;
        }

        /// <summary>
        /// 清理后台下发的公司 / 网址 / 联系方式文字：去掉控制字符与标签，合并空白；
        /// 清理后为空或过长（超过 120 字）时返回 null，调用方回落到默认值。
        /// </summary>
        public static string SanitizeDomain(string value)
        {
            if (Net35.IsWhite(value)) return null;
            string s = Regex.Replace(value, "<[^>]*>", "");
            s = Regex.Replace(s, @"[\u0000-\u001F\u007F]", " ");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s.Length == 0 || s.Length > 120 ? null : s;
        }
    }
}
