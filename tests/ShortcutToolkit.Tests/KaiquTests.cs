using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    /// <summary>Zones from a template (KaiquService, KaiquConfigService, KaiquPortService) and their start/stop.</summary>
    public class KaiquTests : IDisposable
    {
        /// <summary>
        /// Root of all files for one test; xUnit creates a new instance for each test.
        /// </summary>
        private readonly TempDir _t = new TempDir();
        /// <summary>
        /// Receives log output passed as _log.Add, so assertions can search what each service
        /// reported.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        private string Tpl => Path.Combine(_t.Path, "tpl");

        public void Dispose() { KillUnder(_t.Path); _t.Dispose(); }

        /// <summary>
        /// {0} becomes the template path, so EnvirPath starts inside the template while
        /// GameDirectory, DBPath and HeroDBPath point elsewhere. LoginPort has spaces around '='
        /// and a trailing ; comment, and the expected output keeps both.
        /// </summary>
        private const string Setup = "[Server]\nServerName=模板区\nGameDirectory=D:\\OldServer\\\nDBPath=\"E:\\Old\\Mir200\\Sqlite\\ApexM2.db\"\n" +
            "HeroDBPath=F:\\Gone\\Hero.db\nEnvirPath={0}/Mir200/Envir\nGateAddr=127.0.0.1\nLoginPort = 7000 ; main\nGatePort=7100\nDBPort=7200\n";

        private void MakeTemplate()
        {
            _t.File("tpl/Mir200/!Setup.txt", string.Format(Setup, Tpl));
            _t.File("tpl/LoginGate/Config.ini", "[LoginGate]\nServerAddr=localhost\nGatePort=7000\nTitle=模板区\n");
            _t.File("tpl/Mir200/Envir/Map/0.map", "mapdata");
            _t.File("tpl/Mir200/Sqlite/ApexM2.db", "db");
            // An empty folder, so the copy has to create folders that contain no files.
            _t.Dir("tpl/Mir200/Logs");
        }

        [Fact]
        public void DetectEngine_SetupFingerprintFirst_ThenFilesDirsAndExeBanners()
        {
            // Each spec is "path|content"; a path ending in '/' makes a folder instead of a file.
            // The function returns the engine detected for that named folder.
            string Case(string name, params string[] files)
            {
                foreach (var f in files) { var p = f.Split('|'); if (p[0].EndsWith("/")) _t.Dir(name + "/" + p[0]); else _t.File(name + "/" + p[0], p.Length > 1 ? p[1] : ""); }
                return KaiquService.DetectEngine(Path.Combine(_t.Path, name));
            }
            // Mir200\!Setup.txt wins over the root !Setup.txt and over file evidence.
            Assert.Equal("996PC", Case("a", "Mir200/!Setup.txt|996Engine=1", "!Setup.txt|HGEM2DBPath=x", "HGEM2Server.exe"));
            // A root !Setup.txt fingerprint is used when there is no Mir200 one.
            Assert.Equal("GOM V1", Case("b", "!Setup.txt|GameOfMir=1\nGOM2MainPath=x"));
            // Without a setup file, the result comes from folders and executable names.
            Assert.Equal("HGE", Case("c", "HGEDB/", "M2Server.exe"));
            Assert.Equal("GOM2 V2", Case("d", "GOM2DB/", "GOMDB/"));
            // Here the evidence is text inside an executable's bytes.
            Assert.Equal("BLUE", Case("e", "Server.exe|MZ..LEGEND Blue M2 Server Engine.."));
            Assert.Equal("自动识别失败", Case("f", "readme.txt|x"));
            // A blank path returns the failure text instead of throwing.
            Assert.Equal("自动识别失败", KaiquService.DetectEngine(""));
            Assert.True(LfKaiquService.IsLfEngine(Case("g", "LFData/")));
        }

        [Fact]
        public void Run_CopiesAndRewritesPathsIpNamePorts_BacksUp_SelfChecks_OverwritesThroughKeptDir()
        {
            MakeTemplate();
            string tgt = Path.Combine(_t.Path, "out", "zone2");
            // TargetDir ends with a separator; the next assertion expects Run to store it without
            // that separator.
            var job = new KaiquJob { BaseDir = Tpl, ZoneName = "2区", TargetDir = tgt + "/", LoginListPort = 8000, ServerIp = "192.0.2.10", Engine = "GOM V1" };
            var r = KaiquService.Run(job, null, _log.Add);
            Assert.True(r.Ok, r.Message);
            Assert.Equal(tgt, job.TargetDir);
            // Name and gate address are replaced, and the GameDirectory and DBPath prefixes move
            // to the target. Every port shifts by +1000 (7000→8000, 7100→8100, 7200→8200).
            // HeroDBPath points outside the template and stays unchanged.
            Assert.Equal("[Server]\nServerName=2区\nGameDirectory=" + tgt + "\\\nDBPath=\"" + tgt + "/Mir200/Sqlite/ApexM2.db\"\nHeroDBPath=F:\\Gone\\Hero.db\n" +
                "EnvirPath=" + tgt + "/Mir200/Envir\nGateAddr=192.0.2.10\nLoginPort = 8000 ; main\nGatePort=8100\nDBPort=8200\n", File.ReadAllText(tgt + "/Mir200/!Setup.txt"));
            Assert.Equal("[LoginGate]\nServerAddr=192.0.2.10\nGatePort=8000\nTitle=2区\n", File.ReadAllText(tgt + "/LoginGate/Config.ini"));
            // Resources come through the copy fallback of the kernel32 hard link.
            Assert.Equal("mapdata", File.ReadAllText(tgt + "/Mir200/Envir/Map/0.map"));
            Assert.True(Directory.Exists(tgt + "/Mir200/Logs"));
            // The template file itself is left untouched.
            Assert.Equal(string.Format(Setup, Tpl), File.ReadAllText(Tpl + "/Mir200/!Setup.txt"));
            // Both rewritten configs are backed up under BackupDirName with a .bak suffix, and
            // each backup holds the text from before the rewrite.
            var bak = Directory.GetFiles(Path.Combine(tgt, KaiquService.BackupDirName), "*.bak", SearchOption.AllDirectories);
            Assert.Equal(new[] { "!Setup.txt.bak", "Config.ini.bak" }, bak.Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(string.Format(Setup, Tpl), File.ReadAllText(bak.Single(b => b.EndsWith("!Setup.txt.bak"))));
            // The one path key left on another drive is HeroDBPath.
            Assert.Contains(_log, l => l.Contains("自检：1 处服务端路径键仍指向其他盘"));

            File.WriteAllText(tgt + "/stale.txt", "old");
            job.TargetDir = tgt;
            // Without Overwrite, an existing target folder is refused.
            Assert.StartsWith("输出目录已存在", KaiquService.Run(job).Message);
            job.Overwrite = true;
            Assert.True(KaiquService.Run(job, null, _log.Add).Ok);
            // With Overwrite, old contents are gone and only the fresh target remains in out/. The
            // log reports that the renamed old folder was deleted.
            Assert.False(File.Exists(tgt + "/stale.txt"));
            Assert.Equal(new[] { tgt }, Directory.GetDirectories(Path.GetDirectoryName(tgt)));
            Assert.Contains(_log, l => l.StartsWith("已删除改名保留的旧目录: zone2.old-"));

            // 原目录改不了名（改名的位置被占）：不覆盖，旧区原样留着
            File.WriteAllText(tgt + "/stale.txt", "old");
            // Occupies every rename name for the coming minute, so the old folder cannot be moved
            // aside.
            BlockRename(tgt);
            Assert.StartsWith("原目录改名失败，未覆盖", KaiquService.Run(job, null, _log.Add).Message);
            // The refused overwrite leaves the old zone exactly as it was.
            Assert.True(File.Exists(tgt + "/stale.txt"));
        }

        /// <summary>Puts files where ClearDirectory renames a folder for the next minute.</summary>
        public static void BlockRename(string dir)
        {
            var now = DateTime.Now;
            // Names follow dir.old-yyyyMMddHHmmss in local time, one per second starting now.
            for (int s = 0; s < 60; s++) File.WriteAllText(dir + ".old-" + now.AddSeconds(s).ToString("yyyyMMddHHmmss"), "");
        }

        [Fact]
        public void Run_RewritesPathKeysInCrlfConfigsToo()
        {
            // CRLF line endings; the expected output keeps \r\n on every rewritten line.
            _t.File("tpl/Mir200/!Setup.txt", "[Server]\r\nGameDirectory=E:\\MirOld\\\r\nDBPath=\"E:\\MirOld\\Mir200\\DB\\Hero.db\"\r\nHeroDBPath=F:\\Gone\\Gone.db\r\n");
            _t.File("tpl/Mir200/DB/Hero.db", "db");
            string tgt = Path.Combine(_t.Path, "out", "zone3");
            Assert.True(KaiquService.Run(new KaiquJob { BaseDir = Tpl, ZoneName = "3区", TargetDir = tgt, LoginListPort = 8000, Engine = "GOM V1" }, null, _log.Add).Ok);
            // DBPath inside the old game directory is moved under the target, while the
            // other-drive HeroDBPath stays.
            Assert.Equal("[Server]\r\nGameDirectory=" + tgt + "\\\r\nDBPath=\"" + tgt + "/Mir200/DB/Hero.db\"\r\nHeroDBPath=F:\\Gone\\Gone.db\r\n", File.ReadAllText(tgt + "/Mir200/!Setup.txt"));
            Assert.Contains(_log, l => l.Contains("自检：1 处服务端路径键仍指向其他盘"));
        }

        [Fact]
        public void RunBatch_FallsBackToGatePortThen7000_WarnsOnSamePortsAndLoopback_ExportsPlan()
        {
            MakeTemplate();
            // Out(n) is the target folder for zone n under out/.
            string Out(string n) => Path.Combine(_t.Path, "out", n);
            // z3 already exists, so the third job fails with the existing-folder message.
            _t.Dir("out/z3");
            var jobs = new List<KaiquJob>
            {
                new KaiquJob { ZoneName = "1区", TargetDir = Out("z1") },
                new KaiquJob { ZoneName = "二区", TargetDir = Out("z2"), GatePort = 7100 },
                new KaiquJob { ZoneName = "3区", TargetDir = Out("z3") },
            };
            var r = KaiquService.RunBatch(jobs, Tpl, 0, 5, false, _log.Add);
            Assert.True(r.Ok);
            // Two of three zones succeed, and r.Ok is still true with one failure.
            Assert.Equal("完成 2/3 个区", r.Message);
            Assert.Equal("批量预生成 3 个区，模板端口 7000，模板共识别 3 个端口", _log[0]);
            // ZoneIndex is assigned in list order, 0 to 2.
            Assert.Equal(new[] { 0, 1, 2 }, jobs.Select(j => j.ZoneIndex));
            // Job 1 sets no port, so its login port falls back to the template's 7000. The ports
            // map to themselves, which triggers the same-ports warning.
            Assert.Equal("[LoginGate]\nServerAddr=127.0.0.1\nGatePort=7000\nTitle=1区\n", File.ReadAllText(Out("z1") + "/LoginGate/Config.ini"));
            // Job 2's GatePort 7100 becomes its login port, shifting every port by +100: GatePort
            // 7100→7200 and DBPort 7200→7300.
            Assert.Equal("[LoginGate]\nServerAddr=127.0.0.1\nGatePort=7100\nTitle=二区\n", File.ReadAllText(Out("z2") + "/LoginGate/Config.ini"));
            Assert.Contains("GatePort=7200\nDBPort=7300", File.ReadAllText(Out("z2") + "/Mir200/!Setup.txt"));
            Assert.Contains(_log, l => l.StartsWith("[1区] 警告：本次端口映射为原值"));
            Assert.DoesNotContain(_log, l => l.StartsWith("[二区] 警告：本次端口映射为原值"));
            // No ServerIp is set, so both configs keep the loopback address and the self-check
            // counts 2 files.
            Assert.Contains(_log, l => l.StartsWith("[1区] 自检：2 个文件仍含 127.0.0.1"));
            Assert.Contains(_log, l => l.StartsWith("失败: 输出目录已存在"));

            string plan = Path.Combine(_t.Path, "plan.txt");
            jobs[0].Engine = "GOM V1";
            // Writes a tab-separated header plus one line per job. The unset ServerIp is written
            // as loopback and the unset login port as 0.
            KaiquService.ExportPlan(plan, jobs.Take(1));
            Assert.Equal(new[] { "区名\t目录\t引擎\t服务器IP\t登录端口", "1区\t" + Out("z1") + "\tGOM V1\t127.0.0.1\t0" }, File.ReadAllLines(plan));
        }

        [Fact]
        public void Run_RefusesMissingTemplateBlankNameOrTarget()
        {
            _t.Dir("tpl");
            // Each case breaks one requirement and expects its own message; a name of only spaces
            // counts as missing.
            Assert.Equal("模板目录不存在", KaiquService.Run(new KaiquJob { BaseDir = Path.Combine(_t.Path, "nope"), ZoneName = "a", TargetDir = "x" }).Message);
            Assert.Equal("请填写新区名称", KaiquService.Run(new KaiquJob { BaseDir = Tpl, ZoneName = " ", TargetDir = "x" }).Message);
            Assert.Equal("请填写新区输出目录", KaiquService.Run(new KaiquJob { BaseDir = Tpl, ZoneName = "a" }).Message);
        }

        [Fact]
        public void KaiquConfigService_LoadAppliesNonBlankOverrides_SaveWritesTheSameKeys()
        {
            // Uses the real data folder, so the existing file text is saved here and restored in
            // finally.
            string file = Path.Combine(AppPaths.DataDir, "kaiqu-config.json");
            string had = File.Exists(file) ? File.ReadAllText(file) : null;
            // The statics are saved too, because Load writes its overrides into KaiquService.
            string bak = KaiquService.BackupDirName, db = KaiquService.SqliteDbRelative;
            try
            {
                // Values are trimmed, and a whitespace-only value leaves the current setting
                // unchanged.
                File.WriteAllText(file, "{\"BackupDirName\":\" 备份测试 \",\"SqliteDbRelative\":\"  \"}");
                var cfg = KaiquConfigService.Load();
                Assert.Equal("备份测试", KaiquService.BackupDirName);
                Assert.Equal(db, KaiquService.SqliteDbRelative);
                cfg.SqliteDbRelative = @"Mir200\DB\x.db";
                KaiquConfigService.Save(cfg);
                KaiquService.BackupDirName = bak;
                // Save wrote the changed value, and Load applies it to the static again.
                Assert.Equal(@"Mir200\DB\x.db", KaiquConfigService.Load().SqliteDbRelative);
                Assert.Equal(@"Mir200\DB\x.db", KaiquService.SqliteDbRelative);
                File.WriteAllText(file, "{broken");
                // Unparsable JSON does not throw, and the result still carries the earlier value.
                Assert.Equal(@"Mir200\DB\x.db", KaiquConfigService.Load().SqliteDbRelative);
            }
            finally
            {
                KaiquService.BackupDirName = bak; KaiquService.SqliteDbRelative = db;
                if (had == null) File.Delete(file); else File.WriteAllText(file, had);
            }
        }

        [Fact]
        public void ParseTemplate_KeyedPortsOrBareNumbers_AllocatePlans_SkipsConflictsUnlessTold()
        {
            MakeTemplate();
            var tpl = KaiquPortService.ParseTemplate(Tpl);
            Assert.Equal(7000, tpl.LoginListPort);
            // Ports are gathered from both configs, with the duplicate 7000 listed once; the
            // LoginPort key sets the login list port.
            Assert.Equal(new[] { 7000, 7100, 7200 }, tpl.AllPorts);
            _t.File("bare/a.ini", "x=7300\ny=7400 70000\nLoginPort=7500");
            var bare = KaiquPortService.ParseTemplate(Path.Combine(_t.Path, "bare"));
            Assert.Equal(7300, bare.LoginListPort);
            // Bare numbers count as ports and 70000 is not listed. The first port found, 7300,
            // becomes the login port even though the LoginPort key says 7500.
            Assert.Equal(new[] { 7300, 7400, 7500 }, bare.AllPorts);
            // A folder with no ports falls back to 7000.
            Assert.Equal(new[] { 7000 }, KaiquPortService.ParseTemplate(_t.Dir("none")).AllPorts);

            // 41100 lies in the reserved (reversed) range, so the first block moves one step.
            var plans = KaiquPortService.AllocatePlans(tpl, 41000, 2, 10, "41105-41095");
            // Blocks step by 10 from 41000. Block 41000 would use 41000, 41100 and 41200, and
            // 41100 is reserved, so the plans start at 41010 and 41020.
            Assert.Equal(new[] { 41010, 41020 }, plans.Select(p => p.LoginPort));
            Assert.Equal("41010,41110,41210", plans[0].PortSummary);
            Assert.Equal("空闲可用", plans[0].StatusText);
            // With false, the block that hits a reserved port is kept and reported instead of
            // skipped.
            var kept = KaiquPortService.AllocatePlans(tpl, 41000, 1, 10, "41100", false).Single();
            Assert.Equal(new[] { 41100 }, kept.ReservedPorts);
            Assert.Equal("系统预留", kept.StatusText);
        }

        // A stand-in for a game server program: <dir>/<exe> is a shell script that execs a copy of
        // sleep at <dir>/bin/<exe>. Mono names a process after its binary, so the running process has
        // the component's name and a path under the zone (a plain "exec sleep" would show as sleep).
        private static void StandIn(string dir, string exe)
        {
            string script = Path.Combine(dir, exe);
            Directory.CreateDirectory(dir + "/bin");
            File.Copy("/bin/sleep", dir + "/bin/" + exe, true);
            File.WriteAllText(script, "#!/bin/sh\n# plain stand-in for the game's " + exe + "\nexec \"${0%/*}/bin/" + exe + "\" 30\n");
            // Waits for chmod so the script is executable before any start.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        }

        private static readonly string[] Names = { "DBServer", "M2Server", "LoginGate", "GameCenter" };

        /// <summary>
        /// Matches both the name and a binary path under dir + "/", so Zone1 never matches Zone10.
        /// Processes whose module cannot be read are skipped.
        /// </summary>
        private static List<Process> Under(string dir) => Process.GetProcesses().Where(p =>
        {
            try { return Names.Contains(p.ProcessName) && p.MainModule.FileName.StartsWith(dir + "/"); } catch { return false; }
        }).ToList();

        private static List<string> Running(string dir) =>
            Under(dir).Select(p => p.ProcessName + "@" + p.MainModule.FileName.Substring(dir.Length + 1)).OrderBy(x => x, StringComparer.Ordinal).ToList();

        private static List<string> WaitFor(string dir, int count)
        {
            // Polls up to 50 times at 100 ms (about 5 seconds), then returns whatever is running,
            // even if the count was not reached.
            for (int i = 0; i < 50 && Running(dir).Count != count; i++) Thread.Sleep(100);
            return Running(dir);
        }

        private static void KillUnder(string dir)
        {
            // Kill errors, such as a process that has already exited, are ignored.
            foreach (var p in Under(dir)) try { p.Kill(); } catch { }
        }

        [Fact]
        public void StartBatchAndController_StopZoneStopsOnlyProcessesUnderItsFolder()
        {
            // Zone1 and Zone10 share a prefix, so stopping Zone1 must not touch Zone10.
            string z1 = _t.Dir("Zone1"), z10 = _t.Dir("Zone10"), ctl = _t.Dir("ctl");
            StandIn(z1, "DBServer.exe"); StandIn(z1 + "/Mir200", "M2Server.exe"); StandIn(z1 + "/LoginGate", "LoginGate.exe");
            StandIn(z10, "M2Server.exe"); StandIn(ctl, "GameCenter.exe");

            // The blank entry is not counted, so the total is 2/2.
            var r = KaiquService.StartBatch(new[] { z1, " ", z10 }, _log.Add);
            Assert.Equal("启动 2/2 个分区", r.Message);
            // Each component is started from its own subfolder, three in Zone1.
            Assert.Equal(new[] { "DBServer@bin/DBServer.exe", "LoginGate@LoginGate/bin/LoginGate.exe", "M2Server@Mir200/bin/M2Server.exe" }, WaitFor(z1, 3));
            Assert.Equal(new[] { "M2Server@bin/M2Server.exe" }, WaitFor(z10, 1));
            Assert.Equal("已启动控制器 GameCenter.exe；请在控制器内点击“启动游戏”", KaiquService.StartController(ctl, _log.Add).Message);
            Assert.Equal(new[] { "GameCenter@bin/GameCenter.exe" }, WaitFor(ctl, 1));

            // Stops exactly the three processes under Zone1.
            Assert.Equal("已停止 3 个进程", KaiquService.StopZone(z1, _log.Add).Message);
            Assert.Empty(WaitFor(z1, 0));
            Assert.Single(Running(z10));
            Assert.Single(Running(ctl));
            // A trailing separator still matches the controller folder.
            Assert.Equal("已停止 1 个进程", KaiquService.StopZone(ctl + "/").Message);
            // Stopping again finds nothing to stop.
            Assert.Equal("未发现匹配进程", KaiquService.StopZone(z1).Message);
        }

        [Fact]
        public void RefusesBlankOrMissingFolders_AndFoldersWithoutPrograms()
        {
            string empty = _t.Dir("empty"), missing = Path.Combine(_t.Path, "missing");
            var stop = KaiquService.StopZone("  ");
            // A blank folder is refused with Ok false instead of matching every process.
            Assert.False(stop.Ok);
            Assert.StartsWith("未指定服务器目录", stop.Message);
            Assert.StartsWith("目录不存在，已拒绝执行", KaiquService.StopZone(missing).Message);
            Assert.StartsWith("未找到控制器/启动器", KaiquService.StartController(empty).Message);
            var r = KaiquService.StartBatch(new[] { empty, missing }, _log.Add);
            Assert.False(r.Ok);
            Assert.Equal("启动 0/2 个分区", r.Message);
            // Each failed folder logs its own reason, in input order.
            Assert.Equal(new[] { "启动失败: 未找到可启动的控制器/网关组件: " + empty, "启动失败: 目录不存在: " + missing }, _log);
        }
    }
}
