using System.Drawing;

namespace ShortcutToolkit.Controls
{
    /// <summary>Ant Design 默认主题的颜色令牌（浅色）。</summary>
    public static class AntdTheme
    {
        public static readonly Color Primary = Color.FromArgb(22, 119, 255);        // #1677ff
        public static readonly Color PrimaryActive = Color.FromArgb(9, 88, 217);    // #0958d9
        public static readonly Color PrimaryBg = Color.FromArgb(230, 244, 255);     // #e6f4ff
        public static readonly Color BgLayout = Color.FromArgb(245, 245, 245);      // #f5f5f5
        public static readonly Color Border = Color.FromArgb(217, 217, 217);        // #d9d9d9
        public static readonly Color BorderSecondary = Color.FromArgb(240, 240, 240); // #f0f0f0
        public static readonly Color Split = Color.FromArgb(240, 240, 240);
        public static readonly Color StripeRow = Color.FromArgb(250, 250, 250);     // #fafafa
        public static readonly Color ProgressTrack = Color.FromArgb(235, 235, 235);
        public static readonly Color Text = Color.FromArgb(31, 31, 31);             // rgba(0,0,0,.88) on white
        public static readonly Color TextSecondary = Color.FromArgb(89, 89, 89);    // rgba(0,0,0,.65)
        public static readonly Color TextTertiary = Color.FromArgb(140, 140, 140);  // rgba(0,0,0,.45)
    }
}
