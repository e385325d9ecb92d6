/*
 * Keeps search presets as indented JSON in search-profiles.json under the app data folder. Load
 * reads the whole list, Save overwrites it, and Defaults supplies the built-in presets.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// 搜索（文件/目录/文件夹搜索）预设模板，批量统一管理。
    /// 仅存于 data\search-profiles.json；BlackDirs 用逗号隔开供「文件/目录搜索」黑名单可编辑框填充。
    /// </summary>
    public class SearchProfile
    {
        public string Name { get; set; } = "";
        /// <summary>搜索目录（换行/分号分隔，单目录文件名搜索常用）。</summary>
        public string Folders { get; set; } = "";
        /// <summary>要搜的文件名关键字。</summary>
        public string FileName { get; set; } = "";
        /// <summary>匹配文件内容的关键字。</summary>
        public string Keyword { get; set; } = "";
        /// <summary>指定搜索文件类型（逗号分隔）。</summary>
        public string Exts { get; set; } = "txt,ini,cfg,conf";
        public bool Subdirs { get; set; } = true;
        public bool ExcludeMapWavLog { get; set; } = true;
        /// <summary>文件/目录搜索黑名单（逗号分隔）。</summary>
        public string BlackDirs { get; set; } = "backup,bak,日志,log,map,wav";
        /// <summary>文件大小上限(KB)；null 代表不限。</summary>
        public long? MaxKb { get; set; }
    }

    public static class SearchProfileService
    {
        /// <summary>
        /// Recomputed from AppPaths.DataDir on every access.
        /// </summary>
        static string PathFile => Net35.Combine(AppPaths.DataDir, "search-profiles.json");

        public static List<SearchProfile> Load()
        {
            // A missing, unreadable or invalid file, or JSON null, yields an empty list rather
            // than an error.
            try { if (File.Exists(PathFile)) return JsonConvert.DeserializeObject<List<SearchProfile>>(File.ReadAllText(PathFile)) ?? new List<SearchProfile>(); } catch { }
            return new List<SearchProfile>();
        }

        public static void Save(List<SearchProfile> list)
        {
            // Replaces the whole file with the given list, and any IO exception reaches the
            // caller.
            File.WriteAllText(PathFile, JsonConvert.SerializeObject(list, Formatting.Indented));
        }

        /// <summary>
        /// Each access builds a new list that the caller may edit freely. MaxKb is in KB, so
        /// 10*1024L is 10240 KB, about 10 MB.
        /// </summary>
        public static List<SearchProfile> Defaults => new List<SearchProfile>
        {
            new SearchProfile { Name = "全部格式", Exts = ".*", ExcludeMapWavLog = true, BlackDirs = "backup,bak,日志,log,map,wav,Maps,Wav", MaxKb = 10*1024L },
            new SearchProfile { Name = "TXT + INI", Exts = "txt,ini", ExcludeMapWavLog = true, BlackDirs = "backup,bak,日志,log,map,wav", MaxKb = 5*1024L },
            new SearchProfile { Name = "表格数据(CSV/TSV)", Exts = "csv,tsv,txt", ExcludeMapWavLog = true, BlackDirs = "backup,bak,日志,log,map,wav", MaxKb = 20*1024L },
            new SearchProfile { Name = "其他格式", Exts = "qf,qstd,lua,js,pas,xml,json,cfg,conf,html,htm,css,sql,bat,cmd,md,log", ExcludeMapWavLog = true, BlackDirs = "backup,bak,日志,log,map,wav", MaxKb = 5*1024L }
        };
    }
}
