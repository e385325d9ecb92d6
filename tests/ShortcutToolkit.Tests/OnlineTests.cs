/*
 * Tests the notice ticker and the update path of StandaloneOnlineService, together with
 * OnlinePlatformService and ToolPackageService. Private members are reached by reflection through
 * UiTest's Call and Get. PlatformBaseUrl lives on the shared settings object from
 * SettingsService.Load, so each test sets it and Dispose restores the value captured at
 * construction. Dispose also deletes the cache, skip and state files and the download folders.
 * Async work is awaited with Pump, which keeps WinForms messages flowing on the test thread so UI
 * continuations and timers can run. WritePlatform lays out a folder that StaticHttpServer serves
 * as the platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShortcutToolkit.Controls;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;
using static ShortcutToolkit.Tests.UiTest;

namespace ShortcutToolkit.Tests
{
    /// <summary>Notice ticker and update, through StandaloneOnlineService and the platform stand-in.</summary>
    public class OnlineTests : IDisposable
    {
        private const string Slug = "sync-tool";
        /// <summary>
        /// Read when the instance is created, before any test changes the setting.
        /// </summary>
        private readonly string _oldBase = SettingsService.Load().PlatformBaseUrl;

        public void Dispose()
        {
            SettingsService.Load().PlatformBaseUrl = _oldBase;
            // These files may sit in DataDir or in Root, so both places are cleared. File.Delete
            // does nothing for an absent file.
            foreach (var f in new[] { "platform-cache.json", "skipped-updates.json", "update-check.log", "installed-tools.json" })
            {
                File.Delete(Path.Combine(AppPaths.DataDir, f));
                File.Delete(Path.Combine(AppPaths.Root, f));
            }
            foreach (var d in new[] { "downloads", "install-temp" })
            {
                var dir = Path.Combine(AppPaths.DataDir, d);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        /// <summary>Waits for a task on the calling thread, pumping WinForms messages (Mono keeps one message queue per thread).</summary>
        private static T Pump<T>(Task<T> task)
        {
            // A blocking Wait would stall any continuation posted back to this thread. DoEvents
            // lets such continuations run, and the short sleep keeps the loop from spinning.
            while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
            // GetResult rethrows the task's own exception rather than an AggregateException, which
            // Assert.Throws<InvalidDataException> relies on.
            return task.GetAwaiter().GetResult();
        }

        private static void Pump(Task task)
        {
            // The continuation rethrows the original task's exception, so a non-generic task fails
            // through Pump just as a generic one does.
            Pump(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }));
        }

        private static string Const(string name)
        {
            // Reads a private constant of StandaloneOnlineService, so tests compare against the
            // built-in notice text and link without copying them.
            return Get<string>(typeof(StandaloneOnlineService), name);
        }

        private static OnlineAdDto Ad(int id, string placement = "marquee", DateTime? start = null, DateTime? end = null)
        {
            // The defaults give a closable marquee ad with no date range. Title and LinkUrl carry
            // the id, so picked ads can be told apart.
            return new OnlineAdDto { Id = id, Title = "公告" + id, LinkUrl = "news/" + id + ".html", Placement = placement, StartAt = start, EndAt = end, IsClosable = true };
        }

        [Fact]
        public void Ticker_TakesMarqueeAdsAllowedToday_InServerOrder()
        {
            var today = DateTime.Today;
            var data = new OnlineBootstrapDto
            {
                Ads = new List<OnlineAdDto>
                {
                    Ad(1), null, Ad(2, "banner"), Ad(3, start: today.AddDays(1)), Ad(4, end: today.AddDays(-1)),
                    Ad(5, "Ticker", start: today, end: today), Ad(6, null)
                }
            };
            // Only ads 1 and 5 pass. The null entry, the banner placement, a start tomorrow, an
            // end yesterday and a null placement drop out, while "Ticker" is accepted in mixed
            // case and server order is kept.
            var picked = (List<OnlineAdDto>)Call(typeof(StandaloneOnlineService), "SelectTickerAds", data);
            Assert.Equal(new[] { 1, 5 }, picked.Select(a => a.Id));
            // A bootstrap with no Ads list gives an empty list, not null.
            Assert.Empty((List<OnlineAdDto>)Call(typeof(StandaloneOnlineService), "SelectTickerAds", new OnlineBootstrapDto()));
            // A null ad is not allowed.
            Assert.False(NoticeCenterForm.IsAllowedToday(null));
        }

        [Fact]
        public void Ticker_ShowsDefaultNotice_FollowsCurrentAd_AndCloseGoesBackToDefault()
        {
            using (var form = new Form())
            using (var service = new StandaloneOnlineService(Slug, form))
            {
                // No usable ads: the built-in notice and link.
                Call(service, "ShowTextBanner", new List<OnlineAdDto> { new OnlineAdDto { Title = " " } });
                var marquee = Get<MarqueeLabel>(service, "_adMarquee");
                // The marquee sits inside a container that is added to the form.
                Assert.Same(form, marquee.Parent.Parent);
                Assert.Equal(Const("DefaultAdText"), marquee.MarqueeText);
                Assert.Equal(Const("DefaultAdLink"), Get<string>(service, "_currentAdLink"));

                var second = Ad(2);
                second.Summary = "摘要";
                // With several ads the marquee starts on the first one, and the click link matches
                // it.
                Call(service, "ShowTextBanner", new List<OnlineAdDto> { Ad(1), second });
                Assert.Equal("公告1", marquee.MarqueeText);
                Assert.Equal("news/1.html", Get<string>(service, "_currentAdLink"));

                // Once the first text has scrolled past, the marquee and the click link move on together.
                marquee.Speed = 100000;
                marquee.Interval = 10;
                var until = DateTime.Now.AddSeconds(5);
                while (marquee.CurrentIndex == 0 && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(5); }
                // An ad with a Summary shows it after the title, joined by a middle dot.
                Assert.Equal("公告2  ·  摘要", marquee.MarqueeText);
                Assert.Equal("news/2.html", Get<string>(service, "_currentAdLink"));

                // ShowDefaultAd puts back the built-in notice and link together.
                Call(service, "ShowDefaultAd");
                Assert.Equal(Const("DefaultAdText"), marquee.MarqueeText);
                Assert.Equal(Const("DefaultAdLink"), Get<string>(service, "_currentAdLink"));
            }
        }

        [Fact]
        public void ResolveUrl_RelativeAgainstBase_AbsoluteHttpAsIs_OthersNull()
        {
            // The base has a path, so relative links resolve beneath it (site/news/1.html) and a
            // leading slash goes to the host root. Absolute http or https links are trimmed and
            // returned unchanged. Null, blank input and other schemes give null.
            SettingsService.Load().PlatformBaseUrl = "http://127.0.0.1:9/site";
            using (var p = new OnlinePlatformService())
            {
                Assert.Equal("http://127.0.0.1:9/site/news/1.html", p.ResolveUrl("news/1.html").AbsoluteUri);
                Assert.Equal("http://127.0.0.1:9/pkg/a.zip", p.ResolveUrl("/pkg/a.zip").AbsoluteUri);
                Assert.Equal("https://example.com/x?y=1", p.ResolveUrl(" https://example.com/x?y=1 ").AbsoluteUri);
                foreach (var bad in new[] { null, " ", "javascript:alert(1)", "file:///etc/passwd", "mailto:a@b.c" })
                    Assert.Null(p.ResolveUrl(bad));
            }
            // Without a base, only absolute links resolve.
            SettingsService.Load().PlatformBaseUrl = "";
            using (var p = new OnlinePlatformService())
            {
                Assert.Null(p.ResolveUrl("news/1.html"));
                Assert.Equal("http://localhost/a", p.ResolveUrl("http://localhost/a").AbsoluteUri);
            }
        }

        [Fact]
        public void NoPlatform_StartAsyncDoesNothing()
        {
            // A whitespace base counts as no platform: StartAsync adds no control and writes no
            // cache.
            SettingsService.Load().PlatformBaseUrl = " ";
            using (var form = new Form())
            using (var service = new StandaloneOnlineService(Slug, form))
            {
                Pump((Task)Call(service, "StartAsync"));
                Assert.Empty(form.Controls);
                Assert.False(File.Exists(Path.Combine(AppPaths.DataDir, "platform-cache.json")));
            }
        }

        /// <summary>A platform folder: bootstrap/sync-tool.json with release 2.0.0 and its zip package.</summary>
        private static OnlineToolVersionDto WritePlatform(TempDir dir, string mode = null)
        {
            // The single entry is named like the running program and starts with MZ, so it passes
            // as an executable.
            var zip = Path.Combine(dir.Dir("packages"), "sync-tool-2.0.0.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(archive.CreateEntry(Path.GetFileName(Application.ExecutablePath)).Open()))
                w.Write("MZ new build");
            string sha;
            // Hash of the whole zip as uppercase hex without dashes.
            using (var s = SHA256.Create()) sha = BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
            var version = new OnlineToolVersionDto
            {
                Version = "2.0.0", Sha256 = sha, FileSize = new FileInfo(zip).Length,
                DownloadApiUrl = "packages/sync-tool-2.0.0.zip", UpdateMode = mode, ReleaseNotes = "修复若干问题"
            };
            var data = new OnlineBootstrapDto
            {
                About = new OnlineAboutDto { Title = "同步工具" },
                Ads = new List<OnlineAdDto> { Ad(1) },
                Tools = new List<OnlineToolDto> { new OnlineToolDto { Slug = Slug, InstallPath = @"tools\sync\ShortcutToolkit.exe", LatestVersion = version } }
            };
            // RefreshAsync(Slug) gets its data from this bootstrap/<slug>.json file, as the
            // download test shows.
            dir.File("bootstrap/" + Slug + ".json", JsonConvert.SerializeObject(data));
            return version;
        }

        [Fact]
        public void Update_DownloadsCheckedPackage_AndPreparesScript()
        {
            using (var dir = new TempDir())
            using (var server = new StaticHttpServer(dir.Path))
            {
                WritePlatform(dir);
                SettingsService.Load().PlatformBaseUrl = server.BaseUrl;
                using (var platform = new OnlinePlatformService())
                {
                    // RefreshAsync also fills the local cache that LoadCache reads.
                    var data = Pump(platform.RefreshAsync(Slug));
                    Assert.Equal("同步工具", platform.LoadCache().About.Title);
                    var tool = data.Tools.Single();
                    var packages = new ToolPackageService(platform);
                    var file = Pump(packages.DownloadToolPackageAsync(tool, null, CancellationToken.None));
                    Assert.EndsWith(".zip", file);
                    // The script names the running program as its entry and quotes the new
                    // version.
                    var script = packages.PrepareAutoInstall(tool, file);
                    var text = File.ReadAllText(script);
                    Assert.Contains(Application.ExecutablePath, text);
                    Assert.Contains("'2.0.0'", text);
                    Assert.Contains("/packages/sync-tool-2.0.0.zip", string.Join(" ", server.Requests));

                    // A size or hash that does not match the file is refused.
                    tool.LatestVersion.FileSize += 1;
                    Assert.Throws<InvalidDataException>(() => Pump(packages.DownloadToolPackageAsync(tool, null, CancellationToken.None)));
                    // A null FileSize skips the size check, so the next call tests the hash alone.
                    tool.LatestVersion.FileSize = null;
                    tool.LatestVersion.Sha256 = new string('0', 64);
                    Assert.Throws<InvalidDataException>(() => Pump(packages.DownloadToolPackageAsync(tool, null, CancellationToken.None)));
                }
            }
        }

        /// <summary>Runs CheckUpdateAsync; a timer answers each update prompt with "以后再说" (ticking the skip box when shown).</summary>
        private static List<bool> CheckUpdate(OnlineBootstrapDto data)
        {
            // One entry per prompt shown, recording whether its skip box was visible.
            var prompts = new List<bool>();
            using (var form = new Form())
            using (var service = new StandaloneOnlineService(Slug, form, false))
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // The WinForms timer ticks on this thread while Pump pumps messages, so it can
                // reach the modal prompt that CheckUpdateAsync opens.
                timer.Tick += (_, __) =>
                {
                    var prompt = Application.OpenForms.OfType<UpdatePromptForm>().FirstOrDefault(f => f.Visible);
                    // No prompt is open yet; the next tick tries again.
                    if (prompt == null) return;
                    var skip = prompt.Controls.OfType<CheckBox>().Single();
                    prompts.Add(skip.Visible);
                    skip.Checked = true;
                    // Setting DialogResult closes the modal prompt as a No answer.
                    prompt.DialogResult = DialogResult.No;
                };
                timer.Start();
                Pump((Task)Call(service, "CheckUpdateAsync", data));
            }
            return prompts;
        }

        [Fact]
        public void Update_SkipIsHonoured_MandatoryIgnoresIt()
        {
            using (var dir = new TempDir())
            {
                WritePlatform(dir);
                // CheckUpdateAsync takes the bootstrap data directly, so no server is needed here.
                var data = JsonConvert.DeserializeObject<OnlineBootstrapDto>(File.ReadAllText(Path.Combine(dir.Path, "bootstrap", Slug + ".json")));

                // The first check prompts once with a visible skip box, and ticking that box
                // records 2.0.0 as skipped.
                Assert.Equal(new[] { true }, CheckUpdate(data));
                Assert.True(StandaloneOnlineService.IsVersionSkipped(Slug, "2.0.0"));
                // A skipped version is not offered again.
                Assert.Empty(CheckUpdate(data));

                data.Tools[0].LatestVersion.UpdateMode = "Mandatory";
                // A Mandatory update ignores the skip record and prompts with the skip box hidden.
                Assert.Equal(new[] { false }, CheckUpdate(data));
            }
        }
    }
}
