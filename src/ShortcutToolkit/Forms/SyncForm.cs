/*
 * Builds a two-pane window for finding target directories under a chosen root and copying a list
 * of files or folders into each checked one. Searching runs ZoneSearchService.Search on a worker
 * task and stores its results in _zoneList, which is the master list. The left grid shows a
 * filtered view of that list, and each row holds its entry in Tag, so ticking a checkbox writes
 * straight back to the shared object. Syncing passes the checked entries and the parsed path list
 * to SyncService.SyncToZones on a worker task, with a progress callback marshalled back to the UI
 * thread and a cancel flag it can poll. The root and keyword inputs are loaded from a small
 * key=value file at construction and saved again when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShortcutToolkit.Controls;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>同步工具：在根目录下递归搜索“版本目录”，把文件/文件夹快速拷贝到选中的版本里。</summary>
    public class SyncForm : ToolFormBase
    {
        /// <summary>
        /// These are created inside BuildLeft and BuildRight, so nothing may touch them in the
        /// constructor before those two calls have run.
        /// </summary>
        private TextBox _searchRoot, _keyword, _opPaths, _filter;
        private DataGridView _zones;
        private AntdProgress _progress;
        private Label _status, _count;
        private AntdButton _btnSearch, _btnSync;
        private SplitContainer _split;
        /// <summary>
        /// _loading mutes the grid's CellValueChanged handler while rows are rebuilt. _searching
        /// blocks a second search. _syncing makes the sync button act as a cancel button.
        /// _cancelSync is read from the worker thread through the cancel delegate given to
        /// SyncService.
        /// </summary>
        private bool _loading, _searching, _syncing, _cancelSync;

        /// <summary>
        /// This holds the full search result. The grid shows only the subset that matches the
        /// filter, and selection counts are always taken from this list, not from the rows.
        /// </summary>
        private List<ZoneEntry> _zoneList = new List<ZoneEntry>();

        /// <summary>
        /// The order of steps matters here: the panes are built first, then the drag handlers are
        /// wired to _opPaths, and LoadConfig runs last because it writes into _searchRoot and
        /// _keyword.
        /// </summary>
        public SyncForm() : base(AppTitle.Header("同步工具"), new Size(1160, 760))
        {
            BackColor = AntdTheme.BgLayout;

            // 窗口右键菜单（关于）
            var ctx = new ContextMenuStrip();
            ctx.Items.Add("关于(&M)", null, (_, __) => StandaloneOnlineService.ShowAbout(this, "同步工具"));
            ContextMenuStrip = ctx;
            // Panel2MinSize is set later, in Load, when the real client width is known. Only the
            // left pane's minimum is fixed at construction time.
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 10,
                BackColor = AntdTheme.BgLayout,
                Panel1MinSize = 420
            };
            _split.Panel1.BackColor = AntdTheme.BgLayout;
            _split.Panel2.BackColor = AntdTheme.BgLayout;
            _split.Panel1.Padding = new Padding(10);
            _split.Panel2.Padding = new Padding(0, 10, 10, 10);

            BuildLeft(_split.Panel1);
            BuildRight(_split.Panel2);
            Controls.Add(_split);

            // This places the splitter so the right pane keeps roughly a fixed width. For example,
            // with a client width of 1144 the target is 772, which leaves 1144 − 772 − 10 = 362 px
            // for the right pane. If the target would fall under Panel1MinSize it is raised to
            // 420, and a distance the control rejects is simply dropped.
            Load += (_, __) =>
            {
                if (_split == null || _split.IsDisposed) return;
                _split.Panel2MinSize = 340;
                int target = ClientSize.Width - 372;
                if (target < _split.Panel1MinSize) target = _split.Panel1MinSize;
                try { _split.SplitterDistance = target; } catch { /* 极窄窗口忽略 */ }
            };

            // Saving happens in FormClosing, while the text boxes still exist, and not after the
            // window is disposed.
            FormClosing += (_, __) => SaveConfig();
            // A sync still running stops at its next file once the window is closed.
            FormClosed += (_, __) => _cancelSync = true;

            AllowDrop = true;
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            // The text box needs its own drop handlers. A control under the cursor takes the drag
            // events, so the form-level handlers would not fire while dragging over it.
            _opPaths.AllowDrop = true;
            _opPaths.DragEnter += OnDragEnter;
            // DragOver has to set Effect again on each move over the box, otherwise the cursor
            // would stop showing a copy drop.
            _opPaths.DragOver += (_, e) =>
            {
                if (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false) e.Effect = DragDropEffects.Copy;
            };
            _opPaths.DragDrop += OnDragDrop;
            // This undoes the highlight that OnDragEnter added when a drag leaves without
            // dropping.
            _opPaths.DragLeave += (_, __) => _opPaths.BackColor = Color.White;

            LoadConfig();
        }

        /// <summary>左侧：版本列表</summary>
        private void BuildLeft(Control parent)
        {
            // Lays out the left card: a header with a title, a count, a filter box and a button
            // group, then a divider, a hint strip and the grid. The button group acts only on the
            // rows currently shown.
            var card = new AntdCard { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(0) };
            parent.Controls.Add(card);

            // 顶栏：标题、计数、过滤框和右侧按钮组
            var head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
            var titleLabel = new Label
            {
                Text = "选择版本",
                Font = Net35.UIFont(10F, FontStyle.Bold),
                ForeColor = AntdTheme.Text,
                AutoSize = true,
                Location = new Point(14, 7),
                BackColor = Color.Transparent
            };
            head.Controls.Add(titleLabel);
            // UpdateCount rewrites this label after every change to the selection or the filter.
            _count = new Label
            {
                Text = "共 0 个版本",
                ForeColor = AntdTheme.TextTertiary,
                AutoSize = true,
                Location = new Point(14, 31),
                BackColor = Color.Transparent
            };
            head.Controls.Add(_count);

            // 右侧按钮组：AutoSize 让它根据按钮宽度自然变长
            // WrapContents=false 强制全部按钮排在一行，不自动换行
            // 在 Layout 中统一对齐到顶栏右侧 14px
            var btns = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.White,
                Location = new Point(300, 14),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // All four buttons are created by MiniBtn with the same size and a 3 px left margin,
            // so the group's width grows in fixed steps.
            btns.Controls.Add(MiniBtn("全选", (_, __) => SetVisible(true)));
            btns.Controls.Add(MiniBtn("不选", (_, __) => SetVisible(false)));
            btns.Controls.Add(MiniBtn("反选", (_, __) => InvertVisible()));
            btns.Controls.Add(MiniBtn("打开目录", (_, __) => OpenSelectedDir()));
            head.Controls.Add(btns);

            // 版本过滤框：按名称/目录在当前结果里筛选；仅影响列表显示，搜索结果不清空
            _filter = new TextBox { Width = 150 };
            var filterTip = new ToolTip { AutoPopDelay = 6000, InitialDelay = 300 };
            filterTip.SetToolTip(_filter, "按版本名称或目录筛选当前列表，不清空搜索结果。留空显示全部。");
            // Each keystroke rebuilds the rows from _zoneList. Since Selected lives on the entries
            // themselves, ticks on hidden rows survive filtering.
            _filter.TextChanged += (_, __) => RebuildRows();
            var filterWrap = new AntdInput(_filter, 28) { Width = 160, Location = new Point(120, 14) };
            head.Controls.Add(filterWrap);

            // 让按钮组始终从顶栏右侧 14px 往左排（响应式计算）
            Action layoutHead = () =>
            {
                // For example, if the header is 600 wide and the button group is 250, the group's
                // Left is 336. The filter box then goes to max(title right + 20, 336 − 160 − 8 =
                // 168).
                btns.Left = head.Width - btns.Width - 14;
                // 过滤框在按钮组左侧留 8px 空隙，但不越过标题右侧 20px
                filterWrap.Left = Math.Max(titleLabel.Right + 20, btns.Left - filterWrap.Width - 8);
            };
            head.Resize += (_, __) => layoutHead();
            layoutHead();
            var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = AntdTheme.BorderSecondary };

            // 表尾说明区（26px）
            var tip = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 26,
                BackColor = Color.White,
                Padding = new Padding(14, 0, 0, 0)
            };
            var tipLabel = new Label
            {
                Text = "双击行或点「打开」可进入该版本目录；勾选需要同步的版本",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AntdTheme.TextTertiary
            };
            tip.Controls.Add(tipLabel);

            // Single full-row selection means SelectedRows holds at most one row, and
            // OpenSelectedDir relies on that.
            _zones = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, RowHeadersVisible = false,
                BorderStyle = BorderStyle.None, BackgroundColor = Color.White,
                GridColor = AntdTheme.Split,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 36,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowTemplate = { Height = 30 }
            };
            var hs = _zones.ColumnHeadersDefaultCellStyle;
            hs.BackColor = AntdTheme.BgLayout;
            hs.ForeColor = AntdTheme.TextSecondary;
            hs.SelectionBackColor = AntdTheme.BgLayout;
            hs.SelectionForeColor = AntdTheme.TextSecondary;
            hs.Alignment = DataGridViewContentAlignment.MiddleLeft;
            hs.Font = Net35.UIFont(9F);
            hs.Padding = new Padding(6, 0, 0, 0);
            var ds = _zones.DefaultCellStyle;
            ds.BackColor = Color.White;
            ds.ForeColor = AntdTheme.Text;
            ds.SelectionBackColor = AntdTheme.PrimaryBg;
            ds.SelectionForeColor = AntdTheme.Text;
            ds.Padding = new Padding(6, 0, 6, 0);
            _zones.AlternatingRowsDefaultCellStyle.BackColor = AntdTheme.StripeRow;
            _zones.AlternatingRowsDefaultCellStyle.SelectionBackColor = AntdTheme.PrimaryBg;
            _zones.AlternatingRowsDefaultCellStyle.SelectionForeColor = AntdTheme.Text;

            // 选择列必须放在最前面：列序=最终显示顺序 选择 / 版本名称 / 版本目录 / 操作
            var chkCol = new DataGridViewCheckBoxColumn { Name = "sel", HeaderText = "选择", Width = 48, MinimumWidth = 48 };
            // The handlers below use fixed column indexes: 0 for the checkbox, 2 for the path and
            // 3 for the open button. Reordering the Columns.Add calls would break them.
            chkCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            chkCol.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            chkCol.HeaderCell.Style.Padding = new Padding(0);
            _zones.Columns.Add(chkCol);
            _zones.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "版本名称", Width = 160, ReadOnly = true });
            // 目录列：窄表格下保留 180px，不再挤扁
            var pathColumn = new DataGridViewTextBoxColumn
            {
                Name = "path",
                HeaderText = "版本目录",
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 180
            };
            _zones.Columns.Add(pathColumn);
            var linkCol = new DataGridViewButtonColumn
            {
                Name = "open",
                HeaderText = "操作",
                Text = "打开",
                UseColumnTextForButtonValue = true,
                Width = 64
            };
            linkCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            linkCol.DefaultCellStyle.ForeColor = AntdTheme.Primary;
            linkCol.DefaultCellStyle.SelectionForeColor = AntdTheme.Primary;
            linkCol.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _zones.Columns.Add(linkCol);
            // 目录列过长时鼠标悬停出完整路径（原生 ToolTip）
            _zones.CellToolTipTextNeeded += (_, e) =>
            {
                // The tooltip shows the full path only for the path column and never for header
                // cells (row −1).
                if (e.RowIndex < 0 || e.ColumnIndex != 2) return;
                e.ToolTipText = Convert.ToString(_zones.Rows[e.RowIndex].Cells[2].Value) ?? "";
            };

            // 勾选列一点即生效（勾选框不进编辑状态，用户无需再点一次单元格）
            _zones.CurrentCellDirtyStateChanged += (_, __) =>
            {
                // Without this commit, a checkbox cell stays dirty until the focus leaves it, so
                // CellValueChanged, and with it the entry and the count, would lag one click
                // behind.
                if (_zones.IsCurrentCellDirty) _zones.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // 操作列：点「打开」进目录（按钮文字恒定，与选中无关）
            _zones.CellContentClick += (_, e) =>
            {
                if (e.RowIndex < 0) return;
                // CellContentClick fires only on the button itself, not on the cell's padding.
                // Clicks in the other columns do nothing here.
                if (e.ColumnIndex == 3) OpenDir(Convert.ToString(_zones.Rows[e.RowIndex].Cells[2].Value));
            };
            // 双击行进目录
            _zones.CellDoubleClick += (_, e) =>
            {
                if (e.RowIndex < 0) return;
                OpenDir(Convert.ToString(_zones.Rows[e.RowIndex].Cells[2].Value));
            };
            // 勾选框改变同步回绑定对象
            _zones.CellValueChanged += (_, e) =>
            {
                // Changes made while RebuildRows fills the grid are ignored here, because those
                // rows already show the entry's own value.
                if (_loading || e.RowIndex < 0 || e.ColumnIndex != 0) return;
                var it = _zones.Rows[e.RowIndex].Tag as ZoneEntry;
                // A cell value that is not a bool (for example null) counts as unticked.
                if (it != null) it.Selected = _zones.Rows[e.RowIndex].Cells[0].Value is bool && (bool)_zones.Rows[e.RowIndex].Cells[0].Value;
                UpdateCount();
            };

            // Docked controls are laid out from the last one added back to the first. So head
            // takes the top first, then the divider below it and the tip strip at the bottom, and
            // the grid, added first, fills what remains.
            card.Controls.Add(_zones);
            card.Controls.Add(tip);
            card.Controls.Add(divider);
            card.Controls.Add(head);
        }

        /// <summary>右侧：搜索设置 / 操作路径 / 状态进度</summary>
        private void BuildRight(Control parent)
        {
            // Lays out the right side as three stacked cards: search settings, the path list, and
            // status with progress and the sync button.
            const int CardGap = 10;      // 卡片间隙 10px

            // 上下两张卡片用绝对行，中间的操作区吃余量
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = AntdTheme.BgLayout
            };
            // The top and bottom cards have fixed heights of 152 and 118 px, and the path card in
            // the middle takes all the remaining height.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 152));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // 操作区弹性
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));

            // ① 搜索设置
            var settings = Card(0);
            var secTitle = Title("搜索设置");
            // The grid has three columns: a 58 px label, a flexible input and a 54 px browse
            // button. The search button spans all three columns in the 44 px last row.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, BackColor = Color.White };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            grid.Controls.Add(Field("根目录"), 0, 0);
            _searchRoot = new TextBox { Text = "D:\\" };
            var rootWrap = new AntdInput(_searchRoot, 28) { Dock = DockStyle.Fill, Margin = new Padding(0, 1, 6, 1) };
            grid.Controls.Add(rootWrap, 1, 0);
            var browse = new AntdButton { Text = "浏览", Dock = DockStyle.Fill, Height = 28 };
            browse.Click += (_, __) => Browse(_searchRoot);
            grid.Controls.Add(browse, 2, 0);

            grid.Controls.Add(Field("关键字"), 0, 1);
            _keyword = new TextBox();
            // SuppressKeyPress stops the Enter key from also reaching the text box after it has
            // started a search.
            _keyword.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoSearch(); } };
            var keywordWrap = new AntdInput(_keyword, 28) { Dock = DockStyle.Fill, Margin = new Padding(0, 1, 0, 1) };
            grid.Controls.Add(keywordWrap, 1, 1);
            grid.SetColumnSpan(keywordWrap, 2);

            _btnSearch = new AntdButton { Text = "开始搜索", Primary = true, Dock = DockStyle.Fill, Height = 34 };
            _btnSearch.Click += (_, __) => DoSearch();
            grid.Controls.Add(_btnSearch, 0, 2);
            grid.SetColumnSpan(_btnSearch, 3);

            settings.Controls.Add(grid);
            settings.Controls.Add(secTitle);
            panel.Controls.Add(settings, 0, 0);

            // ② 操作路径（拖放时 _opPaths 自身高亮）
            var ops = Card(CardGap);
            var opTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 28,
                ColumnCount = 4,
                BackColor = Color.White
            };
            opTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            opTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            opTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            opTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var opTitle = Title("操作路径");
            var addFile = MiniBtn("文件", (_, __) => AddFiles());
            var addDir = MiniBtn("目录", (_, __) => AddDir());
            var clear = MiniBtn("清空", (_, __) => _opPaths.Clear());
            opTable.Controls.Add(opTitle, 0, 0);
            opTable.Controls.Add(addFile, 1, 0);
            opTable.Controls.Add(addDir, 2, 0);
            opTable.Controls.Add(clear, 3, 0);

            // One path per line. ReadOpPaths parses this text at sync time, so any path typed in
            // by hand counts the same as a dropped one.
            _opPaths = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = AntdTheme.Text,
                Font = Net35.UIFont(9F),
                AcceptsTab = false
            };

            var opHint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 20,
                Text = "把文件或文件夹拖进来，将同步到已勾选的版本",
                ForeColor = AntdTheme.TextTertiary,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Added in this order so the docked label and toolbar take their edges first and the
            // text box fills the space between them.
            ops.Controls.Add(_opPaths);
            ops.Controls.Add(opHint);
            ops.Controls.Add(opTable);
            panel.Controls.Add(ops, 0, 1);

            // ③ 状态与进度
            var prog = Card(CardGap);
            var progTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1, RowCount = 3,
                BackColor = Color.White
            };
            progTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            progTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
            progTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            _status = new Label
            {
                Dock = DockStyle.Fill,
                Text = "支持文件及文件夹递归同步，兼容 GOM/GEE/BLUE 等 Mir 版本目录",
                ForeColor = AntdTheme.TextSecondary,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            _progress = new AntdProgress { Dock = DockStyle.Fill, Maximum = 100, Value = 0, BackColor = AntdTheme.ProgressTrack };
            _btnSync = new AntdButton { Text = "开始同步", Primary = true, Dock = DockStyle.Fill, Height = 36 };
            // While a sync runs, this button only raises the cancel flag. The worker finishes on
            // its own and the finally block in DoSync restores the label.
            _btnSync.Click += (_, __) => { if (_syncing) { _cancelSync = true; SetStatus("正在中断，请稍候…"); } else DoSync(); };

            progTable.Controls.Add(_status, 0, 0);
            progTable.Controls.Add(_progress, 0, 1);
            progTable.Controls.Add(_btnSync, 0, 2);
            prog.Controls.Add(progTable);
            panel.Controls.Add(prog, 0, 2);

            parent.Controls.Add(panel);
        }

        // ==================== 工具方法 ====================

        private static AntdCard Card(int bottomMargin)
        {
            // The bottom margin is the vertical gap between a card and the next row of the table.
            // The top card passes 0.
            return new AntdCard
            {
                Dock = DockStyle.Fill, BackColor = Color.White,
                Padding = new Padding(14, 10, 14, 12), Margin = new Padding(0, 0, 0, bottomMargin)
            };
        }
        // 卡片内小标题
        private static Label Title(string t)
        {
            // Draws a bold 24 px heading docked to the top of a card. It must be added after the
            // card's Fill content so that it docks first.
            return new Label
            {
                Text = t, Dock = DockStyle.Top, AutoSize = false, Height = 24, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AntdTheme.Text, Font = Net35.UIFont(9.5F, FontStyle.Bold)
            };
        }
        private static Label Field(string t)
        {
            return new Label
            {
                Text = t, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AntdTheme.TextSecondary
            };
        }
        private static AntdButton MiniBtn(string t, EventHandler h)
        {
            // The caller's handler is attached before the button is returned, so each call site
            // needs only a caption and a lambda.
            var b = new AntdButton { Text = t, Width = 58, Height = 26, Margin = new Padding(3, 0, 0, 0) };
            b.Click += h;
            return b;
        }

        #region 浏览/打开

        private void Browse(TextBox tb)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                // The dialog opens at the current path only when that directory still exists,
                // otherwise it opens at its default location.
                if (!Net35.IsWhite(tb.Text) && Directory.Exists(tb.Text)) dlg.SelectedPath = tb.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK) tb.Text = dlg.SelectedPath;
            }
        }

        private void OpenDir(string p)
        {
            // Empty or missing paths are skipped silently, and a failure to start Explorer is
            // swallowed.
            if (string.IsNullOrEmpty(p) || !Directory.Exists(p)) return;
            try { System.Diagnostics.Process.Start("explorer.exe", p); } catch { /* 忽略 */ }
        }

        private void OpenSelectedDir()
        {
            // 以左侧列表里被选中的行为准（全选/反选等不影响用户要打开的目录行）
            var rows = _zones.SelectedRows;
            // This looks at the grid's highlighted row, not its checkbox, so Select All and Invert
            // have no effect on which directory opens.
            if (rows.Count == 0) { SetStatus("先在左侧选中一个版本再打开目录"); return; }
            OpenDir(Convert.ToString(rows[0].Cells["path"].Value));
        }

        #endregion

        #region 操作路径（拖放 + 选择）

        private void AddFiles()
        {
            // Each file picked is appended as its own line.
            using (var dlg = new OpenFileDialog { Multiselect = true, Title = "选择要同步的文件" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                foreach (string f in dlg.FileNames) AppendPath(f);
            }
        }

        private void AddDir()
        {
            using (var dlg = new FolderBrowserDialog { Description = "选择要同步的文件夹" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                AppendPath(dlg.SelectedPath);
            }
        }

        private void AppendPath(string p)
        {
            // If the user typed text without a final newline, a line break is added first so the
            // new path does not run onto the end of that line.
            if (_opPaths.TextLength > 0 && !_opPaths.Text.EndsWith("\n")) _opPaths.AppendText(Environment.NewLine);
            _opPaths.AppendText(p + Environment.NewLine);
        }

        // 拖入：把文件/目录路径追加到路径框（多路径）
        private void OnDragEnter(object s, DragEventArgs e)
        {
            // Only file-list drags are accepted. Anything else leaves Effect at None, so the drop
            // is refused.
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            e.Effect = DragDropEffects.Copy;
            _opPaths.BackColor = AntdTheme.PrimaryBg;
        }

        private void OnDragDrop(object s, DragEventArgs e)
        {
            _opPaths.BackColor = Color.White;
            // The drop event resets the highlight itself, because DragLeave does not fire after a
            // successful drop.
            var files = e.Data != null ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
            if (files == null) return;
            foreach (string f in files) AppendPath(f);
        }

        #endregion

        #region 版本列表（前台筛选 + 全选/不选/反选 + 计数）

        private void RebuildRows()
        {
            // Clearing and re-adding rows would fire CellValueChanged. The _loading flag makes the
            // handler skip those events until the rebuild is done.
            _loading = true;
            _zones.Rows.Clear();
            var filter = (_filter.Text ?? "").Trim();
            foreach (var z in _zoneList)
            {
                // The filter is a case-insensitive substring match on either the name or the path.
                // An empty or all-space filter keeps every entry.
                if (filter.Length > 0 &&
                    z.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    z.Path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // The row values follow the column order. The entry goes in Tag, and the checkbox,
                // select-all and invert handlers read it back from there.
                int i = _zones.Rows.Add(z.Selected, z.Name, z.Path, "打开");
                _zones.Rows[i].Tag = z;
            }
            _loading = false;
            UpdateCount();
        }

        private void UpdateCount()
        {
            // For example, 10 entries with 3 ticked and a filter showing 4 gives "共 10 个版本 · 已选 3
            // · 显示 4". The "显示" part appears only when the row count differs from the list count.
            int sel = _zoneList.Count(z => z.Selected);
            string txt = $"共 {_zoneList.Count} 个版本 · 已选 {sel}";
            if (_zones.Rows.Count != _zoneList.Count) txt += $" · 显示 {_zones.Rows.Count}";
            _count.Text = txt;
        }

        private IEnumerable<ZoneEntry> VisibleEntries()
        {
            // Rows whose Tag is not a ZoneEntry are skipped, so this yields only the entries
            // behind the rows currently displayed.
            return from DataGridViewRow r in _zones.Rows let z = r.Tag as ZoneEntry where z != null select z;
        }

        private void SetVisible(bool v)
        {
            // Only filtered-in entries change. Entries hidden by the filter keep their earlier
            // Selected value.
            foreach (ZoneEntry z in VisibleEntries()) z.Selected = v;
            foreach (DataGridViewRow r in _zones.Rows) r.Cells[0].Value = v;
            UpdateCount();
        }

        private void InvertVisible()
        {
            // Each visible entry is flipped once, and then every cell is set from its entry, so
            // grid and list cannot drift apart.
            foreach (ZoneEntry z in VisibleEntries()) z.Selected = !z.Selected;
            foreach (DataGridViewRow r in _zones.Rows)
            {
                var z = r.Tag as ZoneEntry;
                if (z != null) r.Cells[0].Value = z.Selected;
            }
            UpdateCount();
        }

        #endregion

        #region 搜索 / 同步

        private void SetStatus(string text, Color? color = null)
        {
            _status.Text = text;
            _status.ForeColor = color ?? AntdTheme.TextSecondary;
        }

        private async void DoSearch()
        {
            // This flag guards against a second Enter or click arriving while the awaited search
            // is still running.
            if (_searching) return;
            var root = _searchRoot.Text.Trim();
            // A missing or blank root is reported in both the status line and a dialog, and the
            // search stops there without clearing the current results.
            if (Net35.IsWhite(root) || !Directory.Exists(root))
            { SetStatus("根目录不存在：" + root, AntdTheme.PrimaryActive); MessageBox.Show(this, "搜索根目录不存在或无权限访问：\r\n" + root, "同步工具", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The button is disabled and relabelled before the await. The finally block restores
            // it on success and on error alike.
            _searching = true; _btnSearch.Enabled = false; _btnSearch.Text = "搜索中…";
            _zones.Rows.Clear(); SetStatus("正在扫描目录，请稍候…");
            try
            {
                var kw = _keyword.Text.Trim();
                // The scan runs off the UI thread. The assignment and RebuildRows that follow
                // resume on the UI thread after the await, so they may touch controls.
                _zoneList = await Task.Run(() => ZoneSearchService.Search(root, kw, 200));
                RebuildRows();
                // A count of 200 or more matches the limit passed to Search, so the status
                // suggests narrowing the root.
                SetStatus($"搜索完成：{_zoneList.Count} 个版本" + (_zoneList.Count >= 200 ? "（已达 200 条上限，可缩小根目录再搜）" : ""));
                // The bar shows a full or empty state for the search, since no progress is
                // reported while scanning.
                _progress.Value = _zoneList.Count > 0 ? 100 : 0;
            }
            catch (Exception ex) { _zoneList = new List<ZoneEntry>(); UpdateCount(); SetStatus("搜索出错：" + ex.Message, AntdTheme.PrimaryActive); }
            finally { _searching = false; _btnSearch.Enabled = true; _btnSearch.Text = "开始搜索"; }
        }

        // 从路径框读取（按 \r\n 切分，去空行）
        private List<string> ReadOpPaths()
        {
            // Splitting on both '\r' and '\n' with empty entries removed treats "\r\n" as one
            // break. For example, "a\r\n\r\n b \r\n" gives ["a", "b"].
            return _opPaths.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        private async void DoSync()
        {
            // The same cancel path as the button handler, so a second call while syncing never
            // starts a second run.
            if (_syncing) { _cancelSync = true; SetStatus("正在中断，请稍候…"); return; }
            // Targets come from all checked entries in _zoneList, including those hidden by the
            // current filter.
            var zones = _zoneList.Where(z => z.Selected).ToList();
            var paths = ReadOpPaths();
            if (paths.Count == 0)
            { SetStatus("请拖入或填写要同步的文件/文件夹", AntdTheme.PrimaryActive); return; }
            if (zones.Count == 0)
            { SetStatus("请勾选至少一个目标版本", AntdTheme.PrimaryActive); return; }
            // Anything other than Yes leaves the form untouched, and no flag or control has been
            // changed yet.
            if (MessageBox.Show(this, $"把 {paths.Count} 个文件/文件夹同步到 {zones.Count} 个版本？", "确认同步", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // _cancelSync is cleared here so that a cancel left over from an earlier run does not
            // stop this one at once.
            _syncing = true;
            _cancelSync = false;
            _btnSync.Text = "中断同步";
            _progress.Value = 0;
            SetStatus("正在同步，请等待…");
            try
            {
                // The lambda captures zones and paths as they stand now. Later edits to the grid
                // or the path box do not affect a run already in progress.
                var report = await Task.Run(() => SyncService.SyncToZones(zones, paths, true, null,
                    (done, total) =>
                    {
                        // The callback runs on the worker thread, so controls are only touched
                        // through BeginInvoke. That call can throw while the window's handle is
                        // being torn down, hence the guard and the empty catch.
                        if (IsDisposed) return;
                        try
                        {
                            BeginInvoke(new Action(() => {
                                // Maximum is kept at least 1, so a total of 0 still gives a valid
                                // bar. Value is clamped to total so it cannot exceed Maximum.
                                _progress.Maximum = Math.Max(1, total);
                                _progress.Value = Math.Min(done, total);
                                SetStatus($"同步中：{done}/{total}");
                            }));
                        }
                        catch { /* 关闭窗口中 */ }
                    },
                    () => _cancelSync));
                // A closed window shows nothing more.
                if (IsDisposed) return;
                // The bar is filled even after a cancel, and the summary text tells the two cases
                // apart.
                _progress.Value = _progress.Maximum;
                // For example, a cancelled run with 5 copied, 1 skipped and 0 failed reads "已中断：复制
                // 5，跳过 1，失败 0" in the normal colour with an information icon.
                string tail = (_cancelSync ? "已中断：" : "完成：") + $"复制 {report.Copied}，跳过 {report.Skipped}，失败 {report.Failed}";
                SetStatus(tail, report.Failed > 0 ? AntdTheme.PrimaryActive : AntdTheme.TextSecondary);
                MessageBox.Show(this, tail, "同步工具", MessageBoxButtons.OK, report.Failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex) { if (IsDisposed) return; SetStatus("同步出错：" + ex.Message, AntdTheme.PrimaryActive); MessageBox.Show(this, "同步出错：" + ex.Message, "同步工具", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _syncing = false; _btnSync.Enabled = true; _btnSync.Text = "开始同步"; }
        }

        #endregion

        #region 记忆输入

        /// <summary>
        /// The path is rebuilt on each access from AppPaths.DataDir.
        /// </summary>
        private string CfgPath { get { return Net35.Combine(AppPaths.DataDir, "sync-tool.ini"); } }

        private void LoadConfig()
        {
            try
            {
                if (!File.Exists(CfgPath)) return;
                foreach (string line in File.ReadAllLines(CfgPath))
                {
                    // Lines with no '=' or with '=' in the first position have no key, so they are
                    // skipped.
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                    // An empty root is ignored so the default in the box stays, but an empty
                    // keyword is applied. Keys other than these two are ignored.
                    if (k == "root" && v.Length > 0) _searchRoot.Text = v;
                    else if (k == "keyword") _keyword.Text = v;
                }
            }
            catch { /* 忽略 */ }
        }

        private void SaveConfig()
        {
            try
            {
                // The data directory is created first so the write does not fail on first use.
                // Both values are trimmed, and any I/O error is swallowed so closing is never
                // blocked.
                Directory.CreateDirectory(AppPaths.DataDir);
                File.WriteAllLines(CfgPath, new[] { "root=" + _searchRoot.Text.Trim(), "keyword=" + _keyword.Text.Trim() });
            }
            catch { /* 忽略 */ }
        }

        #endregion
    }
}
