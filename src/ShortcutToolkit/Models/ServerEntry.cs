using System.Collections.Generic;

namespace ShortcutToolkit.Models
{
    /// <summary>一台已保存的服务器。属性名就是 JSON 导入导出的格式；内存中 Password 为明文。</summary>
    public class ServerEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>"rdp" | "ftp" | "sftp" | "ssh"</summary>
        public string Proto { get; set; }
        /// <summary>电信 / BGP IP，默认连接地址。</summary>
        public string Host { get; set; }
        /// <summary>网通 IP，可空。</summary>
        public string Host2 { get; set; }
        /// <summary>null 表示协议默认端口。</summary>
        public int? Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ServerRoom { get; set; }
        /// <summary>yyyy-MM-dd</summary>
        public string ExpireDate { get; set; }
        public string Remark { get; set; }
        /// <summary>defaultLine（telecom / netcom）、mapDrives、forceLogin、retry。</summary>
        public Dictionary<string, object> Extra { get; set; }
    }
}
