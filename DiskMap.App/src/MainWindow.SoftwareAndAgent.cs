/*
 * Software-list and assistant handlers for the main window. The software list builds one row per
 * installed app, and each button carries the clicked InstalledApp in its Tag. Those buttons feed
 * command builders or SoftwareOps reinstall and force-remove runs, which run on a worker thread
 * and marshal their log back through Dispatcher.Invoke before a rescan. The assistant side builds
 * a JSON-style system snapshot in the background, caches it in _agentContext and _agentCleanPlans,
 * and sends each question with that snapshot to OllamaAgent.Chat. Butler replies are parsed into
 * pending actions that need confirmation before AgentExecClick runs them; without a snapshot, "{}"
 * is sent as context.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DiskMap.Core;
using DiskMap.Windows;

namespace DiskMap.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the list from _apps, ordering by FootprintSize with unknown sizes treated as 0 so
    /// they sink to the bottom, and keeping at most 120 rows. Each row and button stores the
    /// InstalledApp in Tag, so click handlers recover the app from the sender.
    /// </summary>
    void PopulateSoftList()
    {
        SoftList.Items.Clear();
        // 按体积从大到小排列
        foreach (var a in _apps.OrderByDescending(a => FootprintSize(a.Name) ?? 0).Take(120))
        {
            var row = new StackPanel { Margin = new Thickness(0, 3, 0, 3), Tag = a };

            var top = new StackPanel { Orientation = Orientation.Horizontal };
            top.Children.Add(new TextBlock { Text = a.Name, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis });

            // FootprintSize is looked up again for display; a null result means the row shows no
            // size text.
            var size = FootprintSize(a.Name);
            if (size is long sz)
                top.Children.Add(new TextBlock { Text = "  " + Fmt.Size(sz), Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });

            // 可重装标记
            var canReinstall = _wingetMap.ContainsKey(a.Name);
            // The badge reflects whether _wingetMap has an entry keyed by the app's display name;
            // the same lookup gates the reinstall buttons, so a name mismatch hides both.
            top.Children.Add(new Border
            {
                Background = FromHex(canReinstall ? "#E7F4EF" : "#F3F4F6"),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(6, 0, 6, 0),
                Child = new TextBlock
                {
                    Text = canReinstall ? "winget" : "仅ARP",
                    FontSize = 11,
                    Foreground = FromHex(canReinstall ? "#0F6E56" : "#9CA3AF"),
                }
            });

            // Reinstall buttons appear only for winget-mapped apps; the one-click reinstall also
            // needs a non-blank UninstallString, since its confirmation says the app is
            // uninstalled first.
            if (canReinstall)
            {
                var reinstall = new Button { Content = "安装命令", FontSize = 11, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 6, 0), Tag = a };
                reinstall.Click += (s, _) => FillReinstallCommand((InstalledApp)((Button)s).Tag);
                top.Children.Add(reinstall);

                if (!string.IsNullOrWhiteSpace(a.UninstallString))
                {
                    var redo = new Button { Content = "重新安装", FontSize = 11, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 6, 0), Tag = a };
                    redo.Click += (s, _) => RunReinstallClick((InstalledApp)((Button)s).Tag);
                    top.Children.Add(redo);
                }
            }

            // The plan and force-remove buttons are added for every app, whether or not it has a
            // winget mapping.
            var plan = new Button { Content = "强卸清单", FontSize = 11, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 6, 0), Tag = a };
            plan.Click += (s, _) => FillForceRemove((InstalledApp)((Button)s).Tag);
            top.Children.Add(plan);

            var force = new Button { Content = "强制卸载", FontSize = 11, Padding = new Thickness(6, 1, 6, 1), Tag = a, Foreground = FromHex("#A32D2D"), BorderBrush = FromHex("#E7B4B4") };
            force.Click += (s, _) => ForceRemoveClick((InstalledApp)((Button)s).Tag);
            top.Children.Add(force);

            row.Children.Add(top);
            // The second line shows the registered install location, or a placeholder when it is
            // null.
            row.Children.Add(new TextBlock { Text = a.InstallLocation ?? "(未登记位置)", Foreground = Muted, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 640 });
            SoftList.Items.Add(row);
        }
    }

    /// <summary>
    /// Builds the winget command targeting a subfolder named after the app under the path typed in
    /// SoftTarget, for example D:\Apps plus Foo gives D:\Apps\Foo. It appends the uninstall string
    /// as a comment line and copies everything to the clipboard; clipboard errors are swallowed and
    /// the text stays in SoftCmd.
    /// </summary>
    void FillReinstallCommand(InstalledApp app)
    {
        if (!_wingetMap.TryGetValue(app.Name, out var w)) return;
        var target = Path.Combine(SoftTarget.Text.Trim(), app.Name);
        SoftCmd.Text = SoftwareOps.BuildReinstallCommand(w, target)
            + "\n# 先卸载：" + (app.UninstallString ?? "（无卸载串，手动卸载）");
        try { Clipboard.SetText(SoftCmd.Text); } catch { }
    }

    void FillForceRemove(InstalledApp app)
    {
        // Only displays the force-remove plan; nothing is removed here. Service image paths are
        // passed in alongside the app.
        var steps = SoftwareOps.ForceRemoveSteps(app, Inventory.ServiceImagePaths());
        SoftCmd.Text = string.Join("\n", steps);
    }

    /// <summary>
    /// Repeats the winget lookup, then scans AppData for data directories; finding any switches on
    /// semi-automatic mode, which the dialog describes as backup and restore. RunReinstall runs off
    /// the UI thread, and its log and a fresh scan are applied back on the dispatcher.
    /// </summary>
    void RunReinstallClick(InstalledApp app)
    {
        if (!_wingetMap.TryGetValue(app.Name, out var w)) return;
        var target = Path.Combine(SoftTarget.Text.Trim(), app.Name);

        // 半自动：先扫 AppData 里的数据目录一起备份
        var dataDirs = SoftwareOps.FindDataDirs(app.Name);
        var dataNote = dataDirs.Count > 0
            ? $"\n检测到 {dataDirs.Count} 个数据目录（AppData），将自动备份并还原。"
            : "\n未检测到本地数据目录。";

        if (!ConfirmDialog.Ask(this, "重新安装" + (dataDirs.Count > 0 ? "（半自动：备份数据）" : ""),
            $"将卸载 {app.Name} 并用 winget 重装到：\n{target}\n{dataNote}",
            "继续重装", "先不装", 60)) return;

        // semiAuto is true exactly when at least one data directory was found.
        var semiAuto = dataDirs.Count > 0;
        SoftCmd.Text = "正在重装 " + app.Name + "…（最长约 5 分钟）";
        Task.Run(() =>
        {
            var log = SoftwareOps.RunReinstall(app, w, target, semiAuto);
            Dispatcher.Invoke(() =>
            {
                SoftCmd.Text = string.Join("\n", log);
                StartScan(true);
            });
        });
    }

    // 撤销上次强制卸载（归位目录 + 还原卸载项）
    void UndoForceRemoveClick(object sender, RoutedEventArgs e)
    {
        // Only the most recent force removal can be undone; a null record means there is nothing
        // to restore.
        var last = SoftwareOps.LastForceRemove();
        if (last is null) { SoftCmd.Text = "没有强制卸载记录"; return; }
        // The result gets a tick or cross prefix, then the record's app name and time are
        // appended; a rescan follows only on success.
        var (ok, msg) = SoftwareOps.UndoForceRemove(last);
        SoftCmd.Text = (ok ? "✓ " : "✗ ") + msg;
        SoftCmd.Text += $"\n上次卸载：{last.App} · {last.At:MM-dd HH:mm}";
        if (ok) StartScan(true);
    }

    // 只补删残留卸载键（目录已找回但还 Windows 痕迹的情况）
    void FixResidualKeyClick(object sender, RoutedEventArgs e)
    {
        // Skips the elevated delete when the record says the key is already gone, so only a
        // leftover uninstall key is targeted; the key path is echoed under the result.
        var last = SoftwareOps.LastForceRemove();
        if (last is null) { SoftCmd.Text = "没有强制卸载记录"; return; }
        if (last.RegistryDeleted) { SoftCmd.Text = "上次的卸载键已经删掉了，无需补删"; return; }
        var (ok, msg) = SoftwareOps.DeleteRegistryKeyElevated(last.RegistryKey);
        SoftCmd.Text = (ok ? "✓ " : "✗ ") + msg + "\n" + last.RegistryKey;
    }


    /// <summary>
    /// Requires two confirmations before ForceRemove runs. A plan longer than four steps shows its
    /// first four plus a count, and the full numbered list goes to the agent log first; for
    /// example, 9 steps show 4 lines and "…共 9 步".
    /// </summary>
    void ForceRemoveClick(InstalledApp app)
    {
        var steps = SoftwareOps.ForceRemoveSteps(app, Inventory.ServiceImagePaths());
        var preview = steps.Count > 4
            ? string.Join("\n", steps.Take(4)) + $"\n…共 {steps.Count} 步（完整清单见 AI 管家）"
            : string.Join("\n", steps);

        // 步骤多时先把完整清单落到日志给智能体看
        if (steps.Count > 4)
            AppendToAgentLog("强制卸载 " + app.Name + " 的完整步骤：\n" + string.Join("\n", steps.Select((s, i) => $"{i + 1}. {s}")));

        if (!ConfirmDialog.Ask(this, "强制卸载 · 第一次确认",
            $"将移除 {app.Name}：\n{preview}\n\n目录会先移入隔离区，可以撤销找回。",
            "继续强制卸载", "取消", 60)) return;
        if (!ConfirmDialog.Ask(this, "强制卸载 · 第二次确认",
            $"再确认一次：确实要强制卸载 {app.Name}？\n共享组件（VC++ / .NET 运行库）不会被删，但误删仍可能连累其他软件。",
            "确认卸载", "取消", 45)) return;

        SoftCmd.Text = "正在强制卸载…";
        // Removal runs on a worker thread so the window stays responsive; both the log display and
        // the rescan happen on the dispatcher.
        Task.Run(() =>
        {
            var log = SoftwareOps.ForceRemove(app, false);
            Dispatcher.Invoke(() =>
            {
                SoftCmd.Text = string.Join("\n", log);
                StartScan(true);
            });
        });
    }

    void AgentBtnClick(object sender, RoutedEventArgs e)
    {
        // A second click while the agent dock is showing closes it. Opening it starts or reuses
        // the snapshot, and seeds the log with a prompt only when the log is empty.
        if (DockShows("agent")) { CloseDock(); return; }
        ShowDock("agent", "AI 管家（本机 Ollama）", 560);
        EnsureAgentContext();
        if (AgentLog.Text.Length == 0) AgentLog.Text = "选一个快捷分析，或直接问：\n";
    }

    void ThemeBtnClick(object sender, RoutedEventArgs e)
    {
        // The palette swap has to come before BuildLegend; the selection highlight and nav states
        // are then reapplied to the fresh legend.
        var toDark = !App.IsDarkTheme;
        Palette.Entries = toDark ? Palette.DarkEntries : Palette.LightEntries;
        App.SwitchTheme(toDark);
        // The legend's swatches come from Palette.Entries, so they are redrawn in the new palette.
        LegendPanel.Children.Clear();
        BuildLegend();
        RefreshLegendSelection();
        UpdateNavStates();
    }

    void QuickActionClick(object sender, RoutedEventArgs e)
    {
        // Quick-action buttons carry their question in Tag; any other sender is ignored.
        if (sender is not Button b || b.Tag is not string question) return;
        AgentLog.Text += "\n你：" + question + "\n思考中…\n";
        // The snapshot is read once before the task starts, so a refresh that finishes mid-request
        // does not change what this question sends.
        var ctx = _agentContext ?? "{}";
        Task.Run(async () =>
        {
            var (ok, reply) = await OllamaAgent.Chat(question, ctx);
            Dispatcher.Invoke(() =>
            {
                // Replace removes every placeholder line present in the log, not only the one
                // added for this request.
                AgentLog.Text = AgentLog.Text.Replace("思考中…\n", "");
                AgentLog.Text += (ok ? "管家：" : "失败：") + reply + "\n";
                AgentLog.ScrollToEnd();
            });
        });
    }

    /// <summary>
    /// Forces a rebuild even when a cached snapshot exists.
    /// </summary>
    void AgentSnapshotClick(object sender, RoutedEventArgs e) { EnsureAgentContext(refresh: true); }

    // 记录桌宠对话与指令，作为本机长期记忆
    static void AppendButlerMemory(string kind, string text)
    {
        // Appends one JSON object per line to butler-memory.jsonl under
        // LocalApplicationData\DiskMap, creating the folder if needed. Any I/O or serialization
        // error is ignored, so memory logging never interrupts the caller.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap");
            Directory.CreateDirectory(dir);
            var line = JsonSerializer.Serialize(new { at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), kind, text });
            File.AppendAllText(Path.Combine(dir, "butler-memory.jsonl"), line + Environment.NewLine);
        }
        catch { }
    }

    // 桌宠专链：直接问本机模型，结果落聊天窗并入记忆
    void ButlerAsk(string q)
    {
        // Same chat call as the quick actions, but the question and a trimmed result are written
        // to memory and the cat widget is told about thinking and the reply. Successful replies
        // are parsed for actions and, if any were staged, routed to confirmation.
        EnsureAgentContext();
        AppendButlerMemory("ask", q);
        _butler?.ChatThinking();
        var ctx = _agentContext ?? "{}";
        Task.Run(async () =>
        {
            var (ok, reply) = await OllamaAgent.Chat(q, ctx);
            Dispatcher.Invoke(() =>
            {
                AgentLog.Text += $"\n[猫问] 你：{q}\n管家：{(ok ? reply : "失败：" + reply)}\n";
                AgentLog.ScrollToEnd();
                // A 350-character reply is stored as its first 200 characters; a failure stores
                // the prefixed error text under the same cap.
                AppendButlerMemory("ask-result", (ok ? reply : "失败：" + reply).Substring(0, Math.Min(200, (ok ? reply : "失败：" + reply).Length)));
                if (!ok) _butler?.ChatReply("喵……我这会儿犯迷糊，稍后再问我", true);
                else
                {
                    _butler?.ChatReply(reply);
                    // 核对
                    ParseAndStageActions(reply);
                    if (_pendingActions.Count > 0)
                        RoutePendingToCat();
                }
            });
        });
    }

    void RoutePendingToCat()
    {
        // Nothing is offered without a gateway. Only the last staged entry's plans are used, and
        // up to six sources are listed; 9 plans, for example, show 6 lines plus "…共 9 条".
        // Declining clears all staged actions and the map's highlighted paths.
        if (_gateway is null) return;
        var clean = _pendingActions.LastOrDefault().plans ?? new();
        var n = clean.Count;
        if (n == 0) return; // 纯建议不派活
        var msg = $"我从快照核对过了，共 {n} 条整理动作（归并/缓存隔离，全部可撤销）：\n" +
                  string.Join("\n", clean.Take(6).Select(o => "· " + o.Source)) + (n > 6 ? $"\n…共 {n} 条" : "") +
                  "\n\n要动手吗？";
        if (ConfirmDialog.Ask(this, "AI 整理建议", msg, "执行", "先不动", 90))
            AgentExecClick(this, new RoutedEventArgs());
        else
        {
            _pendingActions.Clear();
            Map.SetHotPaths(null);
        }
    }

    void EnsureAgentContext(bool refresh = false)
    {
        // Three cases: a successfully completed snapshot is reused, a running one is left alone,
        // and otherwise, or on refresh, a new build starts. A faulted or cancelled earlier task
        // falls through to a rebuild.
        if (!refresh && _contextTask is { IsCompletedSuccessfully: true })
        {
            AgentStatus.Text = "快照就绪（预热过，即点即用）"; // _agentContext 已填好
            return;
        }
        if (!refresh && _contextTask is { IsCompleted: false })
        {
            AgentStatus.Text = "快照构建中…";
            return;
        }

        // Map.Root is read on the UI thread before the build moves to the thread pool.
        var root = Map.Root;
        AgentStatus.Text = "快照构建中…";
        _contextTask = Task.Run(() => BuildContextJson(root));
        // The continuation returns to the dispatcher to store the JSON and plans. On failure the
        // context falls back to "{}" and _agentCleanPlans keeps its previous value.
        _contextTask.ContinueWith(t => Dispatcher.Invoke(() =>
        {
            if (t.IsCompletedSuccessfully)
            {
                var (json, plans, procs, startups) = t.Result;
                _agentContext = json;
                _agentCleanPlans = plans;
                AgentStatus.Text = $"快照就绪（{procs} 进程 / {startups} 启动项）";
            }
            else
            {
                _agentContext = "{}";
                AgentStatus.Text = "快照失败：" + (t.Exception?.GetBaseException().Message ?? "?");
            }
        }));
    }

    /// <summary>
    /// Assembles the snapshot text by hand: hardware and CPU load, ready fixed drives with free and
    /// total space, and installed apps split by whether InstallLocation starts with C:\ (at most 30
    /// and 20 listed). When a scan tree exists it adds the 15 largest directories, five merge
    /// groups and up to eight reversible plans. Apps with no InstallLocation count toward total but
    /// toward neither split.
    /// </summary>
    static (string json, List<OpPlan> plans, int procs, int startups) BuildContextJson(TreeNode? root)
    {
        var plans = new List<OpPlan>();
        var hw = SysMonitor.Hardware();
        var procs = SysMonitor.TopProcesses(8);
        var startups = SysMonitor.StartupItems();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine($"  \"cpu\": \"{hw.Cpu}\", \"cpuLoad2nd\": {SysMonitor.CpuLoad()}, \"ram\": \"{hw.Ram}\", \"gpu\": \"{hw.Gpu}\",");
        sb.AppendLine("  \"disks\": [" + string.Join(", ", DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).Select(d => $"{{\"drive\":\"{d.Name.TrimEnd('\\')}\",\"free\":\"{Fmt.Size(d.TotalFreeSpace)}\",\"total\":\"{Fmt.Size(d.TotalSize)}\"}}")) + "],");

        // A failure while reading installed apps drops only the installedApps block; the rest of
        // the snapshot is still built.
        try
        {
            var apps = Inventory.InstalledApps();
            var cApps = apps.Where(a => a.InstallLocation?.StartsWith(@"C:\", StringComparison.OrdinalIgnoreCase) == true).ToList();
            var otherApps = apps.Where(a => a.InstallLocation != null && !a.InstallLocation.StartsWith(@"C:\", StringComparison.OrdinalIgnoreCase)).ToList();
            sb.AppendLine("  \"installedApps\": {");
            sb.AppendLine($"    \"total\": {apps.Count}, \"onC\": {cApps.Count}, \"onOther\": {otherApps.Count},");
            sb.AppendLine("    \"cDrive\": [" + string.Join(", ", cApps.Take(30).Select(a => $"{{\"name\":\"{a.Name.Replace("\"", "'")}\",\"loc\":\"{(a.InstallLocation ?? "").Replace("\\", "/").Replace("\"", "'")}\"}}")) + "],");
            sb.AppendLine("    \"otherDrive\": [" + string.Join(", ", otherApps.Take(20).Select(a => $"{{\"name\":\"{a.Name.Replace("\"", "'")}\",\"loc\":\"{(a.InstallLocation ?? "").Replace("\\", "/").Replace("\"", "'")}\"}}")) + "]");
            sb.AppendLine("  },");
        }
        catch { }

        if (root is not null)
        {
            var top = TopDirs(root, 15);
            sb.AppendLine("  \"topDirs\": [" + string.Join(", ", top.Select(n => $"{{\"path\":\"{n.Path.Replace("\\", "\\\\")}\",\"size\":\"{Fmt.Size(n.Size)}\"}}")) + "],");
            var groups = MergeFinder.Find(root).Take(5).ToList();
            sb.AppendLine("  \"mergeGroups\": [" + string.Join(", ", groups.Select(g => "{\"parent\":\"" + g.Parent.Replace("\\", "\\\\") + "\",\"dirs\":[" + string.Join(",", g.Dirs.Select(d => "\"" + d.Name + "\"")) + "]}")) + "],");
            // 可逆低风险清单（与【安全整理】确认框同源），直接喂给智能体
            plans = Planner.Build(root, 524288000L).Where(p => p.Reversible).Take(8).ToList();
            // Only reversible plans are kept, capped at eight and numbered from 1 in idx, and the
            // same list is returned for later execution.
            sb.AppendLine("  \"cleanPlans\": [" + string.Join(", ", plans.Select((p, i) => $"{{\"idx\":{i + 1},\"kind\":\"{(p.Kind == OpKind.Quarantine ? "quarantine" : "other")}\",\"path\":\"{p.Source.Replace("\\", "\\\\")}\",\"size\":\"{Fmt.Size(p.Size)}\"}}")) + "],");
        }

        // Startup entries are listed up to 20 as source:name, but the startup count returned for
        // the status line covers the full list.
        sb.AppendLine("  \"topProcesses\": [" + string.Join(", ", procs.Select(p => $"{{\"name\":\"{p.Name}\",\"memMB\":{p.WorkingSetMb}}}")) + "],");
        sb.AppendLine("  \"startup\": [" + string.Join(", ", startups.Take(20).Select(s => $"{{\"name\":\"{s.Source}:{s.Name}\"}}")) + "]");
        sb.AppendLine("}");
        return (sb.ToString(), plans, procs.Count, startups.Count);
    }
}
