/*
 * Forwards progress values to a handler until Close is called, after which Report does nothing.
 * Exceptions thrown by the handler are swallowed.
 */
using System;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// 可在窗口关闭后被安全停用的进度转发器。
    /// 与 Action 不同的是：即使调用方此时仍持有本实例引用（闭包捕获），回调一旦被 Close 就不会再触达已释放的窗口。
    /// </summary>
    public sealed class RelayProgress : IProgress<int>
    {
        private readonly Action<int> _handler;
        /// <summary>
        /// Volatile, so a Close on one thread is seen by Report on another.
        /// </summary>
        private volatile bool _closed;
        public RelayProgress(Action<int> handler) { _handler = handler; }
        public bool IsClosed { get { return _closed; } }
        public void Close() { _closed = true; }
        public void Report(int value)
        {
            if (_closed || _handler == null) return;
            try { _handler(value); } catch { }
        }
    }
}
