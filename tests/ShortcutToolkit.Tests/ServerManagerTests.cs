/*
 * Drives ServerForm the way a user would. Keys go through the protected OnKeyDown, buttons are
 * clicked, and private fields and methods are reached by reflection through UiTest's Get and Call.
 * Modal dialogs block the calling code, so a WinForms timer ticks every 50 ms. On each tick it
 * picks the newest visible modal form it has not seen, records "title|message" in _seen, and posts
 * the next step that Run queued. Run then waits for the queue to drain and rethrows any error a
 * step raised. Reset clears settings, the master password and servers.json before and after each
 * test, because these tests share the real files under AppPaths. Persistence is checked by opening
 * a fresh form and reading what it loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;
using static ShortcutToolkit.Tests.UiTest;

namespace ShortcutToolkit.Tests
{
    /// <summary>
    /// The server manager: through ServerForm's own wiring (private members by reflection)
    /// and through ServerStorage and MasterVault. Modal dialogs are answered by a WinForms timer
    /// that hands each new one to the next queued step.
    /// </summary>
    public class ServerManagerTests : IDisposable
    {
        /// <summary>
        /// Lets reflection reach private and static members as well as public ones.
        /// </summary>
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        private static string ServersJson { get { return Path.Combine(AppPaths.DataDir, "servers.json"); } }
        private readonly TempDir _tmp = new TempDir();
        private readonly List<Form> _forms = new List<Form>();
        /// <summary>
        /// Creating forms can replace SynchronizationContext.Current; Dispose restores the one
        /// captured here.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly Queue<Action<Form>> _steps = new Queue<Action<Form>>();
        /// <summary>
        /// A dialog stays open for a while after its step is posted, so later ticks must not hand
        /// it a second step.
        /// </summary>
        private readonly HashSet<Form> _handled = new HashSet<Form>();
        /// <summary>Title and message of every dialog the driver saw, in order.</summary>
        private readonly List<string> _seen = new List<string>();
        private readonly System.Windows.Forms.Timer _driver = new System.Windows.Forms.Timer { Interval = 50 };
        /// <summary>
        /// Set when a step throws; Run rethrows it wrapped so the failure surfaces in the test.
        /// </summary>
        private Exception _stepError;

        public ServerManagerTests()
        {
            Reset();
            _driver.Tick += (_, __) =>
            {
                // The last matching entry in OpenForms is the newest dialog, so a message box
                // opened from inside a dialog is answered before its parent.
                var d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && !_handled.Contains(x));
                if (d == null) return;
                _handled.Add(d);
                // msgbox_text is a private field of Mono's message box form. Other dialogs lack
                // it, the ?. yields null, and the entry ends in "|".
                _seen.Add(d.Text + "|" + d.GetType().GetField("msgbox_text", Any)?.GetValue(d));
                // An unexpected dialog, or a step that throws, closes the dialog so the test goes on.
                // The step runs after this tick returns: Mono does not fire a timer again while its
                // own tick is running, and a step may open the next dialog.
                var step = _steps.Count > 0 ? _steps.Dequeue() : Answer(DialogResult.Cancel);
                // Posted rather than run inline so this tick returns first and the timer can fire
                // again for any dialog the step opens.
                d.BeginInvoke(new Action(() =>
                {
                    try { step(d); }
                    catch (Exception ex) { _stepError = ex; d.DialogResult = DialogResult.Cancel; }
                }));
            };
            _driver.Start();
        }

        public void Dispose()
        {
            // The timer stops first so no step runs against forms that are being disposed.
            _driver.Dispose();
            SynchronizationContext.SetSynchronizationContext(_context);
            foreach (var f in _forms) f.Dispose();
            Reset();
            _tmp.Dispose();
        }

        /// <summary>No master password, machine key active, no servers or settings on disk.</summary>
        private static void Reset()
        {
            // Settings are written back to defaults and the master password is cleared before the
            // files are deleted, so the next test starts with the machine key and nothing on disk.
            SettingsService.Save(new AppSettings());
            MasterVault.ClearMasterPassword(null);
            File.Delete(ServersJson);
            File.Delete(AppPaths.SettingsPath);
        }

        /// <summary>
        /// Show plus DoEvents lets the form's load-time work run, including any unlock prompt,
        /// before the test touches it.
        /// </summary>
        private ServerForm NewForm()
        {
            var f = new ServerForm();
            _forms.Add(f);
            f.Show();
            Application.DoEvents();
            FormContext.Bind(f);
            return f;
        }

        /// <summary>Queues the answers for the next dialogs, runs the action, then checks every step ran.</summary>
        private void Run(Action action, params Action<Form>[] steps)
        {
            foreach (var s in steps) _steps.Enqueue(s);
            action();
            // The queue drains as the timer takes steps, so this returns once every queued answer
            // has gone to a dialog.
            WaitWhile(() => _steps.Count > 0);
            if (_stepError != null) throw new Exception("dialog step failed", _stepError);
        }

        /// <summary>Closes a message box or dialog with the given result.</summary>
        private static Action<Form> Answer(DialogResult r) { return d => d.DialogResult = r; }

        /// <summary>Fills a password prompt and confirms it.</summary>
        private static Action<Form> Type(string text) { return d => { All(d).OfType<TextBox>().First().Text = text; d.DialogResult = DialogResult.OK; }; }

        /// <summary>
        /// Depth-first list of every nested control, so buttons and text boxes inside panels are
        /// found as well.
        /// </summary>
        private static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        /// <summary>Raises KeyDown on a control as a key press would (the form sees it first through KeyPreview).</summary>
        private static void Key(Control c, Keys k) { typeof(Control).GetMethod("OnKeyDown", Any).Invoke(c, new object[] { new KeyEventArgs(k) }); }

        private static List<ServerEntry> Servers(ServerForm f) { return Get<List<ServerEntry>>(f, "_servers"); }

        /// <summary>
        /// One string per row: the sub-item texts joined with commas, in column order.
        /// </summary>
        private static string[] Rows(ServerForm f) { return Get<ListView>(f, "_list").Items.Cast<ListViewItem>().Select(i => string.Join(",", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray(); }

        private static void Select(ServerForm f, int index)
        {
            var list = Get<ListView>(f, "_list");
            // Leaves exactly the row at index selected, clearing any earlier selection.
            foreach (ListViewItem i in list.Items) i.Selected = i.Index == index;
        }

        private static ServerEntry Entry(string proto, string host, int? port = null, string pwd = "pw", string expire = null)
        {
            // A new Id on each call keeps entries distinct. Extra starts as an empty dictionary so
            // tests can add flags such as defaultLine.
            return new ServerEntry { Id = "srv_" + Guid.NewGuid().ToString("N"), Name = host, Proto = proto, Host = host, Port = port, Username = "root", Password = pwd, ExpireDate = expire, Extra = new Dictionary<string, object>() };
        }

        /// <summary>
        /// Written through ServerStorage, so the next NewForm loads these entries the way the
        /// application would.
        /// </summary>
        private static void Seed(params ServerEntry[] entries) { ServerStorage.Save(entries.ToList()); }

        [Fact]
        public void AddEditDeleteAreSavedEncryptedAndBackAfterRestart()
        {
            var f = NewForm();
            // Ctrl+N opens the add dialog. The second step answers the message box that the first
            // save raises.
            Run(() => Key(f, Keys.Control | Keys.N), d =>
            {
                var port = Get<TextBox>(d, "_port");
                // A new entry starts as RDP on 3389, and each protocol button writes its own
                // default port.
                Assert.Equal("3389", port.Text);
                Get<RadioButton>(d, "_protoSsh").Checked = true; Assert.Equal("22", port.Text);
                Get<RadioButton>(d, "_protoFtp").Checked = true; Assert.Equal("21", port.Text);
                Get<RadioButton>(d, "_protoRdp").Checked = true; Assert.Equal("3389", port.Text);
                All(d).OfType<Button>().First(b => b.Text == "随机密码").PerformClick();
                // The random password is 12 characters drawn from letters, digits, @ and #.
                Assert.Matches("^[A-Za-z0-9@#]{12}$", Get<TextBox>(d, "_pwd").Text);
                Get<TextBox>(d, "_pwd").Text = "S3cret!";
                Get<Button>(d, "_saveBtn").PerformClick();   // 两个 IP 都空：提示后对话框保持打开
                // Saving with no IP shows a message box and leaves the dialog open, because
                // DialogResult stays None.
                Assert.Equal(DialogResult.None, d.DialogResult);
                Get<TextBox>(d, "_host").Text = "10.0.0.1";
                Get<TextBox>(d, "_remark").Text = "一号机";
                Get<Button>(d, "_saveBtn").PerformClick();
            }, Answer(DialogResult.OK));
            // The add dialog has no message text, so its entry ends at the separator; the next
            // entry is the validation box.
            Assert.Equal("新增服务器|", _seen[0]);
            Assert.Equal("新增/编辑服务器|请填写至少一个服务器 IP。", _seen[1]);
            string file = File.ReadAllText(ServersJson);
            // Passwords are stored with an "enc:" prefix and the plain text never reaches the
            // file.
            Assert.Contains("\"Password\": \"enc:", file);
            Assert.DoesNotContain("S3cret!", file);

            var g = NewForm();
            // A fresh form reloads the saved entry. The remark becomes the name, the user name
            // defaults to Administrator, and one column holds today's date.
            Assert.Equal(new[] { "一号机,RDP,10.0.0.1,3389,Administrator,," + DateTime.Today.ToString("yyyy-MM-dd") + ",一号机," }, Rows(g));
            Assert.Equal("S3cret!", Servers(g)[0].Password);
            string id = Servers(g)[0].Id;

            Select(g, 0);
            // F2 edits the selected row; after saving, a fresh form shows the new name under the
            // same Id.
            Run(() => Key(Get<ListView>(g, "_list"), Keys.F2), d => { Get<TextBox>(d, "_remark").Text = "改名"; Get<Button>(d, "_saveBtn").PerformClick(); });
            var h = NewForm();
            Assert.Equal("改名", Servers(h)[0].Name);
            Assert.Equal(id, Servers(h)[0].Id);

            Select(h, 0);
            // Delete asks for confirmation; Yes removes the row, and a further fresh form finds
            // nothing stored.
            Run(() => Key(Get<ListView>(h, "_list"), Keys.Delete), Answer(DialogResult.Yes));
            Assert.Empty(Rows(h));
            Assert.Empty(Servers(NewForm()));
        }

        [Fact]
        public void CsvExportImportRoundTripsQuotesAndFlags()
        {
            // The password contains a quote and a comma, and the remark contains both as well, to
            // exercise CSV escaping.
            var a = Entry("ssh", "10.0.0.2", 2222, "p\"w,1");
            a.Host2 = "10.9.9.2"; a.Remark = "说 \"你好\", 再见"; a.Name = a.Remark;
            a.Extra["defaultLine"] = "netcom"; a.Extra["mapDrives"] = true; a.Extra["retry"] = false; a.Extra["forceLogin"] = true;
            Seed(a);
            var f = NewForm();
            string csv = Path.Combine(_tmp.Path, "out.csv");
            // Export opens a save dialog, answered with the target path, and then an information
            // box.
            Run(() => Call(f, "ExportHosts", "csv"), SaveAs(csv), Answer(DialogResult.OK));
            var lines = File.ReadAllLines(csv);
            Assert.Equal("协议,电信IP,网通IP,端口,账号,密码,机房,到期,备注,默认线路,映射磁盘,强制登录,超限重试", lines[0]);
            // Every field is quoted with inner quotes doubled, and flags are written as 是 or 否 in
            // the header's column order.
            Assert.Equal("\"ssh\",\"10.0.0.2\",\"10.9.9.2\",\"2222\",\"root\",\"p\"\"w,1\",\"\",\"\",\"说 \"\"你好\"\", 再见\",\"netcom\",\"是\",\"是\",\"否\"", lines[1]);

            // A short row is skipped; a bad port becomes the protocol default.
            File.AppendAllText(csv, "\"ftp\",\"10.0.0.3\"\r\nftp,10.0.0.4,,x,u,p,,,\r\n");
            // Emptying the in-memory list means the import count and the reloaded list hold only
            // what the file supplies.
            Servers(f).Clear();
            Run(() => Call(f, "ImportHosts", "csv"), OpenFile(csv), Answer(DialogResult.OK));
            Assert.Equal("导入|已导入 2 台主机。", _seen.Last());
            var g = NewForm();
            var b = Servers(g)[0];
            // Values survive the round trip: the second IP, port 2222 as an int, the quoted
            // password and remark, and the flags as booleans.
            Assert.Equal(new object[] { "10.9.9.2", 2222, "p\"w,1", "说 \"你好\", 再见", "netcom", true, true, false },
                new object[] { b.Host2, b.Port, b.Password, b.Name, b.Extra["defaultLine"], b.Extra["mapDrives"], b.Extra["forceLogin"], b.Extra["retry"] });
            Assert.Equal(21, Servers(g)[1].Port);
        }

        [Fact]
        public void JsonMergeSkipsSameHostAndPort()
        {
            Seed(Entry("rdp", "10.0.0.1"), Entry("ssh", "10.0.0.2"));
            var f = NewForm();
            string json = Path.Combine(_tmp.Path, "all.json");
            // JSON export writes every entry, so both seeded servers come back.
            Run(() => Call(f, "ExportHosts", "json"), SaveAs(json), Answer(DialogResult.OK));
            Assert.Equal(2, JsonConvert.DeserializeObject<List<ServerEntry>>(File.ReadAllText(json)).Count);

            // Same host in other case with the default port spelled out, a new port, a repeat within
            // the file, and an entry without IPs.
            var items = new[] { Entry("rdp", "10.0.0.1".ToUpperInvariant(), 3389), Entry("rdp", "10.0.0.1", 3390), Entry("ssh", "10.0.0.3"), Entry("ssh", "10.0.0.3", 22), Entry("ssh", "") };
            File.WriteAllText(json, JsonConvert.SerializeObject(items));
            Run(() => Call(f, "ImportHosts", "json-merge"), OpenFile(json), Answer(DialogResult.OK));
            Assert.Equal("导入|已合并导入 2 台主机。", _seen.Last());
            Assert.Equal(new[] { "10.0.0.1:", "10.0.0.2:", "10.0.0.1:3390", "10.0.0.3:" }, Servers(NewForm()).Select(s => s.Host + ":" + s.Port));
            Run(() => Call(f, "ImportHosts", "json"), OpenFile(json), Answer(DialogResult.OK));
            // A plain JSON import replaces the list without the duplicate check, keeping 4 of the
            // 5 entries; the one without an IP is dropped.
            Assert.Equal("导入|已导入 4 台主机。", _seen.Last());
        }

        /// <summary>Mono's file dialogs are forms; the editable combo box takes the file name.</summary>
        private static Action<Form> SaveAs(string path) { return d => { All(d).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; ((IButtonControl)d.AcceptButton).PerformClick(); }; }

        /// <summary>
        /// The open dialog has the same layout, so the same step serves both.
        /// </summary>
        private static Action<Form> OpenFile(string path) { return SaveAs(path); }

        [Fact]
        public void CopiedLoginInfoIsClearedAfterTheSetTimeAndCommandIsCopied()
        {
            var s = Entry("ssh", "10.0.0.5", 2200, "pw5");
            s.Host2 = "10.9.9.5"; s.Extra["defaultLine"] = "netcom";
            Seed(s);
            // Changing the loaded settings object reaches the form, which reads the same instance,
            // so the copied text is cleared after one second.
            SettingsService.Load().ClipboardClearSeconds = 1;
            var f = NewForm();
            Select(f, 0);
            var menu = Get<ListView>(f, "_list").ContextMenuStrip;
            // The first menu item copies IP, port, account and password. With defaultLine "netcom"
            // the second IP is used.
            menu.Items[0].PerformClick();
            Assert.Equal("IP：10.9.9.5\r\n端口：2200\r\n账号：root\r\n密码：pw5", Clipboard.GetText());
            // Waits for the automatic clear, which also writes the status text below.
            WaitWhile(() => Clipboard.GetText() != "");
            Assert.Equal("剪贴板中的敏感信息已自动清空（安全保护）。", Get<Label>(f, "_statusLabel").Text);
            // The second and third items copy an ssh command and an ftp URL, both built from the
            // selected line's IP and the stored port.
            menu.Items[1].PerformClick();
            Assert.Equal("ssh -p 2200 root@10.9.9.5", Clipboard.GetText());
            menu.Items[2].PerformClick();
            Assert.Equal("ftp://root@10.9.9.5:2200/", Clipboard.GetText());
        }

        [Fact]
        public void ConnectRunsTheClientsWithTheRdpFileAndSelectedLine()
        {
            var rdp = Entry("rdp", "10.0.0.6", 3390);
            rdp.Host2 = "10.9.9.6"; rdp.Extra["defaultLine"] = "netcom"; rdp.Extra["mapDrives"] = true; rdp.Extra["retry"] = false; rdp.Extra["forceLogin"] = true;
            Seed(rdp, Entry("ssh", "10.0.0.7", 2222), Entry("sftp", "10.0.0.8"));
            var f = NewForm();
            string log = Path.Combine(_tmp.Path, "stub.log");
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("STUB_LOG", log);
            // Stub executables placed first on PATH log their command lines to STUB_LOG. The ":"
            // separator is the Unix form.
            Environment.SetEnvironmentVariable("PATH", StubsDir() + ":" + oldPath);
            try
            {
                Select(f, 0);
                // Enter connects the selected row. The wait ends once the logged .rdp content
                // includes the admin-session setting.
                Key(Get<ListView>(f, "_list"), Keys.Return);
                WaitWhile(() => !File.Exists(log) || !File.ReadAllText(log).Contains("administrative"));
                Select(f, 1);
                Call(f, "ConnectSelected");
                WaitWhile(() => !File.ReadAllText(log).Contains("ssh.exe"));
                Select(f, 2);
                Call(f, "ConnectSelected");
                WaitWhile(() => !File.ReadAllText(log).Contains("sftp.exe"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
                Environment.SetEnvironmentVariable("STUB_LOG", null);
            }
            // Strips a byte order mark and carriage returns that the stubs may write.
            var lines = File.ReadAllLines(log).Select(l => l.Trim('\uFEFF', '\r')).ToArray();
            // mstsc receives the path of a .rdp file in the temp folder, and the stub logs that
            // file's lines after the command.
            Assert.StartsWith("mstsc.exe " + Path.GetTempPath(), lines[0]);
            // netcom selects the second IP with port 3390. mapDrives maps every drive, retry off
            // disables reconnection, and forceLogin requests an administrative session.
            Assert.Equal(new[] { "full address:s:10.9.9.6:3390", "username:s:root", "drivestoredirect:s:*", "autoreconnection enabled:i:0", "administrative session:i:1" }, lines.Skip(1).Take(5));
            Assert.Equal("ssh.exe -p 2222 root@10.0.0.7", lines[6]);
            // sftp takes its port with -P rather than -p, and the default 22 is used when no port
            // is stored.
            Assert.Equal("sftp.exe -P 22 root@10.0.0.8", lines[7]);
        }

        [Fact]
        public void FirstF5ShowsListenersOnlineAndClosedPortsOffline()
        {
            // Eight probes at once, more than the pool has threads here: every row must be right on the first F5.
            var listeners = Enumerable.Range(0, 8).Select(_ => new TcpListener(IPAddress.Loopback, 0)).ToList();
            listeners.ForEach(l => l.Start());
            var ports = listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToList();
            for (int i = 1; i < 8; i += 2) listeners[i].Stop();
            try
            {
                Seed(ports.Select(p => Entry("ssh", "127.0.0.1", p)).ToArray());
                var f = NewForm();
                Key(f, Keys.F5);
                var status = Get<Label>(f, "_statusLabel");
                WaitWhile(() => !status.Text.StartsWith("在线检测完成"));
                Assert.Equal("在线检测完成：在线 4 台，离线 4 台。", status.Text);
                // Column 8 holds the online status, in seeded order.
                Assert.Equal(Enumerable.Repeat(new[] { "在线", "离线" }, 4).SelectMany(x => x), Get<ListView>(f, "_list").Items.Cast<ListViewItem>().Select(i => i.SubItems[8].Text));
            }
            finally { listeners.ForEach(l => l.Stop()); }
        }

        [Fact]
        public void FilterFeedsListAndAddDialogAndExpiringRowsAreRed()
        {
            var today = DateTime.Today;
            // Expiry dates: yesterday, today, in 7 days, in 8 days, and a value that is not a
            // date. The second entry has no protocol.
            Seed(Entry("rdp", "10.0.0.1", expire: today.AddDays(-1).ToString("yyyy-MM-dd")), Entry(null, "10.0.0.2", expire: today.ToString("yyyy-MM-dd")),
                Entry("ssh", "10.0.0.3", expire: today.AddDays(7).ToString("yyyy-MM-dd")), Entry("ssh", "10.0.0.4", expire: today.AddDays(8).ToString("yyyy-MM-dd")), Entry("ftp", "10.0.0.5", expire: "坏日期"));
            var f = NewForm();
            var list = Get<ListView>(f, "_list");
            // Rows already expired or due within 7 days are red; the 8-day row and the bad date
            // are not.
            Assert.Equal(new[] { true, true, true, false, false }, list.Items.Cast<ListViewItem>().Select(i => i.ForeColor == System.Drawing.Color.Red));
            // Yesterday counts as expired, while today and day 7 count as due within 7 days, which
            // gives the 1 and 2 in the message.
            Assert.Equal("到期提示：已到期 1 台，7 天内到期 2 台；列表已用红色标记，不再弹窗打扰。", Get<Label>(f, "_statusLabel").Text);

            var filter = All(f).OfType<ComboBox>().Single();
            Assert.Equal(new[] { "全部", "RDP", "FTP", "SFTP", "SSH" }, filter.Items.Cast<string>());
            filter.SelectedItem = "SSH";
            // The filter reports the protocol in lower case, and null when 全部 is selected.
            Assert.Equal("ssh", Call(f, "ActiveProtoFilter"));
            Assert.Equal(new[] { "10.0.0.3", "10.0.0.4" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
            // The add dialog opens on the filtered protocol with its default port.
            Run(() => Key(f, Keys.Control | Keys.N), d => { Assert.True(Get<RadioButton>(d, "_protoSsh").Checked); Assert.Equal("22", Get<TextBox>(d, "_port").Text); d.DialogResult = DialogResult.Cancel; });
            filter.SelectedItem = "RDP";   // 无协议的条目按 RDP 显示，也按 RDP 过滤
            Assert.Equal(2, list.Items.Count);
            filter.SelectedItem = "全部";
            Assert.Null(Call(f, "ActiveProtoFilter"));
            Assert.Equal(5, list.Items.Count);
        }

        [Fact]
        public void SyncChangeRefusesBlankOrSamePasswordAndShowsTheApiFailure()
        {
            Seed(Entry("rdp", "127.0.0.1", pwd: "old"));
            var f = NewForm();
            Select(f, 0);
            // The sync button opens three message boxes in turn: unchanged password, blank
            // password (a single space counts as blank), then the API failure. Each is closed with
            // OK.
            Run(() => Call(f, "EditSelectedByDialog"), d =>
            {
                var sync = Get<Button>(d, "_syncBtn");
                Assert.True(sync.Enabled);
                sync.PerformClick();   // 密码未改
                Get<TextBox>(d, "_pwd").Text = " ";
                sync.PerformClick();
                Get<TextBox>(d, "_pwd").Text = "new";
                sync.PerformClick();   // 本机没有 netapi32
                d.DialogResult = DialogResult.Cancel;
            }, Answer(DialogResult.OK), Answer(DialogResult.OK), Answer(DialogResult.OK));
            // _seen[0] is the edit dialog itself, so the three messages start at index 1.
            Assert.Equal("同步修改服务器|新密码与已保存的密码相同，无需同步。", _seen[1]);
            Assert.Equal("同步修改服务器|请先在密码框输入新密码。", _seen[2]);
            Assert.StartsWith("同步修改服务器|同步修改失败：", _seen[3]);
            // The dialog was cancelled, so the stored password is unchanged.
            Assert.Equal("old", ServerStorage.Load()[0].Password);
        }

        [Fact]
        public void MasterPasswordSetLocksHidesAndUnlocksTheList()
        {
            Seed(Entry("ssh", "10.0.0.9", pwd: "pw9"));
            var f = NewForm();
            var button = All(f).OfType<Button>().First(b => b.Text == "主密码");
            // Setting a master password asks twice; "abc" is under the 4-character minimum and is
            // rejected.
            Run(() => button.PerformClick(), Type("abc"), Type("abc"), Answer(DialogResult.OK));   // 太短被拒
            Assert.Equal("主密码|密码不能为空且至少 4 位。", _seen.Last());
            Run(() => button.PerformClick(), Type("abcd"), Type("abcd"));
            Assert.True(MasterVault.HasMasterPassword);

            // Locking hides the list and empties the in-memory servers.
            MasterVault.Lock();
            Assert.False(Get<ListView>(f, "_list").Visible);
            Assert.Empty(Servers(f));
            Key(f, Keys.Control | Keys.N);   // 锁定时快捷键不动作
            // No dialog opened and no step was consumed, so the shortcut did nothing while locked.
            Assert.Equal(0, _steps.Count + Application.OpenForms.Cast<Form>().Count(x => x.Modal));

            // Locked at start: the prompt comes first; a wrong password asks again; cancel closes.
            var g = (ServerForm)null;
            // A form opened while locked prompts first. A wrong password shows a message and
            // prompts again, and Cancel closes the form.
            Run(() => g = NewForm(), Type("nope"), Answer(DialogResult.OK), Answer(DialogResult.Cancel));
            Assert.True(g.IsDisposed || !g.Visible);
            Assert.True(MasterVault.IsLocked);

            Run(() => Get<Button>(f, "_unlockBtn").PerformClick(), Type("abcd"));
            Assert.True(Get<ListView>(f, "_list").Visible);
            Assert.Equal("pw9", Servers(f)[0].Password);

            // Answering Yes changes the password: current, new, confirm. A wrong current password
            // leaves it unchanged.
            Run(() => button.PerformClick(), Answer(DialogResult.Yes), Type("wrong"), Type("efgh"), Type("efgh"), Answer(DialogResult.OK));
            Assert.Equal("主密码|当前主密码不正确，主密码未修改。", _seen.Last());
            // Answering No asks only for the current password; a wrong one is refused.
            Run(() => button.PerformClick(), Answer(DialogResult.No), Type("wrong"), Answer(DialogResult.OK));
            Assert.Equal("主密码|主密码不正确", _seen.Last());
            Run(() => button.PerformClick(), Answer(DialogResult.Yes), Type("abcd"), Type("efgh"), Type("efgh"));
            MasterVault.Lock();
            Run(() => NewForm(), Type("efgh"));
            Assert.Equal("pw9", Servers((ServerForm)_forms.Last())[0].Password);
            var h = _forms.Last();
            // No with the correct password removes the master password. The stored password is
            // still readable under the machine key.
            Run(() => All(h).OfType<Button>().First(b => b.Text == "主密码").PerformClick(), Answer(DialogResult.No), Type("efgh"));
            Assert.False(MasterVault.HasMasterPassword);
            Assert.Equal("pw9", ServerStorage.Load()[0].Password);
        }

        [Fact]
        public void PasswordsStayReadableAcrossMasterChangesAndWrongKeyKeepsCiphertext()
        {
            // The second password is empty, to show that empty values survive locking unchanged.
            Seed(Entry("rdp", "10.0.0.1", pwd: "一号"), Entry("ssh", "10.0.0.2", pwd: ""));
            string machine = File.ReadAllText(ServersJson);
            // With no master password set, null stands for the current one.
            Assert.True(MasterVault.SetMasterPassword(null, "k1k1"));
            // The stored hash is salted, so it differs from the plain HashPassword result.
            Assert.NotEqual(SettingsService.HashPassword("k1k1"), SettingsService.Load().MasterPasswordHash);   // salted, not plain SHA-256
            string underK1 = File.ReadAllText(ServersJson);
            // Setting the master password re-encrypts servers.json, so its bytes change.
            Assert.NotEqual(machine, underK1);
            Assert.Equal("一号", ServerStorage.Load()[0].Password);
            // A wrong current password returns false and keeps k1k1.
            Assert.False(MasterVault.SetMasterPassword("bad!", "k2k2"));
            Assert.True(MasterVault.SetMasterPassword("k1k1", "k2k2"));
            Assert.Equal("一号", ServerStorage.Load()[0].Password);

            // Locked, the machine key is active: the password does not decrypt, and saving keeps
            // the stored ciphertext rather than writing an empty password over it.
            string underK2 = File.ReadAllText(ServersJson);
            MasterVault.Lock();
            var locked = ServerStorage.Load();
            // While locked, encrypted passwords load as null and empty ones stay "".
            Assert.Null(locked[0].Password);
            Assert.Equal("", locked[1].Password);
            ServerStorage.Save(locked);
            // Saving the locked list leaves the file byte for byte as it was.
            Assert.Equal(underK2, File.ReadAllText(ServersJson));
            Assert.True(MasterVault.TryUnlock("k2k2"));
            Assert.Equal("一号", ServerStorage.Load()[0].Password);

            // Clearing with the wrong password throws instead of returning false.
            Assert.Throws<InvalidOperationException>(() => MasterVault.ClearMasterPassword("bad!"));
            MasterVault.ClearMasterPassword("k2k2");
            Assert.Equal("一号", ServerStorage.Load()[0].Password);

            // A settings file from before the salted hash still unlocks, and then holds the salted hash.
            var old = SettingsService.Load();
            // Simulates an older settings file: a salt is present, but the hash is the unsalted
            // one.
            old.MasterPasswordSalt = "salt-from-an-old-file";
            old.MasterPasswordHash = SettingsService.HashPassword("k3k3");
            SettingsService.Save(old);
            Assert.True(MasterVault.TryUnlock("k3k3"));
            // After a successful unlock, the hash is rewritten salted with the file's existing
            // salt.
            Assert.Equal(SettingsService.HashPassword("k3k3", old.MasterPasswordSalt), SettingsService.Load().MasterPasswordHash);
        }
    }
}
