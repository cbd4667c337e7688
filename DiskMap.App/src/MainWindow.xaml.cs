/*
 * Main window of a disk-map app. It wires a debounced search box, a map whose ownership labels
 * prefer manual corrections over automatic attribution, a two-hour background rescan, and an
 * install watcher whose events become reminders. Closing the window hides it to a tray icon
 * instead of exiting. Only the tray's quit item sets _reallyExit and lets the close go through,
 * after which OnClosed unregisters the Ctrl+Alt+Space chat hotkey and disposes the watcher and
 * tray. Update checks run on the thread pool and report through tray balloons.
 */
using System.ComponentModel;
using DiskMap.Core;
using DiskMap.Windows;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiskMap.App;

public partial class MainWindow : Window
{
    private bool _selecting;
    /// <summary>
    /// Each keystroke stops and restarts this timer, so RunSearch fires only after typing pauses
    /// for 180 ms.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(180) };
    /// <summary>
    /// The Return handler indexes this list by SearchResults.SelectedIndex, so it must stay in the
    /// same order as the result list's items.
    /// </summary>
    private readonly List<TreeNode> _hits = new();
    /// <summary>
    /// Keyed by node path, compared case-insensitively. The resolver consults it only after the
    /// manual overrides.
    /// </summary>
    private readonly Dictionary<string, Attribution> _attr = new(StringComparer.OrdinalIgnoreCase);
    private List<SoftwareFootprint> _footprints = new();
    // Footprints as AttributionEngine.Build made them, before overrides: a cleared correction
    // is reapplied from these.
    private List<SoftwareFootprint> _builtFootprints = new();
    private List<Change> _lastChanges = new();
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Volatile, so a write made on one thread is seen by reads on another without a lock.
    /// </summary>
    private volatile bool _scanRunning;
    private ScatterReport? _scatter;
    private bool _attributionReady;
    private System.Windows.Forms.NotifyIcon? _tray;
    private InstallWatcher? _installWatcher;
    /// <summary>
    /// Maps a path to a manually chosen owner; the value "-" marks a path corrected to an unknown
    /// source.
    /// </summary>
    private Dictionary<string, string> _overrides = new();
    private ProactiveAgent? _proactive;
    private ButlerForm? _butler;
    private ButlerGateway? _gateway;
    private bool _firstReportDone;
    private bool _listMode;
    private readonly HashSet<string> _suspectShown = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only by the tray's quit item. Until then OnClosing cancels every close and hides the
    /// window.
    /// </summary>
    private bool _reallyExit;

    // 全局热键：唤起管家聊天
    private const int ChatHotkeyId = 19777;
    /// <summary>
    /// Win32 modifier flags for RegisterHotKey, combined with OR: Control | Alt = 0x0003.
    /// </summary>
    private const uint ModAlt = 0x0001, ModControl = 0x0002;
    private bool _hotkeyOk;
    private const double FreeRatioThreshold = 0.1;
    /// <summary>
    /// The L suffix keeps the product in long: 20 × 1024³ = 21,474,836,480 bytes, which would
    /// overflow int arithmetic.
    /// </summary>
    private const long MinFreeBytes = 20L * 1024 * 1024 * 1024;
    private string? _dockKey;
    private bool _loadingTimeline;
    private LedgerEntry? _ledgerSelected;
    private string? _agentContext;
    private Task<(string, List<OpPlan>, int, int)>? _contextTask;
    private List<Reminder> _reminderRows = new();
    private List<LedgerEntry> _ledgerEntries = new();
    private List<OpPlan> _plans = new();

    // 系统级安装识别（进 Program Files 的视为安全；否则提醒确认）
    private List<InstalledApp> _apps = new();
    private Dictionary<string, WingetApp> _wingetMap = new();
    private List<WingetApp> _wingetIndex = new();
    // 已鉴定但"无法省事"的进这里，管家才点得到
    private List<OpPlan> _agentCleanPlans = new();
    private List<(string kind, List<OpPlan> plans, List<string> summary)> _pendingActions = new();

    public MainWindow()
    {
        // 强制软件渲染：无独显或 RDP 下没有 GPU 呈现层时，WPF 默认的硬件渲染
        // 会反复失败，界面随之冻住。
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += (_, _) => _scanCts?.Cancel();

        // The timer stops itself before searching, so one pause produces exactly one search.
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); RunSearch(); };
        SearchBox.TextChanged += (_, _) => { _searchDebounce.Stop(); _searchDebounce.Start(); };
        SearchBox.PreviewKeyDown += SearchBoxKeyDown;
        SearchResults.SelectionChanged += SearchResultsChanged;
        SearchResults.KeyDown += (_, e) =>
        {
            // Return on a selected result jumps to its hit; marking it handled keeps the key from
            // reaching other handlers.
            if (e.Key == Key.Return && SearchResults.SelectedIndex >= 0) { GoToHit(_hits[SearchResults.SelectedIndex]); e.Handled = true; }
        };
        Map.MouseLeftButtonUp += (_, _) => { if (IsSearchOpen) CloseSearch(); };

        // 手动纠正优先于自动归属
        _overrides = AttributionOverrides.Load();
        // A manual override wins and is reported with confidence 1.0, with "-" shown as an unknown
        // source. Otherwise the automatic attribution is used. The result is null when the path is
        // empty or neither map has it.
        Map.AttributionResolver = n => !string.IsNullOrEmpty(n.Path) && _overrides.TryGetValue(n.Path, out var who)
            ? new Attribution(who == "-" ? "来源不明" : who, "你的手动纠正", 1.0)
            : !string.IsNullOrEmpty(n.Path) && _attr.TryGetValue(n.Path, out var a) ? a : null;
        Map.CorrectionRequested += OnCorrectionRequested;

        Map.SelectionChanged += () => UpdateSelText();

        SoftwareList.SelectionChanged += SoftwareListChanged;
        StatusLink.Click += (_, _) => OpenTimeline();
        TimelineList.SelectionChanged += TimelineListChanged;

        AgentInput.Tag = "问一句，例如：哪三块地最值得清？";
        // The placeholder lives in Tag: text equal to Tag counts as the placeholder and is shown
        // in the muted colour.
        AgentInput.Text = (string)AgentInput.Tag;
        AgentInput.Foreground = Muted;
        // Focus clears the placeholder, and leaving the box empty puts it back.
        AgentInput.GotKeyboardFocus += (_, _) => { if (AgentInput.Text == (string)AgentInput.Tag) { AgentInput.Text = ""; AgentInput.Foreground = Ink; } };
        AgentInput.LostKeyboardFocus += (_, _) => { if (AgentInput.Text.Length == 0) { AgentInput.Text = (string)AgentInput.Tag; AgentInput.Foreground = Muted; } };

        // 心跳常开。默认 2 小时静默重扫一次，有变化才说话。
        var heartbeat = new DispatcherTimer { Interval = TimeSpan.FromHours(2) };
        // Only a local refers to this timer; a running DispatcherTimer is kept alive by its
        // Dispatcher, so it keeps ticking.
        heartbeat.Tick += (_, _) => StartScan(true);
        heartbeat.Start();

        _installWatcher = new InstallWatcher();
        // BeginInvoke queues both handlers onto the UI thread, so they can touch controls
        // whichever thread raised the event.
        _installWatcher.InstallEvent += ev => Dispatcher.BeginInvoke(() => OnInstallEvent(ev));
        _installWatcher.SystemInstallSuspect += ev => Dispatcher.BeginInvoke(() => OnSystemInstallSuspect(ev));

        RankList.View = new GridView
        {
            Columns =
            {
                new GridViewColumn { Header = "名称", DisplayMemberBinding = new System.Windows.Data.Binding("Name"), Width = 240 },
                new GridViewColumn { Header = "大小", DisplayMemberBinding = new System.Windows.Data.Binding("Size"), Width = 90 },
                new GridViewColumn { Header = "文件数", DisplayMemberBinding = new System.Windows.Data.Binding("Files"), Width = 110 },
                new GridViewColumn { Header = "占比", DisplayMemberBinding = new System.Windows.Data.Binding("Pct"), Width = 60 },
                new GridViewColumn { Header = "路径", DisplayMemberBinding = new System.Windows.Data.Binding("Path"), Width = 620 }
            }
        };
        // Refit the path column whenever the list resizes.
        RankList.SizeChanged += (_, _) => FitPathColumn();
        RankList.MouseDoubleClick += (_, e) =>
        {
            // Double-click descends only into nodes that have children; leaf rows do nothing.
            if (RankList.SelectedItem is RowInfo r && r.Node.HasChildren) Map.GoDown(r.Node);
        };

        BuildTray();
        Closing += OnClosing;
    }

    // ── 后台：从托盘和管家继续 ─────────────────
    // 价值在"我不去点它它也干活"：
    // 关掉窗口不是退出。托盘常驻 + 托管的管家后台守护。

    private void BuildTray()
    {
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = MakeTrayIcon(),
            Text = "DiskMap",
            Visible = true
        };
        _tray.DoubleClick += (_, _) => RestoreFromTray();
        _tray.BalloonTipClicked += (_, _) =>
        {
            RestoreFromTray();
            // A clicked balloon restores the window and opens the agent dock unless it is already
            // showing.
            if (!DockShows("agent")) AgentBtnClick(this, new RoutedEventArgs());
        };

        var menu = new System.Windows.Forms.ContextMenuStrip();
        var chatItem = new System.Windows.Forms.ToolStripMenuItem("和管家说话（Ctrl+Alt+Space）");
        chatItem.Click += (_, _) => ToggleButlerChat();
        var open = new System.Windows.Forms.ToolStripMenuItem("打开 DiskMap");
        open.Click += (_, _) => RestoreFromTray();
        var rescan = new System.Windows.Forms.ToolStripMenuItem("立即重新扫描");
        rescan.Click += (_, _) => { RestoreFromTray(); StartScan(true); };
        var upd = new System.Windows.Forms.ToolStripMenuItem("检查更新");
        upd.Click += (_, _) => CheckForUpdates();
        var butlerCat = new System.Windows.Forms.ToolStripMenuItem("管家猫 显示/隐藏");
        // Clear the stored hidden flag before toggling, so a hidden butler comes back.
        butlerCat.Click += (_, _) => { if (_butler is { Visible: false }) SetButlerHidden(false); _butler?.BeginToggleVisible(); };
        var quit = new System.Windows.Forms.ToolStripMenuItem("退出");
        // Setting the flag before Close lets OnClosing pass the close through rather than hiding.
        quit.Click += (_, _) => { _reallyExit = true; Close(); };
        menu.Items.Add(chatItem);
        menu.Items.Add(butlerCat);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(open);
        menu.Items.Add(rescan);
        menu.Items.Add(upd);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(quit);
        _tray.ContextMenuStrip = menu;
    }

    private void ToggleButlerChat()
    {
        // With no butler there is no chat to toggle.
        if (_butler is null) return;
        // A hidden butler is shown first, so the chat opens on a visible host.
        if (!_butler.Visible) { SetButlerHidden(false); _butler.BeginToggleVisible(); }
        _butler.ToggleChat();
    }

    // Ctrl+Alt+Space 不需要 DiskMap 窗口在前台，否则这个 app 被收进托盘后
    // 就永远够不着了。
    private void RegisterChatHotkey()
    {
        try
        {
            var helper = new WindowInteropHelper(this);
            // Without an HwndSource no hook can be added, so the method returns and _hotkeyOk
            // stays false.
            var src = HwndSource.FromHwnd(helper.Handle);
            if (src is null) return;
            // The hook goes in before registration so the first WM_HOTKEY already reaches
            // HotkeyHook.
            src.AddHook(HotkeyHook);
            // RegisterHotKey fails if another process already holds Ctrl+Alt+Space; _hotkeyOk then
            // stays false and OnClosed skips unregistering.
            _hotkeyOk = RegisterHotKey(helper.Handle, ChatHotkeyId, ModControl | ModAlt, 0x20 /*VK_SPACE*/);
        }
        catch { _hotkeyOk = false; }
    }

    private IntPtr HotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_HOTKEY = 0x0312;
        // WM_HOTKEY carries the registered id in wParam. Other messages pass through with handled
        // left as it was.
        if (msg == WM_HOTKEY && wParam.ToInt32() == ChatHotkeyId)
        {
            handled = true;
            ToggleButlerChat();
        }
        return IntPtr.Zero;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr h);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private void RestoreFromTray()
    {
        Show();
        // Resetting the state to Normal undoes a minimize that Show alone would keep.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_reallyExit) return;
        // Cancelling keeps the window object alive, so RestoreFromTray can show it again.
        e.Cancel = true;
        Hide();
        _tray?.ShowBalloonTip(3000, "DiskMap", "已缩到托盘，双击图标可重新打开", System.Windows.Forms.ToolTipIcon.Info);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unregister only what was registered; any failure is ignored during shutdown.
        if (_hotkeyOk)
        {
            try { var h = new WindowInteropHelper(this); UnregisterHotKey(h.Handle, ChatHotkeyId); } catch { }
        }
        _installWatcher?.Dispose();
        _tray?.Dispose();
        base.OnClosed(e);
    }

    private void CheckForUpdates()
    {
        _ = Task.Run(() =>
        {
            try
            {
                var info = Updater.Check(out var note);
                // A null result means nothing to install; the out note carries the reason shown in
                // the balloon.
                if (info is null)
                {
                    _tray?.ShowBalloonTip(6000, "检查更新", note, System.Windows.Forms.ToolTipIcon.Info);
                    return;
                }
                _tray?.ShowBalloonTip(6000, "发现新版本 " + info.Version,
                    (info.Note.Length > 0 ? info.Note + "\n" : "") + "正在后台下载…",
                    System.Windows.Forms.ToolTipIcon.Info);
                // The balloon shows the parent of the returned directory, which the user is told
                // to look in for DiskMap.exe.
                var dir = Updater.DownloadAndExtract(info);
                _tray?.ShowBalloonTip(10000, "新版本已就绪 " + info.Version,
                    "已解压到：\n" + Path.GetDirectoryName(dir) +
                    "\n运行该目录下的 DiskMap.exe 即完成升级（旧版可继续用）。",
                    System.Windows.Forms.ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                // Any failure in checking, downloading or extracting ends here as an error
                // balloon.
                _tray?.ShowBalloonTip(6000, "检查更新", "失败：" + ex.Message, System.Windows.Forms.ToolTipIcon.Error);
            }
        });
    }

    private static System.Drawing.Icon MakeTrayIcon()
    {
        // Draws a 32×32 icon: a filled green circle with three white rectangles.
        using var bmp = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(15, 110, 86));
            g.FillEllipse(bg, 1, 1, 30, 30);
            using var white = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            g.FillRectangle(white, 8, 8, 7, 7);
            g.FillRectangle(white, 17, 8, 7, 11);
            g.FillRectangle(white, 8, 17, 7, 11);
        }
        return System.Drawing.Icon.FromHandle(bmp.GetHicon());
    }

    // "安装秘书"：安装一结束就盘点来源/甜区，不等定时表
    private void OnInstallEvent(InstallEvent ev)
    {
        // An unsettled install only updates the status line; the reminder waits for the settled
        // event.
        if (!ev.Settled) { SetStatus($"正在安装：{ev.Name} → {ev.Path}"); return; }
        // Trimming the trailing backslash makes GetDirectoryName return the folder's parent:
        // "D:\Program Files\Foo\" becomes "D:\Program Files\Foo", whose parent is "D:\Program
        // Files".
        var parent = Path.GetDirectoryName(ev.Path.TrimEnd('\\')) ?? "";
        // 甜区：约定的软件安装位置
        var sweetRoot = @"D:\Program Files";
        // This is a case-insensitive prefix test. A parent of "d:\program files" is not an
        // outlier, while "C:\Tools" is.
        bool outlier = !parent.StartsWith(sweetRoot, StringComparison.OrdinalIgnoreCase);
        // Outliers are raised as Notable and get an extra line naming the usual location; installs
        // in the usual place are Routine.
        AddReminder(outlier ? ReminderLevel.Notable : ReminderLevel.Routine,
            outlier ? $"{ev.Name} 装到了不常用的位置" : $"{ev.Name} 安装完成",
            $"{Fmt.Size(ev.SizeBytes)} → {parent}" + (outlier ? $"\n常用位置是 {sweetRoot}" : ""),
            ReminderAction.OpenFolder, ev.Path, "install:" + ev.Path);
        SetStatus($"安装完成：{ev.Name} {Fmt.Size(ev.SizeBytes)} → {parent}{(outlier ? "（非常用位置）" : "")}");
        // The proactive agent is told only after the reminder and status are set.
        _proactive?.OnInstallCompleted(ev);
    }
}
