/*
 * User settings kept as plain properties, with defaults of 60 seconds for clipboard clearing and
 * 15 minutes for idle locking.
 */
namespace ShortcutToolkit.Models
{
    /// <summary>data\settings.json</summary>
    public class AppSettings
    {
        /// <summary>复制的敏感信息多少秒后清空剪贴板；0 或以下不清空。</summary>
        public int ClipboardClearSeconds { get; set; } = 60;
        /// <summary>主密码的加盐 PBKDF2 哈希（Base64，旧版文件为 SHA-256）；空表示未设主密码。</summary>
        public string MasterPasswordHash { get; set; }
        /// <summary>
        /// The salt that goes with MasterPasswordHash.
        /// </summary>
        public string MasterPasswordSalt { get; set; }
        /// <summary>空闲多少分钟自动锁定；0 或以下按 15 分钟。</summary>
        public int LockIdleMinutes { get; set; } = 15;
        /// <summary>在线平台（公告、关于、工具与软件发布）的根地址；留空则不联网。</summary>
        public string PlatformBaseUrl { get; set; }
    }
}
