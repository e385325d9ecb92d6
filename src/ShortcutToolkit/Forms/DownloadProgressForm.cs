using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShortcutToolkit.Forms
{
    /// <summary>下载进度小窗（非模态）。</summary>
    public class DownloadProgressForm : Form
    {
        private readonly ProgressBar _bar;

        public DownloadProgressForm(string title)
        {
            Text = title;
            Font = Net35.UIFont(9);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 56);
            _bar = new ProgressBar { Minimum = 0, Maximum = 100, Location = new Point(16, 16), Size = new Size(348, 22) };
            Controls.Add(_bar);
        }

        /// <summary>0..100，超出范围按边界算。</summary>
        public void Report(int percent)
        {
            if (IsDisposed) return;
            _bar.Value = Math.Max(0, Math.Min(100, percent));
        }
    }
}
