/*
 * Keeps at most one live form per key: repeat requests restore and focus the existing form, and
 * the factory runs only when none is open.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ShortcutToolkit.Services;

/// <summary>统一工具窗口复用：重复打开时前置已有窗口。</summary>
public static class ToolWindowManager
{
    /// <summary>
    /// Entries are removed and disposed on FormClosed, so a closed key gets a new form.
    /// </summary>
    private static readonly Dictionary<string, Form> Open = new();

    public static void ShowTool(string key, Func<Form> factory, IWin32Window? owner = null)
    {
        if (Open.TryGetValue(key, out var existing) && existing != null && !existing.IsDisposed)
        {
            if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal;
            // Show also reveals a form that was hidden rather than closed.
            existing.Show();
            existing.BringToFront();
            existing.Focus();
            return;
        }
        var form = factory();
        form.FormClosed += (_, _) =>
        {
            Open.Remove(key);
            form.Dispose();
        };
        Open[key] = form;
        form.Show(owner);
    }
}
