using System.Text.Json;

namespace DiskMap.Core;

// Per-day action ledger: snapshot Δ → upsert entries per day file, report by day.
public sealed record LedgerDay(DateOnly Day, long Net, int Pending, int Reviewed, int Muted, int Count);

// Mute rules live beside the ledger.
public sealed record LedgerRule(string Prefix, string Label, DateTime CreatedAt);
/// <summary>
/// Status changes are only ever appended as events; StatusMap replays them, and nothing here
/// rewrites earlier ones.
/// </summary>
public sealed record LedgerStatusEvent(DateTime At, string Day, string Path, string Status);

public static class LedgerStore
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap", "ledger");

    public static string DayFile(DateOnly day) => Path.Combine(Dir, day.ToString("yyyy-MM-dd") + ".jsonl");

    static string StatusFile => Path.Combine(Dir, "status.jsonl");
    static string RulesFile => Path.Combine(Dir, "rules.json");

    /// <summary>
    /// Case-insensitive names apply only when reading; writes use the serializer defaults.
    /// </summary>
    static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    public static void Upsert(LedgerEntry e)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // The day file comes from the date part of e.At as given, with no time-zone
            // conversion.
            var day = DateOnly.FromDateTime(e.At);
            // A day file that can't be read throws here and is left as it is.
            var list = LoadDay(day, forWrite: true);
            // upsert by path: same day, same path accumulates Δ and keeps the larger file count
            var idx = list.FindIndex(x => string.Equals(x.Path, e.Path, StringComparison.OrdinalIgnoreCase));
            // A repeat path on the same day takes the newer time and sums the deltas: +30 MB then
            // -10 MB gives +20 MB.
            if (idx >= 0) list[idx] = list[idx] with { At = e.At, Delta = list[idx].Delta + e.Delta, Files = Math.Max(list[idx].Files, e.Files) };
            else list.Add(e);
            var file = DayFile(day);
            // Write the whole day to a temp file, then replace the day file, so a failed write
            // leaves the previous file as it was.
            var tmp = file + ".tmp";
            File.WriteAllLines(tmp, list.Select(x => JsonSerializer.Serialize(x)));
            File.Move(tmp, file, true);
        }
        catch { /* non-critical: ledger writing failure must not block cleanup/quarantine */ }
    }

    public static List<LedgerEntry> LoadDay(DateOnly day, bool forWrite = false)
    {
        try
        {
            var file = DayFile(day);
            // A missing day file means an empty day, not an error.
            if (!File.Exists(file)) return new List<LedgerEntry>();
            var list = new List<LedgerEntry>();
            // A malformed line, e.g. from an interrupted write, is skipped; the rest still count.
            foreach (var line in File.ReadAllLines(file))
                if (!string.IsNullOrWhiteSpace(line)) { LedgerEntry? x; try { x = JsonSerializer.Deserialize<LedgerEntry>(line, Opts); } catch (JsonException) { continue; } if (x != null) list.Add(x); }
            return list;
        }
        catch when (!forWrite) { return new List<LedgerEntry>(); }
    }

    // All existing ledger days (for range queries), newest first
    public static List<DateOnly> Days()
    {
        try
        {
            if (!Directory.Exists(Dir)) return new List<DateOnly>();
            return Directory.EnumerateFiles(Dir, "*.jsonl")
                .Where(f => !f.EndsWith("status.jsonl", StringComparison.OrdinalIgnoreCase))
                .Select(f => DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyy-MM-dd", out var d) ? d : (DateOnly?)null)
                .Where(d => d.HasValue).Select(d => d.Value)
                .OrderByDescending(d => d).ToList();
        }
        catch { return new List<DateOnly>(); }
    }

    public static void SetStatus(DateOnly day, string path, string status)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var evt = new LedgerStatusEvent(DateTime.Now, day.ToString("yyyy-MM-dd"), path, status);
            // One JSON object per line, matching what StatusMap reads back.
            File.AppendAllText(StatusFile, JsonSerializer.Serialize(evt) + Environment.NewLine);
        }
        catch { /* non-critical */ }
    }

    public static Dictionary<string, string> StatusMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(StatusFile)) return map;
            foreach (var line in File.ReadAllLines(StatusFile))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                LedgerStatusEvent? x;
                try { x = JsonSerializer.Deserialize<LedgerStatusEvent>(line, Opts); } catch (JsonException) { continue; }
                // Later lines overwrite earlier ones, so the newest event for a path wins whatever
                // day it names.
                if (x != null) map[x.Path] = x.Status;
            }
        }
        catch { /* a corrupted line is skipped above; an unreadable file keeps what was read so far, never affects main flow */ }
        return map;
    }

    public static List<LedgerRule> Rules(bool forWrite = false)
    {
        try { return File.Exists(RulesFile) ? JsonSerializer.Deserialize<List<LedgerRule>>(File.ReadAllText(RulesFile), Opts) ?? new() : new(); }
        // AddRule passes forWrite, so a rules file it can't read throws instead of being overwritten.
        catch when (!forWrite) { return new(); }
    }

    public static void AddRule(string prefix, string label)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var rules = Rules(forWrite: true);
            // A prefix that already exists, in any letter case, is kept with its original label,
            // and the new one is dropped.
            if (rules.Any(r => string.Equals(r.Prefix, prefix, StringComparison.OrdinalIgnoreCase))) return;
            rules.Add(new LedgerRule(prefix, label, DateTime.Now));
            File.WriteAllText(RulesFile, JsonSerializer.Serialize(rules, Opts));
        }
        catch { /* non-critical */ }
    }

    public static LedgerDay Summarize(DateOnly day)
    {
        var list = LoadDay(day);
        var statuses = StatusMap();
        long net = list.Sum(e => e.Delta);
        int pend = 0, rev = 0, mut = 0;
        foreach (var e in list)
        {
            // A status from the event log overrides the status stored with the entry.
            var s = statuses.TryGetValue(e.Path, out var logged) ? logged : e.Status;
            // "allowed" counts as muted. Any status other than "pending" or "allowed" counts as
            // reviewed.
            if (s == "pending") pend++; else if (s == "allowed") mut++; else rev++;
        }
        return new LedgerDay(day, net, pend, rev, mut, list.Count);
    }
}
