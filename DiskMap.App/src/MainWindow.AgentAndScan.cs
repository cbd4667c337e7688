/*
 * Connects a local-model question box to the disk map and runs the disk scans behind it. A
 * question goes to OllamaAgent.Chat off the UI thread. On the dispatcher, the reply is staged
 * either through an ACTIONS_INDEX line of numbers mapped into _agentCleanPlans or through
 * free-form actions checked against the snapshot. Accepted operations fill _pendingActions, are
 * outlined with Map.SetHotPaths and wait for the execute button, which runs Ops.Execute and then
 * rescans. OnLoaded starts the butler form on its own STA thread, loads a command-line, cached or
 * freshly scanned tree, and StartScan pushes partial and final trees back to the UI thread.
 * _pendingActions, _agentCleanPlans, _scanRunning and _butler are shared across these paths and
 * threads.
 */
namespace DiskMap.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DiskMap.Core;
using DiskMap.Windows;
using Forms = System.Windows.Forms;

public partial class MainWindow : System.Windows.Window
{
    // ─── AI 管家：本机模型问答 ────────────
    static List<TreeNode> TopDirs(TreeNode root, int n)
    {
        var dirs = new List<TreeNode>();
        // Priority is the negated size, so this min-heap dequeues the largest node first. For
        // example, with root children A(10) and B(5), and A1(8) under A, the order is A, then A1,
        // then B.
        var queue = new PriorityQueue<TreeNode, long>();
        foreach (var c in root.Children) queue.Enqueue(c, -c.Size);
        // Largest first: no folder is bigger than its parent, so the walk can stop after 400
        // collected directories and they are still the 400 largest. The root is never included.
        while (queue.Count > 0 && dirs.Count < 400)
        {
            var d = queue.Dequeue();
            // Nodes with no path or zero size are not collected, but their children are still
            // enqueued and walked.
            if (!string.IsNullOrEmpty(d.Path) && d.Size > 0) dirs.Add(d);
            foreach (var c in d.Children) queue.Enqueue(c, -c.Size);
        }
        // If fewer than n directories were collected, all of them are returned.
        return dirs.OrderByDescending(x => x.Size).Take(n).ToList();
    }

    void AgentSendClick(object sender, RoutedEventArgs e)
    {
        var q = AgentInput.Text.Trim();
        // Input equal to the placeholder text kept in Tag counts as empty.
        if (q.Length == 0 || q == (string)AgentInput.Tag) return;
        AgentInput.Text = "";
        AgentInput.Foreground = Ink;
        // This marker must match the literal removed after the reply. Replace drops every copy, so
        // with two questions in flight the first reply clears both markers.
        AgentLog.Text += "\n你：" + q + "\n思考中…（本机模型，可能要几十秒）\n";
        Task.Run(async () =>
        {
            // The model calls run on a pool thread so the window stays responsive; all UI work is
            // marshalled back through the Dispatcher.
            var (ok, reply, staged) = await AskAgentWithRetry(q);
            Dispatcher.Invoke(() =>
            {
                AgentLog.Text = AgentLog.Text.Replace("思考中…（本机模型，可能要几十秒）\n", "");
                AgentLog.Text += (ok ? "管家：" : "失败：") + reply + "\n";
                AgentLog.ScrollToEnd();
                if (ok && staged && _pendingActions.Count > 0) RoutePendingToCat();
            });
        });
    }

    /// <summary>第一轮自由 ACTIONS 被校验拒绝（完全没命中）时，把候选编号清单
    /// 和"只输出 ACTIONS_INDEX"的约束一起再发一次：模型只挑编号，路径由代码映射。
    /// 仍拿不到可执行项就诚实说明，绝不带着无效动作交用户。</summary>
    async Task<(bool ok, string reply, bool staged)> AskAgentWithRetry(string question)
    {
        // A missing context is sent as an empty JSON object.
        var ctx = _agentContext ?? "{}";
        var (ok, reply) = await OllamaAgent.Chat(question, ctx);
        if (!ok) return (false, reply, false);

        // Staging touches _pendingActions, AgentLog and Map, so it runs on the UI thread. The
        // numbered protocol is tried first, and free-form parsing runs only when no usable index
        // line exists.
        if (Dispatcher.Invoke(() =>
        {
            if (TryStageByIndex(reply)) return true;
            ParseAndStageActions(reply);
            return _pendingActions.Count > 0;
        })) return (true, reply, true);

        // The check is case-insensitive and also matches ACTIONS_INDEX. A reply without it is
        // plain Q&A and gets no retry.
        if (!reply.Contains("ACTIONS", StringComparison.OrdinalIgnoreCase))
            return (true, reply, false); // 纯问答，本来就不该出动作

        // 第一轮动作被拒 → 编号协议再试一次
        var menu = _agentCleanPlans.Take(12).Select((p, i) => $"{i + 1}) {p.Source}（{Fmt.Size(p.Size)}）").ToList();
        if (menu.Count == 0) return (true, reply, false);
        var (ok2nd, reply2) = await OllamaAgent.Chat(question +
            "\n\n上一轮你给的动作被校验拒绝了（路径不在候选清单里）。这次改用编号协议：只从下面编号里选，最后单独输出一行 `ACTIONS_INDEX:编号,编号`（例：ACTIONS_INDEX:2,5）；没有合适的就输出 `ACTIONS_INDEX:无`。不要再输出路径。\n候选：\n" +
            string.Join("\n", menu), ctx);
        // If the second call fails, the first reply is still returned as a success with nothing
        // staged.
        if (!ok2nd) return (true, reply, false);

        bool retryStaged = Dispatcher.Invoke(() =>
        {
            // Cleared so that the outcome reflects only the second reply.
            _pendingActions.Clear();
            if (TryStageByIndex(reply2)) return true;
            ParseAndStageActions(reply2);
            return _pendingActions.Count > 0;
        });
        // On a failed retry the user sees the first reply plus a note, not the retry text.
        return (true, retryStaged ? reply2 : reply + "\n\n（重试后仍无可执行项，见校验结果）", retryStaged);
    }

    /// <summary>从回复里抓最后一行 ACTIONS_INDEX:n,n2，把编号映射回快照里的 OpPlan 并入队。</summary>
    bool TryStageByIndex(string reply)
    {
        // Only the last occurrence counts, so an echoed example such as ACTIONS_INDEX:2,5 earlier
        // in the text is ignored. The spec ends at the first newline.
        int li = reply.LastIndexOf("ACTIONS_INDEX:", StringComparison.OrdinalIgnoreCase);
        if (li < 0) return false;
        var spec = reply[(li + "ACTIONS_INDEX:".Length)..].Split('\n')[0].Trim();
        if (spec.Length == 0 || spec.StartsWith("无")) return false;
        var picked = new List<OpPlan>();
        // Tokens are split on ASCII commas, full-width commas and spaces.
        foreach (var tok in spec.Split(new[] { ',', '，', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the digits of each token are kept, so "#3)" gives 3 and "3-5" gives 35. A token
            // with no digits parses an empty string, fails and is skipped.
            if (!int.TryParse(new string(tok.Where(char.IsDigit).ToArray()), out int idx)) continue;
            if (idx < 1 || idx > _agentCleanPlans.Count) continue;
            var plan = _agentCleanPlans[idx - 1];
            // Only Quarantine plans are taken, and duplicates are dropped by case-insensitive
            // Source, so "2,2" stages one item.
            if (plan.Kind == OpKind.Quarantine
                && !picked.Any(o => string.Equals(o.Source, plan.Source, StringComparison.OrdinalIgnoreCase)))
                picked.Add(plan);
        }
        if (picked.Count == 0) return false;
        // The whole queue is replaced by one entry holding a label, the plans and the paths to
        // outline.
        _pendingActions.Clear();
        _pendingActions.Add(($"AI 建议清理 {picked.Count} 个缓存目录", picked,
            picked.Select(o => o.Source).ToList()));
        Map.SetHotPaths(picked.Select(o => o.Source).ToList());
        AgentLog.Text += $"✓ 编号协议命中 {picked.Count} 项（路径由代码映射，非模型自造）\n";
        return true;
    }

    // ─── 安全执行层：校验 → 可视化橙框 → 确认后才动 ─────────────
    void ParseAndStageActions(string reply)
    {
        // The queue is emptied and the button hidden first, so a fully rejected reply leaves
        // nothing executable.
        _pendingActions.Clear();
        AgentExecBtn.Visibility = Visibility.Collapsed;
        var actions = AgentPlan.Parse(reply);
        // With no parsed actions or no loaded tree, nothing is logged.
        if (actions.Count == 0 || Map.Root is null) return;
        var notes = new List<string>();
        var hot = new List<string>();
        var allPlans = new List<OpPlan>();

        foreach (var a in actions)
        {
            switch (a.Op)
            {
                case "merge":
                {
                    if (string.IsNullOrEmpty(a.Parent) || string.IsNullOrEmpty(a.TargetName)) { notes.Add($"✗ 不支持的操作 \"{a.Op}\"，已忽略"); continue; }
                    // The merge groups are recomputed for each merge action and matched by parent
                    // path, ignoring case and a trailing backslash.
                    var group = MergeFinder.Find(Map.Root)
                        .FirstOrDefault(g => string.Equals(g.Parent.TrimEnd('\\'), a.Parent.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                    if (group is null) { notes.Add($"✗ merge：快照里没有 {a.Parent} 的归并组，已忽略"); continue; }
                    // The target must already be one of the group's directory names, so a merge
                    // cannot name a new folder.
                    if (!group.Dirs.Any(d => string.Equals(d.Name, a.TargetName, StringComparison.OrdinalIgnoreCase)))
                    { notes.Add($"✗ merge：targetName \"{a.TargetName}\" 不在该组目录里，已忽略"); continue; }
                    var target = Path.Combine(group.Parent, a.TargetName);
                    // Every other directory in the group is merged into the target. The target
                    // itself is skipped, and only the sources are outlined.
                    foreach (var d in group.Dirs)
                    {
                        if (string.Equals(d.Path, target, StringComparison.OrdinalIgnoreCase)) continue;
                        allPlans.AddRange(Ops.MergePlan(d.Path, target));
                        hot.Add(d.Path);
                    }
                    notes.Add($"✓ 归并 {group.Parent} 下的 [{string.Join(", ", group.Dirs.Select(d => d.Name))}] → {a.TargetName}");
                    continue;
                }
                case "quarantine":
                {
                    if (a.Paths.Count == 0) { notes.Add($"✗ 不支持的操作 \"{a.Op}\"，已忽略"); continue; }
                    // A path survives only if it equals, ignoring case, a Source already in
                    // _agentCleanPlans, and the executed plans come from that list rather than
                    // from the model's text. For example, 3 paths with 2 matches gives rejected =
                    // 1.
                    var valid = a.Paths.Where(p => _agentCleanPlans.Any(c => string.Equals(c.Source, p, StringComparison.OrdinalIgnoreCase))).ToList();
                    int rejected = a.Paths.Count - valid.Count;
                    if (valid.Count == 0) { notes.Add("✗ quarantine：路径都不在快照 cleanPlans 里，已忽略"); continue; }
                    allPlans.AddRange(_agentCleanPlans.Where(c => valid.Any(v => string.Equals(v, c.Source, StringComparison.OrdinalIgnoreCase))));
                    hot.AddRange(valid);
                    notes.Add($"✓ 隔离 {valid.Count} 个缓存目录（移入隔离区，可撤销）" + (rejected > 0 ? $"，忽略 {rejected} 个不在清单里的" : ""));
                    continue;
                }
                default:
                    notes.Add($"✗ 不支持的操作 \"{a.Op}\"，已忽略");
                    break;
            }
        }

        // When nothing was accepted, only the validation notes are shown; no paths are outlined
        // and the button stays hidden.
        if (allPlans.Count == 0)
        {
            if (notes.Count > 0)
            {
                AgentLog.Text += "动作校验：\n" + string.Join("\n", notes) + "\n";
                AgentLog.ScrollToEnd();
            }
            return;
        }

        _pendingActions.Add(("AI 计划", allPlans, hot));
        AgentLog.Text += "动作校验（橙框已在地图上标出将改动的地块）：\n" + string.Join("\n", notes) + "\n";
        AgentLog.ScrollToEnd();
        Map.SetHotPaths(hot);
        AgentExecBtn.Visibility = Visibility.Visible;
    }

    void AgentExecClick(object sender, RoutedEventArgs e)
    {
        if (_pendingActions.Count == 0) return;
        // All queued entries are flattened into one batch.
        var plans = _pendingActions.SelectMany(x => x.plans).ToList();
        AgentExecBtn.Visibility = Visibility.Collapsed;
        _ = Task.Run(() =>
        {
            // The batch label carries a timestamp down to the second.
            var (done, failed) = Ops.Execute(plans, false, "agent-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Dispatcher.Invoke(() =>
            {
                // Only the first failure message is shown.
                AgentLog.Text += failed.Count == 0
                    ? $"已执行 {done} 条，全部可撤销（整理/归并面板的撤销按钮）。重新扫描中…\n"
                    : $"已执行 {done} 条，失败 {failed.Count}：{failed[0]}\n";
                AgentLog.ScrollToEnd();
                // Highlights and the queue are cleared before the rescan so the map picks up the
                // moved folders.
                Map.SetHotPaths(null);
                _pendingActions.Clear();
                StartScan(replaceExisting: true);
            });
        });
    }

    // ─── 悬浮管家：显隐持久化 ────────────
    static string ButlerFlagPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap", "butler.txt");
    static bool IsButlerHidden()
    {
        // A missing file or any read error counts as shown; only the exact text "hidden", after
        // trimming, hides the butler.
        try { return File.Exists(ButlerFlagPath) && File.ReadAllText(ButlerFlagPath).Trim() == "hidden"; }
        catch { return false; }
    }
    static void SetButlerHidden(bool hidden)
    {
        // The folder is created first. Write errors are swallowed, so the preference is just not
        // saved.
        try { Directory.CreateDirectory(Path.GetDirectoryName(ButlerFlagPath)); File.WriteAllText(ButlerFlagPath, hidden ? "hidden" : "shown"); }
        catch { }
    }

    /// <summary>测量钩子：首帧真正上屏的时刻 + App.LaunchedAt，写到指定文件。
    /// 仅 DISKMAP_PAINTLOG 设置时生效。用来验证"打开窗多少毫秒"。</summary>
    static void MarkFirstFrame()
    {
        var logPath = Environment.GetEnvironmentVariable("DISKMAP_PAINTLOG");
        if (string.IsNullOrWhiteSpace(logPath)) return;
        // The value "1" selects paint.log next to the executable; any other value is used as the
        // file path.
        if (logPath == "1") logPath = Path.Combine(AppContext.BaseDirectory, "paint.log");
        // The handler is declared before it is assigned so it can unsubscribe itself on the first
        // Rendering callback, giving one log line per call.
        EventHandler h = null;
        h = (_, __) =>
        {
            CompositionTarget.Rendering -= h;
            try
            {
                var ms = (DateTime.Now - App.LaunchedAt).TotalMilliseconds;
                File.AppendAllText(logPath, $"first-frame {ms:0} ms{Environment.NewLine}");
            }
            catch { }
        };
        CompositionTarget.Rendering += h;
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        App.ApplyThemeToUi();
        // The context is passed as a delegate so the agent always reads the latest value.
        _proactive = new ProactiveAgent(this, () => _agentContext ?? "{}");
        RegisterChatHotkey();

        // 悬浮管家：独立 STA 线程常驻运行
        var butlerThread = new Thread(() =>
        {
            try
            {
                // The form is created on this thread and pumped by Forms.Application.Run here. Its
                // events are forwarded to the WPF thread with BeginInvoke. Other code reads
                // _butler with null checks because it is assigned asynchronously.
                var f = new ButlerForm();
                _butler = f;
                // A scan started before this thread ran shows up as the work state.
                if (_scanRunning) f.SetState("work");
                f.OpenMainRequested += () => Dispatcher.BeginInvoke(() => { RestoreFromTray(); Activate(); });
                f.RescanRequested += () => Dispatcher.BeginInvoke(() => StartScan(replaceExisting: true));
                f.HiddenByUser += () => Dispatcher.BeginInvoke(() => SetButlerHidden(true));
                f.AskSubmitted += q => Dispatcher.BeginInvoke(() => ButlerAsk(q));
                if (!IsButlerHidden()) f.Show();
                Forms.Application.Run(f);
            }
            catch (Exception ex) { File.AppendAllText(Path.Combine(Path.GetTempPath(), "butler3d.log"),
                $"{DateTime.Now:HH:mm:ss.fff} ERROR: {ex}\n"); }
        });
        // WinForms UI needs an STA thread. As a background thread, it does not keep the process
        // alive.
        butlerThread.SetApartmentState(ApartmentState.STA);
        butlerThread.IsBackground = true;
        butlerThread.Start();

        // The gateway gets delegates rather than values because _butler may still be null at this
        // point.
        _gateway = new ButlerGateway(
            () => _butler,
            () => _butler != null && _butler.Visible,
            (t, m, icon) => _tray?.ShowBalloonTip(10000, t, m, icon),
            s => AppendToAgentLog(s),
            () => this);

        // 导航：面包屑
        Map.NavigationChanged += RebuildCrumb;
        BuildLegend();
        UpdateNavStates();
        UpdateReminderBadge();

        // 附带 JSON 冷开
        var args = Environment.GetCommandLineArgs();
        // args[0] is the executable. An existing file given as the first argument loads that tree
        // and skips both the cache and the scan.
        if (args.Length > 1 && File.Exists(args[1]))
        {
            Map.Load(TreeLoader.Load(args[1]));
            SetStatus("外部数据 · " + Path.GetFileName(args[1]));
            StartAttribution(Map.Root);
            CheckDiskThreshold();
            return;
        }

        // 缓存优先：有缓存直接亮相，后台静默重扫
        var cached = ScanService.TryLoadCache();
        // A cached tree is shown at once, then a full rescan swaps its result in.
        if (cached is not null)
        {
            Map.Load(cached);
            MarkFirstFrame();   // 测量钩子：首帧上屏时刻，写到 DISKMAP_PAINTLOG 指定的文件
            SetStatus($"缓存 · {File.GetLastWriteTime(ScanService.CachePath):MM-dd HH:mm} · 后台重扫中…");
            StartScan(replaceExisting: true);
        }
        else
        {
            EmptyHint.Visibility = Visibility.Visible;
            SetStatus("首次扫描，全盘约 30–60 秒…");
            // With no cache, the empty hint stays up until the first snapshot arrives.
            StartScan(false);
        }
        CheckDiskThreshold();
    }

    void StartScan(bool replaceExisting)
    {
        // Any running scan is cancelled before a new token is created. Its
        // OperationCanceledException is swallowed, so the new scan's state is left untouched.
        _scanCts?.Cancel();
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;
        _scanRunning = true;
        _butler?.SetState("work");

        _ = Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Progress is posted with BeginInvoke so the scanner is not blocked. Each snapshot
                // is painted on the worker thread, then loaded if the map is empty, or swapped in
                // otherwise.
                var tree = Scanner.Scan(p =>
                    Dispatcher.BeginInvoke(() => SetStatus($"扫描中 · {p.Files:N0} 文件 · {Fmt.Size(p.Bytes)} · {sw.Elapsed:mm\\:ss}")),
                    snap =>
                    {
                        Semantics.Paint(snap);
                        Semantics.AssignDisplayKinds(snap);
                        Dispatcher.BeginInvoke(() =>
                        {
                            EmptyHint.Visibility = Visibility.Collapsed;
                            if (Map.Root is null) Map.Load(snap); else Map.SwapTree(snap);
                        });
                    },
                    ct, null);
                sw.Stop();
                // The final tree is painted and cached before the synchronous hand-off to the UI.
                Semantics.Paint(tree);
                Semantics.AssignDisplayKinds(tree);
                ScanService.SaveCache(tree);

                Dispatcher.Invoke(() =>
                {
                    // When replaceExisting is false, or no root is loaded yet, the tree is loaded
                    // fresh and the hint hidden.
                    if (replaceExisting && Map.Root is not null) Map.SwapTree(tree);
                    else { Map.Load(tree); EmptyHint.Visibility = Visibility.Collapsed; }
                    SetStatus($"扫描完成 · {sw.Elapsed.TotalSeconds:F0}s · {Fmt.Size(tree.Size)} / {tree.Files:N0} 文件");
                    _scanRunning = false;
                    _butler?.SetState("idle");
                    _butler?.Speak("喵～扫完啦，磁盘我重新摸了一遍");
                    AddReminder(ReminderLevel.Info, "扫描完成", $"{tree.Files:N0} 个文件 · {Fmt.Size(tree.Size)} · 用时 {sw.Elapsed.TotalSeconds:F0} 秒",
                        ReminderAction.None, "", $"scan:{DateTime.Now:yyyyMMddHH}");
                    StartAttribution(tree);
                    ReportChanges(tree);
                    CheckDiskThreshold();
                    EnsureAgentContext(true);
                    _butler?.UpdateDisks();
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // On failure the running flag and butler state are reset and the message is shown
                // in the status line.
                Dispatcher.Invoke(() => { _scanRunning = false; SetStatus($"扫描失败：{ex.Message}"); _butler?.SetState("idle"); });
            }
        }, ct);
    }

    void SetStatus(string text)
    {
        StatusLink.Inlines.Clear();
        StatusLink.Inlines.Add(new Run(text));
    }

    // ─── 交互：面包屑 ─────────────────────────
    void RebuildCrumb()
    {
        CrumbPanel.Children.Clear();
        var trail = Map.Trail;
        // Index 0 is the root, labelled as the computer. Separators go before each later crumb.
        for (int i = 0; i < trail.Count; i++)
        {
            if (i > 0) CrumbPanel.Children.Add(new TextBlock
            {
                Text = "›",
                Foreground = SeparatorGray,
                Margin = new Thickness(2, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // A per-iteration copy, because a for-loop variable is shared by every closure and
            // each button would otherwise jump to the final index.
            int idx = i;
            var btn = new Button { Style = (Style)Resources["CrumbBtn"], Content = i == 0 ? "这台电脑" : trail[i].Name };
            if (i == trail.Count - 1) { btn.Foreground = Ink; btn.FontWeight = FontWeights.Medium; btn.Cursor = Cursors.Arrow; }
            btn.Click += (_, __) => Map.GoTo(idx);
            CrumbPanel.Children.Add(btn);
        }
        // The trail must hold at least one node.
        var cur = trail[trail.Count - 1];
        // Math.Max keeps the divisor at least 1. For example, 50 GB under a 200 GB root shows 25%.
        MetaText.Text = $"{Fmt.Size(cur.Size)} · {cur.Files:N0} 个文件 · 子项 {cur.Children.Count} · 占全盘 {cur.Size * 100.0 / Math.Max(1, Map.Root?.Size ?? 1):F0}%";
        TitleText.Text = trail.Count <= 1 ? "全盘总览" : cur.Name;
        // At root level the crumbs are hidden and the title reads as the overview.
        CrumbPanel.Visibility = trail.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;

        if (_listMode) PopulateRankList();
        UpdateSelText();
    }
}
