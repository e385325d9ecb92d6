/*
 * Tests PublishedSoftwareService, which turns published software into the programs category,
 * downloads icons and installs a plain exe or a zip. Also tests ToolPackageService, which installs
 * tool packages, records versions, downloads the app and prepares the auto-install script. A
 * StaticHttpServer serves the TempDir as the platform and records each request path. The services
 * write into the real AppPaths folders, so the instance first snapshots what exists there. Dispose
 * then deletes anything new, restores installed-tools.json and the base URL, and invalidates
 * ProgramLocatorService. Slugs carry the random _id so separate runs do not meet each other's
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    /// <summary>Published software and tool packages, against a static platform on 127.0.0.1.</summary>
    public class PackageTests : IDisposable
    {
        /// <summary>
        /// Every folder the services under test may write into; both the snapshot and the cleanup
        /// walk these folders.
        /// </summary>
        private static readonly string[] Written = { AppPaths.DataDir, Path.Combine(AppPaths.Root, "programs"), Path.Combine(AppPaths.Root, "icons"), Path.Combine(AppPaths.Root, "tools") };
        /// <summary>
        /// Field initializers run before the constructor body, so this snapshot is taken before any
        /// test writes.
        /// </summary>
        private readonly HashSet<string> _before = new HashSet<string>(Written.SelectMany(All));
        private readonly string _state = Path.Combine(AppPaths.DataDir, "installed-tools.json");
        /// <summary>
        /// Null when no state file existed. In that case the new state file is not restored but
        /// removed by the general cleanup.
        /// </summary>
        private readonly string _stateText;
        private readonly TempDir _t = new TempDir();
        private readonly StaticHttpServer _srv;
        private readonly string _oldUrl = SettingsService.Load().PlatformBaseUrl;
        /// <summary>
        /// The first 8 hex digits of a new GUID.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public PackageTests()
        {
            _stateText = File.Exists(_state) ? File.ReadAllText(_state) : null;
            _srv = new StaticHttpServer(_t.Path);
            // Relative download and icon URLs now resolve against the test server.
            SettingsService.Load().PlatformBaseUrl = _srv.BaseUrl;
        }

        public void Dispose()
        {
            SettingsService.Load().PlatformBaseUrl = _oldUrl;
            _srv.Dispose();
            // Longest paths go first, so files and inner folders are removed before their parents.
            // Failures are ignored so one locked entry does not stop the rest.
            foreach (var p in Written.SelectMany(All).Where(p => !_before.Contains(p)).OrderByDescending(p => p.Length))
                try { if (File.Exists(p)) File.Delete(p); else if (Directory.Exists(p)) Directory.Delete(p, true); } catch { }
            if (_stateText != null) File.WriteAllText(_state, _stateText);
            ProgramLocatorService.Invalidate();
            _t.Dispose();
        }

        /// <summary>
        /// All entries below d plus d itself, or nothing when d is missing.
        /// </summary>
        private static IEnumerable<string> All(string d) =>
            Directory.Exists(d) ? Directory.GetFileSystemEntries(d, "*", SearchOption.AllDirectories).Concat(new[] { d }) : Enumerable.Empty<string>();

        private string Zip(string rel, params string[] entries)
        {
            // _t.File only supplies the path and its folder. The file is deleted because
            // ZipFile.Open in Create mode will not open an existing file.
            string path = _t.File(rel);
            File.Delete(path);
            using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var e in entries) using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write("MZ " + e);
            return path;
        }

        private static string Sha(string file)
        {
            // Uppercase hex without dashes, the form the tool DTOs carry in Sha256.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }

        /// <summary>
        /// Records progress values; the lock covers reports arriving from another thread.
        /// </summary>
        private sealed class Seen : IProgress<int> { public readonly List<int> V = new List<int>(); public void Report(int v) { lock (V) V.Add(v); } }

        [Fact]
        public async Task CategoryItems_Find_IconDownload_InstallPlainFileAndZip()
        {
            _t.File("icons/a.png", "PNG");
            _t.File("files/setup.exe", "MZ plain");
            Zip("files/pack.zip", "App/bin/Helper.exe", "App/Main.exe", "App/readme.txt");
            var plain = new OnlineSoftwareDto { Id = 7, Slug = "svc2p-" + _id, Name = "测试软件", Version = "1.2", IconUrl = "icons/a.png", DownloadUrl = _srv.BaseUrl + "files/setup.exe", CanInstall = true };
            var zipped = new OnlineSoftwareDto { Id = 8, Slug = "svc2z-" + _id, Name = "压缩包软件", DownloadUrl = _srv.BaseUrl + "files/pack.zip", CanInstall = true };
            var third = new OnlineSoftwareDto { Id = 9, Slug = "svc2t-" + _id, Name = "第三方" };
            // The null entry and the one with a blank name are dropped, so the orders stay 0, 1,
            // 2.
            var list = new[] { plain, null, new OnlineSoftwareDto { Id = 10, Name = " " }, zipped, third };
            // Rebuilds the category on each call, so it reflects the install state at that moment.
            string Items() => Net35.Join(";", PublishedSoftwareService.BuildCategory(list).Items.Select(i => i.Id + "|" + i.Name + "|" + i.Path + "|" + i.Icon + "|" + i.Order));

            var cat = PublishedSoftwareService.BuildCategory(list);
            Assert.True(PublishedSoftwareService.IsProgramsCategory(cat));
            Assert.Equal("程序", cat.Name);
            // Ids are i_prog_ plus the software Id. Items not yet downloaded carry （未下载）, and the
            // one that cannot be installed carries （点击获取）. All three have an empty path and icon.
            Assert.Equal("i_prog_7|测试软件（未下载）|||0;i_prog_8|压缩包软件（未下载）|||1;i_prog_9|第三方（点击获取）|||2", Items());
            Assert.True(PublishedSoftwareService.IsProgramItem(cat.Items[0]));
            Assert.Same(zipped, PublishedSoftwareService.Find(list, "i_prog_8"));
            // Find also matches the slug, ignoring case.
            Assert.Same(third, PublishedSoftwareService.Find(list, "I_PROG_" + third.Slug.ToUpperInvariant()));
            Assert.Null(PublishedSoftwareService.Find(list, "i_prog_99"));

            // Without a platform the relative IconUrl cannot be resolved, so nothing is
            // downloaded.
            Assert.False(await PublishedSoftwareService.TryDownloadIconAsync(plain));
            using (var platform = new OnlinePlatformService())
            {
                Assert.True(await PublishedSoftwareService.TryDownloadIconAsync(plain, platform));
                // Once the icon file exists a second call returns false, and the server sees only
                // one icon request.
                Assert.False(await PublishedSoftwareService.TryDownloadIconAsync(plain, platform));
            }
            string icon = Path.Combine(AppPaths.IconDir, "remote", plain.Slug + ".png");
            Assert.Equal("PNG", File.ReadAllText(icon));

            var seen = new Seen();
            // A plain exe is saved as <Name>-<Version>.exe under programs/<slug>. Its path is
            // written to .entry, and progress ends at 100.
            string entry = await PublishedSoftwareService.InstallAsync(plain, seen, CancellationToken.None);
            string dir = Path.Combine(AppPaths.Root, "programs", plain.Slug);
            Assert.Equal(Path.Combine(dir, "测试软件-1.2.exe"), entry);
            Assert.Equal("MZ plain", File.ReadAllText(entry));
            Assert.Equal(entry, File.ReadAllText(Path.Combine(dir, ".entry")));
            Assert.Equal(100, seen.V.Last());
            // A zip is extracted with its folders. The entry chosen is App/Main.exe, not the
            // deeper App/bin/Helper.exe.
            string zEntry = await PublishedSoftwareService.InstallAsync(zipped, null, CancellationToken.None);
            string zDir = Path.Combine(AppPaths.Root, "programs", zipped.Slug);
            Assert.Equal(Path.Combine(zDir, "App", "Main.exe"), zEntry);
            Assert.True(File.Exists(Path.Combine(zDir, "App", "bin", "Helper.exe")) && File.Exists(Path.Combine(zDir, "App", "readme.txt")));
            // After install the suffix is gone and Path holds the entry. Icon is set only for the
            // software whose icon was downloaded.
            Assert.Equal("i_prog_7|测试软件|" + entry + "|" + icon + "|0;i_prog_8|压缩包软件|" + zEntry + "||1;i_prog_9|第三方（点击获取）|||2", Items());
            // Exactly three requests, in this order.
            Assert.Equal(new[] { "/icons/a.png", "/files/setup.exe", "/files/pack.zip" }, _srv.Requests);
        }

        [Fact]
        public async Task Install_RefusesThirdPartyNoUrlZipWithoutExeOrEscapingPaths_AndHttpErrors()
        {
            Zip("files/docs.zip", "readme.txt");
            // An entry whose path climbs out of the target folder.
            Zip("files/evil.zip", "../evil.txt");
            OnlineSoftwareDto Soft(string url, bool can = true) => new OnlineSoftwareDto { Id = 1, Slug = "svc2e-" + _id, Name = "坏包", DownloadUrl = url == null ? null : _srv.BaseUrl + url, CanInstall = can };
            Task Install(OnlineSoftwareDto s) => PublishedSoftwareService.InstallAsync(s, null, CancellationToken.None);

            // CanInstall false is refused with the third-party message before the package is
            // examined.
            Assert.StartsWith("该软件需到第三方页面下载", (await Assert.ThrowsAsync<InvalidOperationException>(() => Install(Soft("files/docs.zip", false)))).Message);
            Assert.Equal("后台未配置下载地址。", (await Assert.ThrowsAsync<InvalidOperationException>(() => Install(Soft(null)))).Message);
            // A zip with no exe is refused.
            Assert.StartsWith("压缩包内未找到可执行文件", (await Assert.ThrowsAsync<InvalidDataException>(() => Install(Soft("files/docs.zip")))).Message);
            // The escaping entry is refused, and nothing is written to programs/evil.txt.
            Assert.Equal("ZIP 包含越界路径。", (await Assert.ThrowsAsync<InvalidDataException>(() => Install(Soft("files/evil.zip")))).Message);
            Assert.False(File.Exists(Path.Combine(AppPaths.Root, "programs", "evil.txt")));
            // A missing file on the server surfaces as HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => Install(Soft("files/missing.exe")));

            var s404 = new OnlineSoftwareDto { Slug = "svc2e-" + _id, Name = "x", IconUrl = _srv.BaseUrl + "icons/none.png" };
            // An absolute icon URL that fails gives false and leaves no partial file behind.
            Assert.False(await PublishedSoftwareService.TryDownloadIconAsync(s404));
            Assert.False(Directory.GetFiles(Path.Combine(AppPaths.IconDir, "remote"), s404.Slug + "*").Any());
        }

        /// <summary>
        /// Builds a tool DTO whose size and hash come from the actual package file. A sizeDelta or
        /// shaOk false makes them disagree with the file.
        /// </summary>
        private OnlineToolDto Tool(string pkg, string version = "1.2.0", long sizeDelta = 0, bool shaOk = true)
        {
            string file = Path.Combine(_t.Path, pkg);
            return new OnlineToolDto
            {
                Slug = "svc2tool-" + _id, InstallPath = @"tools\svc2tool-" + _id + @"\Tool.exe",
                LatestVersion = new OnlineToolVersionDto { Version = version, DownloadApiUrl = pkg, FileSize = new FileInfo(file).Length + sizeDelta, Sha256 = shaOk ? Sha(file) : new string('0', 64) }
            };
        }

        [Fact]
        public async Task NeedsInstall_InstallZipThenExe_RecordsVersion_DownloadApp_PrepareAutoInstall()
        {
            Zip("pkg/tool.zip", "Tool/Tool.exe", "Tool/data.txt");
            string exeFile = _t.File("pkg/tool.exe", "MZ new");
            using (var platform = new OnlinePlatformService())
            {
                var svc = new ToolPackageService(platform);
                var tool = Tool("pkg/tool.zip");
                string dir = Path.Combine(AppPaths.Root, "tools", tool.Slug);
                // Nothing is recorded yet, so an install is needed.
                Assert.True(svc.NeedsInstall(tool, true));
                Assert.Null(svc.GetInstalledVersion(tool.Slug));
                await svc.InstallAsync(tool, null, CancellationToken.None, true);
                // The zip's top Tool folder is not kept: Tool/Tool.exe becomes <tool
                // dir>/Tool.exe, and data.txt lands beside it.
                Assert.Equal("MZ Tool/Tool.exe", File.ReadAllText(Path.Combine(dir, "Tool.exe")));
                Assert.Equal("1.2.0", svc.GetInstalledVersion(tool.Slug));
                Assert.False(svc.NeedsInstall(tool, true));
                // 1.10.0 counts as newer than 1.2.0 only when version parts compare as numbers (10
                // > 2). As plain text it would sort lower, so this shows the comparison is
                // numeric.
                tool.LatestVersion.Version = "1.10.0";
                Assert.True(svc.NeedsInstall(tool, true));

                var exe = Tool("pkg/tool.exe", "1.3.0");
                var seen = new Seen();
                // A bare exe package replaces only the entry. data.txt from the zip install stays,
                // and no backup folder is left.
                await svc.InstallAsync(exe, seen, CancellationToken.None, true);
                Assert.Equal("MZ new", File.ReadAllText(Path.Combine(dir, "Tool.exe")));
                Assert.True(File.Exists(Path.Combine(dir, "data.txt")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(dir), tool.Slug + ".backup-*"));
                Assert.Equal(100, seen.V.Last());
                // installed-tools.json keeps, per slug, the version, install path and hash of the
                // last install.
                var rec = JObject.Parse(File.ReadAllText(_state))["tools"][tool.Slug];
                Assert.Equal(new[] { "1.3.0", exe.InstallPath, exe.LatestVersion.Sha256 }, new[] { (string)rec["version"], (string)rec["installPath"], (string)rec["sha256"] });

                var app = new OnlineAppVersionDto { Version = "2.0", LocalFile = "setup.exe", DownloadApiUrl = _srv.BaseUrl + "pkg/tool.exe", FileSize = 6, Sha256 = Sha(exeFile) };
                // The app file goes to downloads as app-<Version>.exe.
                string appFile = await svc.DownloadAppAsync(app, null, CancellationToken.None);
                Assert.Equal(Path.Combine(AppPaths.DataDir, "downloads", "app-2.0.exe"), appFile);
                Assert.Equal("MZ new", File.ReadAllText(appFile));

                // Not bundled, the entry is the running program itself.
                string self = System.Windows.Forms.Application.ExecutablePath;
                // The script is written to its own folder under install-temp, with the new exe
                // beside it under the running program's name. The script waits for the process,
                // copies the new entry over the old one and updates the install state.
                string script = svc.PrepareAutoInstall(exe, appFile);
                string text = File.ReadAllText(script);
                Assert.Equal(Path.Combine(AppPaths.DataDir, "install-temp"), Path.GetDirectoryName(Path.GetDirectoryName(script)));
                Assert.Equal("MZ new", File.ReadAllText(Path.Combine(Path.GetDirectoryName(script), Path.GetFileName(self))));
                Assert.Contains("    $entry = '" + self + "'", text);
                Assert.Contains("Copy-Item -LiteralPath $newEntry -Destination $entry -Force -ErrorAction Stop", text);
                Assert.Contains(ToolPackageService.BuildInstalledStateScript(_state, exe.Slug, "1.3.0", exe.InstallPath, exe.LatestVersion.Sha256), text);
                Assert.Contains("Wait-Process", text);
            }
        }

        [Fact]
        public async Task RefusesBadSizeHashOrContent_UnsafePaths_MissingEntry_AndNoPlatform()
        {
            Zip("pkg/other.zip", "Tool/Other.exe");
            _t.File("pkg/tool.exe", "MZ new");
            _t.File("pkg/text.bin", "hello");
            using (var platform = new OnlinePlatformService())
            {
                var svc = new ToolPackageService(platform);
                // Runs InstallAsync, expects an exception of type T and returns its message.
                async Task<string> Fails<T>(OnlineToolDto t) where T : Exception =>
                    (await Assert.ThrowsAsync<T>(() => svc.InstallAsync(t, null, CancellationToken.None, true))).Message;
                Assert.Equal("下载文件大小不匹配。", await Fails<InvalidDataException>(Tool("pkg/tool.exe", sizeDelta: 1)));
                Assert.Equal("SHA-256 校验失败。", await Fails<InvalidDataException>(Tool("pkg/tool.exe", shaOk: false)));
                // Content that is neither a zip nor an MZ executable is refused.
                Assert.Equal("下载内容不是有效的更新包（既不是 ZIP 也不是可执行程序）。", await Fails<InvalidDataException>(Tool("pkg/text.bin")));
                // Failed downloads are removed from the downloads folder.
                Assert.Empty(Directory.GetFiles(Path.Combine(AppPaths.DataDir, "downloads"), "svc2tool-" + _id + "*"));
                Assert.Equal("ZIP 中缺少工具入口 exe。", await Fails<InvalidDataException>(Tool("pkg/other.zip")));
                Assert.Equal("该工具未配置发行版本。", await Fails<InvalidOperationException>(new OnlineToolDto { Slug = "x" }));
                // None of the failures leaves a tool folder or a version record.
                Assert.False(Directory.Exists(Path.Combine(AppPaths.Root, "tools", "svc2tool-" + _id)));
                Assert.Null(svc.GetInstalledVersion("svc2tool-" + _id));

                var unsafeTool = Tool("pkg/tool.exe");
                // A path that climbs out with .. and a rooted path both give an empty entry path
                // and count as needing an install. Installing to either path is refused.
                foreach (var p in new[] { @"tools\..\x\Tool.exe", "/tmp/tools/a/Tool.exe" })
                {
                    unsafeTool.InstallPath = p;
                    Assert.Equal("", svc.GetEntryPath(unsafeTool, true));
                    Assert.True(svc.NeedsInstall(unsafeTool, true));
                }
                Assert.Equal("安装路径不安全，已拒绝操作。", await Fails<InvalidOperationException>(unsafeTool));

                string zip = Path.Combine(_t.Path, "pkg/other.zip");
                // PrepareAutoInstall checks for the entry too, and leaves no new install-temp
                // folder behind.
                Assert.Equal("ZIP 中缺少工具入口 exe。", Assert.Throws<InvalidDataException>(() => svc.PrepareAutoInstall(Tool("pkg/other.zip"), zip)).Message);
                Assert.All(Directory.GetDirectories(Path.Combine(AppPaths.DataDir, "install-temp")), d => Assert.Contains(d, _before));
            }

            // With no base URL, a relative download URL cannot be resolved. An absolute one is
            // still refused because the online service is not configured.
            SettingsService.Load().PlatformBaseUrl = "";
            using (var none = new OnlinePlatformService())
            {
                var svc = new ToolPackageService(none);
                var app = new OnlineAppVersionDto { Version = "1", DownloadApiUrl = "pkg/tool.exe" };
                Assert.Equal("下载 URL 无效。", (await Assert.ThrowsAsync<InvalidOperationException>(() => svc.DownloadAppAsync(app, null, CancellationToken.None))).Message);
                app.DownloadApiUrl = _srv.BaseUrl + "pkg/tool.exe";
                Assert.Equal("在线服务未配置。", (await Assert.ThrowsAsync<InvalidOperationException>(() => svc.DownloadAppAsync(app, null, CancellationToken.None))).Message);
            }
        }
    }
}
