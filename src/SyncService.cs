using System;
using System.Collections.Generic;
using System.IO;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>同步结果：按文件计数。</summary>
    public class SyncReport
    {
        public int Copied;
        public int Skipped;
        public int Failed;
    }

    /// <summary>
    /// 同步工具的拷贝引擎：把文件/文件夹原名拷到每个版本目录的根下，文件夹递归。
    /// </summary>
    public static class SyncService
    {
        /// <summary>
        /// Each source's folders and files are listed once up front, so total (files per path times
        /// zones) is known before the first copy and a target inside a source cannot feed the copy
        /// back into itself. progress(done, total) follows every file; isCancelled is checked
        /// before each one and the report so far is returned. Skipped: the target is the source
        /// itself, or already exists while overwrite is off. Failed: a missing or unreadable
        /// source, or a file that could not be copied; each is logged.
        /// </summary>
        public static SyncReport SyncToZones(List<ZoneEntry> zones, List<string> paths, bool overwrite, Action<string> log, Action<int, int> progress, Func<bool> isCancelled)
        {
            var report = new SyncReport();
            Action<string> fail = msg => { report.Failed++; if (log != null) log(msg); };

            var sources = new List<Source>();
            int perZone = 0;
            foreach (string p in paths)
            {
                var src = new Source { Path = p, Name = Path.GetFileName(p.TrimEnd('\\', '/')) };
                if (File.Exists(p)) src.Files.Add("");
                else if (Directory.Exists(p))
                {
                    // "" stands for the folder itself, so an empty folder is still created.
                    src.Dirs.Add("");
                    try { ListTree(p, "", src.Dirs, src.Files); }
                    catch (Exception ex) { fail("读取失败：" + p + " - " + ex.Message); continue; }
                }
                else { fail("源路径不存在：" + p); continue; }
                sources.Add(src);
                perZone += src.Files.Count;
            }

            int total = perZone * zones.Count, done = 0;
            foreach (ZoneEntry zone in zones)
            {
                foreach (var src in sources)
                {
                    string target = Path.Combine(zone.Path, src.Name);
                    foreach (string rel in src.Dirs)
                    {
                        try { Directory.CreateDirectory(Path.Combine(target, rel)); }
                        catch (Exception ex) { fail("创建目录失败：" + Path.Combine(target, rel) + " - " + ex.Message); }
                    }
                    foreach (string rel in src.Files)
                    {
                        if (isCancelled != null && isCancelled()) return report;
                        // A file source's single relative path is "", which Combine maps onto the path itself.
                        CopyOne(Path.Combine(src.Path, rel), Path.Combine(target, rel), overwrite, report, fail);
                        done++;
                        if (progress != null) progress(done, total);
                    }
                }
            }
            return report;
        }

        // 一个待同步的源：目标名 + 相对源的子目录与文件
        private class Source
        {
            public string Path, Name;
            public List<string> Dirs = new List<string>(), Files = new List<string>();
        }

        // 递归列出 dir 下的子目录与文件（相对 dir 的路径），出错时抛给调用方
        private static void ListTree(string dir, string rel, List<string> dirs, List<string> files)
        {
            foreach (string f in Directory.GetFiles(Path.Combine(dir, rel))) files.Add(Path.Combine(rel, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(Path.Combine(dir, rel)))
            {
                string sub = Path.Combine(rel, Path.GetFileName(d));
                dirs.Add(sub);
                ListTree(dir, sub, dirs, files);
            }
        }

        private static void CopyOne(string from, string to, bool overwrite, SyncReport report, Action<string> fail)
        {
            try
            {
                if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase)
                    || (!overwrite && File.Exists(to))) { report.Skipped++; return; }
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(from, to, true);
                report.Copied++;
            }
            catch (Exception ex) { fail("复制失败：" + from + " -> " + to + " - " + ex.Message); }
        }
    }
}
