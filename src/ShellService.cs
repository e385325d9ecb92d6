/*
 * Runs Windows shell actions on paths that AppPaths.ResolvePath first turns into absolute paths:
 * checking whether a path exists, opening it, revealing it in Explorer, opening its folder and
 * running it elevated. ResolveShortcutTarget chooses by extension. A .url file is read for its
 * URL= line, a .lnk file is resolved through the WScript.Shell COM object and then through
 * Shell.Application, and any other path comes back unchanged. The COM calls are late-bound through
 * InvokeCom, which turns every failure into null so that each resolver can fall through to the
 * next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ShortcutToolkit.Services
{
    public static class ShellService
    {
        /// <summary>
        /// 动态调用 COM 成员 —— 走运行时反射,缺什么就返回 null,不会让进程死掉。
        /// </summary>
        private static object InvokeCom(object target, string name, BindingFlags flags, params object[] args)
        {
            // A null from an earlier COM step ends the chain here, so callers can chain calls
            // without checking each result.
            if (target == null) return null;
            try
            {
                // The caller supplies only InvokeMethod or GetProperty; Public and Instance are
                // always added.
                return target.GetType().InvokeMember(name,
                    flags | BindingFlags.Public | BindingFlags.Instance,
                    null, target, args);
            }
            catch { return null; }
        }

        public static bool Exists(string path)
        {
            // Both files and directories count as existing.
            return File.Exists(AppPaths.ResolvePath(path)) || Directory.Exists(AppPaths.ResolvePath(path));
        }

        public static void Open(string path)
        {
            // Shell execution lets Windows pick the handler for documents, folders and URLs as
            // well as for programs.
            Process.Start(new ProcessStartInfo(AppPaths.ResolvePath(path)) {UseShellExecute = true});
        }

        public static void Reveal(string path)
        {
            // /select requires an absolute path.
            string abs = AppPaths.ResolvePath(path);
            // The path is quoted so that spaces do not split the /select argument.
            Process.Start("explorer.exe", "/select,\"" + abs + "\"");
        }

        public static void OpenFolder(string path)
        {
            string abs = AppPaths.ResolvePath(path);
            if (File.Exists(abs))
                abs = Path.GetDirectoryName(abs) ?? abs;
            Process.Start(new ProcessStartInfo(abs) {UseShellExecute = true});
        }

        public static void RunAsAdmin(string path)
        {
            // The "runas" verb asks for elevation and works only with shell execution. If the
            // prompt is declined, Process.Start throws to the caller.
            Process.Start(new ProcessStartInfo(AppPaths.ResolvePath(path)) {Verb = "runas", UseShellExecute = true});
        }

        /// <summary>
        /// 解析快捷方式真正指向的路径 —— .lnk 先走 WScript.Shell,再走 Shell.Application;
        /// .url 读 URL= 行。解析不出时原样返回。
        /// </summary>
        public static string ResolveShortcutTarget(string path)
        {
            string abs = AppPaths.ResolvePath(path);
            string ext = Path.GetExtension(abs);

            // Returns the URL, or the caller's original path when none is found.
            if (string.Equals(ext, ".url", StringComparison.OrdinalIgnoreCase))
                return ResolveInternetShortcut(abs, path);

            // Any other extension returns the input unchanged, not the resolved absolute path.
            if (!string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase))
                return path;

            // Shell.Application is tried only when WScript.Shell yields null.
            string target = ResolveByWScript(abs) ?? ResolveByShellApplication(abs);
            if (!Net35.IsWhite(target))
                return target;
            // When both resolvers fail, the caller gets back the path it passed in.
            return path;
        }

        private static string ResolveByWScript(string abs)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return null;
                object shell = Activator.CreateInstance(shellType);
                // CreateShortcut loads the existing .lnk for reading; without a Save call nothing
                // is written.
                object link = InvokeCom(shell, "CreateShortcut", BindingFlags.InvokeMethod, abs);
                string target = InvokeCom(link, "TargetPath", BindingFlags.GetProperty) as string;
                // Environment variables in the target, such as %SystemRoot%, are expanded. A blank
                // target becomes null so that the next resolver runs.
                return Net35.IsWhite(target) ? null : Environment.ExpandEnvironmentVariables(target);
            }
            catch { return null; }
        }

        private static string ResolveByShellApplication(string abs)
        {
            try
            {
                // Shell.Application needs the folder and the file name separately: Namespace opens
                // the folder and ParseName finds the item within it.
                string dir = Path.GetDirectoryName(abs);
                string file = Path.GetFileName(abs);
                if (Net35.IsWhite(dir) || Net35.IsWhite(file)) return null;
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null) return null;
                object shell = Activator.CreateInstance(shellType);
                object folder = InvokeCom(shell, "Namespace", BindingFlags.InvokeMethod, dir);
                object item = InvokeCom(folder, "ParseName", BindingFlags.InvokeMethod, file);
                // GetLink is read as a property. For an item that is not a link it fails, and the
                // null carries through to the end of the chain.
                object link = InvokeCom(item, "GetLink", BindingFlags.GetProperty);
                string target = InvokeCom(link, "Path", BindingFlags.GetProperty) as string;
                return Net35.IsWhite(target) ? null : Environment.ExpandEnvironmentVariables(target);
            }
            catch { return null; }
        }

        private static string ResolveInternetShortcut(string abs, string fallback)
        {
            try
            {
                // The first URL= line with a non-blank value wins. For example, "URL=  value "
                // returns "value".
                foreach (string line in File.ReadAllLines(abs))
                {
                    if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                    {
                        string url = line.Substring(4).Trim();
                        if (!Net35.IsWhite(url))
                            return url;
                    }
                }
            }
            catch { }
            // Both read failures and files with no usable URL line return the fallback, which is
            // the caller's unresolved path.
            return fallback;
        }
    }
}
