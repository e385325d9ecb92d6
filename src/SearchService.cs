/*
 * Searches one or more root folders for files by name pattern, extension, size, modification time
 * and, optionally, keywords in their text. Search works in two phases. EnumerateFiles first walks
 * each root serially into a shared queue capped at MaxCandidates. Parallel workers then pass each
 * candidate to Evaluate and add hits under a lock until MaxResults is reached. Hits are also
 * queued and delivered to batchFound in batches through tryFlush, and a shared reachedMax flag
 * stops all workers early. Paths longer than 248 characters get the \\?\ prefix only if the
 * startup probe succeeded, and StripLong removes it before paths are stored.
 */
using ShortcutToolkit.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace ShortcutToolkit.Services
{
    public static class SearchService
    {
        /// <summary>
        /// Default behaviour: subfolders are searched, at most 5000 results are kept, and content
        /// is scanned only in files up to 2048 KB. MinKb, MaxKb, From and To apply no bound when
        /// null.
        /// </summary>
        public class SearchOptions
        {
            public bool Subdirs { get; set; } = true;
            public bool ExcludeMapWavLog { get; set; } = true;
            public int MaxResults { get; set; } = 5000;
            public int MaxContentSearchKb { get; set; } = 2048;
            public string ExcludeKeywords { get; set; } = "";
            /// <summary>
            /// Entries are lowercased and matched as substrings of subfolder names, so "log" also
            /// skips a folder named "blog".
            /// </summary>
            public string BlackDirs { get; set; } = "backup,bak,日志,log,map,wav";
            public long? MinKb { get; set; }
            public long? MaxKb { get; set; }
            public DateTime? From { get; set; }
            public DateTime? To { get; set; }
            /// <summary>
            /// When false, a line must contain every keyword. When true, any one keyword is enough.
            /// </summary>
            public bool KeywordOr { get; set; }
            /// <summary>
            /// When true, .txt and .ini files are dropped while enumerating.
            /// </summary>
            public bool OtherFormats { get; set; }
        }

        /// <summary>
        /// One queue is shared by all roots, so a later root gets only the room that earlier roots
        /// left under this cap.
        /// </summary>
        private const int MaxCandidates = 1200000;

        // --------------------------------------------------------------
        // 长路径支持
        // --------------------------------------------------------------
        private static readonly bool LongPathSupported = ProbeLongPath();

        /// <summary>
        /// Runs once during static initialisation. It reads at most one entry from the system drive
        /// root, and any exception counts as no support.
        /// </summary>
        private static bool ProbeLongPath()
        {
            try
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
                // 仅测试系统盘根目录能否以 \\?\ 前缀枚举,失败则视为环境不支持长路径
                foreach (var _ in Directory.EnumerateFileSystemEntries(@"\\?\" + root)) { GC.KeepAlive(_); break; }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// For example, a 300-character "\\server\share\..." becomes "\\?\UNC\server\share\...".
        /// Paths of 248 characters or fewer are returned unchanged.
        /// </summary>
        private static string ToLongPath(string p)
        {
            if (string.IsNullOrEmpty(p)) return p;
            if (p.StartsWith(@"\\?\")) return p;               // 已经是长路径前缀
            if (!LongPathSupported) return p;                   // 系统/环境不支持 -> 退回原行为
            if (p.Length <= 248) return p;                      // 短路径加前缀无意义,也避免兼容问题
            if (p.StartsWith(@"\\"))                            // UNC 路径
                return @"\\?\UNC\" + p.Substring(2);
            return @"\\?\" + p;
        }

        // 把内部 \\?\ 路径剥掉，保证输出给用户的路径/日志/CSV 看起来正常
        private static string StripLong(string p)
        {
            // Reverses ToLongPath: Substring(8) drops the eight-character "\\?\UNC\" prefix, and
            // Substring(4) drops "\\?\".
            if (p.StartsWith(@"\\?\UNC\")) return @"\\" + p.Substring(8);
            if (p.StartsWith(@"\\?\")) return p.Substring(4);
            return p;
        }

        // --------------------------------------------------------------
        // 内存自适应
        // 32 位进程 -> 安全线约 900MB
        // 64 位进程 -> 3GB
        // --------------------------------------------------------------
        private static readonly long MemoryLimit =
            (long)(IntPtr.Size == 4 ? 900UL * 1024 * 1024
                            : 3UL * 1024 * 1024 * 1024);

        /// <summary>
        /// Returns an empty list if cancelled during enumeration. If cancelled during evaluation it
        /// returns the hits gathered so far, never more than opts.MaxResults. batchFound runs on
        /// whichever thread performs a flush.
        /// </summary>
        public static List<SearchHit> Search(
            string folders, string fileName, string keyword, string exts,
            SearchOptions opts = null,
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default,
            Action<IList<SearchHit>> batchFound = null,
            Action<string> warn = null)
        {
            if (opts == null) opts = new SearchOptions();
            var extList = ParseExts(exts);
            var includeKeywords = SplitSearchWords(keyword);
            var excludeKeywords = SplitSearchWords(opts.ExcludeKeywords);
            // Without keywords, Evaluate never opens a file's contents.
            bool hasKeyword = includeKeywords.Count > 0;

            // Roots that do not exist are dropped without a warning, unless they are rooted and
            // longer than 240 characters.
            var folderList = SplitPaths(folders);

            var blackDirs = SplitTokens(opts.BlackDirs).Select(x => x.ToLowerInvariant()).ToList();

            int scanned = 0;
            var result = new List<SearchHit>();
            var rlock = new object();
            // Set when MaxResults is reached or memory goes over MemoryLimit. Workers test it on
            // entry, so the remaining candidates are skipped.
            bool reachedMax = false;            // 一旦达标立刻影响所有线程,避免继续枚举/写 CSV

            // --- 批量缓冲:每找到一个立刻 UI.Invoke 会让 UI 线程被打爆,
            //     这里用一个 ConcurrentQueue 做缓冲,后台线程每隔约 128 条或 200ms
            //     把积攒的批一次性回调给 UI,大幅提高大结果集下的响应性 ---
            var pendingHits = new ConcurrentQueue<SearchHit>();
            var flushLock = new object();
            // Counts hits that are queued but not yet delivered. It is always read and changed
            // through Interlocked.
            long pendingCount = 0;
            int lastFlush = Environment.TickCount;
            const int BatchSize = 128;
            const int BatchIntervalMs = 200;

            // A non-forced call delivers only when at least 128 hits are pending or 200 ms have
            // passed since the last flush. For example, 50 pending hits 100 ms after a flush wait
            // for later. Because the callback runs inside flushLock, batches never overlap.
            Action<bool> tryFlush = (force) =>
            {
                if (Interlocked.Read(ref pendingCount) == 0) return;
                lock (flushLock)
                {
                    // 双重检查锁定 - 另一个线程可能已经刷过了
                    if (Interlocked.Read(ref pendingCount) == 0) return;
                    int now = Environment.TickCount;
                    if (!force && (Interlocked.Read(ref pendingCount) < BatchSize && (now - lastFlush) < BatchIntervalMs))
                        return;

                    var batch = new List<SearchHit>();
                    while (pendingHits.TryDequeue(out var h))
                        batch.Add(h);
                    // Only the drained hits are taken off the count, so a hit queued meanwhile
                    // keeps it above zero for the next flush.
                    Interlocked.Add(ref pendingCount, -batch.Count);
                    lastFlush = Environment.TickCount;

                    try { batchFound?.Invoke(batch); } catch { /* ignore UI exceptions */ }
                }
            };

            // Filled entirely in phase one and only read by Parallel.ForEach in phase two.
            var candidates = new ConcurrentQueue<string>();
            // 第一阶段:串行收集候选文件(目录枚举本身是磁盘IO,无法从并行里得到加速)
            foreach (var root in folderList)
            {
                EnumerateFiles(root, opts, blackDirs, cancellationToken, candidates, MaxCandidates);
                if (cancellationToken.IsCancellationRequested) return new List<SearchHit>();
            }
            // Enumeration stops exactly at the cap, so reaching it means some files were never
            // listed.
            if (candidates.Count >= MaxCandidates)
                warn?.Invoke($"候选文件过多（已超过 {MaxCandidates} 个），本次只扫描了前面部分，建议缩小目录或加文件类型过滤");

            // 第二阶段:多线程评估命中(磁盘读 + 关键词扫描,IO 被拉开时多线程才有意义)
            var po = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(2, Math.Min(12, Environment.ProcessorCount)),
                CancellationToken = cancellationToken
            };
            // Progress is sent at most once per 120 ms and only on every 100th file.
            // CompareExchange lets only one thread report in each interval, so file 300 reaching
            // here 150 ms after the last report wins.
            int lastProgressTick = 0;
            try
            {
                // The 0x1FFF mask checks memory when this counter is a multiple of 8192.
                long tickCounter = 0;
                int memoryWarned = 0;   // 只提示一次,并发线程下用标志保证不重复弹
                Parallel.ForEach(candidates, po, full =>
                {
                    if (reachedMax || cancellationToken.IsCancellationRequested) return;
                    // Counts only candidates that passed the early exit, so the final progress
                    // reflects files evaluated rather than files listed.
                    int s = Interlocked.Increment(ref scanned);
                    // 进度不必每个文件都报,每 100 个报一次
                    if ((s % 100) == 0)
                    {
                        int now = Environment.TickCount;
                        int prev = Volatile.Read(ref lastProgressTick);
                        if (now - prev >= 120 && Interlocked.CompareExchange(ref lastProgressTick, now, prev) == prev)
                            progress?.Report(s);
                    }

                    // 内存检查:GC.GetTotalMemory 有一定开销,按 1/8192 抽样即可
                    if ((Interlocked.Increment(ref tickCounter) & 0x1FFF) == 0 && GC.GetTotalMemory(false) > MemoryLimit)
                    {
                        // The file in hand is still evaluated but is then dropped at the lock,
                        // because reachedMax is checked there again.
                        reachedMax = true;
                        if (Interlocked.Exchange(ref memoryWarned, 1) == 0)
                            warn?.Invoke("内存占用过高，已提前结束本次查询（建议缩小目录范围或加文件类型过滤）");
                    }

                    // A null result means a filter rejected the file or an error occurred.
                    var hit = Evaluate(full, opts, extList, fileName, includeKeywords, excludeKeywords, hasKeyword);
                    if (hit == null) return;

                    lock (rlock)
                    {
                        // Checking and adding under rlock keeps result at or below MaxResults. The
                        // first hit past the limit stops all workers.
                        if (reachedMax || result.Count >= opts.MaxResults)
                        {
                            reachedMax = true;
                            return;
                        }
                        result.Add(hit);
                    }

                    // 放入缓冲区,由后台线程批量 Invoke 回 UI
                    pendingHits.Enqueue(hit);
                    Interlocked.Increment(ref pendingCount);
                    tryFlush(false);
                });
            }
            catch (OperationCanceledException) { /* 用户取消,直接返回已有结果 */ }

            // Reports the final evaluated count even when no 100-file step was reached.
            progress?.Report(scanned);
            // 把缓冲区里残余的结果也发出去(force 刷新)
            tryFlush(true);
            // The lock already caps result, so this produces a copy of at most MaxResults hits.
            return result.Take(opts.MaxResults).ToList();
        }

        /// <summary>
        /// Walks directories depth-first with an explicit stack, listing each directory's files
        /// before its subfolders. Because the stack is last-in first-out, subfolders are visited in
        /// reverse listing order. An exception abandons the rest of that directory, but entries
        /// already queued or pushed remain.
        /// </summary>
        private static void EnumerateFiles(
            string root, SearchOptions opts, List<string> blackDirs,
            CancellationToken ct, ConcurrentQueue<string> candidates, int maxCandidates = int.MaxValue)
        {
            var stack = new Stack<string>();
            stack.Push(ToLongPath(root));

            while (stack.Count > 0)
            {
                if (ct.IsCancellationRequested) return;
                // The cap is checked before each directory and each file, and this walk is
                // single-threaded, so the queue never grows past maxCandidates.
                if (candidates.Count >= maxCandidates) return;
                string dir = stack.Pop();

                try
                {
                    foreach (var file in Net35.EnumerateFiles(dir))
                    {
                        if (ct.IsCancellationRequested) return;
                        if (candidates.Count >= maxCandidates) return;
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        // FileFilters applies its extension and log-file checks only when
                        // ExcludeMapWavLog is set.
                        if (opts.ExcludeMapWavLog && FileFilters.ShouldSkipExtension(ext, true)) continue;
                        if (opts.ExcludeMapWavLog && FileFilters.IsLogFile(file)) continue;
                        if (opts.OtherFormats && (ext == ".txt" || ext == ".ini")) continue;
                        candidates.Enqueue(StripLong(file));
                    }

                    // This continues the while loop, so with Subdirs off only the root's own files
                    // are collected.
                    if (!opts.Subdirs) continue;

                    foreach (var sub in Net35.EnumerateDirectories(dir))
                    {
                        if (ct.IsCancellationRequested) return;
                        string name = Path.GetFileName(sub) ?? "";
                        string lowerName = name.ToLowerInvariant();
                        if (opts.ExcludeMapWavLog && FileFilters.ShouldSkipDirectory(name, true)) continue;
                        // The BlackDirs check applies even when ExcludeMapWavLog is off, comparing
                        // the lowercased name against each token.
                        if (blackDirs.Any(x => lowerName.Contains(x))) continue;
                        stack.Push(ToLongPath(sub));
                    }
                }
                catch
                {
                    // 无权限/路径不存在 直接跳过
                }
            }
        }

        /// <summary>
        /// Runs cheap metadata filters first, in the order extension, name, size and date. It opens
        /// file contents only when keywords were given. Any exception makes it return null.
        /// </summary>
        private static SearchHit Evaluate(
            string full, SearchOptions opts, List<string> extList,
            string fileName, List<string> includeKeywords, List<string> excludeKeywords, bool hasKeyword)
        {
            try
            {
                FileInfo fi;
                // Candidates are stored without the prefix, so a long path may throw here. The
                // retry uses the \\?\ form when ToLongPath adds one.
                try { fi = new FileInfo(full); }
                catch (PathTooLongException) { fi = new FileInfo(ToLongPath(full)); }
                string ext = fi.Extension.ToLowerInvariant();

                // An empty extension list accepts every extension.
                if (extList.Count > 0 && !extList.Contains(ext)) return null;
                if (!MatchName(fi.Name, fileName)) return null;
                // Both size bounds are inclusive. For example, MinKb 10 rejects files under 10240
                // bytes.
                if (opts.MinKb.HasValue && fi.Length < opts.MinKb.Value * 1024) return null;
                if (opts.MaxKb.HasValue && fi.Length > opts.MaxKb.Value * 1024) return null;
                // Both date bounds are inclusive and compare local LastWriteTime.
                if (opts.From.HasValue && fi.LastWriteTime < opts.From.Value) return null;
                if (opts.To.HasValue && fi.LastWriteTime > opts.To.Value) return null;

                // 输出给用户的 path 始终用原始路径(不带 \\?\ 前缀)
                var hit = new SearchHit
                {
                    Path = full,
                    Name = fi.Name,
                    Ext = ext,
                    Size = fi.Length,
                    Mtime = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                };

                if (hasKeyword)
                {
                    // With the default limit, files over 2,097,152 bytes are rejected outright
                    // rather than returned as name-only hits.
                    if (fi.Length > opts.MaxContentSearchKb * 1024L) return null;
                    // Binary detection looks at the first 4096 bytes only, and the encoding is
                    // guessed from the first 65536. Contents are read through fi, which holds the
                    // \\?\ form when the plain path was too long.
                    if (TextEncodingService.IsLikelyBinary(fi.FullName, 4096)) return null;

                    try
                    {
                        var enc = TextEncodingService.DetectEncodingHead(fi.FullName, 65536);
                        using (var sr = new StreamReader(fi.FullName, enc))
                        {
                            string line;
                            int lineNo = 0;
                            int matchCount = 0;
                            bool found = false;
                            // Collects, case-insensitively, which keywords appeared on any line
                            // that matched.
                            var foundKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            bool excludedByKeyword = false;
                            while ((line = sr.ReadLine()) != null)
                            {
                                lineNo++;
                                // An exclude keyword on any line rejects the whole file. Reading
                                // stops at 500 counted matches, though, so an exclude keyword
                                // after that point is never seen.
                                if (excludeKeywords.Any(x => line.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0))
                                {
                                    excludedByKeyword = true;
                                    break;
                                }
                                // In AND mode every keyword must be on the same line, which also
                                // satisfies the count check after the loop.
                                bool lineMatched = opts.KeywordOr
                                    ? includeKeywords.Any(x => line.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)
                                    : includeKeywords.All(x => line.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
                                if (lineMatched)
                                {
                                    foreach (var kw in includeKeywords)
                                    {
                                        if (line.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                                            foundKeywords.Add(kw);
                                    }
                                    // Line keeps the 1-based number of the first matching line.
                                    if (!found) { hit.Line = lineNo; found = true; }
                                    // 预览保存去掉首尾空白后的文本,空行不收录
                                    string strippedLine = line.Trim();
                                    // At most five previews are kept, each cut to 300 characters.
                                    if (strippedLine.Length > 0 && hit.Previews.Count < 5)
                                        hit.Previews.Add(strippedLine.Length > 300 ? strippedLine.Substring(0, 300) : strippedLine);

                                    // AND 模式下仅统计首个匹配关键词出现次数
                                    string firstKw = !opts.KeywordOr
                                        ? (foundKeywords.FirstOrDefault() ?? includeKeywords.First())
                                        : null; // null 表示 OR 模式下按各关键词都扫
                                    // Counting is case-insensitive and never overlaps, because pos
                                    // moves past each match. For example, "aa" in "aaaa" counts 2.
                                    if (firstKw != null)
                                    {
                                        int pos = 0, n = line.Length, m = firstKw.Length;
                                        while (pos + m <= n)
                                        {
                                            int idx = line.IndexOf(firstKw, pos, StringComparison.OrdinalIgnoreCase);
                                            if (idx < 0) break;
                                            matchCount++;
                                            if (matchCount >= 500)
                                            {
                                                // 达到统计上限,结束本行扫描
                                                pos = n;
                                                break;
                                            }
                                            pos = idx + m;
                                        }
                                    }
                                    else
                                    {
                                        // OR mode counts every keyword. For example, keywords "ab"
                                        // and "cd" on the line "ab cd ab" add 3.
                                        foreach (var kw in includeKeywords)
                                        {
                                            int pos = 0, n = line.Length, m = kw.Length;
                                            while (pos + m <= n)
                                            {
                                                int idx = line.IndexOf(kw, pos, StringComparison.OrdinalIgnoreCase);
                                                if (idx < 0) break;
                                                matchCount++;
                                                if (matchCount >= 500) { pos = n; break; }  // 同上
                                                pos = idx + m;
                                            }
                                            if (matchCount >= 500) break;
                                        }
                                    }
                                    // The 500 cap applies to the whole file, not per line, so
                                    // reaching it stops reading the file.
                                    if (matchCount >= 500) break;
                                }
                            }
                            if (excludedByKeyword) return null;
                            if (!opts.KeywordOr && foundKeywords.Count != includeKeywords.Count) return null;
                            if (foundKeywords.Count == 0) return null;
                            // Matches is at least the number of distinct keywords found.
                            hit.Matches = Math.Max(matchCount, foundKeywords.Count);
                        }
                    }
                    catch { return null; }
                }

                return hit;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes a header row plus one row per hit. Text fields are quoted with inner quotes
        /// doubled, size and match count are unquoted, and only the first preview is included. The
        /// file is written as UTF-8 with a byte-order mark.
        /// </summary>
        public static void ExportCsv(string path, IEnumerable<SearchHit> hits)
        {
            var sb = new StringBuilder();
            sb.AppendLine("文件名,路径,大小,修改时间,匹配数,预览");
            foreach (var h in hits)
            {
                string preview = h.Previews.Count > 0 ? h.Previews[0] : "";
                sb.AppendLine($"\"{Esc(h.Name)}\",\"{Esc(h.Path)}\",{h.Size},{FormatTime(h.Mtime)},{h.Matches},\"{Esc(preview)}\"");
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string Esc(string s) => (s ?? "").Replace("\"", "\"\"");

        private static string FormatTime(long ms)
        {
            // Converts the stored UTC milliseconds to local time for display.
            return Net35.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// A blank pattern matches every name. A pattern containing * or ? must match the whole
        /// name, case-insensitively, so "*.log" matches "App.LOG" but not "app.log.1". Anything
        /// else is a case-insensitive substring test, and a regex timeout after 300 ms counts as no
        /// match.
        /// </summary>
        private static bool MatchName(string name, string pattern)
        {
            if (Net35.IsWhite(pattern)) return true;
            pattern = pattern.Trim();
            if (pattern.Contains("*") || pattern.Contains("?"))
            {
                // 用户输入的 */? 按通配符匹配
                string esc = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                try
                {
                    return Regex.IsMatch(name, esc, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(300));
                }
                catch (RegexMatchTimeoutException) { return false; }
            }
            return name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Example: "txt, .INI" gives ".txt" and ".ini"; ".*" (all formats) adds nothing.
        /// </summary>
        public static List<string> ParseExts(string exts)
        {
            return SplitTokens(exts).Select(s =>
            {
                s = s.ToLowerInvariant();
                return s.StartsWith(".") ? s : "." + s;
            }).Where(s => s != ".*").ToList();
        }

        public static List<string> SplitPaths(string s)
        {
            // Because && binds tighter than ||, a token is kept if it exists, or if it is rooted
            // and longer than 240 characters.
            return SplitTokens(s).Where(t => Directory.Exists(t) || t.Length > 240 && Path.IsPathRooted(t)).ToList();
        }

        public static List<string> SplitTokens(string s)
        {
            // The separators are semicolon, pipe, comma (ASCII and full-width forms) and line
            // breaks. Spaces are not separators, so "C:\My Files" stays one token.
            return Regex.Split(s ?? "", @"[;；|,，\r\n]+").Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        public static List<string> SplitSearchWords(string s)
        {
            // Whitespace is also a separator here, so "foo bar" gives two keywords.
            return Regex.Split(s ?? "", @"[;；|,，\r\n\s]+").Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }
}
