/*
 * Applies the shared UiTheme look to WinForms controls. Buttons become flat and borderless, either
 * primary with bold white text on the accent colour or secondary on the alternate surface colour,
 * and labels can be set to the accent colour. PageBackColor and AccentColor pass theme colours
 * straight through.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ShortcutToolkit.Services
{
    public static class StyleHelper
    {
        public static void ApplyPrimary(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = UiTheme.Accent;
            btn.ForeColor = Color.White;
            // Only the primary style sets a font; the secondary style keeps the button's existing
            // font.
            btn.Font = Net35.UIFont(9, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;
            // Without this, the visual style would draw over the custom BackColor.
            btn.UseVisualStyleBackColor = false;
        }

        public static void ApplySecondary(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = UiTheme.SurfaceAlt;
            btn.ForeColor = UiTheme.Text;
            btn.Cursor = Cursors.Hand;
            btn.UseVisualStyleBackColor = false;
        }

        public static void ApplyAccent(Label label)
        {
            label.BackColor = UiTheme.Accent;
            label.ForeColor = Color.White;
        }

        public static Color PageBackColor => UiTheme.Page;

        public static Color AccentColor => UiTheme.Accent;
    }
}
