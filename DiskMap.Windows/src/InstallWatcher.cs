/*
 * Watches install locations for newly created top-level folders and raises install suggestions
 * once a folder collects enough created entries. The constructor records the existing subfolders
 * of each root as a baseline and attaches one FileSystemWatcher per root. OnCreated maps each
 * created path to its top-level folder under the root and counts events for that folder in a
 * Tracker, firing early events when thresholds are crossed. A 3-second timer runs Sweep, which
 * retires folders that have been quiet for over 15 seconds and raises a settled event with the
 * measured size for those that got an early suggestion. All tracker state is guarded by _gate,
 * while AbortInstall is a separate static helper that kills processes under a folder and moves the
 * folder into quarantine.
 */
using System.Diagnostics;

namespace DiskMap.Windows;

/// <summary>
/// Settled is false with SizeBytes 0 for early suggestions, and true with the measured folder size
/// when Sweep reports a folder that has gone quiet.
/// </summary>
public sealed record InstallEvent(string Name, string Path, long SizeBytes, bool Settled);

/// <summary>
/// 第二道防线：兜住一切来源的安装/解压（包括压缩包解压、无 uninstaller 的纯复制安装），
/// 不指望它们经过我们。
/// 监听常见安装根下的创建事件，事件数达到门槛时向 UI 推送一条建议；
/// 目录静默 15 秒后重算该目录总大小，再推送一条带大小的最终建议。
/// </summary>
public sealed class InstallWatcher : IDisposable
{
    // 标准安装根 + 固定盘符根及其下常见安装目录
    private static IEnumerable<string> WatchRoots()
    {
        // The per-user Programs and WinGet package folders under local application data are
        // watched alongside the machine-wide Program Files roots.
        var list = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WinGet\Packages"),
        };
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // Only ready fixed drives are scanned, so removable, network and empty optical
                // drives are never watched.
                if (!d.IsReady || d.DriveType != DriveType.Fixed) continue;
                var root = d.RootDirectory.FullName;
                list.Add(root); // 盘符根：监听顶层直接创建的散装文件夹
                foreach (var extra in new[] { "Program Files", "Program Files (x86)", "SoftWare", "Apps" })
                {
                    var p = Path.Combine(root, extra);
                    if (Directory.Exists(p)) list.Add(p);
                }
            }
        }
        catch { }
        // Nonexistent entries are dropped and duplicates are removed case-insensitively. For
        // example, C:\Program Files arrives both from the special folder and from the drive loop,
        // but it is watched once.
        return list.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Holds each candidate folder that has seen created events since it last went quiet, keyed by
    /// full path, and Sweep removes an entry after 15 quiet seconds.
    /// </summary>
    private readonly Dictionary<string, Tracker> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _handled = new(StringComparer.OrdinalIgnoreCase); // 防重建议
    /// <summary>
    /// Direct children of every watch root that existed at construction, stored without a trailing
    /// backslash so they compare against the candidate paths built in OnCreated.
    /// </summary>
    private readonly HashSet<string> _preexisting = new(StringComparer.OrdinalIgnoreCase);
    private readonly Timer _sweep;
    /// <summary>
    /// Guards _active, _handled and _preexisting, which are touched from watcher callbacks, the
    /// sweep timer and MarkHandled.
    /// </summary>
    private readonly Lock _gate = new();

    public event Action<InstallEvent>? InstallEvent;        // 用户态安装（快速配置路径）
    public event Action<InstallEvent>? SystemInstallSuspect; // 系统级安装嫌疑（"杀安装"路径）

    // 安装进程建议"杀安装"时标记路径，避免 OnCreated 已经推过一条相同建议
    public void MarkHandled(string path) { lock (_gate) _handled.Add(path.TrimEnd('\\')); }

    public InstallWatcher()
    {
        // 基线：启动前已存在的文件夹永不建议移动
        // （否则 Desktop/Downloads/Public/Packages 会反复提示，用户点击后会被程序迁走个人资料）
        foreach (var root in WatchRoots())
        {
            // If a root fails to enumerate or to watch, that root is skipped and the remaining
            // roots continue.
            try
            {
                foreach (var d in Directory.EnumerateDirectories(root)) _preexisting.Add(d.TrimEnd('\\'));
                // Watching subdirectories lets files written deep inside a new folder count toward
                // that folder, and the enlarged buffer gives bursts of installer writes more room
                // before overflow.
                var w = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    InternalBufferSize = 256 * 1024,
                    NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.LastWrite,
                };
                w.Created += OnCreated;
                // Errors such as buffer overflow are ignored, so events lost in an overflow simply
                // never count toward thresholds.
                w.Error += (_, __) => { }; // 缓冲溢出时静默降级
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch { }
        }
        // The first sweep runs after 3 seconds, then every 3 seconds on a thread-pool thread.
        _sweep = new Timer(_ => Sweep(), null, 3000, 3000);
    }

    /// <summary>
    /// Top-level names directly under a drive root whose changes OnCreated ignores.
    /// </summary>
    private static readonly HashSet<string> RootLevelNoise = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Users", "ProgramData", "Program Files", "Program Files (x86)",
        "$Recycle.Bin", "$RECYCLE.BIN", "System Volume Information", "PerfLogs", "Temp", "pagefile.sys",
    };

    /// <summary>
    /// Per-folder counters, where Notified and SystemNotified let each kind of early event fire at
    /// most once per tracking period.
    /// </summary>
    private sealed class Tracker
    {
        public long Events;
        public DateTime LastActivity = DateTime.UtcNow;
        public bool Notified;
        public bool SystemNotified;
    }

    private void OnCreated(object sender, FileSystemEventArgs e)
    {
        lock (_gate)
        {
            var rootPath = ((FileSystemWatcher)sender).Path.TrimEnd('\\');
            // Everything below the watched root is reduced to its first path segment. For example,
            // root C:\Program Files with created file C:\Program Files\Foo\bin\a.dll gives rel Foo
            // and candidate C:\Program Files\Foo.
            var rest = e.FullPath[rootPath.Length..].TrimStart('\\');
            var rel = rest.Split('\\')[0];
            // An empty segment means the event is for the root itself, which cannot be a
            // candidate.
            if (rel.Length == 0) return;

            bool isRootLevel = rootPath.Length <= 2; // "C:\" 去掉末尾反斜杠后为 "C:"
            // 根级：Windows/Users/ProgramData 等系统目录的变化必须忽略
            if (isRootLevel && RootLevelNoise.Contains(rel)) return;

            var candidate = Path.Combine(rootPath, rel);
            // 启动前已存在的目录（含 Desktop/Downloads/Public 等顶层个人资料）永不建议
            if (_preexisting.Contains(candidate)) return;
            // A folder that went quiet and was swept gets a fresh Tracker here, so a later burst
            // can raise new suggestions.
            if (!_active.TryGetValue(candidate, out var tr)) _active[candidate] = tr = new Tracker();
            tr.Events++;
            tr.LastActivity = DateTime.UtcNow;

            // 系统级安装嫌疑：落在 C:\ 下的新文件夹 + 事件累计达到门槛
            if (!tr.SystemNotified && tr.Events >= 10 &&
                candidate.StartsWith(@"C:\", StringComparison.OrdinalIgnoreCase) &&
                !_handled.Contains(candidate))
            {
                // The system-level suspicion needs 10 events under C:\ and is suppressed when
                // MarkHandled already recorded the folder. It is raised synchronously while _gate
                // is held, so a slow handler delays all other event processing.
                tr.SystemNotified = true;
                SystemInstallSuspect?.Invoke(new InstallEvent(rel, candidate, 0, Settled: false));
            }

            // A candidate directly under a drive root needs 30 events, and any other candidate
            // needs 6. For example, a new C:\Program Files\Foo raises InstallEvent on its 6th
            // created entry and, being under C:\, SystemInstallSuspect on its 10th.
            int threshold = isRootLevel ? 30 : 6;
            if (!tr.Notified && tr.Events >= threshold)
            {
                tr.Notified = true;
                InstallEvent?.Invoke(new InstallEvent(rel, candidate, 0, Settled: false));
            }
        }
    }

    private void Sweep()
    {
        List<KeyValuePair<string, Tracker>> settled;
        lock (_gate)
        {
            // Quiet entries are removed under the lock so that new events for the same folder
            // start a new Tracker, while the size scan below runs outside the lock.
            settled = _active.Where(kv => (DateTime.UtcNow - kv.Value.LastActivity).TotalSeconds > 15).ToList();
            foreach (var kv in settled) _active.Remove(kv.Key);
        }
        foreach (var (path, tr) in settled)
        {
            // Folders that never crossed the InstallEvent threshold are dropped silently, so a
            // settled event only ever follows an earlier unsettled one.
            if (!tr.Notified) continue;
            InstallEvent?.Invoke(new InstallEvent(Path.GetFileName(path.TrimEnd('\\')), path, DirSize(path), true));
        }
    }

    /// <summary>
    /// Sums file sizes using an explicit stack instead of recursion. A file whose length cannot be
    /// read is skipped, but any directory that fails to enumerate makes the whole result 0.
    /// </summary>
    private static long DirSize(string path)
    {
        try
        {
            long total = 0;
            var stack = new Stack<string>();
            stack.Push(path);
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                foreach (var f in Directory.EnumerateFiles(d))
                    try { total += new FileInfo(f).Length; } catch { }
                foreach (var sub in Directory.EnumerateDirectories(d)) stack.Push(sub);
            }
            return total;
        }
        catch { return 0; }
    }

    /// <summary>
    /// 「杀安装」：终止安装目录内的活跃进程，
    /// 残留部分整体转入隔离区可撤回。注意：MSI 安装由 Windows 安装服务（MsiExec）执行，
    /// 结束 Setup.exe 杀不到它——这是系统边界，报告里会如实标注。
    /// </summary>
    public static (bool Killed, bool Quarantined, string Detail) AbortInstall(string installDir)
    {
        var notes = new List<string>();
        bool killed = false;
        try
        {
            // Asks wmic for CSV rows of processes whose ExecutablePath matches a LIKE pattern
            // built from installDir, with backslashes doubled for the query.
            var psi = new ProcessStartInfo("wmic",
                @"process where ""ExecutablePath like '" + installDir.Replace("\\", "\\\\").Replace("'", "\\'") + @"%%'"" get ProcessId,ExecutablePath /format:csv")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            // Output is read to the end before waiting, so a full pipe cannot stall the child
            // process, and the wait is capped at 10 seconds.
            var outp = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            foreach (var line in outp.Split('\n'))
            {
                var cols = line.Trim().Split(',');
                // Blank and short lines are skipped, and the header row fails the integer parse,
                // so only rows ending in a numeric process id are acted on.
                if (cols.Length < 3) continue;
                // The last CSV column is read as the process id and the one before it as the path
                // shown in the note.
                if (int.TryParse(cols[^1], out var pid))
                    try
                    {
                        using var proc = Process.GetProcessById(pid);
                        // Killing the whole tree also ends child processes, and a process that has
                        // already exited or cannot be killed is skipped.
                        proc.Kill(entireProcessTree: true);
                        killed = true;
                        notes.Add($"已终止进程 {Path.GetFileName(cols[^2])} ({pid})");
                    }
                    catch { }
            }
        }
        catch (Exception ex) { notes.Add("进程枚举失败：" + ex.Message); }

        Thread.Sleep(500); // 让句柄释放
        // Each abort gets its own timestamped folder under aborted in the quarantine root, ending
        // in the install folder's name.
        var qDir = Path.Combine(Ops.QuarantineRoot, "aborted", DateTime.Now.ToString("yyyyMMdd-HHmmss"), Path.GetFileName(installDir.TrimEnd('\\')));
        var moved = Ops.Move(installDir, qDir, out string moveErr);
        // The MSI hint is appended only when the move failed and no process was killed.
        notes.Add(moved ? $"已把 {installDir} 移入隔离区（可撤回）：{qDir}"
                        : $"隔离失败：{moveErr}" + (killed ? "" : "（MSI 由 Windows 服务安装，杀不到它；建议装完后在软件侧强力清除）"));
        // Detail joins every note with newlines, while Killed and Quarantined report the two steps
        // independently.
        return (killed, moved, string.Join("\n", notes));
    }

    public void Dispose()
    {
        // The timer is stopped before the watchers are disabled and disposed.
        _sweep.Dispose();
        foreach (var w in _watchers) { w.EnableRaisingEvents = false; w.Dispose(); }
    }
}
