/*
 * Checks two services against real files on disk. The layout service keeps per-program overrides
 * (hide, rename, pin, order) and applies them to a list of shortcut items. The locator keeps a
 * JSON binding store under the data directory and scans the programs folder under the app root.
 * The locator caches what it reads, so the constructor saves and deletes the store and then calls
 * Invalidate. Dispose puts the saved store back, removes the test folders and invalidates again.
 * Locator tests also call Invalidate after each change on disk, so the next lookup reads the disk
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    /// <summary>Program layout (ProgramLayoutService) and local program binding (ProgramLocatorService).</summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The locator's binding store; the locator test reads its raw text to check the JSON
        /// fields.
        /// </summary>
        private readonly string _store = Path.Combine(AppPaths.DataDir, "programs-local.json");
        /// <summary>
        /// The store's earlier text, or null if there was none, so Dispose knows whether to write
        /// it back or delete it.
        /// </summary>
        private readonly string _oldStore;
        private readonly string _programs = Path.Combine(AppPaths.Root, "programs");
        /// <summary>
        /// Whether the programs folder existed before the test, so Dispose deletes the folder only
        /// when the test created it.
        /// </summary>
        private readonly bool _hadPrograms;

        public ProgramTests()
        {
            _oldStore = File.Exists(_store) ? File.ReadAllText(_store) : null;
            _hadPrograms = Directory.Exists(_programs);
            if (File.Exists(_store)) File.Delete(_store);
            // Clears cached bindings so the first lookup sees the emptied store, not data loaded
            // by an earlier test.
            ProgramLocatorService.Invalidate();
        }

        public void Dispose()
        {
            if (_oldStore != null) File.WriteAllText(_store, _oldStore); else if (File.Exists(_store)) File.Delete(_store);
            // The locator test leaves a .bak when Bind replaces an unreadable store; File.Delete
            // does nothing when the file is missing.
            File.Delete(_store + ".bak");
            // svc1-bar is the only folder the tests create under programs.
            if (Directory.Exists(Path.Combine(_programs, "svc1-bar"))) Directory.Delete(Path.Combine(_programs, "svc1-bar"), true);
            if (!_hadPrograms && Directory.Exists(_programs)) Directory.Delete(_programs, true);
            ProgramLocatorService.Invalidate();
        }

        /// <summary>
        /// Each item's Order is its index and its Name is the upper-cased id, so Items("a", "b")
        /// gives A at 0 and B at 1, which makes renames and reorders easy to see.
        /// </summary>
        private static List<ShortcutItem> Items(params string[] ids) =>
            ids.Select((id, i) => new ShortcutItem { Id = id, Name = id.ToUpperInvariant(), Order = i }).ToList();

        [Fact]
        public void Layout_HideRenamePinOrderThenApply_ForgetAndRestore()
        {
            var db = new ToolkitDb();
            ProgramLayoutService.SetHidden(db, "a");
            // The id "B" and the padded name check that ids match case-insensitively and names are
            // trimmed.
            ProgramLayoutService.SetName(db, "B", "  乙程序 ");
            ProgramLayoutService.SetPinned(db, "c", true);
            // The blank " " entry is skipped, so c takes sort slot 0 and b takes slot 1.
            ProgramLayoutService.SetOrder(db, new[] { "c", " ", "b" });

            var items = Items("a", "b", "c", "d");
            ProgramLayoutService.Apply(items, db.ProgramOverrides);
            Assert.Equal(new[] { "b", "c", "d" }, items.Select(i => i.Id));
            Assert.Equal("乙程序", items[0].Name);
            Assert.True(items[1].Pinned);
            // The list keeps its input order b, c, d while Order carries the sort: c is 0, b is 1,
            // and the unsorted d follows at 2.
            Assert.Equal(new[] { 1, 0, 2 }, items.Select(i => i.Order));
            Assert.Equal(1, ProgramLayoutService.HiddenCount(db));

            // 隐藏会让出排序位；恢复后排到未排序的尾部
            ProgramLayoutService.SetHidden(db, "C");
            // Hiding c gives up its sort slot, so Sort becomes null.
            Assert.Null(ProgramLayoutService.Find(db, "c").Sort);
            // Both a and c were hidden, so restoring returns 2.
            Assert.Equal(2, ProgramLayoutService.RestoreHidden(db));
            Assert.Equal(0, ProgramLayoutService.HiddenCount(db));
            ProgramLayoutService.Forget(db, "b");
            Assert.Null(ProgramLayoutService.Find(db, "B"));

            items = Items("a", "b", "c", "d");
            ProgramLayoutService.Apply(items, db.ProgramOverrides);
            // After Forget, b has no override and c has no sort slot, so all four items keep input
            // order, and c is still pinned.
            Assert.Equal(new[] { "a", "b", "c", "d" }, items.Select(i => i.Id));
            Assert.Equal("B", items[1].Name);
            Assert.True(items[2].Pinned);
            Assert.Equal(new[] { 0, 1, 2, 3 }, items.Select(i => i.Order));
        }

        [Fact]
        public void Layout_NullStoreBlankIdsAndDuplicates()
        {
            // A null store is accepted by every read and Forget call, with zero or null results
            // and no exception.
            Assert.Equal(0, ProgramLayoutService.HiddenCount(null));
            Assert.Equal(0, ProgramLayoutService.RestoreHidden(null));
            Assert.Null(ProgramLayoutService.Find(null, "a"));
            ProgramLayoutService.Forget(null, "a");

            var db = new ToolkitDb();
            ProgramLayoutService.SetHidden(db, " ");
            ProgramLayoutService.SetName(db, null, "x");
            // A blank or null id creates no override, so the override list stays null.
            Assert.Null(db.ProgramOverrides);
            // " k " and "K" resolve to the same single entry, whose stored id is "k".
            Assert.Same(ProgramLayoutService.Ensure(db, " k "), ProgramLayoutService.Ensure(db, "K"));
            Assert.Equal("k", db.ProgramOverrides.Single().Id);

            // 同 id 两条覆盖：后一条生效；置顶为 null 表示不改
            var items = Items("k");
            items[0].Pinned = true;
            // Two overrides share an id: the later one's name wins, and because neither sets
            // Pinned, the item's own true value stays.
            ProgramLayoutService.Apply(items, new[] { new ProgramItemOverride { Id = "k", Name = "one" }, new ProgramItemOverride { Id = "K", Name = "two" } });
            Assert.Equal("two", items[0].Name);
            Assert.True(items[0].Pinned);

            // 列表里的 null 在排序时也跳过
            items = new List<ShortcutItem> { null, new ShortcutItem { Id = "k", Order = 5 } };
            ProgramLayoutService.Apply(items, db.ProgramOverrides);
            Assert.Equal(0, items[1].Order);
        }

        /// <summary>
        /// Slug names the folder under programs; Name is normalised when the locator scans or
        /// matches.
        /// </summary>
        private static OnlineSoftwareDto Foo => new OnlineSoftwareDto { Id = 9001, Slug = "svc1-foo", Name = "FooTool 绿色版" };
        private static OnlineSoftwareDto Bar => new OnlineSoftwareDto { Id = 9002, Slug = "svc1-bar", Name = "BarTool v1.2 (x64)" };

        [Fact]
        public void Locator_BindUnbindOffAndResolveByScan()
        {
            using (var t = new TempDir())
            {
                var exe = t.File("foo/FooTool.exe", "MZ");
                // Binding to a file that doesn't exist is refused and returns false.
                Assert.False(ProgramLocatorService.Bind(Foo, Path.Combine(t.Path, "missing.exe"), "manual"));
                Assert.True(ProgramLocatorService.Bind(Foo, exe, "manual"));
                Assert.Equal(exe, ProgramLocatorService.ResolveLocal(Foo));
                // A DTO with only the upper-cased slug and no Id still finds the binding.
                Assert.True(ProgramLocatorService.HasBinding(new OnlineSoftwareDto { Slug = "SVC1-FOO" }));
                var json = File.ReadAllText(_store);
                Assert.Contains("\"id\": 9001", json);
                Assert.Contains("\"source\": \"manual\"", json);

                // 关闭本机：留下 off 记录，扫描也不再自动绑定
                Assert.True(ProgramLocatorService.Unbind(Foo));
                Assert.False(ProgramLocatorService.Unbind(Foo));
                var off = ProgramLocatorService.All().Single();
                Assert.Equal("off", off.Source);
                Assert.Equal("", off.Path);
                // A FooTool.exe placed under programs still doesn't resolve for Foo, because the
                // off record blocks automatic binding.
                Directory.CreateDirectory(Path.Combine(_programs, "svc1-bar"));
                File.WriteAllText(Path.Combine(_programs, "svc1-bar", "FooTool.exe"), "MZ");
                ProgramLocatorService.Invalidate();
                Assert.Null(ProgramLocatorService.ResolveLocal(Foo));

                // 扫描数据盘 programs\：名称规范化后相符即绑定，来源记为 scan
                var barExe = Path.Combine(_programs, "svc1-bar", "BarTool.exe");
                File.WriteAllText(barExe, "MZ");
                ProgramLocatorService.Invalidate();
                Assert.Equal(barExe, ProgramLocatorService.ResolveLocal(Bar));
                Assert.Equal("scan", ProgramLocatorService.All().Single(b => b.Id == 9002).Source);

                // 绑定的文件没了：绑定被清掉
                File.Delete(barExe);
                // Once the bound file is gone, BoundPath returns null and the record is dropped
                // from All.
                Assert.Null(ProgramLocatorService.BoundPath(Bar));
                Assert.DoesNotContain(ProgramLocatorService.All(), b => b.Id == 9002);

                // 绑定文件读不出时再绑定：旧文件留作 .bak，不被新列表盖掉
                File.WriteAllText(_store, "{\"Items\":[{\"id\":9002,");
                ProgramLocatorService.Invalidate();
                Assert.True(ProgramLocatorService.Bind(Foo, exe, "manual"));
                Assert.Equal("{\"Items\":[{\"id\":9002,", File.ReadAllText(_store + ".bak"));
            }
        }

        [Fact]
        public void Locator_MatchDropPicksEntryFiles()
        {
            using (var t = new TempDir())
            {
                var fooDir = t.Dir("FooTool");
                t.File("FooTool/a.exe");
                var fooExe = t.File("FooTool/bin/FooTool.exe");
                var other = t.Dir("Other");
                t.File("Other/x.exe");
                var barNoExe = t.Dir("BarTool 绿色版");
                t.File("BarTool 绿色版/readme.txt");
                var baz = t.File("BazEditor Portable.exe");
                var sw = new[] { Foo, Bar, new OnlineSoftwareDto { Id = 9003, Name = "Baz Editor" } };

                // Expected hits, in drop order: FooTool matches 9001, with its entry file taken
                // from bin/FooTool.exe over a.exe. Other matches no software. "BarTool 绿色版" holds
                // no exe and gives no hit. The Baz file matches "Baz Editor". The .lnk gives no
                // hit.
                var hits = ProgramLocatorService.MatchDrop(new[] { fooDir, other, barNoExe, baz, t.File("FooTool.lnk") }, sw);
                Assert.Equal(new[] { 9001, 9003 }, hits.Select(h => h.Software.Id));
                Assert.Equal(fooExe, hits[0].EntryPath);
                Assert.Equal(fooDir, hits[0].DropPath);
                Assert.Equal(baz, hits[1].EntryPath);
                Assert.Empty(ProgramLocatorService.MatchDrop(new[] { fooDir }, null));

                // A folder whose name matches nothing still resolves to the exe inside it.
                Assert.Equal(Path.Combine(other, "x.exe"), ProgramLocatorService.ResolveEntryFile(other));
                // "FooToolPlus" matches Foo, while the bare "foo" matches nothing.
                Assert.Equal(9001, ProgramLocatorService.MatchByName(sw, "FooToolPlus").Id);
                Assert.Null(ProgramLocatorService.MatchByName(sw, "foo"));
                // Normalize drops the architecture tag, version numbers and the edition suffix and
                // lower-cases the rest; "Proton_Setup-v2" becomes "proton".
                Assert.Equal("foo", ProgramLocatorService.Normalize("Foo (x64) 1.2.3 绿色版"));
                Assert.Equal("proton", ProgramLocatorService.Normalize("Proton_Setup-v2"));
            }
        }
    }
}
