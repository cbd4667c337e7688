/*
 * Carries out file-system writes (moves, quarantine moves, removal of emptied merge folders,
 * emptying a drive's recycle bin) and records each success in a JSON log under
 * LocalApplicationData so it can be reversed. MergePlan builds OpPlan lists. Execute runs them
 * through Move, RemoveDirIfEmpty or EmptyBinOf and appends an OpLogEntry per success. Undo and
 * UndoLatestBatch walk the log newest first, moving Target back to Source and dropping the entries
 * they undo. Every writer loads the log with forWrite and saves the whole list once at the end.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using DiskMap.Core;

namespace DiskMap.Windows;

/// <summary>写操作执行器：隔离移动、归并、清空回收站；每步入日志，逐步撤回。</summary>
public static class Ops
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    // 隔离区优先放数据盘固定盘，避免把要清理的重负载堆回系统盘。
    public static string QuarantineRoot
    {
        get
        {
            try
            {
                // Only fixed drives that report ready are considered.
                var drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).ToList();
                // An existing DiskMapQuarantine folder on any fixed drive wins, taken in drive
                // enumeration order, so later quarantines go where earlier ones went.
                var pick = drives.Select(d => Path.Combine(d.RootDirectory.FullName, "DiskMapQuarantine")).FirstOrDefault(Directory.Exists);
                if (pick != null) return pick;
                // With no existing folder, the drive with the most free space is chosen.
                var max = drives.OrderByDescending(d => d.AvailableFreeSpace).FirstOrDefault();
                if (max != null) return Path.Combine(max.RootDirectory.FullName, "DiskMapQuarantine");
            }
            catch { }
            // Reached when no fixed drive is ready or drive enumeration throws.
            return Path.Combine("C:\\", "DiskMapQuarantine");
        }
    }
    private static string LogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap", "ops-log.json");

    public static List<OpLogEntry> LoadLog(bool forWrite = false)
    {
        // A missing or unreadable log loads as empty. Callers that save the log pass forWrite, so
        // an unreadable one throws instead of being overwritten with that list.
        try { return File.Exists(LogPath) ? JsonSerializer.Deserialize<List<OpLogEntry>>(File.ReadAllText(LogPath)) ?? new() : new(); }
        catch when (!forWrite) { return new(); }
    }
    /// <summary>
    /// Rewrites the whole file each time, creating the DiskMap folder first on a first save.
    /// </summary>
    private static void SaveLog(List<OpLogEntry> log)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        File.WriteAllText(LogPath, JsonSerializer.Serialize(log, Indented));
    }

    /// <summary>移动文件或目录树（统一原语）。可跨卷：同卷走 move，跨卷走 copy+删源。不支持目录"移入自身"。</summary>
    public static bool Move(string src, string dst, out string error)
    {
        // Refuses to overwrite any existing destination, then creates the destination's parent, so
        // callers only need to pass a full target path.
        error = ""; try
        {
            if (Directory.Exists(dst) || File.Exists(dst)) { error = "目标已存在，拒绝覆盖：" + dst; return false; }
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // Across volumes the source is deleted only after the copy succeeds, so a failed copy
            // leaves the original in place. If the source then can't be deleted (a locked file),
            // the copy is taken back and a folder's deleted files are restored from it, so the step
            // fails whole and can be retried.
            if (File.Exists(src)) { if (SameRoot(src,dst)) File.Move(src,dst); else { File.Copy(src,dst,false); try { File.Delete(src); } catch { File.Delete(dst); throw; } } return true; }
            // Files are handled above, so reaching here with no directory means the source is
            // gone.
            if (!Directory.Exists(src)) { error = "源不存在"; return false; }
            // Directory.Move is used only when both paths share a root. Otherwise the tree is
            // copied, any partial copy is deleted on failure, and the source is removed last.
            if (SameRoot(src, dst)) Directory.Move(src, dst);
            else { try { CopyDir(src, dst); } catch { try { Directory.Delete(dst, true); } catch { } throw; } try { Directory.Delete(src, true); } catch { CopyDir(dst, src); Directory.Delete(dst, true); throw; } }
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    /// <summary>
    /// Compares roots ignoring case, so C:\a and c:\b count as the same volume and D:\b does not.
    /// </summary>
    private static bool SameRoot(string a, string b) => string.Equals(Path.GetPathRoot(a), Path.GetPathRoot(b), StringComparison.OrdinalIgnoreCase);
    // 兼容跨卷的手工拷贝，避免 Directory.Move 只支持同卷导致归并整个失败。
    // Files already at the target are kept; only a restore into a partly deleted source meets any.
    private static void CopyDir(string src, string dst)
    {
        // Recurses depth first, creating each target folder before copying its files.
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.EnumerateFiles(src)) { var t = Path.Combine(dst, Path.GetFileName(f)); if (!File.Exists(t)) File.Copy(f, t, false); }
        foreach (var d in Directory.EnumerateDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>归并预览：把 source 下的每项 → targetName，产出"源在哪/进目标"可视化；空目录最后移除。</summary>
    public static List<OpPlan> MergePlan(string source, string target)
    {
        var plans = new List<OpPlan>();
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(source))
            {
                // The trailing separator is trimmed so GetFileName does not return an empty name.
                var name = Path.GetFileName(entry.TrimEnd('\\'));
                plans.Add(new OpPlan(OpKind.Move, entry, Path.Combine(target, name), 0, $"归并 {source} → {target}", true));
            }
        }
        catch { }
        // The removal is added last so it runs after every move. It is added even when enumeration
        // failed, and RemoveDirIfEmpty then reports why it could not run.
        plans.Add(new OpPlan(OpKind.RemoveDir, source, null, 0, $"归并后移除空目录 {source}", true));
        return plans;
    }

    public static (int Applied, List<string> Failures) Execute(IEnumerable<OpPlan> ops, bool dryRun=false, string? batch=null)
    {
        int applied = 0; var fail = new List<string>();
        // Nothing runs that couldn't be logged, so nothing done here is left without an undo.
        List<OpLogEntry> log;
        // A dry run loads the log without forWrite because it never saves it.
        try { log = LoadLog(forWrite: !dryRun); } catch (Exception e) { return (0, new() { "操作日志读不出来，未执行：" + e.Message }); }
        foreach (var op in ops)
        {
            // A dry run counts every op as applied, except a Move whose target already exists,
            // which is listed as a failure.
            if (dryRun) { if (op.Kind == OpKind.Move && (Directory.Exists(op.Target ?? "") || File.Exists(op.Target ?? ""))) { fail.Add($"{op.Source} → 目标已存在，将跳过：{op.Target}"); continue; } applied++; continue; }
            bool ok; string err; string dest;
            // Quarantine targets are QuarantineRoot, then a timestamp folder, then the flattened
            // source path: C:\Users\x\cache becomes C_Users_x_cache. Unknown kinds are neither
            // counted nor reported.
            if (op.Kind == OpKind.Move) { dest = op.Target ?? ""; ok = Move(op.Source, dest, out err); }
            else if (op.Kind == OpKind.Quarantine) { dest = Path.Combine(QuarantineRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss"), op.Source.TrimEnd('\\', '/').Replace(":\\", "_").Replace('\\', '_')); ok = Move(op.Source, dest, out err); }
            else if (op.Kind == OpKind.EmptyRecycleBin) { dest = "(recycle bin)"; ok = EmptyBinOf(op.Source, out err); }
            else if (op.Kind == OpKind.RemoveDir) { dest = "(removed)"; ok = RemoveDirIfEmpty(op.Source, out err); }
            else continue;
            // Only successes are logged, with the real destination and the batch tag that
            // UndoLatestBatch later matches.
            if (ok) { applied++; log.Add(new OpLogEntry(op.Kind, op.Source, dest, op.Size, DateTime.Now, batch)); }
            else fail.Add($"{op.Source} → {err}");
        }
        if (!dryRun) SaveLog(log);
        return (applied, fail);
    }

    /// <summary>移除归并产生的空源目录；有残留就保留，避免误删仍在使用的目录。</summary>
    private static bool RemoveDirIfEmpty(string dir, out string error)
    {
        error = "";
        try
        {
            if (!Directory.Exists(dir)) { error = "已不存在"; return false; }
            // Directory.Delete without recursion, after this check, removes only an already empty
            // folder.
            if (Directory.EnumerateFileSystemEntries(dir).Any()) { error = "非空（有子项未移走），保留"; return false; }
            Directory.Delete(dir);
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    /// <summary>反向撤回最近 count 个 Move/Quarantine（清回收站无法逆转，跳过）。</summary>
    public static (int Undone, List<string> Failures) Undo(int count = int.MaxValue)
    {
        List<OpLogEntry> log;
        try { log = LoadLog(forWrite: true); } catch (Exception e) { return (0, new() { "操作日志读不出来：" + e.Message }); }
        // Recycle-bin entries are filtered out before Take, so they never use up count. Reverse
        // puts the newest entries first.
        var recent = log.Where(e => e.Kind != OpKind.EmptyRecycleBin).Reverse().Take(count).ToList();
        int done = 0; var fail = new List<string>();
        foreach (var e in recent)
        {
            // Undoing a directory removal just recreates the empty source folder.
            if (e.Kind == OpKind.RemoveDir) // 撤回=把空源目录建回来
            {
                try { Directory.CreateDirectory(e.Source); done++; log.Remove(e); }
                catch (Exception ex) { fail.Add($"{e.Source}: {ex.Message}"); }
                continue;
            }
            // A missing target is reported, and its entry stays in the log.
            if (!Directory.Exists(e.Target) && !File.Exists(e.Target)) { fail.Add($"{e.Target} 已不存在，跳过"); continue; }
            // Move refuses to overwrite, so this fails if something now occupies the original
            // path.
            if (Move(e.Target, e.Source, out var err)) { done++; log.Remove(e); }
            else fail.Add($"{e.Target} → {e.Source}: {err}");
        }
        SaveLog(log);
        return (done, fail);
    }

    // 批次级撤回：清理动作同批可一键撤回，不用逐条点。
    public static string? LatestBatch()
    {
        // Loads without forWrite, so an unreadable log looks empty and yields null.
        var log = LoadLog();
        for (int i = log.Count - 1; i >= 0; i--)
            if (!string.IsNullOrEmpty(log[i].Batch)) return log[i].Batch;
        return null;
    }

    public static (int Undone, List<string> Failures) UndoLatestBatch()
    {
        var batch = LatestBatch();
        if (batch == null) return (0, new() { "没有可撤回的批次" });
        List<OpLogEntry> log;
        try { log = LoadLog(forWrite: true); } catch (Exception e) { return (0, new() { "操作日志读不出来：" + e.Message }); }
        // All entries with this batch tag are undone newest first, even if other entries lie
        // between them in the log.
        var entries = log.Where(e => e.Batch == batch && e.Kind != OpKind.EmptyRecycleBin).Reverse().ToList();
        int done = 0; var fail = new List<string>();
        foreach (var e in entries)
        {
            if (e.Kind == OpKind.RemoveDir) // 撤回=把空源目录建回来
            {
                try { Directory.CreateDirectory(e.Source); done++; log.Remove(e); }
                catch (Exception ex) { fail.Add($"{e.Source}: {ex.Message}"); }
                continue;
            }
            if (!Directory.Exists(e.Target) && !File.Exists(e.Target)) { fail.Add($"{e.Target} 已不存在，跳过"); continue; }
            if (Move(e.Target, e.Source, out var err)) { done++; log.Remove(e); }
            else fail.Add($"{e.Target} → {e.Source}: {err}");
        }
        SaveLog(log);
        return (done, fail);
    }

    public static bool EmptyBinOf(string recyclePath, out string error)
    {
        error = ""; try
        {
            // Only the drive root is used, so D:\any\path empties D:\'s recycle bin.
            var root = Path.GetPathRoot(recyclePath);
            if (string.IsNullOrEmpty(root)) { error = "取不到盘符"; return false; }
            // A non-zero result from the shell call is reported as a failure.
            uint r = SHEmptyRecycleBin(IntPtr.Zero, root, 0);
            if (r != 0) { error = $"SHEmptyRecycleBin 返回 {r}"; return false; }
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
