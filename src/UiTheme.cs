/*
 * Shared RGB colors for the classic UI: a light page background, two slightly darker shades for
 * surfaces and headers, a blue accent and near-black text.
 */
using System.Drawing;

namespace ShortcutToolkit.Services
{
    /// <summary>经典界面配色（服务器管理、按钮样式、公告条共用）。</summary>
    public static class UiTheme
    {
        public static readonly Color Page = Color.FromArgb(245, 247, 250);
        public static readonly Color SurfaceAlt = Color.FromArgb(232, 236, 242);
        public static readonly Color Header = Color.FromArgb(225, 231, 240);
        public static readonly Color Accent = Color.FromArgb(22, 119, 255);
        public static readonly Color Text = Color.FromArgb(31, 31, 31);
    }
}
