using System;
using System.IO;

namespace ShortcutToolkit
{
    /// <summary>
    /// 程序用到的固定路径。Root 是 exe 所在目录，数据都放在 Root\data 下。
    /// </summary>
    public static class AppPaths
    {
        public static string Root { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); } }

        /// <summary>
        /// 首次取用时创建：多处 Save 直接往里写，默认目录已存在。
        /// </summary>
        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(Root, "data");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>图标缓存目录，同样首次取用时创建。</summary>
        public static string IconDir
        {
            get
            {
                string dir = Path.Combine(Root, "icons");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string SettingsPath { get { return Path.Combine(DataDir, "settings.json"); } }

        public static string LockDir { get { return DataDir; } }

        public static string LockFile { get { return Path.Combine(LockDir, "instance.lock"); } }

        /// <summary>相对路径按 Root 解析；绝对路径原样返回。</summary>
        public static string ResolvePath(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path)) return path;
            return Path.GetFullPath(Path.Combine(Root, path));
        }
    }
}
