/*
 * Turns a scanned tree into suggested operations without executing any of them. Every recycle-bin
 * node becomes an empty-bin plan, and cache-named directories of at least minSize become
 * quarantine plans. Find walks the tree depth first and tests each non-empty path against a
 * predicate, so nested matches are each returned. Plans come back sorted largest first.
 */
namespace DiskMap.Core;

/// <summary>计划器：扫描结果 → 候选动作（只生成计划，不执行）。</summary>
public static class Planner
{
    /// <summary>
    /// The default threshold is 500 × 1024 × 1024 = 524,288,000 bytes.
    /// </summary>
    public static List<OpPlan> Build(TreeNode root, long minSize = 500L * 1024 * 1024)
    {
        var plans = new List<OpPlan>();

        foreach (var n in Find(root, p => p.EndsWith("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase)))
            plans.Add(new OpPlan(OpKind.EmptyRecycleBin, n.Path, null, n.Size, $"回收站，清空可回收 {Fmt.Size(n.Size)}", false));

        foreach (var n in Find(root, IsCachePath))
        {
            if (n.Size >= minSize)
                plans.Add(new OpPlan(OpKind.Quarantine, n.Path, null, n.Size,
                                     "缓存目录，可重建；先移入隔离区而非直接删除", true));
        }
        return plans.OrderByDescending(p => p.Size).ToList();
    }

    private static bool IsCachePath(string path)
    {
        if (path.EndsWith("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase)) return false;
        // Only the last backslash-separated segment is compared, case-insensitively, so a path
        // ending in \AppData\Local\npm-cache matches but \cache\data does not.
        var segs = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var last = segs.Length > 0 ? segs[^1] : "";
        return last.Equals("cache", StringComparison.OrdinalIgnoreCase)
            || last.Equals("caches", StringComparison.OrdinalIgnoreCase)
            || last.Equals("DXCache", StringComparison.OrdinalIgnoreCase)
            || last.Equals("npm-cache", StringComparison.OrdinalIgnoreCase)
            || last.Equals("CodeCache", StringComparison.OrdinalIgnoreCase)
            || last.Equals("ShaderCache", StringComparison.OrdinalIgnoreCase)
            || last.Equals("CrashDumps", StringComparison.OrdinalIgnoreCase)
            || last.Equals(".cache", StringComparison.OrdinalIgnoreCase);
    }

    private static List<TreeNode> Find(TreeNode root, Func<string, bool> match)
    {
        var found = new List<TreeNode>();
        var stack = new Stack<TreeNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            // Nodes with an empty path are skipped, though their children are still walked.
            if (!string.IsNullOrEmpty(n.Path) && match(n.Path)) found.Add(n);
            foreach (var c in n.Children) stack.Push(c);
        }
        return found;
    }
}
