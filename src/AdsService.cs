using System;

namespace ShortcutToolkit.Services
{
    public static class AdsService
    {
        /// <summary>文字跑马灯位：后台的 "marquee" 与内置默认公告的 "ticker"（忽略大小写）。</summary>
        public static bool IsMarqueePlacement(string placement)
        {
            if (Net35.IsWhite(placement)) return false;
            string p = placement.Trim();
            return string.Equals(p, "marquee", StringComparison.OrdinalIgnoreCase) || string.Equals(p, "ticker", StringComparison.OrdinalIgnoreCase);
        }
    }
}
