/*
 * Holds the evidence that AttributionEngine matches nodes against: install directories, plus names
 * keyed by their normalized form. Match tries the directory prefixes first. The deepest registered
 * directory that equals the node's path, or contains it at a backslash boundary, wins with
 * confidence 1.0. Only when no prefix applies, and the node's parent is an AppData Local, Roaming
 * or LocalLow folder or an install container, is the node's normalized name looked up, giving 0.9.
 * Generic and container names are refused when registering, and the first entry registered for a
 * prefix or key is the one kept.
 */
using System.Text;

namespace DiskMap.Core;

/// <summary>一次归属判定的结果。</summary>
public sealed record Attribution(string Software, string Evidence, double Confidence);

/// <summary>
/// 归因证据索引。沿软件自己的足迹：
///   ① 卸载/包管理器安装目录 —— 路径前缀，区分大小写不敏感
///   ② 发布商名
///   ③ 软件名 —— 仅用于 AppData/Local/LocalLow/Roaming 或常见安装容器下“恰好同名”的目录
/// </summary>
public sealed class AttributionIndex
{
    /// <summary>
    /// Match scans this list in full for each node.
    /// </summary>
    private readonly List<(string Prefix, string Software, string Evidence)> _prefixes = new();
    /// <summary>
    /// Keys are already Normalize output, so ordinal comparison is enough.
    /// </summary>
    private readonly Dictionary<string, (string Software, string Evidence)> _names =
        new(StringComparer.Ordinal);

    private static readonly HashSet<string> GenericNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "temp", "tmp", "cache", "caches", "logs", "log", "crashdumps", "crashrpt",
        "backup", "backups", "desktop", "documents", "downloads", "pictures", "videos", "music",
        "local", "roaming", "locallow", "common", "common files", "shared", "data", "config",
        "settings", "bin", "output", "input", "microsoft", "microsoft corporation",
        "windows", "google", "intel"
    };

    /// <summary>归一化：去空白/减号，只保留字母数字，小写。用于名称对比。</summary>
    public static string Normalize(string s)
    {
        // Example: "Foo-Bar 2" becomes "foobar2"; null or blank input gives "". Letters outside
        // ASCII are kept.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new StringBuilder(s.Length);
        var lower = s.ToLowerInvariant();
        foreach (var ch in lower)
        {
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
        }
        return sb.ToString();
    }

    // -------------------------------------------------------------------------

    // 这类名字只承载“多软件放一起”，不能算一个绑定容器；
    // 它们也不能作为名称/发布商证据（否则就反过来错归到该产品的所有目录）。
    private static readonly HashSet<string> ContainerDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "software", "softwares", "apps", "app", "programs", "program files",
        "program files (x86)", "tools", "games", "projects", "downloads",
        "utilities", "portable", "green", "programdata"
    };

    /// <summary>
    /// Strips every trailing separator, so "D:\Apps\\" becomes "D:\Apps".
    /// </summary>
    private static string TrimEnd(string p) => p.TrimEnd('\\', '/');

    public void AddInstallLocation(string path, string software, string evidence)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var p = TrimEnd(path);
        // Very short trimmed paths such as a bare drive "C:" are refused as prefixes.
        if (p.Length < 6) return;

        // Example: "D:\Program Files\" trims to "D:\Program Files", whose leaf "Program Files" is
        // a container and is refused.
        var leaf = p.Split('\\', '/')[^1];
        if (ContainerDirs.Contains(leaf)) return;

        // Duplicates are compared ignoring case, so the software registered first keeps the
        // prefix.
        if (!_prefixes.Any(x => x.Prefix.Equals(p, StringComparison.OrdinalIgnoreCase)))
            _prefixes.Add((p, software, evidence));
    }

    public void AddPublisher(string publisher, string evidence)
    {
        if (string.IsNullOrWhiteSpace(publisher)) return;
        // A publisher is registered as its own software name.
        AddName(publisher.Trim(), publisher.Trim(), evidence);
    }

    public void AddName(string name, string software, string evidence)
    {
        // Only the whole trimmed name is checked here; then the normalized key needs at least 3
        // letters or digits, so "QQ" is dropped.
        if (GenericNames.Contains(name.Trim())) return;
        var key = Normalize(name);
        if (key.Length < 3) return;

        // An existing key is never overwritten, so the first software registered wins.
        if (!_names.ContainsKey(key))
            _names[key] = (software, evidence);

        // 名称拆分为单词后也作为证据
        foreach (var part in name.Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var pk = Normalize(part);
            if (pk.Length >= 3 && !GenericNames.Contains(part) && !ContainerDirs.Contains(part)
                && !_names.ContainsKey(pk))
                _names[pk] = (software, evidence + " · 名称片段");
        }
    }

    /// <summary>父路径是否 AppData 数据区（目录名需与软件名一致才算）。</summary>
    private static bool IsDataRoot(string? parentPath)
    {
        if (string.IsNullOrEmpty(parentPath)) return false;
        // The parent path must end exactly with one of these folders, so only direct children of
        // the data folders qualify.
        return parentPath.EndsWith(@"\AppData\Local", StringComparison.OrdinalIgnoreCase)
            || parentPath.EndsWith(@"\AppData\Roaming", StringComparison.OrdinalIgnoreCase)
            || parentPath.EndsWith(@"\AppData\LocalLow", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 名称匹配的合法场所：数据区（名称须一致）或常见安装容器（名称一致即可——
    /// 这条就是便携版“直接摆在 Software 下”的归因依据）。
    /// </summary>
    public static bool IsCandidateParent(string? parentPath) =>
        IsDataRoot(parentPath) || IsInstallRoot(parentPath);

    /// <summary>父路径是否常见安装容器。</summary>
    public static bool IsInstallContainer(string? parentPath) => IsInstallRoot(parentPath);

    private static bool IsInstallRoot(string? parentPath)
    {
        if (string.IsNullOrEmpty(parentPath)) return false;
        // A winget packages folder anywhere in the parent path counts as a container.
        if (parentPath.Contains(@"\Microsoft\WinGet\Packages", StringComparison.OrdinalIgnoreCase))
            return true;                              // winget 安装位（任意用户）
        // Example: a parent path of "D:\Software\" gives the leaf "Software", which is a
        // container.
        var leafParent = parentPath.TrimEnd('\\', '/').Split('\\', '/')[^1];
        return ContainerDirs.Contains(leafParent);
    }

    // -------------------------------------------------------------------------

    public Attribution? Match(TreeNode node, string parentPath)
    {
        // Nodes without a path never match.
        if (string.IsNullOrEmpty(node.Path)) return null;

        // ① 安装位置：取最深（字面最长）前缀——
        // **节点天然属于它路径的最深匹配安装位**，与名称完全无关。
        string? prefixSoft = null, prefixEvi = null;
        var prefixLen = 0;
        foreach (var (prefix, soft, evi) in _prefixes)
        {
            if (!node.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // The boundary check stops the prefix "C:\App" from matching "C:\Apple".
            if (node.Path.Length != prefix.Length && node.Path[prefix.Length] != '\\') continue;
            // A longer prefix replaces the current hit; between prefixes of equal length, the
            // first one in the list stays.
            if (prefixSoft is not null && prefix.Length <= prefixLen) continue;
            prefixSoft = soft;
            prefixEvi = evi;
            prefixLen = prefix.Length;
        }
        // A prefix hit returns at once, so name evidence is never consulted for that node.
        if (prefixSoft is not null)
            return new Attribution(prefixSoft, prefixEvi ?? "", 1.0);

        // ② 数据区或安装容器下的目录名 == 软件名
        if (IsDataRoot(parentPath) || IsInstallRoot(parentPath))
        {
            // Example: a folder "Foo-Bar" under "...\AppData\Roaming" is looked up as "foobar",
            // which can also hit a name fragment.
            var key = Normalize(node.Name);
            if (_names.TryGetValue(key, out var hit))
                return new Attribution(hit.Software, hit.Evidence, 0.9);
        }

        return null;
    }

    /// <summary>索引条目数量（用于显示）。</summary>
    public int PrefixCount => _prefixes.Count;
    /// <summary>
    /// The count includes the fragment entries added by AddName.
    /// </summary>
    public int NameCount   => _names.Count;
}
