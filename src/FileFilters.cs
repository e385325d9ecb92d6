using System;
using System.Collections.Generic;
using System.IO;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// Mir 版本目录的规避规则：地图（Map）、声音（Wav）资源与日志（Log）既大又不含可改的文本，
    /// 批量替换和文件搜索默认跳过（SearchOptions.ExcludeMapWavLog / ReplaceOptions.SkipMir）。
    /// mir 参数为 false 时不套用这些规则。
    /// </summary>
    public static class FileFilters
    {
        private static readonly HashSet<string> SkipExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".map", ".wav", ".mp3", ".log" };
        private static readonly HashSet<string> SkipDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "map", "wav", "log", "logs" };

        /// <summary>ext 为带点的扩展名，如 ".map"。</summary>
        public static bool ShouldSkipExtension(string ext, bool mir)
        {
            return mir && !string.IsNullOrEmpty(ext) && SkipExtensions.Contains(ext);
        }

        /// <summary>.log 文件，或放在 Log / Logs 目录里的文件。</summary>
        public static bool IsLogFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (string.Equals(Path.GetExtension(path), ".log", StringComparison.OrdinalIgnoreCase)) return true;
            string parent = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
            return string.Equals(parent, "log", StringComparison.OrdinalIgnoreCase) || string.Equals(parent, "logs", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>dirName 为不带路径的目录名，如 "Map"。</summary>
        public static bool ShouldSkipDirectory(string dirName, bool mir)
        {
            return mir && !string.IsNullOrEmpty(dirName) && SkipDirectories.Contains(dirName);
        }
    }
}
