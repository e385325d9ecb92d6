using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>「关于」弹窗：标题、版本、公司、网站、联系方式、说明和平台下发的联系人。</summary>
    public class AboutForm : Form
    {
        public AboutForm(string title, string version, string companyName, string website, string phone,
            string content, List<OnlineContactDto> contacts)
        {
            Text = "关于";
            Font = Net35.UIFont(9);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var flow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(20, 16, 20, 12)
            };
            flow.Controls.Add(Line(title, Net35.UIFont(12, FontStyle.Bold)));
            flow.Controls.Add(Line("版本：" + version, null));
            flow.Controls.Add(Line("公司：" + companyName, null));
            flow.Controls.Add(Line("网站：" + website, null));
            flow.Controls.Add(Line("联系：" + phone, null));
            foreach (var c in contacts ?? new List<OnlineContactDto>())
            {
                if (c != null && !Net35.IsWhite(c.Value)) flow.Controls.Add(Line(c.Name + "：" + c.Value, null));
            }
            if (!Net35.IsWhite(content)) flow.Controls.Add(Line(content, null));

            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 88, Anchor = AnchorStyles.Right };
            flow.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;
            Controls.Add(flow);
        }

        private static Label Line(string text, Font font)
        {
            var label = new Label
            {
                Text = text ?? "",
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Margin = new Padding(0, 4, 0, 4),
                UseMnemonic = false
            };
            if (font != null) label.Font = font;
            return label;
        }

        /// <summary>平台缓存里的联系人（不联网）；没有缓存时返回空列表。</summary>
        public static List<OnlineContactDto> LoadContacts()
        {
            using (var platform = new OnlinePlatformService())
            {
                return platform.LoadCache()?.Contacts ?? new List<OnlineContactDto>();
            }
        }
    }
}
