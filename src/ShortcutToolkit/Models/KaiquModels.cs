/*
 * Zone-opening models. KaiquConfig takes its defaults from KaiquService. A KaiquJob describes one
 * zone to build from a template directory. LfPorts derives every port of an LF zone from a single
 * BasePort. LfZonePlan pairs a zone's BasePort and derived ports with any ports found in conflict.
 */
using System.Collections.Generic;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Models
{
    /// <summary>
    /// data\kaiqu-config.json。BackupDirName / SqliteDbRelative 两个键同时被 KaiquConfigService
    /// 按原名读取，序列化名不能改。
    /// </summary>
    public class KaiquConfig
    {
        /// <summary>
        /// Both defaults come from KaiquService constants, so a new config starts from those
        /// values.
        /// </summary>
        public string BackupDirName { get; set; } = KaiquService.BackupDirName;
        public string SqliteDbRelative { get; set; } = KaiquService.SqliteDbRelative;
    }

    /// <summary>一个待开的区。</summary>
    public class KaiquJob
    {
        public string ZoneName { get; set; } = "";
        /// <summary>模板目录。</summary>
        public string BaseDir { get; set; } = "";
        /// <summary>输出目录。</summary>
        public string TargetDir { get; set; } = "";
        /// <summary>允许覆盖已存在的目录（旧目录先改名保留，成功后删除）。</summary>
        public bool Overwrite { get; set; }
        /// <summary>起始登录端口；0 时回落到 GatePort，再回落到 7000。</summary>
        public int LoginListPort { get; set; }
        public int GatePort { get; set; }
        /// <summary>在批次中的序号（从 0 起）。</summary>
        public int ZoneIndex { get; set; }
        public int PortBlockStep { get; set; }
        /// <summary>
        /// The server IP defaults to loopback.
        /// </summary>
        public string ServerIp { get; set; } = "127.0.0.1";
        /// <summary>DetectEngine 给出的引擎名。</summary>
        public string Engine { get; set; } = "";
        /// <summary>基础启动延时（秒）。</summary>
        public int AutoStartDelay { get; set; }
        /// <summary>复制模板时跳过大资源文件（LF）。</summary>
        public bool SkipBigResources { get; set; }
        public int MaxOnline { get; set; }
    }

    /// <summary>LF 引擎一区的端口，全部由 BasePort 线性算出（公式见 LfKaiquPortService）。</summary>
    public class LfPorts
    {
        public int BasePort { get; set; }
        /// <summary>RunGate 通道数（1~8）。</summary>
        public int RunGateCount { get; set; } = 1;

        /// <summary>
        /// With BasePort 7000 the ports are: LoginGate 7000, SelGate 7001, M2 gate 6000, M2 msg
        /// 6100, DbGate 5800, DbServer 6900, LoginSrv gate 6050, LoginSrv server 6150, LoginSrv mon
        /// 6200 and LogSrv 6300. BasePort must be above 1200 for every derived port to stay
        /// positive.
        /// </summary>
        public int LoginGateGatePort { get { return BasePort; } }
        public int SelGateGatePort { get { return BasePort + 1; } }
        public int M2GatePort { get { return BasePort - 1000; } }
        public int M2MsgSrvPort { get { return BasePort - 900; } }
        public int DbGatePort { get { return BasePort - 1200; } }
        public int DbServerPort { get { return BasePort - 100; } }
        public int LoginSrvGatePort { get { return BasePort - 950; } }
        public int LoginSrvServerPort { get { return BasePort - 850; } }
        public int LoginSrvMonPort { get { return BasePort - 800; } }
        public int LogSrvPort { get { return BasePort - 700; } }

        /// <summary>RunGate GatePort1~N = Base+2 ~ Base+1+N。</summary>
        public List<int> RunGateGatePorts
        {
            get
            {
                var list = new List<int>();
                // With BasePort 7000 and three gates this gives 7002, 7003 and 7004. A count of 0
                // or less gives an empty list, because the loop does not clamp the count to 1~8.
                for (int i = 0; i < RunGateCount; i++) list.Add(BasePort + 2 + i);
                return list;
            }
        }

        /// <summary>RunGate DBPort = 对应 GatePort + 10000。</summary>
        public List<int> RunGateDbPorts
        {
            // A fresh list is built on each read. For example, 7002 maps to 17002.
            get { return RunGateGatePorts.ConvertAll(p => p + 10000); }
        }

        /// <summary>本区用到的全部端口。</summary>
        public List<int> AllPorts()
        {
            // The ten fixed ports are followed by N gate ports and N DB ports, so the list has 10
            // + 2N entries. With BasePort 7000 and one gate there are 12 entries, ending in 7002
            // and 17002. Duplicates are not removed.
            var all = new List<int> { LoginGateGatePort, SelGateGatePort, M2GatePort, M2MsgSrvPort, DbGatePort, DbServerPort, LoginSrvGatePort, LoginSrvServerPort, LoginSrvMonPort, LogSrvPort };
            all.AddRange(RunGateGatePorts);
            all.AddRange(RunGateDbPorts);
            return all;
        }
    }

    /// <summary>LF 引擎一区的端口规划。</summary>
    public class LfZonePlan
    {
        public int Index { get; set; }
        public int RunGateCount { get; set; }
        /// <summary>与 Ports.BasePort 始终一起改。</summary>
        public int BasePort { get; set; }
        /// <summary>
        /// Ports has its own BasePort and RunGateCount. Both must be kept in step with this plan's
        /// values, or the derived ports will describe a different zone.
        /// </summary>
        public LfPorts Ports { get; set; } = new LfPorts();
        public List<int> ConflictPorts { get; set; } = new List<int>();
        public string ZoneName { get; set; }
        public string TargetDir { get; set; }
        /// <summary>启动延时（秒），写入 Config.ini 的 AutoStartDelayTime。</summary>
        public int AutoStartDelay { get; set; }

        /// <summary>
        /// A null or empty conflict list shows the zone as free. Otherwise the conflict prefix is
        /// followed by the ports passed to Net35.Join with a comma.
        /// </summary>
        public string StatusText { get { return ConflictPorts != null && ConflictPorts.Count > 0 ? "端口冲突：" + Net35.Join(",", ConflictPorts) : "空闲可用"; } }
    }
}
