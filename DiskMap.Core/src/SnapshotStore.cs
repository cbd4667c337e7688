/*
 * Saves and reloads scan snapshots, each a flat map from path to size and file count plus its
 * time, stored as one JSON file per snapshot under the local application data history folder.
 * Flatten turns a scanned tree into that map, and TryAppend writes it and prunes older files.
 * Histories, Previous and Load read snapshots back newest first, and read failures give empty or
 * null results instead of exceptions.
 */
using System.IO;
using System.Text.Json;

namespace DiskMap.Core;

/// <summary>快照的持久化:每次扫描展平成 path → { size, files } 的平映射,连同 taken 存成一个 JSON 文件。
/// 历史默认保留 20 份;每个文件独立读写,读不出的文件只被跳过。</summary>
public static class SnapshotStore
{
    public static string Dir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "DiskMap", "history");
    static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>把一次扫描展平成可存的快照。</summary>
    public static Snapshot Flatten(TreeNode root)
    {
        // Keys compare case-insensitively, so paths differing only in letter case share one entry,
        // and the last one popped wins.
        var dict = new Dictionary<string, NodeStat>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<TreeNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            // Nodes with an empty path or zero size are left out, so Differ sees a folder that
            // shrank to zero bytes as Removed.
            if (!string.IsNullOrEmpty(n.Path) && n.Size > 0) dict[n.Path] = new NodeStat(n.Size, n.Files);
            foreach (var c in n.Children) stack.Push(c);
        }
        return new Snapshot(DateTime.Now, dict);
    }

    public static string? LastWriteError { get; private set; }

    /// <summary>写成功则截断历史。写失败不影响当前报告,但历史会留缺口。</summary>
    public static bool TryAppend(Snapshot snap, int keep = 20)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Names have one-second resolution, so two snapshots taken within the same second
            // write the same file and the later one replaces the earlier.
            var name = snap.Taken.ToString("yyyyMMdd-HHmmss") + ".json";
            File.WriteAllText(Path.Combine(Dir, name), JsonSerializer.Serialize(snap, Opts));
            LastWriteError = null;
            // Histories lists newest first, so skipping keep entries leaves only the oldest files
            // to delete. A failed delete is ignored and retried on a later append.
            foreach (var (f, _) in Histories().Skip(keep))
                try { File.Delete(f); } catch { }
            return true;
        }
        catch (Exception ex) { LastWriteError = ex.GetType().Name + ": " + ex.Message; return false; }
    }
    public static void Append(Snapshot snap, int keep = 20) => TryAppend(snap, keep);

    /// <summary>全部历史,新→旧(按文件名)。</summary>
    public static List<(string file, DateTime taken)> Histories()
    {
        try
        {
            if (!Directory.Exists(Dir)) return new();
            return Directory.EnumerateFiles(Dir, "*.json")
                .OrderByDescending(f => f)                       // 文件名以时间戳开头,字典序即时间序
                .Select(f => (f, taken: File.GetLastWriteTime(f)))
                .ToList();
        }
        catch { return new(); }
    }

    /// <summary>最近一次可读的历史快照。</summary>
    public static Snapshot? Previous()
    {
        // Walks from newest to oldest and returns the first file that loads with entries, so a
        // corrupt latest file falls back to the one before it.
        foreach (var (f, _) in Histories())
        {
            var x = Load(f);
            if (x != null) return x;
        }
        return null;
    }

    public static Snapshot? Load(string file)
    {
        try
        {
            var s = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(file), Opts);
            // An empty entry map is treated the same as an unreadable file.
            return s is { Entries.Count: > 0 } ? s : null;
        }
        catch { return null; }
    }
}
