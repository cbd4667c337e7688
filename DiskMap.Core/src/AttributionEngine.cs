/*
 * Groups the nodes of a scanned tree by the software they belong to. Build walks the tree once,
 * top-down from the root's children, and asks AttributionIndex.Match about each node. It collects
 * the matched nodes under each software name, ignoring case, and keeps the highest confidence seen
 * for that name. The names claimed by a node's ancestors are passed down, so a node is not added
 * again under a software an ancestor already claimed, but it can still be added under a different
 * software. ApplyOverrides takes Build's result plus the user's path-to-software choices, moves
 * each chosen node under its target at confidence 1.0, and sums the totals again.
 */
namespace DiskMap.Core;

/// <summary>自动（规则 + 用户覆盖）的结果：一个软件对应哪些节点。</summary>
public sealed record SoftwareFootprint(string Software, long Size, long Files,
                                       List<TreeNode> Locations, double Confidence)
{
    public int LocationCount => Locations.Count;
}

/// <summary>
/// 归因引擎：单次自顶向下，根据祖先链判断每个节点归属。
/// 祖先已归入某软件时，后代不再重复归入同一软件；后代可被其它软件的规则另行归因。
/// </summary>
public static class AttributionEngine
{
    public static List<SoftwareFootprint> Build(TreeNode root, AttributionIndex index)
    {
        // map holds each software's matched nodes and conf holds its highest match confidence; the
        // local Walk fills both through the closure.
        var map = new Dictionary<string, List<TreeNode>>(StringComparer.OrdinalIgnoreCase);
        var conf = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // The root is never matched itself; it only supplies the parent path that Match needs for
        // name rules, and each top-level walk starts with no claimed ancestors.
        foreach (var child in root.Children)
            Walk(child, root.Path, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        var items = new List<SoftwareFootprint>();
        // Size and Files are summed over the listed nodes only; because an ancestor blocks just
        // its own software name, nodes of different software can still be nested inside each
        // other.
        foreach (var kv in map)
            items.Add(new SoftwareFootprint(kv.Key,
                                            kv.Value.Sum(n => n.Size),
                                            kv.Value.Sum(n => n.Files),
                                            kv.Value,
                                            conf.GetValueOrDefault(kv.Key)));
        return items.OrderByDescending(f => f.Size).ToList();

        void Walk(TreeNode node, string parentPath, HashSet<string> ancestors)
        {
            var own = index.Match(node, parentPath);
            string? mine = null;
            // Example: if C:\Tools\Foo was claimed by Foo, a match of C:\Tools\Foo\bin to Foo is
            // skipped, but C:\Tools\Foo\plugins\Bar matching Bar is added under Bar.
            if (own is not null && !ancestors.Contains(own.Software))
            {
                // 祖先已有同名归属时不重复计入
                if (!map.TryGetValue(own.Software, out var list))
                    map[own.Software] = list = new();
                list.Add(node);
                // A software matched once by name (0.9) and once by install prefix (1.0) ends with
                // confidence 1.0.
                conf[own.Software] = Math.Max(conf.GetValueOrDefault(own.Software), own.Confidence);
                mine = own.Software;
            }

            // A new set is built only when this node claimed a software, so sibling subtrees never
            // see each other's claims.
            var next = mine is null
                         ? ancestors
                         : new HashSet<string>(ancestors, StringComparer.OrdinalIgnoreCase) { mine };

            foreach (var child in node.Children)
                Walk(child, node.Path, next);
        }
    }

    /// <summary>
    /// 在规则归因之上应用用户覆盖：确认 / 换挂 / 标记“来源不明”。
    /// 覆盖路径必须是树中真实节点，树中没有的路径会被跳过。
    /// </summary>
    public static List<SoftwareFootprint> ApplyOverrides(
        List<SoftwareFootprint> footprints, TreeNode root,
        IReadOnlyDictionary<string, string> overrides)
    {
        // With no overrides, the input list itself is returned untouched.
        if (overrides.Count == 0) return footprints;

        // 收集树中的节点
        var nodes = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
        // The tree is walked iteratively to index every node by path, ignoring case; nodes with
        // empty paths are skipped, and on a repeated path the first node popped is kept.
        var stack = new Stack<TreeNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (!string.IsNullOrEmpty(n.Path) && !nodes.ContainsKey(n.Path))
                nodes[n.Path] = n;
            foreach (var c in n.Children)
                stack.Push(c);
        }

        // The location lists are copied, so removing nodes below does not change the caller's
        // footprints.
        var map  = footprints.ToDictionary(f => f.Software,
                                           f => f.Locations.ToList(),
                                           StringComparer.OrdinalIgnoreCase);
        var conf = footprints.ToDictionary(f => f.Software, f => f.Confidence,
                                           StringComparer.OrdinalIgnoreCase);

        foreach (var (path, soft) in overrides)
        {
            if (!nodes.TryGetValue(path, out var node)) continue; // 暂无此路径
            // The unknown marker is shown under a fixed display name, so all such paths end up in
            // one footprint.
            var target = soft == AttributionOverrides.UnknownMarker
                             ? "来源不明（你的标记）" : soft;

            // 先从原归属里摘掉该节点
            foreach (var kv in map)
                kv.Value.RemoveAll(n => string.Equals(n.Path, path, StringComparison.OrdinalIgnoreCase));

            // 再挂到目标名下
            if (!map.TryGetValue(target, out var list))
                map[target] = list = new List<TreeNode>();
            list.Add(node);
            // The whole target footprint gets confidence 1.0, even if its other nodes came from
            // rules.
            conf[target] = 1.0; // 人工确认
        }

        // Every key in map also has a conf entry, because the footprints and the targets add keys
        // to both.
        return map.Where(kv => kv.Value.Count > 0)         // 摘空了且没被重新指派的归属丢弃
                  .Select(kv => new SoftwareFootprint(kv.Key,
                                                      kv.Value.Sum(n => n.Size),
                                                      kv.Value.Sum(n => n.Files),
                                                      kv.Value,
                                                      conf[kv.Key]))
                  .OrderByDescending(f => f.Size)
                  .ToList();
    }
}
