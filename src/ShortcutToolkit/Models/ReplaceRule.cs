/*
 * The backup choice applied before a replacement, and one find/replace rule with flags for
 * regular-expression and case-sensitive matching.
 */
namespace ShortcutToolkit.Models
{
    /// <summary>替换前的备份方式。</summary>
    public enum BackupKind
    {
        /// <summary>备份到同目录下的备份子目录（按日期分层）。</summary>
        Subdir,
        /// <summary>就地备份为 文件名.bak_时间戳。</summary>
        InlineBak
    }

    /// <summary>一条查找 / 替换规则。</summary>
    public class ReplaceRule
    {
        public string Find { get; set; }
        public string Replace { get; set; }
        public bool Regex { get; set; }
        public bool CaseSensitive { get; set; }
    }
}
