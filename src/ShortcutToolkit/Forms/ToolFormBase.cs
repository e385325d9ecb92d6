using System.Drawing;
using System.Windows.Forms;

namespace ShortcutToolkit.Forms
{
    /// <summary>独立工具窗口的基类：标题、初始客户区大小、居中显示、统一界面字体。</summary>
    public class ToolFormBase : Form
    {
        public ToolFormBase(string title, Size clientSize)
        {
            // Sizes are written for 96 DPI; on a higher DPI the form scales them up when it loads.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = Net35.UIFont(9F);
            Text = title;
            ClientSize = clientSize;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
