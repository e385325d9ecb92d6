/*
 * Tests start-up and the shared text and version helpers. StartTests runs the program's entry
 * point on the test thread, while a timer records and closes whatever windows open. It checks that
 * the chosen tool window appears. It then starts a second copy as a separate process and expects
 * the next in-process start to be refused. FoundationTests round-trips four encodings through read
 * and write-back, checks head-only detection and binary sniffing, and checks how versions are
 * ordered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    public class StartTests
    {
        /// <summary>Runs Program.Main on this thread; a timer notes and closes every window it opens.</summary>
        private static List<string> RunMain(params string[] args)
        {
            var seen = new List<string>();
            // A WinForms timer ticks through this thread's message loop. Closing every form it
            // sees lets Main return instead of blocking the test.
            var timer = new System.Windows.Forms.Timer { Interval = 1500 };
            timer.Tick += (_, __) =>
            {
                var open = new List<Form>();
                // Copied into a list first, because closing a form removes it from
                // Application.OpenForms while that collection is being enumerated.
                foreach (Form f in Application.OpenForms) open.Add(f);
                foreach (var f in open) { seen.Add(f.GetType().Name + ":" + f.Text); f.Close(); }
            };
            timer.Start();
            // Main is non-public and static, so it is found by reflection in the assembly that
            // holds AppPaths.
            typeof(AppPaths).Assembly.GetType("ShortcutToolkit.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            timer.Dispose();
            return seen;
        }

        // A start opens the chosen tool window; a second start while one runs says so and exits.
        [Fact]
        public void StartOpensToolWindowAndSecondStartIsRefused()
        {
            Assert.Contains(RunMain("sync"), s => s.StartsWith("SyncForm:同步工具"));
            Assert.Contains(RunMain(), s => s.StartsWith("ServerForm:"));
            Assert.True(Directory.Exists(Path.Combine(AppPaths.Root, "data")));
            // Gives up this process's single-instance claim, so the external process can take it.
            SingleInstanceService.Release();

            var first = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppPaths.Root, "ShortcutToolkit.exe") + "\" sync") { UseShellExecute = false });
            try
            {
                // Polls up to 100 times at 200 ms (about 20 seconds) until the lock file holds the
                // external process's id.
                for (int i = 0; i < 100 && !(File.Exists(AppPaths.LockFile) && File.ReadAllText(AppPaths.LockFile).Trim() == first.Id.ToString()); i++) Thread.Sleep(200);
                var refused = RunMain();
                // The refused start is seen as a message box window with no server window.
                Assert.Contains(refused, s => s.StartsWith("MessageBoxForm"));
                Assert.DoesNotContain(refused, s => s.StartsWith("ServerForm"));
            }
            finally { first.Kill(); first.WaitForExit(); File.Delete(AppPaths.LockFile); }
        }
    }

    public class FoundationTests
    {
        [Fact]
        public void TextKeepsItsEncodingAndBomOnWriteBack()
        {
            using (var t = new TempDir())
            {
                var gbk = Encoding.GetEncoding(936);
                // Each value is the exact file content. Write-back must keep the same byte length,
                // so any change of encoding or BOM would show up.
                var cases = new Dictionary<string, byte[]>
                {
                    { "gbk.ini", gbk.GetBytes("ServerName=赤月一区\r\n") },
                    { "utf8.ini", new UTF8Encoding(false).GetBytes("ServerName=赤月一区\r\n") },
                    { "bom.ini", Concat(new byte[] { 0xEF, 0xBB, 0xBF }, Encoding.UTF8.GetBytes("ServerName=赤月一区\r\n")) },
                    { "utf16.ini", Concat(new byte[] { 0xFF, 0xFE }, Encoding.Unicode.GetBytes("ServerName=赤月一区\r\n")) },
                };
                foreach (var c in cases)
                {
                    string path = Path.Combine(t.Path, c.Key);
                    File.WriteAllBytes(path, c.Value);
                    string text = TextEncodingService.ReadAllTextWithEncoding(path, out Encoding enc);
                    Assert.Equal("ServerName=赤月一区\r\n", text);
                    // Swapping one CJK character for another keeps the byte count the same in all
                    // four encodings.
                    TextEncodingService.WriteAllText(path, text.Replace("一区", "二区"), enc);
                    Assert.Equal(c.Value.Length, File.ReadAllBytes(path).Length);
                    Assert.Equal("ServerName=赤月二区\r\n", TextEncodingService.ReadAllText(path));
                    // The detected encoding after the write matches the one read, so a BOM-less
                    // file did not gain a BOM.
                    Assert.Equal(enc.WebName, TextEncodingService.DetectEncoding(path).WebName);
                }
            }
        }

        [Fact]
        public void HeadDetectionToleratesACutCharacterAndBinaryNeedsNulOrControlBytes()
        {
            using (var t = new TempDir())
            {
                // 4 bytes of a 3-byte character cut after its first byte still read as UTF-8.
                string cut = t.File("cut.txt", "a赤b");
                // Two bytes are 'a' plus the first byte of a three-byte character. Without the
                // truncation allowance this would fall back to GBK.
                Assert.Equal("utf-8", TextEncodingService.DetectEncodingHead(cut, 2).WebName);
                Assert.False(TextEncodingService.IsLikelyBinary(cut));
                Assert.False(TextEncodingService.IsLikelyBinary(t.File("empty.txt")));
                string bin = Path.Combine(t.Path, "a.bin");
                // The NUL in the fourth byte is enough to count as binary.
                File.WriteAllBytes(bin, new byte[] { 0x4D, 0x5A, 0x90, 0x00, 0x03 });
                Assert.True(TextEncodingService.IsLikelyBinary(bin, 4096));
                // There is no NUL, but 4 of the 5 bytes are control bytes: 40 > 15.
                File.WriteAllBytes(bin, new byte[] { 1, 2, 3, 4, (byte)'a' });
                Assert.True(TextEncodingService.IsLikelyBinary(bin));
            }
        }

        [Fact]
        public void VersionsCompareBySegmentsAndStamps()
        {
            Assert.True(VersionService.Compare("1.2.10", "1.2.9") > 0);
            Assert.Equal(0, VersionService.Compare("v1.2", "1.2.0"));
            // The first numeric segment is already smaller, so the time segment is never reached.
            Assert.True(VersionService.Compare("v20260709.154952", "20260710.000001") < 0);
            Assert.True(VersionService.Compare(null, "0.1") < 0);
            // A space and null are both blank, so they compare equal.
            Assert.Equal(0, VersionService.Compare(" ", null));
        }

        /// <summary>
        /// Joins a BOM and an encoded body into one array.
        /// </summary>
        private static byte[] Concat(byte[] a, byte[] b) { var r = new byte[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }
    }
}
