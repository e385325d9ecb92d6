/*
 * Turns the list of online software records into a "programs" category of shortcut items, and
 * downloads either a software package or its icon into folders under the tool root. BuildItems
 * asks LocalEntry for each record's launch path, and LocalEntry first looks for a downloaded file
 * (the .entry marker, then a scan for an exe) before asking the locator service. InstallAsync
 * streams the download to a temp file, then unpacks it if it is a zip or moves it into place
 * otherwise, and records the launch file in .entry. File names derive from the slug, or from the
 * name when the slug is blank, through SafeName, so records that sanitize to the same string share
 * one folder and one icon file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// 把后台「软件管理」同步出来的 softwares 挂到工具箱「程序」分类下。
    ///  1) 已下载且目录里有 exe → 启动入口是下载后的本地 exe，不再是网上的链接；
    ///  2) 支持客户端直接下载（按后台 canInstall 放行或屏蔽）。
    /// </summary>
    public static class PublishedSoftwareService
    {
        /// <summary>
        /// Compared case-insensitively by IsProgramsCategory, so an Id differing only in case still
        /// counts as the programs category.
        /// </summary>
        public const string ProgramsCategoryId = "c_official_programs";
        /// <summary>
        /// ItemId writes this prefix, and IsProgramItem and Find strip or test it ignoring case.
        /// </summary>
        public const string ItemPrefix = "i_prog_";
        private const string ProgramsDirName = "programs"; // <Root>/programs/<slug>/*.exe
        private const string EntryMarkerName = ".entry";   // 记录下载后的入口文件

        public static bool IsProgramsCategory(Category category)
        {
            return category != null
                && string.Equals(category.Id, ProgramsCategoryId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recognition relies only on the Id prefix, not on membership in the programs category.
        /// </summary>
        public static bool IsProgramItem(ShortcutItem item)
        {
            return item != null
                && !item.Id.IsWhite()
                && item.Id.StartsWith(ItemPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static Category BuildCategory(IEnumerable<OnlineSoftwareDto> softwares)
        {
            var items = BuildItems(softwares);
            return new Category
            {
                Id = ProgramsCategoryId,
                Name = "程序",
                Items = items
            };
        }

        /// <summary>
        /// A null sequence yields an empty list, and null or nameless records are skipped without
        /// using up an Order value. Three records with the second nameless therefore get Order 0
        /// and 1.
        /// </summary>
        public static List<ShortcutItem> BuildItems(IEnumerable<OnlineSoftwareDto> softwares)
        {
            var list = new List<ShortcutItem>();
            if (softwares == null) return list;
            int order = 0;
            foreach (var soft in softwares)
            {
                if (soft == null || soft.Name.IsWhite()) continue;
                var local = LocalEntry(soft);
                // 已下载：显示真实本地 exe；未下载：仍走打开流程（先下载再启动）
                var display = soft.Name;
                // An unresolved entry gets a suffix chosen by CanInstall, and its Path stays empty
                // so that opening it goes through the download flow.
                if (local == null)
                {
                    display += soft.CanInstall ? "（未下载）" : "（点击获取）";
                }
                list.Add(new ShortcutItem
                {
                    Id = ItemId(soft.Id),
                    Name = display,
                    Path = local ?? "",
                    Icon = IconPath(soft) ?? "",
                    Order = order++
                });
            }
            return list;
        }

        private static string ItemId(int id)
        {
            return ItemPrefix + id;
        }

        /// <summary>根据快捷项 Id 找回对应在线软件（兼容 i_prog_{id} 与 i_prog_slug）。</summary>
        public static OnlineSoftwareDto Find(IEnumerable<OnlineSoftwareDto> softwares, string itemId)
        {
            if (softwares == null || itemId.IsWhite()) return null;
            var key = itemId.Trim();
            if (key.StartsWith(ItemPrefix, StringComparison.OrdinalIgnoreCase))
            {
                key = key.Substring(ItemPrefix.Length);
            }
            if (key.IsWhite()) return null;
            int pid;
            if (int.TryParse(key, out pid))
            {
                var byId = softwares.FirstOrDefault(s => s != null && s.Id == pid);
                if (byId != null) return byId;
            }
            return softwares.FirstOrDefault(s => s != null
                && string.Equals(s.Slug, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>下载落地目录：<ToolRoot>/programs/<slug>。</summary>
        public static string LocalDir(OnlineSoftwareDto s)
        {
            // Falls back to the name when the slug is blank, and SafeName keeps the folder name
            // legal and at most 60 characters.
            return Net35.Combine(new[] { AppPaths.Root, ProgramsDirName, SafeName(s.Slug.IsWhite() ? s.Name : s.Slug) });
        }

        /// <summary>
        /// 下载后真正要启动的本地文件：
        /// 1) 优先读 .entry 记录（安装时写入的实际 exe 路径）；
        /// 2) 退回扫描目录：选路径最短的 .exe。
        /// 未下载或没找到则返回 null。
        /// </summary>
        public static string DownloadedEntry(OnlineSoftwareDto s)
        {
            try
            {
                var dir = LocalDir(s);
                if (!Directory.Exists(dir)) return null;
                // 读 .entry
                var marker = Net35.Combine(new[] { dir, EntryMarkerName });
                if (File.Exists(marker))
                {
                    var txt = "";
                    try { txt = (File.ReadAllText(marker) ?? "").Trim(); } catch { }
                    // A marker pointing at a file that no longer exists is ignored, and the folder
                    // scan decides instead.
                    if (!txt.IsWhite() && File.Exists(txt)) return txt;
                }
                var exe = FindShallowestExe(dir);
                return exe.IsWhite() ? null : exe;
            }
            catch
            {
                return null;
            }
        }

        private static string FindShallowestExe(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return "";
                // Sorts by full path string length, so "dir\a.exe" beats "dir\sub\setup.exe".
                // Equal lengths keep the order in which the file system listed them.
                var all = Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories)
                    .OrderBy(p => p.Length);
                return all.FirstOrDefault() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// 本地入口：优先返回已下载的本机 exe；否则回落到定位服务解析出的地址。
        /// </summary>
        public static string LocalEntry(OnlineSoftwareDto s)
        {
            var downloaded = DownloadedEntry(s);
            if (!downloaded.IsWhite()) return downloaded;
            // Used only when nothing downloaded is found in the software's own folder.
            return ProgramLocatorService.ResolveLocal(s);
        }

        // 远程软件图标缓存目录：<Root>/icons/remote/<slug>.png
        private static string IconDir
        {
            get { return Net35.Combine(new[] { AppPaths.IconDir, "remote" }); }
        }

        private static string IconFile(OnlineSoftwareDto s)
        {
            return Net35.Combine(new[] { IconDir, SafeName(s.Slug.IsWhite() ? s.Name : s.Slug) + ".png" });
        }

        /// <summary>判断图标是否已经就绪：文件存在且大小合理（>0）。</summary>
        public static bool IconReady(OnlineSoftwareDto s)
        {
            try
            {
                // With no icon URL there is never a cached icon, even if a file exists on disk.
                if (s.IconUrl.IsWhite()) return false;
                var file = IconFile(s);
                return File.Exists(file) && new FileInfo(file).Length > 0;
            }
            catch { return false; }
        }

        /// <summary>返回可立即赋给快捷项的图标路径；未就绪时返回 null。</summary>
        public static string IconPath(OnlineSoftwareDto s)
        {
            if (!IconReady(s)) return null;
            return IconFile(s);
        }

        /// <summary>
        /// 后台拉取一次远程图标：URL 不完整会用平台解析成完整地址；
        /// 成功后落到 <Root>/icons/remote/<slug>.png ，供快捷项 Icon 直接引用。
        /// 返回值：true 表示 “新拉到”，调用方可据此刷新列表；false 表示无需动作（已缓存或无图标）或失败。
        /// </summary>
        public static async Task<bool> TryDownloadIconAsync(OnlineSoftwareDto s, OnlinePlatformService platform = null)
        {
            // Returns true only when a new file actually landed, so callers refresh the list just
            // once per icon.
            if (s.IconUrl.IsWhite() || IconReady(s)) return false;
            var url = s.IconUrl ?? "";
            // The prefix test matches both http and https, and anything else is treated as a path
            // relative to the platform.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // 相对路径：尝试用平台接拼上真实域名；没有平台上下文就放弃
                if (platform == null) return false;
                var resolved = platform.ResolveUrl(url);
                if (resolved == null) return false;
                url = resolved.ToString();
            }
            var file = IconFile(s);
            // Downloading to .tmp and then renaming keeps half-written data away from the final
            // path, which IconReady would otherwise accept once it had a non-zero length.
            var tmp = file + ".tmp";
            try
            {
                Directory.CreateDirectory(IconDir);
                await DownloadToFileAsync(url, tmp, null, CancellationToken.None).ConfigureAwait(false);
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                return true;
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        /// <summary>
        /// 客户端直接下载软件并落地到本地可启动路径。canInstall=false 的软件挡住下载（跳第三方）。
        /// 返回值是下载后的本地 exe 路径。
        /// </summary>
        public static async Task<string> InstallAsync(OnlineSoftwareDto s, IProgress<int> progress, CancellationToken token)
        {
            // All failures, including a blocked install, a missing URL, an HTTP error or a zip
            // without an exe, reach the caller as exceptions. Only temp-file cleanup is
            // guaranteed.
            if (!s.CanInstall)
            {
                throw new InvalidOperationException("该软件需到第三方页面下载，客户端不提供直连下载。");
            }
            var url = s.DownloadUrl ?? "";
            if (url.IsWhite()) throw new InvalidOperationException("后台未配置下载地址。");
            var dir = LocalDir(s);
            Directory.CreateDirectory(dir);
            // A GUID name in the system temp folder keeps concurrent installs from colliding
            // before the package type is known.
            var temp = Net35.Combine(new[] { Path.GetTempPath(), "ctk-soft-" + Guid.NewGuid().ToString("N") + ".bin" });
            try
            {
                await DownloadToFileAsync(url, temp, progress, token).ConfigureAwait(false);
                string entry;
                if (IsZip(temp))
                {
                    ExtractSafe(temp, dir);
                    entry = FindShallowestExe(dir);
                    if (entry.IsWhite()) throw new InvalidDataException("压缩包内未找到可执行文件，已解压到：" + dir);
                }
                else
                {
                    var ext = Path.GetExtension(UrlFileName(url));
                    // Falls back to .exe when the URL path has no extension or one longer than 8
                    // characters. For example, ".../download/setup" gives "" and so ".exe".
                    if (ext.IsWhite() || ext.Length > 8) ext = ".exe";
                    // Name "Foo" with version "1.2" gives "Foo-1.2" plus the extension, and a
                    // blank version drops the "-1.2" part.
                    var safeName = SafeName(s.Name) + (((s.Version ?? "").IsWhite()) ? "" : "-" + SafeName(s.Version ?? ""));
                    entry = Net35.Combine(new[] { dir, safeName + ext });
                    if (File.Exists(entry))
                    {
                        // 同名已存在且删不掉（被占用）：带时间戳落地
                        try { File.Delete(entry); }
                        catch { entry = Net35.Combine(new[] { dir, safeName + "-" + DateTime.Now.ToString("HHmmss") + ext }); }
                    }
                    File.Move(temp, entry);
                }
                // Written only after the launch file exists, so DownloadedEntry can prefer it over
                // scanning. A failed write is swallowed and leaves the scan as the fallback.
                WriteEntryMarker(dir, entry);
                progress?.Report(100);
                return entry;
            }
            finally
            {
                // After a successful non-zip install the temp file has already been moved, so this
                // only removes leftovers from the zip or failure paths.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        private static void WriteEntryMarker(string dir, string entry)
        {
            try { File.WriteAllText(Net35.Combine(new[] { dir, EntryMarkerName }), entry); }
            catch { }
        }

        private static bool IsZip(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (stream.Length < 4) return false;
                    var sig = new byte[4];
                    stream.Read(sig, 0, 4);
                    // Only the first two of the four bytes read are compared, and any read error
                    // counts as not a zip.
                    return sig[0] == 0x50 && sig[1] == 0x4B;
                }
            }
            catch { return false; }
        }

        private static void ExtractSafe(string zip, string target)
        {
            Directory.CreateDirectory(target);
            // The trailing separator makes the prefix test exact. With a target of "C:\p\app", a
            // resolved "C:\p\app2\x" does not start with "C:\p\app\" and is rejected.
            var root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    var outputPath = Path.GetFullPath(Net35.Combine(new[] { target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)}));
                    if (!outputPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        // Stops the whole extraction, and any entries already written stay in the
                        // target folder.
                        throw new InvalidDataException("ZIP 包含越界路径。");
                    }
                    // Entries whose name part is empty end in a slash and stand for folders.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(outputPath);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? target);
                        // Overwrites existing files, so reinstalling over an earlier extraction
                        // replaces matching files in place.
                        entry.ExtractToFile(outputPath, true);
                    }
                }
            }
        }

        private static async Task DownloadToFileAsync(string url, string target, IProgress<int> progress, CancellationToken token)
        {
            using (var client = CreateClient())
            using (var response = await client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? total = null;
                try { total = response.Content.Headers.ContentLength; } catch { }
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        done += read;
                        if (total.HasValue && total.Value > 0)
                        {
                            // Progress is held at 99 at most until the copy ends. For example, 500
                            // of 1000 bytes reports 50, and 1000 of 1000 reports 99 until the
                            // final 100 below. With no length header, nothing is reported during
                            // the loop.
                            progress?.Report((int)Math.Min(99, done * 100 / total.Value));
                        }
                    }
                }
                progress?.Report(100);
            }
        }

        /// <summary>
        /// Each download builds its own client, which the caller's using statement disposes.
        /// </summary>
        private static System.Net.Http.HttpClient CreateClient()
        {
            Net35.EnableTls();
            var client = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            });
            // The 30-minute timeout covers the whole request, which matters for large packages.
            client.Timeout = TimeSpan.FromMinutes(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CalvotoShortcutToolkit/2.0");
            return client;
        }

        private static string UrlFileName(string url)
        {
            try
            {
                return Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath) ?? "");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Null or blank input becomes "software", each invalid file-name character becomes '_',
        /// and the result is cut to 60 characters.
        /// </summary>
        private static string SafeName(string name)
        {
            var safe = (name ?? "").Trim();
            if (safe.IsWhite()) safe = "software";
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(c, '_');
            }
            return safe.Length > 60 ? safe.Substring(0, 60) : safe;
        }
    }
}
