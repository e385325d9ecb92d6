/*
 * Checks SearchService's file search and SearchProfileService's presets against a small file tree.
 * xUnit builds a new instance for each test, so the constructor rebuilds the tree in a fresh
 * TempDir and Dispose removes it. The fixtures are chosen for the filters: keywords on one line or
 * split across lines, a file over 2 KB, a file dated 2020, and subfolders named backup and Map
 * that default searches leave out. Names reduces hits to sorted relative paths with forward
 * slashes, so assertions do not depend on hit order or the path separator. The profile test writes
 * the real search-profiles.json under AppPaths.DataDir and puts back its earlier content
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    /// <summary>File search (SearchService) and its presets (SearchProfileService).</summary>
    public class SearchTests : IDisposable
    {
        /// <summary>
        /// Root of the fixture tree; Rel strips this path from every hit.
        /// </summary>
        private readonly TempDir _t = new TempDir();

        public SearchTests()
        {
            _t.File("a.txt", "alpha beta\nfoo \"q\"");
            // Has "alpha" and "beta" on separate lines, so an all-words search skips it although
            // .ini is an allowed extension, while a single-word "alpha" search finds it.
            _t.File("b.ini", "alpha\nbeta");
            // 6 + 3000 bytes, about 2.9 KB: MinKb = 2 keeps it, MaxKb = 1 drops it, and
            // MaxContentSearchKb = 1 skips its content entirely.
            _t.File("c.cfg", "gamma\n" + new string('x', 3000));
            // The word "secret" lets ExcludeKeywords drop this file.
            _t.File("sub/d.txt", "alpha beta secret");
            // Default options leave out both backup/ and Map/; the folder-filter test turns those
            // exclusions off to bring them back.
            _t.File("backup/e.txt", "alpha beta");
            _t.File("Map/f.txt", "alpha beta");
            // Dated 2020-01-01, so To = 2021-01-01 keeps it and From = 2021-01-01 drops it.
            File.SetLastWriteTime(_t.File("old.txt", "alpha beta"), new DateTime(2020, 1, 1));
        }

        public void Dispose() { _t.Dispose(); }

        /// <summary>
        /// Ordinal sort gives a fixed order, so upper-case "Map/" sorts before the lower-case
        /// names.
        /// </summary>
        private List<string> Names(string fileName, string keyword, string exts, SearchService.SearchOptions o = null) =>
            SearchService.Search(_t.Path, fileName, keyword, exts, o).Select(Rel).OrderBy(x => x, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Cuts the root and the separator that follows it, then turns backslashes into slashes so
        /// expected paths read the same on any platform.
        /// </summary>
        private string Rel(SearchHit h) => h.Path.Substring(_t.Path.Length + 1).Replace('\\', '/');

        [Fact]
        public void Search_KeywordsAllOnOneLine_SkipsBlackListed_ExportsCsv()
        {
            var progress = new List<int>();
            // Empty file-name filter, two keywords that must all occur, and a comma list of
            // extensions without dots.
            var hits = SearchService.Search(_t.Path, "", "alpha beta", "txt,ini", null, new Seen(progress));
            Assert.Equal(new[] { "a.txt", "old.txt", "sub/d.txt" }, hits.Select(Rel).OrderBy(x => x, StringComparer.Ordinal));
            var a = hits.Single(h => h.Name == "a.txt");
            Assert.Equal(".txt", a.Ext);
            // a.txt matches on its first line, and Line is 1-based.
            Assert.Equal(1, a.Line);
            Assert.Equal(2, a.Matches);
            // The preview is the text of the matching line, not the whole file.
            Assert.Equal("alpha beta", a.Previews.Single());
            Assert.Equal(new FileInfo(a.Path).Length, a.Size);
            // The last value passed to the progress reporter is 5 for this tree.
            Assert.Equal(5, progress.Last());

            var csv = Path.Combine(_t.Path, "out.csv");
            // The file-name filter "a.txt" and an empty extension list restrict the search to
            // a.txt's second line.
            var foo = SearchService.Search(_t.Path, "a.txt", "foo", "");
            SearchService.ExportCsv(csv, foo);
            var bytes = File.ReadAllBytes(csv);
            // The export begins with a UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            var lines = File.ReadAllLines(csv, Encoding.UTF8);
            Assert.Equal("文件名,路径,大小,修改时间,匹配数,预览", lines[0]);
            var mtime = File.GetLastWriteTime(foo[0].Path).ToString("yyyy-MM-dd HH:mm:ss");
            // Text fields are quoted and inner quotes are doubled, so foo "q" becomes "foo ""q""".
            // Size and match count are unquoted, and the time is local in yyyy-MM-dd HH:mm:ss.
            Assert.Equal("\"a.txt\",\"" + foo[0].Path + "\"," + foo[0].Size + "," + mtime + ",1,\"foo \"\"q\"\"\"", lines[1]);
        }

        /// <summary>
        /// Collects every progress value; the lock keeps reports arriving from any thread.
        /// </summary>
        private sealed class Seen : IProgress<int>
        {
            private readonly List<int> _seen;
            public Seen(List<int> seen) { _seen = seen; }
            public void Report(int value) { lock (_seen) _seen.Add(value); }
        }

        [Fact]
        public void NameExtSizeAndDateFilters()
        {
            // A wildcard pattern matches case-insensitively, and a plain "ol" acts as a substring
            // that only old.txt contains.
            Assert.Equal(new[] { "b.ini" }, Names("*.INI", "", ""));
            Assert.Equal(new[] { "old.txt" }, Names("ol", "", ""));
            // An extension given with a dot and in upper case still matches .cfg.
            Assert.Equal(new[] { "c.cfg" }, Names("", "", ".CFG"));
            Assert.Equal(new[] { "c.cfg" }, Names("", "", "", new SearchService.SearchOptions { MinKb = 2 }));
            Assert.DoesNotContain("c.cfg", Names("", "", "", new SearchService.SearchOptions { MaxKb = 1 }));
            Assert.Equal(new[] { "old.txt" }, Names("", "", "", new SearchService.SearchOptions { To = new DateTime(2021, 1, 1) }));
            Assert.DoesNotContain("old.txt", Names("", "", "", new SearchService.SearchOptions { From = new DateTime(2021, 1, 1) }));
        }

        [Fact]
        public void KeywordOrExcludeWordsAndOtherFormats()
        {
            // With KeywordOr any listed word is enough. By default every word is needed, and no
            // file holds both "gamma" and "foo", which gives the empty result on the next line.
            Assert.Equal(new[] { "a.txt", "c.cfg" }, Names("", "gamma foo", "", new SearchService.SearchOptions { KeywordOr = true }));
            Assert.Empty(Names("", "gamma foo", ""));
            Assert.Equal(new[] { "a.txt", "b.ini", "old.txt" }, Names("", "alpha", "", new SearchService.SearchOptions { ExcludeKeywords = "secret" }));
            // With OtherFormats and no extension list, the only hit is c.cfg, the one fixture that
            // is neither .txt nor .ini.
            Assert.Equal(new[] { "c.cfg" }, Names("", "", "", new SearchService.SearchOptions { OtherFormats = true }));
            // 超过内容搜索上限的文件整份跳过
            Assert.Empty(Names("", "gamma", "", new SearchService.SearchOptions { MaxContentSearchKb = 1 }));
        }

        [Fact]
        public void FoldersBlackListMapAndSubdirsAndResultCap()
        {
            // Clearing BlackDirs and turning off ExcludeMapWavLog brings backup/e.txt and
            // Map/f.txt back.
            Assert.Equal(new[] { "Map/f.txt", "a.txt", "backup/e.txt", "old.txt", "sub/d.txt" },
                Names("", "alpha beta", "", new SearchService.SearchOptions { BlackDirs = "", ExcludeMapWavLog = false }));
            // "BACK" still excludes the backup folder, so folder matching ignores case.
            Assert.Equal(new[] { "a.txt", "old.txt", "sub/d.txt" }, Names("", "alpha beta", "", new SearchService.SearchOptions { BlackDirs = "BACK" }));
            // With Subdirs off only the root's own files are searched.
            Assert.Equal(new[] { "a.txt", "old.txt" }, Names("", "alpha beta", "", new SearchService.SearchOptions { Subdirs = false }));

            var batches = new List<SearchHit>();
            // Empty name, keyword and extensions match every file, so MaxResults alone stops at 2,
            // and batchFound receives exactly the hits that are returned.
            var capped = SearchService.Search(_t.Path, "", "", "", new SearchService.SearchOptions { MaxResults = 2 }, batchFound: b => batches.AddRange(b));
            Assert.Equal(2, capped.Count);
            Assert.Equal(capped.Select(h => h.Path).OrderBy(x => x), batches.Select(h => h.Path).OrderBy(x => x));
            // 多个目录：不存在的目录被丢弃
            Assert.Equal(2, SearchService.Search(_t.Path + "/sub;" + _t.Path + "/nope；" + _t.Path + "/backup", "", "alpha", "").Count);
        }

        [Fact]
        public void Profiles_SaveLoadAndDefaults()
        {
            // This is the application's real profile file, so its content is saved here and
            // restored in finally.
            string file = Path.Combine(AppPaths.DataDir, "search-profiles.json");
            string old = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                var d = SearchProfileService.Defaults;
                Assert.Equal(new[] { "全部格式", "TXT + INI", "表格数据(CSV/TSV)", "其他格式" }, d.Select(p => p.Name));
                // Defaults hands out new copies, so renaming one leaves the next call's list
                // unchanged.
                d[0].Name = "changed";
                Assert.Equal("全部格式", SearchProfileService.Defaults[0].Name);
                // The "all formats" profile's ".*" filters nothing, like a blank list.
                Assert.Equal(Names("", "alpha", ""), Names("", "alpha", d[0].Exts));

                // The saved profile sets no Exts; after a round trip it carries
                // "txt,ini,cfg,conf".
                SearchProfileService.Save(new List<SearchProfile> { new SearchProfile { Name = "mine", Folders = _t.Path, Keyword = "alpha", MaxKb = 7 } });
                var back = SearchProfileService.Load().Single();
                Assert.Equal("mine", back.Name);
                Assert.Equal(7L, back.MaxKb.Value);
                Assert.Equal("txt,ini,cfg,conf", back.Exts);
                // "alpha" in those extensions finds a.txt, b.ini, old.txt and sub/d.txt; c.cfg
                // lacks the word, and backup/ and Map/ stay excluded.
                Assert.Equal(4, SearchService.Search(back.Folders, back.FileName, back.Keyword, back.Exts).Count);

                // Load returns an empty list for broken JSON and for a missing file.
                File.WriteAllText(file, "{ not json");
                Assert.Empty(SearchProfileService.Load());
                File.Delete(file);
                Assert.Empty(SearchProfileService.Load());
            }
            finally
            {
                // Put the earlier file back, or remove the one this test created.
                if (old != null) File.WriteAllText(file, old); else File.Delete(file);
            }
        }
    }
}
