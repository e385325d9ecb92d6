/*
 * Drives the sync tool end to end over a temporary tree of version folders built fresh for each
 * test. A SyncForm is opened, its private fields and methods are reached by reflection, and
 * message pumping waits on its busy flags. Search and filter tests check the grid rows and the
 * count label. Sync tests answer the form's message boxes from a WinForms timer and then inspect
 * the copied files, while the last two tests call SyncService and ZoneSearchService directly. The
 * settings ini is deleted before and after each test so remembered inputs do not carry over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;
using static ShortcutToolkit.Tests.UiTest;

namespace ShortcutToolkit.Tests
{
    /// <summary>Version search and sync, through SyncForm and the services under it.</summary>
    public class SyncToolTests : IDisposable
    {
        private static string Ini { get { return Path.Combine(AppPaths.DataDir, "sync-tool.ini"); } }
        private readonly TempDir _tmp = new TempDir();
        private readonly List<Form> _forms = new List<Form>();
        /// <summary>
        /// Captured so Dispose can put it back, because NewForm and FormContext.Bind replace the
        /// thread's synchronization context.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public SyncToolTests()
        {
            // With the ini gone, a new form starts with no remembered root or keyword.
            File.Delete(Ini);
            // 三个版本目录（两种标志）、一个诱饵、一个藏在版本目录里的版本（不应被搜到）
            _tmp.File(@"一区/Mir200/!Setup.txt");
            _tmp.File(@"一区/Backup/旧区/Mir200/!Setup.txt");
            _tmp.Dir(@"二区/Mir200");
            _tmp.Dir(@"二区/DBServer");
            _tmp.Dir(@"Nested/三区/Mir200");
            _tmp.Dir(@"Nested/三区/LoginGate");
            // Decoy has both a Mir200 folder and a !Setup.txt, but the setup file sits beside
            // Mir200 rather than inside it, and the expected results leave Decoy out.
            _tmp.File(@"Decoy/Mir200/readme.txt");
            _tmp.File(@"Decoy/!Setup.txt");
        }

        public void Dispose()
        {
            // Restored before the forms are disposed, since the bound FormContext posts through
            // one of those forms.
            SynchronizationContext.SetSynchronizationContext(_context);
            foreach (var f in _forms) f.Dispose();
            File.Delete(Ini);
            _tmp.Dispose();
        }

        private SyncForm NewForm()
        {
            // Show and one DoEvents pass give the form a window handle before FormContext.Bind,
            // because its BeginInvoke needs that handle.
            var f = new SyncForm();
            _forms.Add(f);
            f.Show();
            Application.DoEvents();
            FormContext.Bind(f);
            return f;
        }

        private static void Search(SyncForm f, string root, string keyword)
        {
            Get<TextBox>(f, "_searchRoot").Text = root;
            Get<TextBox>(f, "_keyword").Text = keyword;
            // DoSearch runs in the background; pumping until _searching clears means the grid is
            // filled when this returns.
            Call(f, "DoSearch");
            WaitWhile(() => Get<bool>(f, "_searching"));
        }

        private static string[] Rows(SyncForm f)
        {
            // Each row becomes "tick:name", e.g. an unticked 三区 row gives "False:三区".
            return Get<DataGridView>(f, "_zones").Rows.Cast<DataGridViewRow>().Select(r => (bool)r.Cells[0].Value + ":" + r.Cells[1].Value).ToArray();
        }

        [Fact]
        public void SearchFilterInvertAndOpen()
        {
            var f = NewForm();
            Search(f, _tmp.Path, "");
            // The order matches the full paths in ordinal order: "Nested" sorts before 一区, which
            // sorts before 二区.
            Assert.Equal(new[] { "False:三区", "False:一区", "False:二区" }, Rows(f));
            Assert.Equal(Path.Combine(_tmp.Path, "Nested", "三区"), Get<List<ZoneEntry>>(f, "_zoneList")[0].Path);

            Search(f, _tmp.Path, "二");
            Assert.Equal(new[] { "False:二区" }, Rows(f));

            Search(f, _tmp.Path, "");
            var filter = Get<TextBox>(f, "_filter");
            // The filter applies as the text changes, with no extra call.
            filter.Text = "一";
            Assert.Equal(new[] { "False:一区" }, Rows(f));
            // Only visible rows flip, so with filter 一 just 一区 is ticked; clearing the filter
            // shows the other two still unticked.
            Call(f, "InvertVisible");
            filter.Text = "";
            Assert.Equal(new[] { "False:三区", "True:一区", "False:二区" }, Rows(f));
            // The count covers all 3 rows, not just the filtered ones.
            Assert.Equal("共 3 个版本 · 已选 1", Get<Label>(f, "_count").Text);
            // With no filter all three rows flip, so True/False/True becomes the new state.
            Call(f, "InvertVisible");
            Assert.Equal(new[] { "True:三区", "False:一区", "True:二区" }, Rows(f));

            // 打开目录：交给 explorer.exe（替身记录调用）
            string log = _tmp.File("stub.log");
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("STUB_LOG", log);
            // StubsDir goes first on PATH, so explorer.exe resolves there and its command line is
            // expected in the STUB_LOG file.
            Environment.SetEnvironmentVariable("PATH", StubsDir() + Path.PathSeparator + oldPath);
            try
            {
                var grid = Get<DataGridView>(f, "_zones");
                // Row 2 is 二区, given the order asserted above.
                grid.Rows[2].Selected = true;
                Call(f, "OpenSelectedDir");
                // The launch does not block, so the test waits until the log file has content.
                WaitWhile(() => File.ReadAllText(log).Length == 0);
                Assert.Equal("explorer.exe " + Path.Combine(_tmp.Path, "二区"), File.ReadAllText(log).Trim());
            }
            finally
            {
                // Restored in finally so a failed assertion cannot leave PATH or STUB_LOG changed
                // for later tests.
                Environment.SetEnvironmentVariable("PATH", oldPath);
                Environment.SetEnvironmentVariable("STUB_LOG", null);
            }
        }

        [Fact]
        public void SyncTickedZonesAndRememberInputs()
        {
            var f = NewForm();
            Search(f, _tmp.Path, "");
            var filter = Get<TextBox>(f, "_filter");
            filter.Text = "三";   // 只勾三区和二区
            Call(f, "InvertVisible");
            filter.Text = "二";
            Call(f, "InvertVisible");
            // Clearing the filter leaves 三区 and 二区 ticked and 一区 not.
            filter.Text = "";

            string file = _tmp.File(@"src/Envir/a.txt", "A");
            _tmp.File(@"src/Market/b.txt", "B");
            _tmp.File(@"src/Market/Sub/c.txt", "C");
            // One file and one folder, newline separated with a trailing line break; the confirm
            // text counts 2 items.
            Get<TextBox>(f, "_opPaths").Text = file + "\r\n" + Path.Combine(_tmp.Path, "src", "Market") + "\r\n";

            var boxes = new List<string>();
            using (var t = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // Answers the confirm with Yes and the result box with OK. Mono's MessageBox is a
                // Form that keeps its message in msgbox_text.
                t.Tick += (_, __) =>
                {
                    // On each tick, every visible form other than f is treated as a dialog and
                    // answered.
                    foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x != f && x.Visible).ToList())
                    {
                        boxes.Add(d.Text + "|" + d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(d));
                        // Setting DialogResult closes the modal box and returns that result to the
                        // waiting caller.
                        d.DialogResult = d.Text == "确认同步" ? DialogResult.Yes : DialogResult.OK;
                    }
                };
                t.Start();
                Call(f, "DoSync");
                WaitWhile(() => Get<bool>(f, "_syncing"));
            }
            // The status line is not checked: on Mono a late progress BeginInvoke can overwrite it.
            Assert.Equal(new[] { "确认同步|把 2 个文件/文件夹同步到 2 个版本？", "同步工具|完成：复制 6，跳过 0，失败 0" }, boxes.Distinct());
            foreach (var zone in new[] { @"Nested/三区", "二区" })
            {
                // A listed file lands at the zone root by name, and a listed folder is copied with
                // its subtree under its own name.
                Assert.Equal("A", File.ReadAllText(Path.Combine(_tmp.Path, zone, "a.txt")));
                Assert.Equal("C", File.ReadAllText(Path.Combine(_tmp.Path, zone, "Market", "Sub", "c.txt")));
            }
            // 一区 was left unticked, so it gets nothing.
            Assert.False(File.Exists(Path.Combine(_tmp.Path, "一区", "a.txt")));

            // 根目录与关键字在关窗时写入 data/sync-tool.ini，新窗口读回
            Get<TextBox>(f, "_keyword").Text = " 二区 ";
            // Closing writes the ini that the next form reads.
            f.Close();
            var g = NewForm();
            Assert.Equal(_tmp.Path, Get<TextBox>(g, "_searchRoot").Text);
            Assert.Equal("二区", Get<TextBox>(g, "_keyword").Text);
        }

        [Fact]
        public void ClosingTheWindowStopsTheSyncAndShowsNoResult()
        {
            var f = NewForm();
            Search(f, _tmp.Path, "二");
            // Ticks the visible rows, here only 二区, which the final assertion reads from.
            Call(f, "SetVisible", true);
            // 1000 files keep the copy running long enough for the timer to close the window
            // mid-sync.
            for (int i = 0; i < 1000; i++) _tmp.File("many/" + i + ".txt", "x");
            Get<TextBox>(f, "_opPaths").Text = Path.Combine(_tmp.Path, "many");
            // The sync's awaits come back through another window, which outlives f.
            var host = new Form();
            _forms.Add(host);
            host.Show();
            // Bound to host, not f, so the continuations still have a live window after f is
            // disposed.
            FormContext.Bind(host);

            var boxes = new List<string>();
            using (var t = new System.Windows.Forms.Timer { Interval = 10 })
            {
                // Answers the confirm, then closes the window while the copy runs.
                t.Tick += (_, __) =>
                {
                    foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x != f && x != host && x.Visible).ToList())
                    {
                        boxes.Add(d.Text);
                        d.DialogResult = DialogResult.Yes;
                    }
                    // Closes f only while a sync is running and only once, since a disposed form
                    // is skipped.
                    if (Get<bool>(f, "_syncing") && !f.IsDisposed) f.Close();
                };
                t.Start();
                Call(f, "DoSync");
                WaitWhile(() => Get<bool>(f, "_syncing"));
            }
            // Only the confirm appeared; no result box follows the close.
            Assert.Equal(new[] { "确认同步" }, boxes);
            // Fewer than 1000 files in the target shows the copy stopped early.
            Assert.True(Directory.GetFiles(Path.Combine(_tmp.Path, "二区", "many")).Length < 1000);
        }

        [Fact]
        public void SyncCountsSkipsFailuresAndCancel()
        {
            string z1 = _tmp.Dir("z1"), z2 = _tmp.Dir("z2");
            string zf = _tmp.File("zf");   // 版本路径其实是个文件 -> 无法在其中建目录，复制失败
            string a = _tmp.File("src/a.txt", "new"), b = _tmp.File("z1/b.txt", "mine");
            _tmp.File("z1/a.txt", "old");
            var zones = new[] { z1, zf, z2 }.Select(p => new ZoneEntry { Path = p }).ToList();
            var paths = new List<string> { a, b, Path.Combine(_tmp.Path, "missing.txt") };
            var log = new List<string>();
            var totals = new List<int>();

            // z1: a exists (skipped), b is itself (skipped); zf: both fail; z2: both copied; missing fails once.
            var r = SyncService.SyncToZones(zones, paths, false, log.Add, (d, t) => totals.Add(t), () => false);
            // Copied 2 is z2's a and b, skipped 2 is z1's a and b, and failed 3 is zf twice plus
            // missing.txt once.
            Assert.Equal(new[] { 2, 2, 3 }, new[] { r.Copied, r.Skipped, r.Failed });
            // Three log lines, one for each of the three failures.
            Assert.Equal(3, log.Count);
            // Six progress calls, each reporting a total of 6: the 2 existing paths times 3 zones,
            // with the missing path not counted.
            Assert.Equal(Enumerable.Repeat(6, 6), totals);
            Assert.Equal("old", File.ReadAllText(Path.Combine(z1, "a.txt")));

            // overwrite on replaces z1/a.txt; a null log is fine; cancel after the first file stops there
            int calls = 0;
            // Cancel returns true once a progress call has happened, so only z1/a.txt is copied;
            // the missing path is still reported as a failure.
            r = SyncService.SyncToZones(zones, paths, true, null, (d, t) => calls++, () => calls >= 1);
            Assert.Equal(new[] { 1, 0, 1, 1 }, new[] { r.Copied, r.Skipped, r.Failed, calls });
            Assert.Equal("new", File.ReadAllText(Path.Combine(z1, "a.txt")));
        }

        [Fact]
        public void SearchMatchesPathIgnoringCaseAndStopsAtMax()
        {
            // "NESTED" matches the path segment "Nested" regardless of case, and the result's name
            // is the version folder 三区.
            Assert.Equal(new[] { "三区" }, ZoneSearchService.Search(_tmp.Path, "NESTED", 200).Select(z => z.Name));
            // A limit of 2 caps the result at 2 of the 3 zones.
            Assert.Equal(2, ZoneSearchService.Search(_tmp.Path, "", 2).Count);
            // 根目录本身就是版本目录时只返回它
            var self = ZoneSearchService.Search(Path.Combine(_tmp.Path, "一区"), "", 200);
            Assert.Equal(new[] { Path.Combine(_tmp.Path, "一区") }, self.Select(z => z.Path));
        }
    }
}
