/*
 * Finds the local executable for an OnlineSoftwareDto entry and matches dropped paths to such
 * entries. Stored bindings take priority; otherwise shortcuts and the programs folder are scanned.
 * Bindings are kept in a JSON file under AppPaths.DataDir and read through All, which caches the
 * list under a lock and reloads it when the file's last-write time changes. Save writes the file
 * and refreshes that cache. ResolveLocal checks BoundPath first, then checks for an "off" record,
 * then runs Probe, and saves any scan hit through Bind. Scanning and drop matching compare names
 * through Normalize. Shortcut results are cached for 20 seconds; the programs-folder list is
 * cached until Invalidate is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>一条「服务端软件 ↔ 本机路径」的手动绑定记录。</summary>
    public sealed class ProgramLocalBinding
    {
        /// <summary>
        /// SameSoftware compares Id only when both sides are positive; zero falls back to slug,
        /// then to name.
        /// </summary>
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("slug")] public string Slug { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        /// <summary>
        /// An empty Path marks an "off" record written by Unbind.
        /// </summary>
        [JsonProperty("path")] public string Path { get; set; } = "";
        /// <summary>
        /// ResolveLocal writes "scan" here and Unbind writes "off"; other values come from the
        /// caller of Bind.
        /// </summary>
        [JsonProperty("source")] public string Source { get; set; } = "";
        /// <summary>
        /// This is a local time stamped by Bind and Unbind as "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        [JsonProperty("at")] public string At { get; set; } = "";
    }

    /// <summary>一条拖入预览命中（服务端软件 ↔ 本地路径）。</summary>
    public sealed class ProgramDropMatch
    {
        /// <summary>服务端匹配到的软件条目。</summary>
        public OnlineSoftwareDto Software { get; set; }
        /// <summary>拖入的原始路径（文件或文件夹）。</summary>
        public string DropPath { get; set; } = "";
        /// <summary>实际登记进绑定的入口文件（.exe 等）。</summary>
        public string EntryPath { get; set; } = "";
    }

    /// <summary>
    /// This wrapper gives the file its top-level shape, an object holding an "Items" array.
    /// </summary>
    internal sealed class ProgramLocalBindingFile
    {
        public List<ProgramLocalBinding> Items { get; set; } = new List<ProgramLocalBinding>();
    }

    /// <summary>
    /// 「软件一键安装」那条服务端软件对应的本机路径：
    /// ① 手动绑定（优先）  ② 自动发现（启动菜单 / 桌面快捷方式 + 数据盘 programs\）。
    /// 绑定关系落在数据盘 data\programs-local.json。
    /// </summary>
    public static class ProgramLocatorService
    {
        private const string StoreFileName = "programs-local.json";
        /// <summary>
        /// Gate serialises All, Save and Invalidate around the binding cache fields.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Callers receive this same list instance from All, so any change must be made on a copy.
        /// </summary>
        private static List<ProgramLocalBinding> _cache;
        /// <summary>
        /// This holds the file's UTC last-write time at load; MinValue means nothing was loaded
        /// from a file.
        /// </summary>
        private static DateTime _cacheStamp = DateTime.MinValue;
        /// <summary>The store exists but could not be read and no list was loaded before; Save keeps a copy of it.</summary>
        private static bool _storeUnread;

        private static string StorePath => Net35.Combine(AppPaths.DataDir, StoreFileName);

        /// <summary>
        /// Returns the shared cached list. Callers that change it copy it first with ToList. A
        /// missing file resets the cache. A read or parse error keeps the last loaded list, or an
        /// empty one when none was loaded yet.
        /// </summary>
        public static List<ProgramLocalBinding> All()
        {
            lock (Gate)
            {
                try
                {
                    string p = StorePath;
                    // A missing file yields a fresh empty list and clears the unread flag, so Save
                    // writes no backup.
                    if (!File.Exists(p))
                    {
                        _cache = new List<ProgramLocalBinding>();
                        _cacheStamp = DateTime.MinValue;
                        _storeUnread = false;
                        return _cache;
                    }
                    var stamp = File.GetLastWriteTimeUtc(p);
                    // The cached list is reused as long as the file's write time has not moved.
                    if (_cache != null && stamp == _cacheStamp) return _cache;

                    string json = File.ReadAllText(p);
                    // JSON that deserializes to null, or that has no Items, becomes an empty list.
                    _cache = JsonConvert.DeserializeObject<ProgramLocalBindingFile>(json)?.Items
                             ?? new List<ProgramLocalBinding>();
                    _cacheStamp = stamp;
                    _storeUnread = false;
                    return _cache;
                }
                catch
                {
                    // The store is flagged unread only when there is no earlier list, so the next
                    // Save copies it to .bak before replacing it.
                    if (_cache == null) _storeUnread = true;
                    return _cache ?? (_cache = new List<ProgramLocalBinding>());
                }
            }
        }

        /// <summary>False when nothing was written.</summary>
        private static bool Save(List<ProgramLocalBinding> items)
        {
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(AppPaths.DataDir);
                    string json = JsonConvert.SerializeObject(
                        new ProgramLocalBindingFile { Items = items }, Formatting.Indented);
                    // A store that could not be read is kept as .bak before it is overwritten.
                    if (_storeUnread) File.Copy(StorePath, StorePath + ".bak", true);
                    // The JSON is written as UTF-8 without a byte-order mark.
                    File.WriteAllText(StorePath, json, new UTF8Encoding(false));
                    _storeUnread = false;
                    // The cache takes ownership of the caller's list, so that list must not be
                    // changed after Save.
                    _cache = items;
                    // The stamp is read after writing, so the next All call matches it and skips
                    // rereading its own write.
                    _cacheStamp = File.Exists(StorePath)
                        ? File.GetLastWriteTimeUtc(StorePath)
                        : DateTime.MinValue;
                    return true;
                }
                catch
                {
                    // On any failure, the cache keeps its previous list and the unread flag is not
                    // cleared.
                    return false;
                }
            }
        }

        /// <summary>
        /// Id, slug and name are tried in that order, each only when both sides have one. For
        /// example, a binding with Id 0 and Slug "foo" matches software with Id 7 and Slug "FOO"
        /// through the slug.
        /// </summary>
        private static bool SameSoftware(ProgramLocalBinding b, OnlineSoftwareDto s)
        {
            if (b == null || s == null) return false;
            if (b.Id > 0 && s.Id > 0) return b.Id == s.Id;
            if (!Net35.IsWhite(b.Slug) && !Net35.IsWhite(s.Slug))
                return string.Equals(b.Slug, s.Slug, StringComparison.OrdinalIgnoreCase);
            return !Net35.IsWhite(b.Name) &&
                   string.Equals(b.Name, s.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>手动绑定路径（已失效则清绑定）。</summary>
        public static string BoundPath(OnlineSoftwareDto s)
        {
            if (s == null) return null;
            var all = All();
            // The scan runs from the end because Bind and Unbind append records, so the newest
            // matching record decides.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                if (!SameSoftware(all[i], s)) continue;
                var hit = all[i].Path;
                // An "off" record returns null without being removed.
                if (Net35.IsWhite(hit)) return null;
                if (File.Exists(hit)) return hit;
                // A path that no longer exists is removed from a copy and saved, so a later
                // ResolveLocal may scan again; the Save result is ignored.
                var next = all.ToList();
                next.RemoveAt(i);
                Save(next);
                return null;
            }
            return null;
        }

        /// <summary>
        /// This goes through BoundPath, so checking can also prune a stale binding.
        /// </summary>
        public static bool HasBinding(OnlineSoftwareDto s) =>
            s != null && !Net35.IsWhite(BoundPath(s));

        public static bool Bind(OnlineSoftwareDto s, string path, string source)
        {
            if (s == null || Net35.IsWhite(path) || !File.Exists(path)) return false;
            var list = All().ToList();
            // Any earlier record for this software, including an "off" record, is replaced.
            list.RemoveAll(b => SameSoftware(b, s));
            list.Add(new ProgramLocalBinding
            {
                Id = s.Id,
                Slug = s.Slug ?? "",
                Name = s.Name ?? "",
                Path = path,
                Source = source ?? "",
                At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            });
            return Save(list);
        }

        /// <summary>
        /// Replaces any binding with an "off" record instead of deleting it, so ResolveLocal will
        /// not scan and rebind automatically. Returns true only if a real path was bound and the
        /// change was saved.
        /// </summary>
        public static bool Unbind(OnlineSoftwareDto s)
        {
            if (s == null) return false;
            var list = All().ToList();
            // This is computed before removal, because the "off" record added below has an empty
            // path.
            bool had = list.Any(b => SameSoftware(b, s) && !Net35.IsWhite(b.Path));
            list.RemoveAll(b => SameSoftware(b, s));
            list.Add(new ProgramLocalBinding
            {
                Id = s.Id,
                Slug = s.Slug ?? "",
                Name = s.Name ?? "",
                Path = "",
                Source = "off",
                At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            });
            // Save runs first, so the "off" record is written even when nothing real was bound.
            return Save(list) && had;
        }

        /// <summary>一键安装解析该软件的本机路径：绑定 → 自动发现。</summary>
        public static string ResolveLocal(OnlineSoftwareDto s)
        {
            if (s == null) return null;
            string bound = BoundPath(s);
            if (!Net35.IsWhite(bound)) return bound;
            // BoundPath returns null for an "off" record; this check keeps Probe from rebinding
            // it.
            if (All().Any(b => SameSoftware(b, s) && Net35.IsWhite(b.Path))) return null; // 「不用本机」
            string hit = Probe(s);
            if (!Net35.IsWhite(hit))
            {
                // The hit is saved with source "scan", so the next call returns it through
                // BoundPath without scanning.
                Bind(s, hit, "scan");
                return hit;
            }
            return null;
        }

        /// <summary>清扫缓存（用户改动系统快捷方式后调用，免得还用旧结果）。</summary>
        public static void Invalidate()
        {
            lock (Gate)
            {
                // The binding cache is also cleared, so the next All rereads the file.
                _shortcutCache = null;
                _shortcutCacheAt = DateTime.MinValue;
                _programsExeCache = null;
                _cache = null;
                _cacheStamp = DateTime.MinValue;
            }
        }

        // ----------------------------------------------------------------
        // 扫描
        // ----------------------------------------------------------------

        private static DateTime _shortcutCacheAt = DateTime.MinValue;
        private static readonly TimeSpan ShortcutTtl = TimeSpan.FromSeconds(20);

        /// <summary>清扫启动菜单 / 桌面快捷方式 / 数据盘 programs\ ，找名称相符的可执行文件。</summary>
        private static string Probe(OnlineSoftwareDto s)
        {
            // The keys are the normalized name and slug, each at least two characters; with none,
            // nothing is scanned.
            var keys = NameKeys(s);
            if (keys.Count == 0) return null;

            // Shortcuts are checked before the programs folder, in the order ShortcutDirs lists
            // the folders.
            foreach (var sc in Shortcuts())
            {
                if (!keys.Contains(sc.Norm)) continue;
                // A shortcut whose target is blank or missing is skipped, and scanning continues.
                string target = ShellService.ResolveShortcutTarget(sc.FullPath);
                if (!Net35.IsWhite(target) && File.Exists(target)) return target;
            }

            foreach (var exe in ProgramsExeList())
            {
                // Matching .exe files requires exact equality after Normalize; no containment is
                // used here.
                string en = Normalize(Path.GetFileNameWithoutExtension(exe));
                if (en.Length < 2) continue;
                if (keys.Contains(en)) return exe;
            }
            return null;
        }

        private static List<string> NameKeys(OnlineSoftwareDto s)
        {
            var keys = new List<string>();
            string n1 = Normalize(s.Name);
            if (n1.Length >= 2) keys.Add(n1);
            string n2 = Normalize(s.Slug);
            if (n2.Length >= 2 && !keys.Contains(n2)) keys.Add(n2);
            return keys;
        }

        /// <summary>
        /// Folders are collected as desktop, user Programs, all-users desktop, then all-users start
        /// menu; missing ones are filtered out.
        /// </summary>
        private static IEnumerable<string> ShortcutDirs()
        {
            var dirs = new List<string>();
            Add(dirs, Environment.SpecialFolder.DesktopDirectory);
            Add(dirs, Environment.SpecialFolder.Programs);
            Add(dirs, Net35.CommonDesktopDirectory);
            Add(dirs, Net35.CommonStartMenu);
            return dirs.Where(Directory.Exists);
        }

        /// <summary>
        /// A folder that cannot be resolved is skipped silently.
        /// </summary>
        private static void Add(List<string> dirs, Environment.SpecialFolder folder)
        {
            try
            {
                string d = Environment.GetFolderPath(folder);
                if (!Net35.IsWhite(d)) dirs.Add(d);
            }
            catch { }
        }

        private sealed class ShortcutEntry
        {
            public string FullPath = "";
            public string Norm = "";
        }

        private static List<ShortcutEntry> _shortcutCache;

        private static List<ShortcutEntry> Shortcuts()
        {
            var now = DateTime.UtcNow;
            // A list younger than ShortcutTtl is reused; otherwise all folders are rescanned.
            if (_shortcutCache != null && now - _shortcutCacheAt < ShortcutTtl) return _shortcutCache;
            var list = new List<ShortcutEntry>();
            foreach (var d in ShortcutDirs())
            {
                try
                {
                    // The search is recursive; an error in one folder drops that folder's results,
                    // and the other folders still count.
                    foreach (var f in Directory.GetFiles(d, "*.lnk", SearchOption.AllDirectories))
                    {
                        string n = Normalize(Path.GetFileNameWithoutExtension(f));
                        // Names that normalize to fewer than two characters are not indexed, so
                        // they can never match.
                        if (n.Length >= 2) list.Add(new ShortcutEntry { FullPath = f, Norm = n });
                    }
                }
                catch { }
            }
            _shortcutCache = list;
            _shortcutCacheAt = now;
            return list;
        }

        private static List<string> _programsExeCache;

        private static List<string> ProgramsExeList()
        {
            // Unlike shortcuts, this list has no expiry; only Invalidate clears it.
            if (_programsExeCache != null) return _programsExeCache;
            var list = new List<string>();
            try
            {
                // The folder scanned is "programs" under AppPaths.Root, searched recursively for
                // .exe files.
                string programs = Net35.Combine(AppPaths.Root, "programs");
                if (Directory.Exists(programs))
                    list.AddRange(Directory.GetFiles(programs, "*.exe", SearchOption.AllDirectories));
            }
            catch { }
            _programsExeCache = list;
            return list;
        }

        // ----------------------------------------------------------------
        // 拖入识别
        // ----------------------------------------------------------------

        /// <summary>
        /// 把拖入的本地路径（文件 / 文件夹）和服务端软件库条目做名称匹配。
        /// 返回可挂为绑定的命中列表；EntryPath 在此阶段已解析好（目录取最佳 exe、.lnk 取目标）。
        /// </summary>
        public static List<ProgramDropMatch> MatchDrop(IEnumerable<string> dropPaths,
                                                       IEnumerable<OnlineSoftwareDto> softwares)
        {
            var hits = new List<ProgramDropMatch>();
            if (softwares == null) return hits;
            var sw = softwares.Where(x => x != null).ToList();
            if (sw.Count == 0) return hits;

            // Each dropped path yields at most one hit, and a software already matched by an
            // earlier path is skipped, so the first path wins.
            foreach (var raw in dropPaths)
            {
                string local = LocalDisplayName(raw);
                if (Net35.IsWhite(local)) continue;
                var top = MatchByName(sw, local);
                if (top == null) continue;
                if (hits.Any(x => x.Software.Id == top.Id)) continue;
                string entry = ResolveEntryFile(raw);
                if (Net35.IsWhite(entry)) continue; // 匹配到了但找不到可执行文件：不算一键可装
                hits.Add(new ProgramDropMatch { Software = top, DropPath = raw, EntryPath = entry });
            }
            return hits;
        }

        private static string LocalDisplayName(string path)
        {
            try
            {
                // A folder is named by its last segment and a file by its name without extension;
                // anything else gives null.
                if (Directory.Exists(path)) return new DirectoryInfo(path).Name;
                if (File.Exists(path)) return Path.GetFileNameWithoutExtension(path);
            }
            catch { }
            return null;
        }

        /// <summary>本地名称 → 服务端软件库条目（完全相等优先；否则取互相包含且够长的条目）。</summary>
        public static OnlineSoftwareDto MatchByName(IEnumerable<OnlineSoftwareDto> softwares, string localName)
        {
            string ln = Normalize(localName);
            // Names that normalize to fewer than two characters match nothing.
            if (ln.Length < 2) return null;

            OnlineSoftwareDto best = null;
            int bestLen = 0;
            foreach (var sw in softwares)
            {
                if (sw == null || Net35.IsWhite(sw.Name)) continue;
                string n1 = Normalize(sw.Name);
                // An exact match on name or slug returns at once, even if a fuzzy candidate was
                // found earlier.
                if (n1.Length >= 2 && n1 == ln) return sw;
                string n2 = Normalize(sw.Slug);
                if (n2.Length >= 2 && n2 == ln) return sw;

                if (ln.Length < 4 || n1.Length < 2) continue; // 太短的名称不做模糊匹配
                // Fuzzy matching uses only the name and accepts containment either way; the
                // longest normalized name wins, and ties keep the first. For example, local
                // "foobarx" against "foobar" and "foo" picks "foobar".
                if (n1.Contains(ln) || ln.Contains(n1))
                {
                    if (n1.Length > bestLen)
                    {
                        best = sw;
                        bestLen = n1.Length;
                    }
                }
            }
            return best;
        }

        /// <summary>把拖入路径解析成可执行文件：.lnk 取目标，其它文件原样返回；目录里优先取与目录同名的 exe，否则取路径最短的 exe。</summary>
        public static string ResolveEntryFile(string path)
        {
            if (Net35.IsWhite(path)) return null;
            try
            {
                if (File.Exists(path))
                {
                    // A .lnk whose target cannot be resolved falls through and is returned as the
                    // .lnk itself.
                    if ((Path.GetExtension(path) ?? "").ToLowerInvariant() == ".lnk")
                    {
                        string t = ShellService.ResolveShortcutTarget(path);
                        if (!Net35.IsWhite(t) && File.Exists(t)) return t;
                    }
                    // Any other existing file is returned unchanged, whatever its extension.
                    return path;
                }
                if (Directory.Exists(path))
                {
                    string dirName = new DirectoryInfo(path).Name;
                    string[] exes = Directory.GetFiles(path, "*.exe", SearchOption.AllDirectories);
                    // An .exe named like the folder wins at any depth, compared
                    // case-insensitively.
                    string same = exes.FirstOrDefault(f =>
                        string.Equals(Path.GetFileNameWithoutExtension(f), dirName, StringComparison.OrdinalIgnoreCase));
                    if (!Net35.IsWhite(same)) return same;
                    // Otherwise the shortest full path string wins; an empty folder gives null.
                    return exes.OrderBy(f => f.Length).FirstOrDefault();
                }
            }
            catch { }
            // Access errors and paths that are neither a file nor a folder give null.
            return null;
        }

        // ----------------------------------------------------------------
        // 名称规范化
        // ----------------------------------------------------------------

        private static readonly string[] NoiseCn =
        {
            "正式版", "绿色版", "便携版", "免安装", "单文件", "破解版", "汉化版", "中文版",
            "完整版", "安装程序", "安装包", "客户端", "官方版", "最新版", "版",
        };

        /// <summary>
        /// These words are removed only as whole words, so "pro" is stripped from "foo pro" but not
        /// from "prompt".
        /// </summary>
        private static readonly string[] NoiseEn =
        {
            "setup", "installer", "install", "portable", "green", "version", "win64", "win32",
            "x64", "x86", "full", "lite", "pro", "free", "crack", "exe", "lnk", "msi",
        };

        /// <summary>
        /// 名称规范化，给模糊匹配用：小写 + 剔除括号/版本号/「绿色版」「setup」等噪声 + 仅留字母数字。
        /// </summary>
        public static string Normalize(string raw)
        {
            // For example, "Foo Bar Setup v2.1" is lowercased, loses "v2.1" and then "setup", and
            // ends as "foobar".
            string s = (raw ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0) return "";

            // This removes bracketed text with ASCII or full-width brackets, and an opening
            // bracket of one kind may close with another.
            s = Regex.Replace(s, @"[\(（\[【][^\)）\]】]*[\)）\]】]", " ");
            // Dotted versions with an optional leading v, such as "10.0" or "v1.2.3", are removed.
            s = Regex.Replace(s, @"v?\d+(?:\.\d+)+", " ");
            // A bare "v2" is removed only when no letter comes before the v.
            s = Regex.Replace(s, @"(?<![a-z])v\d+(?!\d)", " ");
            // Separators collapse into single spaces so the \b boundaries below see whole words.
            s = Regex.Replace(s, @"[_\-\.\s]+", " ");

            // Chinese noise is removed as substrings anywhere, including the lone "版".
            foreach (var w in NoiseCn) s = s.Replace(w, " ");
            foreach (var w in NoiseEn) s = Regex.Replace(s, @"\b" + w + @"\b", " ");

            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Only letters and digits are kept, so the spaces added above disappear and words
                // join together.
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
