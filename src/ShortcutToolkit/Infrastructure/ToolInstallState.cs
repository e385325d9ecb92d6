/*
 * The JSON shape of the installed-tools record: a map from tool key to that tool's version,
 * install path, SHA-256 and UTC install time. The JsonProperty names fix the camelCase keys.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ShortcutToolkit.Infrastructure
{
    /// <summary>data\installed-tools.json。键名与更新脚本（BuildInstalledStateScript）写的一致。</summary>
    public class ToolInstallState
    {
        /// <summary>
        /// The dictionary compares keys case-insensitively, so "Foo" and "foo" refer to the same
        /// tool entry.
        /// </summary>
        [JsonProperty("tools")]
        public Dictionary<string, InstalledToolState> Tools { get; set; } = new Dictionary<string, InstalledToolState>(StringComparer.OrdinalIgnoreCase);
    }

    public class InstalledToolState
    {
        [JsonProperty("version")] public string Version { get; set; }
        [JsonProperty("installPath")] public string InstallPath { get; set; }
        [JsonProperty("sha256")] public string Sha256 { get; set; }
        [JsonProperty("installedAtUtc")] public DateTime InstalledAtUtc { get; set; }
    }
}
