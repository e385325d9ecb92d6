/*
 * Describes one version folder found by the sync tool; Name and Path start as empty strings rather
 * than null.
 */
namespace ShortcutToolkit.Models
{
    /// <summary>同步工具搜到的一个版本目录。</summary>
    public class ZoneEntry
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        /// <summary>是否勾选为同步目标。</summary>
        public bool Selected { get; set; }
    }
}
