/*
 * Builds new game server zones from a template directory and manages their processes. Run copies
 * the template tree, hard-linking resource files where it can, and then rewrites every text config
 * in the copy. The rewrites cover template paths, path-valued keys, loopback addresses, zone names
 * and ports, and Run logs self-check counts afterwards. When the target already exists,
 * ClearDirectory first renames it aside. Run then removes that renamed copy with FinalizeClear
 * after success, or moves it back with RestoreCleared if copying or patching throws. RunBatch
 * calls Run once per job with its list position as ZoneIndex. DetectEngine classifies a template
 * from setup text, then from signature files and folders, then from strings inside executables.
 * StartBatch and StopZone launch and kill processes found under a given zone directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// Stateless helper: all state lives in the static tables below, in the KaiquJob passed in, and
    /// in the files on disk.
    /// </summary>
    public static class KaiquService
    {
        /// <summary>
        /// Used both as the backup folder name inside each new zone and as a substring filter. Any
        /// config path containing it anywhere is excluded from patching.
        /// </summary>
        public static string BackupDirName = "Backup_开区配置";
        public static string SqliteDbRelative = @"Mir200\Sqlite\ApexM2.db";
        /// <summary>
        /// StartController walks this array in order and launches only the first one it finds, so
        /// earlier names win.
        /// </summary>
        private static readonly string[] ControllerOnlyNames = new[] { "GameOfMir引擎控制器.exe", "GameCenter.exe", "GameOfMir.exe", "引擎控制器.exe", "996M2Server.exe", "996Login.exe" };
        private static readonly string[] StartArgumentCandidates = new[] { "-start", "/start", "start" };
        /// <summary>
        /// StopZone compares Process.ProcessName to these names exactly and case-sensitively,
        /// without ".exe". That is why "RunGate" and "Rungate" are both listed.
        /// </summary>
        private static readonly string[] ProcessNames = new[] { "M2Server", "RunGate", "LoginGate", "GameGate", "DBServer", "LoginSrv", "LogServer", "GameCenter", "GameOfMir", "SelGate", "Rungate", "996Login", "996M2Server" };
        // 目录类键：必须落在新区根目录之下
        private static readonly string[] RootDirKeys = new[] { "GameDirectory", "GameDir", "ServerDir", "MirDir", "ServerPath", "M2Path", "MirServerDir", "MirServerPath", "游戏目录", "服务端目录", "服务端路径" };
        // 文件型路径键：按文件名在新区目录树中定位
        private static readonly string[] FilePathKeys = new[] { "AccessFileName", "HeroDBPath", "DBPath", "SqliteDBFile", "SqliteDb", "DataFilePath", "MdbFile", "数据库路径" };
        // 子目录类键：保留新区根目录名，按目录名兜底定位
        private static readonly string[] SubDirKeys = new[] { "EnvirPath", "ScriptDir", "ScriptPath", "LogPath", "LogDir", "ConfigPath", "UpdateDir", "ClientPath", "BackupPath", "脚本目录" };
        // 配置行：键 = 值
        private static readonly Regex IniKeyLine = new Regex(@"(?im)^(\s*)([A-Za-z_\u4e00-\u9fa5][\w\.]*)(\s*[=:]\s*)([^\r\n]*)");

        /// <summary>
        /// Outcome of an operation: Ok plus a human-readable Message, which Fail fills with Ok
        /// false.
        /// </summary>
        public class Result
        {
            public bool Ok;
            public string Message = "";
        }

        // ---------------------------------------------------------------------
        // 引擎自动识别
        // 先文本指纹、再引擎特有目录/文件/扩展名兜底、最后扫描 exe。
        // ---------------------------------------------------------------------
        public static string DetectEngine(string templateDir)
        {
            // Failure is reported with the same text as a failed match, not with null, so callers
            // always receive a display string.
            if (Net35.IsWhite(templateDir) || !Directory.Exists(templateDir)) return "自动识别失败";

            // 1) !Setup.txt 文本指纹
            string fromSetup = MatchEngineMarkers(ReadTextSafe(FindSetupFile(templateDir)), true);
            // A marker in the setup text decides the engine outright, before any file or folder
            // evidence. When no setup file exists the text is empty and matching yields null.
            if (fromSetup != null) return fromSetup;

            // 2) 目录 + 文件 + 扩展名兜底
            List<string> allFiles = new List<string>(SafeFiles(templateDir, "*"));
            // Only bare names are kept, so a signature file matches at any depth, and the
            // comparison ignores case.
            HashSet<string> fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in allFiles)
            {
                fileNames.Add(Path.GetFileName(f));
            }
            HashSet<string> dirNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string d in SafeDirs(templateDir))
            {
                dirNames.Add(Path.GetFileName(d));
            }

            bool HasFile(string name) { return fileNames.Contains(name); }
            bool HasDir(string name) { return dirNames.Contains(name); }
            // Tests full paths with EndsWith, so ".996pak" matches any file with that extension
            // anywhere in the tree.
            bool HasExt(string ext)
            {
                foreach (string f in allFiles)
                {
                    if (f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }

            // 文件层独有标志优先：比单纯的 Envir 证据强。
            if (HasFile("cfg_item.xls") || HasFile("cfg_skill.xls") || HasFile("996M2Server.exe")
                || HasExt(".996pak") || HasFile("Config.Json")) return "996PC";
            if (HasDir("LFData") || HasFile("LFGate.ini") || HasFile("LFM2Server.exe")
                || HasDir("LFScript") || HasFile("ApexM2.db") || HasFile("ApexM2Data.DB")) return "LF引擎";

            if (HasDir("HGEDB") || HasFile("HGEM2Server.exe") || HasExt(".hgepak") || HasFile("HGEStart.exe")) return "HGE";
            if (HasDir("GOM2DB") || HasDir("LuaScriptHot") || HasDir("GOM2") || HasFile("GOM2M2Server.exe")) return "GOM2 V2";
            if ((HasFile("Hero.dat") && HasFile("Mir2.dat")) || HasFile("BlueM2Server.exe")
                || HasFile("bluem2_client.dat") || HasFile("DataTable_HeroDB.db")) return "BLUE";
            // GOMDB counts for GOM V1 only when GOM2DB is absent, since a GOM2DB tree has already
            // returned above.
            if (HasFile("GameOfMir引擎控制器.exe") || HasFile("GameOfMir.exe") || HasFile("GOMPJ.INI")
                || HasFile("JZGOMPlug.dll") || HasFile("JZGom.Lic")
                || (HasFile("M2Server.exe") && HasDir("Mud2"))
                || (HasDir("GOMDB") && !HasDir("GOM2DB"))) return "GOM V1";

            // 3) 扫描可执行文件里的引擎指纹（只读程序文本，不读业务数据）
            foreach (string exe in allFiles.Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            {
                // Executables are read with the non-setup marker set, and the first exe that
                // yields a marker decides. Order follows Directory.GetFiles enumeration.
                string fromExe = MatchEngineMarkers(ReadBinaryStringsSafe(exe), false);
                if (fromExe != null) return fromExe;
            }
            // 4) 兜底：目录带 Envir 且含引擎数据目录时，按数据目录归类
            if (dirNames.Contains("Envir"))
            {
                if (dirNames.Contains("GOMDB") || dirNames.Contains("GOM2DB") || dirNames.Contains("HGEDB") || dirNames.Contains("LFData"))
                {
                    if (dirNames.Contains("GOM2DB")) return "GOM2 V2";
                    if (dirNames.Contains("HGEDB")) return "HGE";
                    if (dirNames.Contains("LFData")) return "LF引擎";
                    return "GOM V1";
                }
            }
            // Reached when no step produced a match.
            return "自动识别失败";
        }

        /// <summary>
        /// The setup flag picks which marker of each pair is searched. "ApexM2" and "GameOfMir" are
        /// searched in both modes. Because "GameOfMir" is tested before the GOM2 markers, text
        /// containing both yields GOM V1. Null or empty text returns null.
        /// </summary>
        private static string MatchEngineMarkers(string text, bool setup)
        {
            if (String.IsNullOrEmpty(text)) return null;
            bool Has(string value) { return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0; }
            if (Has(setup ? "996Engine" : "996PC Legend Engine")) return "996PC";
            if (Has(setup ? "LFM2DataPath" : "LF Engine LingFeng M2") || Has("ApexM2")) return "LF引擎";
            if (Has(setup ? "HGEM2DBPath" : "HGE Legend Game Engine")) return "HGE";
            if (Has("GameOfMir")) return "GOM V1";
            if (Has(setup ? "GOM2MainPath" : "GOM Game Engine V2") || (setup && (Has("LuaHotUpdate=1") || Has("GOM2Render")))) return "GOM2 V2";
            if (Has(setup ? "GOMDBFolder" : "GOM Game Engine V1") || (setup && (Has("GOMLogPath") || Has("GOMV1Script")))) return "GOM V1";
            if (Has(setup ? "BlueServerCode" : "LEGEND Blue M2 Server Engine") || (setup && Has("LEGActivate"))) return "BLUE";
            return null;
        }

        // 引擎识别用的 !Setup.txt 优先取服务端目录（Mir200\!Setup.txt / Mir2\!Setup.txt），
        // 其次才落到模板根目录的 !Setup.txt，最后在整棵目录树中查找。
        private static string FindSetupFile(string root)
        {
            // Server subfolders are preferred over the template root, checked in this order.
            string[] candidates =
            {
                Net35.Combine(root, "Mir200\\!Setup.txt"),
                Net35.Combine(root, "Mir2\\!Setup.txt"),
                Net35.Combine(root, "!Setup.txt")
            };
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }
            // Recursive fallback returns the first match in enumeration order, or null when there
            // is none or the listing fails.
            return SafeFiles(root, "!Setup.txt").FirstOrDefault();
        }

        private static string ReadTextSafe(string path)
        {
            if (String.IsNullOrEmpty(path)) return "";
            // Any read error becomes an empty string, which MatchEngineMarkers treats as no match.
            try { return TextEncodingService.ReadAllText(path); }
            catch { return ""; }
        }

        private static string ReadBinaryStringsSafe(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // The cap is 150 × 1024 × 1024 = 157,286,400 bytes; larger files contribute no
                // text.
                if (info.Length > 150L * 1024 * 1024) return ""; // 巨型 exe 跳过
                byte[] bytes = File.ReadAllBytes(path);
                // The same bytes are decoded twice, as ASCII and as UTF-16LE. This lets a marker
                // stored as either a narrow or a wide string appear as a plain substring for
                // IndexOf.
                return Encoding.ASCII.GetString(bytes) + "\n" + Encoding.Unicode.GetString(bytes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Steps run in a fixed order: validate input, normalise the target, move aside an existing
        /// target, build the port map, copy, patch, log self-checks, then delete the moved-aside
        /// copy. Any exception from copying or patching is turned into a failed Result after
        /// RestoreCleared.
        /// </summary>
        public static Result Run(KaiquJob job, MirPortSet templatePorts = null, Action<string> log = null, Action<int, int, string> progress = null)
        {
            if (Net35.IsWhite(job.BaseDir) || !Directory.Exists(job.BaseDir)) return Fail("模板目录不存在");
            if (Net35.IsWhite(job.ZoneName)) return Fail("请填写新区名称");
            if (Net35.IsWhite(job.TargetDir)) return Fail("请填写新区输出目录");

            // Trailing separators are trimmed before GetFullPath, so "D:\Zones\S1\" becomes
            // "D:\Zones\S1". The rename in ClearDirectory and the prefix tests in patching both
            // rely on this form.
            job.TargetDir = Path.GetFullPath(job.TargetDir.TrimEnd('\\', '/'));
            // 覆盖时先把旧区目录改名保留、本次复制成功后再删除（保险：出事旧区还能手动改回）
            string retired = null;
            if (Directory.Exists(job.TargetDir))
            {
                if (!job.Overwrite) return Fail("输出目录已存在，未勾选覆盖，已保护跳过: " + job.TargetDir);
                log?.Invoke("覆盖：先把原目录改名保留（复制成功后再删除）: " + job.TargetDir);
                // Renames rather than deletes; retired stays null when there was nothing to move.
                // A failed rename stops here, so the template is never copied over the old zone.
                Result cleared = ClearDirectory(job.TargetDir, out retired, log);
                if (!cleared.Ok) return Fail("原目录改名失败，未覆盖: " + cleared.Message);
            }
            // 有效端口 = 用户填的「起始登录端口」（否则网关端口，再否则 7000 默认），统一用它做映射与覆盖。
            if (templatePorts == null) templatePorts = KaiquPortService.ParseTemplate(job.BaseDir);
            // Fallback order, for example: LoginListPort 0 and GatePort 7100 give 7100, and both 0
            // give 7000. This value feeds both the port map and ForceLoginListPortField.
            int effectiveLoginPort = job.LoginListPort > 0 ? job.LoginListPort : (job.GatePort > 0 ? job.GatePort : 7000);
            // The map is keyed by template port and holds the new zone's port. ZoneIndex and
            // PortBlockStep are what make successive zones in a batch differ.
            Dictionary<int, int> map = KaiquPortService.BuildPortMap(templatePorts, effectiveLoginPort, job.ZoneIndex, job.PortBlockStep);

            try
            {
                log?.Invoke("[" + job.ZoneName + "] 复制模板 → " + job.TargetDir);
                // The progress callback drops CopyDirectory's own label and reports a zone-tagged
                // one instead. The returned count includes hard-linked files.
                int copied = CopyDirectory(job.BaseDir, job.TargetDir, msg => log?.Invoke(msg), true, (d, t, p) => progress?.Invoke(d, t, "[" + job.ZoneName + "] 复制"));
                log?.Invoke(String.Format("[{0}] 复制 {1} 个文件", job.ZoneName, copied));

                // Patching must follow the copy because it scans and rewrites files under
                // TargetDir, not the template. BaseDir is passed only to derive the old path to
                // search for.
                PatchReport report = PatchEngineConfig(job, job.BaseDir, map, effectiveLoginPort, msg => log?.Invoke(msg), (d, t, p) => progress?.Invoke(d, t, "[" + job.ZoneName + "] 修改配置"));
                log?.Invoke(String.Format("[{0}] 已扫描 {1} 个文本配置，修改 {2} 个；路径涉及 {3} 个文件，端口涉及 {4} 个文件，区名/IP 涉及 {5} 个文件",
                    job.ZoneName, report.Scanned, report.Modified, report.PathChanges, report.PortChanges, report.OtherChanges));
                // Zero modified files is logged as a warning only; the run is still reported as
                // successful.
                if (report.Modified == 0)
                {
                    log?.Invoke("[" + job.ZoneName + "] 警告：未找到可修改配置。请确认模板配置不是加密/二进制格式，并查看 Backup_开区配置 与日志。");
                }

                // These use the same GetFullPath plus TrimEnd form as PatchEngineConfig, so the
                // self-checks look for exactly the strings that patching replaced.
                string srcNormCheck = Path.GetFullPath(job.BaseDir).TrimEnd('\\');
                string tgtNormCheck = Path.GetFullPath(job.TargetDir).TrimEnd('\\');

                // 自检报告
                int residual = CountPathResidual(job.TargetDir, srcNormCheck);
                // The self-check counts below are only logged and never change the Result.
                int loopback = CountLoopback(job.TargetDir);
                if (residual > 0) log?.Invoke(String.Format("[{0}] 自检：{1} 个文件仍残留旧模板路径，请人工确认", job.ZoneName, residual));
                if (loopback > 0) log?.Invoke(String.Format("[{0}] 自检：{1} 个文件仍含 127.0.0.1（可能为本地单机部署）", job.ZoneName, loopback));
                // Counts key lines, not files: every path-valued key whose absolute value is still
                // outside the new zone.
                int stale = CountStalePathKeys(job.TargetDir, tgtNormCheck);
                if (stale > 0) log?.Invoke(String.Format("[{0}] 自检：{1} 处服务端路径键仍指向其他盘（未确认存在，故未自动改写），请人工核对", job.ZoneName, stale));
                // 端口映射整体为「原值」= 新区端口与模板完全相同 → 提醒调大起始登录端口或端口步长
                if (map.Count > 0 && map.All(kv => kv.Key == kv.Value))
                    log?.Invoke("[" + job.ZoneName + "] 警告：本次端口映射为原值（新区端口与模板完全相同）。如需独立端口，请把「起始登录端口」或「端口步长」调大。");

                // The old zone is removed only after the whole run has succeeded. A delete error
                // is logged and does not turn the run into a failure.
                FinalizeClear(retired, msg => log?.Invoke(msg));
                return new Result { Ok = true, Message = String.Format("预生成成功: {0} @ {1}；修改配置 {2} 个", job.ZoneName, job.TargetDir, report.Modified) };
            }
            catch (Exception ex)
            {
                // CopyDirectory creates the target first, so after a copy failure the target
                // usually exists. In that case RestoreCleared only logs where the old zone was
                // kept rather than moving it back.
                RestoreCleared(retired, job.TargetDir, msg => log?.Invoke(msg));
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// The template ports are parsed once and shared by every job. Each job object is mutated
        /// with the batch settings before Run.
        /// </summary>
        public static Result RunBatch(IList<KaiquJob> jobs, string templateDir, int baseLoginPort, int portBlockStep, bool overwrite, Action<string> log = null, Action<int, int, string> progress = null)
        {
            MirPortSet ports = KaiquPortService.ParseTemplate(templateDir);
            if (log != null) log("批量预生成 " + jobs.Count + " 个区，模板端口 " + ports.LoginListPort + "，模板共识别 " + ports.AllPorts.Count + " 个端口");
            int ok = 0;
            int idx = 0;
            foreach (KaiquJob job in jobs)
            {
                // BaseDir, Overwrite and ZoneIndex are overwritten here, so values set on the jobs
                // beforehand are ignored.
                job.BaseDir = templateDir;
                job.Overwrite = overwrite;
                job.ZoneIndex = idx;
                job.PortBlockStep = portBlockStep;
                Result result = Run(job, ports, log, progress);
                if (result.Ok) ok++; else if (log != null) log("失败: " + result.Message);
                // The index advances for failed jobs too, so a zone's port block depends only on
                // its position in the list.
                idx++;
            }
            // Ok means at least one zone succeeded. An empty list gives Ok false and "0/0".
            return new Result { Ok = ok > 0, Message = String.Format("完成 {0}/{1} 个区", ok, jobs.Count) };
        }

        /// <summary>
        /// Null or empty paths are a no-op. The directory is removed recursively, and any error is
        /// logged instead of thrown.
        /// </summary>
        public static void FinalizeClear(string keptPath, Action<string> log = null)
        {
            if (String.IsNullOrEmpty(keptPath)) return;
            try
            {
                if (Directory.Exists(keptPath)) { Directory.Delete(keptPath, true); if (log != null) log("已删除改名保留的旧目录: " + Path.GetFileName(keptPath)); }
            }
            catch (Exception ex)
            {
                if (log != null) log("旧目录删除失败（可手工清理）: " + keptPath + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Moves the kept directory back only when nothing occupies the target path. Otherwise it
        /// leaves both in place and logs where the old copy is.
        /// </summary>
        public static void RestoreCleared(string keptPath, string targetDir, Action<string> log = null)
        {
            if (String.IsNullOrEmpty(keptPath) || !Directory.Exists(keptPath)) return;
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    Directory.Move(keptPath, targetDir);
                    if (log != null) log("本次覆盖未完成，已把原目录改回原位");
                }
                else if (log != null) log("本次覆盖未完成；原目录保留在: " + keptPath + "（请手工核对后删除）");
            }
            catch (Exception ex)
            {
                if (log != null) log("原目录改回失败（请手工处理）: " + keptPath + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Launches at most one controller, from the first matching name. Process.Start errors are
        /// not caught here and propagate to the caller.
        /// </summary>
        public static Result StartController(string targetDir, Action<string> log = null)
        {
            if (!Directory.Exists(targetDir)) return Fail("目录不存在: " + targetDir);
            foreach (string name in ControllerOnlyNames)
            {
                string exe = FindExe(targetDir, name);
                if (exe == null) continue;
                string exeDir = Path.GetDirectoryName(exe);
                if (log != null) log("启动控制器: " + exe);
                // The working directory is set to the exe's own folder rather than inherited from
                // this process.
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = exeDir, UseShellExecute = true });
                return new Result { Ok = true, Message = "已启动控制器 " + name + "；请在控制器内点击“启动游戏”" };
            }
            return Fail("未找到控制器/启动器: " + targetDir);
        }

        /// <summary>
        /// Blank entries are skipped and are not counted in the total shown in the message.
        /// </summary>
        public static Result StartBatch(IEnumerable<string> dirs, Action<string> log = null)
        {
            int startedCount = 0;
            int total = 0;
            foreach (string dir in dirs.Where(x => !Net35.IsWhite(x)))
            {
                total++;
                Result r = StartZoneServices(dir, log);
                if (r.Ok) startedCount++;
                else if (log != null) log("启动失败: " + r.Message);
            }
            return new Result { Ok = startedCount > 0, Message = String.Format("启动 {0}/{1} 个分区", startedCount, total) };
        }

        /// <summary>
        /// A controller, when found, is all that is started. Only without one are the individual
        /// server components launched.
        /// </summary>
        private static Result StartZoneServices(string targetDir, Action<string> log)
        {
            if (!Directory.Exists(targetDir)) return Fail("目录不存在: " + targetDir);
            Result controller = StartController(targetDir, log);
            if (controller.Ok) return controller;
            // Components start in this fixed order, database and login servers before M2Server and
            // the gates, with a 250 ms pause after each successful start.
            string[] services = new[] { "DBServer.exe", "LoginSrv.exe", "LogServer.exe", "M2Server.exe", "LoginGate.exe", "SelGate.exe", "RunGate.exe", "GameGate.exe" };
            int started = 0;
            foreach (string name in services)
            {
                string exe = FindExe(targetDir, name);
                if (exe == null) continue;
                try
                {
                    Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
                    if (log != null) log("已启动组件: " + exe); started++; System.Threading.Thread.Sleep(250);
                }
                catch (Exception ex) { if (log != null) log("组件启动失败: " + name + " - " + ex.Message); }
            }
            // Success needs at least one component to have started. A component that throws is
            // logged and skipped.
            if (started > 0) return new Result { Ok = true, Message = String.Format("已启动 {0} 个服务组件", started) };
            return Fail("未找到可启动的控制器/网关组件: " + targetDir);
        }

        public static Result StopZone(string targetDir, Action<string> log = null)
        {
            // 防鲁莽安全门：空目录绝不能安静返回成功、更不能进入按进程名杀进程的分支。
            if (String.IsNullOrWhiteSpace(targetDir)) return Fail("未指定服务器目录，已拒绝执行（防止误杀全机同名进程）。");
            string normalizedTarget;
            // GetFullPath throws on malformed paths; that case is returned as a failure before any
            // process is touched.
            try { normalizedTarget = Path.GetFullPath(targetDir.Trim()); }
            catch (Exception ex) { return Fail("目录路径无效：" + ex.Message); }
            if (!Directory.Exists(normalizedTarget)) return Fail("目录不存在，已拒绝执行：" + normalizedTarget);
            // The separator is appended after trimming, so both "D:\Zone1" and "D:\Zone1\" give
            // the same prefix.
            string root = normalizedTarget.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            int killed = 0;
            // Every running process is visited. Each Process object is disposed in the finally
            // block, including skipped ones.
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (Array.IndexOf(ProcessNames, p.ProcessName) < 0) continue;
                    // Reading MainModule can throw for processes this one may not inspect. The
                    // outer catch then skips that process silently.
                    string path = p.MainModule?.FileName ?? "";
                    if (String.IsNullOrEmpty(path)) continue;
                    // 只停下运行路径严格位于目标目录之下的进程 —— 不会误停别的新区或全机同名进程
                    string exeFull;
                    try { exeFull = Path.GetFullPath(path); } catch { continue; }
                    // Root ends with a separator, so a target of D:\Zone1 matches
                    // D:\Zone1\M2Server.exe but not D:\Zone10\M2Server.exe; processes belonging to
                    // other zones are left alone.
                    if (!exeFull.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    p.Kill();
                    if (log != null) log("已停止: " + p.ProcessName + " - " + exeFull);
                    killed++;
                }
                catch { }
                finally { p.Dispose(); }
            }
            // Returns Ok even when nothing was killed; only the message differs.
            return new Result { Ok = true, Message = killed > 0 ? String.Format("已停止 {0} 个进程", killed) : "未发现匹配进程" };
        }

        /* 清理目标目录：Windows 下直接删除会被占用文件挡住导致覆盖成半成品，
           所以「覆盖」要先把原目录改名保留，等复制成功后再删除。
           keptPath = 改名保留的旧目录（无需清理时为 null）。 */
        public static Result ClearDirectory(string path, Action<string> log = null)
        {
            // The renamed directory's path is discarded here, so the old copy stays on disk with
            // nothing to delete or restore it.
            return ClearDirectory(path, out _, log);
        }

        public static Result ClearDirectory(string path, out string keptPath, Action<string> log = null)
        {
            keptPath = null;
            // A missing directory is a success with keptPath null, which makes later FinalizeClear
            // and RestoreCleared calls no-ops.
            if (!Directory.Exists(path)) return new Result { Ok = true, Message = "目录不存在" };
            try
            {
                string trimmed = path.TrimEnd('\\', '/');
                // The sibling name is the original path plus ".old-" and a 14-digit local
                // timestamp. If that name exists, "_1", "_2" and so on are appended until a free
                // name is found.
                string retired = trimmed + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                int n = 0;
                while (Directory.Exists(retired)) { retired = trimmed + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + (++n); }
                // If the move fails, keptPath stays null and a failed Result is returned, so Run
                // stops before copying anything.
                Directory.Move(path, retired);
                keptPath = retired;
                if (log != null) log("原目录已改名保留（复制成功后再删除）: " + Path.GetFileName(retired));
                return new Result { Ok = true, Message = "已让位" };
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// Writes a tab-separated table: a fixed header row followed by one row per job, in UTF-8.
        /// </summary>
        public static void ExportPlan(string file, IEnumerable<KaiquJob> jobs)
        {
            List<string> lines = new List<string> { "区名\t目录\t引擎\t服务器IP\t登录端口" };
            lines.AddRange(jobs.Select(j => String.Format("{0}\t{1}\t{2}\t{3}\t{4}", j.ZoneName, j.TargetDir, j.Engine, j.ServerIp, j.LoginListPort)));
            Net35.WriteAllLines(file, lines, Encoding.UTF8);
        }

        private static Result Fail(string msg)
        {
            return new Result { Ok = false, Message = msg };
        }

        /// <summary>
        /// Checks the root folder first and searches the whole tree only when the root has no
        /// match. Any enumeration error gives null.
        /// </summary>
        private static string FindExe(string root, string name)
        {
            try
            {
                // 先只搜根目录，根目录没有才走整棵树递归
                return Directory.GetFiles(root, name, SearchOption.TopDirectoryOnly).FirstOrDefault()
                    ?? Directory.GetFiles(root, name, SearchOption.AllDirectories).FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// Win32 call: the new link name comes first and the existing file second. It returns false
        /// rather than throwing on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// Directories are recreated first and files second. The count of written files is
        /// returned, copies plus hard links.
        /// </summary>
        private static int CopyDirectory(string src, string dst, Action<string> log, bool hardLinkResources = true, Action<int, int, string> progress = null)
        {
            int copied = 0;
            int linked = 0;
            Directory.CreateDirectory(dst);
            foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(MapPath(d, src, dst));
            }
            string[] files = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
            int total = files.Length;
            int done = 0;
            foreach (string file in files)
            {
                string target = MapPath(file, src, dst);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                bool hardLinked = false;
                // 只读的资源文件（地图、素材、声音等）走 NTFS 硬链接：同卷省空间且开区快；失败时退回普通复制。
                // 配置文件下一步要改、数据库等运行中会写，都必须真拷贝，不能与模板和别的区共用。
                if (hardLinkResources && LfKaiquService.SkipResourceExts.Contains(Path.GetExtension(file)))
                {
                    // CreateHardLink returns false across volumes or on non-NTFS targets; the file
                    // is then copied, and "copied" counts those fallbacks as well as every other file.
                    try { hardLinked = CreateHardLink(target, file, IntPtr.Zero); }
                    catch { hardLinked = false; }
                    // A hard link also fails when the target file already exists, and then
                    // File.Copy with overwrite takes over.
                    if (hardLinked) { linked++; done++; }
                    else { File.Copy(file, target, true); copied++; done++; }
                }
                else { File.Copy(file, target, true); copied++; done++; }
                // Progress fires every 100 files and once at the end. With 250 files it reports
                // 100, 200 and 250.
                if (done % 100 == 0 || done == total)
                    if (progress != null) progress(done, total, "复制");
            }
            if (log != null) log(String.Format("复制 {0} 个（配置与数据），硬链接 {1} 个（资源）", copied, linked));
            return copied + linked;
        }

        /// <summary>
        /// Relies on the path beginning with src exactly as passed, which holds for paths returned
        /// by Directory.GetFiles on src. For src "D:\T", file "D:\T\Mir200\a.ini" with dst "E:\Z1"
        /// becomes "E:\Z1\Mir200\a.ini".
        /// </summary>
        private static string MapPath(string path, string src, string dst)
        {
            string rel = path.Substring(src.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
            return Net35.Combine(dst, rel);
        }

        /// <summary>
        /// Each config file goes through four rewrite stages in order: template paths, path-valued
        /// keys, addresses and names, then ports. A file is backed up and written once, only if its
        /// final text differs. The path stage must come first, because the key stage leaves values
        /// already under the target alone.
        /// </summary>
        private static PatchReport PatchEngineConfig(KaiquJob job, string templateDir, Dictionary<int, int> portMap, int targetLoginPort, Action<string> log, Action<int, int, string> progress = null)
        {
            PatchReport report = new PatchReport();
            string srcNorm = Path.GetFullPath(templateDir).TrimEnd('\\');
            string tgtNorm = Path.GetFullPath(job.TargetDir).TrimEnd('\\');
            // One timestamped backup folder per run, inside the new zone itself.
            string backupRoot = Net35.Combine(job.TargetDir, BackupDirName, DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            // Picks files whose lower-cased extension IsConfigExt accepts, whose path does not
            // contain BackupDirName, and which IsLikelyBinary does not flag.
            List<string> files = Directory.GetFiles(job.TargetDir, "*.*", SearchOption.AllDirectories)
                .Where(f => KaiquPortService.IsConfigExt(Path.GetExtension(f).ToLowerInvariant())
                          && f.IndexOf(BackupDirName, StringComparison.OrdinalIgnoreCase) < 0
                          && !TextEncodingService.IsLikelyBinary(f, 4096)).ToList();
            int total = files.Count;
            int done = 0;

            foreach (string file in files)
            {
                try
                {
                    // Both counters advance before any read, so files that later throw are still
                    // counted as scanned and progress keeps moving.
                    report.Scanned++;
                    done++;
                    // The detected encoding is handed back to WriteAllText when the file is saved.
                    var encoding = TextEncodingService.DetectEncoding(file);
                    string original = TextEncodingService.ReadAllText(file);
                    string text = original;
                    string fileName = Path.GetFileName(file);

                    // ① 路径：模板根目录下的所有字面量与变体
                    string beforePaths = text;
                    text = ReplacePathVariants(text, srcNorm, tgtNorm);
                    // CountDifference yields 0 or 1 per stage, so these counters count files, not
                    // replacements. A file changed by both path stages adds 2 to PathChanges.
                    report.PathChanges += CountDifference(beforePaths, text);

                    // ② 路径：服务端路径键的跨盘绝对值 → 按是否真实存在变成「指向新目录」或「保持原值」
                    string beforeServerKeys = text;
                    text = ApplyServerPathKeys(text, tgtNorm);
                    report.PathChanges += CountDifference(beforeServerKeys, text);

                    // ③ IP / 服务器名
                    string beforeNames = text;
                    text = Regex.Replace(text, @"\b127\.0\.0\.1\b", job.ServerIp);
                    text = Regex.Replace(text, @"\blocalhost\b", job.ServerIp, RegexOptions.IgnoreCase);
                    text = ApplyZoneName(text, job.ZoneName);
                    text = PatchEngineSpecificIp(text, job.ServerIp, job.Engine, fileName);
                    report.OtherChanges += CountDifference(beforeNames, text);

                    // ④ 端口：旧端口 → 新端口
                    string beforePorts = text;
                    // Port numbers are rewritten after the address stage, so the map sees text
                    // whose IPs are already replaced.
                    KaiquPortService.ApplyPortMapToText(ref text, portMap);
                    text = ForceLoginListPortField(text, targetLoginPort);
                    text = PatchEngineSpecificPorts(text, job.Engine, fileName);
                    report.PortChanges += CountDifference(beforePorts, text);

                    // Unchanged files are neither backed up nor rewritten.
                    if (!String.Equals(text, original, StringComparison.Ordinal))
                    {
                        // The backup is taken before the write, so the .bak always holds the text
                        // as copied from the template.
                        BackupConfig(file, job.TargetDir, backupRoot);
                        TextEncodingService.WriteAllText(file, text, encoding);
                        report.Modified++;
                        if ((report.Modified % 100) == 0) log?.Invoke(String.Format("已修改配置 {0} 个…", report.Modified));
                    }
                }
                catch (Exception ex) { log?.Invoke("配置跳过: " + file + " - " + ex.Message); }
                if ((done % 50) == 0 || done == total) progress?.Invoke(done, total, "修改配置");
            }
            return report;
        }

        // 按引擎只改特定地址键中的 IP
        private static string PatchEngineSpecificIp(string text, string serverIp, string engine, string fileName)
        {
            if (engine.Contains("996PC") || engine.Contains("996"))
            {
                // 996PC: 只处理明确的地址键
                text = Regex.Replace(text, @"(?i)(DBAddr|GateAddr|LogAddr|LoginAddr|CenterAddr)\s*[=:]\s*\d+\.\d+\.\d+\.\d+",
                    m => Regex.Replace(m.Value, @"\d+\.\d+\.\d+\.\d+", serverIp));
            }
            if (engine.Contains("HGE"))
            {
                // Same rewrite for keys with the HGE prefix, such as HGEDBAddr.
                text = Regex.Replace(text, @"(?i)(HGE(?:Addr|GateAddr|DBAddr|LogAddr))\s*[=:]\s*\d+\.\d+\.\d+\.\d+",
                    m => Regex.Replace(m.Value, @"\d+\.\d+\.\d+\.\d+", serverIp));
            }
            if (engine.Contains("BLUE") || engine.Contains("Blue"))
            {
                // Same rewrite for keys starting with Blue or Legend and ending in Addr or
                // GateAddr.
                text = Regex.Replace(text, @"(?i)(Blue(?:Addr|GateAddr)|Legend(?:Addr|GateAddr))\s*[=:]\s*\d+\.\d+\.\d+\.\d+",
                    m => Regex.Replace(m.Value, @"\d+\.\d+\.\d+\.\d+", serverIp));
            }
            return text;
        }

        private static string PatchEngineSpecificPorts(string text, string engine, string fileName)
        {
            return text;
        }

        /// <summary>
        /// Returns 1 for any change and 0 for none; it does not measure how many edits were made.
        /// </summary>
        private static int CountDifference(string before, string after)
        {
            return String.Equals(before, after, StringComparison.Ordinal) ? 0 : 1;
        }

        private static string ForceLoginListPortField(string text, int loginPort)
        {
            string keyPattern = "LoginListPort|LoginPort";
            // Only lines whose value is exactly 4 or 5 digits, optionally followed by a ; or #
            // comment, are rewritten. Indentation, separator and comment are kept, so "LoginPort =
            // 7000 ;main" becomes "LoginPort = 7100 ;main" for 7100.
            return Regex.Replace(text, @"(?im)^(\s*)(" + keyPattern + @")(\s*[=:]\s*)\d{4,5}(\s*(?:[;#].*)?)$", m => m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + loginPort.ToString() + m.Groups[4].Value);
        }

        private static string ReplacePathVariants(string text, string oldPath, string newPath)
        {
            // \\?\ / \??\ 是 NTFS 超长路径前缀
            string[][] pairs = new string[][] { new string[] { oldPath, newPath }, new string[] { oldPath.Replace('\\', '/'), newPath.Replace('\\', '/') }, new string[] { oldPath.Replace("\\", "\\\\"), newPath.Replace("\\", "\\\\") }, new string[] { "\\\\?\\" + oldPath, "\\\\?\\" + newPath }, new string[] { "\\??\\" + oldPath, "\\??\\" + newPath } };
            for (int i = 0; i < pairs.Length; i++)
            {
                string[] pair = pairs[i];
                // Regex.Escape makes the old path literal. Returning the new path from a delegate
                // keeps any "$" in it from being read as a substitution.
                text = Regex.Replace(text, Regex.Escape(pair[0]), delegate { return pair[1]; }, RegexOptions.IgnoreCase);
            }
            return text;
        }

        // 服务端路径键的绝对值若不在新区目录下：
        // 目录型键直接改为新区根目录；文件型/子目录型键在新区目录树中找得到才改，找不到就原封不动。
        private static string ApplyServerPathKeys(string text, string tgtNorm)
        {
            if (String.IsNullOrEmpty(text)) return text;
            // Works per key line and rewrites only group 4. Relative values, values already under
            // the target, unknown keys and values that cannot be located are all returned
            // unchanged.
            return IniKeyLine.Replace(text, delegate (Match m)
            {
                string key = m.Groups[2].Value;
                string oldVal = m.Groups[4].Value;
                string cleanOld = oldVal.Trim().Trim('"');
                if (!IsAbsolutePath(cleanOld)) return m.Value;
                if (cleanOld.StartsWith(tgtNorm, StringComparison.OrdinalIgnoreCase)) return m.Value;

                string replacement;
                if (KeyIn(key, RootDirKeys))
                {
                    // Directory keys are pointed at the new root without checking what lies under
                    // it.
                    replacement = tgtNorm + "\\";
                }
                else if (KeyIn(key, FilePathKeys))
                {
                    // For example, "DBPath=C:\Old\DB\Hero.DB" becomes the first Hero.DB found
                    // under the new root, or stays as is when there is none.
                    replacement = LocateFile(tgtNorm, cleanOld);
                }
                else if (KeyIn(key, SubDirKeys))
                {
                    replacement = LocateSubDir(tgtNorm, cleanOld);
                }
                else
                {
                    return m.Value;
                }
                if (String.IsNullOrEmpty(replacement)) return m.Value;
                // The trimmed value differs from cleanOld only when quotes were stripped, so a
                // quoted original gets a quoted replacement.
                string q = (cleanOld != oldVal.Trim()) ? "\"" : "";
                return m.Groups[1].Value + key + m.Groups[3].Value + q + replacement + q;
            });
        }

        private static bool KeyIn(string key, string[] keys)
        {
            // Comparison is exact apart from case and surrounding whitespace; a key must equal a
            // table entry, not merely contain one.
            foreach (string k in keys) if (String.Equals(k, key.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool IsAbsolutePath(string v)
        {
            // Accepts a UNC prefix or a letter, colon and separator. "C:" and "C:foo" are not
            // treated as absolute.
            if (String.IsNullOrEmpty(v) || v.Length < 3) return false;
            if (v.StartsWith(@"\\", StringComparison.Ordinal)) return true;            // UNC
            return Char.IsLetter(v[0]) && v[1] == ':' && (v[2] == '\\' || v[2] == '/'); // X:\
        }

        // 在新区目录树里按文件名找这个文件；找不到返回 null（保持原值不动）
        private static string LocateFile(string root, string oldValue)
        {
            // Only the last path segment is used. A value ending in a separator is trimmed first,
            // so "C:\a\b\" looks for "b".
            string fileName = oldValue.TrimEnd('\\', '/');
            int cut = fileName.LastIndexOfAny(new[] { '\\', '/' });
            fileName = cut >= 0 ? fileName.Substring(cut + 1) : fileName;
            if (fileName.Length == 0) return null;
            try
            {
                // A file directly under the root wins. Otherwise the first match in recursive
                // enumeration order is returned.
                string direct = Net35.Combine(root, fileName);
                if (File.Exists(direct)) return direct;
                foreach (string f in Directory.GetFiles(root, fileName, SearchOption.AllDirectories))
                {
                    return f;
                }
            }
            catch { }
            return null;
        }

        // 用「新区根目录 + 旧值末几级子路径」找这个子目录或文件，找到才改写
        private static string LocateSubDir(string root, string oldValue)
        {
            // Tries ever shorter tails of the old value, longest first, skipping the drive part.
            // "C:\Old\Srv\Mir200\Envir" tries root\Old\Srv\Mir200\Envir, then
            // root\Srv\Mir200\Envir, root\Mir200\Envir and root\Envir. A one-part value tries
            // nothing and returns null.
            string[] parts = oldValue.TrimEnd('\\', '/').Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int skip = 1; skip < parts.Length; skip++)
            {
                string sub = string.Join("\\", parts, skip, parts.Length - skip);
                string candidate = Net35.Combine(root, sub);
                try { if (Directory.Exists(candidate) || File.Exists(candidate)) return candidate; } catch { }
            }
            return null;
        }

        // 统计有多少服务端路径键仍指向新区目录之外（提醒人工核对）
        private static int CountStalePathKeys(string root, string tgtNorm)
        {
            // Uses the same key tables and absolute-path test as ApplyServerPathKeys. Each
            // remaining key occurrence counts, even several in one file.
            int count = 0;
            foreach (string file in SafeFiles(root, "*.*"))
            {
                if (!KaiquPortService.IsConfigExt(Path.GetExtension(file))) continue;
                if (TextEncodingService.IsLikelyBinary(file, 4096)) continue;
                try
                {
                    string text = TextEncodingService.ReadAllText(file);
                    foreach (Match m in IniKeyLine.Matches(text))
                    {
                        string key = m.Groups[2].Value;
                        if (!KeyIn(key, RootDirKeys) && !KeyIn(key, FilePathKeys) && !KeyIn(key, SubDirKeys)) continue;
                        string v = m.Groups[4].Value.Trim().Trim('"');
                        if (IsAbsolutePath(v) && !v.StartsWith(tgtNorm, StringComparison.OrdinalIgnoreCase)) count++;
                    }
                }
                catch { }
            }
            return count;
        }
        private static string ApplyZoneName(string text, string zoneName)
        {
            // Keys are matched case-insensitively and unanchored, so a longer key that merely
            // contains one of these also matches. Everything after the separator to the end of the
            // line becomes the zone name, so "ServerName=Old S1" becomes "ServerName=" plus
            // zoneName.
            string namePattern = "ServerName|GameName|GameServerName|服务器名|游戏名|区名|Title|Caption|ServerTitle|ServerCaption|GameCaption";
            text = Regex.Replace(text, "((" + namePattern + ")\\s*[=:]\\s*).+", "${1}" + zoneName, RegexOptions.IgnoreCase);
            // This variant also accepts the full-width colon as a separator.
            text = Regex.Replace(text, "(服务器名称\\s*[=:：]\\s*).+", "${1}" + zoneName, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "(?i)(server\\.(?:title|name|caption)\\s*[=:]\\s*).+", "${1}" + zoneName);
            text = Regex.Replace(text, "(?i)(HGEServerName\\s*[=:]\\s*).+", "${1}" + zoneName);
            text = Regex.Replace(text, "(?i)((?:Blue|Legend)(?:Server)?Name\\s*[=:]\\s*).+", "${1}" + zoneName);
            return text;
        }

        private static void BackupConfig(string file, string root, string backupRoot)
        {
            // Mirrors the file's path relative to the zone root under backupRoot with ".bak"
            // appended, so "Mir200\!Setup.txt" is saved as "Mir200\!Setup.txt.bak".
            string rel = file.Substring(root.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
            string dst = Net35.Combine(backupRoot, rel + ".bak");
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            // An existing backup is never overwritten, so the first saved text of a file is kept.
            if (!File.Exists(dst)) File.Copy(file, dst, true);
        }

        /// <summary>
        /// Counts files, not occurrences, that still contain the old root in backslash or
        /// forward-slash form. Enumeration errors are not caught here; inside Run they reach the
        /// catch that calls RestoreCleared.
        /// </summary>
        private static int CountPathResidual(string root, string oldPath)
        {
            string slash = oldPath.Replace('\\', '/');
            int n = 0;
            foreach (string file in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
            {
                if (!KaiquPortService.IsConfigExt(Path.GetExtension(file))) continue;
                if (TextEncodingService.IsLikelyBinary(file, 4096)) continue;
                try
                {
                    string t = TextEncodingService.ReadAllText(file);
                    if (t.IndexOf(oldPath, StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf(slash, StringComparison.OrdinalIgnoreCase) >= 0) n++;
                }
                catch { }
            }
            return n;
        }

        private static int CountLoopback(string root)
        {
            int n = 0;
            foreach (string file in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
            {
                if (!KaiquPortService.IsConfigExt(Path.GetExtension(file))) continue;
                if (TextEncodingService.IsLikelyBinary(file, 4096)) continue;
                try
                {
                    string t = TextEncodingService.ReadAllText(file);
                    if (t.IndexOf("127.0.0.1", StringComparison.OrdinalIgnoreCase) >= 0) n++;
                }
                catch { }
            }
            return n;
        }

        /// <summary>
        /// Any exception during the recursive listing yields an empty sequence for the whole tree,
        /// not a partial list.
        /// </summary>
        private static IEnumerable<string> SafeFiles(string root, string pattern)
        {
            try { return Directory.GetFiles(root, pattern, SearchOption.AllDirectories); }
            catch { return Enumerable.Empty<string>(); }
        }

        /// <summary>
        /// Same all-or-nothing behaviour as SafeFiles, for folders.
        /// </summary>
        private static IEnumerable<string> SafeDirs(string root)
        {
            try { return Directory.GetDirectories(root, "*", SearchOption.AllDirectories); }
            catch { return Enumerable.Empty<string>(); }
        }

        /// <summary>
        /// Per-run counters: files attempted, files written, and per-stage counts of files each
        /// stage changed.
        /// </summary>
        private sealed class PatchReport { public int Scanned; public int Modified; public int PathChanges; public int PortChanges; public int OtherChanges; }
    }
}
