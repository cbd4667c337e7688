/*
 * Finds sibling folders whose names reduce to the same key, as candidates for merging, without
 * hashing any content. Find first walks the whole scanned tree to map paths to sizes. It then
 * lists the on-disk child directories of each top-level scanned node and groups them by
 * Normalize's key. Groups with at least two members are kept, and folders missing from the scan
 * get size zero with SizeKnown false.
 */
namespace DiskMap.Core;

public sealed record MergeDir(string Path, string Name, long Size, bool SizeKnown);
public sealed record MergeGroup(string Parent, IReadOnlyList<MergeDir> Dirs)
{
    public long TotalSize => Dirs.Sum(d => d.Size);
}

/// <summary>
/// 重复目录合并识别：相似名目录且单层扫描（不需要全盘再扫）。
/// 不计算哈希。
/// </summary>
public static class MergeFinder
{
    public static List<MergeGroup> Find(TreeNode root)
    {
        var known = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        {
            var st = new Stack<TreeNode>();
            st.Push(root);
            while (st.Count > 0)
            {
                var n = st.Pop();
                // The map is case-insensitive, the first node visited for a path wins, and
                // zero-size nodes are left out.
                if (!string.IsNullOrEmpty(n.Path) && n.Size > 0 && !known.ContainsKey(n.Path))
                    known[n.Path] = n.Size;
                foreach (var c in n.Children) st.Push(c);
            }
        }

        var groups = new List<MergeGroup>();
        foreach (var parent in root.Children.Where(c => !string.IsNullOrEmpty(c.Path)))
        {
            var groupsByName = new Dictionary<string, List<MergeDir>>();
            // An I/O failure ends this parent's listing but keeps any directories already
            // collected.
            try
            {
                foreach (var d in Directory.EnumerateDirectories(parent.Path))
                {
                    var attrs = File.GetAttributes(d);
                    // Reparse points such as junctions are skipped.
                    if (attrs.HasFlag(FileAttributes.ReparsePoint)) continue;
                    var name = Path.GetFileName(d.TrimEnd('\\'));
                    var key = Normalize(name);
                    if (key.Length == 0) continue;
                    var has = known.TryGetValue(d, out var s);
                    if (!groupsByName.TryGetValue(key, out var list)) groupsByName[key] = list = new();
                    list.Add(new MergeDir(d, name, has ? s : 0, has));
                }
            }
            catch { }

            foreach (var kv in groupsByName.Where(kv => kv.Value.Count > 1))
            {
                // Folders with scanned sizes come first, largest first.
                var dirs = kv.Value.OrderByDescending(d => d.SizeKnown).ThenByDescending(d => d.Size).ToList();
                groups.Add(new MergeGroup(parent.Path, dirs));
            }
        }
        return groups.OrderByDescending(g => g.TotalSize).ToList();
    }

    /// <summary>
    /// Keeps only lowercased letters and digits, then drops one trailing s, so "My-Photos",
    /// "myphotos" and "My Photo" all become "myphoto".
    /// </summary>
    private static string Normalize(string name)
    {
        var sb = new System.Text.StringBuilder();
        var lower = name.ToLowerInvariant();
        foreach (var c in lower)
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        var s = sb.ToString();
        // 简单复数归一
        if (s.Length > 1 && s.EndsWith('s')) s = s[..^1];
        return s;
    }
}
