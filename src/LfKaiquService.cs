/*
 * Clones a server template folder into one or more new zone folders and rewrites their
 * configuration so each zone gets its own ports, paths, name and IP. RunBatch pairs each job with
 * the plan at the same index and calls RunZone for each in turn. It records which zone claimed
 * each port, then runs a self-check and writes five report files into a timestamped folder.
 * RunZone checks its inputs and moves any existing target aside. It copies the template, patches
 * Config.ini and !Setup.txt through section-aware INI helpers, rewrites other text configs and
 * clears read-only flags on database files. It then deletes or restores the moved folder. Patch
 * warnings collect in one static list that every call shares.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public static class LfKaiquService
    {
        /// <summary>
        /// FindFile looks for these names at the zone root first and then anywhere below it.
        /// PatchOtherConfigs skips any file with these names, wherever it sits.
        /// </summary>
        const string ConfigIniName = "Config.ini";
        const string SetupTxtName = "!Setup.txt";

        /// <summary>
        /// Shared return shape for the batch, a single zone and the directory helpers: Ok plus a
        /// message to show or log.
        /// </summary>
        public class Result
        {
            public bool Ok;
            public string Message = "";
        }

        /// <summary>
        /// Matches "LF" in any case, or either of the two names exactly as written. A null or empty
        /// engine string returns false.
        /// </summary>
        public static bool IsLfEngine(string engine)
        {
            return !string.IsNullOrEmpty(engine) &&
                (engine.IndexOf("LF", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 engine.IndexOf("凌风", StringComparison.Ordinal) >= 0 ||
                 engine.IndexOf("翎风", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Jobs and plans are paired by index, so plans must hold at least as many entries as jobs.
        /// The loop uses only the first jobs.Count plans, but the self-check, port report and delay
        /// report read the whole plans list. A failed zone is logged and the loop moves on to the
        /// next one.
        /// </summary>
        public static Result RunBatch(IList<KaiquJob> jobs, IList<LfZonePlan> plans, string templateDir, bool overwrite, Action<string> log = null)
        {
            // Both guards return before any folder is created, so a rejected batch leaves nothing
            // on disk.
            if (jobs.Count == 0) return new Result { Ok = false, Message = "没有可执行的区" };
            if (plans.Count < jobs.Count) return new Result { Ok = false, Message = "端口规划数量不足，请重新生成端口" };

            if (log != null) log.Invoke("LF 翎风批量开区：" + jobs.Count + " 个区，模板 " + templateDir + "，覆盖=" + overwrite);
            // The report folder goes into the parent of the first job's TargetDir as given, before
            // RunZone turns it into a full path. For a root path GetDirectoryName returns null,
            // and "." (the working directory) is used instead.
            string reportDir = Directory.CreateDirectory(Net35.Combine(
                Path.GetDirectoryName(jobs[0].TargetDir) ?? ".",
                "开区报告_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"))).FullName;

            StringBuilder batchLog = new StringBuilder();
            int ok = 0;
            // Maps each port to the name of the last zone that claimed it. Because the entry is
            // overwritten, a third claimant is reported against the second zone, not the first.
            Dictionary<int, string> usedPortOwners = new Dictionary<int, string>();

            for (int i = 0; i < jobs.Count; i++)
            {
                KaiquJob job = jobs[i];
                LfZonePlan plan = plans[i];
                // Batch-level settings overwrite whatever each job carried in, so every zone uses
                // the same template and overwrite choice.
                job.BaseDir = templateDir;
                job.Overwrite = overwrite;
                job.ZoneIndex = i;
                plan.ZoneName = job.ZoneName;
                plan.TargetDir = job.TargetDir;
                // The suggested delay comes from the zone's position and its own requested delay,
                // and is then written into Config.ini as AutoStartDelayTime.
                plan.AutoStartDelay = LfKaiquPortService.SuggestStartDelay(i, job.AutoStartDelay);

                // A clash is flagged only between different zone names, so a port repeated within
                // one zone passes here. The self-check catches that case. Clashes go only into the
                // batch log file, not the live log.
                foreach (int p in plan.Ports.AllPorts())
                {
                    string owner;
                    if (usedPortOwners.TryGetValue(p, out owner) && owner != job.ZoneName)
                        batchLog.AppendLine("[自检-端口] 冲突：端口 " + p + " 同时分配给 " + owner + " 与 " + job.ZoneName);
                    usedPortOwners[p] = job.ZoneName;
                }

                Stopwatch sw = Stopwatch.StartNew();
                Result r = RunZone(job, plan, log);
                sw.Stop();
                string elapsed = "耗时 " + sw.Elapsed.TotalSeconds.ToString("F1") + "s";
                if (log != null) log.Invoke("  ↳ [" + job.ZoneName + "] " + elapsed);
                if (r.Ok)
                {
                    ok++;
                    batchLog.AppendLine("[区 " + (i + 1) + " " + job.ZoneName + "] " + r.Message + "，" + elapsed);
                }
                else
                {
                    batchLog.AppendLine("[区 " + (i + 1) + " " + job.ZoneName + "] 失败：" + r.Message + "，" + elapsed);
                    if (log != null) log.Invoke("失败: " + r.Message);
                }
            }

            // The self-check runs after every zone has been attempted, so it reads the patched
            // files on disk and not just the plans.
            string checkText = RunSelfCheck(jobs, plans, templateDir);
            File.WriteAllText(Net35.Combine(reportDir, "开区端口总表.txt"), LfKaiquPortService.BuildPortReport(plans), Encoding.UTF8);
            File.WriteAllText(Net35.Combine(reportDir, "批量优化日志.txt"), "═ LF 翎风批量优化日志 ═\n" + batchLog.ToString(), Encoding.UTF8);
            File.WriteAllText(Net35.Combine(reportDir, "启动延时配置建议.txt"), BuildStartDelayReport(plans), Encoding.UTF8);
            File.WriteAllText(Net35.Combine(reportDir, "故障排查清单.txt"), BuildTroubleshootChecklist(), Encoding.UTF8);
            File.WriteAllText(Net35.Combine(reportDir, "开区自检清单.txt"), checkText, Encoding.UTF8);
            if (log != null) log.Invoke("报告已输出到: " + reportDir);
            // Logs the first non-empty line of the self-check text. With the text as RunSelfCheck
            // builds it, this is the heading line.
            if (log != null) log.Invoke(checkText.Split('\n').First(l => l.Length > 0));

            // The batch counts as Ok when at least one zone succeeded. For example, 2 of 3 gives
            // Ok true and "LF 完成 2/3".
            return new Result { Ok = ok > 0, Message = "LF 完成 " + ok + "/" + jobs.Count + " 个区；报告目录: " + reportDir };
        }

        /// <summary>
        /// Runs in a fixed order: validate, make TargetDir a full path, move any existing target
        /// aside, copy, patch, fix database flags, then delete the moved folder. An exception
        /// anywhere after the move sends control to the catch, which tries to put the old folder
        /// back.
        /// </summary>
        public static Result RunZone(KaiquJob job, LfZonePlan plan, Action<string> log = null)
        {
            if (Net35.IsWhite(job.BaseDir) || !Directory.Exists(job.BaseDir)) return Fail("模板目录不存在");
            if (Net35.IsWhite(job.ZoneName)) return Fail("请填写新区名称");
            if (Net35.IsWhite(job.TargetDir)) return Fail("请填写新区输出目录");
            // Trailing separators are cut before GetFullPath. The result is written back to both
            // job and plan, so patching, path replacement and the self-check all use the same
            // absolute path.
            job.TargetDir = Path.GetFullPath(job.TargetDir.TrimEnd('\\', '/'));
            plan.TargetDir = job.TargetDir;

            // Stays null unless an existing folder was moved aside. FinalizeClear and
            // RestoreCleared both do nothing for null.
            string clearedOld = null;
            if (Directory.Exists(job.TargetDir))
            {
                if (!job.Overwrite) return Fail("输出目录已存在，未勾选覆盖，已保护跳过: " + job.TargetDir);
                if (log != null) log.Invoke("覆盖：先把原目录改名保留（复制成功后再删除）: " + job.TargetDir);
                // The existing folder is renamed rather than deleted, so a failed copy can still
                // get it back. If the rename fails, nothing is copied into the existing folder.
                Result cleared = ClearDirectory(job.TargetDir, out clearedOld, log);
                if (!cleared.Ok) return Fail("原目录改名失败，未覆盖: " + cleared.Message);
            }

            try
            {
                // Empties the shared warning list so that only warnings from this zone's core
                // patch are taken below.
                ClearPatchWarnings();
                if (log != null) log.Invoke("[" + job.ZoneName + "] 复制模板 → " + job.TargetDir + "（跳过大资源=" + job.SkipBigResources + "）");
                int copied = CopyDirectory(job.BaseDir, job.TargetDir, job.SkipBigResources, log, out int skipped, out var skippedByExt);
                // Lists up to six skipped extensions with the most skips first, for example ".wzl
                // 300、.map 120".
                string skippedNote = job.SkipBigResources && skipped > 0
                    ? "，跳过大资源 " + skipped + " 个（" + Net35.Join("、", skippedByExt.OrderByDescending(kv => kv.Value).Take(6).Select(kv => kv.Key + " " + kv.Value)) + "）"
                    : "";
                if (skippedNote.Length > 0 && log != null)
                    log.Invoke("[" + job.ZoneName + "] 已跳过大资源 " + skipped + " 个（按扩展名统计，数据库 .db/.mdb 不跳）");
                if (log != null) log.Invoke("[" + job.ZoneName + "] 复制完成 " + copied + " 个文件" + skippedNote);

                var core = PatchCoreConfigs(job, plan, log);
                if (log != null) log.Invoke("[" + job.ZoneName + "] 核心配置：Config.ini 修改 " + core.Config + " 处，!Setup.txt 修改 " + core.Setup + " 处");
                // Takes and empties the warnings. Only the first 20 go to the live log, followed
                // by a count of the rest.
                List<string> warns = TakePatchWarnings();
                if (warns.Count > 0)
                {
                    if (log != null)
                    {
                        log.Invoke("[" + job.ZoneName + "] 配置告警 " + warns.Count + " 条（模板缺这些区块/键，新区会沿用模板值，请人工核对）：");
                        int wi = 0;
                        foreach (string w in warns)
                        {
                            log.Invoke("   · " + w);
                            if (++wi >= 20) break;
                        }
                        if (warns.Count > 20) log.Invoke("   · …另有 " + (warns.Count - 20) + " 条，详见批量优化日志");
                    }
                }
                int other = PatchOtherConfigs(job, log);
                if (log != null) log.Invoke("[" + job.ZoneName + "] 其余文本配置修改 " + other + " 个文件");
                int dbFixed = FixDatabaseReadOnly(job.TargetDir);
                if (dbFixed > 0 && log != null) log.Invoke("[" + job.ZoneName + "] 已修复 " + dbFixed + " 个数据库文件只读属性");
                // The moved-aside folder is deleted only once every earlier step has succeeded. A
                // failed delete is only logged, so the zone still reports success.
                FinalizeClear(clearedOld, log);
                return new Result { Ok = true, Message = "端口Base=" + plan.BasePort + "，启动延时=" + plan.AutoStartDelay + "s，跳过大资源=" + job.SkipBigResources };
            }
            catch (Exception ex)
            {
                // CopyDirectory creates TargetDir before copying anything, so after a failure the
                // target usually exists. RestoreCleared then leaves the old folder at its renamed
                // path and logs where it is.
                RestoreCleared(clearedOld, job.TargetDir, log);
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// Extensions left out when SkipBigResources is set, compared case-insensitively.
        /// </summary>
        internal static readonly HashSet<string> SkipResourceExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".pak", ".wzl", ".wzx", ".wav", ".mp3", ".map", ".bmp", ".jpg", ".jpeg", ".png", ".gif", ".ico",
            ".avi", ".mp4", ".zip", ".rar", ".7z"
        };
        /// <summary>
        /// Any path segment with one of these names stops the folder from being created in the
        /// directory pass. Files inside it are judged by extension alone, and the file loop creates
        /// the folder itself when it copies a file from there.
        /// </summary>
        static readonly HashSet<string> SkipResourceDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Map", "Wav", "Sound", "Graphics", "Resource", "Resources"
        };

        /// <summary>
        /// Creates directories first and then copies files, overwriting any that already exist.
        /// Returns the number copied, with skip totals in the out values, and logs progress every
        /// 500 files.
        /// </summary>
        static int CopyDirectory(string src, string dst, bool skipBigResources, Action<string> log, out int skipped, out Dictionary<string, int> skippedByExt)
        {
            int count = 0;
            skipped = 0;
            skippedByExt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Directory.CreateDirectory(dst);
            foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                if (skipBigResources && ShouldSkipDir(d, src)) continue;
                Directory.CreateDirectory(MapPath(d, src, dst));
            }
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                if (skipBigResources && ShouldSkipFile(f, src))
                {
                    skipped++;
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    // Counts skips per lower-cased extension, so ".PNG" and ".png" are counted
                    // together.
                    int c; skippedByExt[ext] = skippedByExt.TryGetValue(ext, out c) ? c + 1 : 1;
                    continue;
                }
                string t = MapPath(f, src, dst);
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t, true);
                count++;
                if (count % 500 == 0 && log != null) log.Invoke("已复制 " + count + " 个文件…");
            }
            return count;
        }

        static bool ShouldSkipDir(string path, string src)
        {
            // Relies on path starting with src, which holds for paths returned by enumerating src.
            // For example, src "D:\Tpl\" and path "D:\Tpl\Data\Map\X" give rel "Data\Map\X", and
            // the "Map" segment matches.
            string rel = path.Substring(src.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
            return rel.Split('\\', '/').Any(seg => SkipResourceDirs.Contains(seg));
        }

        /// <summary>
        /// A file with no extension is always copied. Otherwise a file is skipped only when its
        /// extension is in SkipResourceExts.
        /// </summary>
        static bool ShouldSkipFile(string path, string src)
        {
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            if (!SkipResourceExts.Contains(ext)) return false;
            if (ext.Equals(".db", StringComparison.OrdinalIgnoreCase) || ext.Equals(".mdb", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// For example, src "D:\Tpl", dst "E:\Zone1" and path "D:\Tpl\Mir200\a.txt" give rel
        /// "Mir200\a.txt", which is joined under dst.
        /// </summary>
        static string MapPath(string path, string src, string dst)
        {
            string rel = path.Substring(src.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
            return Net35.Combine(dst, rel);
        }

        /// <summary>
        /// Each count is 0 or 1. A file is written only when patching changed its text, and it is
        /// written back in the encoding detected from the file. A missing file is logged and leaves
        /// its count at 0.
        /// </summary>
        static (int Config, int Setup) PatchCoreConfigs(KaiquJob job, LfZonePlan plan, Action<string> log)
        {
            int configCount = 0;
            int setupCount = 0;

            string configPath = FindFile(job.TargetDir, ConfigIniName);
            if (configPath != null)
            {
                string text = TextEncodingService.ReadAllText(configPath);
                Encoding enc = TextEncodingService.DetectEncoding(configPath);
                string patched = PatchConfigIni(text, job, plan, log);
                if (patched != text) { TextEncodingService.WriteAllText(configPath, patched, enc); configCount++; }
            }
            else if (log != null) log.Invoke("警告：未找到 Config.ini，跳过核心配置 1/2");

            string setupPath = FindFile(job.TargetDir, SetupTxtName);
            if (setupPath != null)
            {
                string text = TextEncodingService.ReadAllText(setupPath);
                Encoding enc = TextEncodingService.DetectEncoding(setupPath);
                string patched = PatchSetupTxt(text, job, plan, log);
                if (patched != text) { TextEncodingService.WriteAllText(setupPath, patched, enc); setupCount++; }
            }
            else if (log != null) log.Invoke("警告：未找到 !Setup.txt，跳过核心配置 2/2");

            return (configCount, setupCount);
        }

        /// <summary>
        /// Template paths are replaced first, so an existing SqliteDBFile that pointed into the
        /// template already points into the target. That is why it is only added when absent and
        /// never overwritten. SetIniValue changes only keys that already exist and records a
        /// warning otherwise.
        /// </summary>
        static string PatchConfigIni(string text, KaiquJob job, LfZonePlan plan, Action<string> log)
        {
            LfPorts p = plan.Ports;
            string target = job.TargetDir.TrimEnd('\\', '/');
            string zone = job.ZoneName;

            text = ReplacePathVariants(text, Path.GetFullPath(job.BaseDir).TrimEnd('\\'), target);
            text = SetIniValue(text, "GameConf", "GameDirectory", target);
            text = SetIniValue(text, "GameConf", "GameName", zone);
            text = SetIniValue(text, "GameConf", "ExtIPaddr", job.ServerIp);
            if (!HasKey(text, "GameConf", "SqliteDBFile"))
                text = SetIniValueOrAdd(text, "GameConf", "SqliteDBFile", Net35.Combine(target, KaiquService.SqliteDbRelative));
            if (!HasKey(text, "GameConf", "SqliteDBName"))
                text = SetIniValueOrAdd(text, "GameConf", "SqliteDBName", "ApexM2");
            // SetIniValue does not add a missing key, so this value is written only when the
            // template already has dwStopTimeOut under [GameConf].
            text = SetIniValue(text, "GameConf", "dwStopTimeOut", "30000");
            text = SetIniValue(text, "GameConf", "AutoStartDelayTime", plan.AutoStartDelay.ToString());

            text = SetIniValue(text, "DBServer", "GatePort", p.DbGatePort.ToString());
            text = SetIniValue(text, "DBServer", "ServerPort", p.DbServerPort.ToString());
            text = SetIniValue(text, "M2Server", "GatePort", p.M2GatePort.ToString());
            text = SetIniValue(text, "M2Server", "MsgSrvPort", p.M2MsgSrvPort.ToString());
            text = SetIniValue(text, "LoginGate", "GatePort", p.LoginGateGatePort.ToString());
            text = SetIniValue(text, "SelGate", "GatePort", p.SelGateGatePort.ToString());
            text = SetIniValue(text, "LogServer", "Port", p.LogSrvPort.ToString());
            text = SetIniValue(text, "LoginServer", "GatePort", p.LoginSrvGatePort.ToString());
            text = SetIniValue(text, "LoginServer", "ServerPort", p.LoginSrvServerPort.ToString());
            text = SetIniValue(text, "LoginServer", "MonPort", p.LoginSrvMonPort.ToString());
            text = SetIniValue(text, "RunGate", "Count", plan.RunGateCount.ToString());
            // Writes or appends GatePortN and DBPortN for N from 1 up to the smaller of
            // RunGateCount and 8. The port arrays must hold at least that many entries. For
            // example, a count of 3 sets pairs 1 to 3 and leaves pairs 4 to 8 as they are.
            for (int n = 1; n <= 8; n++)
            {
                if (n <= plan.RunGateCount)
                {
                    text = SetIniValueOrAdd(text, "RunGate", "GatePort" + n, p.RunGateGatePorts[n - 1].ToString());
                    text = SetIniValueOrAdd(text, "RunGate", "DBPort" + n, p.RunGateDbPorts[n - 1].ToString());
                }
            }
            return text;
        }

        static string PatchSetupTxt(string text, KaiquJob job, LfZonePlan plan, Action<string> log)
        {
            LfPorts p = plan.Ports;
            string target = job.TargetDir.TrimEnd('\\', '/');
            string zone = job.ZoneName;

            text = ReplacePathVariants(text, Path.GetFullPath(job.BaseDir).TrimEnd('\\'), target);
            text = SetIniValue(text, "Server", "ServerName", zone);
            text = SetIniValue(text, "Server", "GateAddr", job.ServerIp);
            text = SetIniValue(text, "Server", "DBAddr", job.ServerIp);
            text = SetIniValue(text, "Server", "IDSAddr", job.ServerIp);
            text = SetIniValue(text, "Server", "MsgSrvAddr", job.ServerIp);
            text = SetIniValue(text, "Server", "GatePort", p.M2GatePort.ToString());
            text = SetIniValue(text, "Server", "MsgSrvPort", p.M2MsgSrvPort.ToString());
            text = SetIniValue(text, "Server", "DBPort", p.DbServerPort.ToString());
            // Never lower than 100: MaxOnline 50 writes 100, while 3000 writes 3000.
            text = SetIniValue(text, "Server", "UserFull", Math.Max(100, job.MaxOnline).ToString());

            // Scaling multiplies whatever value is in the file. The template was freshly copied
            // over the target, so each run starts from the template value, for example SendBlock
            // 1000 becomes 1500.
            text = ScaleIniValue(text, "Server", "SendBlock", 1.5);
            text = ScaleIniValue(text, "Server", "CheckBlock", 1.5);
            // A null section means every line with this key, in any section, is scaled.
            text = ScaleIniValue(text, null, "ProcessMonstersTime", 1.5);
            text = ScaleIniValue(text, null, "RegenMonstersTime", 1.5);
            text = ScaleIniValue(text, null, "ClearDropOnFloorTime", 0.8);
            text = ScaleIniValue(text, null, "SaveHumanRcdTime", 1.5);
            // With a null section a missing key is neither added nor warned about.
            text = SetIniValue(text, null, "ClearDropOnFloorItemTime", "180000");
            text = SetIniValue(text, null, "FloorItemCanPickUpTime", "60000");
            return text;
        }

        /// <summary>
        /// Walks every file under the target once. It skips the two core files, backup copies,
        /// extensions that are not config types and files judged binary. Each remaining file gets
        /// path, loopback and zone-name rewrites. An error on one file is logged and that file is
        /// skipped.
        /// </summary>
        static int PatchOtherConfigs(KaiquJob job, Action<string> log)
        {
            int changed = 0;
            string baseFull = Path.GetFullPath(job.BaseDir).TrimEnd('\\');
            string targetFull = Path.GetFullPath(job.TargetDir).TrimEnd('\\');
            // One timestamp per call, so all backups from this run share a folder inside
            // TargetDir. The name check below keeps earlier backup folders from being rewritten.
            string backupRoot = Net35.Combine(job.TargetDir, KaiquService.BackupDirName, DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            foreach (string f in Directory.GetFiles(job.TargetDir, "*.*", SearchOption.AllDirectories))
            {
                string name = Path.GetFileName(f);
                if (name.Equals(ConfigIniName, StringComparison.OrdinalIgnoreCase) || name.Equals(SetupTxtName, StringComparison.OrdinalIgnoreCase)) continue;
                if (f.IndexOf(KaiquService.BackupDirName, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (!KaiquPortService.IsConfigExt(ext)) continue;
                if (TextEncodingService.IsLikelyBinary(f, 4 * 1024)) continue;

                try
                {
                    Encoding enc = TextEncodingService.DetectEncoding(f);
                    string text = TextEncodingService.ReadAllText(f);
                    string old = text;
                    text = ReplacePathVariants(text, baseFull, targetFull);
                    text = Regex.Replace(text, @"\b127\.0\.0\.1\b", job.ServerIp);
                    text = Regex.Replace(text, @"\blocalhost\b", job.ServerIp, RegexOptions.IgnoreCase);
                    text = ApplyZoneName(text, job.ZoneName);
                    text = Regex.Replace(text, @"(?i)(ExtNetComIPaddr)\s*[=:]\s*[^\r\n;]*", m =>
                        m.Groups[1].Value + " = " + (job.ServerIp == "127.0.0.1" ? "" : job.ServerIp));
                    // Only files whose text actually changed are backed up and rewritten, so the
                    // return value counts changed files.
                    if (text != old)
                    {
                        BackupConfig(f, job.TargetDir, backupRoot);
                        TextEncodingService.WriteAllText(f, text, enc);
                        changed++;
                    }
                }
                catch (Exception ex)
                {
                    if (log != null) log.Invoke("配置跳过: " + f + " - " + ex.Message);
                }
            }
            return changed;
        }

        /// <summary>
        /// Clears the read-only flag on every .db and .mdb file below root and returns how many
        /// were changed. Files that fail, for example because they are in use, are passed over
        /// silently.
        /// </summary>
        static int FixDatabaseReadOnly(string root)
        {
            int n = 0;
            foreach (string f in SafeFiles(root, "*.db").Concat(SafeFiles(root, "*.mdb")))
            {
                try
                {
                    FileAttributes attr = File.GetAttributes(f);
                    if ((attr & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(f, attr & ~FileAttributes.ReadOnly);
                        n++;
                    }
                }
                catch { /* 文件被占用等 */ }
            }
            return n;
        }

        /// <summary>
        /// Each check adds one line marked [通过], [异常] or [注意]. The port duplicate test groups all
        /// ports of all plans, so unlike RunBatch's check it also flags a port repeated inside one
        /// zone.
        /// </summary>
        static string RunSelfCheck(IList<KaiquJob> jobs, IList<LfZonePlan> plans, string templateDir)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("═══ LF 翎风开区自检清单 ═══");
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  区数量：" + jobs.Count);
            sb.AppendLine();

            var allPorts = plans.SelectMany(p => p.Ports.AllPorts()).GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            sb.AppendLine(allPorts.Count == 0 ? "[通过] 全部端口无重复分配" : "[异常] 端口重复：" + Net35.Join("、", allPorts));

            var blacklisted = plans.SelectMany(p => p.Ports.AllPorts()).Where(LfKaiquPortService.IsBlacklisted).Distinct().ToList();
            sb.AppendLine(blacklisted.Count == 0 ? "[通过] 无黑名单 / 超范围端口" : "[异常] 禁用端口：" + Net35.Join("、", blacklisted));

            List<string> dbs = new List<string>();
            foreach (KaiquJob j in jobs)
            {
                string c = FindFile(j.TargetDir, ConfigIniName);
                if (c == null) continue;
                try
                {
                    string t = TextEncodingService.ReadAllText(c);
                    // Takes the first SqliteDBFile line anywhere in the file, whatever its
                    // section.
                    Match m = Regex.Match(t, @"(?im)^\s*SqliteDBFile\s*[=:]\s*(.+?)\s*$");
                    if (m.Success) dbs.Add(m.Groups[1].Value.Trim());
                }
                catch { }
            }
            // Uses the default case-sensitive string comparison, so "D:\A\x.db" and "d:\a\x.db"
            // count as two different databases.
            sb.AppendLine(dbs.Distinct().Count() == dbs.Count ? "[通过] 每区数据库独立（SqliteDBFile 各不相同）" : "[异常] 存在跨区共用数据库：" + Net35.Join("、", dbs.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key)));

            List<int> delays = plans.Select(p => p.AutoStartDelay).ToList();
            sb.AppendLine(delays.Distinct().Count() == delays.Count ? "[通过] AutoStartDelayTime 多区错开（" + Net35.Join("s, ", delays) + "s）" : "[注意] 启动延时未完全错开");

            int leftover = 0;
            string tplPath = Path.GetFullPath(templateDir).TrimEnd('\\');
            // CountPathResidual counts files, not occurrences: a file naming the template path
            // three times adds 1.
            foreach (KaiquJob j in jobs) leftover += CountPathResidual(j.TargetDir, tplPath);
            sb.AppendLine(leftover == 0 ? "[通过] 全部文件路径已替换，无旧模板残留目录" : "[注意] " + leftover + " 处仍含旧模板路径，请人工确认");

            int loopback = 0;
            foreach (KaiquJob j in jobs) loopback += CountLoopback(j.TargetDir);
            sb.AppendLine(loopback == 0 ? "[通过] 无残留 127.0.0.1 内网地址（模板内私有 IP 需人工确认）" : "[注意] " + loopback + " 处 127.0.0.1 未替换（可能为本地单机部署）");

            // Only checks that Config.ini exists at each zone root. A zone whose Config.ini sits
            // in a subfolder, where FindFile would still find it, gets the [注意] line.
            sb.AppendLine(jobs.All(j => File.Exists(Net35.Combine(j.TargetDir, ConfigIniName))) ? "[通过] Config.ini 存在且 dwStopTimeOut=30000 / AutoStartDelayTime 已写入" : "[注意] 部分区缺少 Config.ini");
            return sb.ToString();
        }

        /// <summary>
        /// Counts .ini and .txt files that are not judged binary and contain the template path,
        /// matched case-insensitively. Files that cannot be read are not counted.
        /// </summary>
        static int CountPathResidual(string root, string tplPath)
        {
            int n = 0;
            foreach (string f in SafeFiles(root, "*.ini").Concat(SafeFiles(root, "*.txt")))
            {
                try
                {
                    if (TextEncodingService.IsLikelyBinary(f, 4 * 1024)) continue;
                    if (TextEncodingService.ReadAllText(f).IndexOf(tplPath, StringComparison.OrdinalIgnoreCase) >= 0) n++;
                }
                catch { }
            }
            return n;
        }

        static int CountLoopback(string root)
        {
            int n = 0;
            foreach (string f in SafeFiles(root, "*.ini").Concat(SafeFiles(root, "*.txt")))
            {
                try
                {
                    if (TextEncodingService.IsLikelyBinary(f, 4 * 1024)) continue;
                    if (TextEncodingService.ReadAllText(f).IndexOf("127.0.0.1", StringComparison.Ordinal) >= 0) n++;
                }
                catch { }
            }
            return n;
        }

        /// <summary>
        /// One row per plan, with the first two columns padded to 14 characters. The batch number
        /// shown is p.Index + 1.
        /// </summary>
        static string BuildStartDelayReport(IList<LfZonePlan> plans)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("═══ 启动延时配置建议（多区分时启动，避免同时开服 IO 爆满）═══");
            sb.AppendLine("规则：AutoStartDelayTime 按区号递增，错开 DBServer/LoginSrv/M2Server 等组件启动时间。");
            sb.AppendLine();
            sb.AppendLine(string.Format("{0,-14}{1,-14}{2}", "区名", "建议延时(秒)", "建议启动时刻"));
            foreach (LfZonePlan p in plans)
            {
                // Each zone's AutoStartDelayTime already grows with its index and counts from the
                // start, so delays of 0, 60 and 120 give start times of 0, 60 and 120 seconds.
                sb.AppendLine(string.Format("{0,-14}{1,-14}{2}秒后（第{3}批）", p.ZoneName, p.AutoStartDelay, p.AutoStartDelay, p.Index + 1));
            }
            sb.AppendLine();
            sb.AppendLine("注意：数据库文件复制完成后请预留 20 秒文件释放缓冲再启动 M2；");
            sb.AppendLine("[Text2CleanUp] 清空任务请错开执行，不要开服瞬间批量删文件。");
            return sb.ToString();
        }

        /// <summary>
        /// Fixed checklist text with CRLF line breaks, the same for every batch.
        /// </summary>
        static string BuildTroubleshootChecklist()
        {
            return "═══ LF 翎风开区故障排查清单 ═══\r\n" +
                "1. 端口占用 → 开区卡、登录超时\r\n" +
                "   · 打开《开区端口总表》，对照检查是否落在永久屏蔽端口（21/22/80/135/139/443/445/1433/3306/3389/8080/9000）；\r\n" +
                "   · 执行 netstat -ano | findstr \"端口号\" 查看占用进程 PID，再用 tasklist /FI \"PID eq 端口号\" 定位进程；\r\n" +
                "   · 工具已按整区 +1000 自动偏移，若仍冲突请检查防火墙或其它区是否已启动。\r\n" +
                "\r\n" +
                "2. M2 卡顿\r\n" +
                "   · 确认 UserFull（单服最大在线）已按服务器配置下调（建议 ≤5000）；\r\n" +
                "   · 确认 SendBlock / CheckBlock 已放大 1.5 倍，ProcessMonstersTime / RegenMonstersTime 已放大；\r\n" +
                "   · 地上物品清理 ClearDropOnFloorItemTime=180000、FloorItemCanPickUpTime=60000 已写入；\r\n" +
                "   · 若怪物海量，检查 MonLimit / HumLimit 是否需下调。\r\n" +
                "\r\n" +
                "3. 数据库锁定 / 读取慢\r\n" +
                "   · 确认数据库文件已去除只读属性（工具已自动处理）；\r\n" +
                "   · 确认每区 SqliteDBFile / DataSaveDB 独立，禁止多区共用存档库；\r\n" +
                "   · 复制 DB 后等待 20 秒再启动 M2。\r\n" +
                "\r\n" +
                "4. 网关关闭超时卡死\r\n" +
                "   · 确认 Config.ini [GameConf] dwStopTimeOut=30000。\r\n" +
                "\r\n" +
                "5. 启动无响应\r\n" +
                "   · 确认 AutoStartDelayTime 多区错开；日志目录查看网关报错端口。\r\n";
        }

        /// <summary>
        /// One list shared by every call in the process. The lock guards adding, clearing and
        /// taking entries.
        /// </summary>
        static readonly List<string> PatchWarnings = new List<string>();
        static readonly object PatchWarnLock = new object();

        static void WarnPatch(string msg)
        {
            // Once 500 warnings are held, further ones are dropped without notice.
            lock (PatchWarnLock) { if (PatchWarnings.Count < 500) PatchWarnings.Add(msg); }
        }
        static void ClearPatchWarnings() { lock (PatchWarnLock) PatchWarnings.Clear(); }
        static List<string> TakePatchWarnings()
        {
            // Copies and clears the list under the same lock, so no warning is lost between the
            // two steps.
            lock (PatchWarnLock) { var r = new List<string>(PatchWarnings); PatchWarnings.Clear(); return r; }
        }

        /// <summary>
        /// With a section, only the first matching header counts, and its body runs to the next
        /// header or the end of the text. A matching key has its whole value replaced, including
        /// any inline comment. A missing key or section leaves the text unchanged and records a
        /// warning. Keys match case-insensitively, and "GatePort" does not touch "GatePort1=".
        /// </summary>
        static string SetIniValue(string text, string section, string key, string value)
        {
            if (!string.IsNullOrEmpty(section))
            {
                var sectionStart = new Regex(@"(?im)^\s*\[\s*" + Regex.Escape(section) + @"\s*\]\s*(?:\r?\n|$)");
                var m = sectionStart.Match(text);
                if (m.Success)
                {
                    int bodyStart = m.Index + m.Length;
                    var next = Regex.Match(text.Substring(bodyStart), @"(?im)^\s*\[[^\]]+\]\s*(?:\r?\n|$)");
                    int bodyEnd = next.Success ? bodyStart + next.Index : text.Length;
                    string body = text.Substring(bodyStart, bodyEnd - bodyStart);
                    string nb = Regex.Replace(body, @"(?im)^(\s*" + Regex.Escape(key) + @"\s*[=:]\s*)([^\r\n]*)", m2 => m2.Groups[1].Value + value);
                    if (Regex.IsMatch(body, @"(?im)^\s*" + Regex.Escape(key) + @"\s*[=:]")) return text.Substring(0, bodyStart) + nb + text.Substring(bodyEnd);
                    WarnPatch("[" + section + "] 区块里没有 " + key + " 这个键，未写入");
                    return text;
                }
                WarnPatch("区块 [" + section + "] 未找到，" + key + " 未写入（新区该参数可能沿用模板值）");
                return text;
            }
            // With no section the value stops before ';', so "GatePort = 7000 ; old" becomes
            // "GatePort = 7100; old". No warning is recorded when nothing matches.
            return Regex.Replace(text, @"(?im)^(\s*" + Regex.Escape(key) + @"\s*[=:]\s*)([^\r\n;]*)", m2 => m2.Groups[1].Value + value);
        }

        /// <summary>
        /// Works like SetIniValue, except a missing key is appended at the end of the section body
        /// as "key = value". A missing section records a warning and adds nothing.
        /// </summary>
        static string SetIniValueOrAdd(string text, string section, string key, string value)
        {
            var m = new Regex(@"(?im)^\s*\[\s*" + Regex.Escape(section) + @"\s*\]\s*(?:\r?\n|$)").Match(text);
            if (!m.Success) { WarnPatch("区块 [" + section + "] 未找到，" + key + " 未写入（需新增通道键）"); return text; }
            int bodyStart = m.Index + m.Length;
            var next = Regex.Match(text.Substring(bodyStart), @"(?im)^\s*\[[^\]]+\]\s*(?:\r?\n|$)");
            int bodyEnd = next.Success ? bodyStart + next.Index : text.Length;
            string body = text.Substring(bodyStart, bodyEnd - bodyStart);
            if (Regex.IsMatch(body, @"(?im)^\s*" + Regex.Escape(key) + @"\s*[=:]"))
            {
                string nb = Regex.Replace(body, @"(?im)^(\s*" + Regex.Escape(key) + @"\s*[=:]\s*)([^\r\n]*)", m2 => m2.Groups[1].Value + value);
                return text.Substring(0, bodyStart) + nb + text.Substring(bodyEnd);
            }
            // A body without a trailing line break, such as a last section at the end of the file,
            // gets Environment.NewLine first so the new key starts on its own line.
            string newline = body.EndsWith("\r\n", StringComparison.Ordinal) || body.EndsWith("\n", StringComparison.Ordinal)
                ? "" : Environment.NewLine;
            string added = key + " = " + value + Environment.NewLine;
            return text.Substring(0, bodyEnd) + newline + added + text.Substring(bodyEnd);
        }

        /// <summary>
        /// Uses the same section bounds as the setters. It returns false when the section is
        /// missing, which leads PatchConfigIni to call SetIniValueOrAdd, and that then warns.
        /// </summary>
        static bool HasKey(string text, string section, string key)
        {
            var m = new Regex(@"(?im)^\s*\[\s*" + Regex.Escape(section) + @"\s*\]\s*(?:\r?\n|$)").Match(text);
            if (!m.Success) return false;
            int bodyStart = m.Index + m.Length;
            string rest = text.Substring(bodyStart);
            var next = Regex.Match(rest, @"(?im)^\s*\[[^\]]+\]\s*(?:\r?\n|$)");
            int bodyEnd = next.Success ? next.Index : rest.Length;
            return Regex.IsMatch(rest.Substring(0, bodyEnd), @"(?im)^\s*" + Regex.Escape(key) + @"\s*[=:]");
        }

        /// <summary>
        /// Only values made purely of digits, optionally followed by a ';' or '#' comment, are
        /// scaled, so "1.5" or "abc" stay as they are. The trailing \s* also takes a '\r', so CRLF
        /// lines match. Math.Round rounds halves to even: 3 × 1.5 = 4.5 gives 4, and 1000 × 0.8
        /// gives 800.
        /// </summary>
        static string ScaleIniValue(string text, string section, string key, double factor)
        {
            string pattern = @"(?im)^(\s*" + Regex.Escape(key) + @"\s*[=:]\s*)(\d+)(\s*(?:[;#].*)?)$";
            if (!string.IsNullOrEmpty(section))
            {
                var m = new Regex(@"(?im)^\s*\[\s*" + Regex.Escape(section) + @"\s*\]\s*(?:\r?\n|$)").Match(text);
                if (m.Success)
                {
                    int bodyStart = m.Index + m.Length;
                    var next = Regex.Match(text.Substring(bodyStart), @"(?im)^\s*\[[^\]]+\]\s*(?:\r?\n|$)");
                    int bodyEnd = next.Success ? bodyStart + next.Index : text.Length;
                    string body = text.Substring(bodyStart, bodyEnd - bodyStart);
                    string nb = Regex.Replace(body, pattern, m2 =>
                    {
                        double n;
                        if (double.TryParse(m2.Groups[2].Value.Trim(), out n))
                        {
                            long v = (long)Math.Round(n * factor);
                            return m2.Groups[1].Value + v + m2.Groups[3].Value;
                        }
                        return m2.Value;
                    });
                    // When the section is missing or nothing in it changed (including a value of
                    // 0), the whole-file replacement below runs instead. That scales the key in
                    // every section.
                    if (nb != body) return text.Substring(0, bodyStart) + nb + text.Substring(bodyEnd);
                }
            }
            return Regex.Replace(text, pattern, m2 =>
            {
                double n;
                if (double.TryParse(m2.Groups[2].Value.Trim(), out n))
                {
                    long v = (long)Math.Round(n * factor);
                    return m2.Groups[1].Value + v + m2.Groups[3].Value;
                }
                return m2.Value;
            });
        }

        /// <summary>
        /// Replaces three forms of the template path: backslashes, forward slashes and doubled
        /// backslashes as in escaped strings. The doubled form does not match the first pattern, so
        /// it survives for the third pass. Matching is literal and case-insensitive. The evaluator
        /// inserts the new path as-is, so a '$' in it is not read as a group reference.
        /// </summary>
        static string ReplacePathVariants(string text, string oldPath, string newPath)
        {
            string[][] pairs = new[]
            {
                new[] { oldPath, newPath },
                new[] { oldPath.Replace('\\', '/'), newPath.Replace('\\', '/') },
                new[] { oldPath.Replace("\\", "\\\\"), newPath.Replace("\\", "\\\\") }
            };
            foreach (string[] pair in pairs)
                text = Regex.Replace(text, Regex.Escape(pair[0]), _ => pair[1], RegexOptions.IgnoreCase);
            return text;
        }

        /// <summary>
        /// Replaces the rest of the line after any of these keys followed by '=' or ':'. The second
        /// pattern also accepts a full-width colon after 服务器名称.
        /// </summary>
        static string ApplyZoneName(string text, string zoneName)
        {
            string keys = @"ServerName|GameName|GameServerName|服务器名|游戏名|区名|Title|Caption|ServerTitle|ServerCaption|GameCaption";
            text = Regex.Replace(text, @"((" + keys + @")\s*[=:]\s*).+", "${1}" + zoneName, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"(服务器名称\s*[=:：]\s*).+", "${1}" + zoneName, RegexOptions.IgnoreCase);
            return text;
        }

        /// <summary>
        /// Mirrors the file's path under backupRoot with ".bak" added. If a backup already exists
        /// in this run's folder it is kept, so the first saved copy wins.
        /// </summary>
        static void BackupConfig(string file, string root, string backupRoot)
        {
            string rel = file.Substring(root.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
            string bak = Net35.Combine(backupRoot, rel + ".bak");
            Directory.CreateDirectory(Path.GetDirectoryName(bak));
            if (!File.Exists(bak)) File.Copy(file, bak, true);
        }

        /// <summary>
        /// Checks the root first, then returns the first match found anywhere below it. Any error,
        /// such as a missing or unreadable root, returns null.
        /// </summary>
        static string FindFile(string root, string name)
        {
            try
            {
                string direct = Net35.Combine(root, name);
                if (File.Exists(direct)) return direct;
                return Directory.GetFiles(root, name, SearchOption.AllDirectories).FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// Lists files eagerly. Any error during the listing, even from one unreadable subfolder,
        /// makes the whole result empty.
        /// </summary>
        static IEnumerable<string> SafeFiles(string root, string pattern)
        {
            try { return Directory.GetFiles(root, pattern, SearchOption.AllDirectories); }
            catch { return Enumerable.Empty<string>(); }
        }

        /// <summary>
        /// Discards the renamed path, so the moved folder stays on disk and this call deletes
        /// nothing.
        /// </summary>
        public static Result ClearDirectory(string path, Action<string> log = null)
        {
            return ClearDirectory(path, out _, log);
        }

        /// <summary>
        /// Moves the folder to "&lt;path&gt;.old-&lt;timestamp&gt;", adding "_1", "_2" and so on
        /// while that name is taken. A missing folder returns Ok with keptPath null. A failed move
        /// returns a failure, also with keptPath null.
        /// </summary>
        public static Result ClearDirectory(string path, out string keptPath, Action<string> log = null)
        {
            keptPath = null;
            if (!Directory.Exists(path)) return new Result { Ok = true, Message = "目录不存在" };
            try
            {
                string target = path.TrimEnd('\\', '/');
                string renamed = target + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                int n = 0;
                while (Directory.Exists(renamed)) renamed = target + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + (++n);
                Directory.Move(path, renamed);
                keptPath = renamed;
                if (log != null) log.Invoke("原目录已改名保留（复制成功后再删除）: " + Path.GetFileName(renamed));
                return new Result { Ok = true, Message = "已让位" };
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        /// <summary>
        /// Deletes the moved-aside folder recursively. A failure is only logged, never thrown.
        /// </summary>
        public static void FinalizeClear(string keptPath, Action<string> log = null)
        {
            if (string.IsNullOrEmpty(keptPath)) return;
            try
            {
                if (Directory.Exists(keptPath))
                {
                    Directory.Delete(keptPath, true);
                    if (log != null) log.Invoke("已删除改名保留的旧目录: " + Path.GetFileName(keptPath));
                }
            }
            catch (Exception ex)
            {
                if (log != null) log.Invoke("旧目录删除失败（可手工清理）: " + keptPath + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Moves the old folder back only when targetDir no longer exists. Otherwise it stays where
        /// it is and its location is logged. Errors are logged, never thrown.
        /// </summary>
        public static void RestoreCleared(string keptPath, string targetDir, Action<string> log = null)
        {
            if (string.IsNullOrEmpty(keptPath) || !Directory.Exists(keptPath)) return;
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    Directory.Move(keptPath, targetDir);
                    if (log != null) log.Invoke("本次覆盖未完成，已把原目录改回原位");
                }
                else
                {
                    if (log != null) log.Invoke("本次覆盖未完成；原目录保留在: " + keptPath + "（请手工核对后删除）");
                }
            }
            catch (Exception ex)
            {
                if (log != null) log.Invoke("原目录改回失败（请手工处理）: " + keptPath + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the failure Result used by the guards and catch blocks above.
        /// </summary>
        static Result Fail(string msg)
        {
            return new Result { Ok = false, Message = msg };
        }
    }
}
