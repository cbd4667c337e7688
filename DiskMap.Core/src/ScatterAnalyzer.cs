/*
 * Measures how scattered each application's install is by keeping, per software footprint, only
 * the locations that IsInstallPath accepts and counting them. Build drops blank and non-install
 * paths, removes duplicates case-insensitively after trimming trailing backslashes, and sorts each
 * app's locations largest first. It then totals all kept locations into a ScatterReport.
 * IsInstallPath rejects data and content areas and container folders before accepting a path.
 * Siblings relies on Norm to decide whether an app's locations are the same path apart from case,
 * the x86 folder name or doubled backslashes.
 */
namespace DiskMap.Core;

/// <summary>散落度的实体：一个应用的*安装本体*分散在几个节点。</summary>
/// <param name="Software">应用名。</param>
/// <param name="Size">各处之和（展示用；跨应用会重复计数，不可当可释放）。</param>
/// <param name="Install">安装本体的节点（已剔除从属与服务/数据缓存）。</param>
/// <param name="SameVendorSiblings">这几处是否都是同一供应商/游戏目录下的兄弟项。</param>
public sealed record ScatterApp(string Software, long Size, List<ScatterLocation> Install, bool SameVendorSiblings);

/// <summary>散落度全貌报告。</summary>
public sealed record ScatterReport(
    int Apps,               // 应用总数
    int Locations,          // 各应用安装本体的节点总数
    int Scattered,          // 其中散落在 ≥ 2 处的应用数
    double Scale,           // 散落度 = 额外处数 ÷ 应用数（0=全聚在一处）
    List<ScatterApp> Top)
{
    public string Metric =>
        $"{Scattered} 个散落 · 平均 {Avg:0.00} 处 · 散落度 {Scale:0.00}";
    /// <summary>
    /// With zero apps this returns 0 instead of dividing by zero. For example, 7 locations over 3
    /// apps gives 2.33.
    /// </summary>
    public double Avg => Apps == 0 ? 0 : (double)Locations / Apps;
}

/// <summary>
/// 散落度：一款应用是「聚在一处」还是「散在几个地方」。
/// 这回答的是卷视图给不出的问题——在大盘上分类看不出结构，聚焦到单个软件才看得出。
/// 度量的是结构事实（它分散在几处），不下"该不该清理"的判断。
/// </summary>
public static class ScatterAnalyzer
{
    // 内容/数据目录：整个地点都不是某款应用的允许，无论该款应用是否识别。
    private static readonly string[] ContentMarkers =
        { @"\steamapps\", @"\steamlibrary\", @"\epic games\", @"\gog games\",
          @"\games\steamlibrary\", @"\battle.net\games\", @"\origin games\",
          @"\ea games\" };

    // Windows 数据区标记：用户/系统数据位置，
    // 假设它们是一款应用的"安装处"会系统性地膨胀散落度统计。
    private static readonly string[] DataMarkers =
        { @"\appdata\", @"\users\", @"\windows\", @"\programdata\",
          @"\$recycle.bin\", @"\system volume information\" };

    // 容器目录名：存储组织结构的文件夹，不是任何单款应用的安装根。
    // 盘符直接子目录（如 E:\games、D:\software）也视为容器。
    private static readonly HashSet<string> ContainerLeaves = new(StringComparer.OrdinalIgnoreCase)
    {
        "program files", "program files (x86)", "games", "software", "softwares",
        "apps", "windowsapps", "common files", "modifiablewindowsapps", "tencent",
        "steam", "steamlibrary",
    };

    /// <summary>
    /// Apps left with no accepted location are omitted entirely, so they count toward neither Apps
    /// nor Scale.
    /// </summary>
    public static ScatterReport Build(IEnumerable<SoftwareFootprint> footprints, int top = 15)
    {
        var apps = new List<ScatterApp>();
        var locations = 0;
        foreach (var fp in footprints)
        {
            var locs = new List<ScatterLocation>();
            // Case-insensitive set of trimmed paths, so "D:\Foo\" and "d:\foo" count as one
            // location and the first size seen is kept.
            var dir = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in fp.Locations)
            {
                if (string.IsNullOrWhiteSpace(n.Path)) continue;
                if (!IsInstallPath(n.Path)) continue;
                var full = n.Path.TrimEnd('\\');
                if (dir.Add(full)) locs.Add(new ScatterLocation(full, n.Size));
            }
            if (locs.Count == 0) continue;
            // Largest first, so Siblings compares every location against the biggest one.
            locs.Sort((a, b) => b.Size.CompareTo(a.Size));
            locations += locs.Count;
            apps.Add(new ScatterApp(fp.Software, locs.Sum(l => l.Size), locs, Siblings(locs)));
        }
        // Scale counts extra locations per app: apps with 1, 2 and 4 locations give (7 − 3) / 3 =
        // 1.33. Top is ordered by location count, then by combined size.
        return new ScatterReport(
            apps.Count,
            locations,
            apps.Count(a => a.Install.Count >= 2),
            apps.Count == 0 ? 0 : (double)(locations - apps.Count) / apps.Count,
            [.. apps.OrderByDescending(a => a.Install.Count).ThenByDescending(a => a.Size)
                .Take(top)]);
    }

    /// <summary>判断路径是否为某款应用的安装处（非数据/配置/容器）。</summary>
    public static bool IsInstallPath(string path)
    {
        // Wraps the lowered path in single backslashes so markers match whole segments at either
        // end, e.g. "C:\Windows" becomes "\c:\windows\", which matches "\windows\".
        var lower = "\\" + path.Trim().TrimEnd('\\').ToLowerInvariant().TrimStart('\\') + "\\";
        foreach (var m in DataMarkers)
            if (lower.Contains(m)) return false;
        foreach (var m in ContentMarkers)
            if (lower.Contains(m)) return false;
        // The leaf keeps its original case, and ContainerLeaves ignores case when it compares.
        var leaf = path.TrimEnd('\\').Split('\\')[^1];
        if (ContainerLeaves.Contains(leaf)) return false;
        // 位于 Program Files、Program Files (x86) 之下
        if (lower.Contains("\\program files\\") || lower.Contains("\\program files (x86)\\"))
            return true;
        // 盘符直接子目录且非容器 → 自定义安装根（如 D:\MyTool）
        if (path.Length >= 4 && path[1] == ':' && path[2] == '\\' && !path[3..].TrimEnd('\\').Contains('\\'))
            return true;
        // 显式安装/游戏类分区
        return lower.Contains("\\games\\") || lower.Contains("\\software\\")
            || lower.Contains("\\softwares\\");
    }

    private static bool Siblings(List<ScatterLocation> locs)
    {
        if (locs.Count < 2) return false;
        var first = Norm(locs[0].Path);
        return locs.All(l => Norm(l.Path) == first);
    }

    /// <summary>
    /// Folds case, "program files (x86)" into "program files" and doubled backslashes, so
    /// "C:\Program Files\X" and "C:\Program Files (x86)\X" compare equal.
    /// </summary>
    internal static string Norm(string p) => p.ToLowerInvariant()
        .Replace("program files (x86)", "program files")
        .Replace(@"\\", @"\");
}
