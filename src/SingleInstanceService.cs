using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ShortcutToolkit.Services
{
    // 单实例 —— 同时开两个工具,两份界面各抢同一批配置文件写,
    // 保存时轮流覆盖就毁掉了。
    public static class SingleInstanceService
    {
        /// <summary>
        /// A static field keeps the mutex referenced for the whole process lifetime.
        /// </summary>
        private static Mutex _mutex;

        public static bool TryAcquire()
        {
            // The Global\ prefix makes the name shared across all sessions on the machine.
            const string mutexName = "Global\\CalvotoShortcutToolkit_v1";
            bool createdNew;
            // Initially owned: when createdNew is true, this thread holds the mutex.
            _mutex = new Mutex(true, mutexName, out createdNew);
            // Mono does not share named mutexes between processes, so a lock file left by another
            // instance leads to the same liveness check.
            if (!createdNew || File.Exists(AppPaths.LockFile))
            {
                // 撞上旧锁时,确认那个实例是不是真的还活着 ——
                // 强杀/崩溃后,前一个实例可能根本没来得及释放锁文件,
                // 结果整台机器上的工具会永久无法启动(误报"已在运行")。
                try
                {
                    int pid = 0;
                    // The lock file holds the PID of the instance that wrote it. A PID equal to
                    // our own skips the check.
                    if (File.Exists(AppPaths.LockFile) &&
                        int.TryParse(File.ReadAllText(AppPaths.LockFile).Trim(), out pid) &&
                        pid != Process.GetCurrentProcess().Id)
                    {
                        // IsRunning also checks the process name, so a PID reused by an unrelated
                        // program counts as gone.
                        if (!IsRunning(pid))
                        {
                            // 前一个实例已经不在了 —— 清掉陈旧锁,接着启动
                            File.Delete(AppPaths.LockFile);
                            // Only a mutex this thread created is owned and can be released.
                            if (createdNew) _mutex?.ReleaseMutex();
                            _mutex?.Close();
                            // If the name still exists on the retry, another holder remains and
                            // startup is refused.
                            _mutex = new Mutex(true, mutexName, out createdNew);
                            if (!createdNew) return false;
                        }
                        else
                        {
                            return false;   // 确实还有另一个实例在跑
                        }
                    }
                    // A missing, empty or unreadable lock file leaves pid 0: another holder of
                    // the mutex is then taken as a running instance.
                    else if (!createdNew && pid != Process.GetCurrentProcess().Id) return false;
                }
                catch { return false; }
            }
            try
            {
                Directory.CreateDirectory(AppPaths.LockDir);
                // Written after acquiring, so the next launch can check whether this PID is still
                // alive.
                File.WriteAllText(AppPaths.LockFile, Process.GetCurrentProcess().Id.ToString());
            }
            catch { }
            // Releases on normal exit. A killed process never runs this, and the stale-lock check
            // above handles that case.
            AppDomain.CurrentDomain.ProcessExit += (_, __) => Release();
            return true;
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                var p = Process.GetProcessById(pid);
                // Matches either executable name. A failed lookup, such as an exited PID, counts
                // as not running.
                // Under Mono another instance shows as its runtime, mono-sgen.
                return p.ProcessName.Contains("快捷工具包") || p.ProcessName.Contains("ShortcutToolkit") || p.ProcessName.StartsWith("mono");
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes the lock file only if it holds this process's PID. Errors from releasing the
        /// mutex are swallowed.
        /// </summary>
        public static void Release()
        {
            try
            {
                // 只清自己的锁 —— 不能把别的实例的锁一起删掉
                if (File.Exists(AppPaths.LockFile))
                {
                    var owner = File.ReadAllText(AppPaths.LockFile).Trim();
                    if (owner == Process.GetCurrentProcess().Id.ToString())
                        File.Delete(AppPaths.LockFile);
                }
            }
            catch { }
            try { _mutex?.ReleaseMutex(); } catch { }
        }
    }
}
