/*
 * Forwards find-and-replace requests to ReplaceEngine. Run wraps a single find/replace pair into a
 * one-rule list and calls RunMulti. RunMulti discards rules whose Find fails Net35.IsWhite, stops
 * with Ok false if none remain, and otherwise maps its flags onto ReplaceOptions with inline .bak
 * backups. The engine's counts are then copied into a ReplaceResult, with warnings placed ahead of
 * report lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public static class ReplaceService
    {
        public class ReplaceResult
        {
            public int Total { get; set; }
            public int Changed { get; set; }
            public List<string> Report { get; set; } = new List<string>();
            /// <summary>
            /// Set to false when no usable rule remains or when the engine reports FatalError.
            /// </summary>
            public bool Ok { get; set; } = true;
        }

        public static ReplaceResult Run(string folders, string find, string replace, string exts,
            bool subdirs, bool caseSensitive, bool regex, bool backup, bool dryRun, bool excludeMapWavLog = true)
        {
            // A null replace is stored as an empty string, so matches are deleted.
            return RunMulti(folders, new List<ReplaceRule>{ new ReplaceRule{Find=find, Replace=replace ?? "", Regex=regex, CaseSensitive=caseSensitive}},
                exts, subdirs, backup, dryRun, excludeMapWavLog);
        }

        public static ReplaceResult RunMulti(string folders, List<ReplaceRule> rules, string exts,
            bool subdirs, bool backup, bool dryRun, bool excludeMapWavLog = true)
        {
            // 统一转发给 ReplaceEngine 处理
            var result = new ReplaceResult();
            // Builds a new filtered list, so the caller's list is left unchanged.
            rules = rules.Where(r => !Net35.IsWhite(r.Find)).ToList();
            if (rules.Count == 0)
            {
                result.Ok = false; result.Report.Add("请添加至少一条替换规则");
                return result;
            }
            // dryRun maps to Preview and excludeMapWavLog maps to SkipMir. The backup mode is
            // always InlineBak here.
            var engineResult = ReplaceEngine.Run(new ReplaceOptions
            {
                Rules = rules, Folders = folders, Exts = exts, Subdirs = subdirs,
                Backup = backup, Preview = dryRun, SkipMir = excludeMapWavLog,
                BackupMode = BackupKind.InlineBak
            });
            result.Ok = !engineResult.FatalError;
            result.Total = engineResult.Total; result.Changed = engineResult.Changed;
            // Warnings come first in Report, followed by the engine's own report lines.
            result.Report.AddRange(engineResult.Warnings);
            result.Report.AddRange(engineResult.Report);
            return result;
        }
    }
}
