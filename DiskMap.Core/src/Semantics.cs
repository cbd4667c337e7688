using System.Text.RegularExpressions;

namespace DiskMap.Core;

/// <summary>
/// 名字语义：路径按名字归桶（系统/软件/用户/游戏/临时/回收站/代码/个人资料/其他）。
/// 色相承载语义——桶即原型。
/// </summary>
public static class Semantics
{
    /// <summary>
    /// The first matching rule wins. The first three match whole names only; the rest match
    /// substrings, except "ea", which must stand as a word. "documents" is therefore user, never
    /// personal, and "gamecache" is game, not temp.
    /// </summary>
    private static readonly (Regex Pattern, string Kind)[] Rules =
    {
        (Rx(@"^(windows|winsxs|system32|syswow64|programdata|system volume information|perflogs|recovery)$"), "system"),
        (Rx(@"^(program files|program files \(x86\)|windowsapps|common files|package cache|installer|softwares?|apps?|programs?)$"), "program"),
        (Rx(@"^(users|appdata|local|roaming|locallow|public|desktop|documents|contacts|links|searches)$"), "user"),
        (Rx(@"(games?|steam|steamlibrary|wegame|epic|uplay|\bea\b|tencent|tslgame|pubg)"), "game"),
        (Rx(@"(temp|tmp|cache|caches|logs|log|\.pnpm-store|npm-cache|qycache|symbols|onedrivetemp|_mei|crash|dumps)"), "temp"),
        (Rx(@"(\$recycle\.bin|\$recycler)"), "trash"),
        (Rx(@"(project|projects|dev|devtools|workspace|workspaces|code|src|git|svn|repo|node_modules|venv|\.venv|lib|bin)"), "code"),
        (Rx(@"(personal|pictures|photos|videos|music|downloads|documents|backup|backups|archive|movies|相机|照片)"), "personal"),
    };

    private static Regex Rx(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>按名字判桶；无规则命中则返回 null（由父节带下）。</summary>
    public static string? Classify(string name)
    {
        foreach (var (pattern, kind) in Rules)
            if (pattern.IsMatch(name)) return kind;
        return null;
    }

    /// <summary>自上而下染色；命名优先，继承其次。</summary>
    public static void Paint(TreeNode node, string? parentKind = null)
    {
        // A root that matches no rule and has no parent becomes "other".
        node.Kind = Classify(node.Name) ?? parentKind ?? "other";
        foreach (var child in node.Children)
            Paint(child, node.Kind);
    }

    /// <summary>
    /// “主导语义”着色：一个空间块的颜色 = 它里面占字节最多的语义桶。
    /// 这样合法的碎片（user 里的 program/code/系统遗留）就保留了自己的颜色，
    /// 只有一个节点“语义疑问大”才会变色——疑点外显。原始 Kind 仍给文件列表的提示用。
    /// </summary>
    public static void AssignDisplayKinds(TreeNode node)
    {
        // Only leaf sizes are summed. An inner node's own Kind adds no bytes to its parent's
        // tally.
        Dictionary<string, long> Dominant(TreeNode n)
        {
            var map = new Dictionary<string, long>();
            if (n.Children.Count == 0) { n.DisplayKind = n.Kind; map[n.Kind] = n.Size; return map; }
            foreach (var c in n.Children)
                foreach (var (k, v) in Dominant(c))
                    map[k] = map.GetValueOrDefault(k) + v;
            string best = "other"; long big = -1;
            // Only a strictly larger total replaces the current best, so on a tie the bucket
            // enumerated first is kept.
            foreach (var (k, v) in map) if (v > big) { big = v; best = k; }
            n.DisplayKind = best;
            return map;
        }
        Dominant(node);
    }
}
