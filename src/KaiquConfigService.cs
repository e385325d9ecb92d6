/*
 * Stores KaiquConfig as indented JSON in kaiqu-config.json under AppPaths.DataDir. Before
 * deserializing, Load copies two optional path settings from the same JSON into KaiquService's
 * static fields. It returns a default config when the file is missing or unreadable.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public static class KaiquConfigService
    {
        private static string PathFile { get { return Net35.Combine(AppPaths.DataDir, "kaiqu-config.json"); } }

        public static KaiquConfig Load()
        {
            try
            {
                if (File.Exists(PathFile))
                {
                    string json = File.ReadAllText(PathFile);
                    LoadPathOverrides(json);
                    return JsonConvert.DeserializeObject<KaiquConfig>(json) ?? new KaiquConfig();
                }
            }
            catch { }
            return new KaiquConfig();
        }

        /// <summary>
        /// Only non-blank values are applied, and they are trimmed; invalid JSON or absent keys
        /// leave KaiquService's current values unchanged.
        /// </summary>
        public static void LoadPathOverrides(string json)
        {
            try
            {
                JObject o = JObject.Parse(json);
                string bak = (string)o["BackupDirName"];
                if (!Net35.IsWhite(bak)) KaiquService.BackupDirName = bak.Trim();
                string db = (string)o["SqliteDbRelative"];
                if (!Net35.IsWhite(db)) KaiquService.SqliteDbRelative = db.Trim();
            }
            catch { }
        }

        /// <summary>
        /// Unlike Load, this does not catch write errors; they reach the caller.
        /// </summary>
        public static void Save(KaiquConfig cfg)
        {
            File.WriteAllText(PathFile, JsonConvert.SerializeObject(cfg, Formatting.Indented));
        }
    }
}
