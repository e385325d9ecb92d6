using System;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Forms
{
    /// <summary>公告的显示规则（只用到日期窗口这一条）。</summary>
    public static class NoticeCenterForm
    {
        /// <summary>按公告自己的起止日期判断今天能否显示（按天算，起止当天都算）；没填的一端不限。</summary>
        public static bool IsAllowedToday(OnlineAdDto ad)
        {
            if (ad == null) return false;
            var today = DateTime.Today;
            if (ad.StartAt.HasValue && ad.StartAt.Value.Date > today) return false;
            if (ad.EndAt.HasValue && ad.EndAt.Value.Date < today) return false;
            return true;
        }
    }
}
