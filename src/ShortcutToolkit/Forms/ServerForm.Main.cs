using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using ShortcutToolkit.Utilities;

namespace ShortcutToolkit.Forms
{
    /// <summary>服务器管理：保存 RDP/FTP/SFTP/SSH 服务器，一键连接、检测在线、导入导出。</summary>
    public partial class ServerForm
    {
        private Panel _body;
        private Button _unlockBtn;
        /// <summary>
        /// Set while the vault is locked: the list is cleared and hidden, and the keyboard
        /// shortcuts do nothing, so nothing can save the empty list over the real one.
        /// </summary>
        private bool _locked;
        /// <summary>Last F5 result per entry; entries not probed yet show an empty cell.</summary>
        private readonly Dictionary<ServerEntry, bool> _online = new Dictionary<ServerEntry, bool>();

        public ServerForm() : base(AppTitle.Header("服务器管理"), new Size(1100, 640))
        {
            BackColor = PageBackColor;
            // 主密码已锁定时先解锁再读取列表；取消解锁则关闭窗口
            bool unlocked = !MasterVault.IsLocked || PromptUnlock();
            _servers = unlocked ? ServerStorage.Load() : new List<ServerEntry>();

            _body = new Panel { Dock = DockStyle.Fill };
            _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, BackColor = Color.White, ForeColor = TextColor };
            foreach (var c in new[] { "名称", "协议", "主机", "端口", "账号", "机房", "到期", "备注", "在线" }) _list.Columns.Add(c);
            _list.KeyDown += List_KeyDown;
            _list.MouseMove += List_MouseMove;
            _list.MouseMove += (_, __) => MasterVault.Touch();
            _list.DoubleClick += (_, __) => ConnectSelected();
            var menu = new ContextMenuStrip();
            menu.Items.Add("复制登录信息", null, (_, __) => CopyFullLoginInfo());
            menu.Items.Add("复制 SSH 命令", null, (_, __) => CopyCommand("ssh"));
            menu.Items.Add("复制 FTP 地址", null, (_, __) => CopyCommand("ftp"));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("连接", null, (_, __) => ConnectSelected());
            menu.Items.Add("编辑", null, (_, __) => EditSelectedByDialog());
            menu.Items.Add("删除", null, (_, __) => DeleteEntry());
            _list.ContextMenuStrip = menu;
            _tooltip = new ToolTip();

            // 顶部工具栏：按钮一行排开，窗口变窄时自动换行
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 6, 6, 6), BackColor = HeaderBackColor };
            var connectBtn = MkTopBtn("连接", (_, __) => ConnectSelected());
            connectBtn.BackColor = AccentColor; connectBtn.ForeColor = Color.White;
            bar.Controls.AddRange(new Control[]
            {
                MkTopBtn("新增 (Ctrl+N)", (_, __) => AddServerByDialog()),
                MkTopBtn("编辑 (F2)", (_, __) => EditSelectedByDialog()),
                MkTopBtn("删除", (_, __) => DeleteEntry()),
                connectBtn,
                MkTopBtn("刷新在线 (F5)", (_, __) => RefreshOnlineAsync()),
                MkTopBtn("导入 CSV", (_, __) => ImportHosts("csv")),
                MkTopBtn("导入 JSON", (_, __) => ImportHosts("json")),
                MkTopBtn("合并导入 JSON", (_, __) => ImportHosts("json-merge")),
                MkTopBtn("导出 CSV", (_, __) => ExportHosts("csv")),
                MkTopBtn("导出 JSON", (_, __) => ExportHosts("json")),
                MkTopBtn("复制登录信息", (_, __) => CopyFullLoginInfo()),
                MkTopBtn("主密码", MasterPassword_Click)
            });
            bar.Controls.Add(new Label { Text = "协议", AutoSize = true, Margin = new Padding(16, 6, 0, 0) });
            var filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80, Margin = new Padding(6, 2, 0, 0) };
            filter.Items.AddRange(new object[] { "全部", "RDP", "FTP", "SFTP", "SSH" });
            filter.SelectedIndex = 0;
            filter.SelectedIndexChanged += (_, __) => { _protoFilter = filter.SelectedIndex <= 0 ? null : filter.SelectedItem.ToString().ToLowerInvariant(); RefreshList(); };
            bar.Controls.Add(filter);
            // The Fill control is added first so the docked bar takes its height before it.
            _body.Controls.Add(_list);
            _body.Controls.Add(bar);

            _unlockBtn = new Button { Text = "服务器列表已锁定，点击输入主密码解锁", Dock = DockStyle.Fill, Visible = false, BackColor = PageBackColor, ForeColor = TextColor, FlatStyle = FlatStyle.Flat };
            _unlockBtn.Click += (_, __) => UnlockAndReload();
            _statusLabel = new Label { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), BackColor = PanelBackColor, ForeColor = TextColor };
            Controls.Add(_body);
            Controls.Add(_unlockBtn);
            Controls.Add(_statusLabel);

            KeyPreview = true;
            KeyDown += (s, e) => { MasterVault.Touch(); if (!_locked) OnServerFormKeyDown(s, e); };
            MasterVault.Locked += OnVaultLocked;
            Disposed += (_, __) => MasterVault.Locked -= OnVaultLocked;
            MasterVault.StartIdleWatch(this);

            if (unlocked) RefreshList();
            else Load += (_, __) => Close();
        }

        private void RefreshList()
        {
            string filter = ActiveProtoFilter();
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var s in _servers)
            {
                // Compared through ProtoText, so an entry without a protocol counts as RDP.
                if (filter != null && ProtoText(s.Proto) != ProtoText(filter)) continue;
                string hosts = Net35.IsWhite(s.Host2) ? s.Host : s.Host + " / " + s.Host2;
                string online = _online.TryGetValue(s, out var up) ? (up ? "在线" : "离线") : "";
                var item = new ListViewItem(new[] { s.Name ?? "", ProtoText(s.Proto), hosts ?? "", (s.Port ?? DefaultPort(s.Proto)).ToString(), s.Username ?? "", s.ServerRoom ?? "", s.ExpireDate ?? "", s.Remark ?? "", online }) { Tag = s };
                // 已到期和 7 天内到期的标红，与 UpdateExpireStatus 的统计口径一致
                if (DateTime.TryParse(s.ExpireDate, out var d) && d <= DateTime.Today.AddDays(7)) item.ForeColor = Color.Red;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            AutoSizeColumns();
            _statusLabel.Text = string.Format("共 {0} 台服务器，当前显示 {1} 台。", _servers.Count, _list.Items.Count);
            UpdateExpireStatus();
        }

        private void AddServerByDialog()
        {
            using (var d = new ServerEditDialog(null, ActiveProtoFilter()))
            {
                // A lock while the dialog was open has emptied _servers; saving now would lose the list.
                if (d.ShowDialog(this) != DialogResult.OK || _locked) return;
                _servers.Add(d.Result);
                ServerStorage.Save(_servers); RefreshList();
            }
        }

        private void EditSelectedByDialog()
        {
            var old = Sel;
            if (old == null) return;
            using (var d = new ServerEditDialog(old, old.Proto))
            {
                if (d.ShowDialog(this) != DialogResult.OK || _locked) return;
                int i = _servers.IndexOf(old);
                if (i >= 0) _servers[i] = d.Result; else _servers.Add(d.Result);
                ServerStorage.Save(_servers); RefreshList();
            }
        }

        private void DeleteEntry()
        {
            var picked = _list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as ServerEntry).Where(s => s != null).ToList();
            if (picked.Count == 0) return;
            string what = picked.Count == 1 ? "“" + picked[0].Name + "”" : "选中的 " + picked.Count + " 台服务器";
            if (MessageBox.Show(this, "确定删除" + what + "吗？", "删除服务器", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes || _locked) return;
            foreach (var s in picked) _servers.Remove(s);
            ServerStorage.Save(_servers); RefreshList();
        }

        /// <summary>
        /// RDP goes through mstsc.exe with a .rdp file built from the entry; FTP, SFTP and SSH
        /// start their command-line clients. All are looked up on PATH.
        /// </summary>
        private void ConnectSelected()
        {
            var s = Sel;
            if (s == null) return;
            string host = SelHost();
            if (Net35.IsWhite(host)) { MessageBox.Show(this, "该服务器未填写连接 IP。", "连接", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            int port = s.Port ?? DefaultPort(s.Proto);
            string target = Net35.IsWhite(s.Username) ? host : s.Username + "@" + host;
            string proto = ProtoText(s.Proto);
            try
            {
                if (proto == "RDP") StartClient("mstsc.exe", "\"" + WriteRdpFile(s, host, port) + "\"");
                else if (proto == "SSH") StartClient("ssh.exe", "-p " + port + " " + target);
                else if (proto == "SFTP") StartClient("sftp.exe", "-P " + port + " " + target);
                else
                {
                    // ftp.exe 命令行不能带端口，只能用 -s: 脚本执行 open；账号随后在控制台里输入
                    string script = Net35.Combine(Path.GetTempPath(), "ShortcutToolkit_ftp_" + (s.Id ?? "server") + ".txt");
                    File.WriteAllText(script, "open " + host + " " + port + "\r\n" + (s.Username ?? "") + "\r\n", Encoding.Default);
                    StartClient("ftp.exe", "-s:\"" + script + "\"");
                }
                _statusLabel.Text = "正在连接 " + proto + " " + host + ":" + port + " …";
            }
            catch (Exception ex) { MessageBox.Show(this, "启动连接失败：" + ex.Message, "连接", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private static void StartClient(string exe, string args) { Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }); }

        /// <summary>
        /// Writes the connection file to the temp folder and returns its path. The password is
        /// not written: mstsc only accepts a DPAPI-protected one, so it asks for it on connect.
        /// </summary>
        private static string WriteRdpFile(ServerEntry s, string host, int port)
        {
            var ex = s.Extra ?? new Dictionary<string, object>();
            var lines = new List<string>
            {
                "full address:s:" + host + ":" + port,
                "username:s:" + (s.Username ?? ""),
                // 映射磁盘：把本机全部磁盘带进远程会话
                "drivestoredirect:s:" + (GetBool(ex, "mapDrives") ? "*" : ""),
                // 超限重试：连接断开后自动重连
                "autoreconnection enabled:i:" + (GetBool(ex, "retry") ? "1" : "0"),
                // 强制登录：以管理会话（mstsc /admin）登录，会话数已满时也能进入
                "administrative session:i:" + (GetBool(ex, "forceLogin") ? "1" : "0")
            };
            string path = Net35.Combine(Path.GetTempPath(), "ShortcutToolkit_" + (s.Id ?? "server") + ".rdp");
            // mstsc 自己保存的 .rdp 是 UTF-16 LE 带 BOM，这里保持一致
            File.WriteAllLines(path, lines, Encoding.Unicode);
            return path;
        }

        /// <summary>
        /// Probes every saved entry (not only the filtered rows) on its connect host and port,
        /// all at once without blocking a thread; each probe gives up after 1.5 s.
        /// </summary>
        private async void RefreshOnlineAsync()
        {
            var targets = _servers.Select(s => new { Entry = s, Host = SelectHost(s), Port = s.Port ?? DefaultPort(s.Proto) }).ToList();
            if (targets.Count == 0) return;
            _statusLabel.Text = "正在检测 " + targets.Count + " 台服务器的在线状态…";
            var results = await Task.WhenAll(targets.Select(t => Probe(t.Host, t.Port)));
            if (IsDisposed) return;
            for (int i = 0; i < targets.Count; i++) _online[targets[i].Entry] = results[i];
            RefreshList();
            _statusLabel.Text = string.Format("在线检测完成：在线 {0} 台，离线 {1} 台。", results.Count(r => r), results.Count(r => !r));
        }

        private static async Task<bool> Probe(string host, int port)
        {
            if (Net35.IsWhite(host)) return false;
            try
            {
                using (var c = new TcpClient())
                {
                    var connect = c.ConnectAsync(host, port);
                    return await Task.WhenAny(connect, Task.Delay(1500)) == connect && c.Connected;
                }
            }
            catch { return false; }
        }

        private void OnVaultLocked(object sender, EventArgs e)
        {
            _locked = true;
            _servers.Clear(); _online.Clear(); _list.Items.Clear();
            _body.Visible = false; _unlockBtn.Visible = true;
            _statusLabel.Text = "已锁定：服务器列表已隐藏，输入主密码后恢复。";
        }

        /// <summary>Reloads from disk after unlocking, so _servers holds the freshly decrypted list.</summary>
        private void UnlockAndReload()
        {
            if (!PromptUnlock()) return;
            _servers.Clear(); _servers.AddRange(ServerStorage.Load());
            _locked = false;
            _unlockBtn.Visible = false; _body.Visible = true;
            RefreshList();
        }

        /// <summary>Asks until the password is right; false when the prompt is cancelled.</summary>
        private bool PromptUnlock()
        {
            while (true)
            {
                string pwd = AskPassword("解锁服务器管理", "请输入主密码：");
                if (pwd == null) return false;
                if (MasterVault.TryUnlock(pwd)) return true;
                MessageBox.Show(DialogOwner, "主密码不正确，请重新输入。", "解锁", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sets a master password when there is none; otherwise changes or clears it. The vault
        /// re-encrypts the saved servers itself, and its refusals are shown as they come.
        /// </summary>
        private void MasterPassword_Click(object sender, EventArgs e)
        {
            try
            {
                if (!MasterVault.HasMasterPassword)
                {
                    string pwd = AskNewPassword("设置主密码");
                    if (pwd == null) return;
                    MasterVault.SetMasterPassword(null, pwd);
                    _statusLabel.Text = "已设置主密码：空闲一段时间后自动锁定，解锁需输入主密码。";
                    return;
                }
                var choice = MessageBox.Show(this, "是：修改主密码\r\n否：清除主密码", "主密码", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (choice != DialogResult.Yes && choice != DialogResult.No) return;
                string current = AskPassword("主密码", "请输入当前主密码：");
                if (current == null) return;
                if (choice == DialogResult.No)
                {
                    MasterVault.ClearMasterPassword(current);
                    _statusLabel.Text = "已清除主密码，服务器密码改用本机密钥加密。";
                    return;
                }
                string next = AskNewPassword("修改主密码");
                if (next == null) return;
                if (!MasterVault.SetMasterPassword(current, next)) { MessageBox.Show(this, "当前主密码不正确，主密码未修改。", "主密码", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                _statusLabel.Text = "已修改主密码。";
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "主密码", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>Null when cancelled or when the two entries differ (a typo would lock the list for good).</summary>
        private string AskNewPassword(string title)
        {
            string pwd = AskPassword(title, "新主密码（至少 4 位）：");
            if (pwd == null) return null;
            if (AskPassword(title, "再次输入新主密码：") == pwd) return pwd;
            MessageBox.Show(this, "两次输入的主密码不一致。", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        /// <summary>Before the window is shown (the unlock at start) dialogs have no owner.</summary>
        private IWin32Window DialogOwner { get { return Visible ? this : null; } }

        /// <summary>A small password prompt; null when cancelled.</summary>
        private string AskPassword(string title, string caption)
        {
            using (var f = new HighDpiForm { Text = title, StartPosition = Visible ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ClientSize = new Size(320, 110), BackColor = PageBackColor, ForeColor = TextColor })
            {
                var box = new TextBox { Location = new Point(14, 38), Width = 292, UseSystemPasswordChar = true };
                var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(136, 72), Size = new Size(80, 28) };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(226, 72), Size = new Size(80, 28) };
                f.Controls.AddRange(new Control[] { new Label { Text = caption, Location = new Point(12, 14), AutoSize = true }, box, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog(DialogOwner) == DialogResult.OK ? box.Text : null;
            }
        }

        private partial class ServerEditDialog
        {
            [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
            private static extern int NetUserChangePassword(string domainname, string username, string oldpassword, string newpassword);

            private static TextBox Field(GroupBox parent, string caption, int y, int x, int width)
            {
                parent.Controls.Add(new Label { Text = caption, Location = new Point(x - 64, y + 4), AutoSize = true });
                var box = new TextBox { Location = new Point(x, y), Width = width };
                parent.Controls.Add(box);
                return box;
            }

            /// <summary>
            /// 64 symbols, so a random byte masked to 6 bits picks each one with equal chance.
            /// </summary>
            private static string GenerateRandomPassword(int length)
            {
                const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789@#";
                var bytes = new byte[length];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                var sb = new StringBuilder(length);
                foreach (var b in bytes) sb.Append(chars[b & 63]);
                return sb.ToString();
            }

            private string CurrentProto() { return _protoFtp.Checked ? "ftp" : (_protoSftp.Checked ? "sftp" : (_protoSsh.Checked ? "ssh" : "rdp")); }

            /// <summary>Null or unknown protocols select RDP.</summary>
            private void SetProto(string proto) { (proto == "ftp" ? _protoFtp : (proto == "sftp" ? _protoSftp : (proto == "ssh" ? _protoSsh : _protoRdp))).Checked = true; }

            /// <summary>
            /// Changes the Windows account password on the server (SMB, \\host) from the saved old
            /// password to the one typed in, then writes the new one into the saved entry.
            /// </summary>
            private void SyncChange_Click(object sender, EventArgs e)
            {
                const string title = "同步修改服务器";
                string newPwd = _pwd.Text;
                if (Net35.IsWhite(newPwd)) { MessageBox.Show(this, "请先在密码框输入新密码。", title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (newPwd == _oldPassword) { MessageBox.Show(this, "新密码与已保存的密码相同，无需同步。", title, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // 与连接时一致：默认线路为网通且填了网通 IP 时用网通 IP
                bool netcom = _old.Extra != null && GetStr(_old.Extra, "defaultLine", "telecom") == "netcom" && !Net35.IsWhite(_host2.Text);
                string host = (netcom ? _host2.Text : _host.Text).Trim();
                int rc;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    rc = NetUserChangePassword("\\\\" + host, _user.Text.Trim(), _oldPassword, newPwd);
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    MessageBox.Show(this, "同步修改失败：本机无法调用 Windows 网络接口（" + ex.Message + "）。", title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                finally { Cursor = Cursors.Default; }
                if (rc != 0) { MessageBox.Show(this, "同步修改失败：" + new Win32Exception(rc).Message + "（错误码 " + rc + "）", title, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                // 服务器已改好：立即覆盖本地保存的密码，即使随后取消对话框也不会丢
                var all = ServerStorage.Load();
                var saved = all.FirstOrDefault(x => x.Id == _old.Id);
                if (saved != null) { saved.Password = newPwd; ServerStorage.Save(all); }
                _old.Password = newPwd; _oldPassword = newPwd;
                MessageBox.Show(this, "服务器密码已修改，本地保存的密码已同步更新。", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
