/*
 * Drives the main window's navigation and side panels. It highlights the nav buttons, compares two
 * saved scan snapshots on a timeline, ranks the children of the current map node, and attributes
 * disk locations to installed software on a background thread. It also lists today's ledger of
 * space changes for review and reports how scattered software installs are. _listMode and _dockKey
 * decide which nav button is lit, and _loadingTimeline holds back diffs while the combo boxes are
 * refilled. _footprints feeds both RefreshAttrUi and UpdateScatter. _ledgerEntries and
 * _ledgerSelected tie ledger rows to the review buttons, which rebuild both through RefreshLedger
 * after changing an entry's status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DiskMap.Core;
using DiskMap.Windows;

namespace DiskMap.App;

public partial class MainWindow
{
    // Tag 标明按钮对应的状态（"map"/"list"/dock-key），和当前状态一致的那个高亮
    void UpdateNavStates()
    {
        // Brushes are looked up from the window's resources on every call, and FindResource throws
        // if a key is missing.
        var litBackground = (Brush)FindResource("AccentWeak");
        var unlitInk = (Brush)FindResource("Ink2");
        var litBorder = (Brush)FindResource("Accent");
        var transparent = Brushes.Transparent;
        foreach (Button b in new[] { MapNavBtn, ViewBtn, MergeBtn, TimelineBtn, SoftBtn,
            AgentBtn, CleanBtn, SoftwareBtn, ScatterBtn, LedgerNavBtn, ReminderNavBtn })
        {
            var tag = (string)b.Tag;
            // The map button lights only when list mode is off and no dock is open. A button with
            // no Tag never lights, and any other tag is compared with the open dock key, so a
            // button tagged "ledger" lights while _dockKey is "ledger".
            bool on = tag switch
            {
                "list" => _listMode,
                "map" => !_listMode && _dockKey == null,
                null => false,
                _ => _dockKey == tag,
            };
            b.Background = on ? litBackground : transparent;
            b.BorderBrush = on ? litBorder : transparent;
            b.Foreground = on ? (Brush)FindResource("Ink") : unlitInk;
            b.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    void MapNavClick(object sender, RoutedEventArgs e)
    {
        // Returns to the plain map by leaving list mode, hiding the rank list and closing any
        // dock. Unlike ViewBtnClick, this method does not call UpdateNavStates itself.
        _listMode = false;
        ListPanel.Visibility = Visibility.Collapsed;
        CloseDock();
    }

    void RescanClick(object sender, RoutedEventArgs e) => StartScan(true);

    bool DockShows(string key) => _dockKey == key;
    void DockCloseClick(object sender, RoutedEventArgs e) => CloseDock();

    void TimelineBtnClick(object sender, RoutedEventArgs e)
    {
        // The button toggles, so a click while the timeline is open closes it instead of reloading
        // it.
        if (DockShows("timeline")) { CloseDock(); return; }
        OpenTimeline();
    }

    void OpenTimeline()
    {
        // Opens the dock under the key "timeline", the key TimelineBtnClick checks through
        // DockShows.
        ShowDock("timeline", "时间线 · 任意两次扫描对比", 620);
        var stamps = SnapshotStore.Histories();
        // Set before clearing and refilling so that the selection events raised by Clear and by
        // the SelectedIndex assignments are skipped by TimelinePick. A single diff then runs at
        // the end.
        _loadingTimeline = true;
        SnapA.Items.Clear(); SnapB.Items.Clear();
        // Both boxes get identical items in the order Histories returns them, and each item keeps
        // its snapshot stamp in Tag for SnapshotStore.Load.
        foreach (var (stamp, when) in stamps)
        {
            var label = when.ToString("MM-dd HH:mm");
            SnapA.Items.Add(new ComboBoxItem { Content = label, Tag = stamp });
            SnapB.Items.Add(new ComboBoxItem { Content = label, Tag = stamp });
        }
        // With one snapshot, A also falls back to index 0, so both boxes hold the same stamp and
        // RunTimelineDiff asks for two different points. With none, both indexes are -1.
        SnapB.SelectedIndex = SnapB.Items.Count > 0 ? 0 : -1;          // 最新
        SnapA.SelectedIndex = SnapB.Items.Count > 1 ? 1 : SnapB.SelectedIndex; // 默认和最新比
        _loadingTimeline = false;
        RunTimelineDiff();
    }

    void TimelinePick(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingTimeline) RunTimelineDiff();
    }

    void RunTimelineDiff()
    {
        TimelineList.Items.Clear();
        // Two items count as the same point when their Tag stamps are equal, not only when they
        // are the same item.
        if (SnapA.SelectedItem is not ComboBoxItem a || SnapB.SelectedItem is not ComboBoxItem b ||
            Equals(a.Tag, b.Tag)) { TimelineSummary.Text = "选两个不同的时间点"; return; }
        var oldS = SnapshotStore.Load((string)a.Tag);
        var newS = SnapshotStore.Load((string)b.Tag);
        // If either snapshot loads as null, the pair is rejected and the list stays empty.
        if (oldS == null || newS == null) { TimelineSummary.Text = "这两份快照读不出来，换一对试试"; return; }

        var changes = Differ.CompareSnapshots(oldS, newS);
        // Any kind other than Added, Grew or Decreased is counted as removed.
        int grown = 0, added = 0, shrunk = 0, removed = 0;
        foreach (var c in changes)
        {
            switch (c.Kind)
            {
                case ChangeKind.Added: added++; break;
                case ChangeKind.Grew: grown++; break;
                case ChangeKind.Decreased: shrunk++; break;
                default: removed++; break;
            }
            // This uses continue rather than break, so the counters still cover every change while
            // the list stops at 300 rows.
            if (TimelineList.Items.Count >= 300) continue;   // 列表只装样本
            TimelineList.Items.Add(MakeChangeItem(c));
        }
        // The totals use changes.Count rather than the list size, so 450 changes report 450 with a
        // note that only the first 300 are listed.
        TimelineSummary.Text = changes.Count == 0
            ? $"{a.Content} → {b.Content}：这两次扫描之间没有 ≥200MB 的变化（安装落点 ≥20MB 会计入）"
            : $"{a.Content} → {b.Content} · 共 {changes.Count} 处 · 增长 {grown} · 新增 {added} · 减少 {shrunk} · 消失 {removed}" +
              (changes.Count > 300 ? "（只列前 300）" : "") + " · 点击条目定位";
    }

    void TimelineListChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reacts only to a new selection whose row carries a Change (stored in Tag by
        // MakeChangeItem) with a non-empty path, and moves the map there.
        if (e.AddedItems.Count != 0 && TimelineList.SelectedItem is StackPanel { Tag: Change c } && !string.IsNullOrEmpty(c.Path))
            Map.NavigateTo(c.Path);
    }

    static StackPanel MakeChangeItem(Change c)
    {
        // Decreased and the fallback case negate Delta before formatting, so a Delta of -500 bytes
        // shows as "-" followed by the size of 500 bytes. Added shows the full Size rather than
        // Delta.
        var (tag, bg, ink, desc) = c.Kind switch
        {
            ChangeKind.Added => ("新增", "#E7F4EF", "#0F6E56", "新出现 " + Fmt.Size(c.Size)),
            ChangeKind.Grew => ("增长", "#FBF3DA", "#8A6D1D", "+" + Fmt.Size(c.Delta)),
            ChangeKind.Decreased => ("减少", "#EAF2FB", "#2B5C8A", "-" + Fmt.Size(-c.Delta)),
            _ => ("消失", "#FCEBEB", "#A32D2D", "释放 " + Fmt.Size(-c.Delta)),
        };
        // The Change is kept in Tag so TimelineListChanged can read it back from the selected row.
        var panel = new StackPanel { Margin = new Thickness(0, 3, 0, 3), Tag = c };
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new Border
        {
            Background = FromHex(bg), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(0, 0, 6, 0),
            Child = new TextBlock { Text = tag, FontSize = 11, Foreground = FromHex(ink) },
        });
        head.Children.Add(new TextBlock { Text = c.Name, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(new TextBlock { Text = "  " + desc, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(head);
        // The path line is cut with an ellipsis past 580 units, inside the 620-wide dock that
        // OpenTimeline opens.
        panel.Children.Add(new TextBlock { Text = c.Path, Foreground = Muted, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 580 });
        return panel;
    }

    void ViewBtnClick(object sender, RoutedEventArgs e)
    {
        // The rank list is rebuilt only on entering list mode, so it reflects the map node shown
        // at that moment.
        _listMode = !_listMode;
        ListPanel.Visibility = _listMode ? Visibility.Visible : Visibility.Collapsed;
        if (_listMode) PopulateRankList();
        UpdateNavStates();
    }

    void PopulateRankList()
    {
        var trail = Map.Trail;
        // The last element of Trail is the node currently shown. A null or empty trail leaves the
        // list unchanged.
        if (trail == null || trail.Count <= 0) return;
        var cur = trail[^1];
        // A zero or negative size becomes 1 so the percentage never divides by zero. A child of
        // 250 under a total of 1000 shows "25.0%".
        long total = cur.Size <= 0 ? 1 : cur.Size;
        RankList.ItemsSource = cur.Children.OrderByDescending(c => c.Size)
            .Select(c => new RowInfo(c, c.Name, Fmt.Size(c.Size), c.Files.ToString("N0"),
                (c.Size * 100.0 / total).ToString("F1") + "%", c.Path))
            .ToList();

        FitPathColumn();
    }

    // 把最后一列（完整路径）宽度填满剩余空间
    void FitPathColumn()
    {
        if (RankList.View is not GridView gv || gv.Columns.Count == 0) return;
        // Skipped while the list is narrower than 60, for example before it has been laid out.
        if (RankList.ActualWidth < 60) return;
        var last = gv.Columns[^1];
        double fixedW = gv.Columns.Take(gv.Columns.Count - 1).Sum(c => c.ActualWidth);
        // The path column gets the width left after the other columns, minus 30, with a floor of
        // 100. With a list 900 wide and other columns summing to 500, it gets 370.
        last.Width = Math.Max(100, RankList.ActualWidth - fixedW - 30);
    }

    void UpdateSelText()
    {
        var sel = Map.SelectedNodes;
        if (sel.Count == 0) { SelText.Visibility = Visibility.Collapsed; return; }
        SelText.Visibility = Visibility.Visible;
        SelText.Text = $"已选 {sel.Count} 块 · 合计 {Fmt.Size(sel.Sum(n => n.Size))}";
    }

    // 全机安装清单 → 归属索引 → 归属引擎，整体丢后台算一遍、结果回到 UI 线程
    void StartAttribution(TreeNode root)
    {
        // The flag is set on the UI thread before the task starts, so later calls return at once
        // while it stays set, including after a failed run.
        if (_attributionReady) return;
        _attributionReady = true;

        Task.Run(() =>
        {
            try
            {
                // The inventory read, index build and engine run all happen on the thread pool. UI
                // state is touched only inside Dispatcher.Invoke.
                List<InstalledApp> apps = Inventory.InstalledApps();
                var index = new AttributionIndex();
                foreach (var app in apps)
                {
                    // Each app adds up to three index entries: its install location if not blank,
                    // its display name always, and its publisher if not blank and at most 40
                    // characters. The last argument records which uninstall field the entry came
                    // from.
                    if (!string.IsNullOrWhiteSpace(app.InstallLocation))
                        index.AddInstallLocation(app.InstallLocation, app.Name, $"{app.Hive} 卸载键 InstallLocation");
                    index.AddName(app.Name, app.Name, $"{app.Hive} 卸载键 DisplayName");
                    // 过长的发行商名不收
                    if (!string.IsNullOrWhiteSpace(app.Publisher) && app.Publisher.Length <= 40)
                        index.AddPublisher(app.Publisher, $"{app.Hive} 卸载键 Publisher");
                }
                // Program Files 根下的目录名，给没登记卸载项的软件兜底
                foreach (var name in Inventory.ProgramFilesRoots())
                    index.AddName(name, name, "Program Files 目录名");

                // Both the engine's raw result and the result after applying _overrides are
                // stored, but only the overridden list feeds RefreshAttrUi.
                List<SoftwareFootprint> built = AttributionEngine.Build(root, index);
                var footprints = AttributionEngine.ApplyOverrides(built, root, _overrides);

                Dispatcher.Invoke(() =>
                {
                    _builtFootprints = built;
                    _footprints = footprints;
                    RefreshAttrUi(root);
                });
            }
            catch (Exception ex)
            {
                // On failure only the summary text changes, and the previous footprints stay in
                // place.
                Dispatcher.Invoke(() => SoftwareSummary.Text = "归属计算失败：" + ex.Message);
            }
        });
    }

    void RefreshAttrUi(TreeNode root)
    {
        // The path map is rebuilt from scratch. When two footprints list the same path, the one
        // later in _footprints wins, so _attr.Count counts distinct paths.
        _attr.Clear();
        foreach (var fp in _footprints)
            foreach (var loc in fp.Locations)
                if (!string.IsNullOrEmpty(loc.Path))
                    _attr[loc.Path] = new Attribution(fp.Software, "", fp.Confidence);

        int unknown = CountUnattributed(root, _attr);
        AttrSummary.Content = $"{_footprints.Count} 个软件 · 可归属 {_attr.Count} 处 · 来源不明 {unknown}";
        SoftwareSummary.Text = $"{_footprints.Count} 个软件 · 可归属 {_attr.Count} 处";

        PopulateFootprints();
        UpdateScatter();
    }

    // ---------------------------------------------------------------- 账本
    void LedgerBtnClick(object sender, RoutedEventArgs e)
    {
        // Same toggle as the timeline button: a click while the ledger is showing closes it.
        if (DockShows("ledger")) { CloseDock(); return; }
        ShowDock("ledger", "变动账本 · 只记录不拦截", 560);
        RefreshLedger();
    }

    // 把一次监控扫描的变更记进账本
    void RecordLedger(IReadOnlyList<Change> changes, DateTime at)
    {
        try
        {
            // The filtered entries are upserted one at a time. The reminder key contains today's
            // date, giving one key per calendar day.
            var entries = LedgerFilter.Build(changes, at, LedgerStore.Rules());
            foreach (var e in entries) LedgerStore.Upsert(e);

            if (entries.Count > 0)
            {
                // Deltas are summed with their signs, and the sign is printed apart from the
                // absolute size. Entries of +800MB and -300MB show as "+" followed by 500MB.
                long net = entries.Sum(x => x.Delta);
                AddReminder(ReminderLevel.Advisory, "今天有新的空间变动",
                    $"本次记录 {entries.Count} 条 · 净 {(net >= 0 ? "+" : "-")}{Fmt.Size(Math.Abs(net))}",
                    ReminderAction.OpenLedger, key: "ledger:" + DateTime.Today.ToString("yyyyMMdd"));
            }
            // The open ledger is redrawn only when this scan recorded something.
            if (entries.Count > 0 && DockShows("ledger")) RefreshLedger();
        }
        catch { /* 账本写失败不影响监控本身 */ }
    }

    // 每次点开/刷新都只看今天
    void RefreshLedger()
    {
        // The day is taken from local time, so only entries stored under today's local date
        // appear.
        var today = DateOnly.FromDateTime(DateTime.Now);
        var entries = LedgerStore.LoadDay(today);
        // 账本里存的状态可能滞后，显示前按状态索引覆盖一遍
        var byStatus = LedgerStore.StatusMap();
        // Each record is copied with the status from the status index for its path, falling back
        // to its stored status.
        entries = entries.Select(e => e with { Status = byStatus.TryGetValue(e.Path, out var s) ? s : e.Status }).ToList();
        // Entries marked "allowed" are hidden, and the rest are ordered by size of change, largest
        // growth or shrink first.
        var pending = entries.Where(e => e.Status != "allowed")
            .OrderByDescending(e => Math.Abs(e.Delta)).ToList();
        // The header counts come from Summarize rather than from the filtered list, so they can
        // include entries not shown below.
        var summary = LedgerStore.Summarize(today);

        LedgerSummary.Text = entries.Count == 0 ? "今天还没有需要审核的变动。"
            : $"今日 C 盘净 {(summary.Net >= 0 ? "+" : "-")}{Fmt.Size(Math.Abs(summary.Net))} · " +
              $"待审 {summary.Pending} 条 · 已审 {summary.Reviewed} 条 · 已静默 {summary.Muted} 条";

        LedgerList.Items.Clear();
        // Clearing the selection and replacing _ledgerEntries keeps list row i paired with
        // pending[i]. The final SelectedIndex = 0 then selects the first row through the selection
        // handler.
        _ledgerSelected = null;
        _ledgerEntries = pending;
        foreach (var e in pending)
        {
            var row = new StackPanel { Margin = new Thickness(0, 4, 0, 6), Tag = e };
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock
            {
                Text = (e.Delta >= 0 ? "+" : "-") + Fmt.Size(Math.Abs(e.Delta)),
                FontWeight = FontWeights.Medium,
                Foreground = e.Delta >= 0 ? FromHex("#8A6D1D") : FromHex("#2B5C8A"),
            });
            head.Children.Add(new TextBlock
            {
                Text = $"  {(e.Kind switch { "system" => "系统", "install" => "安装", "user" => "用户数据", _ => "未知" })}{(e.Status == "pending" ? " · 待审" : " · 已审")}",
                Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            });
            row.Children.Add(head);
            row.Children.Add(new TextBlock
            {
                Text = "   " + e.Path, FontSize = 11, Foreground = Muted,
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = e.Path,
            });
            LedgerList.Items.Add(row);
        }
        // With nothing pending, a placeholder TextBlock is added. Because _ledgerEntries is empty,
        // selecting it yields no entry.
        if (pending.Count == 0)
            LedgerList.Items.Add(new TextBlock
            {
                Text = "今天没有需要你审核的变动", Foreground = Muted,
                Margin = new Thickness(0, 8, 0, 0),
            });
        else LedgerList.SelectedIndex = 0;
    }

    void LedgerSelect(object sender, SelectionChangedEventArgs e)
    {
        int i = LedgerList.SelectedIndex;
        // The bounds check also covers -1 when the selection is cleared.
        _ledgerSelected = i >= 0 && i < _ledgerEntries.Count ? _ledgerEntries[i] : null;
        if (_ledgerSelected is not null)
            SetStatus($"已选中：{_ledgerSelected.Path}（{Fmt.Size(Math.Abs(_ledgerSelected.Delta))}）");
    }

    void LedgerAckClick(object sender, RoutedEventArgs e)
    {
        if (_ledgerSelected is null) { SetStatus("先在上面选一条账目"); return; }
        // The status is stored under the entry's own date and path. Entries marked "ack" stay in
        // the list, since only "allowed" entries are filtered out.
        LedgerStore.SetStatus(DateOnly.FromDateTime(_ledgerSelected.At), _ledgerSelected.Path, "ack");
        RefreshLedger();
        SetStatus("已标记：知道了");
    }

    void LedgerAllowClick(object sender, RoutedEventArgs e)
    {
        if (_ledgerSelected is null) { SetStatus("先在上面选一条账目"); return; }
        // Dir is normalized to exactly one trailing backslash, so C:\Tools and C:\Tools\ both
        // become C:\Tools\. The rule and the "allowed" status drop the entry from the pending list
        // on refresh.
        var dir = _ledgerSelected.Dir.TrimEnd('\\') + "\\";
        LedgerStore.AddRule(dir, _ledgerSelected.Path);
        LedgerStore.SetStatus(DateOnly.FromDateTime(_ledgerSelected.At), _ledgerSelected.Path, "allowed");
        RefreshLedger();
        SetStatus($"已记住：{dir} 以后不再打扰");
    }

    void LedgerMoveClick(object sender, RoutedEventArgs e)
    {
        if (_ledgerSelected is null) { SetStatus("先在上面选一条账目"); return; }
        var entry = _ledgerSelected;
        // Entries whose path contains '*' are aggregates and are refused. Only an existing
        // directory can be moved, so a file path stops at Directory.Exists.
        if (entry.Path.Contains('*')) { SetStatus("聚合账目不能直接移走，请到地图上定位具体目录"); return; }
        if (!Directory.Exists(entry.Path)) { SetStatus("这个路径已经不在了"); return; }

        string size = Fmt.Size(Math.Abs(entry.Delta));
        if (!ConfirmDialog.Ask(this, "移走这块地",
            $"将把目录移入隔离区（可撤销）：\n{entry.Path}\n约 {size}\n\n" +
            "不是删除，随时能从整理面板撤回。", "移走", "先不动"))
            return;

        // Runs a single quarantine plan under a fresh batch id. Any count above zero counts as
        // success, and otherwise the entry goes back to "pending" and at most two errors are
        // shown.
        var (n, errs) = Ops.Execute(new[]
        { new OpPlan(OpKind.Quarantine, entry.Path, null, Math.Abs(entry.Delta), "账本审核：移走", true) },
            batch: Guid.NewGuid().ToString("N"));
        bool ok = n > 0;
        LedgerStore.SetStatus(DateOnly.FromDateTime(entry.At), entry.Path, ok ? "moved" : "pending");
        RefreshLedger();
        SetStatus(ok ? "已移入隔离区（可在整理面板撤回）" : "移走失败：" + string.Join("；", errs.Take(2)));
    }

    void UpdateScatter()
    {
        // _scatter is replaced on every call. Apps being 0 is treated as attribution not having
        // finished yet.
        var scatter = ScatterAnalyzer.Build(_footprints);
        _scatter = scatter;
        if (scatter.Apps == 0)
        {
            ScatterMetric.Text = "还没算出来（等归属完成）";
            ScatterDelta.Text = "";
        }
        else
        {
            ScatterMetric.Text = scatter.Metric;
            // The previous record is read before this scan is appended, so the delta compares
            // against the last recorded figure.
            var last = ScatterHistory.Last();
            ScatterDelta.Text = last == null
                ? $"首次记录 · {scatter.Locations} 处安装落点 / {scatter.Apps} 个软件（其余只落在 AppData，不计入口径）"
                : (last.Scale == scatter.Scale
                    ? $"与上次持平（{last.At:MM-dd HH:mm} 起）"
                    : $"上次 {last.Scale:0.00} → 现在 {scatter.Scale:0.00}" + (scatter.Scale < last.Scale ? "（收敛了）" : "（更散了）"));
        }
        ScatterList.Items.Clear();
        // Only apps with two or more install locations are listed.
        foreach (var a in scatter.Top.Where(a => a.Install.Count >= 2))
            ScatterList.Items.Add(MakeScatterItem(a));
        if (ScatterList.Items.Count == 0)
            ScatterList.Items.Add(new TextBlock
            {
                Text = "没有散落软件——每个软件都只在一处。",
                Foreground = Muted, Margin = new Thickness(0, 8, 0, 0),
            });
        // The record is appended on every call, including when Apps is 0, so the next call's Last
        // may be that record.
        ScatterHistory.Append(scatter);
    }
}
