/*
 * Fills the main window's dockable side panels (scattered installs, software footprints, disk
 * cleanup, same-name folder merging, installed software) and handles their buttons. Each toolbar
 * handler toggles its panel through DockShows, ShowDock and CloseDock, then builds list rows from
 * the current map root. Rows are plain StackPanel trees that carry their data in Tag, either on
 * the row or on an embedded CheckBox, and the selection helpers walk those same trees back, so a
 * row builder and its collector must keep the same nesting. Real runs go through Ops.Execute with
 * a fresh batch id, and both undo buttons call Ops.UndoLatestBatch, then rescan so the map matches
 * the disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DiskMap.Core;
using DiskMap.Windows;

namespace DiskMap.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Header shows name, install count and total size, plus a badge when SameVendorSiblings is
    /// set; each install location follows as an indented muted line.
    /// </summary>
    private static StackPanel MakeScatterItem(ScatterApp a)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new TextBlock { Text = a.Software, FontWeight = FontWeights.Medium });
        head.Children.Add(new TextBlock { Text = $"  ×{a.Install.Count}  {Fmt.Size(a.Size)}", Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
        if (a.SameVendorSiblings)
        {
            head.Children.Add(new Border
            {
                Background = FromHex("#EEF1F4"), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "同厂商布局", FontSize = 10, Foreground = Muted },
            });
        }
        sp.Children.Add(head);
        foreach (var loc in a.Install)
        {
            // The path is trimmed with an ellipsis, so the tooltip carries the full path.
            var line = new TextBlock
            {
                Text = "   " + loc.Path + "   " + Fmt.Size(loc.Size),
                FontSize = 11, Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0), ToolTip = loc.Path,
            };
            sp.Children.Add(line);
        }
        return sp;
    }

    private void ScatterBtnClick(object sender, RoutedEventArgs e)
    {
        // Clicking the same toolbar button while its panel is open closes it instead of
        // rebuilding.
        if (DockShows("scatter")) { CloseDock(); return; }
        ShowDock("scatter", "散落度 · 同一软件在几处", 560);
        UpdateScatter();
    }

    /// <summary>
    /// The node's path is the key into both the automatic attribution map and the override store,
    /// so a node without a path cannot be corrected.
    /// </summary>
    private void OnCorrectionRequested(TreeNode node)
    {
        if (string.IsNullOrEmpty(node.Path)) return;
        // When there is no entry, TryGetValue leaves current or already at its default, and the
        // dialog receives that.
        _attr.TryGetValue(node.Path, out var current);
        _overrides.TryGetValue(node.Path, out var already);
        var edit = new AttributionEdit(node, current, already) { Owner = this };
        // Cancel, or OK with neither a result nor a clear request, returns before anything is
        // written.
        if (edit.ShowDialog() != true || (edit.Result is null && !edit.ClearRequested)) return;
        if (edit.ClearRequested)
            AttributionOverrides.Clear(node.Path);
        else
            AttributionOverrides.Set(node.Path, edit.Result!);
        // Reloading after the write keeps the in-memory overrides identical to what was just
        // persisted.
        _overrides = AttributionOverrides.Load();
        var root = Map.Root;
        // Footprints are recomputed only if a scan root exists and attribution has already
        // produced results; otherwise only the stored override changes.
        if (root is not null && _footprints.Count > 0)
        {
            // The recomputation starts from _builtFootprints, not from the already adjusted
            // _footprints.
            _footprints = AttributionEngine.ApplyOverrides(_builtFootprints, root, _overrides);
            RefreshAttrUi(root);
        }
        // A result of "-" is reported as source unknown, and a clear request as a return to
        // automatic judgement.
        SetStatus($"已记住：{node.Name} → {(edit.ClearRequested ? "恢复自动判断" : edit.Result == "-" ? "来源不明" : edit.Result)}");
    }

    /// <summary>
    /// Walks depth-first with an explicit stack, so deep trees need no recursion, and the root
    /// itself is never counted. A node counts when it has a path, a nonzero size, no entry in map,
    /// and IsCandidateParent accepts its path. A zero-size child is skipped but its children are
    /// still visited.
    /// </summary>
    private static int CountUnattributed(TreeNode root, Dictionary<string, Attribution> map)
    {
        int c = 0;
        var s = new Stack<TreeNode>();
        foreach (var ch in root.Children) s.Push(ch);
        while (s.Count > 0)
        {
            var n = s.Pop();
            if (!string.IsNullOrEmpty(n.Path) && n.Size > 0 && !map.ContainsKey(n.Path)
                && AttributionIndex.IsCandidateParent(n.Path)) c++;
            foreach (var ch in n.Children) s.Push(ch);
        }
        return c;
    }

    private void PopulateFootprints()
    {
        SoftwareList.Items.Clear();
        // Only the first 200 footprints are listed, in the order _footprints already has.
        foreach (var f in _footprints.Take(200))
            SoftwareList.Items.Add(MakeFootprintItem(f));
    }

    private static StackPanel MakeFootprintItem(SoftwareFootprint f)
    {
        // Tag holds the footprint, which SoftwareListChanged reads back when a row is selected.
        var sp = new StackPanel { Margin = new Thickness(0, 3, 0, 3), Tag = f };
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new TextBlock { Text = f.Software, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(new TextBlock { Text = $"  {Fmt.Size(f.Size)}", Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
        // The red count badge appears only when the software occupies more than one location.
        if (f.LocationCount > 1)
        {
            head.Children.Add(new Border
            {
                Background = FromHex("#FCEBEB"),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(6, 0, 0, 0),
                Child = new TextBlock { Text = $"{f.LocationCount} 处", FontSize = 11, Foreground = FromHex("#A32D2D") },
            });
        }
        sp.Children.Add(head);
        // At most three locations are listed under each entry.
        foreach (var n in f.Locations.Take(3))
        {
            sp.Children.Add(new TextBlock
            {
                Text = n.Path + "  " + Fmt.Size(n.Size),
                Foreground = Muted, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 500,
            });
        }
        return sp;
    }

    // 磁盘清理面板：只填充列表，绝不 Execute——真正执行只能由面板里的按钮触发
    private void CleanBtnClick(object sender, RoutedEventArgs e)
    {
        if (DockShows("clean")) { CloseDock(); return; }
        // Without a finished scan there is nothing to plan, so the panel is not opened.
        if (Map.Root is null) return;
        ShowDock("clean", "磁盘清理", 600);
        // The threshold is 500 × 1024 × 1024 = 524,288,000 bytes, written with a long literal so
        // the arithmetic is done in 64 bits.
        _plans = Planner.Build(Map.Root, 500L * 1024 * 1024);
        CleanList.Items.Clear();
        // Sizes are split by Reversible for the summary, e.g. plans of 2 GB reversible and 300 MB
        // irreversible give two separate totals.
        long reversible = 0, irreversible = 0;
        foreach (var p in _plans)
        {
            if (p.Reversible) reversible += p.Size; else irreversible += p.Size;
            CleanList.Items.Add(MakePlanItem(p));
        }
        CleanSummary.Text = $"可撤销 {Fmt.Size(reversible)} · 不可撤销 {Fmt.Size(irreversible)}";
        // Clears the previous run's result text.
        CleanResult.Text = "";
    }

    /// <summary>
    /// Irreversible rows are dimmed to 0.6 opacity, get a red tag instead of a checkbox, and so can
    /// never be returned by Selected. The size is docked right at a fixed 70 width, so the columns
    /// line up, and LastChildFill gives the remaining width to the name stack added last.
    /// </summary>
    private static StackPanel MakePlanItem(OpPlan p)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
        sp.Opacity = p.Reversible ? 1.0 : 0.6;
        var row = new DockPanel { LastChildFill = true };
        var size = new TextBlock { Text = Fmt.Size(p.Size), Foreground = Muted, Width = 70, TextAlignment = TextAlignment.Right, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(size, Dock.Right);
        row.Children.Add(size);
        if (!p.Reversible)
        {
            var tag = new Border
            {
                Background = FromHex("#FCEBEB"), CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "不可撤销 · 需手动确认", FontSize = 11, Foreground = FromHex("#A32D2D") },
            };
            DockPanel.SetDock(tag, Dock.Left);
            row.Children.Add(tag);
        }
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        // The checkbox's Tag carries the plan; Selected reads it from here.
        if (p.Reversible) left.Children.Add(new CheckBox { IsChecked = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Tag = p });
        left.Children.Add(new TextBlock { Text = p.Source, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 380 });
        row.Children.Add(left);
        sp.Children.Add(row);
        return sp;
    }

    // CleanList 的每项是 StackPanel，内含行 DockPanel，再套 StackPanel 装 CheckBox，逐层找
    private List<OpPlan> Selected()
    {
        var outPlans = new List<OpPlan>();
        foreach (var obj in CleanList.Items)
        {
            if (obj is not StackPanel item) continue;
            foreach (var dp in item.Children.OfType<DockPanel>())
            foreach (var line in dp.Children.OfType<StackPanel>())
            foreach (var ch in line.Children)
            {
                // Only checked boxes whose Tag is an OpPlan count, so irreversible rows, which
                // have no checkbox, never enter the result.
                if (ch is CheckBox cb && cb.IsChecked == true && cb.Tag is OpPlan plan)
                    outPlans.Add(plan);
            }
        }
        return outPlans;
    }

    private void DryRunClick(object sender, RoutedEventArgs e)
    {
        // A dry run has no empty-selection guard and simply reports zero items.
        var (n, fails) = Ops.Execute(Selected(), dryRun: true);
        CleanResult.Text = $"预览 {n} 条，失败 {fails.Count}（未改动任何文件）";
    }

    private void ExecClick(object sender, RoutedEventArgs e)
    {
        var selected = Selected();
        // A real run with nothing checked stops before Ops.Execute is called.
        if (selected.Count == 0) { CleanResult.Text = "请先勾选要操作的项目"; return; }
        // The new id in "N" format (32 hex digits, no hyphens) groups this run so UndoLatestBatch
        // can reverse it as one unit.
        var (n, fails) = Ops.Execute(selected, dryRun: false, batch: Guid.NewGuid().ToString("N"));
        // Only the first failure message is shown, alongside the count.
        CleanResult.Text = fails.Count == 0 ? $"已执行 {n} 条，全部可撤销" : $"已执行 {n} 条，失败 {fails.Count}：{fails[0]}";
        // A rescan happens even after partial failure, because some plans may already have changed
        // the disk.
        StartScan(replaceExisting: true);
    }

    private void UndoClick(object sender, RoutedEventArgs e)
    {
        // This undoes the most recent batch whichever panel created it; MergeUndoClick calls the
        // same method.
        var (n, fails) = Ops.UndoLatestBatch();
        CleanResult.Text = fails.Count == 0 ? $"已撤销 {n} 条" : $"撤销 {n} 条，失败 {fails.Count}：{fails[0]}";
        StartScan(replaceExisting: true);
    }

    private void MergeBtnClick(object sender, RoutedEventArgs e)
    {
        if (DockShows("merge")) { CloseDock(); return; }
        if (Map.Root is null) return;
        ShowDock("merge", "目录合并", 560);
        var groups = MergeFinder.Find(Map.Root);
        MergeList.Items.Clear();
        foreach (var g in groups)
            MergeList.Items.Add(MakeMergeItem(g));
        MergeSummary.Text = groups.Count == 0 ? "" : $"{groups.Count} 组候选";
        // The empty-state message spells out the grouping rule: folders under the same drive root
        // whose names match after normalisation.
        MergeResult.Text = groups.Count == 0 ? "未发现同名目录组（同一盘符根下、名字规范化后相同的目录）" : "";
    }

    private static StackPanel MakeMergeItem(MergeGroup g)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 4, 0, 4), Tag = g };
        // Folders whose size is not known are labelled small instead of showing a number.
        var names = string.Join("  +  ", g.Dirs.Select(d => d.SizeKnown ? $"{d.Name}（{Fmt.Size(d.Size)}）" : $"{d.Name}（小）"));
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        // This checkbox has no Tag; SelectedMergeGroups takes the group from the row's Tag
        // instead.
        top.Children.Add(new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        top.Children.Add(new TextBlock { Text = names, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(top);
        var target = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 4, 0, 0) };
        target.Children.Add(new TextBlock { Text = $"并入 {g.Parent}", Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        // The editable target name defaults to the first folder's name in the group.
        target.Children.Add(new TextBox { Text = g.Dirs[0].Name, Width = 160, Margin = new Thickness(6, 0, 0, 0), FontSize = 12, Padding = new Thickness(4, 2, 4, 2) });
        target.Children.Add(new TextBlock { Text = "（目标名可改）", Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        sp.Children.Add(target);
        return sp;
    }

    // 逐层收集被勾选的合并组与其目标名；目标名为空或含非法字符视为无效并跳过
    private List<(MergeGroup G, string Target)> SelectedMergeGroups()
    {
        var sel = new List<(MergeGroup G, string Target)>();
        foreach (var obj in MergeList.Items)
        {
            // Rows that are not group panels are skipped.
            if (obj is not StackPanel item || item.Tag is not MergeGroup g) continue;
            // A group counts as selected if any CheckBox in its child StackPanels is checked.
            var isChecked = item.Children.OfType<StackPanel>().SelectMany(r => r.Children.OfType<CheckBox>()).Any(c => c.IsChecked == true);
            if (!isChecked) continue;
            var newName = item.Children.OfType<StackPanel>().SelectMany(r => r.Children.OfType<TextBox>()).FirstOrDefault()?.Text.Trim() ?? "";
            // An empty name, or one such as "a/b" that contains an invalid file-name character,
            // makes the group be skipped without any message.
            if (newName.Length == 0 || newName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) continue;
            // The target is a full path: the group's parent joined with the chosen name.
            sel.Add((g, System.IO.Path.Combine(g.Parent, newName)));
        }
        return sel;
    }

    /// <summary>
    /// For each selected group, every folder except the target itself gets move plans from
    /// Ops.MergePlan. For example, with D:\Tools and D:\Tools (1) and target D:\Tools, only
    /// D:\Tools (1) produces plans. The comparison ignores case, as Windows paths do.
    /// </summary>
    private static List<OpPlan> BuildMergePlans(List<(MergeGroup G, string Target)> sel)
    {
        var plans = new List<OpPlan>();
        foreach (var (g, t) in sel)
        foreach (var src in g.Dirs)
        {
            if (string.Equals(src.Path, t, StringComparison.OrdinalIgnoreCase)) continue;
            plans.AddRange(Ops.MergePlan(src.Path, t));
        }
        return plans;
    }

    private void MergeDryRunClick(object sender, RoutedEventArgs e)
    {
        var sel = SelectedMergeGroups();
        if (sel.Count == 0) { MergeResult.Text = "先勾选要合并的组"; return; }
        var (n, fails) = Ops.Execute(BuildMergePlans(sel), dryRun: true);
        // On a dry run, failures are reported as items that would be skipped because of name
        // clashes or files in use.
        MergeResult.Text = fails.Count == 0 ? $"预览 {n} 条（未改动任何文件）" : $"预览 {n} 条，{fails.Count} 项将跳过（撞名或被占用）：{fails[0]}";
    }

    private void MergeExecClick(object sender, RoutedEventArgs e)
    {
        var sel = SelectedMergeGroups();
        if (sel.Count == 0) { MergeResult.Text = "先勾选要合并的组"; return; }
        var (n, fails) = Ops.Execute(BuildMergePlans(sel), dryRun: false, batch: Guid.NewGuid().ToString("N"));
        // Only a fully successful merge closes the panel and rescans; on any failure the panel
        // stays open with the message and no rescan is started.
        if (fails.Count == 0) { MergeResult.Text = $"已执行 {n} 条，全部可撤销"; CloseDock(); StartScan(replaceExisting: true); }
        else MergeResult.Text = $"已执行 {n} 条，失败/跳过 {fails.Count}：{fails[0]}";
    }

    private void MergeUndoClick(object sender, RoutedEventArgs e)
    {
        var (n, fails) = Ops.UndoLatestBatch();
        MergeResult.Text = fails.Count == 0 ? $"已撤销 {n} 条" : $"撤销 {n} 条，失败 {fails.Count}：{fails[0]}";
        StartScan(replaceExisting: true);
    }

    // 点某软件 → 地图下钻到它占用最大的那处，并关掉弹层
    private void SoftwareListChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections that are not footprint rows, including a null selection after the list is
        // cleared, are ignored.
        if (SoftwareList.SelectedItem is not StackPanel sp || sp.Tag is not SoftwareFootprint f) return;
        // Picks the largest location; on a tie the earlier one wins, because OrderByDescending
        // keeps the original order.
        var best = f.Locations.OrderByDescending(n => n.Size).FirstOrDefault();
        if (best is null || string.IsNullOrEmpty(best.Path)) return;
        Map.NavigateTo(best.Path);
        CloseDock();
    }

    private void SoftwareBtnClick(object sender, RoutedEventArgs e)
    {
        if (DockShows("software")) { CloseDock(); return; }
        ShowDock("software", "软件落点（按占用排序）", 520);
        // The panel opens even without a scan, but attribution starts only when a root exists.
        if (Map.Root is TreeNode root) StartAttribution(root);
    }

    private void SoftBtnClick(object sender, RoutedEventArgs e)
    {
        if (DockShows("soft")) { CloseDock(); return; }
        ShowDock("soft", "软件管理", 620);
        // The inventory loads only while _apps is empty, so an empty inventory is read again each
        // time the panel is opened.
        if (_apps.Count == 0)
        {
            _apps = Inventory.InstalledApps();
            SoftSummary.Text = $"{_apps.Count} 个在册 · 正在匹配 winget…";
            // The list is shown at once, before winget matching finishes.
            PopulateSoftList();
            // Loading and matching the winget index run on a pool thread, so the window stays
            // responsive.
            System.Threading.Tasks.Task.Run(() =>
            {
                _wingetIndex = WingetIndex.Load(forceRefresh: false);
                var map = WingetIndex.MatchByNormalizedName(_apps.Select(a => a.Name), _wingetIndex);
                // The match map and the UI are updated through Dispatcher.Invoke, because WPF
                // controls may only be touched on the UI thread.
                Dispatcher.Invoke(() => { _wingetMap = map; SoftSummary.Text = $"{_apps.Count} 个在册 · {map.Count} 个可 winget 重装"; PopulateSoftList(); });
            });
        }
    }
}
