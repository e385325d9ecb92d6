/*
 * Plain data shapes for the platform's JSON. A bootstrap payload bundles the about text, ads,
 * tools, published softwares and contacts. Each tool carries its latest version with hash,
 * optional size, download URL, update mode and notes. App versions and software entries follow the
 * same pattern. These properties carry no JsonProperty attributes, so matching to JSON keys
 * depends on how the deserializer matches names.
 */
using System;
using System.Collections.Generic;

namespace ShortcutToolkit.Models
{
    /// <summary>平台下发的某个工具的启动数据（bootstrap/&lt;slug&gt;.json）。</summary>
    public class OnlineBootstrapDto
    {
        public OnlineAboutDto About { get; set; }
        public List<OnlineAdDto> Ads { get; set; }
        /// <summary>
        /// Any of these lists or objects can be null if the payload omits it, so readers must check
        /// before use.
        /// </summary>
        public List<OnlineToolDto> Tools { get; set; }
        /// <summary>后台 softwares 列表（已发布软件）。</summary>
        public List<OnlineSoftwareDto> Softwares { get; set; }
        /// <summary>「关于」里显示的联系方式。</summary>
        public List<OnlineContactDto> Contacts { get; set; }
    }

    public class OnlineAboutDto
    {
        public string Title { get; set; }
        public string Version { get; set; }
        public string Content { get; set; }
        public string Copyright { get; set; }
        public string Website { get; set; }
        public string Contact { get; set; }
    }

    public class OnlineContactDto
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>一条公告 / 广告。StartAt、EndAt 为可选的投放日期窗口。</summary>
    public class OnlineAdDto
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string LinkUrl { get; set; }
        /// <summary>投放位置，跑马灯为 "marquee"。</summary>
        public string Placement { get; set; }
        public bool IsClosable { get; set; }
        /// <summary>
        /// A null StartAt or EndAt leaves that side of the date window open.
        /// </summary>
        public DateTime? StartAt { get; set; }
        public DateTime? EndAt { get; set; }
    }

    /// <summary>平台上发布的一个工具。</summary>
    public class OnlineToolDto
    {
        public string Slug { get; set; }
        /// <summary>入口相对路径 tools\&lt;目录&gt;\&lt;名称&gt;.exe。</summary>
        public string InstallPath { get; set; }
        public OnlineToolVersionDto LatestVersion { get; set; }
    }

    /// <summary>工具的一个发行版本。</summary>
    public class OnlineToolVersionDto
    {
        public string Version { get; set; }
        public string Sha256 { get; set; }
        /// <summary>
        /// The size is nullable because the platform may omit it. Null means the size is unknown,
        /// which is not the same as zero.
        /// </summary>
        public long? FileSize { get; set; }
        public string DownloadApiUrl { get; set; }
        /// <summary>"mandatory" 为强制更新。</summary>
        public string UpdateMode { get; set; }
        public string ReleaseNotes { get; set; }
    }

    /// <summary>主程序的一个发行版本。</summary>
    public class OnlineAppVersionDto
    {
        public string Version { get; set; }
        /// <summary>原始文件名，只用它的扩展名。</summary>
        public string LocalFile { get; set; }
        public string DownloadApiUrl { get; set; }
        public string Sha256 { get; set; }
        public long? FileSize { get; set; }
    }

    /// <summary>后台 softwares 里的一款软件；CanInstall 对应 canInstall。</summary>
    public class OnlineSoftwareDto
    {
        public int Id { get; set; }
        public string Slug { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string IconUrl { get; set; }
        public string DownloadUrl { get; set; }
        /// <summary>
        /// If the payload omits canInstall, the value stays false.
        /// </summary>
        public bool CanInstall { get; set; }
    }
}
