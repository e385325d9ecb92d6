using System.Windows.Forms;

namespace ShortcutToolkit.Utilities
{
    /// <summary>
    /// Base of the small dialogs: scales with the screen DPI and uses the UI font.
    /// </summary>
    public class HighDpiForm : Form
    {
        public HighDpiForm()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = Net35.UIFont(9F);
        }
    }
}
