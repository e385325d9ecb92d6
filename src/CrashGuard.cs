using System;
using System.IO;
using System.Text;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// 崩溃记录的旁注：程序主动退出（如更新安装）前先记一笔，事后查记录时不会把这次退出当成崩溃。
    /// </summary>
    public static class CrashGuard
    {
        public static void Note(string message)
        {
            try
            {
                File.AppendAllText(Net35.Combine(AppPaths.DataDir, "crash-guard.log"),
                    string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, message, Environment.NewLine), Encoding.UTF8);
            }
            catch { }
        }
    }
}
