using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// 在根目录下递归查找 Mir 版本目录（同步工具的左侧列表）。
    /// 版本目录的判定沿用 KaiquService 的服务端标志：目录下有 Mir200\!Setup.txt 或 Mir2\!Setup.txt
    /// （FindSetupFile 的服务端候选），或者有 Mir200 文件夹且同级还有 DBServer / LoginSrv / LoginGate
    /// 任一文件夹（StartZoneServices 启动的组件）。找到后不再进入其内部。
    /// </summary>
    public static class ZoneSearchService
    {
        private static readonly string[] ServerDirs = { "DBServer", "LoginSrv", "LoginGate" };

        /// <summary>
        /// Walks root (itself included) depth first, sub-folders in name order. keyword matches the
        /// folder name or full path ignoring case; empty keeps all. Folders that cannot be listed are
        /// skipped, and the walk stops once maxResults entries are found.
        /// </summary>
        public static List<ZoneEntry> Search(string root, string keyword, int maxResults)
        {
            var result = new List<ZoneEntry>();
            string kw = (keyword ?? "").Trim();
            var stack = new Stack<string>();
            stack.Push(Path.GetFullPath(root));
            while (stack.Count > 0 && result.Count < maxResults)
            {
                string dir = stack.Pop();
                if (IsVersionDir(dir))
                {
                    string name = Path.GetFileName(dir.TrimEnd('\\', '/'));
                    if (kw.Length == 0
                        || name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                        || dir.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                        result.Add(new ZoneEntry { Name = name, Path = dir });
                    continue;
                }
                List<string> subs;
                try { subs = Net35.EnumerateDirectories(dir).ToList(); }
                catch { continue; /* 无权限等，跳过 */ }
                // Pushed in reverse so they are popped in name order.
                foreach (string sub in subs.OrderByDescending(s => s, StringComparer.OrdinalIgnoreCase)) stack.Push(sub);
            }
            return result;
        }

        private static bool IsVersionDir(string dir)
        {
            if (File.Exists(Path.Combine(dir, "Mir200", "!Setup.txt")) || File.Exists(Path.Combine(dir, "Mir2", "!Setup.txt"))) return true;
            return Directory.Exists(Path.Combine(dir, "Mir200")) && ServerDirs.Any(d => Directory.Exists(Path.Combine(dir, d)));
        }
    }
}
