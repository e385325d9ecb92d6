/*
 * Tests LF zone port planning and batch zone creation. MakeTemplate writes a small template server
 * into a per-test TempDir. LfKaiquPortService.PlanZones turns a start base port into one port plan
 * per zone. LfKaiquService.RunBatch pairs those plans with KaiquJob entries, copies and patches
 * the template into each target folder, and writes a report folder beside them. Log lines reach
 * _log through the callback, so tests can check the first, the last or any message. xUnit builds a
 * new instance for each test, and Dispose removes its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    /// <summary>LF engine zones: LfKaiquPortService port plans and LfKaiquService.RunBatch.</summary>
    public class LfKaiquTests : IDisposable
    {
        /// <summary>
        /// Owns every file a test writes, template and outputs alike, and is deleted in Dispose.
        /// </summary>
        private readonly TempDir _t = new TempDir();
        /// <summary>
        /// Collects messages in the order they are logged, so _log[0] and _log.Last() are
        /// meaningful.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Template root. It is also written into GameDirectory and LogDir, so the tests can see
        /// those paths rewritten to the zone folder.
        /// </summary>
        private string Tpl => Path.Combine(_t.Path, "tpl");
        /// <summary>
        /// Zone target folders sit under out, and the tests look for the report folder there too,
        /// beside them.
        /// </summary>
        private string Out(string n) => Path.Combine(_t.Path, "out", n);

        public void Dispose() { _t.Dispose(); }

        /// <summary>
        /// Builds the minimal template RunBatch needs: Config.ini with every port section and one
        /// RunGate, Mir200/!Setup.txt, LoginGate/Gate.ini, one map file and one sound file that
        /// count as big resources, and a read-only SQLite database. extraGameConf lands inside
        /// [GameConf] before dwStopTimeOut, for example a shared SqliteDBFile line.
        /// </summary>
        private void MakeTemplate(string extraGameConf = "")
        {
            // Template ports differ from every planned value, so any port seen after patching came
            // from the plan. There is no SqliteDBFile key unless extraGameConf adds one.
            _t.File("tpl/Config.ini", "[GameConf]\nGameDirectory=" + Tpl + "\nGameName=模板\nExtIPaddr=127.0.0.1\n" + extraGameConf +
                "dwStopTimeOut=10000\nAutoStartDelayTime=0\n[DBServer]\nGatePort=5100\nServerPort=6000\n[M2Server]\nGatePort=5000\nMsgSrvPort=4900\n" +
                "[LoginGate]\nGatePort=7000\n[SelGate]\nGatePort=7100\n[LogServer]\nPort=10000\n" +
                "[LoginServer]\nGatePort=5500\nServerPort=5600\nMonPort=3000\n[RunGate]\nCount=1\nGatePort1=7200\nDBPort1=17200\n");
            // CheckBlock carries a trailing ; comment, which must survive when the value changes
            // from 5 to 8.
            _t.File("tpl/Mir200/!Setup.txt", "[Server]\nServerName=模板\nGateAddr=127.0.0.1\nDBAddr=127.0.0.1\nIDSAddr=127.0.0.1\nMsgSrvAddr=127.0.0.1\n" +
                "GatePort=5000\nMsgSrvPort=4900\nDBPort=6000\nUserFull=2000\nSendBlock=1000\nCheckBlock=5 ; x\n" +
                "[Setup]\nProcessMonstersTime=300\nClearDropOnFloorTime=60000\nClearDropOnFloorItemTime=3600000\n");
            _t.File("tpl/LoginGate/Gate.ini", "ServerAddr=127.0.0.1\nTitle=模板\nLogDir=" + Tpl + "/Logs\nExtNetComIPaddr=127.0.0.1\n");
            _t.File("tpl/Map/0.map", "m");
            _t.File("tpl/Data/a.wav", "w");
            // _t.File returns the written path. The read-only flag lets the test check that
            // RunBatch clears it on the copied database.
            File.SetAttributes(_t.File("tpl/Mir200/Sqlite/ApexM2.db", "db"), FileAttributes.ReadOnly);
        }

        [Fact]
        public void PlanZones_LinksEveryPortToBase_BuildPortReport()
        {
            // Base 23000, two zones, two RunGates each. Each zone gets 14 ports: 10 fixed server
            // ports, 2 RunGate gate ports and 2 RunGate DB ports, as the first log line states.
            var plans = LfKaiquPortService.PlanZones(23000, 2, 2, "", _log.Add);
            // Base 24000 would give M2Server.GatePort 23000, zone 1's LoginGate, so zone 2 moves on to 25000.
            Assert.Equal(new[] { 23000, 25000 }, plans.Select(p => p.BasePort));
            var p0 = plans[0].Ports;
            // Fixed offsets from the base: LoginGate = base, SelGate = base+1, M2Server gate/msg =
            // base-1000/-900, DBServer gate/server = base-1200/-100, LoginServer gate/server/mon =
            // base-950/-850/-800, LogServer = base-700.
            Assert.Equal(new[] { 23000, 23001, 22000, 22100, 21800, 22900, 22050, 22150, 22200, 22300 },
                new[] { p0.LoginGateGatePort, p0.SelGateGatePort, p0.M2GatePort, p0.M2MsgSrvPort, p0.DbGatePort, p0.DbServerPort, p0.LoginSrvGatePort, p0.LoginSrvServerPort, p0.LoginSrvMonPort, p0.LogSrvPort });
            // RunGate gate ports follow SelGate at base+2 and base+3. Each DB port is its gate
            // port + 10000.
            Assert.Equal(new[] { 23002, 23003 }, p0.RunGateGatePorts);
            Assert.Equal(new[] { 33002, 33003 }, p0.RunGateDbPorts);
            Assert.Equal(25000, plans[1].Ports.BasePort);
            Assert.Equal("区 1 基准端口 23000：14 个端口已分配，无冲突。", _log[0]);

            // The report prints the plan's ZoneName, so it is set before the report is built.
            plans[0].ZoneName = "1区";
            // Each line is trimmed of \r, so the check holds whether the report ends lines with \n
            // or \r\n.
            var report = LfKaiquPortService.BuildPortReport(plans).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            Assert.Equal("═══ LF 翎风开区端口总表 ═══", report[0]);
            // Row 5 is the first zone's data row. It holds the name, the base, LoginGate, SelGate,
            // the RunGate gate and DB port lists, then the eight other server ports and the status
            // column, each padded to a fixed width.
            Assert.Equal(string.Format("{0,-14}{1,-10}{2,-10}{3,-10}{4,-34}{5,-38}{6,-10}{7,-10}{8,-10}{9,-10}{10,-10}{11,-10}{12,-10}{13,-10}{14}",
                "1区", 23000, 23000, 23001, "23002,23003", "33002,33003", 22000, 22100, 21800, 22900, 22050, 22150, 22200, 22300, "空闲可用"), report[5]);
            Assert.Contains("  7. 永久屏蔽端口：21、22、80、135、139、443、445、1433、3306、3389、8080、9000；可用范围 1000~65000。", report);
        }

        [Fact]
        public void PlanZones_BumpsWholeBaseOnConflict_ClampsGates_StopsAtTheBaseLimit()
        {
            // 22300 is the LogServer port of Base 23000, so the whole zone moves up by 1000.
            var bumped = LfKaiquPortService.PlanZones(23000, 1, 12, "22300").Single();
            Assert.Equal(24000, bumped.BasePort);
            // A RunGate count above the maximum is clamped: 12 requested gives 8 gate ports.
            Assert.Equal(8, bumped.Ports.RunGateGatePorts.Count);
            // A count of 0 is raised to 1.
            Assert.Equal(1, LfKaiquPortService.PlanZones(23000, 1, 0, "").Single().RunGateCount);
            // The next base would pass 54991, so only the first zone is planned.
            Assert.Single(LfKaiquPortService.PlanZones(54000, 3, 1, "", _log.Add));
            // A start base with no room for even one zone returns null and logs the reason instead
            // of throwing.
            Assert.Null(LfKaiquPortService.PlanZones(60000, 1, 1, "", _log.Add));
            Assert.StartsWith("起始基准端口 60000 过大", _log.Last());
        }

        [Fact]
        public void RunBatch_PatchesCoreAndOtherConfigs_FixesReadOnlyDb_WritesReportFolder()
        {
            MakeTemplate();
            // Zone 1 sets a server IP, skips big resources and asks for a 10 s start delay. Zone 2
            // leaves all of these at their defaults.
            var jobs = new List<KaiquJob>
            {
                new KaiquJob { ZoneName = "1区", TargetDir = Out("z1"), ServerIp = "192.0.2.10", SkipBigResources = true, AutoStartDelay = 10 },
                new KaiquJob { ZoneName = "2区", TargetDir = Out("z2") },
            };
            var plans = LfKaiquPortService.PlanZones(23000, 2, 2, "");
            // The fourth argument controls overwriting existing targets; these targets do not
            // exist yet.
            var r = LfKaiquService.RunBatch(jobs, plans, Tpl, false, _log.Add);
            Assert.True(r.Ok, r.Message);
            string z1 = Out("z1");
            // Keys already in the template are patched in place and keep the key=value form. Keys
            // RunBatch must add (SqliteDBFile, SqliteDBName, GatePort2, DBPort2) are appended at
            // the end of their section as "key = value" with Environment.NewLine. dwStopTimeOut
            // goes from 10000 to 30000, and RunGate Count follows the plan.
            Assert.Equal("[GameConf]\nGameDirectory=" + z1 + "\nGameName=1区\nExtIPaddr=192.0.2.10\ndwStopTimeOut=30000\nAutoStartDelayTime=10\n" +
                "SqliteDBFile = " + Path.Combine(z1, KaiquService.SqliteDbRelative) + Environment.NewLine + "SqliteDBName = ApexM2" + Environment.NewLine +
                "[DBServer]\nGatePort=21800\nServerPort=22900\n[M2Server]\nGatePort=22000\nMsgSrvPort=22100\n[LoginGate]\nGatePort=23000\n[SelGate]\nGatePort=23001\n" +
                "[LogServer]\nPort=22300\n[LoginServer]\nGatePort=22050\nServerPort=22150\nMonPort=22200\n[RunGate]\nCount=2\nGatePort1=23002\nDBPort1=33002\n" +
                "GatePort2 = 23003" + Environment.NewLine + "DBPort2 = 33003" + Environment.NewLine, File.ReadAllText(z1 + "/Config.ini"));
            // Every address becomes the server IP and every port comes from the plan. UserFull,
            // SendBlock, CheckBlock and the [Setup] timings are replaced with the values shown.
            Assert.Equal("[Server]\nServerName=1区\nGateAddr=192.0.2.10\nDBAddr=192.0.2.10\nIDSAddr=192.0.2.10\nMsgSrvAddr=192.0.2.10\n" +
                "GatePort=22000\nMsgSrvPort=22100\nDBPort=22900\nUserFull=100\nSendBlock=1500\nCheckBlock=8 ; x\n" +
                "[Setup]\nProcessMonstersTime=450\nClearDropOnFloorTime=48000\nClearDropOnFloorItemTime=180000\n", File.ReadAllText(z1 + "/Mir200/!Setup.txt"));
            // ExtNetComIPaddr comes back in the "key = value" form, and LogDir follows the zone
            // folder.
            Assert.Equal("ServerAddr=192.0.2.10\nTitle=1区\nLogDir=" + z1 + "/Logs\nExtNetComIPaddr = 192.0.2.10\n", File.ReadAllText(z1 + "/LoginGate/Gate.ini"));
            // Without a ServerIp the key is still written, with an empty value.
            Assert.Equal("ExtNetComIPaddr = ", File.ReadAllLines(Out("z2") + "/LoginGate/Gate.ini").Last());
            // A patched file is backed up once under the zone's BackupDirName folder.
            Assert.Single(Directory.GetFiles(Path.Combine(z1, KaiquService.BackupDirName), "Gate.ini.bak", SearchOption.AllDirectories));
            // Big resources are skipped only for the zone that asked; databases always come and lose read-only.
            Assert.False(File.Exists(z1 + "/Map/0.map") || File.Exists(z1 + "/Data/a.wav") || Directory.Exists(z1 + "/Map"));
            Assert.True(File.Exists(Out("z2") + "/Map/0.map"));
            // The copied database loses its read-only flag, and the fix is counted in the log.
            Assert.False(File.GetAttributes(z1 + "/Mir200/Sqlite/ApexM2.db").HasFlag(FileAttributes.ReadOnly));
            Assert.Contains("[1区] 已修复 1 个数据库文件只读属性", _log);
            Assert.DoesNotContain(_log, l => l.Contains("配置告警"));   // GameDirectory is already the zone folder when [GameConf] is patched
            // Zone 2 sets no delay and gets 60, so the two zones start at 10 s and 60 s, as the
            // self-check expects.
            Assert.Contains("AutoStartDelayTime=60", File.ReadAllText(Out("z2") + "/Config.ini"));

            string report = Directory.GetDirectories(Path.Combine(_t.Path, "out"), "开区报告_*").Single();
            // Both sides are sorted ordinally, so the check does not depend on the order GetFiles
            // returns.
            Assert.Equal(new[] { "开区端口总表.txt", "开区自检清单.txt", "批量优化日志.txt", "故障排查清单.txt", "启动延时配置建议.txt" }.OrderBy(x => x, StringComparer.Ordinal),
                Directory.GetFiles(report).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            string check = File.ReadAllText(Path.Combine(report, "开区自检清单.txt"));
            foreach (var line in new[] { "[通过] 全部端口无重复分配", "[通过] 每区数据库独立", "[通过] AutoStartDelayTime 多区错开（10s, 60s）", "[通过] 全部文件路径已替换", "[注意] 3 处 127.0.0.1 未替换" })
                Assert.Contains(line, check);
            Assert.Equal("LF 完成 2/2 个区；报告目录: " + report, r.Message);
            // The start-delay advice row for zone 2 holds the name, the delay, the start time and
            // the batch number, padded to fixed widths.
            Assert.Contains(string.Format("{0,-14}{1,-14}{2}秒后（第{3}批）", "2区", 60, 60, 2), File.ReadAllText(Path.Combine(report, "启动延时配置建议.txt")));
        }

        [Fact]
        public void RunBatch_RefusesMissingPlans_FlagsSharedPortsAndDatabases_KeepsExistingTargets()
        {
            // SqliteDBFile points at one absolute path outside every zone, so all zones would
            // share that database.
            MakeTemplate("SqliteDBFile=D:\\Shared\\ApexM2.db\n");
            var plan = LfKaiquPortService.PlanZones(23000, 1, 1, "").Single();
            Assert.Equal("没有可执行的区", LfKaiquService.RunBatch(new List<KaiquJob>(), new[] { plan }, Tpl, false).Message);
            var jobs = new List<KaiquJob> { new KaiquJob { ZoneName = "甲", TargetDir = Out("a") }, new KaiquJob { ZoneName = "乙", TargetDir = Out("b") } };
            // Two jobs with one plan are refused, because each zone needs its own plan.
            Assert.Equal("端口规划数量不足，请重新生成端口", LfKaiquService.RunBatch(jobs, new[] { plan }, Tpl, false).Message);

            // Passing the same plan twice gives both zones identical ports. The batch still
            // completes, and the duplicates show up only in the log and the self-check.
            var r = LfKaiquService.RunBatch(jobs, new[] { plan, plan }, Tpl, false, _log.Add);
            Assert.StartsWith("LF 完成 2/2 个区；报告目录: ", r.Message);
            string report = Directory.GetDirectories(Path.Combine(_t.Path, "out"), "开区报告_*").Single();
            Assert.Contains("[自检-端口] 冲突：端口 23000 同时分配给 甲 与 乙", File.ReadAllText(Path.Combine(report, "批量优化日志.txt")));
            string check = File.ReadAllText(Path.Combine(report, "开区自检清单.txt"));
            Assert.Contains("[异常] 端口重复：23000、23001、", check);
            // The absolute SqliteDBFile from the template stays the same in both zones, so the
            // self-check reports it as shared.
            Assert.Contains("[异常] 存在跨区共用数据库：D:\\Shared\\ApexM2.db", check);

            _t.File("out/a/old.txt", "x");
            // Without overwrite, the existing folder is skipped and kept, and the batch reports
            // failure.
            var refused = LfKaiquService.RunBatch(jobs.Take(1).ToList(), new[] { plan }, Tpl, false, _log.Add);
            Assert.False(refused.Ok);
            Assert.True(File.Exists(Out("a") + "/old.txt"));
            Assert.Contains("失败: 输出目录已存在，未勾选覆盖，已保护跳过: " + Out("a"), _log);
            // With overwrite, the old folder is replaced, and no set-aside *.old-* copy remains
            // afterwards.
            Assert.True(LfKaiquService.RunBatch(jobs.Take(1).ToList(), new[] { plan }, Tpl, true).Ok);
            Assert.False(File.Exists(Out("a") + "/old.txt"));
            Assert.Empty(Directory.GetDirectories(Path.Combine(_t.Path, "out"), "*.old-*"));

            // KaiquTests.BlockRename keeps the target folder from being renamed. Overwrite then
            // fails instead of writing into the folder.
            KaiquTests.BlockRename(Out("a"));
            Assert.False(LfKaiquService.RunBatch(jobs.Take(1).ToList(), new[] { plan }, Tpl, true, _log.Add).Ok);
            Assert.Contains(_log, l => l.StartsWith("失败: 原目录改名失败，未覆盖"));
        }
    }
}
