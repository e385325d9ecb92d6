/*
 * Holds the launcher's local data shapes: a list of per-program preference overrides, and
 * categories that each hold shortcut items.
 */
using System.Collections.Generic;

namespace ShortcutToolkit.Models
{
    /// <summary>工具包本地数据。</summary>
    public class ToolkitDb
    {
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public List<ProgramItemOverride> ProgramOverrides { get; set; }
    }

    /// <summary>用户对某个程序项的本地偏好（隐藏、改名、置顶、排序）。</summary>
    public class ProgramItemOverride
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Hidden { get; set; }
        /// <summary>null 表示没有偏好。</summary>
        public bool? Pinned { get; set; }
        /// <summary>手动排序位置；null 表示未手动排序。</summary>
        public int? Sort { get; set; }
    }

    /// <summary>启动器里的一个分类。</summary>
    public class Category
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Starts empty, so items can be added without a null check.
        /// </summary>
        public List<ShortcutItem> Items { get; set; } = new List<ShortcutItem>();
    }

    /// <summary>启动器里的一个快捷项。</summary>
    public class ShortcutItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Icon { get; set; }
        public int Order { get; set; }
        public bool Pinned { get; set; }
    }
}
