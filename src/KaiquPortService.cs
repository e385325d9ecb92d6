/*
 * Plans port blocks for cloned server zones that do not overlap. ParseTemplate scans a template
 * folder's text config files for ports and picks a login port. AllocatePlans shifts the whole
 * template set by a common offset per zone, skipping offsets that hit ports in use, reserved ports
 * or ports already handed out. ApplyPortMapToText then rewrites file text with the old-to-new
 * mapping from BuildPortMap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// LoginListPort is the anchor for shifting, and AllPorts holds every port found; Clone gives
    /// an independent list.
    /// </summary>
    public class MirPortSet
    {
        public int LoginListPort { get; set; } = 7000;
        public List<int> AllPorts { get; set; } = new List<int>();
        public MirPortSet Clone() => new MirPortSet { LoginListPort = LoginListPort, AllPorts = new List<int>(AllPorts) };
    }

    /// <summary>
    /// StatusText ranks reserved conflicts above in-use ones; PortSummary shows at most ten ports
    /// followed by "...".
    /// </summary>
    public class KaiquPortPlan
    {
        public int LoginPort { get; set; }
        public List<int> Ports { get; set; } = new List<int>();
        public List<int> UsedPorts { get; set; } = new List<int>();
        public List<int> ReservedPorts { get; set; } = new List<int>();
        public string StatusText => ReservedPorts.Count > 0 ? "系统预留" : UsedPorts.Count > 0 ? "端口占用" : "空闲可用";
        public bool HasConflict => UsedPorts.Count > 0 || ReservedPorts.Count > 0;
        public string PortSummary => Ports.Count == 0 ? LoginPort.ToString() : Net35.Join(",", Ports.Take(10)) + (Ports.Count > 10 ? "..." : "");
    }

    public static class KaiquPortService
    {
        private static readonly Regex PortNum = new Regex(@"\b([1-5]\d{3,4}|6[0-4]\d{3}|[1-9]\d{3})\b");
        /// <summary>
        /// Case-insensitive: a word containing Port, or 端口, then =, : or full-width ：, then 4–5
        /// digits; for example "GatePort=7100" captures 7100.
        /// </summary>
        private static readonly Regex PortKeyVal = new Regex(@"(?i)(?:[A-Za-z]*Port[A-Za-z]*|端口)\s*[=:：]\s*(\d{4,5})\b");
        private static readonly int[] FixedReserved = { 21, 22, 23, 25, 53, 80, 110, 143, 443, 445, 1433, 3306, 3389, 5432, 6379, 8080, 8443, 27017 };

        /// <summary>
        /// Collects ports with active TCP or UDP listeners on this machine; a failure in either
        /// query leaves the set partial or empty instead of throwing.
        /// </summary>
        public static HashSet<int> GetUsedPorts()
        {
            var set = new HashSet<int>();
            try
            {
                var props = IPGlobalProperties.GetIPGlobalProperties();
                foreach (var ep in props.GetActiveTcpListeners()) set.Add(ep.Port);
                try { foreach (var ep in props.GetActiveUdpListeners()) set.Add(ep.Port); } catch { }
            }
            catch { }
            return set;
        }

        /// <summary>
        /// Reserved means 0–1024, the fixed list and custom tokens split on ; , | (ASCII or
        /// full-width) or whitespace. A token "9002-9000" is swapped and adds 9000, 9001 and 9002,
        /// clamped to 0–65535; tokens that do not parse are ignored.
        /// </summary>
        public static HashSet<int> BuildReservedPorts(string customText = "")
        {
            var set = new HashSet<int>(FixedReserved);
            for (int p = 0; p <= 1024; p++) set.Add(p);
            foreach (var token in SplitTokens(customText))
            {
                if (token.Contains("-"))
                {
                    var parts = token.Split('-');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int a) && int.TryParse(parts[1], out int b))
                    {
                        if (a > b) { int t = a; a = b; b = t; }
                        for (int p = Math.Max(0, a); p <= Math.Min(65535, b); p++) set.Add(p);
                    }
                }
                else if (int.TryParse(token, out int p) && p >= 0 && p <= 65535) set.Add(p);
            }
            return set;
        }

        public static MirPortSet ParseTemplate(string templateDir)
        {
            var result = new MirPortSet();
            var ports = new HashSet<int>();
            // A missing folder returns login port 7000 with an empty AllPorts.
            if (!Directory.Exists(templateDir)) return result;

            foreach (string file in SafeFiles(templateDir))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (!IsConfigExt(ext)) continue;
                if (TextEncodingService.IsLikelyBinary(file, 4096)) continue;
                try
                {
                    string txt = TextEncodingService.ReadAllText(file);
                    foreach (Match m in PortKeyVal.Matches(txt))
                        if (int.TryParse(m.Groups[1].Value, out int p) && p >= 1025 && p <= 60000) ports.Add(p);
                }
                catch { }
            }

            // 若没有键值对端口，再保守扫描 4~5 位数字
            if (ports.Count < 3)
            {
                // Runs only when the key-value pass found fewer than three ports; it reads the
                // same files again and adds any bare number in range.
                foreach (string file in SafeFiles(templateDir))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (!IsConfigExt(ext)) continue;
                    if (TextEncodingService.IsLikelyBinary(file, 4096)) continue;
                    try
                    {
                        string txt = TextEncodingService.ReadAllText(file);
                        foreach (Match m in PortNum.Matches(txt))
                            if (int.TryParse(m.Groups[1].Value, out int p) && p >= 1025 && p <= 60000) ports.Add(p);
                    }
                    catch { }
                }
            }

            result.AllPorts = ports.OrderBy(x => x).ToList();
            // Login port is 7000 if found, else the smallest found port in 7000–7999, else 7000;
            // {7100, 7300, 8000} gives 7100. It is put at the front of AllPorts if missing.
            result.LoginListPort = ports.Contains(7000) ? 7000 : ports.Any(p => p >= 7000 && p <= 7999) ? ports.Where(p => p >= 7000 && p <= 7999).Min() : 7000;
            if (!result.AllPorts.Contains(result.LoginListPort)) result.AllPorts.Insert(0, result.LoginListPort);
            return result;
        }

        /// <summary>
        /// Every template port shifts by loginPort minus the template login port. With a template
        /// login of 7000, ports 7000, 7100 and 7200, and loginPort 7300, the map is 7000→7300,
        /// 7100→7400, 7200→7500. Results outside 1–65535 are dropped, and the login port is forced
        /// back in if its own entry was dropped.
        /// </summary>
        public static Dictionary<int, int> BuildPortMap(MirPortSet template, int loginPort, int zoneIndex, int blockStep = 5)
        {
            var map = new Dictionary<int, int>();
            int delta = loginPort - template.LoginListPort;
            foreach (int oldPort in template.AllPorts.Distinct())
            {
                int newPort = oldPort + delta;
                if (newPort > 0 && newPort <= 65535) map[oldPort] = newPort;
            }
            // 强制登录端口存在
            if (!map.ContainsValue(loginPort)) map[template.LoginListPort] = loginPort;
            return map;
        }

        public static KaiquPortPlan BuildPlan(MirPortSet template, int loginPort, int zoneIndex, int blockStep,
            HashSet<int> used, HashSet<int> reserved)
        {
            var map = BuildPortMap(template, loginPort, zoneIndex, blockStep);
            var ports = map.Values.Distinct().OrderBy(x => x).ToList();
            if (!ports.Contains(loginPort)) ports.Insert(0, loginPort);
            return new KaiquPortPlan
            {
                LoginPort = loginPort,
                Ports = ports,
                UsedPorts = ports.Where(used.Contains).ToList(),
                ReservedPorts = ports.Where(reserved.Contains).ToList(),
            };
        }

        public static List<KaiquPortPlan> AllocatePlans(MirPortSet template, int startLogin, int zoneCount,
            int blockStep, string customReserved, bool autoSkipConflict = true)
        {
            // With autoSkipConflict the template's own ports count as used. Starting at 7000 with
            // template {7000, 7100} and step 5 conflicts and moves to 7005 (7005, 7105); if those
            // are free, the next zone starts at 7010.
            var used = GetUsedPorts();
            var reserved = BuildReservedPorts(customReserved);
            if (autoSkipConflict)
                foreach (var p in template.AllPorts) used.Add(p);

            var plans = new List<KaiquPortPlan>();
            // A start of zero or below means 7000, and the login port never goes below 1025; step
            // is at least 1.
            int candidate = Math.Max(1025, startLogin <= 0 ? 7000 : startLogin);
            int step = Math.Max(1, blockStep);
            for (int zoneIdx = 0; zoneIdx < zoneCount; zoneIdx++)
            {
                var plan = BuildPlan(template, candidate, zoneIdx, step, used, reserved);
                if (autoSkipConflict)
                {
                    int guard = 0;
                    // At most 200 shifts, stopping at 65000; if the conflict remains, the plan is
                    // kept with its conflict lists filled.
                    while (plan.HasConflict && guard < 200 && candidate < 65000)
                    {
                        candidate += step;
                        guard++;
                        plan = BuildPlan(template, candidate, zoneIdx, step, used, reserved);
                    }
                }
                plans.Add(plan);
                // Ports handed out are marked used so later zones cannot overlap them.
                foreach (var p in plan.Ports) used.Add(p);
                candidate = plan.LoginPort + step;
            }
            return plans;
        }

        /// <summary>
        /// Each whole-word number that is a key in map is replaced in one pass, so mappings do not
        /// chain. With 7000→7100 and 7100→7200, "7000,7100" becomes "7100,7200".
        /// </summary>
        public static void ApplyPortMapToText(ref string text, Dictionary<int, int> map)
        {
            // 一次性替换所有端口，避免已替换的端口被再次替换
            text = Regex.Replace(text, @"\b\d+\b", m =>
                int.TryParse(m.Value, out int oldPort) && map.TryGetValue(oldPort, out int newPort)
                    ? newPort.ToString() : m.Value);
        }

        /// <summary>
        /// Matches extensions without regard to case; null counts as no extension.
        /// </summary>
        public static bool IsConfigExt(string ext)
        {
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".txt": case ".ini": case ".cfg": case ".lua": case ".xml": case ".yml": case ".def":
                case ".dat": case ".csv": case ".conf": case ".json": case ".yaml": case ".config": case ".properties":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lists files under root recursively; any error yields an empty sequence.
        /// </summary>
        private static IEnumerable<string> SafeFiles(string root)
        {
            try { return Directory.GetFiles(root, "*.*", SearchOption.AllDirectories); }
            catch { return Enumerable.Empty<string>(); }
        }

        /// <summary>
        /// Empty tokens from repeated separators are dropped, and null input gives no tokens.
        /// </summary>
        private static IEnumerable<string> SplitTokens(string s) =>
            Regex.Split(s ?? "", @"[;；,，|\s]+").Select(x => x.Trim()).Where(x => x.Length > 0);
    }
}
