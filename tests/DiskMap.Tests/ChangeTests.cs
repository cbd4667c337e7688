using DiskMap.Core;
using static DiskMap.Tests.TestEnv;

namespace DiskMap.Tests;

/// <summary>Change report and timeline: snapshots stored per scan, compared with the tree or with each other.</summary>
public class ChangeTests
{
    const long MB = 1L << 20;

    static TreeNode Tree(long docs, long? games = null, long? newApp = null)
    {
        var kids = new List<TreeNode> { Node("/d/Docs", docs) };
        if (games is long g) kids.Add(Node("/d/Games", g));
        // "Program Files" is an install container, so a new folder under it counts from 20 MB on.
        if (newApp is long a) kids.Add(Node("/d/Program Files", a, Node("/d/Program Files/NewApp", a)));
        return Node("/d", kids.Sum(k => k.Size), kids.ToArray());
    }

    [Fact]
    public void ScanAgainstThePreviousSnapshotThenTimelineBetweenTwo()
    {
        foreach (var f in Directory.Exists(SnapshotStore.Dir) ? Directory.GetFiles(SnapshotStore.Dir) : []) File.Delete(f);
        Assert.Null(SnapshotStore.Previous());
        var first = Tree(docs: 1000 * MB, games: 300 * MB);
        Assert.Empty(Differ.Compare(SnapshotStore.Previous(), first));   // no baseline, nothing reported
        var a = SnapshotStore.Flatten(first) with { Taken = new DateTime(2026, 1, 1, 8, 0, 0) };
        Assert.True(SnapshotStore.TryAppend(a));

        var second = Tree(docs: 1250 * MB, newApp: 30 * MB);
        var changes = Differ.Compare(SnapshotStore.Previous(), second);
        // Largest move first; a 30 MB folder counts only under the install container, not the container itself.
        Assert.Equal(new[] { ("/d/Games", ChangeKind.Removed, -300 * MB), ("/d/Docs", ChangeKind.Grew, 250 * MB),
                             ("/d/Program Files/NewApp", ChangeKind.Added, 30 * MB) },
                     changes.Select(c => (c.Path, c.Kind, c.Delta)));

        var b = SnapshotStore.Flatten(second) with { Taken = new DateTime(2026, 1, 2, 8, 0, 0) };
        Assert.True(SnapshotStore.TryAppend(b));
        var hist = SnapshotStore.Histories();
        Assert.Equal(2, hist.Count);
        Assert.EndsWith("20260102-080000.json", hist[0].file);               // newest first
        var older = SnapshotStore.Load(hist[1].file)!;
        var newer = SnapshotStore.Load(hist[0].file)!;
        Assert.Equal(changes.Select(c => (c.Path, c.Kind, c.Delta)), Differ.CompareSnapshots(older, newer).Select(c => (c.Path, c.Kind, c.Delta)));
        Assert.Equal(1250 * MB, SnapshotStore.Previous()!.Entries["/d/Docs"].Size);
    }

    [Fact]
    public void ThresholdsDecideWhatCounts()
    {
        var prev = SnapshotStore.Flatten(Tree(docs: 1000 * MB, games: 500 * MB));
        var shrank = Differ.Compare(prev, Tree(docs: 800 * MB, games: 501 * MB));
        var c = Assert.Single(shrank);
        Assert.Equal((ChangeKind.Decreased, -200 * MB), (c.Kind, c.Delta));          // exactly the threshold counts
        Assert.Empty(Differ.Compare(prev, Tree(docs: 1199 * MB, games: 500 * MB)));
        // A new folder under an install container needs 20 MB, a lower bar than the general one.
        Assert.Empty(Differ.Compare(prev, Tree(docs: 1000 * MB, games: 500 * MB, newApp: 19 * MB)));
        // The lower minDelta the ledger uses reports smaller moves.
        Assert.Contains(Differ.Compare(prev, Tree(docs: 1030 * MB, games: 500 * MB), 20 * MB), x => x.Path == "/d/Docs" && x.Kind == ChangeKind.Grew);
        Assert.Empty(Differ.CompareSnapshots(null, prev));
    }

    [Fact]
    public void UnreadableSnapshotIsSkipped()
    {
        SnapshotStore.TryAppend(SnapshotStore.Flatten(Tree(docs: 5 * MB)) with { Taken = new DateTime(2000, 1, 1) });
        var bad = Path.Combine(SnapshotStore.Dir, "29991231-235959.json");
        File.WriteAllText(bad, "not json");
        try
        {
            Assert.Equal(bad, SnapshotStore.Histories()[0].file);
            Assert.Null(SnapshotStore.Load(bad));
            Assert.NotNull(SnapshotStore.Previous());   // falls through to an older readable one
        }
        finally { File.Delete(bad); }
    }
}
