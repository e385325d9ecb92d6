/*
 * Covers IconService's icon cache, ShellService's launch and shortcut helpers, SettingsService's
 * cached settings file, SingleInstanceService's mutex and lock file, ToolWindowManager's window
 * reuse, StyleHelper's button styles and RelayProgress. Several tests start real processes (chmod,
 * true, /bin/sleep, shell scripts, stub executables), so they assume a Unix-like host. Tests that
 * touch shared state—the settings file and its static cache, the lock file and mutex, the icon
 * folder—save it or clear it first and restore or delete it in finally.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    /// <summary>Icons, shell helpers, settings and single instance, window and UI helpers.</summary>
    public class ShellIconSettingsTests
    {
        /// <summary>
        /// Marks a file executable with chmod, waiting for it to finish so the next launch finds
        /// the bit set.
        /// </summary>
        private static void Chmod(string path) => Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false }).WaitForExit();

        /// <summary>
        /// Polls up to 100 × 50 ms for the file, then waits 50 ms more so the writer can finish.
        /// Returns null if the file never appears.
        /// </summary>
        private static string WaitRead(string path)
        {
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(50);
            Thread.Sleep(50);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        /// <summary>
        /// Writes an 8×8 PNG in one solid color, so any pixel can be checked for that color.
        /// </summary>
        private static string Png(TempDir t, string name, Color c)
        {
            string p = Path.Combine(t.Path, name);
            using (var b = new Bitmap(8, 8)) { using (var g = Graphics.FromImage(b)) g.Clear(c); b.Save(p, ImageFormat.Png); }
            return p;
        }

        [Fact]
        public void Icons_ImageFileIsCachedAndLoaded_ShellOnlyFilesFallBack()
        {
            using (var t = new TempDir())
            {
                string png = Png(t, "logo.png", Color.Red);
                // An image file is copied byte for byte into IconDir under an icon_ name, and a
                // second call returns the same cached path.
                string icon = IconService.GetIconPath(png);
                try
                {
                    Assert.Equal(AppPaths.IconDir, Path.GetDirectoryName(icon));
                    Assert.StartsWith("icon_", Path.GetFileName(icon));
                    Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(icon));
                    Assert.Equal(icon, IconService.GetIconPath(png));
                    using (var img = IconService.LoadIconImage(png, null, 16))
                    {
                        // The requested size 16 scales the 8×8 image; the centre pixel keeps the
                        // source color.
                        Assert.Equal(new Size(16, 16), img.Size);
                        Assert.Equal(Color.Red.ToArgb(), ((Bitmap)img).GetPixel(8, 8).ToArgb());
                    }

                    // 源文件变了：旧的自动缓存图标被换掉并删除
                    File.SetLastWriteTimeUtc(png, DateTime.UtcNow.AddMinutes(-5));
                    using (var img = IconService.LoadIconImage(png, icon))
                        Assert.Equal(new Size(32, 32), img.Size);
                    Assert.False(File.Exists(icon));
                    // Deletes the replacement cache entry the call above created.
                    File.Delete(IconService.GetIconPath(png));

                    // 用户自选的图标原样使用，不删
                    string chosen = Png(t, "chosen.png", Color.Blue);
                    // A chosen icon is used for a target that does not exist and is left on disk.
                    using (var img = IconService.LoadIconImage(Path.Combine(t.Path, "none.exe"), chosen, 4))
                        Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)img).GetPixel(2, 2).ToArgb());
                    Assert.True(File.Exists(chosen));

                    // 需要 shell32 的文件 / 目录与不存在的路径：空串与 null
                    Assert.Equal("", IconService.GetIconPath(t.File("a.txt", "x")));
                    Assert.Equal("", IconService.GetIconPath(t.Path));
                    Assert.Equal("", IconService.GetIconPath(Path.Combine(t.Path, "none.exe")));
                    Assert.Null(IconService.LoadIconImage(Path.Combine(t.Path, "none.exe")));
                }
                finally
                {
                    // Removes every icon_ file so the shared icon folder is left clean.
                    foreach (var f in Directory.Exists(AppPaths.IconDir) ? Directory.GetFiles(AppPaths.IconDir, "icon_*") : new string[0]) File.Delete(f);
                }
            }
        }

        [Fact]
        public void Shell_ExistsRevealRunAndUrlTargets()
        {
            using (var t = new TempDir())
            {
                string doc = t.File("my doc.txt", "x");
                Assert.True(ShellService.Exists(doc));
                Assert.True(ShellService.Exists(t.Path));
                // A relative name counts too: "data" is found while AppPaths.DataDir exists.
                Assert.True(Directory.Exists(AppPaths.DataDir) && ShellService.Exists("data"));
                Assert.False(ShellService.Exists(Path.Combine(t.Path, "none")));

                // explorer.exe 是 stubs/ 里的替身，记下收到的调用
                string log = Path.Combine(t.Path, "stub.log");
                string oldLog = Environment.GetEnvironmentVariable("STUB_LOG");
                Environment.SetEnvironmentVariable("STUB_LOG", log);
                try
                {
                    ShellService.Reveal(doc);
                    string call = WaitRead(log);
                    Assert.Contains("explorer.exe", call);
                    // The file follows "/select," directly, with no space between them.
                    Assert.Contains("/select," + doc, call);
                }
                finally { Environment.SetEnvironmentVariable("STUB_LOG", oldLog); }

                // The script writes "$0 $*" to <script>.out beside itself, so with no arguments
                // the output is exactly the script path.
                string script = t.File("run.sh", "#!/bin/sh\necho \"$0 $*\" > \"$(dirname \"$0\")/$(basename \"$0\").out\"\n");
                Chmod(script);
                ShellService.Open(script);
                Assert.Equal(script, WaitRead(script + ".out"));
                string admin = t.File("admin.sh", File.ReadAllText(script));
                Chmod(admin);
                // RunAsAdmin also starts the script, as checked by the same output file.
                ShellService.RunAsAdmin(admin);
                Assert.Equal(admin, WaitRead(admin + ".out"));

                // The blank url= line is skipped, the key matches in either case, and the value is
                // trimmed.
                Assert.Equal("https://example.invalid/a?b=1", ShellService.ResolveShortcutTarget(t.File("site.url", "[InternetShortcut]\r\nurl=  \r\nURL=  https://example.invalid/a?b=1  \r\n")));
                string noUrl = t.File("empty.url", "[InternetShortcut]\r\n");
                // A .url with no URL, an unresolvable .lnk and an ordinary file all return their
                // own path.
                Assert.Equal(noUrl, ShellService.ResolveShortcutTarget(noUrl));
                // .lnk 需要 Windows COM：解析不出就原样返回
                string lnk = t.File("app.lnk", "not a link");
                Assert.Equal(lnk, ShellService.ResolveShortcutTarget(lnk));
                Assert.Equal(doc, ShellService.ResolveShortcutTarget(doc));
            }
        }

        /// <summary>
        /// Clears the static cache so the next Load reads the file again.
        /// </summary>
        private static void ResetSettingsCache() =>
            typeof(SettingsService).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void Settings_SaveLoadReplaceAndHash()
        {
            string path = AppPaths.SettingsPath;
            string old = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                if (File.Exists(path)) File.Delete(path);
                ResetSettingsCache();
                // With no file, Load returns defaults, which include 60 seconds for clipboard
                // clearing.
                Assert.Equal(60, SettingsService.Load().ClipboardClearSeconds);

                SettingsService.Save(new AppSettings { ClipboardClearSeconds = 5, PlatformBaseUrl = "http://127.0.0.1:1/" });
                SettingsService.Save(new AppSettings { ClipboardClearSeconds = 7, LockIdleMinutes = 3 });
                // Two saves in a row leave no .tmp file behind.
                Assert.False(File.Exists(path + ".tmp"));
                ResetSettingsCache();
                var s = SettingsService.Load();
                Assert.Equal(7, s.ClipboardClearSeconds);
                Assert.Equal(3, s.LockIdleMinutes);
                // The second save replaces the whole file, so the first save's PlatformBaseUrl is
                // gone.
                Assert.Null(s.PlatformBaseUrl);
                // Load returns the cached instance until the cache is cleared.
                Assert.Same(s, SettingsService.Load());

                // Broken JSON and a literal "null" both load as a non-null settings object.
                File.WriteAllText(path, "{ broken");
                ResetSettingsCache();
                Assert.Equal(60, SettingsService.Load().ClipboardClearSeconds);
                File.WriteAllText(path, "null");
                ResetSettingsCache();
                Assert.NotNull(SettingsService.Load());

                // Pins HashPassword's output for a known input; null hashes the same as "".
                Assert.Equal("n4yCtAtJqOHiV+ebgKjZGkS/KsbnX2Jt5Y2jJkSrHfk=", SettingsService.HashPassword("test"));
                Assert.Equal(SettingsService.HashPassword(""), SettingsService.HashPassword(null));
            }
            finally
            {
                if (old != null) File.WriteAllText(path, old); else File.Delete(path);
                ResetSettingsCache();
            }
        }

        [Fact]
        public void SingleInstance_StaleLockIsTakenOver_LiveInstanceRefuses()
        {
            // 同一进程里先前的 TryAcquire（如启动测试调用 Main）留下的互斥体要先放掉，本测试才像一次新启动
            var field = typeof(SingleInstanceService).GetField("_mutex", BindingFlags.NonPublic | BindingFlags.Static);
            var held = (Mutex)field.GetValue(null);
            field.SetValue(null, null);
            held?.Close();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            string lockFile = AppPaths.LockFile;
            int me = Process.GetCurrentProcess().Id;
            // `true` exits at once, leaving the id of a process that no longer runs.
            var dead = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            dead.WaitForExit();
            using (var t = new TempDir())
            {
                string fake = Path.Combine(t.Path, "ShortcutToolkit");
                // A copy of sleep named like the application gives a live process with a matching
                // name.
                File.Copy("/bin/sleep", fake);
                Chmod(fake);
                var live = Process.Start(new ProcessStartInfo(fake, "30") { UseShellExecute = false });
                try
                {
                    // A lock file naming a dead process is taken over and rewritten with this
                    // process's id.
                    File.WriteAllText(lockFile, dead.Id.ToString());
                    Assert.True(SingleInstanceService.TryAcquire());
                    Assert.Equal(me.ToString(), File.ReadAllText(lockFile));

                    // 锁文件里是仍在运行的同名实例：拒绝启动
                    File.WriteAllText(lockFile, live.Id.ToString());
                    Assert.False(SingleInstanceService.TryAcquire());

                    // Release 只删自己的锁
                    SingleInstanceService.Release();
                    Assert.True(File.Exists(lockFile));
                    File.WriteAllText(lockFile, me.ToString());
                    SingleInstanceService.Release();
                    Assert.False(File.Exists(lockFile));

                    // 互斥体被另一实例持有、锁文件却没有或读不出：同样拒绝
                    using (new Mutex(false, "Global\\CalvotoShortcutToolkit_v1"))
                    {
                        Assert.False(SingleInstanceService.TryAcquire());
                        File.WriteAllText(lockFile, "");
                        Assert.False(SingleInstanceService.TryAcquire());
                    }
                }
                finally
                {
                    live.Kill();
                    live.WaitForExit();
                    if (File.Exists(lockFile)) File.Delete(lockFile);
                    ((Mutex)field.GetValue(null))?.Close();
                    field.SetValue(null, null);
                }
            }
        }

        [Fact]
        public void ShowTool_ReusesOpenWindow_UntilClosed()
        {
            int made = 0;
            Form last = null;
            // Counts how many windows the factory builds and keeps the last one.
            Func<Form> factory = () => { made++; return last = new Form { ShowInTaskbar = false, Text = "svc1" }; };
            ToolWindowManager.ShowTool("svc1-tool", factory);
            var first = last;
            try
            {
                first.WindowState = FormWindowState.Minimized;
                // A second call with the same key reuses the open window, restores it from
                // minimized and shows it.
                ToolWindowManager.ShowTool("svc1-tool", factory);
                Assert.Equal(1, made);
                Assert.Equal(FormWindowState.Normal, first.WindowState);
                Assert.True(first.Visible);

                // Closing disposes the window, so the next call builds a new one.
                first.Close();
                Assert.True(first.IsDisposed);
                ToolWindowManager.ShowTool("svc1-tool", factory);
                Assert.Equal(2, made);
                Assert.NotSame(first, last);
            }
            finally
            {
                last.Close();
                first.Dispose();
            }
        }

        [Fact]
        public void StyleHelperAndRelayProgress()
        {
            using (var primary = new Button())
            using (var secondary = new Button())
            using (var label = new Label())
            {
                StyleHelper.ApplyPrimary(primary);
                Assert.Equal(UiTheme.Accent, primary.BackColor);
                Assert.Equal(Color.White, primary.ForeColor);
                Assert.True(primary.Font.Bold);
                Assert.Equal(FlatStyle.Flat, primary.FlatStyle);
                Assert.False(primary.UseVisualStyleBackColor);
                StyleHelper.ApplySecondary(secondary);
                Assert.Equal(UiTheme.SurfaceAlt, secondary.BackColor);
                Assert.Equal(UiTheme.Text, secondary.ForeColor);
                StyleHelper.ApplyAccent(label);
                Assert.Equal(UiTheme.Accent, label.BackColor);
            }

            int got = -1;
            // Value 2 makes the callback throw, so the stored value stays at 1.
            var p = new RelayProgress(v => { if (v == 2) throw new InvalidOperationException(); got = v; });
            ((IProgress<int>)p).Report(1);
            // The exception from the callback does not escape Report.
            p.Report(2);
            Assert.Equal(1, got);
            p.Close();
            // Reports after Close are ignored.
            p.Report(3);
            Assert.Equal(1, got);
            Assert.True(p.IsClosed);
            // A null callback is allowed, and Report then does nothing.
            new RelayProgress(null).Report(1);
        }
    }
}
