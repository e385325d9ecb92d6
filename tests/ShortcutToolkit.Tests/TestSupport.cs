/*
 * Shared helpers for the tests: temporary directories, reflection access to private members, a
 * message-pumping wait, a synchronization context that posts through a form, and a loopback HTTP
 * server that serves a directory. Test parallelization is off for the whole assembly because tests
 * share files under data and static settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// 多个测试共用 data\ 下的文件与静态设置缓存，不能并行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShortcutToolkit.Tests
{
    /// <summary>测试用临时目录，Dispose 时整个删除。</summary>
    public sealed class TempDir : IDisposable
    {
        /// <summary>
        /// A fresh GUID gives each instance its own folder under the system temp path.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stk-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        /// <summary>写入一个文本文件（UTF-8 无 BOM），返回完整路径。</summary>
        public string File(string rel, string text = "")
        {
            string full = System.IO.Path.Combine(Path, rel);
            // Parent folders are created first, so a nested relative path such as "a/b/c.txt"
            // works in one call.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, text);
            return full;
        }

        public string Dir(string rel)
        {
            string full = System.IO.Path.Combine(Path, rel);
            Directory.CreateDirectory(full);
            return full;
        }

        /// <summary>
        /// Errors are swallowed so cleanup never fails a test, for example when a file is still
        /// held open.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
    }

    /// <summary>窗体与服务测试共用：按名字读私有字段、调私有方法（目标是 Type 时取静态成员），边抽消息边等。</summary>
    public static class UiTest
    {
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        public static T Get<T>(object target, string name)
        {
            // When the target is a Type, a static field is read with a null instance; otherwise
            // the instance field of any visibility is read.
            return (T)(target as Type ?? target.GetType()).GetField(name, Any).GetValue(target is Type ? null : target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            return (target as Type ?? target.GetType()).GetMethod(name, Any).Invoke(target is Type ? null : target, args);
        }

        /// <summary>抽着 WinForms 消息等 busy 变假，最多 20 秒。</summary>
        public static void WaitWhile(Func<bool> busy)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // DoEvents lets timers, BeginInvoke posts and modal boxes run on this thread while it
            // waits.
            while (busy() && sw.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
            // Checked once more after the loop so a 20-second timeout fails the test.
            Assert.False(busy(), "timed out");
        }

        public static string StubsDir([CallerFilePath] string me = "")
        {
            // CallerFilePath supplies this source file's compile-time path, so stubs is found two
            // levels above its folder.
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(me), "..", "..", "stubs"));
        }
    }

    /// <summary>
    /// 把窗体里 await 之后的代码送回创建窗体、由测试抽消息的线程。Mono 的
    /// WindowsFormsSynchronizationContext 总投递到最先用它的那个线程上的控件，且每建一个控件都会再装一次。
    /// </summary>
    public sealed class FormContext : SynchronizationContext
    {
        private readonly Control _form;
        private FormContext(Control form) { _form = form; }
        /// <summary>
        /// Send is not overridden, so only posted callbacks go through BeginInvoke on the form's
        /// thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { _form.BeginInvoke(d, state); }

        public static void Bind(Control form)
        {
            // Turning AutoInstall off stops newly created controls from installing the WinForms
            // context over this one.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SetSynchronizationContext(new FormContext(form));
        }
    }

    /// <summary>在 127.0.0.1 的空闲端口上把一个目录当静态站点提供（平台替身）。</summary>
    public sealed class StaticHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;
        public string BaseUrl { get; }
        public List<string> Requests { get; } = new List<string>();

        public StaticHttpServer(string root)
        {
            _root = root;
            // Port 0 lets the OS choose a free port, which is freed again and then handed to
            // HttpListener.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once the listener is stopped, which ends this background
                // thread.
                try { ctx = _listener.GetContext(); } catch { return; }
                // The URL path is unescaped and its leading slash trimmed so it can be combined
                // with the root folder.
                string rel = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                // Locked because the test thread may read Requests while this thread adds to it.
                lock (Requests) Requests.Add("/" + rel);
                string file = System.IO.Path.Combine(_root, rel);
                try
                {
                    if (System.IO.File.Exists(file))
                    {
                        byte[] data = System.IO.File.ReadAllBytes(file);
                        ctx.Response.ContentLength64 = data.Length;
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
    }
}
