/*
 * Handles the main window's reminder panel, the dialog for installs aimed at the system drive,
 * reporting of changes after a scan, low-disk warnings and the side dock that hosts these panels.
 * AddReminder is the common way into ReminderStore: it drops a repeated key within 12 hours, then
 * updates the list, the badge and the status line. ReportChanges compares each new scan tree with
 * the previous snapshot, appends the new snapshot, feeds the ledger and sends at most one
 * notification per scan, each kind limited by a once-a-day flag file. CheckDiskThreshold stores in
 * a daily file which fixed drives it has already warned about, so it raises a Danger reminder only
 * when another drive runs low. ShowDock and CloseDock set _dockKey and choose which single body is
 * visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DiskMap.Core;
using DiskMap.Windows;

namespace DiskMap.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Shows a non-modal dialog for an install heading to the system drive and asks the AI for
        /// advice in the background. When the dialog closes, the install is either let through or
        /// aborted through InstallWatcher.AbortInstall.
        /// </summary>
        private void OnSystemInstallSuspect(InstallEvent ev)
        {
            var (name, path) = (ev.Name, ev.Path);
            // HashSet.Add returns false for a path already seen, so a repeated event for the same
            // path shows no second dialog.
            if (!_suspectShown.Add(path)) return;
            var dlg = new Window
            {
                Title = "系统盘安装 · AI 分析中",
                Width = 520, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this, Topmost = true,
                ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = $"检测到正在安装到系统盘：\n{name}\n{path}",
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(0, 0, 0, 10),
            });
            var aiText = new TextBlock
            {
                Text = "⏳ AI 正在分析必要性…（查看已装软件、C 盘空间、重复安装）",
                Foreground = Muted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            };
            panel.Children.Add(aiText);
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var allow = new Button { Content = "放行安装", Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };
            var kill = new Button { Content = "终止并清理", Padding = new Thickness(16, 4, 16, 4), Foreground = FromHex("#A32D2D"), BorderBrush = FromHex("#E7B4B4") };
            btns.Children.Add(allow); btns.Children.Add(kill);
            panel.Children.Add(btns);
            dlg.Content = panel;

            // Only a drive named exactly "C:\" matches; with none, freeGb is 0. Example:
            // 53,687,091,200 free bytes gives 50.0, which the prompt formats with F0 as "50".
            var cDrive = DriveInfo.GetDrives().FirstOrDefault(d => d.Name == "C:\\");
            double freeGb = (cDrive?.TotalFreeSpace ?? 0) / 1024.0 / 1024 / 1024;

            // The task is fire-and-forget. The reply is applied through Dispatcher.Invoke because
            // TextBlock and Window may only be touched on the UI thread. A null _agentContext is
            // sent as "{}".
            _ = Task.Run(async () =>
            {
                var (ok, reply) = await OllamaAgent.Chat(
                    $"软件「{name}」正在安装到 {path}。" +
                    $"C 盘剩余 {freeGb:F0} GB。" +
                    "请分析：1.这类软件通常有必要装在 C 盘吗？2.用户已装了哪些同类软件（从 installedApps 判断）？3.给出明确建议（装C盘/装D盘/不需要装）。两三句话，直接了当。"
                    , _agentContext ?? "{}");
                Dispatcher.Invoke(() =>
                {
                    // Removes every reply line that starts, after leading whitespace, with
                    // "ACTIONS" in any letter case, so those lines never reach the dialog text.
                    var text = string.Join("\n", reply.Split('\n').Where(l => !l.TrimStart().StartsWith("ACTIONS", StringComparison.OrdinalIgnoreCase)));
                    // When ok is false, reply holds the failure text and is shown as the reason.
                    aiText.Text = ok ? ("💡 " + text.Trim()) : ("AI 不可达（" + reply + "），请自行判断。");
                    aiText.Foreground = ok ? Ink : Muted;
                    dlg.Title = "系统盘安装 · AI 建议";
                });
            });

            // Only the allow button sets this, so closing by the kill button or by the window's
            // own close box both take the abort path.
            bool allowFlag = false;
            allow.Click += (_, __) => { allowFlag = true; dlg.Close(); };
            kill.Click += (_, __) => { dlg.Close(); };
            dlg.Closed += (_, __) =>
            {
                // Every close marks the path as handled before the outcome is chosen.
                _installWatcher?.MarkHandled(path);
                if (allowFlag)
                {
                    SetStatus($"已放行：{name} → {path}");
                    return;
                }
                // moved tells whether the directory went into quarantine. If it did not, note is
                // shown in its place. The closing rescan then picks up the result on disk.
                var (ok, moved, note) = InstallWatcher.AbortInstall(path);
                SetStatus($"{name} 被终止：{(moved ? "目录已隔离（可撤销）" : note)}");
                _gateway?.Notify($"{name} 已终止：{(moved ? "目录进了隔离区，可撤销" : note)}", ButlerPriority.Result, "已终止安装", null);
                _gateway?.State("idle");
                StartScan(true);
            };
            // Show does not block, so this method returns at once and the outcome arrives only
            // through the Closed handler above.
            _gateway?.State("alert");
            dlg.Show();
        }

        public void GatewayProactive(string balloonTitle, string reply)
        {
            // The click callback goes through Dispatcher.Invoke so that restoring and activating
            // the window run on the UI thread.
            _gateway?.Notify($"🔔 {balloonTitle}：{reply}", ButlerPriority.Chat, balloonTitle, () => Dispatcher.Invoke(() => { RestoreFromTray(); Activate(); }));
        }

        public void ShowProactiveBalloon(string title, string message)
        {
            _gateway?.Notify(message, ButlerPriority.Result, title, null);
        }

        public void AppendToAgentLog(string message)
        {
            // 主动观察进提醒（最低一级，不弹气泡）
            var cleaned = message.Replace("🔔 ", "").Replace("管家观察：", "").Replace("管家观察:", "").Trim();
            // The key carries the hour ("yyyyMMddHH"), so two observations in the same clock hour
            // share a key and the second gets no reminder. It still reaches _butler on the next
            // line. An observation in the next hour gets a new key.
            AddReminder(ReminderLevel.Observe, "管家观察", cleaned, ReminderAction.None, "", "obs:" + DateTime.Now.ToString("yyyyMMddHH"));
            _butler?.UpdateObservation(cleaned);
        }

        /// <summary>加一条提醒（提醒就进提醒，僵尸进僵尸，变动进账本——绝不跨表）。</summary>
        private void AddReminder(ReminderLevel level, string title, string body, ReminderAction action = ReminderAction.None,
                                 string target = "", string key = "")
        {
            // 同一个 key 12 小时内只提醒一次，免得反复弹
            if (!string.IsNullOrEmpty(key) && ReminderStore.SeenRecently(key, TimeSpan.FromHours(12))) return;
            // An empty key skips the 12-hour check above, so reminders without a key are always
            // stored.
            ReminderStore.Add(new Reminder(DateTime.Now, level, title, body, action, target, key));
            if (DockShows("reminder")) RefreshReminders();
            UpdateReminderBadge();
            // Newlines in the body are flattened to spaces so the status bar stays on one line.
            SetStatus(title + (body.Length > 0 ? " · " + body.Replace("\n", " ") : ""));
            // 危险级别：冒气泡
            if (level == ReminderLevel.Danger)
            {
                // Only Danger level reminders also go out as a gateway notification. The others
                // stay in the list and the badge.
                _gateway?.Notify($"{title}：{body}", ButlerPriority.Danger, title, () => { });
            }
        }

        /// <summary>
        /// Counts unread reminders across the whole store, not only the 60 shown. Zero hides the
        /// badge and 150 shows "99+".
        /// </summary>
        private void UpdateReminderBadge()
        {
            var read = ReminderStore.ReadKeys();
            var unread = ReminderStore.Load().Count(r => !read.Contains(ReminderStore.KeyOf(r)));
            ReminderBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
            ReminderBadgeText.Text = unread > 99 ? "99+" : unread.ToString();
        }

        private void ReminderBtnClick(object sender, RoutedEventArgs e)
        {
            // The reminder button toggles: when the reminder dock is already open, it closes it.
            if (DockShows("reminder")) { CloseDock(); return; }
            ShowDock("reminder", "提醒", 560);
            RefreshReminders();
        }

        private void RefreshReminders()
        {
            // Pruning runs before loading, so reminders older than KeepDays never appear.
            ReminderStore.Prune();
            var read = ReminderStore.ReadKeys();
            // Sorts unread before read and newest first within each group, then keeps at most 60.
            var rows = ReminderStore.Load()
                .OrderBy(r => read.Contains(ReminderStore.KeyOf(r)) ? 1 : 0) // 未读在前
                .ThenByDescending(r => r.At)
                .Take(60).ToList();
            // Kept so that "read all" marks exactly the rows on screen.
            _reminderRows = rows;
            ReminderList.Items.Clear();
            foreach (var r in rows)
                ReminderList.Items.Add(MakeReminderItem(r, read.Contains(ReminderStore.KeyOf(r))));
            var unread = rows.Count(r => !read.Contains(ReminderStore.KeyOf(r)));
            // These counts cover only the displayed rows, so they can differ from the badge, which
            // counts the whole store.
            ReminderFoot.Text = $"未读 {unread} · 已读 {rows.Count - unread} · 保留 {ReminderStore.KeepDays} 天";
            // The placeholder goes after the footer update, so an empty list shows 0 unread and 0
            // read.
            if (rows.Count == 0)
                ReminderList.Items.Add(new TextBlock { Text = "还没有提醒。扫描完成、装机、磁盘吃紧时都会记在这里。", Foreground = Muted, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
            UpdateReminderBadge();
        }

        /// <summary>
        /// Builds one row: a colour bar for the level (red for Danger, amber for Data, grey
        /// otherwise), then the title and time, the body and action buttons. Read rows use a muted,
        /// normal-weight title.
        /// </summary>
        private StackPanel MakeReminderItem(Reminder r, bool isRead)
        {
            var wrap = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 8) };
            var (bar, titleBrush) = r.Level switch
            {
                ReminderLevel.Danger => (FromHex("#C0392B"), FromHex("#A32D2D")),
                ReminderLevel.Data => (FromHex("#C89A2B"), Ink),
                _ => (FromHex("#BDBDB6"), Muted),
            };
            wrap.Children.Add(new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = bar, Margin = new Thickness(0, 1, 11, 1) });

            var content = new StackPanel { Width = 486 };
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock { Text = r.Title, FontWeight = isRead ? FontWeights.Normal : FontWeights.SemiBold, Foreground = isRead ? Muted : titleBrush });
            head.Children.Add(new TextBlock { Text = "  " + r.At.ToString("MM-dd HH:mm"), FontSize = 10, Foreground = FromHex("#9AA1A6"), VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(head);
            if (!string.IsNullOrWhiteSpace(r.Body))
                content.Children.Add(new TextBlock { Text = r.Body, FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });

            // 按钮行
            var foot = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            if (r.Action != ReminderAction.None)
            {
                var b = new Button { Content = r.Action switch
                    {
                        ReminderAction.OpenLedger => "打开账本",
                        ReminderAction.OpenScatter => "打开散落度",
                        ReminderAction.OpenSoftware => "看软件",
                        ReminderAction.LocatePath => "定位",
                        ReminderAction.OpenClean => "去清理",
                        _ => "查看"
                    }, Padding = new Thickness(8, 2, 8, 2), FontSize = 11, Margin = new Thickness(0, 0, 6, 0) };
                // The reminder is marked read before its action runs, and the list is rebuilt
                // afterwards so it shows the new read state even if the action switched the dock.
                b.Click += (_, __) => { ReminderStore.MarkRead(r); DoReminderAction(r); RefreshReminders(); };
                foot.Children.Add(b);
            }
            // The acknowledge button appears only on unread rows, so read rows keep just their
            // action button, if any.
            if (!isRead)
            {
                var b = new Button { Content = "知道了", Padding = new Thickness(8, 2, 8, 2), FontSize = 11 };
                b.Click += (_, __) => { ReminderStore.MarkRead(r); RefreshReminders(); };
                foot.Children.Add(b);
            }
            content.Children.Add(foot);
            wrap.Children.Add(content);
            return wrap;
        }

        /// <summary>按动作类型去对应的地方。</summary>
        private void DoReminderAction(Reminder r)
        {
            // OpenSoftware and OpenClean call their click handlers only when that dock is not
            // already showing. LocatePath only writes the target to the status bar. Actions with
            // no case here, such as None, do nothing.
            switch (r.Action)
            {
                case ReminderAction.OpenLedger: ShowDock("ledger", "变动账本 · 只记录不拦截", 560); RefreshLedger(); break;
                case ReminderAction.OpenScatter: ShowDock("scatter", "散落度 · 同一软件在几处", 560); UpdateScatter(); break;
                case ReminderAction.OpenSoftware: if (!DockShows("soft")) SoftBtnClick(this, new RoutedEventArgs()); break;
                case ReminderAction.OpenClean: if (!DockShows("clean")) CleanBtnClick(this, new RoutedEventArgs()); break;
                case ReminderAction.LocatePath: if (!string.IsNullOrWhiteSpace(r.Target)) SetStatus("定位：" + r.Target); break;
                // The target is wrapped in quotes so that a path with spaces reaches explorer.exe
                // as one argument.
                case ReminderAction.OpenFolder: System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{r.Target}\"") { UseShellExecute = true }); break;
            }
        }

        private void ReminderReadAllClick(object sender, RoutedEventArgs e)
        {
            // Marks only _reminderRows, the rows last shown (at most 60), as read. Older reminders
            // beyond those stay unread.
            ReminderStore.MarkAllRead(_reminderRows);
            RefreshReminders();
        }

        private void ReminderClearClick(object sender, RoutedEventArgs e)
        {
            ReminderStore.ClearRead();
            RefreshReminders();
            SetStatus("已清空已读提醒");
        }

        private void StatusClick(object sender, MouseButtonEventArgs e) { ShowDock("reminder", "提醒", 560); RefreshReminders(); }

        private static string NotifyFlagPath => Path.Combine(SnapshotStore.Dir, "last-notify.txt");

        /// <summary>每天只推送一次通知（避免反复打扰）。</summary>
        private static bool ShouldNotify(string flag = "last-notify.txt")
        {
            try
            {
                var p = Path.Combine(SnapshotStore.Dir, flag);
                // Returns false only when the flag file holds today's date. A missing file, an
                // older date or a read error all allow a notification.
                return !(File.Exists(p) && File.ReadAllText(p).Trim() == DateTime.Today.ToString("yyyy-MM-dd"));
            }
            catch { return true; }
        }

        private static void MarkNotified(string flag = "last-notify.txt")
        {
            // Write errors are swallowed, so after a failed write the next ShouldNotify call
            // allows the notification again.
            try { Directory.CreateDirectory(SnapshotStore.Dir); File.WriteAllText(Path.Combine(SnapshotStore.Dir, flag), DateTime.Today.ToString("yyyy-MM-dd")); }
            catch { }
        }

        private void ReportChanges(TreeNode tree)
        {
            try
            {
                // The previous snapshot is read before the new one is appended, so the comparison
                // is against the earlier scan rather than this one.
                var previous = SnapshotStore.Previous();
                var changes = Differ.Compare(previous, tree, 200L * 1024 * 1024);
                // A failed write only adds a Data reminder keyed "snapshot-write-fail", so it
                // repeats at most once per 12 hours. The rest of the report still runs.
                if (!SnapshotStore.TryAppend(SnapshotStore.Flatten(tree), 20))
                    AddReminder(ReminderLevel.Data, "快照没能写进磁盘", "时间线和账本会停在最后一次成功的快照。" +
                        "原因：" + (SnapshotStore.LastWriteError ?? "未知") + "\n" +
                        "常见于权限/沙箱限制；正常双击启动一般不受影响。", key: "snapshot-write-fail");

                // 账本按 20 MB 的门槛单独再比较一次。
                // 首次报道也计入——它就是账本启用后的第一笔比较。
                RecordLedger(Differ.Compare(previous, tree, LedgerFilter.SingleFileMin), DateTime.Now);

                // 管家：首次报道先不算"刚发生的变化"（避免旧变化结款被当成新装报道）
                if (changes.Count == 0) return;
                // Only reached when some change is at least 200 MB (a new folder in an install
                // container from 20 MB). A scan whose changes all fall below that returns above,
                // after the ledger has recorded them, so it doesn't set _firstReportDone.
                _lastChanges = changes;
                // The first report that gets this far still sets the status and informs
                // _proactive, but it sends no notification.
                bool isFirstReport = !_firstReportDone;
                _firstReportDone = true;

                // 新装 = 新增且不小于 20 MB，并且父目录是安装容器。
                var installCandidates = changes
                    .Where(c => c.Kind == ChangeKind.Added && c.Size >= Differ.InstallAddedMin
                        && AttributionIndex.IsInstallContainer(Path.GetDirectoryName(c.Path.TrimEnd('\\')) ?? ""))
                    .ToList();

                // The first three changes, in the order Differ returns them, feed both the status
                // text and the general notification.
                var top = changes.Take(3).ToList();
                var verb = string.Join("；", top.Select(c => c.Kind switch
                {
                    ChangeKind.Added => $"新增 {c.Name} {Fmt.Size(c.Size)}",
                    ChangeKind.Grew => $"{c.Name} 增长 {Fmt.Size(c.Delta)}",
                    ChangeKind.Decreased => $"{c.Name} 减少 {Fmt.Size(-c.Delta)}",
                    _ => $"{c.Name} 已消失（释放 {Fmt.Size(-c.Delta)}）",
                }));

                // Example: 2 install candidates among 5 changes gives "新装落点 2 处 · 5 处变化（点击查看）· "
                // followed by the three change texts.
                SetStatus($"{(installCandidates.Count > 0 ? $"新装落点 {installCandidates.Count} 处 · " : "")}{changes.Count} 处变化（点击查看）· {verb}");

                // 新装优先推送，其次是一般变化；每类每天一次
                if (!isFirstReport && installCandidates.Count > 0 && ShouldNotify("install-notify.txt"))
                {
                    var sample = string.Join("；", installCandidates.Take(3).Select(c =>
                        $"{c.Name} {Fmt.Size(c.Size)} 落在 {Path.GetDirectoryName(c.Path.TrimEnd('\\'))}"));
                    // Example: 5 candidates name the first three and add " 等 5 处".
                    var overflow = installCandidates.Count > 3 ? $" 等 {installCandidates.Count} 处" : "";
                    _gateway?.Notify($"{sample}{overflow}。看看是不是又装到新地方了", ButlerPriority.Result, "检测到新装软件", null);
                    MarkNotified("install-notify.txt");
                }
                else if (!isFirstReport && previous != null && ShouldNotify("last-notify.txt"))
                {
                    // Reached when there are no install candidates, or when today's install
                    // notification was already sent. A scan therefore sends at most one
                    // notification, and none when there is no previous snapshot.
                    _gateway?.Notify($"{verb}{(changes.Count > 3 ? $" 等 {changes.Count} 处" : "")}", ButlerPriority.Result, "磁盘有变化", null);
                    MarkNotified("last-notify.txt");
                }

                // Runs on every report that reaches here, first report included.
                _proactive?.OnScanCompleted(changes, tree);
            }
            catch (Exception ex)
            {
                // Any exception only shows in the status bar, and by then the snapshot or the
                // ledger may already have been written.
                SetStatus("变化检测失败：" + ex.Message);
            }
        }

        private static string ThresholdFlagPath => Path.Combine(SnapshotStore.Dir, "threshold-notified.txt");

        private void CheckDiskThreshold()
        {
            try
            {
                var notified = LoadThresholdNotified();
                var warned = new List<string>();
                // Starts as a copy of today's notified letters and only grows with drives that
                // have newly gone low. Equal counts below therefore mean nothing new. A drive that
                // recovers stays in the set for the rest of the day.
                var newLetters = new HashSet<string>(notified);
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (!d.IsReady || d.DriveType != DriveType.Fixed) continue;
                    // A drive reporting TotalSize 0 gets a ratio of 1, so only the MinFreeBytes
                    // test can flag it.
                    var ratio = d.TotalSize > 0 ? (double)d.TotalFreeSpace / d.TotalSize : 1;
                    var letter = d.Name.TrimEnd('\\');
                    if (ratio < FreeRatioThreshold || d.TotalFreeSpace < MinFreeBytes)
                    {
                        // P0 shows the ratio as a whole percentage, for example 0.08 becomes "8%".
                        var hint = $"{letter} 只剩 {Fmt.Size(d.TotalFreeSpace)}（{ratio:P0}）";
                        warned.Add(hint);
                        if (!notified.Contains(letter)) newLetters.Add(letter);
                    }
                }
                // The reminder body lists every low drive, including ones already warned about,
                // but it is raised only when at least one drive is new.
                if (newLetters.Count == notified.Count) return;
                // The key names the drives newly low, so another drive's warning within 12 hours
                // isn't deduplicated away while its letter is saved as notified.
                AddReminder(ReminderLevel.Danger, "磁盘快满了", string.Join("；", warned) + "。建议先清缓存，或把新软件装到其他盘。", ReminderAction.OpenClean,
                    key: "disk-low:" + string.Join(",", newLetters.Except(notified).Order()));
                _gateway?.State("alert");
                // Saved after the reminder, so the letters count as notified for the rest of
                // today.
                SaveThresholdNotified(newLetters);
                // Drive state is read a second time, and every drive low at this moment goes to
                // _proactive, not only the newly low ones. Free bytes are converted to GiB.
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (!d.IsReady || d.DriveType != DriveType.Fixed) continue;
                    var ratio = d.TotalSize > 0 ? (double)d.TotalFreeSpace / d.TotalSize : 1;
                    if (ratio < FreeRatioThreshold || d.TotalFreeSpace < MinFreeBytes)
                    _proactive?.OnDiskLow(d.Name.TrimEnd('\\'), d.TotalFreeSpace / 1024.0 / 1024 / 1024, Map.Root);
                }
            }
            catch { }
        }

        /// <summary>
        /// The file holds "yyyy-MM-dd|C:,D:". A file from another day or a malformed file yields an
        /// empty set, so warnings start again each day.
        /// </summary>
        private static HashSet<string> LoadThresholdNotified()
        {
            try
            {
                if (!File.Exists(ThresholdFlagPath)) return new();
                var parts = File.ReadAllText(ThresholdFlagPath).Trim().Split('|');
                if (parts.Length < 2 || parts[0] != DateTime.Today.ToString("yyyy-MM-dd")) return new();
                return parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            }
            catch { return new(); }
        }

        private static void SaveThresholdNotified(HashSet<string> letters)
        {
            try
            {
                Directory.CreateDirectory(SnapshotStore.Dir);
                // Writes the whole set, old and new letters, under today's date.
                File.WriteAllText(ThresholdFlagPath, DateTime.Today.ToString("yyyy-MM-dd") + "|" + string.Join(",", letters));
            }
            catch { }
        }

        private void ShowDock(string key, string title, double width)
        {
            _dockKey = key;
            DockTitle.Text = title;
            // The width is capped at the requested value and at half of the window width beyond
            // 260, but is never below 360. Example: ActualWidth 1400 gives min(560, 570) = 560.
            // ActualWidth 900 gives min(560, max(360, 320)) = 360.
            SideDock.Width = Math.Min(width, Math.Max(360, (ActualWidth - 260) * 0.5));
            // Every body is collapsed first so only one shows. An unrecognised key shows
            // AgentBody.
            foreach (var ui in new UIElement[] { SearchBody, SoftwareBody, CleanBody, TimelineBody, MergeBody, SoftBody, ScatterBody, LedgerBody, ReminderBody, AgentBody })
                ui.Visibility = Visibility.Collapsed;
            (key switch { "search" => SearchBody, "software" => SoftwareBody, "clean" => CleanBody,
                "timeline" => TimelineBody, "merge" => MergeBody, "soft" => SoftBody,
                "scatter" => ScatterBody, "ledger" => LedgerBody, "reminder" => ReminderBody,
                _ => AgentBody }).SetValue(VisibilityProperty, Visibility.Visible);
            SideDock.Visibility = Visibility.Visible;
            UpdateNavStates();
        }

        private void CloseDock()
        {
            // Clearing _dockKey before UpdateNavStates means no navigation button stays marked as
            // active.
            _dockKey = null;
            SideDock.Visibility = Visibility.Collapsed;
            UpdateNavStates();
        }
    }
}
