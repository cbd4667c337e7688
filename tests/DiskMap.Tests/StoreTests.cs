using DiskMap.Core;

namespace DiskMap.Tests;

/// <summary>Ledger and reminders: what a scan records and what the panels read back.</summary>
public class StoreTests
{
    const long MB = 1L << 20;
    static Change Ch(string path, long delta) => new(path, path.Split('\\')[^1], delta >= 0 ? ChangeKind.Grew : ChangeKind.Decreased, delta, 0);

    [Fact]
    public void LedgerRecordsSummarizesAndMutes()
    {
        var day = new DateTime(2026, 3, 4, 10, 0, 0);
        var changes = new[]
        {
            Ch(@"C:\Tools\Big", 300 * MB),                   // its own entry
            Ch(@"C:\Users\bob\a", 15 * MB), Ch(@"C:\Users\bob\b", 19 * MB), Ch(@"C:\Users\bob\c", 19 * MB),   // under 20 MB each: one window
            Ch(@"C:\Windows\Temp\x", 900 * MB),              // always silent
            Ch(@"D:\Games\y", 900 * MB),                     // only C: is ledgered
            Ch(@"C:\Users\amy\c", 10 * MB),                  // window under 50 MB: dropped
        };

        var entries = LedgerFilter.Build(changes, day);
        Assert.Equal(new[] { (@"C:\Tools\Big", 300 * MB), (@"C:\Users\bob\*", 53 * MB) }, entries.Select(e => (e.Path, e.Delta)));
        foreach (var e in entries) LedgerStore.Upsert(e);
        File.AppendAllText(LedgerStore.DayFile(DateOnly.FromDateTime(day)), "{\"At\":\"2026-03\n");   // a line cut off mid-write is skipped
        LedgerStore.Upsert(entries[0] with { Delta = -100 * MB });     // same day, same path: deltas add up

        var d = DateOnly.FromDateTime(day);
        Assert.Equal(200 * MB, LedgerStore.LoadDay(d).Single(e => e.Path == @"C:\Tools\Big").Delta);
        using (new FileStream(LedgerStore.DayFile(d), FileMode.Open, FileAccess.Read, FileShare.None))
            LedgerStore.Upsert(entries[0]);                                // a locked day file is left as it is
        var sum = LedgerStore.Summarize(d);
        Assert.Equal((253 * MB, 2, 0, 0, 2), (sum.Net, sum.Pending, sum.Reviewed, sum.Muted, sum.Count));
        Assert.Contains(d, LedgerStore.Days());

        LedgerStore.SetStatus(d, @"C:\Tools\Big", "ack");
        File.AppendAllText(Path.Combine(LedgerStore.Dir, "status.jsonl"), "{\"At\":\n");
        LedgerStore.SetStatus(d, @"C:\Users\bob\*", "pending");
        LedgerStore.SetStatus(d, @"C:\Users\bob\*", "allowed");           // the newest event wins
        Assert.Equal("allowed", LedgerStore.StatusMap()[@"C:\Users\bob\*"]);
        var s = LedgerStore.Summarize(d);
        Assert.Equal((0, 1, 1), (s.Pending, s.Reviewed, s.Muted));

        LedgerStore.AddRule(@"C:\Tools\", "Big");
        LedgerStore.AddRule(@"c:\tools\", "again");                       // same prefix in another case is not added
        Assert.Equal("Big", Assert.Single(LedgerStore.Rules()).Label);
        Assert.DoesNotContain(LedgerFilter.Build(changes, day, LedgerStore.Rules()), e => e.Path.StartsWith(@"C:\Tools\"));
        var rulesFile = Path.Combine(LedgerStore.Dir, "rules.json");
        File.WriteAllText(rulesFile, File.ReadAllText(rulesFile)[..^3]);   // cut off mid-write: left alone, not overwritten
        var cut = File.ReadAllText(rulesFile);
        LedgerStore.AddRule(@"C:\Other\", "Other");
        Assert.Equal(cut, File.ReadAllText(rulesFile));
    }

    [Fact]
    public void LedgerKeepsTheDeeperEntryAndClassifies()
    {
        var entries = LedgerFilter.Build(new[] { Ch(@"C:\Data\A", 100 * MB), Ch(@"C:\Data\A\Sub", 60 * MB) }, DateTime.Now);
        Assert.Equal(@"C:\Data\A\Sub", Assert.Single(entries).Path);
        Assert.Equal("system", LedgerFilter.Classify(@"C:\Windows\System32"));
        Assert.Equal("user", LedgerFilter.Classify(@"C:\Users\bob"));
        Assert.True(LedgerFilter.IsSilent(@"C:\Users\bob\AppData\Local\Temp\x"));
    }

    [Fact]
    public void RemindersAddDedupeReadClearAndPrune()
    {
        foreach (var f in Directory.Exists(ReminderStore.Dir) ? Directory.GetFiles(ReminderStore.Dir) : []) File.Delete(f);
        var now = DateTime.Now;
        ReminderStore.Add(new Reminder(now, ReminderLevel.Danger, "磁盘快满了", "C: 只剩 5 GB", ReminderAction.OpenClean, "", "disk-low"));
        File.AppendAllText(Path.Combine(ReminderStore.Dir, "reminders.jsonl"), "{\"At\":\n");   // a line cut off mid-write is skipped
        ReminderStore.Add(new Reminder(now, ReminderLevel.Info, "扫描完成", ""));
        ReminderStore.Add(new Reminder(now.AddDays(-40), ReminderLevel.Observe, "旧观察", ""));

        Assert.True(ReminderStore.SeenRecently("DISK-LOW", TimeSpan.FromHours(12)));
        Assert.False(ReminderStore.SeenRecently("disk-low", TimeSpan.FromMinutes(-1)));  // outside the window
        Assert.False(ReminderStore.SeenRecently("", TimeSpan.FromDays(1)));    // keyless reminders never dedupe
        var danger = ReminderStore.Load()[0];
        Assert.Equal((ReminderLevel.Danger, ReminderAction.OpenClean), (danger.Level, danger.Action));

        File.AppendAllText(Path.Combine(ReminderStore.Dir, "reminders-read.jsonl"), "\"disk-\n");
        ReminderStore.MarkRead(danger);
        Assert.Contains("disk-low", ReminderStore.ReadKeys());
        ReminderStore.ClearRead();
        Assert.Equal(new[] { "扫描完成", "旧观察" }, ReminderStore.Load().Select(r => r.Title));
        Assert.Empty(ReminderStore.ReadKeys());

        ReminderStore.Prune();
        Assert.Equal("扫描完成", Assert.Single(ReminderStore.Load()).Title);
    }
}
