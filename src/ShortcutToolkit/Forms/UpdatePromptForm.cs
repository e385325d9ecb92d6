/*
 * A version prompt that shows the new version, its release notes and two buttons, then closes with
 * DialogResult Yes or No. The caller reads DialogResult first and then SkipVersion. When mandatory
 * is true, the skip checkbox is hidden and SkipVersion ignores it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ShortcutToolkit.Forms
{
    /// <summary>发现新版本：立即更新 = Yes，以后再说 = No；强制更新时不给「跳过此版本」。</summary>
    public class UpdatePromptForm : Form
    {
        private readonly CheckBox _skip;
        /// <summary>
        /// Kept so that SkipVersion stays false for a mandatory update, whatever state the hidden
        /// checkbox has.
        /// </summary>
        private readonly bool _mandatory;

        public UpdatePromptForm(string version, string releaseNotes, bool mandatory)
        {
            _mandatory = mandatory;
            Text = "发现新版本";
            Font = Net35.UIFont(9);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 300);

            var head = new Label
            {
                Text = "发现新版本 " + version + (mandatory ? "（必须更新）" : ""),
                Font = Net35.UIFont(11, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(16, 14),
                UseMnemonic = false
            };
            // Line endings are normalized in two steps: CRLF is first collapsed to LF, then every
            // LF becomes CRLF. For example, "a\r\nb\nc" becomes "a\r\nb\r\nc" and no CR is
            // doubled. A multiline TextBox needs CRLF to break lines.
            var notes = new TextBox
            {
                Text = Net35.IsWhite(releaseNotes) ? "（无更新说明）" : releaseNotes.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Multiline = true,
                ReadOnly = true,
                TabStop = false,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(16, 46),
                Size = new Size(408, 176)
            };
            // The checkbox is always created, even when hidden, so SkipVersion can read _skip
            // without a null check.
            _skip = new CheckBox
            {
                Text = "跳过此版本",
                AutoSize = true,
                Location = new Point(16, 238),
                Visible = !mandatory
            };
            var update = new Button { Text = "立即更新", DialogResult = DialogResult.Yes, Size = new Size(96, 30), Location = new Point(220, 256) };
            var later = new Button { Text = "以后再说", DialogResult = DialogResult.No, Size = new Size(96, 30), Location = new Point(328, 256) };
            // All controls use fixed pixel positions inside the 440x300 client area. The notes box
            // and the right-hand button both end at x 424, which leaves a 16-pixel margin on each
            // side.
            Controls.AddRange(new Control[] { head, notes, _skip, update, later });
            // Each button already carries a DialogResult, so Enter closes the form with Yes and
            // Escape closes it with No.
            AcceptButton = update;
            CancelButton = later;
        }

        /// <summary>勾了「跳过此版本」；强制更新时恒为 false。</summary>
        public bool SkipVersion => !_mandatory && _skip.Checked;
    }
}
