/*
 * Renames files by replacing text in their names, treating the search text either as a regular
 * expression or as literal text, with optional recursion into subfolders and an optional dry run
 * that only reports. Run checks its inputs and compiles any regex once. A local recursive function
 * then walks the tree depth-first and writes into one shared RenameResult. Total counts every file
 * seen, Changed counts each rename done or planned, and Report gathers conflict and rename lines.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ShortcutToolkit.Services
{
    public static class RenameService
    {
        /// <summary>
        /// Total includes files whose names did not match. Changed counts planned renames in a dry
        /// run and performed renames otherwise.
        /// </summary>
        public class RenameResult
        {
            public int Total { get; set; }
            public int Changed { get; set; }
            public List<string> Report { get; set; } = new List<string>();
        }

        public static RenameResult Run(string folder, string find, string replace,
            bool regex, bool caseSensitive, bool subdirs, bool dryRun)
        {
            var result = new RenameResult();
            // Returns zero counts and an empty report with no message, unlike the missing-folder
            // case below.
            if (Net35.IsWhite(find)) return result;
            if (!Directory.Exists(folder)) { result.Report.Add("目录不存在"); return result; }

            System.Text.RegularExpressions.Regex re = null;
            // The regex is built before any file is touched, so a bad pattern ends the run with a
            // single report line and no renames.
            if (regex)
            {
                try
                {
                    var ro = caseSensitive ? System.Text.RegularExpressions.RegexOptions.None : System.Text.RegularExpressions.RegexOptions.IgnoreCase;
                    re = new System.Text.RegularExpressions.Regex(find, ro);
                }
                catch { result.Report.Add("正则语法错误"); return result; }
            }

            // Captures result, re and the options, and lists a directory's files before its
            // subdirectories. If listing files or subdirectories throws, that part is skipped
            // silently and nothing is reported.
            void ProcessDir(string dir)
            {
                string[] files;
                try { files = Directory.GetFiles(dir); } catch { return; }
                foreach (var f in files)
                {
                    result.Total++;
                    var name = Path.GetFileName(f);
                    string newName;
                    if (regex && re != null)
                    {
                        if (!re.IsMatch(name)) continue;
                        // A null replace becomes an empty string, so the matched text is simply
                        // removed from the name.
                        newName = re.Replace(name, replace ?? "");
                    }
                    else
                    {
                        // The case-insensitive literal path escapes find so it matches as plain
                        // text. For example, find "ab" with replace "x" turns "AB.txt" into
                        // "x.txt".
                        var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                        if (name.IndexOf(find, cmp) < 0) continue;
                        newName = caseSensitive
                            ? name.Replace(find, replace ?? "")
                            : System.Text.RegularExpressions.Regex.Replace(name, System.Text.RegularExpressions.Regex.Escape(find), replace ?? "",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }
                    // A replacement that gives the same name, such as find "a" with replace "a",
                    // is neither reported nor counted.
                    if (newName == name) continue;

                    var newPath = Net35.Combine(dir, newName);
                    // If the target already exists on disk, the file is reported as a conflict and
                    // left unchanged, in dry runs as well.
                    if (File.Exists(newPath))
                    {
                        result.Report.Add("冲突: " + f);
                        continue;
                    }
                    if (dryRun)
                        result.Report.Add("将重命名: " + name + " -> " + newName);
                    else
                    {
                        File.Move(f, newPath);
                        result.Report.Add("已重命名: " + name + " -> " + newName);
                    }
                    result.Changed++;
                }
                // Recursion runs only after this directory's files have been handled.
                if (!subdirs) return;
                string[] dirs;
                try { dirs = Directory.GetDirectories(dir); } catch { return; }
                foreach (var d in dirs) ProcessDir(d);
            }
            ProcessDir(folder);
            return result;
        }
    }
}
