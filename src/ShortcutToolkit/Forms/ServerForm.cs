/*
 * Manages the server host list behind a ListView: CSV and JSON export and import, status text for
 * expiry dates, keyboard shortcuts, connection IP selection and clipboard copying, plus a nested
 * dialog that edits one entry. All of these read or change the shared `_servers` list. After an
 * import the list is written once through `ServerStorage.Save` and then redrawn with
 * `RefreshList`. The `Extra` dictionary keys `defaultLine`, `mapDrives`, `forceLogin` and `retry`
 * carry the same meaning in the exporter, both importers, `SelectHost` and the dialog. Sensitive
 * copies start a timer that later clears the clipboard, but only if it still holds the copied
 * text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using ShortcutToolkit.Utilities;

namespace ShortcutToolkit.Forms
{
    public partial class ServerForm : ToolFormBase
    {
        private ListView _list;
        /// <summary>
        /// Rebuilt on every sensitive copy; the previous timer is stopped first, so only the latest
        /// copy's countdown runs.
        /// </summary>
        private Timer _clipboardClearTimer;
        /// <summary>
        /// Remembers the last sensitive text so the timer can tell whether the clipboard still
        /// holds it before clearing.
        /// </summary>
        private string _clipboardSecuredText;
        private Label _statusLabel;
        private readonly List<ServerEntry> _servers;
        private string _protoFilter = null;
        private ToolTip _tooltip;

        /// <summary>
        /// Uses the first selected row's Tag; it is null when nothing is selected or when the Tag
        /// is not a ServerEntry.
        /// </summary>
        private ServerEntry Sel { get { return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as ServerEntry : null; } }

        /// <summary>
        /// Only "json" picks the JSON branch; any other value, including the default, writes CSV.
        /// </summary>
        private void ExportHosts(string format = "csv")
        {
            if (format == "json")
            {
                using (var d = new SaveFileDialog { Filter = "JSON 主机清单|*.json", FileName = "服务器主机备份_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json" })
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    // Serializes every entry in full, including Id and Extra, so a JSON file
                    // round-trips more than the CSV columns do.
                    File.WriteAllText(d.FileName, JsonConvert.SerializeObject(_servers, Formatting.Indented), Encoding.UTF8);
                    MessageBox.Show(this, "已导出 " + _servers.Count + " 台主机（JSON，含全字段）。", "导出");
                }
                return;
            }
            using (var sd = new SaveFileDialog { Filter = "CSV 主机清单|*.csv", FileName = "服务器主机备份_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv" })
            {
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                var sb = new StringBuilder();
                // The 13 header columns match the field order of each row below; the CSV importer
                // reads columns by position and skips this first line.
                sb.AppendLine("协议,电信IP,网通IP,端口,账号,密码,机房,到期,备注,默认线路,映射磁盘,强制登录,超限重试");
                foreach (var s in _servers)
                {
                    // A missing Extra becomes an empty dictionary, so the helpers fall back to
                    // "telecom" and false.
                    var ex = s.Extra ?? new Dictionary<string, object>();
                    // A null Port is written as the protocol default, e.g. proto "ftp" gives 21.
                    // Every field goes through Csv, so commas and quotes inside values survive
                    // SplitCsv on import.
                    sb.AppendLine(Net35.Join(",", new[] { s.Proto, s.Host, s.Host2, (s.Port ?? DefaultPort(s.Proto)).ToString(), s.Username, s.Password, s.ServerRoom, s.ExpireDate, s.Remark, GetStr(ex, "defaultLine", "telecom"), GetBool(ex, "mapDrives") ? "是" : "否", GetBool(ex, "forceLogin") ? "是" : "否", GetBool(ex, "retry") ? "是" : "否" }.Select(Csv)));
                }
                File.WriteAllText(sd.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show(this, "已导出 " + _servers.Count + " 台主机清单（CSV）。", "导出");
            }
        }

        /// <summary>
        /// "json" appends every entry, "json-merge" skips ones already present, and any other value
        /// reads CSV.
        /// </summary>
        private void ImportHosts(string format = "csv")
        {
            if (format == "json" || format == "json-merge")
            {
                using (var d = new OpenFileDialog { Filter = "JSON 主机清单|*.json|所有文件|*.*" })
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // File read and parse errors are caught below and only shown as a message;
                        // nothing is saved in that case.
                        var items = JsonConvert.DeserializeObject<List<ServerEntry>>(File.ReadAllText(d.FileName, Encoding.UTF8));
                        if (items == null || items.Count == 0) { MessageBox.Show(this, "未找到有效主机记录。", "导入"); return; }
                        int count = 0;
                        foreach (var item in items)
                        {
                            // Entries with neither IP are skipped and not counted.
                            if (Net35.IsWhite(item.Host) && Net35.IsWhite(item.Host2)) continue;
                            // A fresh Id replaces the imported one; the count suffix keeps Ids
                            // distinct when several items get the same tick value. Skipped
                            // duplicates do not advance count.
                            item.Id = "srv_" + DateTime.Now.Ticks + "_" + count; if (item.Extra == null) item.Extra = new Dictionary<string, object>();
                            // An entry is a duplicate when Host matches case-insensitively and the
                            // effective port matches after defaults. Example: an existing ssh
                            // entry with a null Port (22) matches an incoming entry on the same
                            // host with Port 22.
                            if (format == "json-merge" && _servers.Any(existing => string.Equals(existing.Host, item.Host, StringComparison.OrdinalIgnoreCase) && (existing.Port ?? DefaultPort(existing.Proto)) == (item.Port ?? DefaultPort(item.Proto)))) continue;
                            _servers.Add(item); count++;
                        }
                        // Saves and redraws once after the loop; the message reports only the
                        // entries actually added.
                        ServerStorage.Save(_servers); RefreshList(); MessageBox.Show(this, "已" + (format == "json-merge" ? "合并" : "") + "导入 " + count + " 台主机。", "导入");
                    }
                    catch (Exception ex) { MessageBox.Show(this, "JSON 解析失败：" + ex.Message, "导入错误"); }
                }
                return;
            }
            using (var d = new OpenFileDialog { Filter = "CSV/TXT 主机清单|*.csv;*.txt|所有文件|*.*" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The first line is always dropped as the header, whatever it contains.
                var rows = File.ReadAllLines(d.FileName, Encoding.UTF8).Skip(1);
                int count = 0;
                foreach (var row in rows)
                {
                    var parts = SplitCsv(row);
                    // Columns 0–8 (protocol through remark) are required; columns 9–12 are
                    // optional. When a column is missing its Extra key is not written, so readers
                    // fall back to their defaults.
                    if (parts.Count < 9) continue;
                    var ex = new Dictionary<string, object>();
                    // Only "netcom" (trimmed, any case) selects that line; every other value
                    // becomes "telecom".
                    if (parts.Count > 9) ex["defaultLine"] = parts[9].Trim().ToLowerInvariant() == "netcom" ? "netcom" : "telecom";
                    if (parts.Count > 10) ex["mapDrives"] = parts[10].Trim() == "是";
                    if (parts.Count > 11) ex["forceLogin"] = parts[11].Trim() == "是";
                    if (parts.Count > 12) ex["retry"] = parts[12].Trim() == "是";
                    // An unparsable port takes the default for this row's protocol text. Name is
                    // the remark, or the first IP when the remark is blank. Unlike the JSON path,
                    // rows with both IPs empty are still added.
                    _servers.Add(new ServerEntry { Id = "srv_" + DateTime.Now.Ticks + "_" + count, Proto = parts[0], Host = parts[1], Host2 = parts[2], Port = int.TryParse(parts[3], out int port) ? port : DefaultPort(parts[0]), Username = parts[4], Password = parts[5], ServerRoom = parts[6], ExpireDate = parts[7], Remark = parts[8], Name = Net35.IsWhite(parts[8]) ? parts[1] : parts[8], Extra = ex });
                    count++;
                }
                ServerStorage.Save(_servers); RefreshList(); MessageBox.Show(this, "已导入 " + count + " 台主机。", "导入");
            }
        }

        /// <summary>
        /// Dates that fail to parse, including empty ones, count as neither expired nor due soon.
        /// </summary>
        private void UpdateExpireStatus()
        {
            int expired = _servers.Count(s => DateTime.TryParse(s.ExpireDate, out var d) && d < DateTime.Today);
            // The 7-day window is inclusive at both ends. Example: if today is the 10th, a date of
            // the 17th counts as soon and the 18th does not.
            int soon = _servers.Count(s => DateTime.TryParse(s.ExpireDate, out var d) && d >= DateTime.Today && d <= DateTime.Today.AddDays(7));
            // When both counts are zero the label is left unchanged rather than cleared.
            if (expired > 0 || soon > 0)
                _statusLabel.Text = string.Format("到期提示：已到期 {0} 台，7 天内到期 {1} 台；列表已用红色标记，不再弹窗打扰。", expired, soon);
        }

        private void AutoSizeColumns()
        {
            // A width of -2 makes the ListView size each column to its heading.
            foreach (ColumnHeader col in _list.Columns) col.Width = -2;
        }
        private void List_MouseMove(object sender, MouseEventArgs e)
        {
            var hit = _list.HitTest(e.Location);
            // When the pointer is over no item, the tooltip keeps whatever text it last had.
            if (hit.Item != null && hit.SubItem != null)
            {
                string txt = hit.SubItem.Text;
                // The tooltip shows the full text only when it is wider than its cell; otherwise
                // it is cleared with an empty string.
                if (!Net35.IsWhite(txt) && TextRenderer.MeasureText(txt, _list.Font).Width > hit.SubItem.Bounds.Width)
                    _tooltip.SetToolTip(_list, txt);
                else _tooltip.SetToolTip(_list, "");
            }
        }

        private void List_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete and Enter act on any selection, while F2 requires exactly one selected row.
            if (e.KeyCode == Keys.Delete && _list.SelectedItems.Count > 0) { e.Handled = true; DeleteEntry(); }
            else if (e.KeyCode == Keys.Return && _list.SelectedItems.Count > 0) { e.Handled = true; ConnectSelected(); }
            else if (e.KeyCode == Keys.F2 && _list.SelectedItems.Count == 1) { e.Handled = true; EditSelectedByDialog(); }
        }

        private void OnServerFormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.N) { e.Handled = true; AddServerByDialog(); }
            else if (e.KeyCode == Keys.F5) { e.Handled = true; RefreshOnlineAsync(); }
        }

        // 按默认线路选择连接 IP；若网通优先但无网通 IP，自动回退电信
        private string SelectHost(ServerEntry s)
        {
            // Creates Extra on the entry itself, so the stored entry is changed as a side effect
            // of reading it.
            if (s.Extra == null) s.Extra = new Dictionary<string, object>();
            bool netcom = GetStr(s.Extra, "defaultLine", "telecom") == "netcom";
            // Example: with defaultLine "netcom" and a blank Host2, the telecom Host is returned.
            if (netcom && !Net35.IsWhite(s.Host2)) return s.Host2;
            return s.Host;
        }
        /// <summary>
        /// Returns an empty string when no row is selected.
        /// </summary>
        private string SelHost() { return Sel != null ? SelectHost(Sel) : ""; }

        private string ActiveProtoFilter() { return _protoFilter; }

        private void CopyFullLoginInfo()
        {
            var s = Sel;
            if (s == null) return;
            string txt = string.Format("IP：{0}\r\n端口：{1}\r\n账号：{2}\r\n密码：{3}", SelectHost(s), s.Port ?? DefaultPort(s.Proto), s.Username, s.Password);
            // Passing true marks the copy as sensitive, which starts the clipboard-clearing timer.
            CopyText(txt, true);
            _statusLabel.Text = "已复制 IP、端口、账号、密码（60 秒后自动清空剪贴板）。";
        }
        /// <summary>
        /// Any value other than "rdp" or "ftp", including "sftp", "ssh" and null, gets 22.
        /// </summary>
        private static int DefaultPort(string proto) { return proto == "rdp" ? 3389 : (proto == "ftp" ? 21 : 22); }
        /// <summary>
        /// Unknown or null protocols display as RDP.
        /// </summary>
        private static string ProtoText(string proto) { return proto == "ftp" ? "FTP" : (proto == "sftp" ? "SFTP" : (proto == "ssh" ? "SSH" : "RDP")); }
        /// <summary>
        /// The stored value is parsed from its ToString(), so both a bool true and the string
        /// "True" count. Missing, null or unparsable values give false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> ex, string key) { return ex.ContainsKey(key) && bool.TryParse(ex[key]?.ToString(), out var v) && v; }
        /// <summary>
        /// Falls back to def both when the key is absent and when its value is null.
        /// </summary>
        private static string GetStr(Dictionary<string, object> ex, string key, string def) { return ex.ContainsKey(key) ? (ex[key]?.ToString() ?? def) : def; }
        /// <summary>
        /// Always quotes the field and doubles inner quotes; null becomes "".
        /// </summary>
        private static string Csv(string s) { return "\"" + (s ?? "").Replace("\"", "\"\"") + "\""; }

        /// <summary>
        /// Empty text is ignored and clipboard errors are swallowed. With a setting of 60 seconds
        /// the Interval is 60000 ms. A setting of zero or less skips the timer, so the text stays
        /// on the clipboard. On Tick the clipboard is cleared only if it still holds this text, so
        /// anything copied since is kept.
        /// </summary>
        private void CopyText(string s, bool sensitive = false) { if (string.IsNullOrEmpty(s)) return; try { Clipboard.SetText(s); } catch { } if (sensitive) { _clipboardSecuredText = s; var seconds = SettingsService.Load().ClipboardClearSeconds; if (seconds <= 0) return; _clipboardClearTimer?.Stop(); _clipboardClearTimer = new Timer { Interval = seconds * 1000 }; _clipboardClearTimer.Tick += (_, __) => { _clipboardClearTimer.Stop(); try { if (_clipboardSecuredText != null && Clipboard.GetText() == _clipboardSecuredText) Clipboard.Clear(); } catch { } _clipboardSecuredText = null; _statusLabel.Text = "剪贴板中的敏感信息已自动清空（安全保护）。"; }; _clipboardClearTimer.Start(); } }
        /// <summary>
        /// A null Port falls back to the default for the proto argument, not for the entry's own
        /// Proto. "ftp" produces a URL; every other value produces an ssh command line.
        /// </summary>
        private void CopyCommand(string proto) { var s = Sel; if (s == null) return; string host = SelectHost(s); int port = s.Port ?? DefaultPort(proto); string cmd = proto == "ftp" ? string.Format("ftp://{0}@{1}:{2}/", s.Username, host, port) : string.Format("ssh -p {0} {1}@{2}", port, s.Username, host); CopyText(cmd); _statusLabel.Text = "已复制连接命令。"; }

        /// <summary>
        /// Works character by character: a quote toggles quoted mode, a doubled quote inside quotes
        /// adds one literal quote, and commas split fields only outside quotes. Example:
        /// "a,b","c""d",e gives [a,b], [c"d], [e]. An empty line gives one empty field.
        /// </summary>
        private static List<string> SplitCsv(string line) { var r = new List<string>(); var sb = new StringBuilder(); bool quote = false; for (int i = 0; i < line.Length; i++) { char c = line[i]; if (c == '"') { if (quote && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else quote = !quote; } else if (c == ',' && !quote) { r.Add(sb.ToString()); sb.Clear(); } else sb.Append(c); } r.Add(sb.ToString()); return r; }
        private Button MkTopBtn(string t, EventHandler h) { var b = new Button { Text = t, AutoSize = true, Height = 25, Margin = new Padding(6, 0, 0, 0) }; b.Click += h; return b; }

        /// <summary>
        /// These colours are read from UiTheme once, when the class is first initialized.
        /// </summary>
        private static readonly Color PageBackColor = UiTheme.Page;
        private static readonly Color PanelBackColor = UiTheme.SurfaceAlt;
        private static readonly Color HeaderBackColor = UiTheme.Header;
        private static readonly Color AccentColor = UiTheme.Accent;
        private static readonly Color TextColor = UiTheme.Text;

        private partial class ServerEditDialog : HighDpiForm
        {
            /// <summary>
            /// In edit mode LoadOld points this at the original entry; a successful BuildResult
            /// replaces it with a new object.
            /// </summary>
            public ServerEntry Result { get; private set; } = new ServerEntry();
            private readonly RadioButton _protoRdp, _protoFtp, _protoSftp, _protoSsh;
            private readonly TextBox _host, _host2, _port, _user, _pwd, _room, _remark;
            private readonly DateTimePicker _expire;
            private readonly CheckBox _plainPwd;
            private readonly ServerEntry _old;
            private readonly Button _saveBtn, _syncBtn;
            /// <summary>
            /// Holds the stored password as loaded, unaffected by later edits to the password box.
            /// </summary>
            private string _oldPassword = "";
            /// <summary>
            /// A null old means add mode; defaultProto is used only in that case, and "rdp" is used
            /// when it is empty.
            /// </summary>
            public ServerEditDialog(ServerEntry old, string defaultProto)
            {
                _old = old; Text = old == null ? "新增服务器" : "编辑服务器"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(560, 342);
                BackColor = PageBackColor; ForeColor = TextColor;
                var grpProto = new GroupBox { Text = "连接协议", Location = new Point(12, 10), Size = new Size(530, 56) };
                _protoRdp = new RadioButton { Text = "RDP3389", Location = new Point(18, 24), AutoSize = true, Checked = true };
                _protoFtp = new RadioButton { Text = "FTP", Location = new Point(130, 24), AutoSize = true };
                _protoSftp = new RadioButton { Text = "SFTP", Location = new Point(210, 24), AutoSize = true };
                _protoSsh = new RadioButton { Text = "SSH", Location = new Point(300, 24), AutoSize = true };
                grpProto.Controls.AddRange(new Control[] { _protoRdp, _protoFtp, _protoSftp, _protoSsh }); Controls.Add(grpProto);
                var grpInfo = new GroupBox { Text = "服务器登录信息", Location = new Point(12, 74), Size = new Size(530, 230) };
                _host = Field(grpInfo, "电信IP", 28, 86, 170);
                _host2 = Field(grpInfo, "网通IP", 62, 86, 170);
                var fieldTip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 300, ReshowDelay = 100 };
                fieldTip.SetToolTip(_host, "填写电信 IP 或 BGP IP；一般服务器只填这里即可。");
                fieldTip.SetToolTip(_host2, "双线服务器可填写网通 IP；没有就留空。");
                _port = Field(grpInfo, "端口", 96, 86, 80);
                _user = Field(grpInfo, "账号", 130, 86, 170);
                _pwd = Field(grpInfo, "密码", 164, 86, 170); _pwd.UseSystemPasswordChar = true;
                _plainPwd = new CheckBox { Text = "显示密码", Location = new Point(270, 166), AutoSize = true };
                _plainPwd.CheckedChanged += (_, __) => _pwd.UseSystemPasswordChar = !_plainPwd.Checked;
                grpInfo.Controls.Add(_plainPwd);
                _room = Field(grpInfo, "机房", 28, 350, 150);
                grpInfo.Controls.Add(new Label { Text = "到期", Location = new Point(286, 66), AutoSize = true });
                _expire = new DateTimePicker { Location = new Point(350, 62), Width = 150, Format = DateTimePickerFormat.Short };
                grpInfo.Controls.Add(_expire);
                _remark = Field(grpInfo, "备注", 96, 350, 150);
                var rndBtn = new Button { Text = "随机密码", Location = new Point(350, 162), Size = new Size(82, 26) };
                // A generated password is shown in plain text so the user can see it.
                rndBtn.Click += (_, __) => { _pwd.Text = GenerateRandomPassword(12); _plainPwd.Checked = true; };
                grpInfo.Controls.Add(rndBtn);
                Controls.Add(grpInfo);
                _syncBtn = new Button { Text = "同步修改服务器", Location = new Point(200, 302), Size = new Size(130, 30) }; _syncBtn.Click += SyncChange_Click;
                _saveBtn = new Button { Text = "仅保存", DialogResult = DialogResult.OK, Location = new Point(346, 302), Size = new Size(88, 30) };
                // The button's OK result would close the dialog, so a failed validation resets it
                // to None and keeps the dialog open.
                _saveBtn.Click += (_, e) => { if (!BuildResult()) DialogResult = DialogResult.None; };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(454, 302), Size = new Size(88, 30) };
                Controls.Add(_syncBtn); Controls.Add(_saveBtn); Controls.Add(cancel);
                AcceptButton = _saveBtn; CancelButton = cancel;
                var tip = new ToolTip(); tip.SetToolTip(_syncBtn, "用已保存的旧密码连接服务器，通过 SMB(445) 远程将密码改为输入框中的新密码，成功后自动覆盖本地保存的密码（仅 RDP3389 支持）");
                foreach (var r in new[] { _protoRdp, _protoFtp, _protoSftp, _protoSsh })
                    r.CheckedChanged += (sender, __) => { if (((RadioButton)sender).Checked) { _port.Text = DefaultPort(CurrentProto()).ToString(); UpdateProtocolDefaults(); } UpdateSyncButtonState(); };
                // Runs after the handlers are attached. In edit mode SetProto may fire them, but
                // LoadOld then writes the stored port over the default.
                LoadOld(defaultProto);
            }
            /// <summary>
            /// The expiry date defaults to today; if an existing date fails to parse, today stays
            /// and is saved on OK.
            /// </summary>
            private void LoadOld(string defaultProto) { _expire.Value = DateTime.Today; if (_old == null) { SetProto(string.IsNullOrEmpty(defaultProto) ? "rdp" : defaultProto); _port.Text = DefaultPort(CurrentProto()).ToString(); UpdateProtocolDefaults(); UpdateSyncButtonState(); return; } Result = _old; SetProto(_old.Proto); _host.Text = _old.Host ?? ""; _host2.Text = _old.Host2 ?? ""; _port.Text = (_old.Port ?? DefaultPort(_old.Proto)).ToString(); _user.Text = _old.Username ?? ""; _pwd.Text = _old.Password ?? ""; _room.Text = _old.ServerRoom ?? ""; _remark.Text = _old.Remark ?? ""; if (DateTime.TryParse(_old.ExpireDate, out var d)) _expire.Value = d; _oldPassword = _old.Password ?? ""; UpdateSyncButtonState(); }
            private bool BuildResult()
            {
                string proto = CurrentProto();
                // At least one of the two IPs is required; focus returns to the first IP box.
                if (Net35.IsWhite(_host.Text) && Net35.IsWhite(_host2.Text)) { MessageBox.Show(this, "请填写至少一个服务器 IP。", "新增/编辑服务器", MessageBoxButtons.OK, MessageBoxIcon.Warning); _host.Focus(); return false; }
                // The Id is kept when editing, so saving updates the same entry. An unparsable
                // port takes the protocol default, e.g. "abc" with ssh gives 22. The date is
                // always stored as yyyy-MM-dd.
                var oldExtra = _old == null ? null : _old.Extra; Result = new ServerEntry { Id = Net35.IsWhite(_old?.Id) ? "srv_" + DateTime.Now.Ticks : _old.Id, Proto = proto, Host = _host.Text.Trim(), Host2 = _host2.Text.Trim(), Port = int.TryParse(_port.Text, out int n) ? n : DefaultPort(proto), Username = _user.Text.Trim(), Password = _pwd.Text, ServerRoom = _room.Text.Trim(), ExpireDate = _expire.Value.ToString("yyyy-MM-dd"), Remark = _remark.Text.Trim(), Extra = new Dictionary<string, object>() };
                Result.Name = Net35.IsWhite(Result.Remark) ? Result.Host : Result.Remark;
                // New entries get true for all three flags and "telecom". Edited entries copy
                // their old values, where a missing key reads as false.
                Result.Extra["mapDrives"] = oldExtra == null ? true : GetBool(oldExtra, "mapDrives"); Result.Extra["retry"] = oldExtra == null ? true : GetBool(oldExtra, "retry"); Result.Extra["forceLogin"] = oldExtra == null ? true : GetBool(oldExtra, "forceLogin"); Result.Extra["defaultLine"] = oldExtra == null ? "telecom" : GetStr(oldExtra, "defaultLine", "telecom"); return true;
            }
            /// <summary>
            /// Fills "Administrator" only when the account box is blank, so a typed name is never
            /// replaced.
            /// </summary>
            private void UpdateProtocolDefaults() { if (CurrentProto() == "rdp" && Net35.IsWhite(_user.Text)) _user.Text = "Administrator"; }

            /// <summary>
            /// Sync is available only when editing an existing entry with RDP selected.
            /// </summary>
            private void UpdateSyncButtonState() { bool isRdp = _protoRdp.Checked; bool isEdit = _old != null; _syncBtn.Enabled = isRdp && isEdit; }
        }
    }
}
