/*
 * Runs batch content replace and batch rename against temporary folders and checks their effects
 * on disk. Replace goes either through ReplaceService, which takes flags by position and returns
 * Ok, Changed and Report, or straight through ReplaceEngine with ReplaceOptions. The engine path
 * adds folder backups, an undo cache checked by hash, escape parsing, warnings and keeping each
 * file's encoding. RenameService takes positional flags too, and a dry run reports what it would
 * change without touching files.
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
    /// <summary>Batch content replace (ReplaceService / ReplaceEngine) and batch rename (RenameService).</summary>
    public class ReplaceRenameTests
    {
        private static string Read(string path) => File.ReadAllText(path);

        /// <summary>
        /// Builds single-rule options; Rules is filled by a collection initializer, so the options
        /// object must already hold the list.
        /// </summary>
        private static ReplaceOptions Opt(string folder, string find, string replace, bool regex = false) =>
            new ReplaceOptions { Folders = folder, Rules = { new ReplaceRule { Find = find, Replace = replace, Regex = regex } } };

        [Fact]
        public void ReplaceService_PreviewThenReplace_SkipsMirLogAndBinary_KeepsInlineBackup()
        {
            using (var t = new TempDir())
            {
                var a = t.File("a.txt", "hello world\nHELLO");
                var b = t.File("sub/b.ini", "say hello");
                var map = t.File("Map/m.txt", "hello");
                var log = t.File("x.log", "hello");
                var bin = Path.Combine(t.Path, "d.dat");
                // A zero byte inside d.dat makes the service treat it as binary.
                File.WriteAllBytes(bin, new byte[] { (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o', 0, 1 });

                // The final true makes this a preview: counts and report are filled in, but no
                // file or backup is written.
                var dry = ReplaceService.Run(t.Path, "hello", "bye", "", true, false, false, true, true);
                Assert.True(dry.Ok);
                Assert.Equal(2, dry.Changed);
                // a.txt counts two occurrences because "HELLO" matches here along with "hello".
                Assert.Contains("将替换(2处): " + a, dry.Report);
                Assert.Equal("hello world\nHELLO", Read(a));
                Assert.Empty(Directory.GetFiles(t.Path, "*.bak_*"));

                var r = ReplaceService.Run(t.Path, "hello", "bye", "", true, false, false, true, false);
                Assert.True(r.Ok);
                // A Total of 3 fits a.txt, b.ini and d.dat being scanned, with the Map folder and
                // the .log file left out entirely.
                Assert.Equal(3, r.Total);
                Assert.Equal(2, r.Changed);
                Assert.Equal("bye world\nbye", Read(a));
                Assert.Equal("say bye", Read(b));
                Assert.Equal("hello", Read(map));
                Assert.Equal("hello", Read(log));
                Assert.Contains("跳过(二进制): " + bin, r.Report);
                // The service writes its backup next to each file as name.bak_*, holding the
                // original text.
                var bak = Assert.Single(Directory.GetFiles(t.Path, "a.txt.bak_*"));
                Assert.Equal("hello world\nHELLO", Read(bak));
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(b), "b.ini.bak_*"));
            }
        }

        [Fact]
        public void Engine_SubdirBackup_Undo_AndBackupFolderIsExcluded()
        {
            using (var t = new TempDir())
            using (var cache = new TempDir())
            {
                var c = t.File("c.txt", "v=1 v=2");
                // The regex doubles each captured digit: "v=1 v=2" becomes "v=11 v=22".
                var opt = Opt(t.Path, @"v=(\d)", "v=$1$1", true);
                // Setting UndoCacheDir makes the engine keep snapshots, and r.Undo lists them for
                // ReplaceEngine.Undo.
                opt.UndoCacheDir = cache.Path;
                var r = ReplaceEngine.Run(opt);
                Assert.False(r.FatalError);
                Assert.Equal(1, r.Changed);
                Assert.Equal("v=11 v=22", Read(c));
                // Engine backups go to a Backup_批量替换 folder under the root, in a subfolder named
                // by the date as yyyyMMdd.
                var bak = Assert.Single(Directory.GetFiles(Path.Combine(t.Path, "Backup_批量替换"), "c.txt.*.bak", SearchOption.AllDirectories));
                Assert.Equal("v=1 v=2", Read(bak));
                Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), Path.GetFileName(Path.GetDirectoryName(bak)));

                // 再跑一次预览：备份目录自动排除，只数到 c.txt
                var again = Opt(t.Path, "v", "w");
                again.Preview = true;
                // A Total of 1 shows the backup copy under Backup_批量替换 is not scanned again.
                Assert.Equal(1, ReplaceEngine.Run(again).Total);

                var u = ReplaceEngine.Undo(cache.Path, r.Undo);
                Assert.Equal(1, u.Reverted);
                Assert.Equal("v=1 v=2", Read(c));

                // 快照被改动 -> 哈希不符跳过；快照缺失 -> 缓存缺失
                File.WriteAllText(Path.Combine(cache.Path, r.Undo[0].CacheFile), "tampered");
                var bad = ReplaceEngine.Undo(cache.Path, r.Undo);
                Assert.Equal(1, bad.Skipped);
                Assert.StartsWith("哈希校验失败", bad.Report[0]);
                File.Delete(Path.Combine(cache.Path, r.Undo[0].CacheFile));
                Assert.StartsWith("缓存缺失", ReplaceEngine.Undo(cache.Path, r.Undo).Report[0]);
                Assert.Equal("v=1 v=2", Read(c));
            }
        }

        [Fact]
        public void Escapes_ParseAndDriveAMultiLineRule()
        {
            Assert.Equal("a\tbA中\\d\\z\\", ReplaceEngine.ParseEscapes(@"a\tb\x41\u4E2D\d\\z\", true));
            Assert.Equal("~1|\\x|\\u12", ReplaceEngine.ParseEscapes(@"\x7e1|\x|\u12", true));
            Assert.Equal(@"a\tb", ReplaceEngine.ParseEscapes(@"a\tb", false));
            Assert.Equal("", ReplaceEngine.ParseEscapes(null, true));

            using (var t = new TempDir())
            {
                var f = t.File("j.txt", "a\nb c");
                // The parsed find holds a real newline, so one rule matches across two lines and
                // replaces "a\nb" with a tab.
                var r = ReplaceEngine.Run(Opt(t.Path, ReplaceEngine.ParseEscapes(@"a\nb", true), ReplaceEngine.ParseEscapes(@"\t", true)));
                Assert.Equal(1, r.Changed);
                Assert.Equal("\t c", Read(f));
            }
        }

        [Fact]
        public void RefusedRuns_RegexErrorBlankInputAndEmptyMatchWarning()
        {
            using (var t = new TempDir())
            {
                var f = t.File("a.txt", "x(y");
                // An invalid pattern is fatal before any file is touched, and the report holds one
                // message that quotes the pattern.
                var bad = ReplaceEngine.Run(Opt(t.Path, "(", "", true));
                Assert.True(bad.FatalError);
                Assert.StartsWith("正则语法错误: (", bad.Report.Single());
                Assert.False(ReplaceService.Run(t.Path, "(", "", "", true, false, true, false, false).Ok);
                Assert.Equal("x(y", Read(f));

                Assert.Equal("请填写要处理的目录。", ReplaceEngine.Run(Opt(" ", "x", "y")).Report.Single());
                Assert.Equal("请填写查找内容。", ReplaceEngine.Run(Opt(t.Path, "", "y")).Report.Single());
                // A rule whose find is only spaces counts as no rule.
                var none = ReplaceService.RunMulti(t.Path, new List<ReplaceRule> { new ReplaceRule { Find = "  " } }, "", true, false, false);
                Assert.False(none.Ok);
                Assert.Equal("请添加至少一条替换规则", none.Report.Single());

                // A pattern that can match an empty string only adds a warning; the run is not
                // refused.
                var empty = ReplaceEngine.Run(Opt(t.Path, "z*", "", true));
                Assert.False(empty.FatalError);
                Assert.Contains(empty.Warnings, w => w.Contains("可匹配空串"));
            }
        }

        [Fact]
        public void Exclusions_ExtListExecutablesAndExcludedDirs()
        {
            using (var t = new TempDir())
            {
                var txt = t.File("a.txt", "k");
                var ini = t.File("b.ini", "k");
                var exe = t.File("tool.exe", "k");
                var skipped = t.File("skipme/c.txt", "k");

                var onlyTxt = Opt(t.Path, "k", "K");
                // Exts matches regardless of case, and "skip" is enough to exclude the skipme
                // folder.
                onlyTxt.Exts = "TXT";
                onlyTxt.ExcludeDirs = "skip";
                onlyTxt.Backup = false;
                var r = ReplaceEngine.Run(onlyTxt);
                Assert.Equal("K", Read(txt));
                Assert.Equal("k", Read(ini));
                Assert.Equal("k", Read(skipped));
                Assert.Contains(r.Warnings, w => w.StartsWith("已按排除规则跳过 1 个目录"));

                // 扩展名留空：执行类扩展名被排除；明确列出 exe 才处理
                var all = Opt(t.Path, "k", "K");
                all.Backup = false;
                ReplaceEngine.Run(all);
                Assert.Equal("K", Read(ini));
                Assert.Equal("k", Read(exe));
                all.Exts = "exe";
                ReplaceEngine.Run(all);
                Assert.Equal("K", Read(exe));
            }
        }

        [Fact]
        public void RuleMatching_CaseWholeWordSequenceNoChangeAndCap()
        {
            using (var t = new TempDir())
            {
                var f = t.File("a.txt", "Cat cat concat");
                // Case-sensitive whole-word matching changes only the standalone lowercase "cat":
                // "Cat" differs in case and "concat" is not a whole word.
                var o = Opt(t.Path, "cat", "dog");
                o.Rules[0].CaseSensitive = true;
                o.WholeWord = true;
                o.Backup = false;
                ReplaceEngine.Run(o);
                Assert.Equal("Cat dog concat", Read(f));

                // 多条规则依次作用在上一条的结果上
                var rules = new List<ReplaceRule> { new ReplaceRule { Find = "dog", Replace = "x" }, new ReplaceRule { Find = "x", Replace = "y" } };
                Assert.Equal(1, ReplaceService.RunMulti(t.Path, rules, "", true, false, false).Changed);
                Assert.Equal("Cat y concat", Read(f));

                // 替换后无变化：不备份、不写
                var same = ReplaceEngine.Run(Opt(t.Path, "y", "y"));
                Assert.Equal(0, same.Changed);
                Assert.Equal("跳过(无变化)", same.Items.Single().Status);
                Assert.False(Directory.Exists(Path.Combine(t.Path, "Backup_批量替换")));

                var capped = Opt(t.Path, "c", "C");
                capped.MaxMatchPerFile = 2;
                capped.Backup = false;
                Assert.Contains(ReplaceEngine.Run(capped).Warnings, w => w.Contains("仅统计前 2 处"));
                // The cap limits only how many matches are counted; both c's in "concat" are still
                // upper-cased.
                Assert.Equal("Cat y ConCat", Read(f));   // 上限只限计数，规则照样替换
            }
        }

        [Fact]
        public void KeepsFileEncoding()
        {
            using (var t = new TempDir())
            {
                // Code page 936 is GBK; the GBK file must be written back in GBK bytes, and the
                // UTF-8 file with its BOM.
                var gbk = Encoding.GetEncoding(936);
                var f = Path.Combine(t.Path, "gbk.txt");
                File.WriteAllBytes(f, gbk.GetBytes("服务器名称=旧区"));
                var bom = Path.Combine(t.Path, "bom.txt");
                File.WriteAllText(bom, "名称=旧区", new UTF8Encoding(true));
                var r = ReplaceEngine.Run(Opt(t.Path, "旧区", "新区"));
                Assert.Equal(2, r.Changed);
                Assert.Equal(gbk.GetBytes("服务器名称=新区"), File.ReadAllBytes(f));
                Assert.Equal(new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes("名称=新区")), File.ReadAllBytes(bom));
            }
        }

        [Fact]
        public void Rename_DryRunThenRealRun_WithSubfolders()
        {
            using (var t = new TempDir())
            {
                t.File("old_a.txt");
                t.File("OLD_b.txt");
                t.File("x.txt");
                t.File("sub/old_c.txt");

                // A dry run counts all four files, including the one in sub, and three match
                // because "OLD" is matched without regard to case.
                var dry = RenameService.Run(t.Path, "old", "new", false, false, true, true);
                Assert.Equal(4, dry.Total);
                Assert.Equal(3, dry.Changed);
                Assert.Contains("将重命名: old_a.txt -> new_a.txt", dry.Report);
                Assert.True(File.Exists(Path.Combine(t.Path, "old_a.txt")));

                var r = RenameService.Run(t.Path, "old", "new", false, false, true, false);
                Assert.Equal(3, r.Changed);
                // Names are sorted ordinally so the expected order does not depend on culture.
                Assert.Equal(new[] { "new_a.txt", "new_b.txt", "x.txt" }, Directory.GetFiles(t.Path).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
                Assert.True(File.Exists(Path.Combine(t.Path, "sub", "new_c.txt")));
            }
        }

        [Fact]
        public void Rename_CaseRegexConflictAndTopFolderOnly()
        {
            using (var t = new TempDir())
            {
                t.File("old_a.txt");
                t.File("OLD_b.txt");
                t.File("sub/old_c.txt");
                // With these flags matching is case-sensitive and only the top folder is searched,
                // so OLD_b.txt and sub/old_c.txt stay as they are.
                var r = RenameService.Run(t.Path, "old", "new", false, true, false, false);
                Assert.Equal(1, r.Changed);
                Assert.True(File.Exists(Path.Combine(t.Path, "new_a.txt")));
                Assert.True(File.Exists(Path.Combine(t.Path, "OLD_b.txt")));
                Assert.True(File.Exists(Path.Combine(t.Path, "sub", "old_c.txt")));

                // The lazy \w+? stops at the underscore, so new_a.txt becomes a-new.txt and
                // OLD_b.txt becomes b-OLD.txt.
                var rx = RenameService.Run(t.Path, @"^(\w+?)_(\w)\.txt$", "$2-$1.txt", true, false, false, false);
                Assert.Equal(2, rx.Changed);
                Assert.True(File.Exists(Path.Combine(t.Path, "a-new.txt")));
                Assert.True(File.Exists(Path.Combine(t.Path, "b-OLD.txt")));

                // 目标已存在：报告冲突，两个文件都不动
                t.File("z1.txt", "one");
                t.File("z2.txt", "two");
                // Renaming z1.txt to z2.txt would overwrite an existing file, so it is reported as
                // a conflict and both files are left alone.
                var c = RenameService.Run(t.Path, "z1", "z2", false, false, false, false);
                Assert.Equal(0, c.Changed);
                Assert.Contains("冲突: " + Path.Combine(t.Path, "z1.txt"), c.Report);
                Assert.Equal("two", File.ReadAllText(Path.Combine(t.Path, "z2.txt")));
            }
        }

        [Fact]
        public void Rename_RefusesBadRegexMissingFolderAndBlankFind()
        {
            using (var t = new TempDir())
            {
                t.File("a(.txt");
                // A bad pattern stops the rename before any file is renamed.
                Assert.Equal("正则语法错误", RenameService.Run(t.Path, "(", "x", true, false, true, false).Report.Single());
                Assert.True(File.Exists(Path.Combine(t.Path, "a(.txt")));
                Assert.Equal("目录不存在", RenameService.Run(Path.Combine(t.Path, "nope"), "a", "b", false, false, true, false).Report.Single());
                // A find that is only spaces is treated as nothing to do: no files are counted and
                // the report stays empty.
                var blank = RenameService.Run(t.Path, " ", "b", false, false, true, false);
                Assert.Equal(0, blank.Total);
                Assert.Empty(blank.Report);
            }
        }
    }
}
