/*
 * Turns a file, folder or .lnk shortcut into a PNG icon cached under AppPaths.IconDir, and loads
 * it as a scaled Image. GetIconPath builds a cache file name from a hash of the path plus the
 * file's size and write time, and returns that PNG if it already exists. Otherwise it sends the
 * work to the folder, shortcut or plain-file extractor, which write the PNG through SHGetFileInfo,
 * ExtractIconEx, Icon.ExtractAssociatedIcon or a direct copy. LoadIconImage sits on top: it
 * refreshes stale auto-cached icons and falls back to GetIconPath. Failures come back as an empty
 * string, false or null rather than exceptions.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public static class IconService
    {
        /// <summary>
        /// Prefix of every cache key; changing it gives every path a new file name, so PNGs
        /// extracted earlier are no longer found and are extracted again.
        /// </summary>
        private const string CacheVer = "v5";

        /// <summary>
        /// With SHGFI_ICON it fills the struct's hIcon with an icon handle that the caller must
        /// release with DestroyIcon.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(
            string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int ExtractIconEx(string lpszFile, int nIconIndex,
            out IntPtr phiconLarge, out IntPtr phiconSmall, int nIcons);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// SHGFI_LARGEICON is zero, so SHGFI_ICON alone already asks for the large icon;
        /// SHGFI_USEFILEATTRIBUTES makes the shell use the attribute passed in instead of reading
        /// the item.
        /// </summary>
        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_LARGEICON = 0x000000000;
        private const uint SHGFI_SMALLICON = 0x000000001;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        /// <summary>
        /// The layout must match the native SHFILEINFO, with inline strings of 260 and 80
        /// characters, because Marshal.SizeOf of it is passed as cbSizeFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon; public int iIcon; public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        /// <summary>
        /// Late-bound call on a COM object through reflection; Public and Instance are added to the
        /// caller's invoke or get flags. A null target or any exception yields null, so callers
        /// check for null instead of catching.
        /// </summary>
        private static object InvokeCom(object target, string name, System.Reflection.BindingFlags flags,
            params object[] args)
        {
            if (target == null) return null;
            try
            {
                return target.GetType().InvokeMember(name,
                    flags | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, target, args);
            }
            catch { return null; }
        }

        /// <summary>
        /// 从快捷方式提取图标：优先寻找目标文件中嵌入的图标。
        /// 如果快捷方式指向的是文件夹，则强制使用文件夹图标。
        /// </summary>
        public static string GetIconPath(string originalPath)
        {
            // The cache key below uses originalPath as given, while the existence checks and
            // extraction use the resolved absolute path.
            string abs = AppPaths.ResolvePath(originalPath);

            // 允许目录
            bool isDir = Directory.Exists(abs);
            if ((!File.Exists(abs)) && !isDir)
                return "";

            // Same path with a changed size or write time gets a different file name and is
            // extracted again, while an unchanged file hits the cache. Lowercasing makes paths
            // that differ only in case share one entry.
            string key = Md5(CacheVer + ":" + originalPath.ToLowerInvariant() + ":" + FreshKey(abs, isDir)).Substring(0, 16);
            string dst = Net35.Combine(AppPaths.IconDir, "icon_" + key + ".png");
            // A zero-length file counts as a failed earlier write and is overwritten rather than
            // returned.
            if (File.Exists(dst) && new FileInfo(dst).Length > 0) return dst;

            // An exception from COM, the shell or file IO ends in the empty-string result below.
            try
            {
                // 1. 如果是文件夹，直接获取文件夹图标
                if (isDir)
                {
                    if (ExtractShellIcon(abs, true, dst)) return dst;
                }
                // 2. 如果是快捷方式，解析其指向的目标并寻找嵌入图标
                else if (Path.GetExtension(abs).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    if (ExtractFromShortcut(abs, dst)) return dst;
                }
                // 3. 普通文件
                else
                {
                    if (ExtractFromFile(abs, 0, dst)) return dst;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Writes the shell's icon for path as a PNG at dst and returns true only when a non-empty
        /// file was written.
        /// </summary>
        private static bool ExtractShellIcon(string path, bool isDirectory, string dst)
        {
            SHFILEINFO sh = new SHFILEINFO();
            uint attr = isDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
            // The first attempt asks about the real item with no attributes, so the shell can
            // return an icon specific to that file.
            IntPtr r = SHGetFileInfo(path, 0, ref sh, (uint)Marshal.SizeOf(sh), SHGFI_ICON);
            // If that yields no icon, retry with SHGFI_USEFILEATTRIBUTES, so the shell returns the
            // generic folder or file icon chosen by attr alone.
            if (r == IntPtr.Zero || sh.hIcon == IntPtr.Zero)
                r = SHGetFileInfo(path, attr, ref sh, (uint)Marshal.SizeOf(sh),
                    SHGFI_ICON | SHGFI_USEFILEATTRIBUTES);
            if (r != IntPtr.Zero && sh.hIcon != IntPtr.Zero)
            {
                try
                {
                    // Icon.FromHandle does not take ownership of the handle, hence the DestroyIcon
                    // in finally, which also runs when Save throws.
                    using (Icon ico = Icon.FromHandle(sh.hIcon))
                    using (Bitmap b = ico.ToBitmap())
                    {
                        b.Save(dst, System.Drawing.Imaging.ImageFormat.Png);
                        return File.Exists(dst) && new FileInfo(dst).Length > 0;
                    }
                }
                finally { DestroyIcon(sh.hIcon); }
            }
            return false;
        }

        /// <summary>
        /// Cache-key part that changes when a file may have changed: size and last-write ticks for
        /// files; the constant "dir" for folders, so a folder's icon is extracted once per path;
        /// "na" when the file info cannot be read.
        /// </summary>
        private static string FreshKey(string abs, bool isDir)
        {
            try
            {
                if (isDir) return "dir";
                var fi = new FileInfo(abs);
                return fi.Length.ToString() + ":" + fi.LastWriteTimeUtc.Ticks.ToString();
            }
            catch { return "na"; }
        }

        /// <summary>
        /// Matches the PNGs GetIconPath writes: located under AppPaths.IconDir with a name starting
        /// icon_. Icons chosen any other way are not treated as cache files.
        /// </summary>
        private static bool IsAutoCachedIcon(string path)
        {
            try
            {
                return !string.IsNullOrEmpty(path)
                    && path.StartsWith(AppPaths.IconDir, StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(path).StartsWith("icon_", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// A stored iconRelPath wins. If it is an auto-cached file, GetIconPath is run again, and a
        /// different result means the source changed, so the new PNG is used and the stale one
        /// deleted. Returns null when nothing loads.
        /// </summary>
        public static Image LoadIconImage(string originalPath, string iconRelPath = null, int size = 32)
        {
            if (!string.IsNullOrEmpty(iconRelPath))
            {
                string abs = AppPaths.ResolvePath(iconRelPath);
                string chosen = abs;
                if (File.Exists(abs) && IsAutoCachedIcon(abs))
                {
                    string fresh = GetIconPath(originalPath);
                    if (!string.IsNullOrEmpty(fresh) && !string.Equals(fresh, abs, StringComparison.OrdinalIgnoreCase))
                    {
                        chosen = fresh;
                        try { File.Delete(abs); } catch { }
                    }
                }

                if (File.Exists(chosen))
                {
                    // Copying into a new Bitmap lets the source Image be disposed, which releases
                    // the lock Image.FromFile holds on the file.
                    try
                    { using (var img = Image.FromFile(chosen)) return new Bitmap(img, new Size(size, size)); }
                    catch { }
                }
            }
            string iconPath = GetIconPath(originalPath);
            if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
            {
                try
                { using (var img = Image.FromFile(iconPath)) return new Bitmap(img, new Size(size, size)); }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Source order: a folder target gets the folder icon, otherwise the IconLocation file if
        /// it exists, otherwise the target file, otherwise the shell's own icon for the .lnk.
        /// </summary>
        private static bool ExtractFromShortcut(string lnkPath, string dst)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return false;

                object sh = Activator.CreateInstance(t);
                // CreateShortcut on an existing .lnk path opens it for reading; nothing is saved
                // here.
                object sc = InvokeCom(sh, "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, new object[] { lnkPath });
                if (sc == null) return false;

                string target = Environment.ExpandEnvironmentVariables(
                    InvokeCom(sc, "TargetPath", System.Reflection.BindingFlags.GetProperty) as string ?? "");

                string iconLoc = InvokeCom(sc, "IconLocation",
                    System.Reflection.BindingFlags.GetProperty) as string ?? "";

                // 解析 IconLocation，格式通常为 "路径,索引"
                string iconFile = "";
                int idx = 0;
                // ",0" is an empty icon path with index 0, so it is treated as no icon location at
                // all.
                if (!string.IsNullOrEmpty(iconLoc) && iconLoc != ",0")
                {
                    // LastIndexOf keeps commas inside the path, so
                    // "%SystemRoot%\system32\shell32.dll,4" yields the expanded dll path and index
                    // 4. A failed parse leaves idx at 0.
                    int comma = iconLoc.LastIndexOf(',');
                    if (comma > 0)
                    {
                        iconFile = Environment.ExpandEnvironmentVariables(iconLoc.Substring(0, comma).Trim());
                        int.TryParse(iconLoc.Substring(comma + 1), out idx);
                    }
                    else
                    {
                        iconFile = Environment.ExpandEnvironmentVariables(iconLoc.Trim());
                    }
                }

                // 如果 IconLocation 指定的文件不存在（或为空），则使用目标本身
                if (string.IsNullOrEmpty(iconFile) || !File.Exists(iconFile))
                {
                    // The index belongs only to the IconLocation file, so it resets to 0 for the
                    // target.
                    iconFile = target;
                    idx = 0;
                }

                // 如果目标是文件夹，使用文件夹图标
                if (!string.IsNullOrEmpty(target) && Directory.Exists(target))
                {
                    return ExtractShellIcon(target, true, dst);
                }

                // 优先尝试从关联文件提取图标（如 .exe）
                if (!string.IsNullOrEmpty(iconFile) && File.Exists(iconFile))
                {
                    return ExtractFromFile(iconFile, idx, dst);
                }

                // 最后 fallback 到快捷方式本身的系统图标
                return ExtractShellIcon(lnkPath, false, dst);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Tries in order: copy common image files verbatim, the shell icon, the icon at index via
        /// ExtractIconEx, then Icon.ExtractAssociatedIcon. The shell step does not use index, so
        /// index only counts when that step fails.
        /// </summary>
        private static bool ExtractFromFile(string file, int index, string dst)
        {
            string low = Path.GetExtension(file).ToLowerInvariant();
            if (low == ".png" || low == ".jpg" || low == ".jpeg" || low == ".bmp" || low == ".ico" || low == ".gif")
            { File.Copy(file, dst, true); return true; }

            if (ExtractShellIcon(file, false, dst)) return true;

            IntPtr large, small;
            // Asks for one icon; a positive count with a non-zero large handle means there is
            // something to save.
            if (ExtractIconEx(file, index, out large, out small, 1) > 0 && large != IntPtr.Zero)
            {
                try
                {
                    // Both icon handles are destroyed in finally after saving.
                    using (Icon ico = Icon.FromHandle(large))
                    using (Bitmap b = ico.ToBitmap())
                    { b.Save(dst, System.Drawing.Imaging.ImageFormat.Png); return File.Exists(dst); }
                }
                finally { DestroyIcon(large); DestroyIcon(small); }
            }

            using (Icon icon = Icon.ExtractAssociatedIcon(file))
            {
                if (icon == null) return false;
                using (Bitmap b = icon.ToBitmap()) b.Save(dst, System.Drawing.Imaging.ImageFormat.Png);
            }
            return true;
        }

        /// <summary>
        /// Lowercase hex of the 16-byte MD5 of the UTF-8 input, 32 characters long; GetIconPath
        /// keeps the first 16.
        /// </summary>
        private static string Md5(string input)
        {
            using (MD5 md = MD5.Create())
            {
                byte[] h = md.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
