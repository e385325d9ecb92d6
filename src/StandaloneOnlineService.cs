/*
 * Adds online features to a single tool's window: a text marquee banner docked at the bottom and
 * an update check, both fed by one platform refresh. Attach creates the service, starts it when
 * the form is first shown and disposes it when the form closes. StartAsync runs at most once. It
 * shows the banner, falling back to a built-in notice when the refresh fails or returns no marquee
 * ads, and then checks for updates. The update check compares the running executable's SHA-256 and
 * timestamp-style versions with the latest cloud version and honours a skip-this-version record.
 * After the user confirms, it downloads the package, starts an install script through PowerShell
 * and exits the process. Skipped versions and a diagnostic log go to the first writable of two
 * directories.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ShortcutToolkit.Controls;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public sealed class StandaloneOnlineService : IDisposable
    {
        /// <summary>
        /// Null becomes empty. The slug is matched case-insensitively against the tool slugs in the
        /// refresh data.
        /// </summary>
        private readonly string _toolSlug;
        private readonly Form _owner;
        /// <summary>
        /// When false, StartAsync skips the banner but still checks for updates.
        /// </summary>
        private readonly bool _showAds;
        private readonly OnlinePlatformService _platform;
        private readonly ToolPackageService _packages;
        /// <summary>
        /// Set on the first StartAsync call so that a repeat does not build a second banner or show
        /// a second prompt.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Created once by ShowTextBanner and reused on later calls; Dispose releases it.
        /// </summary>
        private Panel _adPanel;
        private MarqueeLabel _adMarquee;
        private Button _adClose;
        // 默认赤月公告内置在软件里 —— 后台没数据 / 网络不通 / 下线,照样显示,
        // 不依赖服务器返回。
        private const string DefaultAdText = "赤月网络，平台开放商家与技术开发者入驻，发布资源、承接定制订单，标准化担保交易体系，保障买卖双方权益   点击打开 访问：www.vendor.example";
        private const string DefaultAdLink = "https://www.vendor.example";
        /// <summary>
        /// Opened when the banner is clicked. It follows the marquee's current text through
        /// AdMarquee_IndexChanged.
        /// </summary>
        private string _currentAdLink = DefaultAdLink;
        /// <summary>
        /// Runs parallel to the texts given to the marquee: entry i is the link for text i.
        /// </summary>
        private readonly List<string> _adLinks = new List<string>();

        public StandaloneOnlineService(string toolSlug, Form owner, bool showAds = true)
        {
            _toolSlug = toolSlug ?? "";
            // An owner is required because the banner is added to its Controls and the dialogs use
            // it as parent.
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _showAds = showAds;
            _platform = new OnlinePlatformService();
            _packages = new ToolPackageService(_platform);
        }

        public static void Attach(Form form, string toolSlug, bool showAds = true)
        {
            var service = new StandaloneOnlineService(toolSlug, form, showAds);
            // Closing the form disposes the banner panel and the platform service along with it.
            form.FormClosed += (_, __) => service.Dispose();
            // Starting on Shown gives the banner and any update dialog a visible owner.
            form.Shown += async (_, __) => await service.StartAsync();
        }

        /// <summary>单工具模式的「关于」弹窗，优先用缓存的平台 about 资料。</summary>
        public static void ShowAbout(Form owner, string toolName)
        {
            var title = toolName + " · 快捷工具包";
            var version = VersionService.CurrentAppVersion;
            var content = "";
            var companyName = "赤月网络 www.vendor.example";
            var website = "www.vendor.example";
            var phone = "QQ: 10000";
            try
            {
                var platform = new OnlinePlatformService();
                // Reads the platform's cached data. Any exception, or missing about data, keeps
                // the defaults set above.
                var cached = platform.LoadCache();
                var about = cached?.About;
                if (about != null)
                {
                    if (!Net35.IsWhite(about.Title)) title = about.Title;
                    if (!Net35.IsWhite(about.Version)) version = about.Version;
                    if (!Net35.IsWhite(about.Content)) content = about.Content;
                    // A null result from SanitizeDomain keeps the default value.
                    if (!Net35.IsWhite(about.Copyright)) companyName = AppTitle.SanitizeDomain(about.Copyright) ?? companyName;
                    if (!Net35.IsWhite(about.Website)) website = AppTitle.SanitizeDomain(about.Website) ?? website;
                    if (!Net35.IsWhite(about.Contact)) phone = AppTitle.SanitizeDomain(about.Contact) ?? phone;
                }
            }
            catch { }

            using (var aboutForm = new AboutForm(title, version, companyName, website, phone, content, AboutForm.LoadContacts()))
            {
                aboutForm.ShowDialog(owner);
            }
        }

        private async System.Threading.Tasks.Task StartAsync()
        {
            // The flag is set before any await, so a second call during the refresh returns at
            // once.
            if (_started) return;
            _started = true;
            // When the platform is not configured, neither the banner nor the update check
            // appears.
            if (!_platform.IsConfigured) return;
            OnlineBootstrapDto data = null;
            try
            {
                // A failed refresh leaves data null. The banner then shows only the default notice
                // and the update check is skipped.
                data = await _platform.RefreshAsync(_toolSlug);
            }
            catch
            {
            }

            // The form may have closed during the await; adding controls to a disposed form would
            // throw.
            if (_owner.IsDisposed) return;

            if (_showAds)
            {
                // 跑马灯只取 marquee 广告；后台为空也照样显示默认公告
                var ads = data != null ? SelectTickerAds(data) : new List<OnlineAdDto>();
                if (ads.Count == 0) ads.Add(CreateDefaultAd());
                ShowBanner(ads);
            }

            // Runs after the banner is added, so the banner appears before any modal update
            // prompt.
            if (data != null)
                await CheckUpdateAsync(data);
        }

        /// <summary>默认赤月公告（后台没数据 / 下线都显示），点开打开默认网站。</summary>
        private static OnlineAdDto CreateDefaultAd()
        {
            // Id 0 with ticker placement and closable, so the × button shows for this notice.
            return new OnlineAdDto
            {
                Id = 0,
                Title = DefaultAdText,
                Summary = "",
                LinkUrl = DefaultAdLink,
                Placement = "ticker",
                IsClosable = true
            };
        }

        /// <summary>只挑跑马灯位、今天允许显示的广告。</summary>
        private static List<OnlineAdDto> SelectTickerAds(OnlineBootstrapDto data)
        {
            var ordered = new List<OnlineAdDto>();
            // A null Ads list is treated as empty and null entries are skipped. The platform's
            // order is kept.
            var ads = data.Ads ?? Enumerable.Empty<OnlineAdDto>();
            foreach (var ad in ads)
            {
                if (ad == null) continue;
                if (!AdsService.IsMarqueePlacement(ad.Placement)) continue;
                if (!NoticeCenterForm.IsAllowedToday(ad)) continue;
                ordered.Add(ad);
            }
            return ordered;
        }

        /// <summary>
        /// 单工具模式只显示文字跑马灯,不显示图片。
        /// </summary>
        private void ShowBanner(List<OnlineAdDto> ads)
        {
            if (_owner.IsDisposed) return;
            ShowTextBanner(ads);
        }

        private void ShowTextBanner(List<OnlineAdDto> ads)
        {
            if (_owner.IsDisposed) return;
            var texts = new List<string>();
            var links = new List<string>();
            foreach (var ad in ads)
            {
                // Title alone, or Title and Summary joined by a middle dot. For example, Title "A"
                // and Summary "B" give "A  ·  B". A null Title with a blank Summary gives null,
                // which is skipped.
                var text = Net35.IsWhite(ad.Summary) ? ad.Title : ad.Title + "  ·  " + ad.Summary;
                if (!Net35.IsWhite(text))
                {
                    texts.Add(text);
                    // A link is added only alongside a text, so the two lists stay aligned by
                    // index.
                    links.Add(Net35.IsWhite(ad.LinkUrl) ? DefaultAdLink : ad.LinkUrl);
                }
            }

            // When no ad produced any text, the default notice and link are used.
            if (texts.Count == 0)
            {
                texts.Add(DefaultAdText);
                links.Add(DefaultAdLink);
            }

            // The links are replaced before ApplyMarquee runs, so ResolveAdLink reads the new
            // list.
            _adLinks.Clear();
            _adLinks.AddRange(links);

            // The first call builds the panel; later calls only swap the texts on the existing
            // marquee.
            if (_adPanel == null || _adPanel.IsDisposed)
            {
                _adPanel = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 34,
                    BackColor = UiTheme.Accent,
                    Padding = new Padding(6, 4, 6, 4)
                };
                _adClose = new Button
                {
                    Dock = DockStyle.Right,
                    Width = 28,
                    Text = "×",
                    FlatStyle = FlatStyle.Flat,
                    TabStop = false,
                    ForeColor = System.Drawing.Color.White,
                    BackColor = UiTheme.Accent,
                    Font = Net35.UIFont(10, System.Drawing.FontStyle.Bold)
                };
                _adClose.FlatAppearance.BorderSize = 0;
                // Semi-transparent white overlays tint the accent colour on hover and on press.
                _adClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(40, 255, 255, 255);
                _adClose.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(60, 255, 255, 255);
                // The × swaps in the default notice rather than removing the panel.
                _adClose.Click += (_, __) => ShowDefaultAd();

                _adMarquee = new MarqueeLabel
                {
                    Dock = DockStyle.Fill,
                    BackColor = UiTheme.Accent,
                    ForeColor = System.Drawing.Color.White,
                    Font = Net35.UIFont(9),
                    Interval = 60,
                    Speed = 1,
                    MarqueeText = texts[0]
                };
                ApplyMarquee(texts);
                // Both the marquee and the panel's padding area open the link of the text
                // currently shown.
                _adMarquee.Click += (_, __) => OpenHttpLink(_currentAdLink);

                _adPanel.Click += (_, __) => OpenHttpLink(_currentAdLink);
                _adPanel.Controls.Add(_adMarquee);
                _adPanel.Controls.Add(_adClose);
                _owner.Controls.Add(_adPanel);
                // Moves the panel to the top of the form's z-order so that other controls do not
                // cover it.
                _adPanel.BringToFront();
            }
            else
            {
                ApplyMarquee(texts);
            }

            // Only the first ad's IsClosable decides whether the × shows; an empty list shows it.
            if (_adClose != null) _adClose.Visible = ads.Count == 0 || ads[0].IsClosable;
        }

        private void ApplyMarquee(List<string> texts)
        {
            if (_adMarquee == null || _adMarquee.IsDisposed) return;
            // Removing the handler before adding it keeps exactly one subscription however often
            // this runs. SetTexts runs with no handler attached, so the link is read directly
            // afterwards.
            _adMarquee.CurrentIndexChanged -= AdMarquee_IndexChanged;
            _adMarquee.SetTexts(texts);
            _adMarquee.CurrentIndexChanged += AdMarquee_IndexChanged;
            _currentAdLink = ResolveAdLink(_adMarquee.CurrentIndex);
        }

        private void AdMarquee_IndexChanged(object sender, EventArgs e)
        {
            if (_adMarquee != null) _currentAdLink = ResolveAdLink(_adMarquee.CurrentIndex);
        }

        private string ResolveAdLink(int index)
        {
            // An out-of-range index gives the default link. For example, after ShowDefaultAd
            // clears the list, index 0 with no links returns DefaultAdLink.
            if (index < 0 || index >= _adLinks.Count || Net35.IsWhite(_adLinks[index])) return DefaultAdLink;
            return _adLinks[index];
        }

        /// <summary>关掉后台广告 —— 回到默认赤月公告,而不是留一个空灰条。</summary>
        private void ShowDefaultAd()
        {
            // With the list empty, every index resolves to the default link.
            _adLinks.Clear();
            _currentAdLink = DefaultAdLink;
            if (_adMarquee != null && !_adMarquee.IsDisposed)
                ApplyMarquee(new List<string> { DefaultAdText });
        }

        private void LogUpdateCheck(OnlineToolVersionDto version)
        {
            try
            {
                string exe = Application.ExecutablePath ?? "";
                // An unreadable executable logs a placeholder instead of a hash, and the match is
                // then false.
                string localSha = System.IO.File.Exists(exe) ? ComputeSha256(exe) : "(读不到)";
                string localVer = VersionService.CurrentAppVersion;
                bool match = !Net35.IsWhite(version.Sha256) &&
                             localSha.Equals(version.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
                WriteUpdateLog(string.Format(
                    "slug={0} 云端={1} 云端hash={2} 本地hash={3} 本地程序集版本={4} 哈希一致={5}",
                    _toolSlug, version.Version, version.Sha256, localSha, localVer, match));
            }
            catch { }
        }

        /// <summary>
        /// 更新诊断日志 —— 先试配置根目录,再试 data 目录,写成功一处就停。
        /// 装在 Program Files 一类只读目录时某处可能写不进去,两处都写不了就算了。
        /// </summary>
        private void WriteUpdateLog(string text)
        {
            try
            {
                // Tries the configuration root first and then the data directory, stopping at the
                // first successful write.
                foreach (var dir in new[] { AppPaths.Root, AppPaths.DataDir })
                {
                    if (Net35.IsWhite(dir)) continue;
                    try
                    {
                        string log = Net35.Combine(dir, "update-check.log");
                        // 超过 32KB 就删掉重写,免得一直往里堆
                        if (System.IO.File.Exists(log) && new System.IO.FileInfo(log).Length > 32 * 1024)
                            System.IO.File.Delete(log);
                        System.IO.File.AppendAllText(log,
                            string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, text, Environment.NewLine),
                            Encoding.UTF8);
                        return;   // 这一处写成功就够了
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>时间戳版本号:v20260709.154952 / 20260709.154952。</summary>
        private static bool IsStampVersion(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            string s = v.Trim();
            // Only the shape is checked: 8 characters before the first dot and 6 after it. For
            // example, "v12345678.123456" becomes "12345678" and "123456", which is true; "1.2.3"
            // gives "1" and "2.3", which is false.
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);
            var dot = s.IndexOf('.');
            // No dot, or a dot at the start, means the value is not a timestamp version.
            if (dot <= 0) return false;
            string a = s.Substring(0, dot), b = s.Substring(dot + 1);
            return a.Length == 8 && b.Length == 6;
        }

        /// <summary>
        /// 云端包的 SHA-256 和正在运行的本体一致时,就不必提示更新。
        /// </summary>
        private static bool IsSameExeAsLatest(OnlineToolVersionDto version)
        {
            return IsSameExeHash(version.Sha256);
        }

        public static bool IsSameExeHash(string remoteSha256)
        {
            try
            {
                // A blank remote hash never matches, so a version without a hash goes on to the
                // version checks.
                if (string.IsNullOrWhiteSpace(remoteSha256)) return false;
                var exe = Application.ExecutablePath;
                if (string.IsNullOrEmpty(exe) || !System.IO.File.Exists(exe)) return false;
                var localSha = ComputeSha256(exe);
                return !string.IsNullOrEmpty(localSha) &&
                       localSha.Equals(remoteSha256.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static string ComputeSha256(string path)
        {
            // The sharing flags let the file be opened while it is running as the current
            // executable or held open by others.
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                       System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(fs);
                var sb = new StringBuilder(bytes.Length * 2);
                // Lowercase hex, 64 characters for SHA-256. The comparisons ignore case anyway.
                foreach (var x in bytes) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        private async System.Threading.Tasks.Task CheckUpdateAsync(OnlineBootstrapDto data)
        {
            var tools = data.Tools ?? Enumerable.Empty<OnlineToolDto>();
            // Takes the first tool whose slug matches, ignoring case.
            var tool = tools.FirstOrDefault(t =>
                string.Equals(t.Slug, _toolSlug, StringComparison.OrdinalIgnoreCase));
            var version = tool?.LatestVersion;
            if (version == null) return;
            // Logging happens before the hash check, so every check that finds a latest version is
            // recorded.
            LogUpdateCheck(version);

            // 唯一可靠判据:云端包哈希 == 本地 exe 哈希 → 绝不弹窗、绝不替换
            if (IsSameExeAsLatest(version))
                return;

            // The installed-package version is preferred over the built-in one. With neither, no
            // prompt appears.
            var current = _packages.GetInstalledVersion(_toolSlug) ?? VersionService.PackageVersion(_toolSlug);
            if (string.IsNullOrWhiteSpace(current)) return;

            // 两边都是时间戳版本(20260709.154952)时,本地不旧于云端就不提示
            if (IsStampVersion(current) && IsStampVersion(version.Version) &&
                VersionService.Compare(current, version.Version) >= 0)
                return;

            // A mandatory update ignores any skip record.
            var mandatory = string.Equals(version.UpdateMode, "mandatory", StringComparison.OrdinalIgnoreCase);
            if (!mandatory && IsVersionSkipped(_toolSlug, version.Version)) return;

            using (var prompt = new UpdatePromptForm(version.Version, version.ReleaseNotes, mandatory))
            {
                var res = prompt.ShowDialog(_owner);
                // A skip is recorded only for No with the skip option chosen; any other result
                // that is not Yes closes without a record.
                if (res == DialogResult.No && prompt.SkipVersion)
                {
                    SkipVersion(_toolSlug, version.Version);
                    return;
                }
                if (res != DialogResult.Yes) return;
            }

            string file = null;
            DownloadProgressForm progress = null;
            try
            {
                progress = new DownloadProgressForm("下载更新包");
                progress.Show(_owner);
                // The download cannot be cancelled. Its progress reports go to the progress form.
                file = await _packages.DownloadToolPackageAsync(tool,
                    new Progress<int>(progress.Report),
                    System.Threading.CancellationToken.None);
                // The script runs hidden through PowerShell, with the execution policy bypassed
                // for this run only.
                string script = _packages.PrepareAutoInstall(tool, file);
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false
                };
                WriteUpdateLog("启动更新脚本：" + script);
                Process.Start(psi);
                // 更新安装 = 进程自行退出，写崩溃记录会被误报为「崩溃/内存不足」（见 CrashGuard）
                CrashGuard.Note("更新安装退出（正常流程，非崩溃）：" + _toolSlug + " → " + version.Version);
                CloseProgressWindow(progress);
                progress = null;
                // The progress window is closed and nulled before the exit, so nothing is left for
                // the finally block.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                CloseProgressWindow(progress);
                progress = null;
                WriteUpdateLog("更新失败：" + ex.Message);
                // A non-null file means the download finished and the failure came later, while
                // preparing or starting the install. The user is then shown the file in Explorer
                // to install it by hand.
                if (file != null)
                {
                    MessageBox.Show(_owner,
                        "自动安装不可用，已打开下载目录，请关闭工具后手动安装完整包。\n\n原因：" + ex.Message,
                        "手动安装", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    Process.Start("explorer.exe", "/select,\"" + file + "\"");
                }
                else
                {
                    MessageBox.Show(_owner,
                        "更新包下载失败，当前工具可继续使用。\n\n" + ex.Message +
                        "\n\n（最常见原因：后台该版本记录的 SHA-256/大小与实际文件不一致，需重新发布该版本。）",
                        "下载失败", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            finally
            {
                CloseProgressWindow(progress);
            }
        }

        private static void CloseProgressWindow(DownloadProgressForm form)
        {
            if (form == null) return;
            try
            {
                // Closes and then disposes a form that is still alive. Errors are swallowed so
                // cleanup never throws.
                if (!form.IsDisposed && !form.Disposing)
                {
                    form.Close();
                    form.Dispose();
                }
            }
            catch { }
        }

        private static string[] SkippedPaths()
        {
            // 两处都认 —— 写是逐个试,读逐个查;装在只读目录时 data 目录可能写不进去,
            // 两处得对得上,否则本次选的"跳过此版本"下次启动就不认账了
            var list = new List<string>();
            // A blank or failing Root leaves only the data directory. The order matches the one
            // WriteUpdateLog uses.
            try { if (!Net35.IsWhite(AppPaths.Root)) list.Add(Net35.Combine(AppPaths.Root, "skipped-updates.json")); } catch { }
            list.Add(Net35.Combine(AppPaths.DataDir, "skipped-updates.json"));
            return list.ToArray();
        }

        private static Dictionary<string, string> ReadSkipped(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    // A missing file, invalid JSON or a null result falls through to an empty
                    // case-insensitive dictionary.
                    var dict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        System.IO.File.ReadAllText(path, Encoding.UTF8));
                    if (dict != null) return dict;
                }
            }
            catch { }
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsVersionSkipped(string slug, string version)
        {
            try
            {
                foreach (var path in SkippedPaths())
                {
                    // A match in either file counts. Versions are compared ignoring case.
                    if (ReadSkipped(path).TryGetValue(slug, out string v) && string.Equals(v, version, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        public static void SkipVersion(string slug, string version)
        {
            try
            {
                // 装在只读目录(如 Program Files)时,某处可能写不进去。
                // 逐个试,首个能写的那处就算记下;两处都不行就吞掉异常。
                foreach (var path in SkippedPaths())
                {
                    try
                    {
                        string dir = System.IO.Path.GetDirectoryName(path);
                        if (!Net35.IsWhite(dir)) System.IO.Directory.CreateDirectory(dir);
                        var dict = ReadSkipped(path);
                        // Keeps one entry per slug, so a newer skip replaces the older one.
                        dict[slug] = version;
                        System.IO.File.WriteAllText(path,
                            Newtonsoft.Json.JsonConvert.SerializeObject(dict, Newtonsoft.Json.Formatting.Indented),
                            Encoding.UTF8);
                        // Stops after the first file that could be written.
                        break;
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 后台可填相对路径,先经平台解析成绝对地址再打开;解析不出就不打开。
        /// </summary>
        private void OpenHttpLink(string value)
        {
            // When ResolveUrl gives null, nothing is opened.
            Uri uri = _platform.ResolveUrl(value);
            if (uri == null) return;
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }
        }

        public void Dispose()
        {
            try
            {
                // A failure while disposing the panel still lets the platform service be disposed.
                _adPanel?.Dispose();
            }
            catch { }
            _platform.Dispose();
        }
    }
}
