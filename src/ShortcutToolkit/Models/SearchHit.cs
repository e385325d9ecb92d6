/*
 * Carries one file-search hit: where the file is, its name, size and modification time, the first
 * matching line, a match count and preview lines. The preview list starts empty.
 */
using System.Collections.Generic;

namespace ShortcutToolkit.Models
{
    /// <summary>文件搜索的一条结果。</summary>
    public class SearchHit
    {
        public string Path { get; set; }
        public string Name { get; set; }
        /// <summary>小写、带点的扩展名。</summary>
        public string Ext { get; set; }
        public long Size { get; set; }
        /// <summary>最后修改时间（Unix 毫秒，UTC）。</summary>
        public long Mtime { get; set; }
        /// <summary>第一处命中所在行（从 1 起）。</summary>
        public int Line { get; set; }
        public int Matches { get; set; }
        public List<string> Previews { get; set; } = new List<string>();
    }
}
