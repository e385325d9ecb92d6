/*
 * Replaces text in batches across files gathered from one or more folders. Run checks the options,
 * compiles each rule into a Regex once, and walks the folders through CollectFiles. For each file
 * it reads the text with its detected encoding and counts and applies every rule in order. It then
 * either records a preview entry, or backs the file up, snapshots its bytes for undo and writes
 * the new text back. The result collects counters, warnings, a log and per-file items, and its
 * Undo list is what Undo later replays from the same cache folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// 批量内容替换引擎：
    /// 多组规则 / 正则 / 全字匹配 / 大小写 / 转义解析(\r \n \t \xHH \uXXXX) /
    /// 匹配数上限(MaxMatchPerFile) / 预览 / 备份(两种路径) /
    /// 执行类扩展名排除 / 子目录级排除 / 替换后无变化跳过 / 二进制跳过 /
    /// 撤销快照 / 正则语法校验与错误聚合。
    /// 与所有 UI 解耦，便于单元测试与跨窗口调用。
    /// </summary>
    public class ReplaceOptions
    {
        /// <summary>
        /// Only rules whose Find is non-empty are used, and Run rejects the options when none
        /// remain.
        /// </summary>
        public List<ReplaceRule> Rules { get; set; } = new List<ReplaceRule>();
        /// <summary>多个目录用换行 / ; / | / 逗号 / 中文逗号 / 分号 分隔。</summary>
        public string Folders { get; set; } = "";
        /// <summary>要处理的扩展名（逗号/分号/换行分隔）。清空 = 不限制。</summary>
        public string Exts { get; set; } = "";
        /// <summary>
        /// When false, only the files directly inside each listed folder are collected.
        /// </summary>
        public bool Subdirs { get; set; } = true;
        /// <summary>
        /// A backup is made only for a file that is actually rewritten, never in preview.
        /// </summary>
        public bool Backup { get; set; } = true;
        /// <summary>
        /// In preview, hit files are counted and listed, but nothing is backed up, snapshotted or
        /// written.
        /// </summary>
        public bool Preview { get; set; } = false;
        /// <summary>
        /// Wraps every compiled pattern in \b(?:...)\b, so it affects literal and regex rules
        /// alike.
        /// </summary>
        public bool WholeWord { get; set; } = false;
        /// <summary>跳过过滤规则中需要规避的扩展名、目录与日志文件。</summary>
        public bool SkipMir { get; set; } = true;
        /// <summary>执行类扩展名默认排除。完全清空扩展名（强制处理所有文本）时自动失效。</summary>
        public bool ExcludeExecutables { get; set; } = true;
        /// <summary>
        /// Subdir puts copies under the file's folder in BackupRootName and then a yyyyMMdd folder,
        /// while InlineBak puts them beside the file.
        /// </summary>
        public BackupKind BackupMode { get; set; } = BackupKind.Subdir;
        /// <summary>子目录备份文件夹名。</summary>
        public string BackupRootName { get; set; } = "Backup_批量替换";
        /// <summary>撤销快照缓存目录；为空时不记录撤销快照。</summary>
        public string UndoCacheDir { get; set; } = "";
        /// <summary>单文件正则最大匹配数。</summary>
        public int MaxMatchPerFile { get; set; } = 50000;
        /// <summary>
        /// 子目录排除关键字（分隔符同上）。任一关键字与目录名逐段比较，
        /// 命中则跳过该目录及其所有子内容（子目录级排除）。备份根目录由引擎自动追加排除。
        /// </summary>
        public string ExcludeDirs { get; set; } = "";
        /// <summary>需要中断时返回 true。</summary>
        public Func<bool> IsCancelled { get; set; }
    }

    /// <summary>
    /// Binary files and files with no match add to Skipped without Hit. A hit file goes on to
    /// Changed or Skipped unless an exception stops it, and in that case it only gets an error line
    /// in Report.
    /// </summary>
    public class ReplaceEngineResult
    {
        /// <summary>由上层负责弹窗（如正则语法错误）并停止。</summary>
        public bool FatalError { get; set; }
        /// <summary>命中内容的文件数。</summary>
        public int Hit { get; set; }
        /// <summary>
        /// In preview every hit file counts as Changed, even if the replacement would leave its
        /// text the same.
        /// </summary>
        public int Changed { get; set; }
        public int Skipped { get; set; }
        /// <summary>
        /// Counts each file reached before cancellation, including files that later fail with an
        /// error.
        /// </summary>
        public int Total { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>过程日志（供 UI 打印）。</summary>
        public List<string> Report { get; set; } = new List<string>();
        /// <summary>
        /// Holds only hit files: preview entries, written files, unchanged files and files whose
        /// snapshot failed.
        /// </summary>
        public List<ContentPreviewItem> Items { get; set; } = new List<ContentPreviewItem>();
        /// <summary>替换前快照记录（供撤销使用）。</summary>
        public List<ContentUndoItem> Undo { get; set; } = new List<ContentUndoItem>();
    }

    public class ContentPreviewItem
    {
        public string File { get; set; } = "";
        public int Matches { get; set; }
        public string Status { get; set; } = "";
        public string EncodingName { get; set; } = "";
    }

    /// <summary>一条可撤销记录：替换前的文件快照 + 哈希。</summary>
    public class ContentUndoItem
    {
        /// <summary>
        /// Full path of the file that was overwritten and that Undo writes the snapshot back to.
        /// </summary>
        public string File { get; set; } = "";
        /// <summary>缓存目录内的快照文件名（相对路径，撤销时拼接 batchDir）。</summary>
        public string CacheFile { get; set; } = "";
        /// <summary>替换前的 SHA256（撤销时校验快照完整性）。</summary>
        public string Hash { get; set; } = "";
        /// <summary>替换前的字节数（便于展示/校验）。</summary>
        public long Length { get; set; }
    }

    /// <summary>
    /// Has no instance state: every member is static, and the only shared data is the read-only set
    /// of executable extensions.
    /// </summary>
    public static class ReplaceEngine
    {
        /// <summary>执行类扩展名（二进制/可执行文件），可选排除。</summary>
        static readonly HashSet<string> ExecutableExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".dll", ".sys", ".ocx", ".scr", ".com", ".cpl", ".drv", ".msi", ".msp", ".bin", ".obj", ".pdb" };

        // ========== 执行类扩展名排除 ==========
        public static bool IsExecutableExt(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return false;
            // Accepts extensions with or without the leading dot, so "exe" and ".EXE" both match,
            // ignoring case.
            var e = ext.StartsWith(".") ? ext : "." + ext;
            return ExecutableExts.Contains(e);
        }

        /// <summary>子目录排除：任一关键字与目录名逐段比较（等于或包含），命中则整目录跳过。</summary>
        public static bool IsExcludedDir(string dirName, IEnumerable<string> excludes)
        {
            foreach (var ex in excludes)
            {
                if (string.IsNullOrEmpty(ex)) continue;
                if (dirName.Equals(ex, StringComparison.OrdinalIgnoreCase)) return true;
                // Because this is a substring match, a keyword like "log" also excludes "logs" or
                // "changelog". Null or empty keywords are ignored.
                if (dirName.IndexOf(ex, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Recursively appends matching paths to outFiles. extList, excludes, skippedDirs and
        /// warnings are shared by every call in the walk.
        /// </summary>
        static void CollectFiles(string dir, ReplaceOptions opt, HashSet<string> extList, List<string> excludes, List<string> outFiles, List<string> skippedDirs, List<string> warnings)
        {
            // Any failure while listing a folder drops the rest of that subtree with a warning.
            // Files already added stay in the list.
            try
            {
                foreach (var f in Net35.EnumerateFiles(dir))
                {
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    // With SkipMir on, the FileFilters extension and log-file checks run before
                    // the user's extension list.
                    if (opt.SkipMir && (FileFilters.ShouldSkipExtension(ext, true) || FileFilters.IsLogFile(f))) continue;
                    // 完全清空扩展名（强制处理所有文本）时，执行类排除自动失效
                    if (opt.ExcludeExecutables && extList.Count == 0 && IsExecutableExt(ext)) continue;
                    // extList holds lower-case entries with a leading dot, the same form ext takes
                    // above.
                    if (extList.Count > 0 && !extList.Contains(ext)) continue;
                    outFiles.Add(f);
                }
                if (!opt.Subdirs) return;
                foreach (var sub in Net35.EnumerateDirectories(dir))
                {
                    var name = Path.GetFileName(sub) ?? "";
                    if (IsExcludedDir(name, excludes))
                    {
                        // Only the first 30 excluded folders are recorded, so the count Run
                        // reports is at most 30.
                        if (skippedDirs != null && skippedDirs.Count < 30) skippedDirs.Add(sub);
                        continue;
                    }
                    if (opt.SkipMir && FileFilters.ShouldSkipDirectory(name, true)) continue;
                    // A failure in a deeper folder is caught inside that call, so its sibling
                    // folders are still walked.
                    CollectFiles(sub, opt, extList, excludes, outFiles, skippedDirs, warnings);
                }
            }
            catch (Exception ex) { warnings.Add("警告：读取目录失败，其中文件未处理: " + dir + " - " + ex.Message); }
        }

        /// <summary>
        /// 执行批量替换整体流程。
        /// 先枚举文件并预编译规则；每个文件读取后依次应用所有规则，
        /// 仅当替换后内容确实有变化才备份、留存撤销快照并写回。
        /// </summary>
        public static ReplaceEngineResult Run(ReplaceOptions opt)
        {
            var r = new ReplaceEngineResult();
            // A missing folder list or rule list sets FatalError and returns before any file is
            // touched.
            if (Net35.IsWhite(opt.Folders)) { r.FatalError = true; r.Report.Add("请填写要处理的目录。"); return r; }

            var rules = opt.Rules.Where(x => !string.IsNullOrEmpty(x.Find)).ToList();
            if (rules.Count == 0) { r.FatalError = true; r.Report.Add("请填写查找内容。"); return r; }

            var regexes = new List<(Regex, string)>();
            foreach (var rule in rules)
            {
                try
                {
                    var rxo = rule.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
                    var pattern = rule.Regex ? rule.Find : Regex.Escape(rule.Find);
                    // The non-capturing group keeps an alternation like a|b inside both word
                    // boundaries.
                    if (opt.WholeWord) pattern = @"\b(?:" + pattern + @")\b";
                    var rx = new Regex(pattern, rxo);
                    // Testing against the empty string catches patterns such as a* that can match
                    // zero characters.
                    if (rule.Regex && rx.IsMatch(""))
                        r.Warnings.Add("警告：查找正则「" + Short(rule.Find, 40) + "」可匹配空串，会在文本每个位置产生空匹配，建议改用 .+ 或检查正则写法。");
                    // The replacement goes through Regex.Replace, so a literal rule escapes its $
                    // and only regex rules treat $1 or $$ as substitutions.
                    regexes.Add((rx, rule.Regex ? (rule.Replace ?? "") : (rule.Replace ?? "").Replace("$", "$$")));
                }
                catch (Exception ex) { r.FatalError = true; r.Report.Add("正则语法错误: " + rule.Find + " - " + ex.Message); return r; }
            }

            var extList = ParseExts(opt.Exts);
            // 备份根目录名强制列入排除，防止重复套娃
            var excludes = SplitTokens(opt.ExcludeDirs);
            // The check ignores case, so a user keyword that differs only in case is not added a
            // second time.
            if (!excludes.Contains(opt.BackupRootName, StringComparer.OrdinalIgnoreCase)) excludes.Add(opt.BackupRootName);
            var files = new List<string>();
            var skippedDirs = new List<string>();
            // Folders that do not exist are dropped without a warning.
            foreach (var dir in SplitTokens(opt.Folders).Where(Directory.Exists))
                CollectFiles(dir, opt, extList, excludes, files, skippedDirs, r.Warnings);
            // A folder listed twice, or beside one of its subfolders, gives each file once.
            files = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // A failure to create the cache folder is ignored here. It shows up later per file
            // when the snapshot write fails, and those files are left unmodified.
            if (!string.IsNullOrEmpty(opt.UndoCacheDir)) { try { Directory.CreateDirectory(opt.UndoCacheDir); } catch { } }

            if (skippedDirs.Count > 0)
                r.Warnings.Add("已按排除规则跳过 " + skippedDirs.Count + " 个目录（目录名等于或包含排除项），例如：" + Net35.Join("；", skippedDirs.Take(10)));

            int seq = 0;
            foreach (var f in files)
            {
                // Cancellation is checked once per file, so the file already being processed
                // finishes.
                if (opt.IsCancelled != null && opt.IsCancelled()) { r.Report.Add("任务已中断。"); break; }
                r.Total++;
                try
                {
                    // Binary files are counted as Skipped without being read or matched.
                    if (TextEncodingService.IsLikelyBinary(f)) { r.Skipped++; r.Report.Add("跳过(二进制): " + f); continue; }
                    string text = TextEncodingService.ReadAllTextWithEncoding(f, out var enc);
                    string replaced = text;
                    int matches = 0;
                    foreach (var (rx, rep) in regexes)
                    {
                        bool capped;
                        // Every rule's matches are counted in the original text, while replacement
                        // runs on the output of earlier rules, so the count can differ from what
                        // is actually replaced.
                        matches += CountMatches(rx, text, opt.MaxMatchPerFile, out capped);
                        // The cap limits counting only; the rule and later ones are still applied.
                        if (capped) r.Warnings.Add("警告：文件匹配数超过上限，仅统计前 " + opt.MaxMatchPerFile + " 处: " + f);
                        // Rules apply in list order, so a later rule sees text produced by earlier
                        // ones: a→b followed by b→c turns "a" into "c".
                        if (rx.IsMatch(replaced))
                            replaced = rx.Replace(replaced, rep);
                    }
                    // A file with no match for any rule is Skipped and gets no preview item.
                    if (matches == 0) { r.Skipped++; r.Report.Add("跳过: " + f); continue; }
                    r.Hit++;
                    var item = new ContentPreviewItem { File = f, Matches = matches, EncodingName = enc.EncodingName };
                    if (opt.Preview)
                    {
                        item.Status = "将修改";
                        r.Items.Add(item);
                        r.Changed++;
                        r.Report.Add(string.Format("将替换({0}处): {1}", matches, f));
                        continue;
                    }
                    // The result can equal the original, for example when Find and Replace are the
                    // same. Such files are neither backed up nor written.
                    if (replaced == text) { r.Skipped++; item.Status = "跳过(无变化)"; r.Items.Add(item); r.Report.Add("跳过(替换后无变化): " + f); continue; }
                    // The backup is made before the undo snapshot, so a failed snapshot still
                    // leaves a backup copy behind.
                    if (opt.Backup) BackupFile(f, opt.BackupMode, opt.BackupRootName);
                    // 写入前留存替换前快照，构建撤销列表
                    bool prepared = true;
                    if (!string.IsNullOrEmpty(opt.UndoCacheDir))
                    {
                        try
                        {
                            var oldBytes = File.ReadAllBytes(f);
                            // Snapshot names run 0001.bin, 0002.bin and so on within one run, and
                            // only the file name is stored in the undo record.
                            string dest = Net35.Combine(opt.UndoCacheDir, (++seq).ToString("D4") + ".bin");
                            File.WriteAllBytes(dest, oldBytes);
                            // The hash covers the bytes on disk before writing, which lets Undo
                            // detect a snapshot that changed afterwards.
                            r.Undo.Add(new ContentUndoItem { File = f, CacheFile = Path.GetFileName(dest), Hash = Sha256(oldBytes), Length = oldBytes.Length });
                        }
                        catch (Exception ex)
                        {
                            prepared = false;
                            r.Skipped++;
                            item.Status = "跳过(撤销快照失败)";
                            r.Items.Add(item);
                            r.Report.Add("跳过(撤销快照写入失败，未修改): " + f + " - " + ex.Message);
                        }
                    }
                    if (!prepared) continue;
                    // Writes back with the same Encoding object that the read returned.
                    TextEncodingService.WriteAllText(f, replaced, enc);
                    item.Status = "已修改";
                    r.Items.Add(item);
                    r.Changed++;
                    r.Report.Add(string.Format("已替换({0}处): {1}", matches, f));
                }
                catch (Exception ex) { r.Report.Add("错误: " + f + " - " + ex.Message); }
            }
            return r;
        }

        /// <summary>
        /// 撤销：按撤销列表从缓存目录复制快照覆盖目标文件。
        /// 仅处理成功时记录的文件；快照哈希与记录不符的跳过。
        /// </summary>
        public static (int Reverted, int Skipped, List<string> Report) Undo(string batchDir, List<ContentUndoItem> items)
        {
            var report = new List<string>();
            int reverted = 0, skipped = 0;
            foreach (var it in items)
            {
                try
                {
                    // Path.GetFileName strips any folder part from CacheFile, so snapshots are
                    // looked up only directly inside batchDir.
                    string cacheFile = Net35.Combine(batchDir, Path.GetFileName(it.CacheFile));
                    if (!File.Exists(cacheFile)) { skipped++; report.Add("缓存缺失: " + it.File); continue; }
                    var cachedBytes = File.ReadAllBytes(cacheFile);
                    // The hash is checked on the snapshot file, not on the target. The target is
                    // overwritten whatever it now contains.
                    if (Sha256(cachedBytes) != it.Hash)
                    { skipped++; report.Add("哈希校验失败（文件可能已被外部修改），已跳过: " + it.File); continue; }
                    File.WriteAllBytes(it.File, cachedBytes);
                    reverted++;
                    report.Add("已还原: " + it.File);
                }
                catch (Exception ex) { skipped++; report.Add("还原失败: " + it.File + " - " + ex.Message); }
            }
            return (reverted, skipped, report);
        }

        /// <summary>匹配数加上限，避免病态超大文件拖死。</summary>
        static int CountMatches(Regex re, string text, int cap, out bool capped)
        {
            capped = false;
            int n = 0;
            foreach (Match m in re.Matches(text))
            {
                // Counting stops once n reaches cap. With cap 3 and five matches, it returns 3 and
                // sets capped.
                if (++n >= cap) { capped = true; break; }
            }
            return n;
        }

        /// <summary>计算内容的 SHA256（小写十六进制），供撤销时校验。</summary>
        static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>备份单个文件（公开方法，便于单元测试）。</summary>
        public static void BackupFile(string file, BackupKind mode, string backupRootName)
        {
            // A single DateTime.Now value is used for every name part, so the stamps within one
            // backup agree.
            var now = DateTime.Now;
            if (mode == BackupKind.InlineBak)
            {
                string bak = file + ".bak_" + now.ToString("yyyyMMddHHmmss");
                // If the name is taken within the same second, _1, _2 and so on are appended until
                // a free name is found.
                int i = 0;
                while (File.Exists(bak)) bak = file + ".bak_" + now.ToString("yyyyMMddHHmmss") + "_" + (++i);
                File.Copy(file, bak);
            }
            else
            {
                // For example, b.txt in folder a saved at 14:05:09 becomes a, then BackupRootName,
                // then the date folder, holding b.txt.140509.bak.
                string dir = Net35.Combine(Path.GetDirectoryName(file) ?? "", backupRootName, now.ToString("yyyyMMdd"));
                Directory.CreateDirectory(dir);
                string name = Path.GetFileName(file) + "." + now.ToString("HHmmss") + ".bak";
                string bak = Net35.Combine(dir, name);
                int i = 0;
                while (File.Exists(bak)) bak = Net35.Combine(dir, Path.GetFileName(file) + "." + now.ToString("HHmmss") + "_" + (++i) + ".bak");
                File.Copy(file, bak);
            }
        }

        /// <summary>转义解析：支持 \\ \r \n \t \xHH \uXXXX，其余反斜杠序列原样保留。</summary>
        public static string ParseEscapes(string s, bool enabled)
        {
            // When disabled or empty, the input is returned unchanged, with null turned into an
            // empty string.
            if (!enabled || string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch != '\\') { sb.Append(ch); continue; }
                // A lone backslash at the end is kept as a backslash.
                if (i + 1 >= s.Length) { sb.Append('\\'); break; }
                char c = s[++i];
                switch (c)
                {
                    case '\\': sb.Append('\\'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'x':
                    {
                        int code = 0, cnt = 0;
                        // \x takes one or two hex digits: "\x41" gives one char of code 0x41,
                        // while "\x4g" gives char 4 followed by g.
                        while (cnt < 2 && i + 1 < s.Length && Uri.IsHexDigit(s[i + 1]))
                        {
                            code = code * 16 + Convert.ToInt32(s[++i].ToString(), 16);
                            cnt++;
                        }
                        // With no hex digit after it, the two characters \x are kept as typed.
                        if (cnt > 0) sb.Append((char)code); else sb.Append("\\x");
                        break;
                    }
                    case 'u':
                    {
                        if (i + 4 < s.Length && s.Substring(i + 1, 4).All(Uri.IsHexDigit))
                        {
                            sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16));
                            i += 4;
                        }
                        else sb.Append("\\u");
                        break;
                    }
                    // Unknown escapes such as \d keep both characters, so regex escapes survive
                    // this step.
                    default: sb.Append('\\').Append(c); break;
                }
            }
            return sb.ToString();
        }

        // ========== 工具 ==========

        public static List<string> SplitTokens(string s)
        {
            // Splits on runs of ; ； | , ， CR and LF, then trims and drops blanks, so "a; b,,c"
            // gives a, b and c.
            return Regex.Split(s ?? "", @"[;；|,，\r\n]+").Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>解析扩展名：逗号/分号/换行分隔，自动加前导点。
        /// 忽略 .* / * / *.* 等通配项（否则写进扩展名列表会因星号永远不匹配）。
        /// 写 .* 等同于不填（强制处理所有扩展名）。</summary>
        public static HashSet<string> ParseExts(string text)
        {
            // "txt, .INI, *" yields {.txt, .ini}. A list of only wildcards comes back empty, which
            // CollectFiles treats as no extension limit.
            return Net35Ext.ToHashSet(
                SplitTokens(text)
                    .Select(x => x == ".*" || x == "*" || x == "*.*" ? "" : (x.StartsWith(".") ? x : "." + x).ToLowerInvariant())
                    .Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cuts s to n characters plus an ellipsis, which keeps warning messages short.
        /// </summary>
        static string Short(string s, int n) => s.Length > n ? s.Substring(0, n) + "…" : s;
    }
}
