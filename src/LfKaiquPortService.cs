/*
 * Plans port sets for one or more server zones and renders them as a text report. Each zone's
 * ports come from a single base port held on `plan.Ports`. `PlanZones` loads the used and reserved
 * ports from `KaiquPortService`. It then walks zones upward in `ZoneInterval` steps, shifting a
 * zone's base until none of its ports is out of range, blacklisted, used or reserved. Each
 * accepted zone's ports are added to the used collection so later zones avoid them.
 * `BuildPortReport` formats the resulting plans, and `SuggestStartDelay` staggers start delays by
 * zone index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// LF 翎风（lf326）开区端口规划服务
    ///
    ///   - 唯一种子：ServerManager.GatePort = Base；所有端口均由 Base 线性联动计算
    ///   - RunGate 数组 RUNGATE0-7 GatePort 分别 = Base+2..Base+9，DBPort 分别 = GatePort+10000
    ///   - M2Server.GatePort = Base-1000，MsgSrvPort = Base-900
    ///   - DBServer.GatePort = Base-1200，ServerPort = Base-100
    ///   - LoginServer.GatePort = Base-950，ServerPort = Base-850，MonPort = Base-800
    ///   - LogServer.Port = Base-700
    ///   - 永久屏蔽端口见 BlacklistPorts
    ///   - 多区连续开区：每区 Base + ZoneInterval(1000)
    /// </summary>
    public static class LfKaiquPortService
    {
        /// <summary>永久屏蔽的系统/常见业务端口黑名单</summary>
        public static readonly int[] BlacklistPorts = new int[]
        {
            21, 22, 80, 135, 139, 443, 445, 1433, 3306, 3389, 8080, 9000,
        };

        /// <summary>端口合法区间（分配器可用范围）</summary>
        public const int MinPort = 1000;
        public const int MaxPort = 65000;

        /// <summary>冲突时的端口加数（保留兼容；LF 模板端口由 Base 联动，不做随机加数避让）</summary>
        public const int ConflictBump = 1000;

        /// <summary>多区基准间隔（Base + ZoneInterval）</summary>
        public const int ZoneInterval = 1000;

        /// <summary>
        /// Base 允许的安全上限。
        /// RunGate DB/Gate 端口等于 Base+9+10000，必须 &lt;= 65000。
        /// </summary>
        public const int MaxBasePort = 54991;

        /// <summary>判断端口是否位于可用范围之外或永久屏蔽黑名单</summary>
        public static bool IsBlacklisted(int port)
        {
            // Both bounds are inclusive: 1000 and 65000 pass this check, while 999 and 65001 count
            // as blacklisted.
            if (port < MinPort || port > MaxPort) return true;
            return Array.IndexOf(BlacklistPorts, port) >= 0;
        }

        /// <summary>
        /// 为 N 个区规划端口总表（层级化联动，不随机）：
        ///
        ///   - ServerManager.GatePort = Base（LoginGate，客户端唯一入口）
        ///   - GateManager.GatePort   = Base + 1（SelGate）
        ///   - RunGate GatePort1~8    = Base + 2 ~ Base + 9，DBPort = GatePort + 10000
        ///   - M2Server.GatePort      = Base - 1000，MsgSrvPort = Base - 900
        ///   - DBServer.GatePort      = Base - 1200，ServerPort = Base - 100
        ///   - LoginServer.GatePort   = Base - 950，ServerPort = Base - 850，MonPort = Base - 800
        ///   - LogServer.Port         = Base - 700
        ///   - 永久屏蔽端口见 BlacklistPorts；可用范围 1000 ~ 65000
        ///   - 多区：下一区基准 = 本区基准 + ZoneInterval（1000）
        ///
        /// 若计算出的某端口在已用端口、保留端口或黑名单中，则整区基准整体再 + ZoneInterval（最多 200 次）。
        /// </summary>
        public static List<LfZonePlan> PlanZones(int startBase, int zoneCount, int runGateCount, string customReserved, Action<string> log = null)
        {
            var used = KaiquPortService.GetUsedPorts();
            var reserved = KaiquPortService.BuildReservedPorts(customReserved);
            // Clamps the RunGate count to 1..8, so 0 becomes 1 and 12 becomes 8.
            int gateCount = Math.Max(1, Math.Min(8, runGateCount));
            // Raises a low start base to 2200; at that base, `Base-1200` from the summary equals
            // `MinPort` 1000.
            int cursor = Math.Max(startBase, 2200);

            // 基准上限校验：初始 Base 已越界则拒绝
            if (cursor > MaxBasePort)
            {
                // Failure returns null rather than an empty list, so callers must check for null.
                if (log != null) log.Invoke(string.Format("起始基准端口 {0} 过大：LoginGate=Base 不得超过 {1}，否则 RunGate DBPort 超 65000。", startBase, MaxBasePort));
                return null;
            }

            var plans = new List<LfZonePlan>();
            // A `zoneCount` of zero or less skips the loop and returns an empty list.
            for (int i = 0; i < zoneCount; i++)
            {
                var plan = new LfZonePlan { Index = i, RunGateCount = gateCount, BasePort = cursor };
                // The plan and its port set carry the same base, and both must be updated together
                // whenever the base shifts.
                plan.Ports.BasePort = cursor;
                plan.Ports.RunGateCount = gateCount;

                // 检测冲突并尝试整体偏移
                int bumpCount = 0;
                // `AllPorts()` is evaluated again on each pass, so the check always reflects the
                // current shifted base.
                while (plan.Ports.AllPorts().Any(p => IsBlacklisted(p) || used.Contains(p) || reserved.Contains(p)))
                {
                    // 偏移基准前先校验：新 Base 不得越过 MaxBasePort（LoginGate=Base 是端口空间上限）
                    if (cursor + ZoneInterval > MaxBasePort)
                    {
                        if (log != null) log.Invoke(string.Format("区 {0} 基准端口已达上限 {1}，无法再偏移避让，终止规划。", i + 1, MaxBasePort));
                        return null;
                    }
                    cursor += ZoneInterval;
                    bumpCount++;
                    if (bumpCount > 200)
                    {
                        if (log != null) log.Invoke(string.Format("区 {0} 端口偏移超过 200 次仍未避让成功，终止规划。", i + 1));
                        // Any failure inside the loop discards every zone planned so far, because
                        // the method returns null.
                        return null;
                    }
                    plan.BasePort = cursor;
                    plan.Ports.BasePort = cursor;
                }

                // Left empty because the loop above only exits once no port conflicts.
                plan.ConflictPorts = new List<int>();
                // Adds the accepted ports to the used collection, so a later zone sharing any of
                // them is shifted again.
                foreach (int p in plan.Ports.AllPorts()) used.Add(p);

                plans.Add(plan);
                if (log != null)
                {
                    log.Invoke(string.Format("区 {0} 基准端口 {1}：{2} 个端口已分配，无冲突。", i + 1, plan.BasePort, plan.Ports.AllPorts().Count));
                }

                // The next zone starts one interval above this zone's final base, including any
                // shift. For example, a zone moved from 3000 to 5000 makes the next zone start at
                // 6000.
                cursor += ZoneInterval;
                if (cursor > MaxBasePort)
                {
                    if (log != null) log.Invoke(string.Format("后续区基准端口超出上限 {0}，规划终止（已完成 {1} 区）。", MaxBasePort, i + 1));
                    // Unlike the failures above, this break keeps the zones already planned and
                    // returns a shorter list.
                    break;
                }
            }
            return plans;
        }

        /// <summary>
        /// 生成启动延时建议：在基础延时上按区序号递增 60，结果不小于 0。
        /// </summary>
        public static int SuggestStartDelay(int zoneIndex, int baseDelay)
        {
            // For example, zone index 2 with base delay 30 gives 150. A negative result, such as
            // index 1 with base delay -200, is clamped to 0.
            return Math.Max(0, baseDelay + zoneIndex * 60);
        }

        /// <summary>构建端口总表报告，供界面展示与导出</summary>
        public static string BuildPortReport(IEnumerable<LfZonePlan> plans)
        {
            var sb = new StringBuilder();
            sb.AppendLine("═══ LF 翎风开区端口总表 ═══");
            sb.AppendLine("基准公式：LoginGate.GatePort = Base；所有端口由 Base 线性联动计算，无随机。");
            sb.AppendLine("RunGate.DBPort = 对应 GatePort + 10000；多区基准间隔 1000；永久屏蔽端口见黑名单。");
            sb.AppendLine();
            // The header and each row use the same fixed-width, left-aligned format string, so
            // both strings must change together to keep the columns aligned.
            sb.AppendLine(string.Format("{0,-14}{1,-10}{2,-10}{3,-10}{4,-34}{5,-38}{6,-10}{7,-10}{8,-10}{9,-10}{10,-10}{11,-10}{12,-10}{13,-10}{14}", "区名", "基准Base", "LoginGate", "SelGate", "RunGate1-4", "RunGate DB1-4", "M2.Gate", "M2.MsgSrv", "DB.Gate", "DB.Server", "LS.Gate", "LS.Server", "LS.Mon", "LogSrv", "状态"));
            foreach (var p in plans)
            {
                // Only the first four RunGate gate and DB ports are shown, even when a zone has up
                // to eight.
                string runGates = Net35.Join(",", p.Ports.RunGateGatePorts.Take(4));
                string runDbs = Net35.Join(",", p.Ports.RunGateDbPorts.Take(4));
                sb.AppendLine(string.Format("{0,-14}{1,-10}{2,-10}{3,-10}{4,-34}{5,-38}{6,-10}{7,-10}{8,-10}{9,-10}{10,-10}{11,-10}{12,-10}{13,-10}{14}",
                    p.ZoneName, p.BasePort, p.Ports.LoginGateGatePort, p.Ports.SelGateGatePort, runGates, runDbs,
                    p.Ports.M2GatePort, p.Ports.M2MsgSrvPort, p.Ports.DbGatePort, p.Ports.DbServerPort,
                    p.Ports.LoginSrvGatePort, p.Ports.LoginSrvServerPort, p.Ports.LoginSrvMonPort, p.Ports.LogSrvPort, p.StatusText));
            }
            sb.AppendLine();
            sb.AppendLine("说明：");
            sb.AppendLine("  1. LoginGate.GatePort = Base；SelGate.GatePort = Base+1；");
            sb.AppendLine("  2. RunGate GatePort1~8 = Base+2 ~ Base+9，DBPort = 对应 GatePort + 10000；");
            sb.AppendLine("  3. M2Server.GatePort = Base-1000，MsgSrvPort = Base-900；");
            sb.AppendLine("  4. DBServer.GatePort = Base-1200，ServerPort = Base-100；");
            sb.AppendLine("  5. LoginServer.GatePort = Base-950，ServerPort = Base-850，MonPort = Base-800；");
            sb.AppendLine("  6. LogServer.Port = Base-700；");
            // The blacklist is printed from `BlacklistPorts` itself, so this line stays in step
            // with that array.
            sb.AppendLine("  7. 永久屏蔽端口：" + Net35.Join("、", BlacklistPorts) + "；可用范围 1000~65000。");
            return sb.ToString();
        }
    }
}
