/*
 * Downloads app and tool packages through the platform's HTTP client, checks each one and then
 * installs it. A download goes to a .part file, is checked for size, SHA-256 and a ZIP or PE
 * signature, and only then is renamed into the downloads folder. A tool is installed in one of two
 * ways. InstallAsync swaps files in-process, keeping a timestamped backup it restores on failure.
 * PrepareAutoInstall writes a PowerShell script that waits for this process to exit, swaps the
 * files, and restarts the new entry. Both paths record the installed version in
 * installed-tools.json, which NeedsInstall and GetInstalledVersion read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShortcutToolkit.Infrastructure;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services;

/// <summary>工具包下载、校验、安装与更新替换。</summary>
public sealed class ToolPackageService
{
    /// <summary>
    /// Supplies ResolveUrl and the HttpClient used by DownloadVerifiedAsync.
    /// </summary>
    private readonly OnlinePlatformService _platform;
    /// <summary>
    /// Created in the constructor so the .part FileStream in DownloadVerifiedAsync never fails on a
    /// missing folder.
    /// </summary>
    private readonly string _downloads = Path.Combine(AppPaths.DataDir, "downloads");
    /// <summary>
    /// Maps each tool slug to its recorded version. It is read by LoadState, written by
    /// InstallAsync through AtomicWrite, and written by the generated update script through
    /// BuildInstalledStateScript.
    /// </summary>
    private readonly string _statePath = Path.Combine(AppPaths.DataDir, "installed-tools.json");

    public ToolPackageService(OnlinePlatformService platform)
    {
        _platform = platform;
        Directory.CreateDirectory(_downloads);
    }

    /// <summary>
    /// Uses the normal layout: when this process is not running from under tools\, the entry
    /// resolves to the running executable.
    /// </summary>
    public string GetEntryPath(OnlineToolDto tool)
    {
        return GetEntryPath(tool, false);
    }

    /// <summary>返回工具入口路径；bundledLayout=true 时按 tools\ 下的安装路径解析。</summary>
    public string GetEntryPath(OnlineToolDto tool, bool bundledLayout)
    {
        // Any failure in ResolveEntry, including the rejection of an unsafe install path, becomes
        // "", which NeedsInstall treats as a missing entry.
        try { return ResolveEntry(tool, out _, bundledLayout); } catch { return ""; }
    }

    /// <summary>
    /// In bundled layout, or when the running exe sits under Root\tools, the entry is the validated
    /// tool.InstallPath and targetDir is its folder. For example, Root C:\App with
    /// "tools\foo\foo.exe" gives C:\App\tools\foo\foo.exe and C:\App\tools\foo. Otherwise the tool
    /// is this application itself, so the entry is the running exe and targetDir is the whole
    /// application root.
    /// </summary>
    private string ResolveEntry(OnlineToolDto tool, out string targetDir, bool bundledLayout = false)
    {
        var shell = Application.ExecutablePath;
        // Normalised with GetFullPath so the prefix checks below compare canonical paths.
        var toolsRoot = Path.GetFullPath(Path.Combine(AppPaths.Root, "tools"));
        var isSelf = IsPathUnder(shell, toolsRoot);
        if (bundledLayout || isSelf)
        {
            if (!TryGetSafeInstallEntry(tool.InstallPath, out var full)) throw new InvalidOperationException("安装路径不安全，已拒绝操作。");
            targetDir = Path.GetDirectoryName(full)!;
            // The separator appended to both sides keeps a sibling such as tools2\x from passing
            // as if it were inside tools.
            if (!Path.GetFullPath(targetDir + Path.DirectorySeparatorChar).StartsWith(toolsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("目标目录不在 tools 内。");

            // 自身位于该工具的目录下且与目标入口不同：返回自身路径；别的工具仍用它自己的入口
            if (isSelf && IsPathUnder(shell, targetDir) && !string.Equals(shell, full, StringComparison.OrdinalIgnoreCase) && File.Exists(shell))
                return shell;
            return full;
        }
        // In the non-bundled case the application root is the swap target, so a ZIP update
        // replaces the whole application folder.
        targetDir = AppPaths.Root;
        return shell;
    }

    /// <summary>判断 path 是否位于 dir 之下。</summary>
    private static bool IsPathUnder(string path, string dir)
    {
        // Blank input is never "under" anything.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(dir)) return false;
        try
        {
            // Trailing separators are trimmed and then one is re-added, so "C:\a\" and "C:\a"
            // behave alike. Under that rule "C:\ab\x" is not under "C:\a", and a path equal to dir
            // returns false because the test is strictly below.
            var a = Path.GetFullPath(path).TrimEnd('\\', '/');
            var b = Path.GetFullPath(dir).TrimEnd('\\', '/');
            return a.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true when the entry cannot be resolved or the file is missing. If no latest version
    /// is published, an existing file counts as installed. Otherwise it returns true when there is
    /// no state record for the slug, or when VersionService.Compare of the recorded version against
    /// the latest is negative.
    /// </summary>
    public bool NeedsInstall(OnlineToolDto tool, bool bundledLayout = false)
    {
        var entry = GetEntryPath(tool, bundledLayout);
        if (string.IsNullOrEmpty(entry) || !File.Exists(entry)) return true;
        if (string.IsNullOrWhiteSpace(tool.LatestVersion?.Version)) return false;
        return !LoadState().Tools.TryGetValue(tool.Slug, out var old) || VersionService.Compare(old.Version, tool.LatestVersion!.Version) < 0;
    }

    /// <summary>本机记录的已安装工具版本；无记录时返回 null。</summary>
    public string? GetInstalledVersion(string slug)
    {
        // A null slug is looked up as "" so TryGetValue cannot throw. A record with a blank
        // version is reported as no record.
        try { return LoadState().Tools.TryGetValue(slug ?? "", out var s) && !string.IsNullOrWhiteSpace(s.Version) ? s.Version : null; }
        catch { return null; }
    }

    /// <summary>生成写入 installed-tools.json 的 PowerShell 片段（状态文件不存在也会创建）。</summary>
    public static string BuildInstalledStateScript(string statePath, string slug, string version, string installPath, string? sha256)
    {
        // Produces a single-quoted PowerShell literal with inner quotes doubled, so O'Neil becomes
        // 'O''Neil'. Paths containing $ or backticks are then never expanded.
        static string Ps(string p) => "'" + p.Replace("'", "''") + "'";
        // The fragment calls Write-Log, so the enclosing script must define that function before
        // this text. It updates the slug's fields in place when the property exists, or adds a new
        // property, then rewrites the whole file with depth 5. Any error is only logged, so a
        // failed state write does not abort the update.
        return string.Join(Environment.NewLine, new[]
        {
            "# 记录已安装版本，避免再次提示可更新（状态文件不存在时也要创建，否则会无限提示更新）",
            "$statePath = " + Ps(statePath),
            "try {",
            "    if (Test-Path -LiteralPath $statePath) {",
            "        $state = Get-Content -LiteralPath $statePath -Raw | ConvertFrom-Json",
            "        if (-not $state.PSObject.Properties['tools']) { $state | Add-Member -NotePropertyName tools -NotePropertyValue ([pscustomobject]@{}) }",
            "    } else {",
            "        $state = [pscustomobject]@{ tools = [pscustomobject]@{} }",
            "    }",
            "    $slug = " + Ps(slug),
            "    $props = @{ version = " + Ps(version) + "; installPath = " + Ps(installPath) + "; sha256 = " + Ps(sha256 ?? "") + " }",
            "    if ($state.tools.PSObject.Properties[$slug]) {",
            "        foreach ($k in $props.Keys) { $state.tools.$slug.$k = $props[$k] }",
            "        $state.tools.$slug.installedAtUtc = (Get-Date).ToUniversalTime().ToString('o')",
            "    } else {",
            "        $state.tools | Add-Member -NotePropertyName $slug -NotePropertyValue ([pscustomobject]@{ version = $props['version']; installPath = $props['installPath']; sha256 = $props['sha256']; installedAtUtc = (Get-Date).ToUniversalTime().ToString('o') })",
            "    }",
            "    $state | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath $statePath -Encoding UTF8",
            "} catch { Write-Log \"更新已安装状态失败: $($_.Exception.Message)\" }",
        });
    }

    /// <summary>生成更新期间显示的安装进度窗口 PowerShell 片段（Show-UpdateWindow / Set-UpdateStatus / Close-UpdateWindow）。</summary>
    public static string BuildUpdateUiScript()
    {
        // If loading the WinForms or Drawing assemblies fails, __uiReady stays false and all three
        // functions return without doing anything, so the update runs without a window. The form
        // is shown modelessly and kept alive with DoEvents because the script has no message loop.
        // Set-UpdateStatus finds its label by the name StatusLabel.
        return string.Join(Environment.NewLine, new[]
        {
            "# ── 安装进度窗口：旧进程已退出、文件即将替换时显示，安装完成后自动关闭 ──",
            "$script:__uf = $null",
            "$script:__uiReady = $false",
            "try {",
            "    Add-Type -AssemblyName System.Windows.Forms -ErrorAction Stop",
            "    Add-Type -AssemblyName System.Drawing -ErrorAction Stop",
            "    [System.Windows.Forms.Application]::EnableVisualStyles()",
            "    $script:__uiReady = $true",
            "} catch { $script:__uiReady = $false }",
            "# 字体回退：老系统（Server 2008 等）可能没装微软雅黑，逐级降级，缺失时绝不抛异常",
            "function Get-UiFont($size, $bold) {",
            "    $style = if ($bold) { [System.Drawing.FontStyle]::Bold } else { [System.Drawing.FontStyle]::Regular }",
            "    foreach ($n in @('Microsoft YaHei', 'Microsoft YaHei UI', 'SimHei', 'SimSun')) {",
            "        try {",
            "            $t = New-Object System.Drawing.Font($n, $size, $style)",
            "            if ($t.Name -eq $n) { return $t }",
            "            $t.Dispose()",
            "        } catch { }",
            "    }",
            "    return (New-Object System.Drawing.Font([System.Windows.Forms.Control]::DefaultFont.Name, $size, $style))",
            "}",
            "function Show-UpdateWindow {",
            "    if (-not $script:__uiReady) { return }",
            "    try {",
            "        $f = New-Object System.Windows.Forms.Form",
            "        $f.Text = '软件更新'",
            "        $f.ClientSize = (New-Object System.Drawing.Size(500, 200))",
            "        $f.StartPosition = [System.Windows.Forms.FormStartPosition]::CenterScreen",
            "        $f.FormBorderStyle = [System.Windows.Forms.FormBorderStyle]::FixedDialog",
            "        $f.MaximizeBox = $false",
            "        $f.MinimizeBox = $false",
            "        $f.ShowInTaskbar = $true",
            "        $f.TopMost = $true",
            "        $f.BackColor = [System.Drawing.Color]::White",
            "        $t = New-Object System.Windows.Forms.Label",
            "        $t.Text = '正在安装更新'",
            "        $t.Font = (Get-UiFont 18 $true)",
            "        $t.ForeColor = [System.Drawing.Color]::FromArgb(31, 31, 31)",
            "        $t.AutoSize = $false",
            "        $t.Size = (New-Object System.Drawing.Size(460, 36))",
            "        $t.Location = (New-Object System.Drawing.Point(20, 24))",
            "        $t.TextAlign = [System.Drawing.ContentAlignment]::MiddleCenter",
            "        $f.Controls.Add($t)",
            "        $s = New-Object System.Windows.Forms.Label",
            "        $s.Text = '更新即将完成，应用将自动重启，请稍候...'",
            "        $s.Font = (Get-UiFont 10 $false)",
            "        $s.ForeColor = [System.Drawing.Color]::Gray",
            "        $s.AutoSize = $false",
            "        $s.Size = (New-Object System.Drawing.Size(460, 22))",
            "        $s.Location = (New-Object System.Drawing.Point(20, 66))",
            "        $s.TextAlign = [System.Drawing.ContentAlignment]::MiddleCenter",
            "        $f.Controls.Add($s)",
            "        $b = New-Object System.Windows.Forms.ProgressBar",
            "        $b.Style = [System.Windows.Forms.ProgressBarStyle]::Marquee",
            "        $b.MarqueeAnimationSpeed = 30",
            "        $b.Size = (New-Object System.Drawing.Size(460, 16))",
            "        $b.Location = (New-Object System.Drawing.Point(20, 106))",
            "        $f.Controls.Add($b)",
            "        $st = New-Object System.Windows.Forms.Label",
            "        $st.Name = 'StatusLabel'",
            "        $st.Text = '正在安装...'",
            "        $st.Font = (Get-UiFont 9 $false)",
            "        $st.ForeColor = [System.Drawing.Color]::Gray",
            "        $st.AutoSize = $false",
            "        $st.Size = (New-Object System.Drawing.Size(460, 22))",
            "        $st.Location = (New-Object System.Drawing.Point(20, 136))",
            "        $st.TextAlign = [System.Drawing.ContentAlignment]::MiddleCenter",
            "        $f.Controls.Add($st)",
            "        $script:__uf = $f",
            "        $f.Show()",
            "        [System.Windows.Forms.Application]::DoEvents()",
            "    } catch { $script:__uf = $null }",
            "}",
            "function Set-UpdateStatus($text) {",
            "    try {",
            "        if ($script:__uf -and -not $script:__uf.IsDisposed) {",
            "            $found = $script:__uf.Controls.Find('StatusLabel', $true)",
            "            if ($found -and $found.Count -gt 0) { $found[0].Text = $text }",
            "            [System.Windows.Forms.Application]::DoEvents()",
            "        }",
            "    } catch { }",
            "}",
            "function Close-UpdateWindow {",
            "    try { if ($script:__uf -and -not $script:__uf.IsDisposed) { $script:__uf.Close(); $script:__uf.Dispose() } } catch { }",
            "    $script:__uf = $null",
            "}",
        });
    }

    /// <summary>
    /// The extension comes from LocalFile and falls back to .zip when LocalFile is blank or has no
    /// extension. For example, LocalFile "setup.exe" with Version "2.1" downloads as app-2.1.exe.
    /// </summary>
    public async Task<string> DownloadAppAsync(OnlineAppVersionDto app, IProgress<int>? progress, CancellationToken token)
    {
        var ext = string.IsNullOrWhiteSpace(app.LocalFile) ? ".zip" : Path.GetExtension(app.LocalFile);
        if (string.IsNullOrEmpty(ext)) ext = ".zip";
        return await DownloadVerifiedAsync("app-" + SafeName(app.Version) + ext, app.DownloadApiUrl, app.Sha256, app.FileSize, progress, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloaded as .bin because the package type is unknown until its bytes are inspected.
    /// NormalizePackageName then renames the file.
    /// </summary>
    public async Task<string> DownloadToolPackageAsync(OnlineToolDto tool, IProgress<int>? progress, CancellationToken token)
    {
        if (tool.LatestVersion == null) throw new InvalidOperationException("该工具未配置发行版本。");
        var v = tool.LatestVersion;
        var raw = await DownloadVerifiedAsync(SafeName(tool.Slug + "-" + v.Version) + ".bin", v.DownloadApiUrl, v.Sha256, v.FileSize, progress, token).ConfigureAwait(false);
        return NormalizePackageName(raw);
    }

    /// <summary>根据魔数把临时文件改为 .zip 或 .exe。</summary>
    private static string NormalizePackageName(string path)
    {
        // A file starting with the ZIP signature becomes .zip and anything else becomes .exe. For
        // example, foo-1.0.bin becomes foo-1.0.zip. DownloadVerifiedAsync has already rejected
        // content that is neither ZIP nor PE.
        var ext = IsZipPackage(path) ? ".zip" : ".exe";
        var target = Path.ChangeExtension(path, ext);
        if (!string.Equals(target, path, StringComparison.OrdinalIgnoreCase))
        {
            // Removes an earlier download with the same name, since File.Move throws when the
            // destination exists.
            if (File.Exists(target)) File.Delete(target);
            File.Move(path, target);
        }
        return target;
    }

    private static bool IsZipPackage(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the check open a file that another handle still has open.
            // Any I/O error counts as "not ZIP".
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Files shorter than four bytes are rejected, although only the first two bytes are
            // compared.
            if (s.Length < 4) return false;
            var h = new byte[4];
            s.Read(h, 0, 4);
            // Compares against the two-byte "PK" signature that begins ZIP archives.
            return h[0] == 0x50 && h[1] == 0x4B;
        }
        catch { return false; }
    }

    /// <summary>判断文件是否是可执行的 Windows 程序（PE 魔数 'MZ'），用于兼容直接上传的裸 exe 更新包。</summary>
    private static bool IsPeFile(string path)
    {
        try
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (s.Length < 2) return false;
            var h = new byte[2];
            s.Read(h, 0, 2);
            // Any file starting with 'MZ' passes this check; its contents are not validated
            // further.
            return h[0] == 0x4D && h[1] == 0x5A;
        }
        catch { return false; }
    }

    /// <summary>
    /// Downloads and then resolves the entry. A ZIP is extracted to a GUID temp folder and its root
    /// is located; the existing targetDir is moved aside to the backup and the extracted folder is
    /// moved in. An exe is copied over the entry after the old entry is copied to the backup. Only
    /// then is state recorded and the backup deleted.
    /// </summary>
    public async Task InstallAsync(OnlineToolDto tool, IProgress<int>? progress, CancellationToken token, bool bundledLayout = false)
    {
        if (tool.LatestVersion == null) throw new InvalidOperationException("该工具未配置发行版本。");
        var v = tool.LatestVersion;
        var raw = await DownloadToolPackageAsync(tool, progress, token).ConfigureAwait(false);
        var entry = ResolveEntry(tool, out var targetDir, bundledLayout);
        var temp = Path.Combine(AppPaths.DataDir, "install-temp", Guid.NewGuid().ToString("N"));
        // Built from targetDir plus a local timestamp in both branches. For an exe the backup is
        // therefore a file sitting beside the tool folder, not inside it.
        var backup = targetDir + ".backup-" + DateTime.Now.ToString("yyyyMMddHHmmss");
        // hadBackup and exposed tell the catch block what to undo: whether old content was moved
        // aside, and whether new content reached the target.
        var hadBackup = false;
        var exposed = false;
        var isZip = IsZipPackage(raw);
        try
        {
            if (isZip)
            {
                ExtractSafe(raw, temp);
                // Handles archives that wrap their files in a top-level folder.
                var source = SelectPackageRoot(temp, Path.GetFileName(entry));
                if (!File.Exists(Path.Combine(source, Path.GetFileName(entry)))) throw new InvalidDataException("ZIP 中缺少工具入口 exe。");
                // Directory.Move needs the parent of targetDir to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(targetDir)!);
                // Directory.Move throws if the destination exists, so the old folder is moved
                // aside first.
                if (Directory.Exists(targetDir)) { Directory.Move(targetDir, backup); hadBackup = true; }
                Directory.Move(source, targetDir);
                exposed = true;
            }
            else
            {
                Directory.CreateDirectory(targetDir);
                if (File.Exists(entry)) { File.Copy(entry, backup, true); hadBackup = true; }
                File.Copy(raw, entry, true);
                exposed = true;
            }
            // State is written only after the new files are in place, so a failed swap never
            // records the new version.
            var state = LoadState();
            state.Tools[tool.Slug] = new InstalledToolState { Version = v.Version, InstallPath = tool.InstallPath, Sha256 = v.Sha256, InstalledAtUtc = DateTime.UtcNow };
            OnlinePlatformService.AtomicWrite(_statePath, JsonConvert.SerializeObject(state, Formatting.Indented));
            // The backup is deleted only after the state write succeeds. A failing write still
            // leaves the backup for the catch block to restore.
            if (hadBackup) { if (isZip) TryDeleteDirectory(backup); else TryDeleteFile(backup); }
        }
        catch
        {
            // Removes the new content first, then restores the backup only if the target slot is
            // now empty. This way a failed delete never has a backup moved or copied over it.
            if (exposed) { if (isZip) TryDeleteDirectory(targetDir); else TryDeleteFile(entry); }
            if (hadBackup)
            {
                if (isZip) { if (Directory.Exists(backup) && !Directory.Exists(targetDir)) Directory.Move(backup, targetDir); }
                else if (File.Exists(backup) && !File.Exists(entry)) File.Copy(backup, entry, true);
            }
            // Rethrows the original exception after rollback. The temp folder is removed in
            // finally in every case.
            throw;
        }
        finally { TryDeleteDirectory(temp); }
    }

    /// <summary>生成更新 PowerShell 脚本。</summary>
    public string PrepareAutoInstall(OnlineToolDto tool, string package)
    {
        // Same quoting rule as in BuildInstalledStateScript: single-quoted literals with doubled
        // inner quotes.
        static string Ps(string text) => "'" + text.Replace("'", "''") + "'";
        // Prepares the files and writes the script but runs nothing. The caller is expected to
        // start the script and then exit, because the script waits for this process ID before
        // touching files.
        if (tool.LatestVersion == null) throw new InvalidOperationException("该工具未配置发行版本。");
        // Uses the non-bundled resolution, so when running outside tools\ the update replaces the
        // application root and relaunches the running exe.
        var entry = ResolveEntry(tool, out var targetDir, false);
        var v = tool.LatestVersion;
        // The temp folder holds the extracted files or the new exe, plus the script itself. It
        // survives a successful return so the script can use it, and the script deletes it at the
        // end.
        var temp = Path.Combine(AppPaths.DataDir, "install-temp", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            string source;
            var isZip = IsZipPackage(package);
            if (isZip)
            {
                ExtractSafe(package, temp);
                source = SelectPackageRoot(temp, Path.GetFileName(entry));
                if (!File.Exists(Path.Combine(source, Path.GetFileName(entry)))) throw new InvalidDataException("ZIP 中缺少工具入口 exe。");
                // Refuses when the selected package root resolves to the current install folder,
                // since moving it onto itself would be meaningless.
                if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(targetDir), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("更新包与当前安装位置一致，无需安装。");
            }
            else
            {
                // For an exe package the new file is placed in temp under the entry's file name,
                // which the script refers to as $newEntry.
                source = temp;
                File.Copy(package, Path.Combine(temp, Path.GetFileName(entry)), true);
            }

            // One stamp is shared by the backup name and the log file name so the two can be
            // matched.
            var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            // ZIP updates back up the whole folder, for example tools\foo.backup-<stamp>. Exe
            // updates back up only the file, for example foo.exe.backup-<stamp>.
            var rawBackup = (isZip ? targetDir : entry) + ".backup-" + stamp;
            // Rename-Item takes a leaf name rather than a path, so only the file name of the
            // backup is passed.
            var bName = Path.GetFileName(rawBackup);
            var log = Path.Combine(AppPaths.DataDir, "install-temp", "update-" + SafeName(tool.Slug) + "-" + stamp + ".log");
            // Embedded in the script, which waits up to 60 seconds for this process to exit so its
            // file locks are released before the swap.
            var parentPid = Process.GetCurrentProcess().Id;

            // Tries up to 30 times, 500 ms apart (about 15 seconds), to move the old content
            // aside, deleting a stale backup first, because files may stay locked briefly after
            // the process exits. After 30 failures it throws into the script's catch block.
            var swapBody = isZip
                ? string.Join(Environment.NewLine, new[]
                {
                    "$retries = 0",
                    "while ($retries -lt 30) {",
                    "    try {",
                    "        if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Recurse -Force -ErrorAction Stop }",
                    "        Rename-Item -LiteralPath $target -NewName " + Ps(bName) + " -Force -ErrorAction Stop",
                    "        break",
                    "    } catch {",
                    "        $retries++",
                    "        Write-Log \"重命名旧目录重试 $retries : $($_.Exception.Message)\"",
                    "        Start-Sleep -Milliseconds 500",
                    "    }",
                    "}",
                    "if ($retries -ge 30) { throw '无法重命名旧工具目录，可能仍被占用' }",
                    "Move-Item -LiteralPath $source -Destination $target -Force -ErrorAction Stop",
                    "Write-Log '新目录已就位'",
                })
                : string.Join(Environment.NewLine, new[]
                {
                    "$retries = 0",
                    "while ($retries -lt 30) {",
                    "    try {",
                    "        if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Force -ErrorAction Stop }",
                    "        Move-Item -LiteralPath $entry -Destination $backup -Force -ErrorAction Stop",
                    "        break",
                    "    } catch {",
                    "        $retries++",
                    "        Write-Log \"重命名旧工具重试 $retries : $($_.Exception.Message)\"",
                    "        Start-Sleep -Milliseconds 500",
                    "    }",
                    "}",
                    "if ($retries -ge 30) { throw '无法重命名旧工具，可能仍被占用' }",
                    "Copy-Item -LiteralPath $newEntry -Destination $entry -Force -ErrorAction Stop",
                    "Write-Log '新版本已就位'",
                });

            // Used only when the entry is missing and the backup exists. ZIP moves the folder
            // back; exe copies the file back.
            var rollbackCopy = isZip
                ? "            Move-Item -LiteralPath $backup -Destination $target -Force -ErrorAction Stop"
                : "            Copy-Item -LiteralPath $backup -Destination $entry -Force -ErrorAction Stop";
            // Runs after the new version has started, so a locked or missing backup is ignored
            // silently.
            var cleanupBackup = isZip
                ? "    Remove-Item -LiteralPath $backup -Recurse -Force -ErrorAction SilentlyContinue"
                : "    Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue";

            // The script waits for the old process, shows the window, swaps the files, and records
            // state. It then re-finds the entry by file name under $target if the expected path is
            // absent, and tries to start it up to 5 times, 2 s apart. Finally it closes the window
            // and removes the backup and temp folder. With $ErrorActionPreference set to Stop, any
            // error jumps to the rollback catch.
            var script = string.Join(Environment.NewLine, new[]
            {
                "# 快捷工具包 自动更新脚本（替换旧版本 → 记录版本 → 重启新版本）",
                "$ErrorActionPreference = 'Stop'",
                "$log = " + Ps(log),
                "function Write-Log($msg) { Add-Content -Path $log -Value \"$(Get-Date -Format 'yyyy-MM-dd HH:mm:ss') $msg\" -ErrorAction SilentlyContinue }",
                BuildUpdateUiScript(),
                "try {",
                "    Write-Log '开始更新，旧进程 PID = " + parentPid + "'",
                "    $old = Get-Process -Id " + parentPid + " -ErrorAction SilentlyContinue",
                "    if ($old) { $old | Wait-Process -Timeout 60 -ErrorAction SilentlyContinue }",
                "    Write-Log '旧进程已退出，准备替换'",
                "    Show-UpdateWindow",
                "    $target = " + Ps(targetDir),
                "    $backup = " + Ps(rawBackup),
                "    $source = " + Ps(source),
                "    $entry = " + Ps(entry),
                "    $newEntry = " + Ps(Path.Combine(temp, Path.GetFileName(entry))),
                "    Write-Log \"entry = $entry\"",
                "    Write-Log \"targetDir = $target\"",
                "    Write-Log \"newEntry = $newEntry\"",
                "    Write-Log \"backup = $backup\"",
                swapBody,
                "    Write-Log '新版本已就位'",
                BuildInstalledStateScript(_statePath, tool.Slug, v.Version, tool.InstallPath, v.Sha256),
                "    # 启动新版本：失败自动重试，避免杀软/磁盘延迟导致'更新后不自动打开'",
                "    # 兜底：若预期入口路径不存在（极少数包结构异常），在目标目录递归找回同名 exe",
                "    if (-not (Test-Path -LiteralPath $entry)) {",
                "        $leaf = Split-Path $entry -Leaf",
                "        $found = Get-ChildItem -LiteralPath $target -Recurse -Filter $leaf -File -ErrorAction SilentlyContinue | Select-Object -First 1",
                "        if ($found) { $entry = $found.FullName; Write-Log \"入口回退定位到：$entry\" }",
                "    }",
                "    Set-UpdateStatus '正在启动新版本...'",
                "    $started = $false",
                "    for ($i = 1; $i -le 5 -and -not $started; $i++) {",
                "        try { Start-Process -FilePath $entry -WorkingDirectory (Split-Path $entry -Parent) -ErrorAction Stop; $started = $true; Write-Log \"新版本已启动（第 $i 次尝试）\" }",
                "        catch { Write-Log \"启动失败（第 $i 次）：$($_.Exception.Message)\"; Start-Sleep -Seconds 2 }",
                "    }",
                "    if (-not $started) { Write-Log '警告：新版本未能自动启动，请手动打开' }",
                "    Close-UpdateWindow",
                "    Start-Sleep -Seconds 2",
                cleanupBackup,
                "    Remove-Item -LiteralPath " + Ps(temp) + " -Recurse -Force -ErrorAction SilentlyContinue",
                "    Write-Log '更新完成'",
                "}",
                "catch {",
                "    Write-Log \"更新失败：$($_.Exception.Message)\"",
                "    Close-UpdateWindow",
                "    if (-not (Test-Path -LiteralPath $entry) -and (Test-Path -LiteralPath $backup)) {",
                "        try {",
                rollbackCopy,
                "            Write-Log '已还原旧版本'",
                "        } catch { Write-Log \"还原失败：$($_.Exception.Message)\" }",
                "    }",
                "}",
            });

            var scriptPath = Path.Combine(temp, "apply-update.ps1");
            // Written as UTF-8 with a BOM so Windows PowerShell reads the Chinese text correctly
            // instead of using the ANSI code page.
            File.WriteAllText(scriptPath, script, new UTF8Encoding(true));
            return scriptPath;
        }
        catch { TryDeleteDirectory(temp); throw; }
    }

    private async Task<string> DownloadVerifiedAsync(string fileName, string url, string? sha256, long? size, IProgress<int>? progress, CancellationToken token)
    {
        // Both preconditions throw before any file is created.
        var uri = _platform.ResolveUrl(url) ?? throw new InvalidOperationException("下载 URL 无效。");
        var client = _platform.Client ?? throw new InvalidOperationException("在线服务未配置。");
        var path = Path.Combine(_downloads, fileName);
        // Content streams into path + ".part"; the final name appears only after every check
        // passes.
        var temp = path + ".part";
        // ResponseHeadersRead streams the body instead of buffering it all in memory. A
        // non-success status throws before the .part file is opened.
        using (var resp = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            // Prefers the Content-Length header and falls back to the declared size. If neither is
            // known, no intermediate progress is reported.
            var total = resp.Content.Headers.ContentLength ?? size;
            using (var input = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    done += read;
                    // Capped at 99 until verification finishes, then 100 is reported. For example,
                    // 40,000 of 80,000 bytes reports 50.
                    if (total.GetValueOrDefault() > 0) progress?.Report((int)Math.Min(99, done * 100 / total!.Value));
                }
            }
        }
        // Each check deletes the .part file before throwing, so a rejected download leaves nothing
        // behind. A null size or blank hash skips that check.
        if (size.HasValue && new FileInfo(temp).Length != size.Value) { File.Delete(temp); throw new InvalidDataException("下载文件大小不匹配。"); }
        // ComputeSha256 yields lowercase hex, and the comparison ignores case, so an uppercase
        // published hash still matches.
        if (!string.IsNullOrWhiteSpace(sha256) && !ComputeSha256(temp).Equals(sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(temp); throw new InvalidDataException("SHA-256 校验失败。"); }
        if (!IsZipPackage(temp) && !IsPeFile(temp)) { File.Delete(temp); throw new InvalidDataException("下载内容不是有效的更新包（既不是 ZIP 也不是可执行程序）。"); }
        // Replaces an earlier download with the same name, since File.Move would throw otherwise.
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
        progress?.Report(100);
        return path;
    }

    /// <summary>
    /// Accepts only a relative .exe path of at least three segments starting with tools, such as
    /// tools\&lt;dir&gt;\&lt;exe&gt;, with no ".", ".." or empty segments, that resolves under
    /// Root\tools\. "tools/foo/foo.exe" passes once slashes are normalised. "tools\foo.exe" fails
    /// with only 2 parts, and "tools\..\x\a.exe" fails on "..".
    /// </summary>
    private bool TryGetSafeInstallEntry(string relative, out string full)
    {
        full = "";
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || !relative.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
        var normalized = relative.Replace('/', '\\').TrimStart('\\');
        var parts = normalized.Split('\\');
        if (parts.Length < 3 || !parts[0].Equals("tools", StringComparison.OrdinalIgnoreCase) || parts.Any(p => p == ".." || p == "." || string.IsNullOrWhiteSpace(p))) return false;
        var root = Path.GetFullPath(Path.Combine(AppPaths.Root, "tools")) + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(AppPaths.Root, normalized));
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
        full = candidate; return true;
    }

    /// <summary>
    /// Each entry's resolved path must begin with the target plus a separator, or extraction
    /// throws. Files extracted before the throw remain, and callers delete the temp folder. Entries
    /// with an empty Name are directory entries and only create folders.
    /// </summary>
    private static void ExtractSafe(string zip, string target)
    {
        Directory.CreateDirectory(target);
        var full = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            var dest = Path.GetFullPath(Path.Combine(target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!dest.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ZIP 包含越界路径。");
            if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(dest);
            else { Directory.CreateDirectory(Path.GetDirectoryName(dest)!); entry.ExtractToFile(dest, true); }
        }
    }

    /// <summary>
    /// Chooses, in order: temp itself if the entry exe is at the top level; otherwise the folder of
    /// the match with the shortest full path; otherwise the only child folder; otherwise temp. For
    /// example, temp\pkg\foo.exe beats temp\pkg\old\foo.exe.
    /// </summary>
    private static string SelectPackageRoot(string temp, string entryName)
    {
        if (File.Exists(Path.Combine(temp, entryName))) return temp;
        var candidate = Directory.GetFiles(temp, entryName, SearchOption.AllDirectories).OrderBy(p => p.Length).FirstOrDefault();
        if (candidate != null) return Path.GetDirectoryName(candidate)!;
        var children = Directory.GetDirectories(temp);
        return children.Length == 1 ? children[0] : temp;
    }

    /// <summary>
    /// A missing file, unreadable JSON or a null result all give an empty state, so every tool then
    /// looks uninstalled to NeedsInstall.
    /// </summary>
    private ToolInstallState LoadState()
    {
        try { return File.Exists(_statePath) ? JsonConvert.DeserializeObject<ToolInstallState>(File.ReadAllText(_statePath)) ?? new ToolInstallState() : new ToolInstallState(); }
        catch { return new ToolInstallState(); }
    }

    /// <summary>
    /// BitConverter produces uppercase hex with dashes ("AB-CD"), which becomes "abcd" for
    /// comparison.
    /// </summary>
    private static string ComputeSha256(string path) { using var sha = System.Security.Cryptography.SHA256.Create(); using var input = File.OpenRead(path); return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Replaces each character invalid in file names with '_', so "a/b:c" becomes "a_b_c".
    /// </summary>
    private static string SafeName(string value) => new(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
    /// <summary>
    /// Best-effort cleanup: errors are swallowed so cleanup inside a catch never replaces the
    /// original exception.
    /// </summary>
    private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
    private static void TryDeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
