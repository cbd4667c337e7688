/*
 * Turns raw size changes into ledger entries. Each change at least two levels below C:\ that is
 * neither silent nor covered by a mute rule either becomes its own entry (|Δ| ≥ 20 MB) or is
 * pooled into a window keyed by its first two directory names. Windows whose summed Δ reaches 50
 * MB become wildcard entries. Broader entries with a kept entry beneath them are then dropped, and
 * the result is sorted by size of change.
 */
namespace DiskMap.Core;

// Filters noise out of the ledger; never changes what cleanup actually does
public static class LedgerFilter
{
    public const long SingleFileMin = 20L * 1024 * 1024;      // single |Δ| ≥ 20 MB gets its own entry
    public const long WindowMin = 50L * 1024 * 1024;           // directory window total < 50 MB excluded
    static readonly string[] Whitelist =
    {
        @"c:\windows\", @"c:\programdata\microsoft\windows defender\", @"c:\programdata\microsoft\windows\",
        @"c:\$recycle.bin", @"c:\system volume information", @"c:\pagefile.sys", @"c:\hiberfil.sys",
        @"c:\swapfile.sys", @"c:\users\all users\", @"c:\programdata\package cache\"
    };

    public static bool IsSilent(string path)
    {
        // Include-before-clean is the caller's job; this only answers "should this count into the ledger"
        string p = path.TrimEnd('\\').ToLowerInvariant() + "\\";
        // The trailing backslash added above lets a whitelisted folder itself match, e.g.
        // "C:\Windows" becomes "c:\windows\".
        if (Whitelist.Any(w => p.StartsWith(w, StringComparison.OrdinalIgnoreCase))) return true;
        if (p.Contains(@"\appdata\local\temp\")) return true;
        if (p.Contains("diskmapquarantine")) return true;
        if (p.Contains(@"\appdata\local\diskmap\")) return true;
        if (p.Contains(@"\appdata\local\microsoft\windows\inetcache\")) return true;
        return false;
    }

    public static bool MatchesRule(string path, IReadOnlyList<LedgerRule> rules) =>
        rules.Any(r => path.StartsWith(r.Prefix, StringComparison.OrdinalIgnoreCase));

    // uses AttributionIndex.IsInstallContainer for the install check
    public static string Classify(string path)
    {
        string full = path.ToLowerInvariant();
        // System is tested before install, so nothing under C:\Windows or ProgramData\Microsoft is
        // classed as install.
        if (full.StartsWith(@"c:\windows") || full.StartsWith(@"c:\programdata\microsoft")) return "system";
        if (AttributionIndex.IsInstallContainer(Path.GetDirectoryName(path.TrimEnd('\\')) ?? "")) return "install";
        if (full.StartsWith(@"c:\users\")) return "user";
        return "unknown";
    }

    public static List<LedgerEntry> Build(IEnumerable<Change> changes, DateTime at, IReadOnlyList<LedgerRule>? rules = null)
    {
        rules ??= Array.Empty<LedgerRule>();
        var entries = new List<LedgerEntry>();
        var windows = new Dictionary<string, List<Change>>(StringComparer.OrdinalIgnoreCase);  // "Users\XXX" → same-window items
        foreach (var c in changes)
        {
            if (string.IsNullOrEmpty(c.Path) || c.Path.Length <= 3) continue;
            var segs = c.Path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // Needs at least three segments: "C:\Users" is skipped, while "C:\Users\bob" is kept.
            if (segs.Length <= 2 || !c.Path.StartsWith(@"C:\", StringComparison.OrdinalIgnoreCase)) continue;
            if (IsSilent(c.Path) || MatchesRule(c.Path, rules)) continue;   // long tail silently folded
            if (Math.Abs(c.Delta) >= SingleFileMin) { entries.Add(new LedgerEntry(at, c.Path, c.Delta, 1, Classify(c.Path), "snapshot", "pending")); continue; }
            // For "C:\Users\bob\a.txt" the segments are C:, Users, bob, a.txt, so the key is
            // "Users\bob".
            var key = string.Join('\\', segs.Skip(1).Take(2));   // Users\XXX
            if (!windows.TryGetValue(key, out var l)) windows[key] = l = new();
            l.Add(c);
        }
        foreach (var (root, items) in windows)
        {
            // The sum is signed, so +40 MB and −30 MB in one window net 10 MB and the window is
            // excluded.
            long w = items.Sum(c => c.Delta);
            if (Math.Abs(w) >= WindowMin)
                entries.Add(new LedgerEntry(at, @"C:\" + root + @"\*", w, items.Count, Classify(@"C:\" + root + @"\"), "snapshot", "pending"));
        }
        var res = new List<LedgerEntry>();
        // Longest paths come first, so "C:\Users\bob\big.iso" is kept before the window
        // "C:\Users\bob\*" is tested, and that window is then dropped.
        foreach (var e in entries.OrderByDescending(x => x.Path.Length))
        {
            // skip an entry when an already kept, longer entry lies beneath it
            var self = e.Path.TrimEnd('*').TrimEnd('\\');   // a window "C:\Users\bob\*" tests as "C:\Users\bob"
            if (!res.Any(k => k.Path.TrimEnd('*').StartsWith(self + @"\", StringComparison.OrdinalIgnoreCase)))
                res.Add(e);
        }
        // Absolute value ranks a large shrink alongside a large growth.
        return res.OrderByDescending(e => Math.Abs(e.Delta)).ToList();
    }
}
