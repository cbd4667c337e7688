/*
 * Computes per-path changes between a baseline snapshot and a newer one. The newer one is either
 * the tree just scanned (Compare, which first flattens it with SnapshotStore.Flatten) or a second
 * saved snapshot (CompareSnapshots). Both methods make the same two passes: paths in the newer set
 * are classified as grown, shrunk or added, then paths found only in the baseline are classified
 * as removed. The list comes back sorted by absolute delta, largest first, and a missing baseline
 * yields an empty list.
 */
namespace DiskMap.Core;

public enum ChangeKind { Added, Grew, Removed, Decreased }

/// <summary>两次快照的逐项差异(按 Path)。</summary>
public static class Differ
{
    /// <summary>安装容器下"新出现"的门槛=20 MB:装好新程序必落新目录但常小于通用门槛。</summary>
    public const long InstallAddedMin = 20L << 20;

    /// <summary>路径的父目录是否为一个"安装容器"。</summary>
    static bool UnderInstallContainer(string path)
    {
        // Trimming a trailing backslash first makes "C:\Apps\Foo\" yield the parent "C:\Apps"
        // rather than "C:\Apps\Foo". A drive root has no parent, so it gives null and counts as
        // not under a container.
        var parent = Path.GetDirectoryName(path.TrimEnd('\\'));
        return parent is not null && AttributionIndex.IsInstallContainer(parent);
    }

    /// <summary>current 是内存里的新树,prev 是上次快照。只报 |Δ| ≥ minDelta 的变化。</summary>
    public static List<Change> Compare(Snapshot? prev, TreeNode current, long minDelta = 200L << 20)
    {
        var now = SnapshotStore.Flatten(current);
        var list = new List<Change>();
        if (prev is null) return list;

        foreach (var (path, st) in now.Entries)
        {
            var size = st.Size;
            var name = path.Split('\\', StringSplitOptions.RemoveEmptyEntries)[^1];
            if (prev.Entries.TryGetValue(path, out var old))
            {
                // A path present on both sides is reported at most once, chosen by the sign of d.
                // With the default 200 MB threshold, 1,000 MB growing to 1,150 MB is dropped,
                // 1,000 MB growing to 1,250 MB is Grew with Delta 250 MB, and the reverse is
                // Decreased with Delta -250 MB.
                var d = size - old.Size;
                if (d >= minDelta) list.Add(new Change(path, name, ChangeKind.Grew, d, size));
                else if (-d >= minDelta) list.Add(new Change(path, name, ChangeKind.Decreased, d, size));
                continue;
            }
            // 新路径:安装容器下用更低的门槛
            if (size >= (UnderInstallContainer(path) ? InstallAddedMin : minDelta))
                list.Add(new Change(path, name, ChangeKind.Added, size, size));
        }
        // Removed entries carry Delta = -size and a new size of 0, so the final sort ranks them by
        // the space they used to take.
        foreach (var (path, st) in prev.Entries)
        {
            var size = st.Size;
            if (now.Entries.ContainsKey(path)) continue;
            if (size < minDelta) continue;
            var name = path.Split('\\', StringSplitOptions.RemoveEmptyEntries)[^1];
            list.Add(new Change(path, name, ChangeKind.Removed, -size, 0));
        }
        // Folders and their contents are separate entries, so a change deep inside a folder can
        // also appear on each enclosing folder whose own delta crosses the threshold.
        return list.OrderByDescending(c => Math.Abs(c.Delta)).ToList();
    }

    /// <summary>两份已持久化快照之间的变化清单。
    /// 与 Compare 同判定语义:|Δ| ≥ minDelta 才入表;Added 额外受容器阈值。</summary>
    public static List<Change> CompareSnapshots(Snapshot? baseline, Snapshot compare, long minDelta = 200L << 20)
    {
        var list = new List<Change>();
        if (baseline is null) return list;

        foreach (var (path, st) in compare.Entries)
        {
            var size = st.Size;
            var name = path.Split('\\', StringSplitOptions.RemoveEmptyEntries)[^1];
            if (baseline.Entries.TryGetValue(path, out var old))
            {
                var d = size - old.Size;
                if (d >= minDelta) list.Add(new Change(path, name, ChangeKind.Grew, d, size));
                else if (-d >= minDelta) list.Add(new Change(path, name, ChangeKind.Decreased, d, size));
                continue;
            }
            // The thresholds match Compare: a new path whose parent is an install container needs
            // only 20 MB, and any other new path needs minDelta.
            if (size >= (UnderInstallContainer(path) ? InstallAddedMin : minDelta))
                list.Add(new Change(path, name, ChangeKind.Added, size, size));
        }
        foreach (var (path, st) in baseline.Entries)
        {
            var size = st.Size;
            if (compare.Entries.ContainsKey(path)) continue;
            if (size < minDelta) continue;
            var name = path.Split('\\', StringSplitOptions.RemoveEmptyEntries)[^1];
            list.Add(new Change(path, name, ChangeKind.Removed, -size, 0));
        }
        return list.OrderByDescending(c => Math.Abs(c.Delta)).ToList();
    }
}
